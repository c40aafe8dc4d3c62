/*
 * Reads a source's existing records and writes a planned import into the ledger inside the
 * caller's transaction. ApplyImport walks the plan's records and then its deletions, creating the
 * source, marks and source records it needs and appending observations and revisions. It collects
 * the marks that are new or have left the deleted state and hands them to FindImportMatches. That
 * method pairs each such mark with live marks sharing subject, date and grade, recording open
 * matches through one prepared insert that skips pairs already open, judged distinct or joined by
 * merges. Accrual for marks due on the basis date runs after matching, and the checkpoint
 * callback, when given, is invoked before each step and row.
 */
using System.IO;
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    /// <summary>
    /// Returns one row per record of the source that joins to a family root, its current mark
    /// state, a main observation, a latest observation, an alias and a contribution row, in record
    /// id order; because every join is inner, a record missing any of these is left out.
    /// </summary>
    private List<ExistingImportRecord> ReadExistingImportRecords(
        SqliteTransaction tx, long sourceId, Action? checkpoint)
    {
        // Alias m is the root's main observation, giving the root grade and the record that owns
        // it, while o is this record's own newest observation by id, supplying its date, subject,
        // grade, comment, deleted flag and alias.
        using var read = SqliteDatabase.Command(_connection,
            "SELECT s.id, s.mark_id, s.external_id, f.root_id,\n" +
            "       r.state, m.record_id, r.local_basis_date, r.eligible_date, m.grade,\n" +
            "       o.grade_date, o.original_subject, o.grade, o.comment, o.is_deleted, o.alias_id,\n" +
            "       c.actual, c.accrual_count, a.subject_id\n" +
            "FROM source_records s\n" +
            "JOIN mark_family f ON f.member_id = s.mark_id\n" +
            "JOIN current_marks r ON r.mark_id = f.root_id\n" +
            "JOIN observations m ON m.id = r.main_observation_id\n" +
            "JOIN observations o ON o.id = (SELECT max(v.id) FROM observations v WHERE v.record_id = s.id)\n" +
            "JOIN subject_aliases a ON a.id = o.alias_id\n" +
            "JOIN family_contributions c ON c.root_id = f.root_id\n" +
            "WHERE s.source_id = $source\n" +
            "ORDER BY s.id;", tx, ("$source", sourceId));
        using var rd = read.ExecuteReader();
        var rows = new List<ExistingImportRecord>();
        while (rd.Read())
        {
            checkpoint?.Invoke();
            rows.Add(new(
                rd.GetInt64(0), rd.GetInt64(1), OptionalText(rd, 2), rd.GetInt64(3),
                rd.GetString(4), rd.GetInt64(5), rd.GetString(6), rd.IsDBNull(7) ? null : rd.GetString(7),
                rd.GetInt32(8), rd.GetString(9), rd.GetString(10), rd.GetInt32(11),
                OptionalText(rd, 12), rd.GetBoolean(13), rd.GetInt64(14), rd.GetInt64(15),
                rd.GetInt64(16), rd.GetInt64(17)));
        }
        return rows;
    }

    /// <summary>
    /// Writes every change in the plan and returns the source id, the line-to-mark map of created
    /// marks and the matches opened; a throw part-way leaves the earlier writes in the caller's
    /// transaction uncommitted.
    /// </summary>
    private AppliedImport ApplyImport(
        SqliteTransaction tx, ImportPlan plan, DateTimeOffset localNow, bool applyGrades, Action? checkpoint = null)
    {
        checkpoint?.Invoke();
        long now = localNow.ToUnixTimeMilliseconds();
        string basis = DateText(plan.BasisDate);
        // Due date for anything first seen in this import is the basis date moved forward by the
        // delay read from the database, and both are kept as date text so they can be compared as
        // strings below.
        string dueForImport = DateText(AccrualSchedule.GetAccrualDate(plan.BasisDate, ReadDelayDays(tx)));
        // A plan without a source id creates an external source by name, and that id is used for
        // every insert below.
        long sourceId = plan.Source.Id ?? (long)Scalar(
            "INSERT INTO sources (kind, name) VALUES ('external', $name) RETURNING id;",
            tx, ("$name", plan.Source.Name))!;
        var newMarks = new Dictionary<int, long>();
        var reappeared = new List<(ImportGradeRecord Record, long RootId, bool Restore)>();
        var accrualMarks = new List<long>();
        // Caches alias ids by exact subject text so a subject repeated within one import is
        // resolved once.
        var aliases = new Dictionary<string, long>(StringComparer.Ordinal);
        // One revision insert is prepared here and reused for every revision written in this call.
        using var revision = CreateRevisionInsert(tx, now);
        revision.Prepare();
        foreach (PlannedImportRecord planned in plan.Records)
        {
            checkpoint?.Invoke();
            ImportGradeRecord r = planned.Input;
            if (planned.Change == ImportChangeKind.Unchanged) continue;
            // Bound rows only attach the incoming external id to an existing record whose id is
            // still null; zero affected rows means the record is already bound or not in this
            // source, and the whole import fails.
            if (planned.Change == ImportChangeKind.Bound)
            {
                using var bind = SqliteDatabase.Command(_connection,
                    "UPDATE source_records SET external_id = $external\n" +
                    "WHERE id = $record AND source_id = $source AND external_id IS NULL;", tx,
                    ("$external", r.ExternalId), ("$record", planned.Existing!.RecordId), ("$source", sourceId));
                if (bind.ExecuteNonQuery() != 1)
                    throw new InvalidDataException("The selected source record could not be bound.");
                continue;
            }
            long aliasId = SubjectAlias(tx, sourceId, r.Subject, aliases);
            // A new line gets its own mark, source record and first observation, plus a pending
            // revision with the import basis and dueForImport.
            if (planned.Change == ImportChangeKind.New)
            {
                long markId = (long)Scalar("INSERT INTO marks DEFAULT VALUES RETURNING id;", tx)!;
                long recordId = (long)Scalar(
                    "INSERT INTO source_records (mark_id, source_id, external_id, first_seen_utc)\n" +
                    "VALUES ($mark, $source, $external, $now) RETURNING id;", tx,
                    ("$mark", markId), ("$source", sourceId), ("$external", r.ExternalId), ("$now", now))!;
                long observationId = InsertObservation(tx, recordId, aliasId, now, DateText(r.Date),
                    r.Subject, r.Grade, r.Comment, false);
                InsertRevision(revision, markId, observationId, basis, dueForImport, "pending", null);
                // Dictionary.Add throws if two planned lines share a line number.
                newMarks.Add(r.LineNumber, markId);
                reappeared.Add((r, markId, false));
                // With a zero-day delay the due text equals the basis text, so the mark accrues
                // later in this same call.
                if (dueForImport == basis) accrualMarks.Add(markId);
            }
            else
            {
                ExistingImportRecord e = planned.Existing!;
                // Any other change kind appends an observation to the existing record; only the
                // record holding the family's main observation also gets a revision, so changes on
                // absorbed records leave the root's state untouched.
                long observationId = InsertObservation(tx, e.RecordId, aliasId, now, DateText(r.Date),
                    r.Subject, r.Grade, r.Comment, false);
                if (e.IsMain)
                {
                    // The transition gets the old deleted flag, grade, whether any accrual exists,
                    // the current dates and the new grade; the due date is passed as a function so
                    // it is produced only when the transition asks for it.
                    ObservationTransition change = PlanObservationChange(
                        e.RootState == "deleted", e.RootGrade, e.AccrualCount > 0,
                        e.CurrentBasis, e.CurrentEligible, false, r.Grade, basis, () => dueForImport);
                    InsertRevision(revision, e.RootId, observationId, change.Basis, change.Due, change.State, null);
                    // A root leaving the deleted state is matched again, flagged as a restore so
                    // earlier match outcomes are checked first.
                    if (e.RootState == "deleted" && change.State != "deleted")
                        reappeared.Add((r, e.RootId, true));
                    if (change.StartsToday) accrualMarks.Add(e.RootId);
                }
            }
        }
        // Deletions copy the record's latest alias, date, subject, grade and comment into a new
        // observation flagged deleted; for main records the root revision keeps its basis, clears
        // the due date and becomes deleted.
        foreach (PlannedImportDeletion deleted in plan.Deletions)
        {
            checkpoint?.Invoke();
            ExistingImportRecord e = deleted.Existing;
            long observationId = InsertObservation(tx, e.RecordId, e.LatestAliasId, now,
                e.Date, e.Subject, e.Grade, e.Comment, true);
            if (e.IsMain) InsertRevision(revision, e.RootId, observationId, e.CurrentBasis, null, "deleted", null);
        }
        // Matching runs after both loops, so its read of current marks follows every observation
        // and revision written here and new marks can pair with each other.
        IReadOnlyList<ImportMatch> matches = FindImportMatches(tx, reappeared, newMarks, checkpoint);
        // Marks whose accrual starts on the basis date are accrued together in one batch.
        if (accrualMarks.Count > 0) Accrue(tx, null, basis, now, accrualMarks, checkpoint);
        // The source's last import time is stamped only when grades are applied.
        if (applyGrades)
        {
            using var update = SqliteDatabase.Command(_connection,
                "UPDATE sources SET last_import_utc = $now WHERE id = $source;", tx,
                ("$now", now), ("$source", sourceId));
            update.ExecuteNonQuery();
        }
        return new(sourceId, newMarks, matches);
    }

    /// <summary>
    /// Pairs each new or restored mark with every other live mark having the same subject id, grade
    /// date and grade, opening a match for each pair the insert accepts; for example, a new mark 41
    /// whose bucket holds 12 and 41 yields one attempt, 41 against 12.
    /// </summary>
    private IReadOnlyList<ImportMatch> FindImportMatches(
        SqliteTransaction tx,
        IReadOnlyList<(ImportGradeRecord Record, long RootId, bool Restore)> reappeared,
        IReadOnlyDictionary<int, long> newMarks, Action? checkpoint)
    {
        checkpoint?.Invoke();
        if (reappeared.Count == 0) return [];
        // Inverts the line-to-mark map so a peer created by this import can be reported by its
        // line instead of its mark id.
        Dictionary<long, int> importLines = newMarks.ToDictionary(pair => pair.Value, pair => pair.Key);
        var current = new Dictionary<long, (long Bucket, string Date, int Grade)>();
        var buckets = new Dictionary<(long Bucket, string Date, int Grade), List<long>>();
        // Loads every non-deleted mark whose main observation is not deleted, keyed by mark and
        // bucketed by subject id, date and grade.
        using (var read = SqliteDatabase.Command(_connection,
            "SELECT r.mark_id, a.subject_id, o.grade_date, o.grade\n" +
            "FROM current_marks r\n" +
            "JOIN observations o ON o.id = r.main_observation_id\n" +
            "JOIN subject_aliases a ON a.id = o.alias_id\n" +
            "WHERE r.state <> 'deleted' AND o.is_deleted = 0\n" +
            "ORDER BY r.mark_id;", tx))
        using (var rd = read.ExecuteReader())
            while (rd.Read())
            {
                checkpoint?.Invoke();
                long markId = rd.GetInt64(0);
                long bucket = rd.GetInt64(1);
                string date = rd.GetString(2);
                int grade = rd.GetInt32(3);
                current.Add(markId, (bucket, date, grade));
                if (!buckets.TryGetValue((bucket, date, grade), out List<long>? peers))
                    buckets.Add((bucket, date, grade), peers = []);
                peers.Add(markId);
            }
        var result = new List<ImportMatch>();
        using var insert = CreateMatchInsert(tx);
        insert.Prepare();
        foreach ((ImportGradeRecord record, long rootId, bool restore) in reappeared)
        {
            checkpoint?.Invoke();
            // A reappeared mark must be live here; one whose main observation is deleted or
            // missing fails the import.
            if (!current.TryGetValue(rootId, out (long Bucket, string Date, int Grade) value))
                throw new InvalidDataException("A new or restored mark has no current observation.");
            foreach (long peerId in buckets[value])
            {
                checkpoint?.Invoke();
                if (peerId == rootId) continue;
                // A restored mark skips peers already holding an open match from its family or a
                // distinct outcome in either direction.
                if (restore && !CanOpenRestorationMatch(tx, rootId, peerId)) continue;
                long? matchId = TryInsertOpenMatch(insert, rootId, peerId);
                if (matchId is null) continue;
                // The limit is checked only after an insert succeeds, so the exception fires on
                // the insert following MaxNewImportMatches recorded matches, with that row still
                // written in the transaction.
                if (result.Count == MaxNewImportMatches)
                {
                    checkpoint?.Invoke();
                    throw new ImportMatchLimitExceededException();
                }
                // Peers created in this import are reported by line number with no mark id, and
                // older peers by mark id.
                bool metaLine = importLines.TryGetValue(peerId, out int line);
                result.Add(new ImportMatch(record.LineNumber, record.ExternalId,
                    metaLine ? null : peerId, metaLine ? line : null,
                    "same_fields") { BindingId = matchId });
            }
        }
        return result;
    }

    /// <summary>
    /// Returns true when the query finds no row: no open match runs from the restored mark's family
    /// toward the candidate's family, and no distinct outcome links the two families either way;
    /// each family expands from its mark through merges that kept it to the marks they absorbed.
    /// </summary>
    private bool CanOpenRestorationMatch(
        SqliteTransaction tx, long root, long candidate) =>
        Scalar(
            "WITH RECURSIVE family(root_id, member_id) AS (\n" +
            "    VALUES ($root, $root), ($candidate, $candidate)\n" +
            "    UNION ALL\n" +
            "    SELECT f.root_id, m.absorbed_mark_id FROM family f\n" +
            "    JOIN mark_merges e ON e.kept_mark_id = f.member_id\n" +
            "    JOIN mark_merge_members m ON m.merge_id = e.id\n" +
            "),\n" +
            "restored AS (SELECT member_id FROM family WHERE root_id = $root),\n" +
            "peer AS (SELECT member_id FROM family WHERE root_id = $candidate)\n" +
            "SELECT 1 FROM mark_matches\n" +
            "WHERE outcome IS NULL AND mark_id IN restored AND candidate_mark_id IN peer\n" +
            "UNION ALL\n" +
            "SELECT 1 FROM mark_matches\n" +
            "WHERE outcome = 'distinct' AND mark_id IN restored AND candidate_mark_id IN peer\n" +
            "UNION ALL\n" +
            "SELECT 1 FROM mark_matches\n" +
            "WHERE outcome = 'distinct' AND mark_id IN peer AND candidate_mark_id IN restored\n" +
            "LIMIT 1;", tx,
            ("$root", root), ("$candidate", candidate)) is null;

    /// <summary>
    /// Single-use form that builds, runs and disposes its own insert command.
    /// </summary>
    private long? TryInsertOpenMatch(
        SqliteTransaction tx, long markId, long candidateMarkId)
    {
        using SqliteCommand command = CreateMatchInsert(tx);
        return TryInsertOpenMatch(command, markId, candidateMarkId);
    }

    /// <summary>
    /// Builds the match insert with both parameters unset; a row is added only when no open match
    /// exists in the same direction, no distinct outcome exists in either direction and the marks
    /// share no merge ancestor, with RETURNING giving the id so a skipped pair yields null. The
    /// ancestor walk climbs from each mark to the marks that absorbed it, and an id reached from
    /// both starts counts twice, which also blocks a mark paired with one it absorbed.
    /// </summary>
    private SqliteCommand CreateMatchInsert(SqliteTransaction tx) =>
        SqliteDatabase.Command(_connection,
            "INSERT INTO mark_matches (mark_id, candidate_mark_id)\n" +
            "SELECT $new, $candidate\n" +
            "WHERE NOT EXISTS (\n" +
            "    SELECT 1 FROM mark_matches\n" +
            "    WHERE mark_id = $new AND candidate_mark_id = $candidate AND outcome IS NULL\n" +
            ")\n" +
            "AND NOT EXISTS (\n" +
            "    SELECT 1 FROM mark_matches\n" +
            "    WHERE outcome = 'distinct'\n" +
            "      AND ((mark_id = $new AND candidate_mark_id = $candidate)\n" +
            "        OR (mark_id = $candidate AND candidate_mark_id = $new))\n" +
            ")\n" +
            "AND NOT EXISTS (\n" +
            "    WITH RECURSIVE ancestors(id) AS (\n" +
            "        SELECT id FROM marks WHERE id = $new\n" +
            "        UNION ALL SELECT id FROM marks WHERE id = $candidate\n" +
            "        UNION ALL\n" +
            "        SELECT e.kept_mark_id FROM ancestors a\n" +
            "        JOIN mark_merge_members m ON m.absorbed_mark_id = a.id\n" +
            "        JOIN mark_merges e ON e.id = m.merge_id\n" +
            "    )\n" +
            "    SELECT 1 FROM ancestors GROUP BY id HAVING count(*) = 2\n" +
            ")\n" +
            "ON CONFLICT (mark_id, candidate_mark_id) WHERE outcome IS NULL DO NOTHING\n" +
            "RETURNING id;", tx,
            ("$new", null!), ("$candidate", null!));

    /// <summary>
    /// Sets both parameters on a prepared insert and runs it, returning the inserted id or null
    /// when the insert was skipped.
    /// </summary>
    private static long? TryInsertOpenMatch(
        SqliteCommand command, long markId, long candidateMarkId)
    {
        command.Parameters["$new"].Value = markId;
        command.Parameters["$candidate"].Value = candidateMarkId;
        return (long?)command.ExecuteScalar();
    }
}
