/*
 * Keeps a grade ledger in SQLite, and every write here inserts rows rather than updating them.
 * Manual grades are added, edited and deleted by appending an observation and a mark revision
 * inside one immediate transaction. A revision whose due date equals its basis date accrues at
 * once; the others wait for AccrueDue or ConfirmEarly. Once a mark has accrued, a later grade
 * change leaves a gap between target and actual, and TryConfirmAdjustment posts it only if the
 * caller repeats the revision and amount it saw. Spends and reversals are guarded inside their
 * INSERT statements, and read paths report totals, pending sums and open match groups with their
 * grade facts.
 */
using System.Collections.Immutable;
using System.IO;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace GaldaVio.Core.Data;
sealed partial class GradeLedger(SqliteConnection connection)
{
    /// <summary>
    /// Every command in this class runs on this connection, passing the caller's transaction when
    /// there is one.
    /// </summary>
    SqliteConnection _connection = connection;
    /// <summary>
    /// Roots of match groups that have no outcome yet; a pending mark under such a root is held
    /// back from the pending sum.
    /// </summary>
    internal const string DisputedRootsSql =
        "SELECT DISTINCT mark_root FROM match_groups WHERE outcome IS NULL";
    /// <summary>
    /// SQL fragment that expects the finances row aliased f and the disputed row aliased d, as in
    /// the query inside ReadPendingSum.
    /// </summary>
    internal const string PendingAmountSql = """
        CASE WHEN f.accrual_count > 0 THEN f.target - f.actual
             WHEN f.state = 'pending' AND d.mark_root IS NULL THEN f.target
             ELSE 0 END
        """;
    const int MaxNewImportMatches = 50_000;
    /// <summary>
    /// A new random value for each ledger object.
    /// </summary>
    readonly Guid instanceId = Guid.NewGuid();
    /// <summary>
    /// Returns unresolved groups in id order, skipping groups whose mark and candidate roots are
    /// the same row.
    /// </summary>
    internal ImmutableArray<OpenGradeMatch> ReadOpenMatches(SqliteTransaction? tx = null)
    {
        using var command = SqliteDatabase.Command(_connection, """
            SELECT id, mark_root, candidate_root FROM match_groups
            WHERE outcome IS NULL AND mark_root <> candidate_root ORDER BY id;
            """, tx); using var r = command.ExecuteReader();
        var b = ImmutableArray.CreateBuilder<OpenGradeMatch>();
        while (r.Read()) b.Add(new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2)));
        return b.ToImmutable();
    }
    /// <summary>
    /// A deferred transaction keeps the open matches, roots and observations read from one
    /// consistent view; it only reads, so committing changes nothing.
    /// </summary>
    internal MatchReview ReadMatchReview() { using var tx = _connection.BeginTransaction(true);
        var open = ReadOpenMatches(tx); var disputed = open.Select(m => m.DisputedId).ToHashSet(); var factsByRoot = ImmutableDictionary.CreateBuilder<long, MatchGrade>();
        // The ids go to the readers as one JSON array holding each disputed and candidate root
        // once; with no open matches nothing is queried and the dictionary stays empty.
        if (open.Length > 0) { var ids = JsonSerializer.Serialize(disputed.Concat(open.Select(m => m.CandidateId)).Distinct()); var observations = ReadMergeObservations(tx, ids, true).ToLookup(o => o.RootId);
            // Each root gets its own observations from the lookup, and disputed is true only for
            // ids on the disputed side of a group.
            foreach (var root in ReadMergeRoots(tx, ids)) factsByRoot.Add(root.Id, ToMatchGrade(root, observations[root.Id], disputed.Contains(root.Id))); }
        tx.Commit(); return new(open, factsByRoot.ToImmutable()); }
    /// <summary>
    /// Single throws unless exactly one observation carries the root's main observation id.
    /// </summary>
    static MatchGrade ToMatchGrade(MergeRoot root, IEnumerable<MergeObservation> sources, bool disputed) { var main = sources.Single(o => o.Id == root.MainObservationId); var target = ObservationTarget(root.Grade, root.Deleted);
        // Each source record is shown once, by its observation with the highest id: observations 4
        // and 7 on the same record yield only 7.
        return new(root.Id, ToMatchSource(main), GaldaVioStore.ReadGradeState(root.State), disputed, ParseMatchDate(root.EligibleDate), root.Actual, target, PendingDelta(root, target), [.. sources.GroupBy(o => o.RecordId).Select(g => ToMatchSource(g.MaxBy(o => o.Id)!))]); }
    /// <summary>
    /// A deleted observation targets zero points; otherwise the target is the grade's contribution
    /// from GradeScale.
    /// </summary>
    internal static long ObservationTarget(int grade, bool deleted) => deleted ? 0 : GradeScale.GetContribution(grade);
    /// <summary>
    /// Null means nothing to adjust: the mark has never accrued, or it has and its actual already
    /// equals the target. Target 8 with actual 10 gives -2.
    /// </summary>
    internal static long? PendingDelta(MergeRoot root, long target) => root.AccrualCount <= 0 || target == root.Actual ? null : AdjustmentDelta(target, root.Actual);
    /// <summary>
    /// The grade date is required here; ParseMatchDate of null would give null and the Value access
    /// would throw.
    /// </summary>
    internal static MatchSourceRecord ToMatchSource(MergeObservation o) => new(o.Id, o.RootId, o.SourceName, o.SourceKind == "manual",
        o.ExternalId, ParseMatchDate(o.GradeDate)!.Value, o.Subject, o.OriginalSubject, o.Grade, o.Deleted, o.Comment);
    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted, with the invariant culture; any other text
    /// throws FormatException.
    /// </summary>
    internal static DateOnly? ParseMatchDate(string? date) => date is null ? null : DateOnly.ParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Creates a new mark from manual entry and returns its id, in one transaction that writes the
/// mark, its source record, the observation and a pending revision.
/// </summary>
internal long AddManualGrade(
        DateOnly gradeDate,
        string subject,
        int grade,
        DateTimeOffset localNow,
        string? comment = null)
    {
        ValidateGrade(grade, subject);
        // DateTimeOffset.DateTime is the clock time at localNow's own offset, so the basis is the
        // caller's local calendar day, not the UTC day.
        var basis = DateOnly.FromDateTime(localNow.DateTime);
        var basisText = DateText(basis);
        var nowUtc = localNow.ToUnixTimeMilliseconds();
        // deferred false starts an immediate transaction, so the write lock is taken before the
        // settings, source and alias reads that the inserts rely on.
        using var tx = _connection.BeginTransaction(deferred: false);
        // WHY opened boundary: delay depends on when the user entered the grade.
        var accrualDate = AccrualDate(tx, basis);
        var source = ManualSource(tx);
        // Resolves or creates the manual source's alias for this subject before the observation
        // that references it is inserted.
        var alias = SubjectAlias(tx, source, subject);
        var markId = (long)Scalar("INSERT INTO marks DEFAULT VALUES RETURNING id;", tx)!;
        var recordId = (long)Scalar("""
            INSERT INTO source_records (mark_id, source_id, first_seen_utc)
            VALUES ($mark, $source, $now) RETURNING id;
            """, tx,
            ("$mark", markId), ("$source", source), ("$now", nowUtc))!;
        var observationId = InsertObservation(
            tx, recordId, alias, nowUtc, DateText(gradeDate), subject, grade, comment);
        InsertRevision(tx, markId, observationId, nowUtc, basisText, accrualDate, "pending");
        // When the schedule puts the due date on the entry day itself, the mark accrues now
        // instead of waiting for AccrueDue.
        if (accrualDate == basisText)
            Accrue(tx, markId, basisText, nowUtc);
        tx.Commit();
        return markId;
    }

    /// <summary>
    /// Returns false, with nothing written, when the mark has no active manual grade or when date,
    /// subject text, grade and comment all match; leaving the using block without Commit rolls the
    /// transaction back.
    /// </summary>
    internal bool TryEditManualGrade(
        long markId,
        DateOnly gradeDate,
        string subject,
        int grade,
        DateTimeOffset localNow,
        string? comment = null)
    {
        ValidateGrade(grade, subject);
        var gradeDateText = DateText(gradeDate);
        using var tx = _connection.BeginTransaction(deferred: false);
        var current = ReadActiveManualGrade(markId, tx);
        if (current is null ||
            (current.Date == gradeDateText && current.Subject == subject &&
                current.Grade == grade && current.Comment == comment))
            return false;
        var basis = current.Basis;
        var accrualDate = current.Due;
        // Only a grade change before the first accrual restarts the waiting period; a changed
        // date, subject or comment keeps the old basis and due date.
        var regrade = !current.HasAccrued && grade != current.Grade;
        if (regrade)
        {
            var localDate = DateOnly.FromDateTime(localNow.DateTime);
            basis = DateText(localDate);
            accrualDate = AccrualDate(tx, localDate);
        }
        var nowUtc = localNow.ToUnixTimeMilliseconds();
        // Subject text is compared exactly, so even a whitespace-only change goes through
        // SubjectAlias, which may map it back to the same alias.
        var alias = current.Subject == subject
            ? current.AliasId : SubjectAlias(tx, current.SourceId, subject);
        var observation = InsertObservation(
            tx, current.RecordId, alias, nowUtc, gradeDateText, subject, grade, comment);
        // An already accrued mark keeps the accrued state, so a new grade shows up as a pending
        // adjustment instead of a second accrual.
        InsertRevision(tx, markId, observation, nowUtc, basis, accrualDate,
            current.HasAccrued ? "accrued" : "pending");
        if (regrade && accrualDate == basis)
            Accrue(tx, markId, accrualDate, nowUtc);
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Deleting appends a copy of the current observation flagged as deleted, plus a revision with
    /// state deleted and no due date; the old rows stay.
    /// </summary>
    internal bool TryDeleteManualGrade(long markId, DateTimeOffset localNow)
    {
        using var tx = _connection.BeginTransaction(deferred: false);
        var current = ReadActiveManualGrade(markId, tx);
        if (current is null)
            return false;
        var nowUtc = localNow.ToUnixTimeMilliseconds();
        var observation = InsertObservation(
            tx, current.RecordId, current.AliasId, nowUtc, current.Date, current.Subject,
            current.Grade, current.Comment, deleted: true);
        InsertRevision(tx, markId, observation, nowUtc, current.Basis, null, "deleted");
        tx.Commit();
        return true;
    }

    internal (long revisionId, long amount)? GetPendingAdjustment(long markId) =>
        ReadPendingAdjustment(markId);

    /// <summary>
    /// Optimistic check: the caller passes the revision and amount it showed, and null is returned
    /// if either no longer matches or nothing is pending.
    /// </summary>
    internal long? TryConfirmAdjustment(
        long markId, long expectedRevisionId, long expectedAmount, DateTimeOffset postedAt)
    {
        using var tx = _connection.BeginTransaction(deferred: false);
        var pending = ReadPendingAdjustment(markId, tx);
        if (pending is null || pending.Value.revisionId != expectedRevisionId ||
            pending.Value.amount != expectedAmount)
            return null;
        // WHY still compared: another session can revise between read and write.
        var id = InsertAdjustment(tx, markId, pending.Value.revisionId,
            pending.Value.amount, postedAt.ToUnixTimeMilliseconds());
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Accrues every candidate whose due date is on or before the caller's local today, returning
    /// how many were accrued.
    /// </summary>
    internal int AccrueDue(DateTimeOffset localNow)
    {
        using var tx = _connection.BeginTransaction(deferred: false);
        var today = DateText(DateOnly.FromDateTime(localNow.DateTime));
        var changed = Accrue(tx, null, today, localNow.ToUnixTimeMilliseconds());
        tx.Commit();
        return changed;
    }

    /// <summary>
    /// Passes this mark's id and no due-through date to Accrue; true means at least one candidate
    /// was accrued.
    /// </summary>
    internal bool ConfirmEarly(long markId, DateTimeOffset localNow)
    {
        using var tx = _connection.BeginTransaction(deferred: false);
        var changed = Accrue(tx, markId, null, localNow.ToUnixTimeMilliseconds());
        tx.Commit();
        return changed != 0;
    }

    /// <summary>
    /// The amount must be positive and is stored negated, so a spend of 20 is recorded as -20.
    /// </summary>
    internal long? TrySpend(long amount, DateTimeOffset postedAt, string? comment = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amount);
        using var tx = _connection.BeginTransaction(deferred: false);
        // The SELECT yields a row only when the balance covers the amount: with balance 30,
        // spending 20 inserts a row, while spending 50 inserts none and returns null.
        var id = (long?)Scalar("""
            INSERT INTO operations (kind, amount, posted_utc, comment)
            SELECT 'spend', -$amount, $posted, $comment FROM totals WHERE balance >= $amount
            RETURNING id;
            """, tx,
            ("$amount", amount), ("$posted", postedAt.ToUnixTimeMilliseconds()), ("$comment", comment));
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Returns null, with nothing inserted, when the id is not a spend or when that spend already
    /// has a reversal, so repeated calls reverse at most once.
    /// </summary>
    internal long? TryReverseSpend(long spendId, string reason, DateTimeOffset postedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        using var tx = _connection.BeginTransaction(deferred: false);
        // Negating the stored spend amount makes the reversal positive: a spend stored as -20 is
        // reversed by +20.
        var id = (long?)Scalar("""
            INSERT INTO operations (kind, amount, posted_utc, reverses_id, reason)
            SELECT 'spend_reversal', -s.amount, $posted, s.id, $reason
            FROM operations s
            WHERE s.id = $spend AND s.kind = 'spend'
              AND NOT EXISTS (
                  SELECT 1 FROM operations r WHERE r.reverses_id = s.id AND r.kind = 'spend_reversal'
              )
            RETURNING id;
            """, tx,
            ("$spend", spendId), ("$posted", postedAt.ToUnixTimeMilliseconds()), ("$reason", reason));
        tx.Commit();
        return id;
    }

    internal long GetBalance() => GetTotals().Balance;

    internal (long Balance, long Accrued, long Spent) GetTotals() => ReadTotals();

    /// <summary>
    /// The totals relation must yield a row; when it yields none, InvalidDataException is thrown
    /// rather than zeros returned.
    /// </summary>
    internal (long Balance, long Accrued, long Spent) ReadTotals(SqliteTransaction? tx = null) {
        using var cmd = SqliteDatabase.Command(_connection,
            "SELECT balance, earned, spent FROM totals;", tx);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) throw new InvalidDataException("Ledger totals are missing.");
        return (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
    }

    internal long GetPendingSum() => ReadPendingSum();

    /// <summary>
    /// Sums what marks still owe: an accrued mark adds target minus actual, which may be negative;
    /// a pending mark adds its full target unless its root is disputed. Target 10 with actual 6
    /// accrued gives 4, plus an undisputed pending 5, gives 9; an empty table gives 0.
    /// </summary>
    internal long ReadPendingSum(SqliteTransaction? tx = null)
    {
        using var command = SqliteDatabase.Command(_connection, """
            WITH disputed AS (SELECT DISTINCT mark_root FROM match_groups WHERE outcome IS NULL)
            SELECT coalesce(sum(CASE WHEN f.accrual_count > 0 THEN f.target - f.actual
                 WHEN f.state = 'pending' AND d.mark_root IS NULL THEN f.target
                 ELSE 0 END), 0)
            FROM current_mark_finances f
            LEFT JOIN disputed d ON d.mark_root = f.mark_id;
            """, tx);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Finds the single manual source, creating it on first use; more than one manual source throws
    /// InvalidDataException.
    /// </summary>
    long ManualSource(SqliteTransaction tx)
    {
        using var command = SqliteDatabase.Command(_connection,
            "SELECT id FROM sources WHERE kind = 'manual';", tx);
        using (var reader = command.ExecuteReader())
        {
            if (reader.Read()) {
                var id = reader.GetInt64(0);
                // WHY checked after consuming: SQLite must not keep two readers alive.
                if (reader.Read()) throw new InvalidDataException(
                    "More than one manual source in the instance.");
                return id;
            }
        }
        // Runs only after the reader block has closed, so the insert never overlaps an open
        // reader.
        return (long)Scalar("INSERT INTO sources (kind, name) VALUES ('manual', 'manual') RETURNING id;", tx)!;
    }

    /// <summary>
    /// Maps subject text to an alias of this source: spacing is normalized and case is ignored, so
    /// "  math   basics " becomes "math basics" with the key "MATH BASICS".
    /// </summary>
    long SubjectAlias(SqliteTransaction tx, long source, string subjectText,
        Dictionary<string, long>? cache = null)
    {
        var name = NormalizeSubject(subjectText);
        var key = SubjectKey(name);
        // The optional cache lets a caller resolving many subjects skip repeated lookups; each
        // alias found or created is added under its key.
        if (cache is not null && cache.TryGetValue(key, out var cached))
            return cached;
        // WHY exact key: migrated spelling stays alive without creating hidden groups.
        var existing = Scalar("""
            SELECT id FROM subject_aliases WHERE source_id = $source AND name_key = $key;
            """, tx, ("$source", source), ("$key", key));
        if (existing is long alias)
        {
            cache?.Add(key, alias);
            return alias;
        }
        // WHY unique key: spelling alone cannot reliably decide a breaking rename.
        long subject;
        // An existing subject is reused only when exactly one subject has this key; none or
        // several lead to a new subject named with the normalized text.
        var group = FindUniqueSubject(tx, key);
        if (group is not null)
            subject = group.Value;
        else
        {
            subject = (long)Scalar("INSERT INTO subjects (name) VALUES ($name) RETURNING id;", tx, ("$name", name))!;
        }
        var created = (long)Scalar("""
            INSERT INTO subject_aliases (source_id, name_key, subject_id)
            VALUES ($source, $key, $subject) RETURNING id;
            """, tx, ("$source", source), ("$key", key), ("$subject", subject))!;
        cache?.Add(key, created);
        return created;
    }

    /// <summary>
    /// Scans every subject and recomputes its key, returning an id only when exactly one matches;
    /// two matches count as none.
    /// </summary>
    long? FindUniqueSubject(SqliteTransaction tx, string nameKey)
    {
        // WHY in memory: SQLite has no bounded normalized runtime-string lookup.
        var matches = new List<long>();
        using var command = SqliteDatabase.Command(_connection, "SELECT id, name FROM subjects ORDER BY id;", tx);
        using var reader = command.ExecuteReader();
        while (reader.Read()) if (SubjectKey(reader.GetString(1)) == nameKey) matches.Add(reader.GetInt64(0));
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// A null separator array splits on whitespace; empty pieces are dropped, the words are joined
    /// by single spaces, and the text is Unicode-normalized to form C.
    /// </summary>
    internal static string NormalizeSubject(string subjectText) =>
        string.Join(' ', subjectText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Normalize();

    /// <summary>
    /// Normalizes again after upper-casing, so keys of texts that differ only in spacing, case or
    /// composition are the same.
    /// </summary>
    static string SubjectKey(string subjectText) => NormalizeSubject(subjectText).ToUpperInvariant().Normalize();

    ManualGrade? ReadActiveManualGrade(long markId, SqliteTransaction tx)
    {
        using var command = SqliteDatabase.Command(_connection, """
            SELECT s.id, s.source_id, o.alias_id, o.grade_date, o.original_subject, o.grade, o.comment,
                   r.local_basis_date, r.eligible_date, f.accrual_count
            FROM current_marks r
            JOIN current_mark_finances f ON f.revision_id = r.id
            JOIN observations o ON o.id = r.main_observation_id
            JOIN source_records s ON s.id = o.record_id
            JOIN sources src ON src.id = s.source_id
            WHERE r.mark_id = $mark AND o.is_deleted = 0 AND src.kind = 'manual';
            """, tx, ("$mark", markId));
        using var reader = command.ExecuteReader();
        // Null when the mark has no current revision, its main observation is deleted, or its
        // source is not manual; only the first row is read.
        return reader.Read() ? new(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2),
            reader.GetString(3), reader.GetString(4), reader.GetInt32(5),
            reader.IsDBNull(6) ? null : reader.GetString(6), reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8), reader.GetInt64(9) > 0) : null;
    }

    (long revisionId, long amount)? ReadPendingAdjustment(long markId, SqliteTransaction? tx = null)
    {
        // Returns a row only after the mark has accrued and while target and actual differ; the
        // amount is target minus actual.
        using var command = SqliteDatabase.Command(_connection, """
            SELECT f.revision_id, f.target, f.actual
            FROM current_mark_finances f
            JOIN mark_revisions r ON r.id = f.revision_id
            WHERE f.mark_id = $mark AND f.accrual_count > 0 AND f.target <> f.actual;
            """, tx, ("$mark", markId));
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (reader.GetInt64(0), AdjustmentDelta(reader.GetInt64(1), reader.GetInt64(2)))
            : null;
    }

    /// <summary>
    /// checked makes an out-of-range difference throw OverflowException instead of wrapping.
    /// </summary>
    static long AdjustmentDelta(long target, long actual) => checked(target - actual);

    /// <summary>
    /// Decides state, basis, due date and whether to accrue now, for an observation change
    /// described by old and new values.
    /// </summary>
    static ObservationTransition PlanObservationChange(
        bool wasDeleted, int oldGrade, bool hasAccrued, string oldBasis, string? oldDue,
        bool isDeleted, int newGrade, string today, Func<string> newDue)
    {
        // Deleted or accrued marks keep their basis and get no due date or immediate accrual.
        if (isDeleted || hasAccrued)
            return new(isDeleted ? "deleted" : "accrued", oldBasis, null, false);
        // A pending mark whose grade did not change keeps its original schedule.
        if (!wasDeleted && oldGrade == newGrade)
            return new("pending", oldBasis, oldDue, false);
        // Only a grade change or a revival from deletion reaches here, so newDue is called only in
        // that case; the waiting period restarts today, and accrual happens now if the new due
        // date is today.
        var due = newDue();
        return new("pending", today, due, due == today);
    }

    /// <summary>
    /// Records an adjustment operation tied to both the mark and the revision it settles.
    /// </summary>
    long InsertAdjustment(SqliteTransaction tx, long mark, long revision, long amount,
        long nowUtc, long? id = null, string? reason = null) => (long)Scalar(
        "INSERT INTO operations (id, kind, amount, posted_utc, mark_id, mark_revision_id, reason) "
        + "VALUES ($id, 'adjustment', $amount, $now, $mark, $revision, $reason) RETURNING id;", tx,
        ("$id", id!), ("$amount", amount), ("$now", nowUtc),
        ("$mark", mark), ("$revision", revision), ("$reason", reason))!;

    /// <summary>
    /// Appends a new observation row for a source record; edits and deletions add rows instead of
    /// changing old ones.
    /// </summary>
    long InsertObservation(SqliteTransaction tx, long record, long alias, long nowUtc, string date,
        string subject, int grade, string? comment, bool deleted = false) => (long)Scalar("""
            INSERT INTO observations (record_id, alias_id, seen_utc, grade_date, original_subject, grade, comment, is_deleted)
            VALUES ($record, $alias, $now, $date, $subject, $grade, $comment, $deleted) RETURNING id;
            """, tx, ("$record", record), ("$alias", alias), ("$now", nowUtc), ("$date", date),
            ("$subject", subject), ("$grade", grade), ("$comment", comment), ("$deleted", deleted))!;

    void InsertRevision(SqliteTransaction tx, long mark, long observation, long nowUtc,
        string basis, string? due, string state, long? id = null)
    {
        using var command = CreateRevisionInsert(tx, nowUtc);
        InsertRevision(command, mark, observation, basis, due, state, id);
    }

    /// <summary>
    /// The parameters are created once with empty values and filled per row by the static
    /// InsertRevision, so one command can insert many revisions sharing the same timestamp.
    /// </summary>
    SqliteCommand CreateRevisionInsert(SqliteTransaction tx, long nowUtc) => SqliteDatabase.Command(_connection, """
        INSERT INTO mark_revisions (id, mark_id, main_observation_id, changed_utc, local_basis_date, eligible_date, state)
        VALUES ($id, $mark, $observation, $now, $basis, $due, $state);
        """, tx, ("$id", null), ("$mark", null), ("$observation", null),
        ("$now", nowUtc), ("$basis", null), ("$due", null), ("$state", null));

    static void InsertRevision(SqliteCommand command, long mark, long observation, string basis,
        string? due, string state, long? id = null)
    {
        // Null id and due are sent as DBNull so the columns receive SQL NULL.
        command.Parameters["$id"].Value = id is null ? DBNull.Value : id.Value;
        command.Parameters["$mark"].Value = mark;
        command.Parameters["$observation"].Value = observation;
        command.Parameters["$basis"].Value = basis;
        command.Parameters["$due"].Value = due is null ? DBNull.Value : due;
        command.Parameters["$state"].Value = state;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the delay from the settings row with id 1; checked makes a value beyond int's range
    /// throw.
    /// </summary>
    int ReadDelayDays(SqliteTransaction tx) =>
        checked((int)(long)Scalar("SELECT delay_days FROM settings WHERE id = 1;", tx)!);

    string AccrualDate(SqliteTransaction tx, DateOnly localDate) =>
        DateText(AccrualSchedule.GetAccrualDate(localDate, ReadDelayDays(tx)));

    /// <summary>
    /// The grade is checked before the subject, so a call with both wrong reports the grade.
    /// </summary>
    static void ValidateGrade(int grade, string subject)
    {
        if (!GradeScale.IsValid(grade))
            throw new ArgumentOutOfRangeException(nameof(grade), grade, "Grade must be from 1 to 5.");
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);
    }

    /// <summary>
    /// Accrues the candidates selected by mark, due date or id list, returning how many were
    /// written; the checkpoint runs before the read and is passed along to both steps.
    /// </summary>
    int Accrue(SqliteTransaction tx, long? markId, string? dueThrough, long postedUtc,
        IReadOnlyCollection<long>? markIds = null, Action? checkpoint = null)
    {
        checkpoint?.Invoke();
        // An empty id list accrues nothing and skips the query, while a null list leaves selection
        // to markId and dueThrough.
        if (markIds?.Count == 0)
            return 0;
        var candidates = ReadAccrualCandidates(tx, markId, dueThrough, markIds, checkpoint);
        WriteAccruals(tx, candidates, postedUtc, checkpoint);
        return candidates.Count;
    }
}
