/*
 * Covers plug-in discovery, which reads plugins/<folder>/plugin.json under a root folder. It also
 * covers how the store handles plug-in sources. Discovery is checked against the manifest shipped
 * with the importer and against a minimal valid manifest changed one property at a time. Each case
 * writes into a fresh temporary folder and deletes it afterwards. The last test walks one source
 * through connecting, configuring, enabling, switching to another plug-in and deleting.
 */
using System.Text.Json.Nodes;
using GaldaVio.Core.Import;

namespace GaldaVio.Tests;

public class PluginTests
{
    static readonly DateTimeOffset Now = TestStore.Now;

    /// <summary>Copies the importer's shipped manifest into root/plugins/mesh and discovers it.</summary>
    internal static ImportPlugin Manifest(string root)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "plugins", "mesh")).FullName;
        File.Copy(Path.Combine(RepoRoot, "GaldaVio.MeshImporter", "plugin.json"), Path.Combine(folder, "plugin.json"), true);
        return PluginDiscovery.Discover(root).Plugins.Single();
    }

    /// <summary>
    /// Walks up the parent folders from the test output directory until one of them holds
    /// GaldaVio.slnx.
    /// </summary>
    internal static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "GaldaVio.slnx"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    [Fact]
    public void TheShippedManifestIsDiscovered()
    {
        var root = Directory.CreateTempSubdirectory("galdavio-plugins-").FullName;
        try
        {
            var plugin = Manifest(root);
            Assert.Equal(("mesh", "1.0.0", 1), (plugin.Id, plugin.Version, plugin.ProtocolVersion));
            // Settings keep their manifest order.
            Assert.Equal(["start_date", "mesh_access_token", "mesh_refresh_token"], plugin.Settings.Select(s => s.Name));
            Assert.Equal("mos.ru", plugin.Authorization!.IdentityNamespace);
            Assert.True(plugin.IsManagedSecret("mesh_refresh_token"));
            // Executables map a runtime identifier to a path inside the plug-in folder.
            Assert.Equal("GaldaVio.MeshImporter", plugin.Executables["linux-x64"]);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// The manifest body comes without braces, so tests can wrap it, parse it into an object and
    /// change single properties. Both settings are optional secrets.
    /// </summary>
    const string Valid = """
        "id":"x1","name":"X","version":"1","protocol_version":1,"executables":{"linux-x64":"bin/x"},
        "settings":[{"name":"token","label":"Token","type":"secret","required":false},{"name":"other","label":"Other","type":"secret","required":false}]
        """;

    /// <summary>
    /// Each row names a property and its new JSON, or null to drop it; the first row leaves the
    /// manifest as it is. The faults tried are an unknown property, a path-like id, a missing
    /// version and protocol 2. The others are an executable path that leaves the folder, an unknown
    /// setting type and an authorization secret not among the settings.
    /// </summary>
    [Theory]
    [InlineData(null, null, null)]
    [InlineData("extra", "1", PluginDiscoveryError.InvalidManifest)]
    [InlineData("id", "\"../x\"", PluginDiscoveryError.InvalidManifest)]
    [InlineData("version", null, PluginDiscoveryError.InvalidManifest)]
    [InlineData("protocol_version", "2", PluginDiscoveryError.IncompatibleProtocol)]
    [InlineData("executables", "{\"linux-x64\":\"../x\"}", PluginDiscoveryError.InvalidPath)]
    [InlineData("settings", "[{\"name\":\"a\",\"label\":\"A\",\"type\":\"color\",\"required\":false}]", PluginDiscoveryError.InvalidManifest)]
    [InlineData("authorization", "{\"identity_namespace\":\"x\",\"secrets\":[\"token\",\"missing\"]}", PluginDiscoveryError.InvalidManifest)]
    public void AManifestWithAFaultIsRefused(string? property, string? json, PluginDiscoveryError? error)
    {
        var manifest = JsonNode.Parse("{" + Valid + "}")!.AsObject();
        // With null JSON the property is first set to null, then removed, so it is absent
        // altogether.
        if (property is not null) manifest[property] = json is null ? null : JsonNode.Parse(json);
        if (property is not null && json is null) manifest.Remove(property);
        var catalog = Discover(manifest.ToJsonString());
        if (error is null) Assert.Single(catalog.Plugins);
        else Assert.Equal(new PluginDiscoveryIssue("x", error.Value), Assert.Single(catalog.Issues));
    }

    /// <summary>
    /// A manifest cut off mid-object counts as an invalid manifest.
    /// </summary>
    [Fact]
    public void AManifestThatIsNotJsonIsRefused() =>
        Assert.Equal(PluginDiscoveryError.InvalidManifest, Assert.Single(Discover("{\"id\":").Issues).Error);

    /// <summary>
    /// Writes the manifest as plugins/x/plugin.json in a fresh root and discovers plug-ins from
    /// that root. The folder is removed whether discovery succeeds or throws.
    /// </summary>
    static PluginCatalog Discover(string manifest)
    {
        var root = Directory.CreateTempSubdirectory("galdavio-plugins-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "plugins", "x")).FullName, "plugin.json"), manifest);
            return PluginDiscovery.Discover(root);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ASourceIsConnectedConfiguredEnabledAndDeleted()
    {
        using var t = new TestStore();
        var plugin = Manifest(t.Folder);
        var id = t.Store.TryConnectPlugin(plugin, Now)!.Value;
        // Connecting the same plug-in a second time yields null.
        Assert.Null(t.Store.TryConnectPlugin(plugin, Now));
        var source = Assert.Single(t.Store.GetExternalSources());
        // A new source starts disabled and needs sign-in, as the mesh manifest declares
        // authorization.
        Assert.Equal(("mesh", false, true), (source.ImporterId, source.Enabled, source.RequiresAuthorization));
        t.Store.SavePluginConfiguration(plugin, id, new Dictionary<string, object?> { ["start_date"] = "2026-01-10" }, new Dictionary<string, char[]?>());
        Assert.Equal("2026-01-10", t.Store.GetPluginConfiguration(plugin, id).Values["start_date"]);
        // A value for an authorization secret cannot be saved through the configuration, and
        // trying throws.
        Assert.Throws<ArgumentException>(() => t.Store.SavePluginConfiguration(plugin, id,
            new Dictionary<string, object?>(), new Dictionary<string, char[]?> { ["mesh_access_token"] = "x".ToCharArray() }));
        Assert.True(t.Store.TrySetSourceEnabled(id, true, Now));
        Assert.True(t.Store.GetExternalSources().Single().Enabled);
        // The source's plug-in is replaced by one that needs no sign-in.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(t.Folder, "plugins", "x")).FullName, "plugin.json"), "{" + Valid + "}");
        var other = PluginDiscovery.Discover(t.Folder).Plugins.Single(p => p.Id == "x1");
        // Passing the existing source id reconnects that source to the other plug-in and keeps its
        // id.
        Assert.Equal(id, t.Store.TryConnectPlugin(other, Now, id));
        Assert.Equal(("x1", false), (t.Store.GetExternalSources().Single().ImporterId, t.Store.GetExternalSources().Single().RequiresAuthorization));
        Assert.True(t.Store.TryDeleteSource(id));
        Assert.Empty(t.Store.GetExternalSources());
    }
}
