/*
 * Declares the private records GradeLedger uses to carry an import from plan to result: a plan of
 * per-record changes, deletions and binding errors, a finance snapshot, and the applied outcome
 * with new marks and matches.
 */
using System.Collections.Immutable;
using GaldaVio.Core.Import;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    /// <summary>
    /// Existing is nullable, so a planned record may have no existing counterpart.
    /// </summary>
    private sealed record PlannedImportRecord(
        ImportGradeRecord Input,
        ImportChangeKind Change,
        ExistingImportRecord? Existing,
        ImmutableArray<ImportBindingCandidate> BindingCandidates);

    private sealed record PlannedImportDeletion(ExistingImportRecord Existing);

    private sealed record ImportPlan(
        ImportSource Source,
        DateOnly BasisDate,
        IReadOnlyList<PlannedImportRecord> Records,
        IReadOnlyList<PlannedImportDeletion> Deletions,
        IReadOnlyList<ImportError> BindingErrors);

    private sealed record AfterImportFinance(
        string State,
        string? EligibleDate,
        long Actual,
        long Target,
        long AccrualCount);

    private sealed partial record AppliedImport(
        long SourceId,
        IReadOnlyDictionary<int, long> NewMarks,
        IReadOnlyList<ImportMatch> Matches)
    {
        /// <summary>
        /// Counts every entry in Matches, with no filtering.
        /// </summary>
        internal int PotentialMatchCount => Matches.Count;
    }
}
