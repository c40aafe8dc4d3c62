/*
 * Holds the ledger's row-reading helper and the records that carry query rows into import merging
 * and accrual. ReadMergeRows runs a query with "$roots" bound to the given ids, maps each row
 * through a caller-supplied delegate, and returns an immutable array; OptionalText maps SQL NULL
 * to null.
 */
using System;
using System.Collections.Immutable;
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    private ImmutableArray<T> ReadMergeRows<T>(
        SqliteTransaction? tx,
        string ids, string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
    {
        // "$roots" is bound ahead of the caller's parameters.
        using var c = SqliteDatabase.Command(_connection, sql, tx, [("$roots", ids), .. parameters]);
        using var row = c.ExecuteReader(); var list = ImmutableArray.CreateBuilder<T>();
        while (row.Read()) list.Add(read(row));
        // All rows are read before returning, so the reader and command are disposed before
        // callers use the results.
        return list.ToImmutable();
    }

    private static string? OptionalText(SqliteDataReader row, int column)
        => row.IsDBNull(column) ? null : row.GetString(column);

    private sealed record ManualGrade(
        long RecordId, long SourceId, long AliasId,
        string Date, string Subject, int Grade, string Comment, string Basis, string? Due,
        bool HasAccrued);

    internal sealed record ObservationTransition(
        string State, string? Basis, string? Due, bool StartsToday);

    internal sealed record AccrualCandidate(
        long Mark, long Revision, long Observation, int Grade, string Basis)
    {
        /// <summary>
        /// Derived from Grade on each access, not stored.
        /// </summary>
        internal int Amount => GradeScale.GetContribution(Grade);
    }

    private sealed record ImportSource(long? Id, string Name, bool IsNew);

    /// <summary>
    /// Callers bind by position, so the order of these members is the contract. Many neighbours
    /// share a type (long, string), so reordering still compiles but silently swaps values.
    /// </summary>
    private sealed partial record ExistingImportRecord(
        long RecordId, long MarkId, string ExternalId,
        long RootId, string RootState, long MainRecordId,
        string? CurrentBasis, string? CurrentEligible,
        int RootGrade,
        string Date, string Subject, int Grade, string? Comment, bool Deleted,
        long LatestAliasId, long Actual, long AccrualCount, long SubjectId)
    {
        internal bool IsMain => RecordId == MainRecordId;
        /// <summary>
        /// A deleted record never counts as unchanged. Dates are compared as text through DateText,
        /// and because Comment uses ==, a null comment differs from an empty one.
        /// </summary>
        internal bool IsUnchanged(ImportGradeRecord record) =>
            !Deleted &&
            Date == DateText(record.Date) && Subject == record.Subject &&
            Grade == record.Grade && Comment == record.Comment;
    }
}
