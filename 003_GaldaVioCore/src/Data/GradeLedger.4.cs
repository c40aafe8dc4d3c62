using System.Collections.Immutable;
using GaldaVio.Core.Import;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    private sealed partial record ExistingImportRecord
    {
        /// <summary>
        /// Callers bind by position, so the order of these out parameters is the contract. Many
        /// neighbours share a type (long, string), so reordering still compiles but silently swaps
        /// values.
        /// </summary>
        public void Deconstruct(
            out long RecordId,
            out long MarkId,
            out string ExternalId,
            out long RootId,
            out string RootState,
            out long MainRecordId,
            out string CurrentBasis,
            out string CurrentEligible,
            out int RootGrade,
            out string Date,
            out string Subject,
            out int Grade,
            out string Comment,
            out bool Deleted,
            out long LatestAliasId,
            out long Actual,
            out long AccrualCount,
            out long SubjectId)
        {
            (RecordId, MarkId, ExternalId, RootId, RootState, MainRecordId) =
                (this.RecordId, this.MarkId, this.ExternalId, this.RootId, this.RootState, this.MainRecordId);
            (CurrentBasis, CurrentEligible, RootGrade, Date, Subject, Grade) =
                (this.CurrentBasis, this.CurrentEligible, this.RootGrade, this.Date, this.Subject, this.Grade);
            (Comment, Deleted, LatestAliasId, Actual, AccrualCount, SubjectId) =
                (this.Comment, this.Deleted, this.LatestAliasId, this.Actual, this.AccrualCount, this.SubjectId);
        }
    }

    /// <summary>
    /// Existing is nullable, so consumers must handle a planned record with no stored counterpart.
    /// </summary>
    private sealed record PlannedImportRecord(
        ImportGradeRecord Input,
        ImportChangeKind Change,
        ExistingImportRecord? Existing,
        ImmutableArray<ImportBindingCandidate> BindingCandidates);

    /// <summary>
    /// Unlike a planned record, a deletion always carries a stored record.
    /// </summary>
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
        /// Counts every entry in Matches without filtering, so an empty list gives 0.
        /// </summary>
        internal int PotentialMatchCount => Matches.Count;
    }
}
