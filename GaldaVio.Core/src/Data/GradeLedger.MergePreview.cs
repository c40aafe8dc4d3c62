/*
 * Holds the read-only data behind a GradeLedger merge preview: the kept root, the main
 * observation, the roots involved, observation-to-root membership pairs, observations, matches,
 * related operation ids and a computed result. MergePreview takes every part through its
 * constructor and exposes each as a get-only property, so a built preview stays fixed.
 */
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    internal sealed class MergePreview
    {
        public MergePreview(
            long keptRootId,
            long mainObservationId,
            ImmutableArray<MergeRoot> roots,
            ImmutableArray<(long ObservationId, long RootId)> members,
            ImmutableArray<MergeObservation> observations,
            ImmutableArray<MergeMatch> matches,
            ImmutableArray<long> operationIds,
            MergeResult result)
        {
            KeptRootId = keptRootId;
            MainObservationId = mainObservationId;
            Roots = roots;
            Members = members;
            Observations = observations;
            Matches = matches;
            OperationIds = operationIds;
            Result = result;
        }

        internal long KeptRootId { get; }

        internal long MainObservationId { get; }

        internal ImmutableArray<MergeRoot> Roots { get; }

        /// <summary>
        /// Each pair ties one observation id to a root id, so membership is kept apart from the
        /// observation records themselves.
        /// </summary>
        internal ImmutableArray<(long ObservationId, long RootId)> Members { get; }

        internal ImmutableArray<MergeObservation> Observations { get; }

        internal ImmutableArray<MergeMatch> Matches { get; }

        internal ImmutableArray<long> OperationIds { get; }

        internal MergeResult Result { get; }
    }

    internal sealed partial record MergeObservation;

    /// <summary>
    /// ResolvedUtc and MergeId are nullable, so a match can be held without a resolution time or a
    /// merge id.
    /// </summary>
    internal sealed record MergeMatch(
        long Id,
        long MarkId,
        long CandidateId,
        long MarkRoot,
        long CandidateRoot,
        string Outcome,
        long? ResolvedUtc,
        long? MergeId);

    /// <summary>
    /// ImmediateAccrual is the only nullable value here, and both dates are held as strings.
    /// </summary>
    internal sealed record MergeResult(
        string State,
        string LocalBasisDate,
        string EligibleDate,
        long Actual,
        long Target,
        long Compensation,
        long? ImmediateAccrual,
        bool HasConflict,
        bool IsDisputed);
}
