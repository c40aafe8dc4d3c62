/*
 * ReadEntry turns one plugin directory into an Entry that holds either an ImportPlugin built from
 * the directory's plugin.json or an error kind, always with the directory name and, once it has
 * been checked, the plugin id. Checks run in a fixed order, and the first one that fails decides
 * the error: the directory and manifest path states, the manifest size, the top-level field and id
 * check, the required values with settings and authorization, the protocol version, and then the
 * executable paths. JSON and decoding failures are reported as InvalidManifest, and file errors
 * accepted by IsFileError as DirectoryUnavailable.
 */
namespace GaldaVio.Core.Import;

using System.Collections.Immutable;
using System.Text;
using System.Text.Json;

public static partial class PluginDiscovery
{
    /// <summary>The file that describes a plugin, in the root of its own directory.</summary>
    public const string ManifestName = "plugin.json";

    /// <summary>Reads and validates one plugin directory's manifest.</summary>
    static Entry ReadEntry(string root, string directory)
    {
        // The directory's last path segment names the entry in every result, even when the
        // manifest has no usable id.
        var name = Path.GetFileName(directory);
        try
        {
            if (PathState(directory, directory: true) is not PathStatus.Present) return new(name, Error: PluginDiscoveryError.InvalidPath);
            var path = Path.Combine(directory, ManifestName);
            // A missing manifest counts as a bad manifest, while an Unsafe manifest path counts as
            // a path error; Present falls through to reading.
            switch (PathState(path, directory: false))
            {
                case PathStatus.Missing: return new(name, Error: PluginDiscoveryError.InvalidManifest);
                case PathStatus.Unsafe: return new(name, Error: PluginDiscoveryError.InvalidPath);
            }
            byte[] bytes;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Checking the length before allocating bounds the buffer by MaxManifestBytes, and
                // a larger file is rejected without being read.
                if (stream.Length > MaxManifestBytes) return new(name, Error: PluginDiscoveryError.InvalidManifest);
                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }
            using var document = PluginJson.Parse(bytes);
            var manifest = document.RootElement;
            // The id is read before it is validated, so failures up to the id check carry no id,
            // and later failures report it.
            var id = manifest.Field("id").Text();
            if (!manifest.Only("id", "name", "version", "protocol_version", "executables", "settings", "authorization")
                || !IsIdentifier(id!)) return new(name, Error: PluginDiscoveryError.InvalidManifest);
            var protocol = manifest.Field("protocol_version").Integer();
            var executables = manifest.Field("executables");
            var pluginName = manifest.Field("name").Text();
            var version = manifest.Field("version").Text();
            // Settings are read before authorization because ReadAuthorization takes the settings
            // it produced.
            if (!PluginJson.NonBlank(pluginName) || !PluginJson.NonBlank(version) || protocol is null
                || executables.ValueKind != JsonValueKind.Object || !executables.EnumerateObject().Any()
                || executables.EnumerateObject().Any(item => item.Value.Text() is null)
                || !ReadSettings(manifest.Field("settings"), out var settings)
                || !ReadAuthorization(manifest.Field("authorization"), settings, out var authorization))
                return new(name, id, Error: PluginDiscoveryError.InvalidManifest);
            // The protocol is compared only after the rest of the manifest is well formed, so a
            // malformed manifest with another protocol still reports InvalidManifest.
            if (protocol != PluginJson.Version) return new(name, id, Error: PluginDiscoveryError.IncompatibleProtocol);
            // Text() is non-null here because the earlier check rejected any executable without a
            // text value.
            if (executables.EnumerateObject().Any(item => !IsRelativeExecutable(item.Value.Text()!)))
                return new(name, id, Error: PluginDiscoveryError.InvalidPath);
            // Keys compare ordinally, so names that differ only in case stay separate entries.
            var paths = executables.EnumerateObject().ToImmutableDictionary(item => item.Name, item => item.Value.Text()!, StringComparer.Ordinal);
            return new(name, id, new ImportPlugin(id!, pluginName!, version!, paths, settings, root, name, authorization));
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            // Malformed JSON and invalid UTF-8 bytes both count as a bad manifest.
            return new(name, Error: PluginDiscoveryError.InvalidManifest);
        }
        catch (Exception exception) when (IsFileError(exception))
        {
            // File system failures differ from a bad manifest, so they get their own error kind.
            return new(name, Error: PluginDiscoveryError.DirectoryUnavailable);
        }
    }
}
