/*
 * Immutable records describe an external import source and pair it with its plugin and
 * configuration for a cycle. Further records summarise subjects and their aliases.
 * PluginConfiguration holds setting values separately from the set of secret names that are saved.
 */
using System.Collections.Immutable;
using GaldaVio.Core.Import;

namespace GaldaVio.Core.Data;

public sealed record PluginCycleSource(
    ExternalSource Source,
    ImportPlugin Plugin,
    PluginConfiguration Configuration);

public sealed record ExternalSource(
    long Id,
    string Name,
    string ImporterId,
    bool Enabled,
    bool HasHistory,
    DateTimeOffset? LastImport)
{
    public bool HasIdentity { get; init; }
    public bool RequiresAuthorization { get; init; }
}

public sealed record PluginConfiguration(
    ImmutableDictionary<string, object> Values,
    ImmutableHashSet<string> SavedSecrets);

public sealed record SubjectAliasSummary(long Id, string NameKey, long SourceId,
    string SourceName, bool IsManual);

public sealed record SubjectSummary(long Id, string Name, ImmutableArray<SubjectAliasSummary> Aliases);
