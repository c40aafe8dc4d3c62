/*
 * Runs the real importer program end to end against a local MeshService, which serves children and
 * marks from a JSON file over TLS. The Diary helper builds a store, starts the service and copies
 * the built importer into the plug-in folder. It then connects and enables a source, signs in
 * through a QR scan and runs grade cycles through the store. Two further tests feed raw JSON lines
 * to the host's readers to check how authorization updates and error answers are parsed. Diary
 * must be disposed, so a pending scan finishes and the service stops before the store goes away.
 */
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using GaldaVio.Core.Data;
using GaldaVio.Core.Import;
using GaldaVio.Stubs;

namespace GaldaVio.Tests;

/// <summary>The real importer program, run by the store, against the diary stand-in.</summary>
public class DiaryTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Now;

    /// <summary>
    /// Holds everything one test needs. StartAsync fills in the fields, and scan holds the QR scan
    /// started in the background during sign-in.
    /// </summary>
    sealed class Diary : IAsyncDisposable
    {
        public readonly TestStore T = new();
        public MeshService Service = null!;
        public ImportPlugin Plugin = null!;
        public long Source;
        /// <summary>
        /// Path of the service's certificate file, set by StartAsync.
        /// </summary>
        string ca = "";
        Task? scan;

        public static async Task<Diary> StartAsync(params JsonObject[] children)
        {
            var diary = new Diary();
            var data = Path.Combine(diary.T.Folder, "data.json");
            // QR codes in the service's data file live 30 seconds, and each child object comes
            // from Child.
            File.WriteAllText(data, new JsonObject { ["qr_lifetime_seconds"] = 30, ["children"] = new JsonArray(children) }.ToJsonString());
            diary.ca = Path.Combine(diary.T.Folder, "ca.pem");
            diary.Service = await MeshService.StartAsync(data, diary.ca);
            // These are set on this process, so processes started afterwards inherit the service's
            // certificate and address.
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", diary.ca);
            Environment.SetEnvironmentVariable("GALDAVIO_MESH_ADDRESS", diary.Service.Address);
            // Finds the importer project's output folder by swapping the project part of this
            // assembly's path. The configuration and framework subfolders stay the same.
            var built = Path.GetDirectoryName(typeof(DiaryTests).Assembly.Location)!.Replace("tests/GaldaVio.Tests", "GaldaVio.MeshImporter");
            var folder = Directory.CreateDirectory(Path.Combine(diary.T.Folder, "plugins", "mesh")).FullName;
            // Copies every built importer file, so discovery finds a complete plug-in under
            // plugins/mesh.
            foreach (var file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            diary.Plugin = PluginDiscovery.Discover(diary.T.Folder).Plugins.Single();
            diary.Source = diary.T.Store.TryConnectPlugin(diary.Plugin, Now)!.Value;
            diary.T.Store.TrySetSourceEnabled(diary.Source, true, Now);
            // The period starts a month before the school year, so the marks of the last days are in it.
            var today = DateOnly.FromDateTime(Now.DateTime);
            // Example: on 15 March 2026 the month is before September, so the school year began on
            // 1 September 2025 and the start is 2 August 2025. On 10 October 2026 the start would
            // be 2 August 2026.
            var start = new DateOnly(today.Month < 9 ? today.Year - 1 : today.Year, 9, 1).AddDays(-30);
            diary.T.Store.SavePluginConfiguration(diary.Plugin, diary.Source,
                new Dictionary<string, object?> { ["start_date"] = start.ToString("yyyy-MM-dd") }, new Dictionary<string, char[]?>());
            return diary;
        }

        /// <summary>Opens the newest QR link the way a phone would.</summary>
        public async Task ScanAsync()
        {
            // The service's CA certificate is the only root the handler accepts.
            var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(ca));
            using var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectCallback = async (_, token) =>
                {
                    // Whatever host the URL names, the socket goes to the service's address. The
                    // host name is still used for TLS and the Host header.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(System.Net.IPEndPoint.Parse(Service.Address), token);
                    return new NetworkStream(socket, true);
                },
                SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                {
                    // Builds the chain against the service's CA alone, without revocation checks.
                    // The server certificate passes only if that CA issued it.
                    using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, CustomTrustStore = { trusted }, RevocationMode = X509RevocationMode.NoCheck } };
                    return chain.Build(new X509Certificate2(certificate!));
                } },
            });
            // Fetches the newest link as text, then requests that link; any non-success status
            // throws.
            var link = await http.GetStringAsync("https://login.mos.ru/stub/last-link");
            (await http.GetAsync(link)).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Sign-in saves the secrets. A scan starts in the background as soon as a QR challenge
        /// arrives. The child choice is answered with the requested id, or with null when that
        /// child is not offered.
        /// </summary>
        public Task<PluginAuthorizationResult> AuthorizeAsync(string child = "1001") =>
            T.Store.AuthorizePluginAsync(Plugin, Source, saveSecrets: true,
                update => { if (update is PluginQrChallenge) scan = ScanAsync(); },
                (choices, _) => Task.FromResult<string?>(choices.Any(c => c.Id == child) ? child : null));

        /// <summary>
        /// Runs one cycle over this plug-in alone. Settings come back as an empty dictionary, and
        /// the preview callback returns the preview it receives.
        /// </summary>
        public Task<PluginCycleResult> GetGradesAsync() =>
            T.Store.RunPluginCycleAsync(new PluginCatalog([Plugin], []),
                _ => Task.FromResult<IReadOnlyDictionary<string, object>?>(new Dictionary<string, object>()),
                (_, preview) => Task.FromResult<ImportPreview?>(preview));

        public async ValueTask DisposeAsync()
        {
            // Awaits the background scan first, so a failed scan surfaces here and the scan does
            // not outlive the service.
            if (scan is not null) await scan;
            await Service.DisposeAsync();
            T.Dispose();
        }
    }

    /// <summary>
    /// Builds one child object for the data file. The id string is parsed to a number, and each
    /// mark carries its id, its age in days, its subject and its value.
    /// </summary>
    static JsonObject Child(string id, params (int Id, int DaysAgo, string Subject, string Value)[] marks) => new()
    {
        ["id"] = int.Parse(id), ["first_name"] = "Маша", ["last_name"] = "Иванова",
        ["marks"] = new JsonArray([.. marks.Select(m => (JsonNode)new JsonObject
        {
            ["id"] = m.Id, ["days_ago"] = m.DaysAgo, ["subject_name"] = m.Subject, ["value"] = m.Value,
        })]),
    };

    [Fact]
    public async Task AuthorizeFetchAndRefreshAfterAnExpiredToken()
    {
        await using var diary = await Diary.StartAsync(
            Child("1001", (1, 2, "Математика", "5"), (2, 1, "Литература", "4")), Child("1002", (3, 1, "Физкультура", "5")));
        var authorized = await diary.AuthorizeAsync();
        Assert.Null(authorized.Error);
        Assert.True(diary.T.Store.HasPluginAccessPair(diary.Plugin, diary.Source));

        // Child 1001 is the default choice, so only its two marks are imported and the other
        // child's mark never appears.
        var first = Assert.Single((await diary.GetGradesAsync()).Entries);
        Assert.Equal((PluginCycleStatus.Imported, (PluginImportError?)null), (first.Status, first.Error));
        Assert.Equal(["Литература", "Математика"], diary.T.Store.GetOverview().Grades.Select(g => g.Subject).Order());

        // After the service expires the access token, the next fetch refreshes it and goes on.
        using (var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true }))
            (await http.PostAsync($"https://{diary.Service.Address}/stub/expire", null)).EnsureSuccessStatusCode();
        var second = Assert.Single((await diary.GetGradesAsync()).Entries);
        Assert.Equal((PluginCycleStatus.Pending, (PluginImportError?)null), (second.Status, second.Error));
        Assert.True(diary.T.Store.HasPluginAccessPair(diary.Plugin, diary.Source));

        // The stored pair stays readable after a PIN change.
        Assert.Equal(PinAttempt.Success, diary.T.Store.Parent.TryChangePin("1234", "5678", "5678"));
        Assert.Equal(PluginCycleStatus.Pending, Assert.Single((await diary.GetGradesAsync()).Entries).Status);
        // Removing the authorization also removes the stored access pair.
        Assert.True(diary.T.Store.TryRemovePluginAuthorization(diary.Source, Now));
        Assert.False(diary.T.Store.HasPluginAccessPair(diary.Plugin, diary.Source));
    }

    [Fact]
    public async Task AMarkTheImporterRefusesEndsInItsError()
    {
        await using var diary = await Diary.StartAsync(Child("1001", (1, 1, "Физкультура", "зачёт")));
        Assert.Null((await diary.AuthorizeAsync()).Error);
        var entry = Assert.Single((await diary.GetGradesAsync()).Entries);
        // A non-numeric mark value makes the importer fail the whole fetch, and nothing is stored.
        Assert.Equal((PluginCycleStatus.Failed, PluginImportError.FetchFailed), (entry.Status, entry.Error));
        Assert.Empty(diary.T.Store.GetOverview().Grades);
    }

    /// <summary>
    /// The two secret names and the identity namespace the host expects from this importer in the
    /// tests below.
    /// </summary>
    static readonly PluginAuthorization MeshAuthorization = new(["mesh_access_token", "mesh_refresh_token"], "mos.ru");

    /// <summary>
    /// Sends one line as UTF-8 bytes. A result comes back only when the line breaks the exchange; a
    /// regular "failed" line is kept in Final instead.
    /// </summary>
    static PluginImportResult? Accept(PluginAuthorizationMessages messages, string line) =>
        messages.Accept(System.Text.Encoding.UTF8.GetBytes(line));

    [Fact]
    public void TheHostReadsTheAuthorizeLines()
    {
        using var deadline = new CancellationTokenSource();
        var updates = new List<PluginAuthorizationUpdate>();
        // All three message readers share the same deadline token.
        using var messages = new PluginAuthorizationMessages("7", MeshAuthorization, updates.Add, deadline);
        // Every line repeats these envelope fields, and its source id must match the "7" the
        // reader was created with.
        const string envelope = "\"protocol_version\":1,\"action\":\"authorize\",\"source_id\":\"7\"";
        // 441 characters, one for each module of a 21-by-21 QR grid.
        var modules = new string('1', 21 * 21);
        Assert.Null(Accept(messages, "{\"type\":\"challenge\",\"expires_at\":\"2099-01-01T00:00:00Z\",\"qr\":{\"size\":21,\"modules\":\"" + modules + "\"}," + envelope + "}"));
        Assert.Null(Accept(messages, "{\"type\":\"status\",\"state\":\"waiting\"," + envelope + "}"));
        // The same state twice breaks the exchange.
        Assert.Equal(PluginImportError.InvalidResponse, Accept(messages, "{\"type\":\"status\",\"state\":\"waiting\"," + envelope + "}")!.Error);
        // Only the challenge and the first status reached the update callback; the repeated status
        // did not.
        Assert.Equal([typeof(PluginQrChallenge), typeof(PluginAuthorizationStatus)], updates.Select(u => u.GetType()));

        // This reader has no update callback. A "failed" line ends its exchange normally, with the
        // code and detail in Final and no token pair.
        using var failing = new PluginAuthorizationMessages("7", MeshAuthorization, null, deadline);
        Assert.Null(Accept(failing, "{\"type\":\"failed\",\"error\":{\"code\":\"authorization\",\"detail\":\"qr_expired\"}," + envelope + "}"));
        Assert.Equal((PluginImportError.Authorization, "qr_expired"), (failing.Final!.Error, failing.Final.ErrorDetail));
        Assert.Null(failing.Final.Pair);

        using var malformed = new PluginAuthorizationMessages("7", MeshAuthorization, null, deadline);
        // A cut-off line is reported as invalid JSON. A line naming source 8 is refused as a
        // source mismatch.
        Assert.Equal("invalid_json", Accept(malformed, "{\"type\":")!.Diagnostics.Single().Code);
        Assert.Equal("source_mismatch", Accept(malformed, "{\"type\":\"status\",\"state\":\"scanned\",\"protocol_version\":1,\"action\":\"authorize\",\"source_id\":\"8\"}")!.Diagnostics.Single().Code);
    }

    [Fact]
    public void TheHostReadsAnErrorAnswer()
    {
        // A fetch answer that carries only an error object, with a known code and a detail.
        var answer = "{\"error\":{\"code\":\"fetch_failed\",\"detail\":\"pagination_detected\"},\"protocol_version\":1,\"action\":\"fetch\",\"source_id\":\"7\"}"u8.ToArray();
        var result = PluginResponse.Read(answer, 1, 7, "7", default, "1001", MeshAuthorization);
        Assert.Equal((PluginImportError.FetchFailed, "pagination_detected"), (result.Error, result.ErrorDetail));
        // The unknown code "boom" makes the error object itself invalid.
        Assert.Equal("invalid_error", PluginResponse.Read("{\"error\":{\"code\":\"boom\"},\"protocol_version\":1,\"action\":\"fetch\",\"source_id\":\"7\"}"u8.ToArray(),
            1, 7, "7", default).Diagnostics.Single().Code);
    }
}
