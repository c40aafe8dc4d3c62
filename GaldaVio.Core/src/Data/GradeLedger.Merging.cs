/*
 * Previews and confirms two kinds of mark changes: switching which observation is the main one for
 * a mark that has kept a merge, and merging several root marks into one kept root. It also records
 * potential matches between marks and resolves them as distinct. Each change is read twice. A
 * Preview method builds a snapshot inside a deferred transaction, and the matching confirm method
 * rebuilds that snapshot in a new transaction and compares it part by part with the preview. It
 * writes nothing unless the two are equal. All work shares _connection, and root id sets are
 * passed to SQL as JSON arrays read through json_each.
 */
namespace GaldaVio.Core.Data;

using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

internal sealed partial class GradeLedger
{
    /// <summary>
    /// The date passed on is the calendar date of localNow's own clock time, not its UTC date. The
    /// method returns null when the mark has never kept a merge or the selected observation is not
    /// a valid new main.
    /// </summary>
    internal MainRecordChange? PreviewMainRecordChange(long markId, long observationId, DateTimeOffset localNow)
    {
        using SqliteTransaction transaction = _connection.BeginTransaction(deferred: true);

        MainRecordChange? change = ReadMainRecordChange(
            transaction,
            markId,
            observationId,
            DateOnly.FromDateTime(localNow.DateTime));

        // Only reads happened, so the commit just ends the snapshot.
        transaction.Commit();
        return change;
    }

    /// <summary>
    /// Returns false when the freshly read change differs from the preview, and true once
    /// everything is committed. Any exception thrown before Commit, including one from
    /// checkSession, leaves the using-disposed transaction uncommitted, so no row is kept.
    /// </summary>
    internal bool TryConfirmMainRecordChange(
        MainRecordChange preview,
        DateTimeOffset localNow,
        Action checkSession)
    {
        DateOnly today = DateOnly.FromDateTime(localNow.DateTime);

        using SqliteTransaction transaction = _connection.BeginTransaction();

        // The re-read uses today's date, not the preview's date. If the date has rolled over since
        // the preview, the planned transition can differ and the confirmation is refused.
        MainRecordChange? current = ReadMainRecordChange(
            transaction,
            preview.Root.Id,
            preview.Selected.Id,
            today);

        // The immutable arrays are compared by content and order with SequenceEqual. This is why
        // the reads that fill them sort their rows.
        if (current is null
            || current.Root != preview.Root
            || current.Previous != preview.Previous
            || current.Selected != preview.Selected
            || current.Transition != preview.Transition
            || !current.OpenDisputes.SequenceEqual(preview.OpenDisputes)
            || !current.RestorationCandidates.SequenceEqual(preview.RestorationCandidates))
        {
            return false;
        }

        (string state, string localBasisDate, string? eligibleDate, bool scheduleAccrual)
            = current.Transition;

        // Instants are stored as Unix milliseconds, while the basis and eligible dates stay as
        // text.
        long now = localNow.ToUnixTimeMilliseconds();

        InsertRevision(
            transaction,
            current.Root.Id,
            current.Selected.Id,
            now,
            localBasisDate,
            eligibleDate,
            state);

        // Restoring a deleted root reopens a match with each candidate found at preview time. A
        // null match id throws, so the whole change rolls back instead of committing only part of
        // it.
        foreach (long candidate in current.RestorationCandidates)
        {
            if (TryInsertOpenMatch(transaction, current.Root.Id, candidate) is null)
            {
                throw new InvalidDataException("A restoration match could not be recorded.");
            }
        }

        // An accrual is attempted only when the plan asks for one and the root is not disputed.
        // Any result from Accrue other than 1 aborts the transaction.
        if (scheduleAccrual
            && !current.IsDisputed
            && Accrue(transaction, current.Root.Id, DateText(today), now) != 1)
        {
            throw new InvalidDataException("The accrual no longer matches the confirmed main record change.");
        }

        // The session check runs after every write but before Commit, so a throwing check discards
        // all of them.
        checkSession();
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Builds the change for one mark and one selected observation, or returns null when the mark,
    /// its group or the selection does not qualify.
    /// </summary>
    private MainRecordChange? ReadMainRecordChange(
        SqliteTransaction transaction,
        long markId,
        long observationId,
        DateOnly today)
    {
        MainRecordGroup? group = ReadMainRecordGroup(transaction, markId);
        if (group is null)
        {
            return null;
        }

        MergeRoot root = group.Root;
        // The group is read with the current main observation included, so exactly one observation
        // carries the root's main id. If there are none or several, Single throws.
        MergeObservation previous = group.Observations.Single(o => o.Id == root.MainObservationId);

        MergeObservation? selected = group.Observations
            .SingleOrDefault(o => o.Id == observationId);

        // The selection must exist, must come from a different source record than the current
        // main, and must be the newest observation of its record. For example, if record 7 has
        // observations 20 and 25, selecting 20 returns null because 25 is newer.
        if (selected is null
            || selected.RecordId == previous.RecordId
            || group.Observations.Any(o => o.RecordId == selected.RecordId && o.Id > selected.Id))
        {
            return null;
        }

        // The accrual date is passed as a delegate, so it is only read if the planner calls it.
        ObservationTransition transition = PlanObservationChange(
            root.Deleted,
            root.Grade,
            root.AccrualCount > 0,
            root.LocalBasisDate,
            root.EligibleDate,
            selected.Deleted,
            selected.Grade,
            DateText(today),
            () => AccrualDate(transaction, today));

        // Restoration candidates are looked up only when a deleted root is being given a
        // non-deleted observation. In every other case the list is empty.
        ImmutableArray<long> restorations = root.Deleted && !selected.Deleted
            ? ReadRestorationCandidates(transaction, root.Id, selected)
            : [];

        return new MainRecordChange(
            root,
            previous,
            selected,
            transition,
            group.OpenDisputes,
            restorations);
    }

    /// <summary>
    /// Finds other non-deleted roots whose current main observation is not deleted and has the same
    /// subject, grade date and grade as the selection. They are listed in ascending mark id, then
    /// kept only if CanOpenRestorationMatch accepts them.
    /// </summary>
    private ImmutableArray<long> ReadRestorationCandidates(
        SqliteTransaction transaction,
        long root,
        MergeObservation selected)
    {
        using SqliteCommand candidates = _connection.Command(
            """
            SELECT r.mark_id
            FROM current_marks r
            JOIN observations o ON o.id = r.main_observation_id
            JOIN subject_aliases a ON a.id = o.alias_id
            WHERE r.mark_id <> $root AND r.state <> 'deleted' AND o.is_deleted = 0
              AND a.subject_id = $subject AND o.grade_date = $date AND o.grade = $grade
            ORDER BY r.mark_id;
            """,
            transaction,
            ("$root", root),
            ("$subject", selected.SubjectId),
            ("$date", selected.GradeDate),
            ("$grade", selected.Grade));

        var found = new List<long>();

        // The reader is fully drained and disposed before the filter below runs its own queries in
        // the same transaction.
        using (SqliteDataReader reader = candidates.ExecuteReader())
        {
            while (reader.Read())
            {
                found.Add(reader.GetInt64(0));
            }
        }

        return [.. found.Where(candidate => CanOpenRestorationMatch(transaction, root, candidate))];
    }

    /// <summary>
    /// Returns null unless the mark appears as kept_mark_id in at least one merge and resolves to a
    /// current root.
    /// </summary>
    private MainRecordGroup? ReadMainRecordGroup(SqliteTransaction transaction, long markId)
    {
        if (Scalar(
            "SELECT 1 FROM mark_merges WHERE kept_mark_id = $id LIMIT 1;",
            transaction,
            ("$id", markId)) is null)
        {
            return null;
        }

        // A mark id of 42 becomes the JSON text [42], which the queries expand with json_each.
        string roots = JsonSerializer.Serialize(new[] { markId });
        // The roots query uses inner joins, so a mark missing from current_marks or
        // family_contributions yields no row and therefore null.
        MergeRoot? root = ReadMergeRoots(transaction, roots).SingleOrDefault();
        if (root is null)
        {
            return null;
        }

        ImmutableArray<MergeObservation> observations = ReadMergeObservations(transaction, roots, true);

        // Only unresolved match groups where this root is on the mark side count as open disputes.
        ImmutableArray<OpenGradeMatch> openDisputes = ReadMergeRows(
            transaction,
            roots,
            """
            SELECT id, mark_root, candidate_root FROM match_groups
            WHERE outcome IS NULL AND mark_root IN (SELECT value FROM json_each($roots)) ORDER BY id;
            """,
            row => new OpenGradeMatch(row.GetInt64(0), row.GetInt64(1), row.GetInt64(2)));

        return new MainRecordGroup(root, observations, openDisputes);
    }

    /// <summary>
    /// An immediate transaction takes the write lock up front. The result is whatever
    /// TryInsertOpenMatch returns, which may be null when no match is recorded.
    /// </summary>
    internal long? TryAddPotentialMatch(long markId, long candidateId)
    {
        using SqliteTransaction transaction = _connection.BeginTransaction(deferred: false);
        long? matchId = TryInsertOpenMatch(transaction, markId, candidateId);
        transaction.Commit();
        return matchId;
    }

    /// <summary>
    /// Marks the unresolved matches between the two roots of an open match as distinct. Returns
    /// false when the match is unknown, already resolved, or has the same root on both sides.
    /// </summary>
    internal bool TryResolveMatchAsDistinct(
        long matchId,
        DateTimeOffset localNow,
        Action? checkSession = null)
    {
        long utc;
        // The transaction is disposed in the finally block rather than by a using statement. Early
        // returns and exceptions therefore end it without a commit.
        SqliteTransaction transaction = _connection.BeginTransaction(deferred: false);

        // Updates every unresolved mark_matches row whose group runs from one root to the other,
        // and reports whether any row changed. It reads utc, which is assigned before the first
        // call.
        bool CloseDirection(long from, long to)
        {
            using SqliteCommand command = _connection.Command(
                """
                UPDATE mark_matches SET outcome = 'distinct', resolved_utc = $now
                WHERE id IN (SELECT id FROM match_groups
                             WHERE outcome IS NULL AND mark_root = $from AND candidate_root = $to);
                """,
                transaction,
                ("$now", utc),
                ("$from", from),
                ("$to", to));

            return command.ExecuteNonQuery() > 0;
        }

        try
        {
            long mark;
            long candidate;

            using (SqliteCommand lookup = _connection.Command(
                """
                SELECT mark_root, candidate_root FROM match_groups
                WHERE id = $id AND outcome IS NULL AND mark_root <> candidate_root;
                """,
                transaction,
                ("$id", matchId)))
            using (SqliteDataReader row = lookup.ExecuteReader())
            {
                // The match id does not name an open match between two different roots.
                if (!row.Read())
                {
                    return false;
                }

                mark = row.GetInt64(0);
                candidate = row.GetInt64(1);
            }

            utc = localNow.ToUnixTimeMilliseconds();

            // Resolve the pair in both directions, then accrue the affected roots.
            CloseDirection(mark, candidate);
            bool closedBackward = CloseDirection(candidate, mark);

            string today = DateText(DateOnly.FromDateTime(localNow.DateTime));
            // The mark root is always accrued. The candidate root is accrued only when a match in
            // the reverse direction was actually closed.
            Accrue(transaction, mark, today, utc);
            if (closedBackward)
            {
                Accrue(transaction, candidate, today, utc);
            }

            checkSession?.Invoke();
            transaction.Commit();
            return true;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Sorts the kept and absorbed ids together and requires at least two distinct ones. Kept 5
    /// with absorbed [9, 5] gives [5, 5, 9]; only two of those are distinct, so it throws. Kept 5
    /// with no absorbed ids gives one id and also throws.
    /// </summary>
    internal MergePreview? PreviewMerge(
        long keptRootId,
        IEnumerable<long> absorbedRootIds,
        long mainObservationId,
        DateTimeOffset localNow,
        long? anchorMatch = null)
    {
        long[] rootIds = [.. absorbedRootIds.Append(keptRootId).Order()];
        if (rootIds.Length < 2 || rootIds.Distinct().Count() != rootIds.Length)
        {
            throw new ArgumentException("A merge requires at least two distinct roots.", nameof(absorbedRootIds));
        }

        using SqliteTransaction transaction = _connection.BeginTransaction(deferred: true);

        // With an anchor, the match must be open and both of its ends must be among the roots. The
        // id set MatchReview.ConnectedIds builds from the anchor's disputed id, the open matches
        // and the root set must also have one entry per root, or the preview is null.
        if (anchorMatch is long matchId)
        {
            ImmutableArray<OpenGradeMatch> open = ReadOpenMatches(transaction);

            OpenGradeMatch? anchor = open.FirstOrDefault(match => match.Id == matchId);
            if (anchor is null
                || !rootIds.Contains(anchor.DisputedId)
                || !rootIds.Contains(anchor.CandidateId))
            {
                return null;
            }

            var members = MatchReview.ConnectedIds(anchor.DisputedId, open, rootIds.ToHashSet());

            if (members.Count != rootIds.Length)
            {
                return null;
            }
        }

        // A null result here means a root did not resolve or the chosen main observation is not
        // among the roots' observations.
        MergePreview? preview = ReadMergePreview(
            transaction,
            rootIds,
            keptRootId,
            mainObservationId,
            DateOnly.FromDateTime(localNow.DateTime));

        transaction.Commit();
        return preview;
    }

    /// <summary>
    /// Returns the new merge id, or null when the re-read preview is missing, differs from the
    /// given one, or has a conflict.
    /// </summary>
    internal long? TryConfirmMerge(
        MergePreview preview,
        DateTimeOffset localNow,
        string? comment = null,
        Action? checkSession = null)
    {
        DateOnly today = DateOnly.FromDateTime(localNow.DateTime);

        using SqliteTransaction transaction = _connection.BeginTransaction();

        // The preview's roots are already sorted by id, so the rebuilt lists come back in the same
        // order.
        MergePreview? current = ReadMergePreview(
            transaction,
            [.. preview.Roots.Select(root => root.Id)],
            preview.KeptRootId,
            preview.MainObservationId,
            today);

        // A conflict always refuses the merge, even when nothing has changed since the preview. A
        // blocked result does not refuse it; it only withholds the immediate accrual.
        if (current is null
            || current.Result.HasConflict
            || current.Result != preview.Result
            || !current.Roots.SequenceEqual(preview.Roots)
            || !current.Members.SequenceEqual(preview.Members)
            || !current.Observations.SequenceEqual(preview.Observations)
            || !current.Matches.SequenceEqual(preview.Matches)
            || !current.OperationIds.SequenceEqual(preview.OperationIds))
        {
            return null;
        }

        MergeResult result = current.Result;
        long now = localNow.ToUnixTimeMilliseconds();
        // The revision id is reserved as the current maximum plus one, so the merge row can point
        // to it before the revision exists. An empty table gives 1, and a maximum of 41 gives 42.
        // The checked conversion throws on overflow instead of wrapping.
        long revisionId = checked((long)Scalar("SELECT coalesce(max(id), 0) FROM mark_revisions;", transaction)! + 1);

        // An operation id is reserved only for a non-zero compensation, and InsertAdjustment later
        // uses that same id.
        long? adjustmentId = result.Compensation != 0
            ? checked((long)Scalar("SELECT coalesce(max(id), 0) FROM operations;", transaction)! + 1)
            : null;

        // RETURNING yields the new merge id, which the member rows and the method's result both
        // use.
        long merge = (long)Scalar(
            """
            INSERT INTO mark_merges (kept_mark_id, merged_utc, result_revision_id, compensation_id, comment)
            VALUES ($kept, $now, $revision, $compensation, $comment) RETURNING id;
            """,
            transaction,
            ("$kept", current.KeptRootId),
            ("$now", now),
            ("$revision", revisionId),
            ("$compensation", adjustmentId),
            ("$comment", comment))!;

        // Only absorbed roots become merge members.
        foreach (MergeRoot root in current.Roots)
        {
            if (root.Id == current.KeptRootId)
            {
                continue;
            }

            using SqliteCommand member = _connection.Command(
                "INSERT INTO mark_merge_members (absorbed_mark_id, merge_id) VALUES ($root, $merge);",
                transaction,
                ("$root", root.Id),
                ("$merge", merge));

            member.ExecuteNonQuery();
        }

        // The revision gives the kept root the selected main observation and the computed state
        // and dates, under the id reserved above.
        InsertRevision(
            transaction,
            current.KeptRootId,
            current.MainObservationId,
            now,
            result.LocalBasisDate,
            result.EligibleDate,
            result.State,
            revisionId);

        if (adjustmentId is long id)
        {
            InsertAdjustment(
                transaction,
                current.KeptRootId,
                revisionId,
                result.Compensation,
                now,
                id,
                "mark_merge");
        }

        // Only a result that planned an immediate accrual triggers one. An Accrue count other than
        // 1 rolls back the whole merge.
        if (result.ImmediateAccrual is not null
            && Accrue(transaction, current.KeptRootId, DateText(today), now) != 1)
        {
            throw new InvalidDataException("The accrual no longer matches the confirmed merge.");
        }

        checkSession?.Invoke();
        transaction.Commit();
        return merge;
    }

    /// <summary>
    /// Returns null when any requested id is not a current root, or when the chosen main
    /// observation is not the newest observation of some record in the roots' families.
    /// </summary>
    private MergePreview? ReadMergePreview(
        SqliteTransaction transaction,
        long[] rootIds,
        long keptRootId,
        long mainObservationId,
        DateOnly today)
    {
        string roots = JsonSerializer.Serialize(rootIds);
        ImmutableArray<MergeRoot> mergeRoots = ReadMergeRoots(transaction, roots);
        if (mergeRoots.Length != rootIds.Length)
        {
            return null;
        }

        ImmutableArray<MergeObservation> observations = ReadMergeObservations(transaction, roots);
        MergeObservation? selected = observations
            .SingleOrDefault(observation => observation.Id == mainObservationId);

        if (selected is null)
        {
            return null;
        }

        // Member, match and operation lists are sorted so the confirm step can compare them by
        // sequence. A new member, match or operation since the preview then makes the confirmation
        // fail.
        ImmutableArray<(long Root, long Member)> members = ReadMergeRows(
            transaction,
            roots,
            """
            SELECT root_id, member_id FROM mark_family
            WHERE root_id IN (SELECT value FROM json_each($roots)) ORDER BY root_id, member_id;
            """,
            row => (row.GetInt64(0), row.GetInt64(1)));

        // Matches touching any root on either side are read, including resolved ones, because the
        // conflict check below needs the distinct outcomes.
        ImmutableArray<MergeMatch> matches = ReadMergeRows(
            transaction,
            roots,
            """
            WITH roots AS (SELECT value FROM json_each($roots))
            SELECT m.id, m.mark_id, m.candidate_mark_id, g.mark_root, g.candidate_root, m.outcome, m.resolved_utc, m.merge_id
            FROM match_groups g JOIN mark_matches m ON m.id = g.id
            WHERE g.mark_root IN roots OR g.candidate_root IN roots ORDER BY m.id;
            """,
            row => new MergeMatch(
                row.GetInt64(0),
                row.GetInt64(1),
                row.GetInt64(2),
                row.GetInt64(3),
                row.GetInt64(4),
                OptionalText(row, 5),
                row.IsDBNull(6) ? null : row.GetInt64(6),
                row.IsDBNull(7) ? null : row.GetInt64(7)));

        ImmutableArray<long> operations = ReadMergeRows(
            transaction,
            roots,
            """
            SELECT o.id FROM operations o JOIN mark_family f ON f.member_id = o.mark_id
            WHERE f.root_id IN (SELECT value FROM json_each($roots)) ORDER BY o.id;
            """,
            row => row.GetInt64(0));

        var included = rootIds.ToHashSet();

        // A conflict is a match already resolved as distinct between two included roots. A block
        // is an unresolved match from an included root to a root outside the merge. With roots {3,
        // 5}, a distinct 3→5 is a conflict and an open 3→8 is a block. An open 8→3 is neither,
        // because only the mark side is tested.
        bool hasConflict = matches.Any(m => m.Outcome == "distinct"
                                               && included.Contains(m.MarkRoot) && included.Contains(m.CandidateRoot));
        bool blocked = matches.Any(m => m.Outcome is null && included.Contains(m.MarkRoot) && !included.Contains(m.CandidateRoot));

        // The kept id is part of rootIds in both callers, and the root count matched rootIds, so
        // Single finds the kept root here.
        MergeRoot kept = System.Linq.Enumerable.Single(mergeRoots, root => root.Id == keptRootId);
        MergeResult result = CalculateMergeResult(transaction, mergeRoots, kept, selected, today, hasConflict, blocked);

        return new MergePreview(
            keptRootId,
            mainObservationId,
            mergeRoots,
            members,
            observations,
            matches,
            operations,
            result);
    }

    /// <summary>
    /// Yields one row per id that is a current mark with family contributions. Actual and
    /// AccrualCount come from family_contributions rather than from the mark itself.
    /// </summary>
    private ImmutableArray<MergeRoot> ReadMergeRoots(SqliteTransaction transaction, string ids)
        => ReadMergeRows(
            transaction,
            ids,
            """
            SELECT r.mark_id, r.id, r.main_observation_id, o.grade, o.is_deleted, r.local_basis_date,
                   r.eligible_date, f.actual, f.accrual_count, r.state
            FROM current_marks r
            JOIN observations o ON o.id = r.main_observation_id
            JOIN family_contributions f ON f.root_id = r.mark_id
            WHERE r.mark_id IN (SELECT value FROM json_each($roots)) ORDER BY r.mark_id;
            """,
            row => new MergeRoot(
                row.GetInt64(0),
                row.GetInt64(1),
                row.GetInt64(2),
                row.GetInt32(3),
                row.GetBoolean(4),
                row.GetString(5),
                OptionalText(row, 6),
                row.GetInt64(7),
                row.GetInt64(8),
                row.GetString(9)));

    /// <summary>
    /// For each source record in the roots' families, yields its newest observation. When the flag
    /// is set, it also yields the root's current main observation even if that one is older. The
    /// flag is bound as the integer 1 or 0 for SQLite.
    /// </summary>
    private ImmutableArray<MergeObservation> ReadMergeObservations(
        SqliteTransaction transaction,
        string ids,
        bool includeCurrentMain = false)
        => ReadMergeRows(
            transaction,
            ids,
            """
            SELECT o.id, s.id, s.mark_id, src.id, src.kind, src.name, s.external_id, p.id, p.name,
                   o.original_subject, o.grade_date, o.grade, o.is_deleted, o.comment, f.root_id
            FROM mark_family f
            JOIN source_records s ON s.mark_id = f.member_id
            JOIN sources src ON src.id = s.source_id
            JOIN observations o ON o.record_id = s.id
              AND (o.id = (SELECT max(v.id) FROM observations v WHERE v.record_id = s.id)
                OR ($includeMain AND o.id = (SELECT r.main_observation_id FROM current_marks r WHERE r.mark_id = f.root_id)))
            JOIN subject_aliases a ON a.id = o.alias_id
            JOIN subjects p ON p.id = a.subject_id
            WHERE f.root_id IN (SELECT value FROM json_each($roots)) ORDER BY s.id, o.id;
            """,
            row => new MergeObservation(
                row.GetInt64(0),
                row.GetInt64(1),
                row.GetInt64(2),
                row.GetInt64(3),
                row.GetString(4),
                row.GetString(5),
                OptionalText(row, 6),
                row.GetInt64(7),
                row.GetString(8),
                row.GetString(9),
                row.GetString(10),
                row.GetInt32(11),
                row.GetBoolean(12),
                OptionalText(row, 13),
                row.GetInt64(14)),
            ("$includeMain", includeCurrentMain ? 1 : 0));

    /// <summary>
    /// Sums what the roots have already been credited, then decides the kept root's new state. A
    /// merge onto a deleted observation, or one where any root has accrued before, is settled at
    /// once as deleted or accrued with no eligible date. In that case a compensation from
    /// AdjustmentDelta applies only when a root has accrued before. Any other merge becomes
    /// pending.
    /// </summary>
    private MergeResult CalculateMergeResult(
        SqliteTransaction transaction,
        ImmutableArray<MergeRoot> roots,
        MergeRoot kept,
        MergeObservation selected,
        DateOnly today,
        bool hasConflict,
        bool blocked)
    {
        long initialCredited = roots.Sum(static root => root.Actual);

        // A deleted selection contributes 0, so it can only produce a compensation and never an
        // accrual.
        int contribution = selected.Deleted
            ? 0
            : GradeScale.GetContribution(selected.Grade);

        bool someEligible = roots.Any(static root => root.AccrualCount > 0);
        long compensation = someEligible
            ? AdjustmentDelta(contribution, initialCredited)
            : 0;

        if (selected.Deleted || someEligible)
        {
            return new MergeResult(
                selected.Deleted ? "deleted" : "accrued",
                kept.LocalBasisDate,
                null,
                initialCredited,
                contribution,
                compensation,
                null,
                hasConflict,
                blocked);
        }

        string localBasisDate = DateText(today);

        // The claimant is the root with the earliest eligible date in ordinal text order, with
        // ties going to the lower root id.
        MergeRoot? claimant = roots
            .Where(root => root.EligibleDate is not null)
            .OrderBy(root => root.EligibleDate, StringComparer.Ordinal)
            .ThenBy(root => root.Id)
            .FirstOrDefault();

        // Keeps the earliest pending accrual among the roots unless the kept
        // root is deleted or its grade changes; otherwise schedules anew.
        string? eligibleDate;
        if (kept.Deleted || kept.Grade != selected.Grade || claimant?.EligibleDate is null)
        {
            // A fresh schedule keeps today as the basis date and takes its eligible date from
            // AccrualSchedule, using today and the delay that ReadDelayDays returns.
            eligibleDate = DateText(AccrualSchedule.GetAccrualDate(today, ReadDelayDays(transaction)));
        }
        else
        {
            eligibleDate = claimant.EligibleDate;
            localBasisDate = claimant.LocalBasisDate;
        }

        // The contribution is accrued at once only without a conflict or block, and when the
        // eligible date is not later than today in ordinal text order. For example, an eligible
        // date equal to today compares as 0, so the merge accrues immediately.
        long? immediateAccrual = hasConflict || blocked || string.CompareOrdinal(eligibleDate, DateText(today)) > 0
            ? null
            : contribution;

        return new MergeResult(
            "pending",
            localBasisDate,
            eligibleDate,
            initialCredited,
            contribution,
            compensation,
            immediateAccrual,
            hasConflict,
            blocked);
    }
}
