/*
 * Builds a catalog of sync plugins from the subdirectories of the instance's plugins folder.
 * Discover reads each subdirectory through ReadEntry into an Entry record, then rejects every
 * entry whose id is shared and publishes the rest as plugins or issues. PathState is the common
 * gate: it refuses links, reparse points, devices and any directory-versus-file mismatch.
 * TryGetExecutable repeats those checks segment by segment when a plugin is about to run.
 * Filesystem exceptions that IsFileError accepts are turned into discovery errors instead of
 * propagating.
 */
namespace GaldaVio.Core.Import;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>Discovers installed sync plugins from <c>&lt;instance&gt;/plugins</c>.</summary>
public static partial class PluginDiscovery
{
    const int MaxManifestBytes = 1048576;

    enum PathStatus { Present, Missing, Unsafe }

    /// <summary>Discovers and validates every plugin directory once.</summary>
    public static PluginCatalog Discover(string instanceDirectory)
    {
        var root = Path.GetFullPath(Path.Combine(instanceDirectory, "plugins"));
        var entries = new List<Entry>();
        try
        {
            // A missing plugins folder is not an error and gives an empty catalog with no issues.
            // An unsafe root gives one issue with a null directory. Present falls through to the
            // scan.
            switch (PathState(root, directory: true))
            {
                case PathStatus.Missing:
                    return new([], []);
                case PathStatus.Unsafe:
                    return new([], [new(null, PluginDiscoveryError.InvalidPath)]);
            }
            // Ordinal ordering keeps plugin and issue order independent of the order the
            // filesystem enumerates in.
            foreach (var directory in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
                entries.Add(ReadEntry(root, directory));
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            // A filesystem failure anywhere in the scan discards the entries read so far and
            // reports a single issue.
            return new([], [new(null, PluginDiscoveryError.DirectoryUnavailable)]);
        }
        // Duplicates are collected before anything is published, so every entry sharing an id is
        // rejected, not only the later ones. For example, two directories that both declare "sync"
        // each get DuplicateId and neither is published. Entries with a null Id take no part.
        var duplicateIds = entries
            .Where(entry => entry.Id is not null)
            .GroupBy(entry => entry.Id!, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.Ordinal);
        var plugins = ImmutableArray.CreateBuilder<ImportPlugin>();
        var issues = ImmutableArray.CreateBuilder<PluginDiscoveryIssue>();
        foreach (var entry in entries)
        {
            // Precedence is duplicate id, then the entry's own error, then its plugin. An entry
            // with none of these is dropped without an issue.
            if (entry.Id is not null && duplicateIds.Contains(entry.Id)) issues.Add(new(entry.Directory, PluginDiscoveryError.DuplicateId));
            else if (entry.Error is { } error) issues.Add(new(entry.Directory, error));
            else if (entry.Plugin is { } plugin) plugins.Add(plugin);
        }
        return new(plugins.ToImmutable(), issues.ToImmutable());
    }

    /// <summary>Validates an optional credential-free identity boundary and credential names.</summary>
    static bool ReadAuthorization(JsonElement value, ImmutableArray<PluginSetting> settings, out PluginAuthorization? authorization)
    {
        authorization = null;
        // An absent value is valid and leaves authorization null. A value that is present must be
        // an object holding only these two keys.
        if (value.ValueKind == JsonValueKind.Undefined) return true;
        var identity = value.Field("identity_namespace").Text();
        var secrets = value.Field("secrets");
        if (!value.Only("identity_namespace", "secrets") || !PluginJson.IsIdentityNamespace(identity)
            || secrets.ValueKind != JsonValueKind.Array || secrets.GetArrayLength() != 2)
            return false;
        // The first secret is the storage name and the second is the scan name. Text yields null
        // for non-strings, and Declared then matches no setting.
        var storage = secrets[0].Text();
        var scan = secrets[1].Text();
        // Both names must differ and each must name an optional Secret setting. For example,
        // ["token","token"] is rejected.
        if (storage == scan || !Declared(storage!) || !Declared(scan!)) return false;
        authorization = new([storage!, scan!], identity!);
        return true;

        bool Declared(string name) => settings.Any(field =>
            field.Name == name && field.Type == PluginSettingType.Secret && !field.Required);
    }

    /// <summary>Validates only the setting types understood by the plugin contract.</summary>
    static bool ReadSettings(JsonElement value, out ImmutableArray<PluginSetting> settings)
    {
        settings = [];
        // On any failure the out value stays empty. An empty array succeeds with no settings.
        if (value.ValueKind != JsonValueKind.Array) return false;
        // Names are compared ordinally, so a repeated name fails the whole list while "Token" and
        // "token" may coexist.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var values = ImmutableArray.CreateBuilder<PluginSetting>();
        foreach (var setting in value.EnumerateArray())
        {
            var name = setting.Field("name").Text();
            var label = setting.Field("label").Text();
            // Any unknown or missing type maps to null, which rejects the list below.
            var type = setting.Field("type").Text() switch
            {
                "string" => (PluginSettingType?)PluginSettingType.String,
                "secret" => PluginSettingType.Secret,
                "integer" => PluginSettingType.Integer,
                "boolean" => PluginSettingType.Boolean,
                "file" => PluginSettingType.File,
                _ => null,
            };
            var required = setting.Field("required");
            // One bad setting invalidates the entire array. Only also rejects items that are not
            // objects, and required must be a JSON true or false literal, not a string.
            if (!setting.Only("name", "label", "type", "required") || !IsIdentifier(name!) || !ids.Add(name!) ||
                !PluginJson.NonBlank(label!) || type is null ||
                required.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return false;
            values.Add(new(name!, label!, type.Value, required.ValueKind == JsonValueKind.True));
        }
        settings = values.ToImmutable();
        return true;
    }

    /// <summary>Returns a safe executable path only when the manifest entry exists by exact case.</summary>
    internal static PluginDiscoveryError? TryGetExecutable(ImportPlugin plugin, out string executable)
    {
        // Every failure path leaves executable empty.
        executable = "";
        try
        {
            // The executable is chosen by the current runtime identifier, such as "linux-x64". A
            // missing key means the plugin cannot run here.
            if (!plugin.Executables.TryGetValue(RuntimeInformation.RuntimeIdentifier, out var relativePath))
                return PluginDiscoveryError.ExecutableUnavailable;
            var directory = Path.Combine(plugin.PluginsRoot, plugin.DirectoryName);
            // The root and the plugin directory are checked again at launch rather than relying on
            // the earlier discovery result.
            if (PathState(plugin.PluginsRoot, directory: true) is not PathStatus.Present ||
                PathState(directory, directory: true) is not PathStatus.Present)
                return PluginDiscoveryError.InvalidPath;
            var segments = relativePath.Split('/');
            var path = directory;
            // Intermediate segments must be real directories and the last must be a regular file.
            // For "bin/tool", dir/bin is checked as a directory and dir/bin/tool as a file.
            for (var index = 0; index < segments.Length; index++)
            {
                path = Path.Combine(path, segments[index]);
                switch (PathState(path, index < segments.Length - 1))
                {
                    case PathStatus.Missing:
                        return PluginDiscoveryError.ExecutableUnavailable;
                    case PathStatus.Unsafe:
                        return PluginDiscoveryError.InvalidPath;
                }
            }
            // On Windows, only an .exe extension is accepted. Elsewhere, at least one of the user,
            // group or other execute bits must be set.
            if (OperatingSystem.IsWindows())
            {
                if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return PluginDiscoveryError.ExecutableUnavailable;
            }
            else
            {
                var mode = File.GetUnixFileMode(path);
                if ((mode & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) == 0)
                    return PluginDiscoveryError.ExecutableUnavailable;
            }
            executable = path;
            return null;
        }
        catch (Exception exception) when (IsFileError(exception))
        {
            return PluginDiscoveryError.ExecutableUnavailable;
        }
    }

    static PathStatus PathState(string path, bool directory)
    {
        try
        {
            FileSystemInfo info = directory ? new DirectoryInfo(path) : new FileInfo(path);
            // GetAttributes throws the not-found exceptions that map to Missing. Any other
            // exception reaches the caller, which filters it with IsFileError.
            var attributes = File.GetAttributes(path);
            // The path is Unsafe if it is a symbolic link, a reparse point or a device, or if its
            // directory flag differs from what was asked for.
            return info.LinkTarget is not null || attributes.HasFlag(FileAttributes.ReparsePoint)
                || attributes.HasFlag(FileAttributes.Device) || attributes.HasFlag(FileAttributes.Directory) != directory
                    ? PathStatus.Unsafe : PathStatus.Present;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return PathStatus.Missing;
        }
    }

    /// <summary>
    /// Only these exception kinds count as filesystem failures; anything else propagates.
    /// </summary>
    static bool IsFileError(Exception ex) => ex is IOException or UnauthorizedAccessException
        or ArgumentException or NotSupportedException or System.Security.SecurityException;

    /// <summary>Allows ordinary filesystem names while rejecting names with native path meaning.</summary>
    internal static bool IsIdentifier(string value) => value is [var first, ..]
        && char.IsAsciiLetterOrDigit(first)
        && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');

    /// <summary>Accepts only relative, same-directory, ordinary files on every supported host OS.</summary>
    static bool IsRelativeExecutable(string path) => path.Split('/')
        .All(segment => segment.Length > 0 && segment is not "." and not ".." && !segment.EndsWith('.') && !segment.EndsWith(' ') &&
            !segment.Any(ch => char.IsControl(ch) || "\\\\:*?\"<>|".Contains(ch)) && !IsDeviceName(segment));

    /// <summary>Detects Windows names that remain reserved regardless of case, trailing space, or extension.</summary>
    static bool IsDeviceName(string segment)
    {
        // Only the part before the first dot counts, trimmed and uppercased. For example,
        // "com1.txt" becomes "COM1" and is reserved, while "console" is not.
        var root = segment.Split('.', 2)[0];
        var name = root.TrimEnd().ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) &&
                "0123456789¹²³".Contains(name[3]));
    }

    /// <summary>Entry retains both plugin identity and error to detect duplicates before publication.</summary>
    sealed record Entry(string Directory, string? Id = null, ImportPlugin? Plugin = null, PluginDiscoveryError? Error = null);
}
