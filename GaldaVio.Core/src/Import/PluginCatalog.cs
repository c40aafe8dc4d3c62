using System.Collections.Immutable;

namespace GaldaVio.Core.Import;

/// Why an installed plugin directory did not contribute an available option.
public sealed record PluginDiscoveryIssue(string DirectoryName, PluginDiscoveryError Error);

/// The snapshot of locally installed, enabled plugins and excluded candidates.
public sealed record PluginCatalog(
    ImmutableArray<ImportPlugin> Plugins,
    ImmutableArray<PluginDiscoveryIssue> Issues);
