/*
 * Declares the immutable records the ledger uses for merging: a root, its observations, a change
 * from the previous to the selected main observation with dispute data, and a private grouping of
 * a root with its observations.
 */
using System.Collections.Immutable;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    private sealed partial record AppliedImport;
    internal sealed record MergeRoot(long Id, long RevisionId, long MainObservationId, int Grade, bool Deleted, string? LocalBasisDate, string? EligibleDate, long Actual, long AccrualCount, string State);
    internal sealed partial record MergeObservation(long Id, long RecordId, long MarkId, long SourceId, string SourceKind, string? SourceName, string? ExternalId, long SubjectId, string Subject, string OriginalSubject, string GradeDate, int Grade, bool Deleted, string? Comment, long RootId);

    /// <summary>
    /// Previous and Selected are nullable, so a change can describe a root that gains or loses its
    /// main observation.
    /// </summary>
    internal sealed record MainRecordChange(
        MergeRoot Root,
        MergeObservation? Previous,
        MergeObservation? Selected,
        ObservationTransition Transition,
        ImmutableArray<OpenGradeMatch> OpenDisputes,
        ImmutableArray<long> RestorationCandidates)
    {
        /// <summary>
        /// A change is disputed if either list has any entry; it is undisputed only when both are
        /// empty.
        /// </summary>
        internal bool IsDisputed => !OpenDisputes.IsEmpty || !RestorationCandidates.IsEmpty;
    }

    private sealed record MainRecordGroup(
        MergeRoot Root,
        ImmutableArray<MergeObservation> Observations,
        ImmutableArray<OpenGradeMatch> OpenDisputes);
}
