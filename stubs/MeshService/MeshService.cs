// Stand-in for the online school diary's web service (the hosts school.mos.ru and login.mos.ru),
// which this machine cannot reach. It answers the requests that the diary importer
// (GaldaVio.MeshImporter, MeshClient) makes, the way MeshClient expects them: the login redirect page,
// the QR login (confirmed when the link in the QR code is opened, as a phone would), the tokens it
// issues and rotates, the profile, the token refresh and the marks of one child for the asked
// period, from a data file of children and marks. It serves HTTPS on 127.0.0.1 with a certificate
// that it makes for the two host names, signed by a certificate authority of its own that it
// writes to a PEM file; the importer trusts it through SSL_CERT_FILE and reaches the stand-in
// through GALDAVIO_MESH_ADDRESS.
//
// Controls that the real service does not have: GET /stub/last-link gives the newest QR link, and
// POST /stub/expire expires every access token issued so far.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace GaldaVio.Stubs;

public sealed class MeshService : IAsyncDisposable
{
    const string School = "https://school.mos.ru", Login = "https://login.mos.ru";
    const string SessionCookie = "sps_session", AccessCookie = "aupd_token", RefreshCookie = "aupd_refresh_token";

    sealed class LoginSession
    {
        public string? Code;
        public DateTimeOffset Expires;
        public bool Opened, ScanReported;
    }

    readonly WebApplication app;
    readonly JsonObject data;
    readonly TimeSpan qrLifetime;
    readonly object gate = new();
    readonly Dictionary<string, LoginSession> sessions = new();
    readonly Dictionary<string, bool> accessTokens = new();
    readonly HashSet<string> refreshTokens = new();
    string? lastLink;

    MeshService(WebApplication app, JsonObject data)
    {
        this.app = app;
        this.data = data;
        qrLifetime = TimeSpan.FromSeconds((int?)data["qr_lifetime_seconds"] ?? 120);
    }

    /// <summary>The address the importer connects to, such as 127.0.0.1:8443.</summary>
    public string Address { get; private set; } = "";

    /// <summary>
    /// Starts the service on 127.0.0.1 (port 0 takes a free one), reading children and marks from
    /// dataFile and writing its certificate authority to caFile.
    /// </summary>
    public static async Task<MeshService> StartAsync(string dataFile, string caFile, int port = 0)
    {
        var data = JsonNode.Parse(await File.ReadAllTextAsync(dataFile))!.AsObject();
        var certificate = MakeCertificate(caFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var service = new MeshService(builder.Build(), data);
        service.Map();
        await service.app.StartAsync();
        service.Address = new Uri(service.app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First()).Authority;
        return service;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    static X509Certificate2 MakeCertificate(string caFile)
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=GaldaVio diary stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        var now = DateTimeOffset.UtcNow;
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        File.WriteAllText(caFile, ca.ExportCertificatePem() + "\n");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=school.mos.ru", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("school.mos.ru");
        names.AddDnsName("login.mos.ru");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var leaf = request.Create(ca, now.AddDays(-1), now.AddMonths(6), RandomNumberGenerator.GetBytes(8));
        return leaf.CopyWithPrivateKey(key);
    }

    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    void Map()
    {
        app.MapGet("/v3/auth/sudir/login", () =>
        {
            var id = NewToken();
            lock (gate) sessions[id] = new LoginSession();
            return Results.Content(
                $"<html><head><meta http-equiv=\"refresh\" content=\"0; url={Login}/sps/oauth/ae?state={id}\"></head></html>",
                "text/html; charset=utf-8");
        });

        app.MapGet("/sps/oauth/ae", (HttpContext context, string state) =>
        {
            lock (gate) if (!sessions.ContainsKey(state)) return Results.BadRequest();
            context.Response.Headers.Append("Set-Cookie", $"{SessionCookie}={state}; Path=/; Secure; HttpOnly");
            return Results.Ok();
        });

        app.MapGet("/sps/login/methods/headless/qrCode/pull", (HttpContext context) =>
        {
            lock (gate)
            {
                if (Session(context) is not { } session) return Results.Unauthorized();
                var now = DateTimeOffset.UtcNow;
                if (session.Code is null)
                {
                    session.Code = NewToken();
                    session.Expires = now + qrLifetime;
                    lastLink = $"{Login}/sps/login/qr/{session.Code}";
                    Console.WriteLine("QR link: " + lastLink);
                }
                if (now >= session.Expires) return Results.Json(new { command = "needRefresh" });
                if (session.Opened && !session.ScanReported)
                {
                    session.ScanReported = true;
                    return Results.Json(new { command = "askForConfirm" });
                }
                return session.Opened
                    ? Results.Json(new { command = "needComplete" })
                    : Results.Json(new { command = "showQRCode", link = $"{Login}/sps/login/qr/{session.Code}", expires = session.Expires.ToUnixTimeSeconds() });
            }
        });

        // What a phone does when it reads the QR code.
        app.MapGet("/sps/login/qr/{code}", (string code) =>
        {
            lock (gate)
            {
                var session = sessions.Values.FirstOrDefault(s => s.Code == code);
                if (session is null || DateTimeOffset.UtcNow >= session.Expires) return Results.StatusCode(410);
                session.Opened = true;
            }
            return Results.Content("<html><body>Вход подтверждён.</body></html>", "text/html; charset=utf-8");
        });

        app.MapPost("/sps/login/methods/qrCode/complete", (HttpContext context) =>
        {
            lock (gate)
            {
                if (Session(context) is not { Opened: true }) return Results.StatusCode(403);
                return Results.Redirect($"{School}/v3/auth/sudir/callback?code={context.Request.Cookies[SessionCookie]}");
            }
        });

        app.MapGet("/v3/auth/sudir/callback", (HttpContext context, string code) =>
        {
            lock (gate)
            {
                if (!sessions.Remove(code, out var session) || !session.Opened) return Results.StatusCode(403);
                var (access, refresh) = Issue();
                context.Response.Headers.Append("Set-Cookie", $"{AccessCookie}={access}; Path=/; Secure; HttpOnly");
                context.Response.Headers.Append("Set-Cookie", $"{RefreshCookie}={refresh}; Path=/v3/token/refresh; Secure; HttpOnly");
            }
            return Results.Content("<html><body>OK</body></html>", "text/html; charset=utf-8");
        });

        app.MapPost("/v3/token/refresh", (HttpContext context) =>
        {
            lock (gate)
            {
                if (context.Request.Cookies[RefreshCookie] is not { } refresh || !refreshTokens.Remove(refresh))
                    return Results.Unauthorized();
                var (access, next) = Issue();
                return Results.Json(new { access_token = access, refresh_token = next });
            }
        });

        app.MapGet("/api/family/web/v1/profile", (HttpContext context) =>
            Authorized(context) ?? Results.Json(new JsonObject
            {
                ["children"] = new JsonArray([.. Children().Select(child => (JsonNode)new JsonObject
                {
                    ["id"] = child["id"]!.DeepClone(),
                    ["first_name"] = child["first_name"]!.DeepClone(),
                    ["last_name"] = child["last_name"]!.DeepClone(),
                })]),
            }));

        app.MapGet("/api/family/web/v1/marks", (HttpContext context, string student_id, DateOnly from, DateOnly to) =>
        {
            if (Authorized(context) is { } refused) return refused;
            var child = Children().FirstOrDefault(c => c["id"]!.ToString() == student_id);
            if (child is null) return Results.NotFound();
            var today = DateOnly.FromDateTime(DateTime.Now);
            var payload = new JsonArray();
            foreach (var mark in child["marks"]!.AsArray().Select(m => m!.AsObject()))
            {
                var date = today.AddDays(-(int)mark["days_ago"]!);
                if (date < from || date > to) continue;
                var item = new JsonObject { ["date"] = date.ToString("yyyy-MM-dd"), ["is_point"] = false, ["original_grade_system_type"] = "five" };
                foreach (var (name, value) in mark.Where(p => p.Key != "days_ago")) item[name] = value?.DeepClone();
                payload.Add(item);
            }
            return Results.Json(new JsonObject { ["payload"] = payload });
        });

        app.MapGet("/stub/last-link", () => { lock (gate) return lastLink is null ? Results.NotFound() : Results.Text(lastLink); });

        app.MapPost("/stub/expire", () =>
        {
            lock (gate) foreach (var token in accessTokens.Keys.ToList()) accessTokens[token] = true;
            return Results.NoContent();
        });
    }

    IEnumerable<JsonObject> Children() => data["children"]!.AsArray().Select(c => c!.AsObject());

    LoginSession? Session(HttpContext context) =>
        context.Request.Cookies[SessionCookie] is { } id && sessions.TryGetValue(id, out var session) ? session : null;

    /// <summary>A new access and refresh pair; the caller holds the gate.</summary>
    (string Access, string Refresh) Issue()
    {
        var pair = (NewToken(), NewToken());
        accessTokens[pair.Item1] = false;
        refreshTokens.Add(pair.Item2);
        return pair;
    }

    /// <summary>Null for a live bearer token; an expired one gets the RFC 6750 expiry challenge.</summary>
    IResult? Authorized(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        bool? expired;
        lock (gate) expired = header.StartsWith("Bearer ") && accessTokens.TryGetValue(header[7..], out var value) ? value : null;
        if (expired == false) return null;
        context.Response.Headers.WWWAuthenticate = expired == true
            ? "Bearer error=\"invalid_token\", error_description=\"The access token expired\""
            : "Bearer";
        return Results.StatusCode(401);
    }

    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) =>
            args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        var here = AppContext.BaseDirectory;
        await using var service = await StartAsync(Option("--data", Path.Combine(here, "data.json")),
            Path.GetFullPath(Option("--ca", "mesh-stub-ca.pem")), int.Parse(Option("--port", "8443")));
        Console.WriteLine($"Diary stand-in on {service.Address}; trust {Path.GetFullPath(Option("--ca", "mesh-stub-ca.pem"))}");
        // Ctrl+C or SIGTERM stops it.
        await service.app.WaitForShutdownAsync();
    }
}
