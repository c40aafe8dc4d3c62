/*
 * Holds the fixed metadata of one discovered plugin: its identity, version, executables, settings
 * and optional authorization. All of it is set once in the internal constructor and is read-only
 * afterwards, so only code in this assembly creates instances; the plugins root and the directory
 * name are also visible only there.
 */
using System.Collections.Immutable;

namespace GaldaVio.Core.Import;

/// A valid, enabled local plugin available to the host UI.
public sealed class ImportPlugin
{
    internal ImportPlugin(
        string id,
        string name,
        string version,
        ImmutableDictionary<string, string> executables,
        ImmutableArray<PluginSetting> settings,
        string pluginsRoot,
        string directoryName,
        PluginAuthorization? authorization = null)
    {
        Id = id;
        Name = name;
        Version = version;
        Executables = executables;
        Settings = settings;
        PluginsRoot = pluginsRoot;
        DirectoryName = directoryName;
        Authorization = authorization;
    }

    public string Id { get; }
    public string Name { get; }
    public string Version { get; }
    public ImmutableDictionary<string, string> Executables { get; }
    public ImmutableArray<PluginSetting> Settings { get; }
    public PluginAuthorization? Authorization { get; }
    /// <summary>
    /// The name is compared ordinally, so case must match exactly; a plugin without authorization
    /// manages no secrets and gives false.
    /// </summary>
    public bool IsManagedSecret(string name) => Authorization?.Secrets.Contains(name, StringComparer.Ordinal) == true;
    internal string PluginsRoot { get; }
    internal string DirectoryName { get; }
    public int ProtocolVersion => 1;
}
