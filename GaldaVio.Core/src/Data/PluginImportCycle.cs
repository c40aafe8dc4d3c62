/*
 * Records each external source's status in a plugin import cycle, plus the whole cycle's entries
 * and an optional error that stopped it.
 */
using GaldaVio.Core.Import;
using System.Collections.Immutable;

namespace GaldaVio.Core.Data;

public sealed record PluginCycleEntry(
    ExternalSource Source,
    PluginCycleStatus Status,
    PluginImportError? Error = null)
{
    /// <summary>
    /// Starts as Empty rather than a default array, so enumerating an entry without diagnostics
    /// does not throw.
    /// </summary>
    public ImmutableArray<ImportError> Diagnostics { get; init; } = ImmutableArray<ImportError>.Empty;

    public bool HasAdditionalErrors { get; init; }

    public bool PackageMissing { get; init; }
}

public sealed record PluginCycleResult(
    ImmutableArray<PluginCycleEntry> Entries,
    PluginImportError? StopReason);
