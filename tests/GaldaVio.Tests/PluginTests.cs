using GaldaVio.Core.Import;

namespace GaldaVio.Tests;

public class PluginTests
{
    /// <summary>Writes a plug-in folder with the given manifest under root/plugins and discovers it.</summary>
    internal static ImportPlugin Manifest(string root)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "plugins", "mesh")).FullName;
        File.Copy(Path.Combine(RepoRoot, "004_MeshImporter", "plugin.json"), Path.Combine(folder, "plugin.json"), true);
        return PluginDiscovery.Discover(root).Plugins.Single();
    }

    internal static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "GaldaVio.slnx"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }
}
