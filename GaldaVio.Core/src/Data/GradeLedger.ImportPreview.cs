/*
 * Builds the per-line preview of an import already applied in the same transaction, using each
 * affected family's money state after the import. BuildImportPreviewItems gathers the root marks
 * touched by new, main and deleted rows and loads their finances in batches through
 * ReadAfterImportFinances. It then emits one preview per planned record followed by one per
 * deletion, attaching opened match candidates by line. ReadMainRecordChoices separately reads one
 * mark's main-record group in its own deferred transaction.
 */
using System.Collections.Immutable;
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    /// <summary>
    /// Only new marks and roots of main records are collected; rows on absorbed records get no
    /// finance and show zero money figures.
    /// </summary>
    private IReadOnlyList<ImportRecordPreview> BuildImportPreviewItems(
        SqliteTransaction tx, ImportPlan plan, AppliedImport applied, Action checkpoint)
    {
        var rootIds = new HashSet<long>();
        foreach (PlannedImportRecord row in plan.Records)
        {
            checkpoint.Invoke();
            if (row.Existing is null) rootIds.Add(applied.NewMarks[row.Input.LineNumber]);
            else if (row.Existing.IsMain) rootIds.Add(row.Existing.RootId);
        }
        foreach (var row in plan.Deletions)
        {
            checkpoint.Invoke();
            if (row.Existing.IsMain) rootIds.Add(row.Existing.RootId);
        }
        Dictionary<long, AfterImportFinance> finances =
            ReadAfterImportFinances(tx, rootIds, checkpoint);
        // Keeps only matches carrying a line, a candidate mark id and a binding id, and groups
        // their distinct candidate ids by line.
        Dictionary<int, ImmutableArray<long>> matches = applied.Matches
            .Where(match => match.LineNumber is not null &&
                            match.CandidateMarkId is not null &&
                            match.BindingId is not null)
            .GroupBy(match => match.LineNumber!.Value)
            .ToDictionary(group => group.Key,
                group => group.Select(match => match.CandidateMarkId!.Value).Distinct().ToImmutableArray());
        var preview = new List<ImportRecordPreview>();
        foreach (PlannedImportRecord row in plan.Records)
        {
            checkpoint.Invoke();
            ExistingImportRecord? existing = row.Existing;
            // A row with no existing record takes its mark from NewMarks by line number.
            long markId = existing?.RootId ?? applied.NewMarks[row.Input.LineNumber];
            AfterImportFinance? finance =
                existing is null || existing.IsMain ? finances[markId] : null;
            // Pre-import actual is the family contribution read before the import, and zero for
            // new marks or rows without finance.
            long actual = finance is null ? 0 : existing?.Actual ?? 0;
            // Remaining is target minus after-import actual once any accrual exists, else zero;
            // the change is after minus before, so before 100 and after 150 gives 50, and a new
            // mark shows its whole after value.
            preview.Add(new ImportRecordPreview(
                row.Change,
                row.Input.LineNumber, row.Input.ExternalId, row.Input.Date,
                row.Input.Subject, row.Input.Grade, row.Input.Comment,
                existing?.MarkId,
                existing is null ? null : ParseDate(existing.Date), existing?.Subject,
                existing?.Grade, existing?.Comment, existing?.Deleted ?? false,
                existing?.IsMain ?? false, existing?.RootState,
                finance?.State, actual, finance?.Target ?? 0,
                finance is not null && finance.AccrualCount > 0 ? finance.Target - finance.Actual : 0,
                finance is null ? 0 : finance.Actual - actual,
                finance?.EligibleDate is null ? null : ParseDate(finance.EligibleDate),
                matches.GetValueOrDefault(row.Input.LineNumber, []))
                { BindingCandidates = row.BindingCandidates });
        }
        // Deletions have no input line, so the existing values fill both the incoming and the
        // existing columns.
        foreach (PlannedImportDeletion row in plan.Deletions)
        {
            checkpoint.Invoke();
            ExistingImportRecord existing = row.Existing;
            AfterImportFinance? finance = existing.IsMain
                ? finances[existing.RootId] : null;
            DateOnly date = ParseDate(existing.Date);
            preview.Add(new ImportRecordPreview(ImportChangeKind.Deleted, null,
                existing.ExternalId, date, existing.Subject, existing.Grade, existing.Comment,
                existing.MarkId, date, existing.Subject, existing.Grade, existing.Comment,
                existing.Deleted, existing.IsMain, existing.RootState,
                finance?.State, finance is null ? 0 : existing.Actual, finance?.Target ?? 0,
                finance is not null && finance.AccrualCount > 0 ? finance.Target - finance.Actual : 0,
                finance is null ? 0 : finance.Actual - existing.Actual,
                finance?.EligibleDate is null ? null : ParseDate(finance.EligibleDate), []));
        }
        return preview;
    }

    /// <summary>
    /// Sums operation amounts and counts accruals over each root's merged family, returning state,
    /// eligible date, actual, target and accrual count keyed by root mark; a root with no
    /// operations gets zero actual and zero count through the left join.
    /// </summary>
    private Dictionary<long, AfterImportFinance> ReadAfterImportFinances(
        SqliteTransaction tx, IReadOnlyCollection<long> rootIds, Action checkpoint)
    {
        var finances = new Dictionary<long, AfterImportFinance>();
        // Ids are sent in chunks of 1,000 as a JSON array, which the query expands with json_each.
        foreach (long[] ids in rootIds.Chunk(1_000))
        {
            checkpoint.Invoke();
            using SqliteCommand query = SqliteDatabase.Command(_connection,
                "WITH RECURSIVE family(root_id, member_id) AS (\n" +
                "    SELECT value, value FROM json_each($ids)\n" +
                "    UNION ALL\n" +
                "    SELECT f.root_id, m.absorbed_mark_id FROM family f\n" +
                "    JOIN mark_merges e ON e.kept_mark_id = f.member_id\n" +
                "    JOIN mark_merge_members m ON m.merge_id = e.id\n" +
                "), contributions AS (\n" +
                "    SELECT f.root_id, coalesce(sum(o.amount), 0) AS actual,\n" +
                "           count(CASE WHEN o.kind = 'accrual' THEN 1 END) AS accrual_count\n" +
                "    FROM family f LEFT JOIN operations o ON o.mark_id = f.member_id\n" +
                "    GROUP BY f.root_id\n" +
                ")\n" +
                "SELECT r.mark_id, r.state, r.eligible_date, c.actual,\n" +
                "       CASE WHEN o.is_deleted = 1 THEN 0 ELSE o.grade - 3 END, c.accrual_count\n" +
                "FROM contributions c\n" +
                "JOIN current_marks r ON r.mark_id = c.root_id\n" +
                "JOIN observations o ON o.id = r.main_observation_id;", tx,
                ("$ids", System.Text.Json.JsonSerializer.Serialize(ids)));
            using var rd = query.ExecuteReader();
            while (rd.Read())
            {
                checkpoint.Invoke();
                // The target column is the main grade minus 3, or 0 when the main observation is
                // deleted, so grade 5 gives 2 and grade 2 gives -1.
                finances.Add(rd.GetInt64(0), new AfterImportFinance(
                    rd.GetString(1), rd.IsDBNull(2) ? null : rd.GetString(2),
                    rd.GetInt64(3), rd.GetInt64(4), rd.GetInt64(5)));
            }
        }
        return finances;
    }

    /// <summary>
    /// Accepts only yyyy-MM-dd text under the invariant culture; anything else throws
    /// FormatException.
    /// </summary>
    private static DateOnly ParseDate(string value) =>
        DateOnly.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the group inside one deferred transaction so its queries see a single snapshot,
    /// returns null when the mark has no group, and passes whether any dispute is open to
    /// ToMatchGrade.
    /// </summary>
    internal MatchGrade? ReadMainRecordChoices(long markId)
    {
        using SqliteTransaction tx = _connection.BeginTransaction(deferred: true);
        MainRecordGroup? group = ReadMainRecordGroup(tx, markId);
        tx.Commit();
        return group is null ? null
            : ToMatchGrade(group.Root, group.Observations, !group.OpenDisputes.IsEmpty);
    }
}
