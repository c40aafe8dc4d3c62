/*
 * Logs into a school diary service by QR code, refreshes its tokens, and downloads the children
 * list and marks as JSON. All HTTP goes through ExchangeAsync, which follows redirects itself,
 * checks every URL against two fixed HTTPS hosts, gives each request a 30-second limit and maps
 * statuses to MeshError codes. The handler and this class share one cookie jar: the login
 * exchanges leave session and token cookies in it, and FinishLoginAsync reads the tokens back out.
 * StartQrAsync has to run before CompleteQrAsync, which polls the same pull endpoint until the
 * login is confirmed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QRCoder;

namespace GaldaVio.MeshImporter;

/// <summary>
/// A date range for the marks query that runs from a start date up to today.
/// </summary>
internal sealed record MeshPeriod(DateOnly From, DateOnly To)
{
    internal static MeshPeriod Create(string? start, DateOnly today)
    {
        // The school year starts on September 1.
        var schoolYear = today.Month < 9 ? today.Year - 1 : today.Year;
        // Months before September belong to the school year that began in the previous calendar
        // year. On 2024-03-15 the year is 2023 and begins is 2023-09-01; on 2024-09-10 begins is
        // 2024-09-01. A date before September of year 1 would give year 0, which DateOnly cannot
        // hold, so it is rejected.
        if (schoolYear < 1) throw new MeshError("invalid_settings");
        var begins = new DateOnly(schoolYear, 9, 1);
        // A null or empty start means the whole current school year so far.
        if (string.IsNullOrEmpty(start)) return new(begins, today);
        // An explicit start must parse as yyyy-MM-dd and may not fall after the school year's
        // first day. With begins at 2023-09-01, "2023-05-01" is accepted and "2023-10-01" throws.
        if (!TryDate(start, out var first) || first > begins) throw new MeshError("invalid_settings");
        return new(first, today);
    }

    /// <summary>
    /// Parsing is culture-invariant and rejects every other layout.
    /// </summary>
    internal static bool TryDate(string? text, out DateOnly date)
        => DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);

    /// <summary>
    /// Formats both ends in the same invariant layout, so From 2023-09-01 and To 2024-03-15 give
    /// from=2023-09-01&amp;to=2024-03-15.
    /// </summary>
    internal string Query => "from=" + From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        + "&to=" + To.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}

internal sealed partial class MeshClient : IDisposable
{
    /// <summary>
    /// Only these two hosts pass Checked, and the relative endpoints below are resolved against
    /// them.
    /// </summary>
    private static readonly Uri School = new("https://school.mos.ru/");
    private static readonly Uri Login = new("https://login.mos.ru/");
    private static readonly Uri RefreshUri = new(School, "v3/token/refresh");
    private static readonly Uri PullUri = new(Login, "sps/login/methods/headless/qrCode/pull");
    private static readonly Uri CompleteUri = new(Login, "sps/login/methods/qrCode/complete");
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes, so decoding with it also checks that
    /// the bytes are valid UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private const string AccessCookie = "aupd_token";
    private const string RefreshCookie = "aupd_refresh_token";
    /// <summary>
    /// The 10 MiB cap is enforced both on the declared Content-Length and while the body streams
    /// in.
    /// </summary>
    private const long MaxBodyBytes = 10 * 1024 * 1024;
    private readonly CookieContainer cookies;
    /// <summary>
    /// Token cookies seen in login responses, keyed by cookie name; a null value records that the
    /// jar held no such cookie after a response set it.
    /// </summary>
    private readonly Dictionary<string, Cookie?> loginTokens = new(StringComparer.Ordinal);
    private readonly HttpClient http;
    /// <summary>
    /// Passed on to MeshMarks.Read for every marks response.
    /// </summary>
    private readonly MarkSchema markSchema;

    public MeshClient() : this(NewCookies())
    {
    }

    /// <summary>
    /// The handler has redirects turned off so ExchangeAsync can check each hop itself, and it
    /// writes into the same jar this instance reads.
    /// </summary>
    private MeshClient(CookieContainer cookies)
        : this(new SocketsHttpHandler { CookieContainer = cookies, AllowAutoRedirect = false, MaxResponseDrainSize = 0, ConnectCallback = AddressOverride() }, cookies, MarkSchema.Production)
    {
    }

    /// <summary>
    /// FinishLoginAsync and CompletionReferer read cookies from this jar, so they see login cookies
    /// only if the handler stores them in it.
    /// </summary>
    internal MeshClient(HttpMessageHandler handler, CookieContainer cookies, MarkSchema markSchema)
    {
        this.cookies = cookies;
        this.markSchema = markSchema;
        // The client has no overall timeout; ExchangeAsync gives each request its own 30-second
        // limit, linked to the caller's token.
        http = new(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", MeshUserAgent.Value());
    }

    internal static CookieContainer NewCookies() => new(300, 20, 16512);

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Every URL that is sent or followed passes through here. It must be absolute HTTPS on port
    /// 443, with no user-info, no fragment and one of the two hosts; anything else throws
    /// invalid_response. The same Uri is returned so the call can wrap an expression.
    /// </summary>
    internal static Uri Checked(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443
            || uri.GetLeftPart(UriPartial.Authority).Contains('@') || uri.Fragment.Length != 0
            || uri.Host is not ("school.mos.ru" or "login.mos.ru")) throw new MeshError("invalid_response");
        return uri;
    }

    /// <summary>
    /// Picks the per-route checks in ExchangeAsync: second-factor detection and redirect following
    /// for Qr and Complete, cookie capture for Complete, the refresh_rejected detail for Refresh,
    /// and paging detection for Marks.
    /// </summary>
    private enum Route
    {
        Qr,
        Complete,
        Refresh,
        Profile,
        Marks,
    }

    /// <summary>
    /// Returns the final URL and its body, or an empty array when readBody is false. Each pass of
    /// the loop is one HTTP round trip, and a redirect updates url and loops again.
    /// </summary>
    private async Task<(Uri URL, byte[] Body)> ExchangeAsync(Route route, Uri url, CancellationToken token,
        HttpMethod? method = null, string? access = null, Uri? referer = null, string? origin = null,
        KeyValuePair<string, string>[]? form = null, bool isFetch = false, bool readBody = true)
    {
        method ??= HttpMethod.Get;
        // hops counts the redirects already followed; a ninth redirect response (hops == 8)
        // throws.
        for (int hops = 0; ; hops++)
        {
            token.ThrowIfCancellationRequested();
            Checked(url);
            // This runs before every send, redirect targets included, so a hop to a second-factor
            // page stops the login.
            if (route is Route.Qr or Route.Complete) CheckForSecondFactor(url);
            // Each round trip gets a fresh linked source, so every hop has its own 30 seconds and
            // the caller's token can still cancel it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Accept.ParseAdd("application/json, text/plain, */*");
            if (access is not null)
            {
                // A bearer token is attached only for the school host; passing access with a
                // login-host URL throws before anything is sent.
                if (url.Host != School.Host) throw new MeshError("invalid_response");
                request.Headers.Authorization = new("Bearer", access);
                request.Headers.TryAddWithoutValidation("X-mes-subsystem", "familyweb");
            }
            if (referer is not null) request.Headers.Referrer = Checked(referer);
            if (origin is not null) request.Headers.TryAddWithoutValidation("Origin", origin);
            if (url == PullUri) request.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
            // Every POST carries a form body, which is empty when no fields are given.
            if (method == HttpMethod.Post)
                request.Content = new FormUrlEncodedContent(form ?? []);
            // ResponseHeadersRead returns once headers arrive, so the status and Content-Length
            // checks run before any body is read.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // canReauthorize marks an explicit RFC 6750 access-token expiry.
            bool canReauthorize = isFetch && response.StatusCode == HttpStatusCode.Unauthorized && ExplicitExpiry(response);
            // Set-Cookie headers are inspected on every Complete response, redirects included,
            // before the redirect is handled.
            if (route == Route.Complete) ObserveLoginCookies(response, url);
            if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther
                or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                // The Location may be relative and is resolved against the current URL.
                if (hops == 8 || response.Headers.Location is not { } location
                    || !Uri.TryCreate(url, location, out var next)) throw new MeshError("invalid_response");
                // Only Qr and Complete follow redirects. A 307 or 308 after a non-GET request is
                // refused, since those codes keep the method and body. Every hop that is followed
                // becomes a GET without Origin.
                if (route is not (Route.Qr or Route.Complete) || method != HttpMethod.Get
                    && response.StatusCode is HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect) throw new MeshError("invalid_response");
                url = Checked(next);
                method = HttpMethod.Get;
                origin = null;
                continue;
            }
            // 401 and 403 become authorization errors. Refresh always reports refresh_rejected, a
            // fetch with an explicit expiry reports access_token_expired, and the rest carry no
            // detail.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new MeshError("authorization", route == Route.Refresh ? "refresh_rejected"
                    : canReauthorize ? "access_token_expired" : null);
            // The marks call expects the whole period in one response, so any sign of paging fails
            // it: a 206, Content-Range, or a paging header.
            if (route == Route.Marks && (response.StatusCode == HttpStatusCode.PartialContent
                || response.Content.Headers.ContentRange is not null || response.Headers.Contains("Link")
                || response.Headers.Contains("X-Total-Count") || response.Headers.Contains("X-Next-Page")))
                throw new MeshError("fetch_failed", "pagination_detected");
            int status = (int)response.StatusCode;
            // Server errors and rate limiting are reported as the source being unavailable, not as
            // a bad response.
            if (status >= 500 || status == 429) throw new MeshError("source_unavailable");
            // A body read needs exactly 200, while a header-only exchange accepts any 2xx, such as
            // 204. Any other status, including an unlisted 3xx, fails as fetch_failed for marks
            // and invalid_response otherwise.
            if (readBody ? response.StatusCode != HttpStatusCode.OK : !response.IsSuccessStatusCode)
                throw new MeshError(route == Route.Marks ? "fetch_failed" : "invalid_response");
            // The declared length is checked first; ReadBodyAsync also caps bodies that have no
            // Content-Length.
            if (response.Content.Headers.ContentLength is > MaxBodyBytes)
                throw new MeshError("invalid_response");
            return (url, readBody ? await ReadBodyAsync(response, timeout.Token) : []);
        }
    }

    /// <summary>
    /// Copies the body in 8 KiB reads and throws once the total would exceed MaxBodyBytes, so
    /// exactly 10 MiB passes and one byte more fails.
    /// </summary>
    private static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, CancellationToken token)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        for (int count; (count = await stream.ReadAsync(buffer, token)) != 0;)
        {
            if (output.Length + count > MaxBodyBytes) throw new MeshError("invalid_response");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    // Only an explicit access-token expiry in a single Bearer WWW-Authenticate challenge counts.
    private static bool ExplicitExpiry(HttpResponseMessage response)
    {
        // Challenges of other schemes are ignored, but two or more Bearer challenges, or one
        // without parameters, give false.
        var challenges = response.Headers.WwwAuthenticate.Where(challenge =>
            challenge.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (challenges is not [{ Parameter: { } parameters }]) return false;
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The parameters are split on every comma into key=value pairs, and a piece without '=' or
        // a repeated key gives false. For example, error="invalid_token", error_description="The
        // access token expired" yields a quoted error and a lowercased, quoted description, and
        // both match.
        foreach (string raw in parameters.Split(','))
        {
            var pair = raw.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || !fields.TryAdd(pair[0], pair[1])) return false;
        }
        var error = fields.GetValueOrDefault("error");
        var description = fields.GetValueOrDefault("error_description")?.ToLowerInvariant();
        // The error may be bare or quoted, but the description matches only in its quoted,
        // lowercased form.
        return error is "invalid_token" or "\"invalid_token\""
            && description is "\"the access token expired\"" or "\"the access token has expired\""
                or "\"access token expired\"" or "\"token expired\"" or "\"jwt expired\"";
    }

    private static JsonDocument ReadJson(byte[] bytes)
    {
        // Decoding first throws on malformed UTF-8 before the JSON is parsed with
        // MeshProtocol.StrictJson; the count itself is discarded.
        StrictUtf8.GetCharCount(bytes);
        return JsonDocument.Parse(bytes, MeshProtocol.StrictJson);
    }

    /// <summary>
    /// Matches a `url=` attribute and captures its value. NonBacktracking keeps matching linear on
    /// arbitrary page bodies.
    /// </summary>
    [GeneratedRegex("\\burl\\s*=\\s*['\"]?([^'\"\\s<>;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex RedirectFromHtml();

    /// <summary>
    /// The landing page body is searched for a url= value, which is HTML-decoded and resolved
    /// against the landing page's final URL. That page is fetched only for its cookies and
    /// redirects, and the pull endpoint then returns the QR link and its Unix expiry.
    /// </summary>
    public async Task<(string Link, DateTimeOffset Expires)> StartQrAsync(TimeProvider clock, CancellationToken token)
    {
        var (landingURL, landingBody) = await ExchangeAsync(Route.Qr, new(School, "v3/auth/sudir/login"), token);
        var match = RedirectFromHtml().Match(StrictUtf8.GetString(landingBody));
        if (!match.Success || !Uri.TryCreate(landingURL, WebUtility.HtmlDecode(match.Groups[1].Value), out var sudir))
            throw new MeshError("invalid_response", "login_incomplete");
        // The body is not read; this hop runs for the cookies and redirects it produces, with the
        // school root as referer.
        await ExchangeAsync(Route.Qr, Checked(sudir), token, referer: School, readBody: false);
        using var document = await PullAsync(token);
        var root = document.RootElement;
        string? command = MeshProtocol.Text(root, "command");
        if (command == "needRefresh") throw new MeshError("authorization", "qr_expired");
        string? link = MeshProtocol.Text(root, "link");
        var expiryNode = MeshProtocol.Field(root, "expires");
        // The pull must say showQRCode and carry a link of 1 to 4096 characters that parses as an
        // absolute URI, plus an integer expires field.
        if (command != "showQRCode" || link is null || link.Length is <= 0 or > 4096
            || !Uri.TryCreate(link, UriKind.Absolute, out var target) || expiryNode.ValueKind != JsonValueKind.Number
            || !expiryNode.TryGetInt64(out long expirySeconds)) throw new MeshError("invalid_response", "login_incomplete");
        // The link itself must point at one of the two hosts.
        Checked(target);
        var now = clock.GetUtcNow();
        // The expiry must be in the future and at most ten minutes ahead: with now at 1000
        // seconds, 1001 to 1600 are accepted.
        if (expirySeconds <= now.ToUnixTimeSeconds()) throw new MeshError("authorization", "qr_expired");
        if (expirySeconds > now.AddMinutes(10).ToUnixTimeSeconds())
            throw new MeshError("invalid_response", "login_incomplete");
        return (link, DateTimeOffset.FromUnixTimeSeconds(expirySeconds));
    }

    /// <summary>
    /// Encodes the link at error-correction level M and returns the symbol without its quiet zone,
    /// as a row-major string of '1' for dark and '0' for light modules.
    /// </summary>
    internal static QrMatrix MakeQr(string link)
    {
        // A link too long for any QR version is reported as login_incomplete.
        try
        {
            using var data = QRCodeGenerator.GenerateQrCode(link, QRCodeGenerator.ECCLevel.M);
            // The symbol size follows from the version; the four-module quiet zone around it is stripped.
            int size = 17 + 4 * data.Version;
            // Version 1 gives 21 and version 40 gives 177. The library's matrix must be 8 wider,
            // so version 2 gives 25 modules in a 33-wide matrix.
            if (size is < 21 or > 177 || data.ModuleMatrix.Count != size + 8) throw new MeshError("invalid_response", "login_incomplete");
            var modules = new char[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) modules[y * size + x] = data.ModuleMatrix[y + 4][x + 4] ? '1' : '0';
            return new(size, new(modules));
        }
        catch (QRCoder.Exceptions.DataTooLongException) { throw new MeshError("invalid_response", "login_incomplete"); }
    }

    /// <summary>
    /// Sends one GET to the pull endpoint and parses the reply as JSON; the caller disposes the
    /// document.
    /// </summary>
    private async Task<JsonDocument> PullAsync(CancellationToken token)
        => ReadJson((await ExchangeAsync(Route.Qr, PullUri, token)).Body);

    /// <summary>
    /// Polls the pull endpoint once a second until the phone confirms. status gets "scanned" once,
    /// on the first askForConfirm, and "confirming" before the tokens are collected. Expiry, or an
    /// unknown or missing command, ends the loop with an authorization error.
    /// </summary>
    public async Task<Tokens> CompleteQrAsync(Func<string, Task> status, TimeProvider clock, CancellationToken token)
    {
        bool scanned = false;
        while (true)
        {
            using var pull = await PullAsync(token);
            string? command = MeshProtocol.Text(pull.RootElement, "command");
            switch (command)
            {
                case "needComplete":
                    await status("confirming");
                    return await FinishLoginAsync(token);
                case "needRefresh":
                    throw new MeshError("authorization", "qr_expired");
                case "showQRCode":
                    break;
                case "askForConfirm":
                    if (!scanned) await status("scanned");
                    scanned = true;
                    break;
                default:
                    throw new MeshError("authorization", "login_incomplete");
            }
            // The delay runs on the given TimeProvider and is cancelled through token.
            await Task.Delay(TimeSpan.FromSeconds(1), clock, token);
        }
    }

    /// <summary>
    /// Posts the completion, follows its redirects to the end, then reads the token cookies
    /// recorded from those responses.
    /// </summary>
    private async Task<Tokens> FinishLoginAsync(CancellationToken token)
    {
        Uri approved = (await ExchangeAsync(Route.Complete, CompleteUri, token, HttpMethod.Post,
            referer: CompletionReferer(), origin: Login.GetLeftPart(UriPartial.Authority), readBody: false)).URL;
        // If the chain stops at the trust prompt, it is answered with do_not_trust and its
        // redirects are followed.
        if (approved.Host == Login.Host && approved.AbsolutePath == "/sps/login/ur/askToTrust")
            approved = (await ExchangeAsync(Route.Complete, approved, token, HttpMethod.Post, referer: approved,
                origin: Login.GetLeftPart(UriPartial.Authority),
                form: [new("action", "do_not_trust")], readBody: false)).URL;
        // Throws only when the final URL is neither on the school host nor at the completion path.
        if (approved.Host != School.Host && approved.AbsolutePath != CompleteUri.AbsolutePath)
            throw new MeshError("authorization", "login_incomplete");
        // Both cookies must be present and pass Tokens.Valid; otherwise the error is
        // login_tokens_missing.
        return ReadPair(FindLoginToken(AccessCookie), FindLoginToken(RefreshCookie), "login_tokens_missing");
    }

    // Login pages that ask for a second factor are not supported.
    private static void CheckForSecondFactor(Uri url)
    {
        // Prefixes and exact paths are compared case-insensitively, and only on the login host.
        if (url.Host == Login.Host && (url.AbsolutePath.StartsWith("/sps/login/methods2", StringComparison.OrdinalIgnoreCase)
            || url.AbsolutePath.StartsWith("/sps/login/method/flashCall", StringComparison.OrdinalIgnoreCase)
            || url.AbsolutePath.Equals("/sps/login/methods/sms", StringComparison.OrdinalIgnoreCase)
            || url.AbsolutePath.Equals("/sps/login/methods/email", StringComparison.OrdinalIgnoreCase)))
            throw new MeshError("authorization", "unsupported_second_factor");
    }

    /// <summary>
    /// Rebuilds the referer from the origin cookie scoped to the password page. The text after its
    /// first '|' is URL-decoded and re-escaped into a bo query, so x|a%20b gives ?bo=a%20b. A
    /// missing cookie, no separator, or more than 2048 characters from the separator on falls back
    /// to the login root.
    /// </summary>
    private Uri CompletionReferer()
    {
        var password = new Uri(Login, "sps/login/methods/password");
        string? encoded = cookies.GetCookies(password)["origin"]?.Value;
        int separator = encoded?.IndexOf('|') ?? -1;
        if (separator < 0 || encoded!.Length - separator > 2048) return Login;
        string decoded = WebUtility.UrlDecode(encoded[(separator + 1)..]);
        return Checked(new(password, "?bo=" + Uri.EscapeDataString(decoded)));
    }

    // Records the token cookies each login response sets; a cookie missing from the jar afterwards is remembered as absent.
    private void ObserveLoginCookies(HttpResponseMessage response, Uri url)
    {
        if (!response.Headers.TryGetValues("Set-Cookie", out var values)) return;
        foreach (string raw in values)
        {
            // Only the leading name=value and a Path attribute are read here; the jar's stored
            // cookie is consulted for everything else.
            string[] fields = raw.Split(';', StringSplitOptions.TrimEntries);
            var pair = fields[0].Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || pair[0] is not (AccessCookie or RefreshCookie)) continue;
            string? path = fields.Skip(1).FirstOrDefault(part => part.StartsWith("Path=", StringComparison.OrdinalIgnoreCase))?[5..];
            Uri? scope = url;
            if (path is not null && (path.Length is > 1024 or 0 || path[0] != '/' || path.Contains('?') || path.Contains('#')
                || !Uri.TryCreate(url.GetLeftPart(UriPartial.Authority) + path, UriKind.Absolute, out scope))) continue;
            var cookie = cookies.GetCookies(scope!)[pair[0]];
            // If the jar's value equals the header value, that Cookie object is stored, and if the
            // jar has none, null is recorded. A different jar value leaves any earlier entry
            // unchanged.
            if (cookie?.Value == pair[1]) loginTokens[pair[0]] = cookie;
            else if (cookie is null) loginTokens[pair[0]] = null;
        }
    }

    private string? FindLoginToken(string name)
    {
        // A cookie observed during login decides; otherwise the jar is searched on both hosts.
        if (loginTokens.TryGetValue(name, out var cookie)) return cookie is { Expired: false } ? cookie.Value : null;
        return cookies.GetCookies(School)[name]?.Value ?? cookies.GetCookies(Login)[name]?.Value;
    }

    /// <summary>
    /// Puts the refresh token in a cookie scoped to the refresh path, posts to it, and reads both
    /// new tokens from the JSON body; missing or invalid ones report refresh_rejected.
    /// </summary>
    public async Task<Tokens> RefreshAsync(string refresh, CancellationToken token)
    {
        SetCookie(RefreshUri, RefreshCookie, refresh, RefreshUri.AbsolutePath);
        using var document = ReadJson((await ExchangeAsync(Route.Refresh, RefreshUri, token, HttpMethod.Post,
            referer: new(School, "diary/schedules/day"), origin: School.GetLeftPart(UriPartial.Authority))).Body);
        return ReadPair(MeshProtocol.Text(document.RootElement, "access_token"),
            MeshProtocol.Text(document.RootElement, "refresh_token"), "refresh_rejected");
    }

    /// <summary>
    /// Both strings must pass Tokens.Valid, and detail tells the caller which step failed.
    /// </summary>
    private static Tokens ReadPair(string? access, string? refresh, string detail)
    {
        if (!Tokens.Valid(access) || !Tokens.Valid(refresh)) throw new MeshError("authorization", detail);
        return new(access!, refresh!);
    }

    private void SetCookie(Uri scope, string name, string value, string path)
    {
        // The cookie is Secure and HttpOnly on the request host, and a value the jar refuses
        // becomes a bare authorization error.
        try { cookies.Add(scope, new Cookie(name, value, path, scope.Host) { Secure = true, HttpOnly = true }); }
        catch (CookieException) { throw new MeshError("authorization"); }
    }

    /// <summary>
    /// Sends the access token both as a cookie and as a bearer header, and returns one choice per
    /// child, with names only when labels is set. isFetch lets a 401 with an explicit expiry report
    /// access_token_expired.
    /// </summary>
    public async Task<List<ChildChoice>> GetChildrenAsync(string access, bool labels, bool isFetch,
        CancellationToken token)
    {
        SetCookie(School, AccessCookie, access, "/");
        using var document = ReadJson((await ExchangeAsync(Route.Profile, new(School, "api/family/web/v1/profile"), token,
            access: access, isFetch: isFetch)).Body);
        var children = MeshProtocol.Field(document.RootElement, "children");
        // A non-array or more than 100 children means the shape changed; an empty array means the
        // account has no child available.
        if (children.ValueKind != JsonValueKind.Array || children.GetArrayLength() > 100) throw new MeshError("invalid_response", "profile_shape_changed");
        if (children.GetArrayLength() == 0) throw new MeshError("authorization", "child_unavailable");
        var choices = new List<ChildChoice>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var child in children.EnumerateArray())
        {
            string? id = MeshMarks.ScalarId(MeshProtocol.Field(child, "id"));
            // Ids must pass ValidIdentity and be unique under ordinal comparison.
            if (!MeshProtocol.ValidIdentity(id) || !ids.Add(id!)) throw new MeshError("invalid_response", "profile_shape_changed");
            string? name = null;
            if (labels)
            {
                string? first = MeshProtocol.Text(child, "first_name");
                string? last = MeshProtocol.Text(child, "last_name");
                if (!ValidName(first) || !ValidName(last)) throw new MeshError("invalid_response", "profile_shape_changed");
                // The trimmed first and last names are joined by one space, and the result may be
                // at most 200 characters.
                name = first!.Trim() + " " + last!.Trim();
                if (name.Length > 200) throw new MeshError("invalid_response", "profile_shape_changed");
            }
            choices.Add(new(id!, name));
        }
        return choices;
    }
    private static bool ValidName(string? name) => !string.IsNullOrWhiteSpace(name) && !name.Any(char.IsControl);

    public async Task<List<MeshMark>> GetMarksAsync(string access, string child, MeshPeriod period,
        CancellationToken token)
    {
        // One request covers the whole period; paginated responses are rejected.
        string url = $"api/family/web/v1/marks?student_id={Uri.EscapeDataString(child)}&{period.Query}";
        using var document = ReadJson((await ExchangeAsync(Route.Marks, new(School, url), token, access: access,
            isFetch: true)).Body);
        // MeshMarks.Read reads the marks, using this client's schema and the same period.
        return MeshMarks.Read(document.RootElement, period, markSchema, token);
    }
}
