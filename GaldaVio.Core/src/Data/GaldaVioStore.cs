/*
 * Keeps grades, payouts, subjects, settings and importer sources on one SQLite connection, and
 * puts many writes behind the parent session held by Parent. Grade and balance changes go to
 * GradeLedger; overviews, history, grade details and the subject catalogue are read straight from
 * the connection. Two-step flows capture the session token in a preview and refuse confirmation
 * once the store, the session or the re-read data differ. Importer code shares busy flags,
 * per-source generation counters that stale fetch results are checked against, and a set of
 * sources awaiting reauthorization. CSV export stages both reports in one read transaction and
 * publishes them by moving the files.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GaldaVio.Core.Diagnostics;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Microsoft.Data.Sqlite;
namespace GaldaVio.Core.Data;
/// <summary>Source-of-truth access on a single SQLite connection; the consumer owns profile selection and process lifetime.</summary>
public sealed class GaldaVioStore : IDisposable
{
    /// <summary>
    /// The single connection shared with the ledger and with Parent; every command and transaction
    /// in this class runs on it, and Dispose closes it.
    /// </summary>
    private readonly SqliteConnection connection;
    /// <summary>
    /// Built on the same connection, so ledger writes and the readbacks here see the same data and
    /// the same transactions.
    /// </summary>
    private readonly GradeLedger ledger;
    /// <summary>
    /// Fixed report names in the export directory; ExistingCsvReports and ExportCsv both resolve
    /// them with Path.Combine.
    /// </summary>
    private const string MarksFile = "marks.csv";
    private const string OperationsFile = "operations.csv";
    /// <summary>
    /// Busy flags that hold 0 or 1 and change only through Interlocked. pluginActionRunning lets
    /// only one authorize, remove or fetch run at a time, and pluginCycleRunning does the same for
    /// RunPluginCycleAsync. A cycle's fetch also takes the action flag, so it returns Busy while an
    /// authorization is running.
    /// </summary>
    private int pluginActionRunning, pluginCycleRunning;
    /// <summary>
    /// Projection of one external source row. Enabled means archived_utc is null, HasHistory means
    /// at least one source_records row refers to the source, and ImporterId holds importer_key.
    /// </summary>
    private sealed record PluginSourceState(string? ImporterId, string? Identity, bool Enabled, bool HasHistory, bool RequiresAuthorization);
    public ParentAccess Parent { get; }
    /// <summary>
    /// Per-source counter, bumped by InvalidatePluginResults. A PluginSourceState stamp records the
    /// counter at fetch time, so IsCurrentConnection rejects any result taken before a later
    /// connect, authorize, save or delete. A missing entry counts as generation 0.
    /// </summary>
    private readonly Dictionary<long, long> pluginGenerations = [];
    /// <summary>
    /// Sources whose sign-in was rejected during this store's lifetime. HasPluginAccessPair and
    /// FetchPluginImportAsync refuse them until an authorize, remove, reconnect or delete takes
    /// them out. The set is only held in memory.
    /// </summary>
    private readonly HashSet<long> authorizationRequired = [];
    /// <summary>
    /// Takes ownership of the connection, which Dispose closes. The clock goes only to
    /// ParentAccess.
    /// </summary>
    internal GaldaVioStore(SqliteConnection connection, TimeProvider? clock)
    {
        // Assigned before the ledger and Parent are built, because both are constructed from it.
        this.connection = connection;
        ledger = new(connection);
        Parent = new(connection, clock);
    }
    /// <summary>Opens an existing source of truth, creating it only when absent.</summary>
    /// <exception cref="Microsoft.Data.Sqlite.SqliteException">The path is not a usable source of truth.</exception>
    /// <exception cref="IOException">The storage could not be accessed.</exception>
    /// <exception cref="UnauthorizedAccessException">The storage could not be accessed.</exception>
    public static GaldaVioStore OpenOrCreate(string databasePath) => OpenOrCreate(databasePath, null);
    /// <summary>
    /// Picks between opening and creating by whether the file exists. If the store cannot be built,
    /// the connection it opened is disposed so no file handle is left behind.
    /// </summary>
    internal static GaldaVioStore OpenOrCreate(string databasePath, TimeProvider? clock)
    {
        // True when the database file already exists, which selects OpenFile rather than
        // CreateFile.
        var init = File.Exists(databasePath);
        var connection = init ? SqliteDatabase.OpenFile(databasePath) : SqliteDatabase.CreateFile(databasePath);
        try { return new(connection, clock); }
        catch { connection.Dispose(); throw; }
    }
    public long AddManualGrade(DateOnly date, string subject, int grade, DateTimeOffset localNow, string? comment = null)
    {
        // Like every grade and balance writer below, this throws UnauthorizedAccessException while
        // parent mode is locked. The ledger only runs after the check passes.
        EnsureUnlocked();
        return ledger.AddManualGrade(date, subject, grade, localNow, comment);
    }
    /// <summary>Edits only a live grade's main plane and stores any confirmed payout effect atomically.</summary>
    public bool TryEditManualGrade(long markId, DateOnly date, string subject, int grade, DateTimeOffset localNow, string? comment = null)
    {
        EnsureUnlocked();
        return ledger.TryEditManualGrade(markId, date, subject, grade, localNow, comment);
    }
    /// <summary>Tombstones a manual grade without reinterpreting derived balances.</summary>
    public bool TryDeleteManualGrade(long markId, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        return ledger.TryDeleteManualGrade(markId, localNow);
    }
    /// <summary>Confirms a due pending grade early. Returns false if it is not due, was deleted, or was already accrued.</summary>
    public bool ConfirmEarly(long markId, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        return ledger.ConfirmEarly(markId, localNow);
    }
    /// <summary>Captures one live payout delta. A stale token is later refused, never retargeted.</summary>
    public PendingAdjustment? GetPendingAdjustment(long markId) =>
        ledger.GetPendingAdjustment(markId) is { } pending ? new(pending.Item1, pending.Item2) : null;
    /// <summary>Atomically realizes the represented missing amount at its original eligibility date.</summary>
    public long? TryConfirmAdjustment(long markId, PendingAdjustment adjustment, DateTimeOffset postedAt)
    {
        ArgumentNullException.ThrowIfNull(adjustment);
        EnsureUnlocked();
        // Passes the revision id and amount captured by GetPendingAdjustment. This lets the ledger
        // refuse a token whose revision is no longer current, instead of applying it to a newer
        // one.
        return ledger.TryConfirmAdjustment(markId, adjustment.RevisionId, adjustment.Amount, postedAt);
    }
    /// <summary>Records a spend against the balance.</summary>
    /// <returns>The spend operation id, or null when the spend was refused.</returns>
    public long? TrySpend(long amount, DateTimeOffset postedAt, string? comment = null)
    {
        EnsureUnlocked();
        return ledger.TrySpend(amount, postedAt, comment);
    }
    /// <summary>Compensates one eligible spend exactly once. Returns null when the identifier is not a reversible spend.</summary>
    public long? TryReverseSpend(long spendId, string reason, DateTimeOffset postedAt)
    {
        EnsureUnlocked();
        return ledger.TryReverseSpend(spendId, reason, postedAt);
    }
    /// <summary>Full ledger readback, optionally filtered by an inclusive local operating-day range.</summary>
    public IReadOnlyList<OperationSummary> GetOperations(DateOnly? from = null, DateOnly? to = null, TimeZoneInfo? timeZone = null)
    {
        // A start date after the end date throws before any query runs. A missing bound leaves
        // that side open.
        ValidateRange(from, to);
        // Each row pairs the operation with three optional joins. The mark revision leads to its
        // main observation for grade details. The reverses_id leads to the spend being reversed.
        // The EXISTS column shows whether some spend_reversal already points at this operation.
        using var command = SqliteDatabase.Command(connection, """
SELECT o.id, o.posted_utc, o.kind, o.amount, o.comment, o.reason, o.reverses_id,
       EXISTS (SELECT 1 FROM operations r WHERE r.reverses_id = o.id AND r.kind = 'spend_reversal'),
       h.original_subject, h.grade_date, h.grade, h.is_deleted,
       spend.posted_utc, spend.amount, spend.comment
FROM operations o
LEFT JOIN mark_revisions revision ON revision.id = o.mark_revision_id
LEFT JOIN observations h ON h.id = revision.main_observation_id
LEFT JOIN operations spend ON spend.id = o.reverses_id
ORDER BY o.posted_utc DESC, o.id DESC;
""");
        // Every operation is read; the date filter is applied in memory afterwards, because
        // posted_utc holds UTC Unix milliseconds while the range is in local days.
        using var reader = command.ExecuteReader();
        var result = new List<OperationSummary>();
        while (reader.Read())
        {
            // An unknown kind text throws InvalidDataException, so the whole read fails instead of
            // skipping the row. Grade details are present only when the revision join found an
            // observation (column 8 not null), and spend details only when reverses_id matched an
            // operation.
            result.Add(new(reader.GetInt64(0), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)), reader.GetString(2) switch
            {
                "accrual" => OperationKind.Accrual,
                "adjustment" => OperationKind.Adjustment,
                "spend" => OperationKind.Spend,
                "spend_reversal" => OperationKind.SpendReversal,
                _ => throw new InvalidDataException("Unknown operation kind.")
            }, reader.GetInt64(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetInt64(6), reader.GetBoolean(7), reader.IsDBNull(8) ? null : new OperationGrade(reader.GetString(8), DateOnly.ParseExact(reader.GetString(9), "yyyy-MM-dd", CultureInfo.InvariantCulture), reader.GetInt32(10), reader.GetBoolean(11)),
                reader.IsDBNull(12) ? null : new SpendDetails(DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(12)),
                    reader.GetInt64(13), reader.IsDBNull(14) ? null : reader.GetString(14))));
        }
        // With no bounds the list is returned unfiltered and the time zone is ignored.
        if (from is null && to is null)
            return result;
        // When no zone is given, the machine's local zone decides which day an operation falls on.
        var zone = timeZone ?? TimeZoneInfo.Local;
        return result.Where(operation => InLocalDateRange(operation.PostedAt, from, to, zone)).ToList();
    }
    /// <summary>Local operating days, so the stored UTC instant can never move a report boundary.</summary>
    private static bool InLocalDateRange(DateTimeOffset posted, DateOnly? from, DateOnly? to, TimeZoneInfo zone)
    {
        if (from is null && to is null)
            return true;
        var local = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(posted.UtcDateTime, zone));
        return (from is null || local >= from.Value) && (to is null || local <= to.Value);
    }
    /// <summary>Subject catalogue readback.</summary>
    public IReadOnlyList<string> GetSubjects()
    {
        // DISTINCT and ORDER BY give a sorted list with each name once, including subjects that no
        // grade uses.
        using var command = SqliteDatabase.Command(connection, "SELECT DISTINCT name FROM subjects ORDER BY name;");
        using var reader = command.ExecuteReader();
        var subjects = new List<string>();
        while (reader.Read())
        {
            subjects.Add(reader.GetString(0));
        }
        return subjects;
    }

    /// <summary>Lists only external sources that need no authorization.</summary>
    public IReadOnlyList<GaldaVio.Core.Import.ImportSourceSummary> GetImportSources()
    {
        // Only external sources that need no authorization are listed, ordered by name and then by
        // id. The third column is true for archived sources.
        using var command = SqliteDatabase.Command(connection, """
SELECT id, name, archived_utc IS NOT NULL FROM sources
WHERE kind = 'external' AND importer_requires_authorization = 0 ORDER BY name, id;
""");
        using var reader = command.ExecuteReader();
        var result = new List<GaldaVio.Core.Import.ImportSourceSummary>();
        while (reader.Read())
            result.Add(new(reader.GetInt64(0), reader.GetString(1), reader.GetBoolean(2)));
        return result;
    }

    /// <summary>
    /// Captures the current parent session before previewing, so the preview is tied to that
    /// session. A locked store throws UnauthorizedAccessException.
    /// </summary>
    public GaldaVio.Core.Import.ImportPreview PreviewImport(
        GaldaVio.Core.Import.ImportRequest request, GaldaVio.Core.Import.GradeReadResult input,
        DateTimeOffset localNow, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(input);
        if (Parent.CaptureSession() is not long session) throw new UnauthorizedAccessException("Parent mode is locked.");
        // The checkpoint action is handed to the ledger. When called, it stops the preview on
        // cancellation or when the captured session has ended.
        return ledger.PreviewImport(request, input, localNow, session, ImportCheckpoint(session, cancellationToken));
    }

    /// <summary>
    /// Builds the checkpoint closure. It throws OperationCanceledException first, and otherwise
    /// UnauthorizedAccessException if the session captured at preview time is no longer active.
    /// </summary>
    Action ImportCheckpoint(long session, CancellationToken cancellationToken) => () =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureParentSession(session);
    };

    /// <summary>
    /// Confirms a preview under a freshly captured session. The ledger is given a live session
    /// check, plus a per-transaction check that requires plugin previews to still match their
    /// importer connection.
    /// </summary>
    public GaldaVio.Core.Import.ImportResult ConfirmImport(GaldaVio.Core.Import.ImportPreview preview, DateTimeOffset localNow)
    {
        ArgumentNullException.ThrowIfNull(preview);
        if (Parent.CaptureSession() is not long token) throw new UnauthorizedAccessException("Parent mode is locked.");
        // The null-forgiving operator passes on whatever the ledger returns, which may be null.
        return ledger.TryConfirmImport(preview, localNow, token, () => Parent.IsSessionActive(token), tx => CanConfirmPluginImport(preview, tx))!;
    }
    /// <summary>Presentation preferences: the language is carried, never interpreted.</summary>
    public AppearanceSettings GetAppearance()
    {
        // The settings table is read as a single row with id 1; a missing row throws
        // InvalidDataException. A null date_format is returned as null.
        using var command = SqliteDatabase.Command(connection, "SELECT theme, accent, language, date_format FROM settings WHERE id = 1;");
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidDataException("The settings row is missing.");
        return new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3));
    }
    /// <exception cref="ArgumentException">The theme, accent, language or date format is unsupported.</exception>
    public void SetAppearance(AppearanceSettings appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        // Only these values are accepted. A null date format is allowed and is stored as SQL NULL.
        // The language is checked with AppearanceSettings.IsLanguageId and otherwise kept exactly
        // as given.
        if (appearance.Theme is not ("system" or "light" or "dark")
            || appearance.Accent is not ("green" or "blue" or "purple" or "orange")
            || !AppearanceSettings.IsLanguageId(appearance.Language)
            || appearance.DateFormat is not (null or "dmy" or "iso" or "mdy"))
        {
            throw new ArgumentException("Unsupported appearance setting.", nameof(appearance));
        }
        // Unlike the other setters, this one does not require parent mode. deferred: false begins
        // an immediate transaction, which takes SQLite's write lock before the update runs.
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = SqliteDatabase.Command(
            connection,
            """
UPDATE settings SET theme = $theme, accent = $accent, language = $language, date_format = $format WHERE id = 1;
""",
            transaction,
            ("$theme", appearance.Theme),
            ("$accent", appearance.Accent),
            ("$language", appearance.Language),
            ("$format", appearance.DateFormat));
        command.ExecuteNonQuery();
        transaction.Commit();
    }
    public int GetDelayDays()
    {
        using var command = SqliteDatabase.Command(connection, "SELECT delay_days FROM settings WHERE id = 1;");
        // delay_days comes back as a 64-bit integer. The checked cast throws OverflowException
        // instead of wrapping if the stored value does not fit in an int.
        return checked((int)(long)command.ExecuteScalar()!);
    }

    public string? GetChildName()
    {
        using var command = SqliteDatabase.Command(connection, "SELECT child_name FROM settings WHERE id = 1;");
        var value = command.ExecuteScalar();
        // An SQL NULL comes back as DBNull and is mapped to null; any other value is cast straight
        // to string.
        return value is DBNull ? null : (string)value!;
    }
    public void SetChildName(string? name)
    {
        EnsureUnlocked();
        // Blank or whitespace-only input clears the name (stores NULL); anything else is trimmed,
        // so "  x  " is stored as "x".
        var value = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = SqliteDatabase.Command(
            connection, "UPDATE settings SET child_name = $name WHERE id = 1;",
            transaction, ("$name", value));
        command.ExecuteNonQuery();
        transaction.Commit();
    }
    /// <exception cref="ArgumentOutOfRangeException">The delay is outside the product range.</exception>
    public void SetDelayDays(int days)
    {
        EnsureUnlocked();
        // AccrualSchedule.IsValidDelay decides the allowed range, and the value is checked before
        // a transaction is opened.
        if (!AccrualSchedule.IsValidDelay(days)) throw new ArgumentOutOfRangeException(nameof(days));
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = SqliteDatabase.Command(
            connection, "UPDATE settings SET delay_days = $days WHERE id = 1;", transaction, ("$days", days));
        command.ExecuteNonQuery();
        transaction.Commit();
    }
    /// <summary>Accrues every due grade and then reads the overview back.</summary>
    /// <exception cref="ArgumentException">The range is inconsistent.</exception>
    /// <exception cref="SqliteException">The source of truth cannot be read or updated.</exception>
    public GaldaVioOverview Refresh(DateTimeOffset localNow, DateOnly? from = null, DateOnly? to = null)
    {
        // Validating before AccrueDue keeps a bad range from causing any write.
        ValidateRange(from, to);
        ledger.AccrueDue(localNow);
        return ReadOverview(from, to);
    }
    /// <summary>Readback without accruing.</summary>
    /// <exception cref="ArgumentException">The range is inconsistent.</exception>
    /// <exception cref="SqliteException">The source of truth cannot be read.</exception>
    public GaldaVioOverview GetOverview(DateOnly? from = null, DateOnly? to = null)
    {
        ValidateRange(from, to);
        return ReadOverview(from, to);
    }
    /// <summary>
    /// Reads totals, the pending sum and the open matches, then the grades in the range with their
    /// source kind and merge status. Balances are not filtered by date; only the grade list is.
    /// </summary>
    private GaldaVioOverview ReadOverview(DateOnly? from, DateOnly? to)
    {
        var balances = ledger.GetTotals();
        var pendingSum = ledger.GetPendingSum();
        var matches = ledger.ReadOpenMatches();
        // A grade is marked disputed only if it is the disputed side of an open match. It has an
        // open match if it appears on either side.
        var disputedIds = matches.Select(match => match.DisputedId).ToHashSet();
        var candidateIds = matches.Select(match => match.CandidateId).ToHashSet();
        var grades = new List<GradeSummary>();
        const string gradeSql = """
SELECT r.mark_id, o.grade_date, p.name, o.grade, r.state, o.comment, src.kind,
       EXISTS (SELECT 1 FROM mark_merges e WHERE e.kept_mark_id = r.mark_id)
FROM current_marks r
JOIN observations o ON o.id = r.main_observation_id
JOIN subject_aliases a ON a.id = o.alias_id
JOIN subjects p ON p.id = a.subject_id
JOIN source_records s ON s.id = o.record_id
JOIN sources src ON src.id = s.source_id
WHERE ($from IS NULL OR o.grade_date >= $from)
  AND ($to IS NULL OR o.grade_date <= $to)
ORDER BY o.grade_date DESC, r.mark_id DESC;
""";
        using (var command = SqliteDatabase.Command(
                   connection, gradeSql,
                   null, ("$from", from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                   ("$to", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var markId = reader.GetInt64(0);
                grades.Add(new(markId, DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    reader.GetString(2), reader.GetInt32(3), ReadGradeState(reader.GetString(4)),
                    reader.IsDBNull(5) ? null : reader.GetString(5), reader.GetString(6) == "manual",
                    disputedIds.Contains(markId), reader.GetBoolean(7)) { HasOpenMatch = disputedIds.Contains(markId) || candidateIds.Contains(markId) });
            }
        // The last argument is the number of open matches, not the number of grades in the range.
        return new(balances.Balance, balances.Accrued, balances.Spent, pendingSum, grades, matches.Length);
    }
    /// <summary>
    /// Maps the stored state text. Any value other than pending, accrued or deleted throws
    /// InvalidDataException instead of picking a default.
    /// </summary>
    internal static GradeState ReadGradeState(string state) => state switch
    {
        "pending" => GradeState.Pending,
        "accrued" => GradeState.Accrued,
        "deleted" => GradeState.Deleted,
        _ => throw new InvalidDataException("Unknown grade state.")
    };
    /// <exception cref="ArgumentException">The filter range is inconsistent.</exception>
    private static void ValidateRange(DateOnly? from, DateOnly? to)
    {
        // Only a range with both bounds can be inconsistent; equal bounds select a single day.
        if (from is { } start && to is { } end && start > end)
            throw new ArgumentException("The filter start date must not be after the end date.");
    }
    private void EnsureUnlocked()
    {
        // IsUnlocked is checked at the call only, so operations that run for some time re-check
        // through EnsureParentSession as well.
        if (!Parent.IsUnlocked)
            throw new UnauthorizedAccessException("Parent mode is locked.");
    }

    private void EnsureParentSession(long session)
    {
        // Compares against a token captured earlier. Locking, or unlocking again into a new
        // session, makes this throw, so a result built under an old session is discarded.
        if (!Parent.IsSessionActive(session)) throw new UnauthorizedAccessException("The parent session changed.");
    }
    /// <summary>
    /// Parent is locked before the connection is disposed.
    /// </summary>
    public void Dispose() { Parent.Lock(); connection.Dispose(); }

    /// <summary>
    /// Removes duplicate ids and reads the accrual candidates for them. The session is checked
    /// after the read, so a lock during the read throws instead of returning a preview.
    /// </summary>
    public EarlyAccrualPreview PreviewEarlyAccrual(IEnumerable<long> selected)
    {
        if (Parent.CaptureSession() is not long token)
            throw new UnauthorizedAccessException("Parent mode is locked.");
        var checkedIds = selected.Distinct().ToImmutableArray();
        var candidates = ledger.ReadAccrualCandidates(selectedIds: checkedIds).ToImmutableArray();
        EnsureParentSession(token);
        return new(this, token, checkedIds, candidates);
    }

    public bool TryConfirmEarlyAccrual(EarlyAccrualPreview preview, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(preview);
        EnsureUnlocked();
        // The preview must come from this store and its session must still be active. A preview
        // with nothing eligible returns false before any transaction starts.
        if (!ReferenceEquals(preview.Owner, this) || !Parent.IsSessionActive(preview.Session) || preview.EligibleCount == 0) return false;
        using var transaction = connection.BeginTransaction(deferred: false);
        // The candidates are re-read inside the immediate transaction and compared item by item
        // with the preview. Any change returns false, and disposing the transaction uncommitted
        // rolls it back, so nothing is written.
        var current = ledger.ReadAccrualCandidates(transaction, selectedIds: preview.Selected);
        if (!current.SequenceEqual(preview.Candidates)) return false;
        ledger.WriteAccruals(transaction, current, now.ToUnixTimeMilliseconds());
        // The session is checked again after the writes and before commit, so a lock in between
        // makes the transaction roll back on dispose.
        EnsureParentSession(preview.Session);
        transaction.Commit(); return true;
    }

    /// <summary>
    /// Combines the flags of the reports already present. For example, if only marks.csv exists the
    /// result is Marks, which ExportCsv refuses unless Marks is set in overwrite.
    /// </summary>
    public static CsvExportFiles ExistingCsvReports(string directory) =>
        ExistingReport(directory, MarksFile, CsvExportFiles.Marks) | ExistingReport(directory, OperationsFile, CsvExportFiles.Operations);
    private static CsvExportFiles ExistingReport(string directory, string name, CsvExportFiles file)
    {
        var path = Path.Combine(directory, name);
        // A directory with the report's name counts as present too, so the move into that name is
        // refused unless overwriting is approved.
        return File.Exists(path) || Directory.Exists(path) ? file : CsvExportFiles.None;
    }

    /// <summary>
    /// Writes both reports from one read transaction, so marks and operations come from the same
    /// snapshot. Each is first staged in a temporary file next to its destination and then moved
    /// into place.
    /// </summary>
    public CsvExportResult ExportCsv(string directory, DateOnly? from = null, DateOnly? to = null, CsvExportFiles overwrite = CsvExportFiles.None, TimeZoneInfo? timeZone = null)
    {
        ValidateRange(from, to);
        // Clears the approved flags from the existing ones. Any flag left over, such as Operations
        // existing with only Marks approved, throws before any file is written.
        if ((ExistingCsvReports(directory) & ~overwrite) != 0) throw new IOException("Overwriting an existing CSV report was not approved.");
        var marks = Path.Combine(directory, MarksFile);
        var operations = Path.Combine(directory, OperationsFile);
        // Hold the staged paths. Each is set to null once its file has been moved, so the finally
        // block deletes only stage files that were not published.
        string? marksTemporary = null, operationsTemporary = null;
        try
        {
            CsvExportResult result;
            // A deferred transaction takes no write lock; both SELECTs read within it.
            using (var transaction = connection.BeginTransaction(deferred: true))
            {
                var markRows = Stage(marks, ref marksTemporary, csv => WriteMarks(csv, transaction, from, to));
                var operationRows = Stage(operations, ref operationsTemporary, csv => WriteOperations(csv, transaction, from, to, timeZone ?? TimeZoneInfo.Local));
                transaction.Commit();
                result = new(markRows, operationRows);
            }
            // Each report is published by a move, so neither destination ever holds a partially written file.
            try
            {
                // Marks is moved before operations. If the second move fails, marks.csv is already
                // in place; the failure is wrapped in CsvExportPublishException.
                File.Move(marksTemporary!, marks, overwrite.HasFlag(CsvExportFiles.Marks));
                marksTemporary = null;
                File.Move(operationsTemporary!, operations, overwrite.HasFlag(CsvExportFiles.Operations));
                operationsTemporary = null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new CsvExportPublishException(error);
            }
            return result;
        }
        finally { DeleteStaged(marksTemporary); DeleteStaged(operationsTemporary); }
    }
    /// <summary>
    /// Creates a uniquely named temporary file in the destination's own directory, writes the
    /// report through the callback and returns the row count. Because both paths are in one
    /// directory, the later File.Move is a rename there.
    /// </summary>
    private static int Stage(string destination, ref string? stagedPath, Func<CsvWriter, int> write)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".galdavio-{Guid.NewGuid():N}.tmp");
        // CreateNew throws if the name is taken instead of overwriting, and FileShare.None keeps
        // other readers out while the file is being written.
        using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The path is recorded only after the file exists, so the caller's cleanup deletes exactly
        // the file that was created, even if writing throws later.
        stagedPath = temporary;
        // The encoder writes a UTF-8 byte order mark and throws on invalid UTF-16 instead of
        // replacing bad characters.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true));
        // The delimiter is a semicolon, and formatting uses the invariant culture. WriteColumns
        // escapes text that a spreadsheet would take for a formula.
        using var csv = new CsvWriter(writer, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = ";", InjectionOptions = InjectionOptions.None });
        return write(csv);
    }
    private static void DeleteStaged(string? path)
    {
        // A null path means nothing was staged or the file was already moved.
        if (path is null) return;
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A leftover stage file is harmless and must not mask the original error.
        }
    }
    /// <summary>
    /// Writes a header and one row per current mark in the grade-date range, ordered oldest first.
    /// The status and disputed columns are text, and pending_amount is derived in SQL.
    /// </summary>
    private int WriteMarks(CsvWriter csv, SqliteTransaction tx, DateOnly? from, DateOnly? to)
    {
        WriteHeader(csv, "mark_id", "date", "subject", "original_subject", "grade", "source", "source_id", "external_id", "status", "disputed", "eligible_date", "accrued_amount", "pending_amount", "comment");
        using var command = SqliteDatabase.Command(connection, """
WITH disputed AS (SELECT DISTINCT mark_root FROM match_groups WHERE outcome IS NULL)
SELECT r.mark_id, o.grade_date, p.name, o.original_subject, o.grade, src.name, src.id,
       s.external_id, r.state, CASE WHEN d.mark_root IS NULL THEN 'false' ELSE 'true' END,
       r.eligible_date, f.actual, CASE WHEN f.accrual_count > 0 THEN f.target - f.actual
     WHEN f.state = 'pending' AND d.mark_root IS NULL THEN f.target
     ELSE 0 END, o.comment
FROM current_mark_finances f
JOIN mark_revisions r ON r.id = f.revision_id
JOIN observations o ON o.id = r.main_observation_id
JOIN subject_aliases a ON a.id = o.alias_id
JOIN subjects p ON p.id = a.subject_id
JOIN source_records s ON s.id = o.record_id
JOIN sources src ON src.id = s.source_id
LEFT JOIN disputed d ON d.mark_root = r.mark_id
WHERE ($from IS NULL OR o.grade_date >= $from) AND ($to IS NULL OR o.grade_date <= $to)
ORDER BY o.grade_date, r.mark_id;
""", tx, ("$from", from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("$to", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        using var reader = command.ExecuteReader(); var rows = 0;
        // Every selected column goes through WriteColumns, so the row has as many fields as the
        // header.
        while (reader.Read()) { WriteColumns(csv, reader, 0, reader.FieldCount); csv.NextRecord(); rows++; }
        return rows;
    }
    /// <summary>
    /// Writes every operation in id order with a running balance_after. The local-date filter only
    /// decides which rows are written, so the balance still includes operations outside the range.
    /// </summary>
    private int WriteOperations(CsvWriter csv, SqliteTransaction tx, DateOnly? from, DateOnly? to, TimeZoneInfo zone)
    {
        WriteHeader(csv, "operation_id", "posted_utc", "kind", "amount", "balance_after", "mark_id", "root_mark_id", "mark_revision_id", "reverses_id", "reason", "comment");
        using var command = SqliteDatabase.Command(connection, """
SELECT o.id, o.posted_utc, o.kind, o.amount, o.mark_id, f.root_id, o.mark_revision_id,
       o.reverses_id, o.reason, o.comment
FROM operations o LEFT JOIN mark_family f ON f.member_id = o.mark_id
ORDER BY o.id;
""", tx);
        using var reader = command.ExecuteReader(); long balance = 0; var rows = 0;
        while (reader.Read())
        {
            // The sum includes filtered-out rows. For amounts +10, -3 and +5 where only the third
            // is in range, that row shows balance_after 12. checked throws OverflowException
            // rather than wrapping.
            balance = checked(balance + reader.GetInt64(3));
            var posted = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1));
            if (!InLocalDateRange(posted, from, to, zone)) continue;
            csv.WriteField(reader.GetInt64(0));
            // posted_utc is written as ISO-8601 UTC with milliseconds and a Z suffix, not as the
            // stored Unix milliseconds.
            csv.WriteField(posted.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            // Columns 2 and 3 (kind and amount) come first, then the computed balance, then
            // columns 4 onward. This matches the header order.
            WriteColumns(csv, reader, 2, 4);
            csv.WriteField(balance);
            WriteColumns(csv, reader, 4, reader.FieldCount);
            csv.NextRecord();
            rows++;
        }
        return rows;
    }
    private static void WriteHeader(CsvWriter csv, params string[] fields)
    {
        foreach (var field in fields) csv.WriteField(field);
        csv.NextRecord();
    }
    /// <summary>Writes columns whole; CsvHelper derives the quoting from the content it receives.</summary>
    private static void WriteColumns(CsvWriter csv, SqliteDataReader row, int start, int end)
    {
        // end is exclusive. NULL becomes an empty field, and the invariant culture keeps numbers
        // free of group separators and decimal commas. Text starting with a formula character gets
        // a leading apostrophe, which CsvGradeReader drops; numbers keep their sign.
        for (var i = start; i < end; i++)
            csv.WriteField(row.IsDBNull(i) ? null : row.GetValue(i) is string text && text.Length > 0 && GaldaVio.Core.Import.CsvGradeReader.FormulaStart.Contains(text[0])
                ? "'" + text : Convert.ToString(row.GetValue(i), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The school year runs from September 1 to August 31. 2024-03-15 has month 3, so the year is
    /// 2023 and the range is 2023-09-01 to 2024-08-31.
    /// </summary>
    public IReadOnlyList<string> GetSubjectsForSchoolYear(DateOnly date)
    {
        var year = date.Month >= 9 ? date.Year : date.Year - 1;
        // For January to August of year 1 the computed year is 0, which DateOnly cannot represent,
        // so the range starts at DateOnly.MinValue.
        var start = year == 0 ? DateOnly.MinValue : new DateOnly(year, 9, 1);
        // In year 9999 the year after is out of range, so the end is DateOnly.MaxValue instead.
        var end = year == 9999 ? DateOnly.MaxValue : new DateOnly(year + 1, 8, 31);
        // Deleted marks are excluded, so a subject appears only if a live grade in that year uses
        // it.
        using var command = SqliteDatabase.Command(connection, """
SELECT DISTINCT p.name
FROM current_marks r
JOIN observations o ON o.id = r.main_observation_id
JOIN subject_aliases a ON a.id = o.alias_id
JOIN subjects p ON p.id = a.subject_id
WHERE r.state <> 'deleted' AND o.grade_date BETWEEN $first AND $last
ORDER BY p.name;
""", null, ("$first", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$last", end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        using var reader = command.ExecuteReader(); var result = new List<string>();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }
    /// <summary>Mark readback: the main source, every other source in the merged family,
    /// and what the grade has accrued or still misses.</summary>
    public GradeDetails? GetGradeDetails(long markId)
    {
        using var tx = connection.BeginTransaction(deferred: true);
        using var main = SqliteDatabase.Command(
            connection,
            """
SELECT s.id, s.name, s.kind, r.state, r.eligible_date, f.accrual_count, f.actual, f.target, r.id
FROM current_mark_finances f
JOIN mark_revisions r ON r.id = f.revision_id
JOIN observations o ON o.id = r.main_observation_id
JOIN source_records rs ON rs.id = o.record_id
JOIN sources s ON s.id = rs.source_id
WHERE f.mark_id = $id;
""",
            tx, ("$id", markId));
        using var reader = main.ExecuteReader();
        if (!reader.Read()) return null;
        var mainSourceId = reader.GetInt64(0);
        var mainSource = new GradeSource(reader.GetString(1), reader.GetString(2) == "manual");
        // An eligible date is reported only for pending grades; for other states it is null even
        // if one is stored.
        var eligibleDate = reader.GetString(3) == "pending" && !reader.IsDBNull(4)
            ? DateOnly.ParseExact(reader.GetString(4), "yyyy-MM-dd", CultureInfo.InvariantCulture) : (DateOnly?)null;
        // accrued is null when nothing has been accrued yet, which is different from an accrual of
        // 0.
        var accrued = reader.GetInt64(5) > 0 ? reader.GetInt64(6) : (long?)null;
        var target = reader.GetInt64(7);
        // A pending adjustment exists only after an accrual whose amount differs from the target.
        // Target 5 with 3 accrued gives amount 2 against revision id column 8, and a target below
        // the accrued amount gives a negative amount.
        var pending = accrued is { } accruedValue && accruedValue != target ? new PendingAdjustment(reader.GetInt64(8), checked(target - accruedValue)) : null;
        // The first reader is closed before the second command runs on the same connection.
        reader.Close();
        using var sources = SqliteDatabase.Command(
            connection,
            """
WITH RECURSIVE family(id) AS (
    VALUES ($id)
    UNION ALL
    SELECT m.absorbed_mark_id FROM family f
    JOIN mark_merges e ON e.kept_mark_id = f.id
    JOIN mark_merge_members m ON m.merge_id = e.id
)
SELECT DISTINCT s.id, s.name, s.kind
FROM family f JOIN source_records rs ON rs.mark_id = f.id
JOIN sources s ON s.id = rs.source_id
WHERE s.id <> $main ORDER BY s.name, s.id;
""",
            tx, ("$id", markId), ("$main", mainSourceId));
        var corroboration = new List<GradeSource>();
        using (var supporting = sources.ExecuteReader())
            while (supporting.Read())
                corroboration.Add(new(supporting.GetString(1), supporting.GetString(2) == "manual"));
        tx.Commit();
        return new(mainSource, corroboration.AsReadOnly(), eligibleDate, accrued, pending);
    }

    /// <summary>Which observations across the grade's family can carry the main plane.</summary>
    public MatchGrade? GetMainRecordChoices(long markId)
    {
        // The session token is captured after the unlock check, and the read is discarded by an
        // exception if the session changed while it ran.
        EnsureUnlocked();
        var session = Parent.SessionToken;
        var result = ledger.ReadMainRecordChoices(markId);
        EnsureParentSession(session);
        return result;
    }

    /// <summary>Captures one preview tied to the current store and parent session. Null when applying this choice to this grade is not possible.</summary>
    public MainRecordPreview? PreviewMainRecordChange(long markId, long observationId, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        var session = Parent.SessionToken;
        // The ledger returns null when the change cannot be applied. Otherwise the snapshot is
        // wrapped together with this store and the session, so confirmation can check both.
        var snapshot = ledger.PreviewMainRecordChange(markId, observationId, localNow);
        EnsureParentSession(session);
        return snapshot is null ? null : new(this, session, snapshot);
    }

    /// <summary>
    /// Applies a preview: revalidates store and session, and re-asserts the parent
    /// session inside the transaction before commit.
    /// </summary>
    public bool TryConfirmMainRecordChange(MainRecordPreview preview, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        // Short-circuit order: owner, then session, then the ledger. The ledger is also given the
        // session check to re-assert inside its transaction before commit.
        return ReferenceEquals(preview.Owner, this) && preview.Session == Parent.SessionToken &&
               ledger.TryConfirmMainRecordChange(preview.Snapshot, localNow, () => EnsureParentSession(preview.Session));
    }

    /// <inheritdoc cref="GradeLedger.ReadMatchReview"/>
    public MatchReview GetMatchReview()
    {
        EnsureUnlocked();
        return ledger.ReadMatchReview();
    }

    /// <inheritdoc cref="GradeLedger.TryResolveMatchAsDistinct"/>
    public bool TryResolveMatchAsDistinct(long matchId, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        var session = Parent.SessionToken;
        // The session is captured here and checked again inside the ledger's write through the
        // callback.
        return ledger.TryResolveMatchAsDistinct(matchId, localNow, () => EnsureParentSession(session));
    }

    /// <inheritdoc cref="GradeLedger.PreviewMerge"/>
    /// <returns>A token for confirmation, or null if the merged result would not be well defined.</returns>
    public GradeMergePreview? PreviewMatchMerge(long matchId, long mainRootId, IEnumerable<long> absorbedIds, long mainObservationId, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        var session = Parent.SessionToken;
        // The ledger is asked to plan first. The plan is accepted only if it contains the chosen
        // main observation under the chosen main root, otherwise null is returned.
        var plan = ledger.PreviewMerge(mainRootId, absorbedIds, mainObservationId, localNow, matchId);
        EnsureParentSession(session);
        return plan is not null && plan.Observations.Any(o => o.Id == mainObservationId && o.RootId == mainRootId)
            ? new(this, session, plan) : null;
    }

    /// <summary>Commits the previewed merge, or returns false without writing so nothing changed.</summary>
    public bool TryConfirmMatchMerge(GradeMergePreview preview, DateTimeOffset localNow)
    {
        EnsureUnlocked();
        return ReferenceEquals(preview.Owner, this) && preview.Session == Parent.SessionToken &&
               ledger.TryConfirmMerge(preview.Snapshot, localNow, null, () => EnsureParentSession(preview.Session)) is not null;
    }

    /// <summary>Archives an authorized source and removes its managed sign-in pair. Historical marks remain.</summary>
    public bool TryRemovePluginAuthorization(long sourceId, DateTimeOffset now)
    {
        // Throws while locked; the busy flag then makes a concurrent plugin action return false
        // instead of waiting.
        var session = RequirePluginSession();
        if (Interlocked.CompareExchange(ref pluginActionRunning, 1, 0) != 0) return false;
        try
        {
            using var tx = connection.BeginTransaction(deferred: false);
            // coalesce keeps an earlier archive time. The row matches only sources that require
            // authorization, and RETURNING importer_key yields null when importer_key is null or
            // no row matched, so both refuse.
            using var command = SqliteDatabase.Command(connection, """
UPDATE sources SET archived_utc = coalesce(archived_utc, $now)
WHERE id = $id AND importer_requires_authorization = 1 RETURNING importer_key;
""", tx, ("$id", sourceId), ("$now", now.ToUnixTimeMilliseconds()));
            // Returning here without commit rolls the transaction back on dispose.
            if (command.ExecuteScalar() is not string) return false;
            DeleteManagedPair(tx, sourceId);
            EnsureParentSession(session);
            tx.Commit();
            // The in-memory changes happen after commit only, so a rolled-back removal leaves the
            // cached pair and generation untouched.
            Parent.SetSessionPair(session, sourceId, null, null);
            authorizationRequired.Remove(sourceId);
            InvalidatePluginResults(sourceId);
            return true;
        }
        finally { Interlocked.Exchange(ref pluginActionRunning, 0); }
    }

    /// <summary>
    /// Reports whether a usable sign-in pair exists. It is looked up first in the session cache
    /// under the full pair key, then in managed storage. Any mismatch in importer, identity or
    /// bound child, or a source awaiting reauthorization, returns false.
    /// </summary>
    public bool HasPluginAccessPair(GaldaVio.Core.Import.ImportPlugin plugin, long sourceId)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        var session = RequirePluginSession();
        var state = ReadPluginSource(sourceId);
        if (state is null || !state.RequiresAuthorization || state.Identity is not { } identity ||
            state.ImporterId != plugin.Id || BoundChild(plugin, identity) is null || authorizationRequired.Contains(sourceId)) return false;
        try
        {
            // The pair is only checked for existence and then disposed by using.
            using var pair = Parent.CopySessionPair(session, sourceId, PairKey(plugin, identity))
                ?? ReadManagedPair(session, sourceId, plugin);
            return pair is not null && Parent.IsSessionActive(session);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Authorizes a source and binds it to one child. Cancellation is checked before
    /// the binding is committed.</summary>
    public Task<GaldaVio.Core.Import.PluginAuthorizationResult> AuthorizePluginAsync(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, bool saveSecrets,
        Action<GaldaVio.Core.Import.PluginAuthorizationUpdate>? update = null,
        Func<ImmutableArray<GaldaVio.Core.Import.PluginChildChoice>, CancellationToken, Task<string?>>? chooseChild = null,
        CancellationToken cancellationToken = default) =>
        AuthorizePluginAsync(plugin, sourceId, saveSecrets, update, chooseChild, GaldaVio.Core.Import.PluginProcess.AuthorizationTimeout, TechnicalLog.Current, cancellationToken);

    /// <summary>
    /// Runs the importer's authorize command and binds the source to one child. Expected failures
    /// become error results: cancellation or a lock during the run, secret failures and SQLite
    /// errors. The action flag is released and the outcome logged whatever happens.
    /// </summary>
    internal async Task<GaldaVio.Core.Import.PluginAuthorizationResult> AuthorizePluginAsync(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, bool saveSecrets,
        Action<GaldaVio.Core.Import.PluginAuthorizationUpdate>? update,
        Func<ImmutableArray<GaldaVio.Core.Import.PluginChildChoice>, CancellationToken, Task<string?>>? chooseChild,
        TimeSpan timeout, TechnicalLog? log, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        // The session is captured before the busy flag is taken, so a locked store or a cancelled
        // token returns without ever holding the flag.
        if (Parent.CaptureSession() is not long token) return new(GaldaVio.Core.Import.PluginImportError.ParentSessionEnded);
        if (cancellationToken.IsCancellationRequested) return new(GaldaVio.Core.Import.PluginImportError.Cancelled);
        if (Interlocked.CompareExchange(ref pluginActionRunning, 1, 0) != 0) return new(GaldaVio.Core.Import.PluginImportError.Busy);
        log?.Info("IMPORTER_AUTH_START", null);
        var timer = Stopwatch.StartNew();
        GaldaVio.Core.Import.PluginAuthorizationResult outcome;
        try
        {
            outcome = await AuthorizeAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!Parent.IsSessionActive(token) || cancellationToken.IsCancellationRequested)
        {
            outcome = new(Parent.IsSessionActive(token) ? GaldaVio.Core.Import.PluginImportError.Cancelled : GaldaVio.Core.Import.PluginImportError.ParentSessionEnded);
        }
        catch (UnauthorizedAccessException) when (!Parent.IsSessionActive(token))
        {
            outcome = new(GaldaVio.Core.Import.PluginImportError.ParentSessionEnded);
        }
        catch (CryptographicException) { outcome = new(GaldaVio.Core.Import.PluginImportError.SecretUnavailable); }
        catch (SqliteException) { outcome = new(GaldaVio.Core.Import.PluginImportError.InternalError); }
        finally { Interlocked.Exchange(ref pluginActionRunning, 0); }
        LogAuthorizationOutcome(log, "AUTH", timer, outcome.Error);
        return outcome;

        // The steps: check the source, run the authorize process with no stored secrets, choose a
        // child, then write the identity and the optional managed pair in one immediate
        // transaction, and finally update the in-memory session state.
        async Task<GaldaVio.Core.Import.PluginAuthorizationResult> AuthorizeAsync()
        {
            // Captured once, so the identity namespace used to build the new identity is the one
            // that was checked.
            var authSnapshot = plugin.Authorization;
            if (authSnapshot is null) return new(GaldaVio.Core.Import.PluginImportError.IncompatibleProtocol);
            var state = ReadPluginSource(sourceId);
            if (state is null || !state.RequiresAuthorization || state.ImporterId != plugin.Id)
                return new(GaldaVio.Core.Import.PluginImportError.SourceUnavailable);
            // The child already bound through the stored identity. A source that has imported
            // records may only be reauthorized for that same child.
            string? authoritativeChild = BoundChild(plugin, state.Identity);
            if (state.HasHistory && authoritativeChild is null)
                return new(GaldaVio.Core.Import.PluginImportError.Authorization, "child_unavailable");
            // The generation is captured before the process runs, so any source change made in
            // between fails the check that follows.
            var stamp = SourceStamp(sourceId, plugin.Id, state.Identity);
            var empty = ImmutableDictionary<string, object>.Empty;
            var settings = EffectiveSettings(plugin, sourceId, empty);
            if (settings is null) return new(GaldaVio.Core.Import.PluginImportError.InvalidSettings);
            // The secret callback always returns null, so the authorize command gets no stored
            // secrets. The session check lets the process runner watch for the parent session
            // ending.
            var result = await GaldaVio.Core.Import.PluginProcess.Shared.RunAsync(
                plugin, sourceId, settings, () => Parent.IsSessionActive(token),
                static _ => null, timeout, log!, cancellationToken, "authorize", null, update).ConfigureAwait(false);
            // The pair the process returned is disposed when this method ends, on every path.
            using var pair = result.Pair;
            if (result.Error is { } error) return new(error, result.ErrorDetail);
            EnsureParentSession(token);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrentConnection(sourceId, stamp, requireEnabled: false))
                return new(GaldaVio.Core.Import.PluginImportError.SourceUnavailable);
            string? child = authoritativeChild;
            // The bound child is kept when the importer still offers it. Otherwise a source with
            // history fails, a new source with exactly one offered child takes it without asking,
            // and any other case asks the caller to choose.
            if (child is null || result.Choices.All(choice => choice.Id != child))
            {
                if (state.HasHistory) return new(GaldaVio.Core.Import.PluginImportError.Authorization, "child_unavailable");
                if (state.Identity is null && result.Choices.Length == 1) child = result.Choices[0].Id;
                else
                {
                    if (chooseChild is null) return new(GaldaVio.Core.Import.PluginImportError.Cancelled);
                    // The linked source is cancelled either by the caller's token or by the
                    // session watcher when the parent session ends. This cuts the wait on
                    // chooseChild short.
                    using var setupCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var setupWatcher = GaldaVio.Core.Import.PluginProcess.WatchSessionAsync(() => Parent.IsSessionActive(token), setupCancellation);
                    Exception? setupError = null;
                    try { child = await chooseChild(result.Choices, setupCancellation.Token).WaitAsync(setupCancellation.Token).ConfigureAwait(false); }
                    catch (Exception exception) { setupError = exception; }
                    // The watcher is cancelled and awaited before any error is rethrown, so it
                    // does not outlive this call. ExceptionDispatchInfo rethrows with the original
                    // stack trace.
                    await setupCancellation.CancelAsync().ConfigureAwait(false);
                    await setupWatcher.ConfigureAwait(false);
                    if (setupError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(setupError).Throw();
                    if (child is null) return new(GaldaVio.Core.Import.PluginImportError.Cancelled);
                    // A choice not among the offered children is refused.
                    if (result.Choices.All(choice => choice.Id != child)) return new(GaldaVio.Core.Import.PluginImportError.Authorization, "child_unavailable");
                }
            }
            // Builds the form that BoundChild parses: namespace, a slash, then the child id.
            var identity = $"{authSnapshot.IdentityNamespace}/{child}";
            using (var write = connection.BeginTransaction(deferred: false))
            {
                // Checked again under the write lock: the connection must still match the stamp,
                // and records that arrived since the first read must not be tied to a different
                // identity.
                if (!IsCurrentConnection(sourceId, stamp, requireEnabled: false, write) ||
                    ReadPluginSource(sourceId, write)!.HasHistory && identity != state.Identity)
                    return new(GaldaVio.Core.Import.PluginImportError.Authorization, "child_unavailable");
                using var command = SqliteDatabase.Command(connection, """
UPDATE sources SET importer_identity = $identity WHERE id = $id;
""", write, ("$identity", identity), ("$id", sourceId));
                command.ExecuteNonQuery();
                // With saveSecrets the pair is encrypted into managed storage; without it any
                // managed pair is deleted, so the pair then only lives in the session cache.
                if (saveSecrets) WriteManagedPair(write, token, sourceId, plugin, pair!); else DeleteManagedPair(write, sourceId);
                // Cancellation and the session are checked right before commit. Either failure
                // throws, and the uncommitted transaction rolls back on dispose.
                cancellationToken.ThrowIfCancellationRequested(); EnsureParentSession(token); write.Commit();
            }
            // Caches the pair for this session under the new pair key only when it was not saved;
            // a saved pair is left out of the cache.
            Parent.SetSessionPair(token, sourceId, PairKey(plugin, identity), saveSecrets ? null : pair!);
            authorizationRequired.Remove(sourceId);
            // Bumping the generation makes results fetched under the previous binding stale.
            InvalidatePluginResults(sourceId);
            return new(null, null);
        }
    }

    /// <summary>Runs the importer's refresh and keeps the renewed pair for the current parent session,
    /// or in managed storage when the expired pair came from there. The caller holds the plugin action.</summary>
    private async Task<GaldaVio.Core.Import.PluginImportResult> RefreshPluginAsync(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, GaldaVio.Core.Import.PluginSourceStamp stamp, bool saveSecrets, long token,
        Func<Task<GaldaVio.Core.Import.PluginImportResult>> refresh, TechnicalLog? log, CancellationToken cancellationToken)
    {
        log?.Info("IMPORTER_REFRESH_START", null);
        var timer = Stopwatch.StartNew();
        var result = await refresh().ConfigureAwait(false);
        var pair = result.Pair;
        var kept = false;
        try
        {
            // A missing pair without an error is treated like an authorization rejection.
            if (result.Error is not null || pair is null)
            {
                if (result.Error is null or GaldaVio.Core.Import.PluginImportError.Authorization)
                {
                    // Reauthorization is flagged only while the session is active and the
                    // connection still matches the stamp, so a source that was changed meanwhile
                    // is not flagged.
                    if (Parent.IsSessionActive(token) && IsCurrentConnection(sourceId, stamp, requireEnabled: true))
                        RequireReauthorization(token, sourceId);
                    result = Rejected();
                }
                else result = new(null, null, result.Error, default, false);
            }
            else if (!Parent.IsSessionActive(token)) result = new(null, null, GaldaVio.Core.Import.PluginImportError.ParentSessionEnded, default, false);
            else if (cancellationToken.IsCancellationRequested) result = new(null, null, GaldaVio.Core.Import.PluginImportError.Cancelled, default, false);
            else if (!IsCurrentConnection(sourceId, stamp, requireEnabled: true)) result = new(null, null, GaldaVio.Core.Import.PluginImportError.SourceUnavailable, default, false);
            else
            {
                // The renewed pair is stored where the expired one came from: encrypted in managed
                // storage, or in the session cache.
                if (saveSecrets)
                {
                    using var tx = connection.BeginTransaction(deferred: false);
                    WriteManagedPair(tx, token, sourceId, plugin, pair);
                    EnsureParentSession(token);
                    tx.Commit();
                }
                else Parent.SetSessionPair(token, sourceId, PairKey(plugin, stamp.Identity!), pair);
                // Marks the pair as handed over, so the finally block does not dispose it; the
                // caller receives it in the result.
                kept = true;
            }
        }
        finally { if (!kept) pair?.Dispose(); }
        LogAuthorizationOutcome(log, "REFRESH", timer, result.Error);
        return result;

        static GaldaVio.Core.Import.PluginImportResult Rejected() =>
            new(null, null, GaldaVio.Core.Import.PluginImportError.Authorization, default, false) { ErrorDetail = "refresh_rejected" };
    }
    /// <summary>
    /// Logs the duration in milliseconds and, on failure, the error category; no secret or detail
    /// text is written.
    /// </summary>
    private static void LogAuthorizationOutcome(TechnicalLog? log, string action, Stopwatch timer, GaldaVio.Core.Import.PluginImportError? error)
    {
        var elapsed = timer.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);
        if (error is { } concrete) log?.Warn($"IMPORTER_{action}_REJECTED", $"duration_ms={elapsed} category={concrete}");
        else log?.Info($"IMPORTER_{action}_OK", $"duration_ms={elapsed}");
    }
    /// <summary>
    /// Returns null for a missing id or a source that is not external. The optional transaction
    /// lets callers re-read under their own write lock.
    /// </summary>
    private PluginSourceState? ReadPluginSource(long sourceId, SqliteTransaction? tx = null)
    {
        using var command = SqliteDatabase.Command(connection, """
SELECT s.importer_key, s.importer_identity, s.archived_utc IS NULL,
    EXISTS (SELECT 1 FROM source_records WHERE source_id = s.id), s.importer_requires_authorization
FROM sources s WHERE s.id = $id AND s.kind = 'external';
""", tx, ("$id", sourceId));
        using var reader = command.ExecuteReader();
        return reader.Read() ? new(reader.IsDBNull(0) ? null : reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetBoolean(2), reader.GetBoolean(3), reader.GetBoolean(4)) : null;
    }
    /// <summary>
    /// Extracts the child from an identity in the plugin's namespace. With namespace "ns", "ns/abc"
    /// gives "abc" if PluginJson.IsChildId accepts it. A missing identity or authorization, or
    /// another namespace, gives null.
    /// </summary>
    private static string? BoundChild(GaldaVio.Core.Import.ImportPlugin plugin, string? identity)
    {
        var auth = plugin.Authorization;
        if (auth is null || identity is null || !identity.StartsWith(auth.IdentityNamespace + "/", StringComparison.Ordinal)) return null;
        var child = identity[(auth.IdentityNamespace.Length + 1)..];
        return GaldaVio.Core.Import.PluginJson.IsChildId(child) ? child : null;
    }
    /// <summary>
    /// The cache key joins the plugin id, identity and declared secret names with NUL characters. A
    /// cached pair is found only when all three still match, so renaming a declared secret misses
    /// it.
    /// </summary>
    private static string PairKey(GaldaVio.Core.Import.ImportPlugin plugin, string identity) =>
        plugin.Id + "\0" + identity + "\0" + string.Join('\0', plugin.Authorization!.Secrets);
    private long SourceGeneration(long sourceId) => pluginGenerations.GetValueOrDefault(sourceId);
    private void InvalidatePluginResults(long sourceId) => pluginGenerations[sourceId] = SourceGeneration(sourceId) + 1;
    private GaldaVio.Core.Import.PluginSourceStamp SourceStamp(long sourceId, string importerId, string? identity) =>
        new(importerId, identity, SourceGeneration(sourceId));
    /// <summary>
    /// Current means the in-memory generation matches the stamp, the source still exists with the
    /// same importer and identity, and, when requireEnabled is set, is not archived.
    /// </summary>
    private bool IsCurrentConnection(long sourceId, GaldaVio.Core.Import.PluginSourceStamp stamp, bool requireEnabled, SqliteTransaction? tx = null)
    {
        if (SourceGeneration(sourceId) != stamp.Generation || ReadPluginSource(sourceId, tx) is not { } state) return false;
        return (!requireEnabled || state.Enabled) && state.ImporterId == stamp.ImporterId && state.Identity == stamp.Identity;
    }
    /// <summary>
    /// Flags the source, drops its cached pair and bumps the generation, so fetches refuse it until
    /// it is authorized again.
    /// </summary>
    private void RequireReauthorization(long token, long sourceId)
    {
        authorizationRequired.Add(sourceId);
        Parent.SetSessionPair(token, sourceId, null, null);
        InvalidatePluginResults(sourceId);
    }
    /// <summary>
    /// Reads an encrypted value, ordinary or managed, and decrypts it under the session. The
    /// associated name ties the ciphertext to its importer and secret name.
    /// </summary>
    private byte[]? ReadPluginSecret(long session, long sourceId, string pluginId, string name, bool managed = false)
    {
        var encrypted = ImporterSecrets.Read(connection, null, sourceId, pluginId, name, managed);
        return encrypted is null ? null : Parent.DecryptSecret(session, sourceId, ImporterSecrets.AssociatedName(pluginId, name), encrypted);
    }
    /// <summary>
    /// Reads both managed secrets named by the plugin. If either is missing the result is null. If
    /// either fails PluginSecretPair.IsValidValue, CryptographicException is thrown. Decrypted
    /// bytes are zeroed on every path that does not hand them over.
    /// </summary>
    private GaldaVio.Core.Import.PluginSecretPair? ReadManagedPair(long session, long sourceId, GaldaVio.Core.Import.ImportPlugin plugin)
    {
        var secrets = plugin.Authorization!.Secrets;
        var first = ReadPluginSecret(session, sourceId, plugin.Id, secrets[0], true);
        byte[]? second = null;
        // Set only once the pair owns both arrays; until then the finally block wipes them.
        var success = false;
        try
        {
            second = ReadPluginSecret(session, sourceId, plugin.Id, secrets[1], true);
            if (first is null || second is null) return null;
            if (!GaldaVio.Core.Import.PluginSecretPair.IsValidValue(first) ||
                !GaldaVio.Core.Import.PluginSecretPair.IsValidValue(second)) throw new CryptographicException();
            success = true;
            return new(first, second);
        }
        finally
        {
            if (!success)
            {
                if (first is not null) CryptographicOperations.ZeroMemory(first);
                if (second is not null) CryptographicOperations.ZeroMemory(second);
            }
        }
    }
    private void WriteManagedPair(SqliteTransaction tx, long token, long sourceId, GaldaVio.Core.Import.ImportPlugin plugin, GaldaVio.Core.Import.PluginSecretPair pair)
    {
        // Leftover managed secrets of another importer or name are removed before the pair is written.
        using var delete = SqliteDatabase.Command(connection, """
DELETE FROM importer_secrets WHERE source_id = $id AND managed = 1
    AND (importer_key <> $key OR name NOT IN ($first, $second));
""", tx, ("$id", sourceId), ("$key", plugin.Id), ("$first", plugin.Authorization!.Secrets[0]), ("$second", plugin.Authorization!.Secrets[1]));
        delete.ExecuteNonQuery();
        // Exactly two values are written, by index into the declared secret names and the pair's
        // values.
        for (var index = 0; index < 2; index++)
        {
            var name = plugin.Authorization!.Secrets[index];
            var encrypted = Parent.EncryptSecret(token, sourceId, ImporterSecrets.AssociatedName(plugin.Id, name), pair.Values[index]);
            ImporterSecrets.Write(connection, tx, sourceId, plugin.Id, name, encrypted, managed: true);
        }
    }
    /// <summary>
    /// Removes every managed secret of the source, whatever importer or name it was stored under.
    /// </summary>
    private void DeleteManagedPair(SqliteTransaction tx, long sourceId)
    {
        using var delete = SqliteDatabase.Command(connection, "DELETE FROM importer_secrets WHERE source_id = $id AND managed = 1;", tx, ("$id", sourceId));
        delete.ExecuteNonQuery();
    }

    /// <summary>Runs every enabled importer source serially; each step revalidates the parent session.</summary>
    public Task<PluginCycleResult> RunPluginCycleAsync(
        GaldaVio.Core.Import.PluginCatalog catalog, Func<PluginCycleSource, Task<IReadOnlyDictionary<string, object>?>> getInputs,
        Func<GaldaVio.Core.Import.PluginImportResult, GaldaVio.Core.Import.ImportPreview, Task<GaldaVio.Core.Import.ImportPreview?>> review,
        CancellationToken cancellationToken = default, Func<DateTimeOffset>? localNow = null) =>
        RunPluginCycleAsync(catalog, getInputs, review, TechnicalLog.Current, cancellationToken, localNow);

    /// <summary>
    /// For each enabled source with an importer: load its configuration, ask for inputs, fetch,
    /// preview, let the caller review real changes, and confirm. Each source gets an entry. The
    /// loop stops when the session ends or cancellation is requested, and the whole cycle ends when
    /// a plugin stop fails.
    /// </summary>
    internal async Task<PluginCycleResult> RunPluginCycleAsync(
        GaldaVio.Core.Import.PluginCatalog catalog, Func<PluginCycleSource, Task<IReadOnlyDictionary<string, object>?>> getInputs,
        Func<GaldaVio.Core.Import.PluginImportResult, GaldaVio.Core.Import.ImportPreview, Task<GaldaVio.Core.Import.ImportPreview?>> review,
        TechnicalLog? log, CancellationToken cancellationToken = default, Func<DateTimeOffset>? localNow = null)
    {
        if (Interlocked.CompareExchange(ref pluginCycleRunning, 1, 0) != 0)
            return new([], GaldaVio.Core.Import.PluginImportError.Busy);
        try
        {
            if (Parent.CaptureSession() is not long session) return new([], GaldaVio.Core.Import.PluginImportError.ParentSessionEnded);
            var entries = ImmutableArray.CreateBuilder<PluginCycleEntry>();
            // Catalog plugins by id, compared ordinally; a source whose importer is missing fails
            // with PackageMissing instead of stopping the cycle.
            var plugins = catalog.Plugins.ToDictionary(plugin => plugin.Id, StringComparer.Ordinal);
            bool ParentActive() => Parent.IsSessionActive(session);
            // Null while the cycle may go on. Otherwise it is ParentSessionEnded when the session
            // has ended, which takes precedence, or Cancelled.
            GaldaVio.Core.Import.PluginImportError? StopError() =>
                ParentActive() ? cancellationToken.IsCancellationRequested ? GaldaVio.Core.Import.PluginImportError.Cancelled : null
                               : GaldaVio.Core.Import.PluginImportError.ParentSessionEnded;
            // Records the stop on the current source so the result shows where the cycle halted.
            bool Stopped(ExternalSource source)
            {
                if (StopError() is not { } stopError) return false;
                entries.Add(new(source, PluginCycleStatus.Stopped, stopError));
                return true;
            }
            if (StopError() is { } initialStop) return new([], initialStop);
            ImmutableArray<ExternalSource> sources;
            // Database reads run on the thread pool. GetExternalSources throws
            // UnauthorizedAccessException if the session ended, which becomes ParentSessionEnded.
            try { sources = await Task.Run(GetExternalSources); }
            catch (UnauthorizedAccessException) { return new([], GaldaVio.Core.Import.PluginImportError.ParentSessionEnded); }
            foreach (var source in sources.Where(item => item.Enabled && item.ImporterId is not null))
            {
                if (StopError() is not null) break;
                if (!plugins.TryGetValue(source.ImporterId!, out var plugin)) { entries.Add(new(source, PluginCycleStatus.Failed, GaldaVio.Core.Import.PluginImportError.SourceUnavailable) { PackageMissing = true }); continue; }
                // Set once confirmation begins; errors raised after that are not logged by this
                // method.
                var confirming = false;
                try
                {
                    var configuration = await Task.Run(() => GetPluginConfiguration(plugin, source.Id));
                    if (Stopped(source)) break;
                    var inputs = await getInputs(new(source, plugin, configuration));
                    GaldaVio.Core.Import.PluginImportResult fetched;
                    try
                    {
                        if (Stopped(source)) break;
                        if (inputs is null) { entries.Add(new(source, PluginCycleStatus.Cancelled)); continue; }
                        // Runs under the session captured at the start of the cycle, not a newly
                        // captured one.
                        fetched = await Task.Run(() => FetchPluginImportAsync(plugin, source.Id, inputs, GaldaVio.Core.Import.PluginProcess.Timeout, log, cancellationToken, session));
                    }
                    finally
                    {
                        // Character-array inputs are cleared as soon as the fetch has had them,
                        // whether it succeeded or threw.
                        if (inputs is not null)
                            foreach (var value in inputs.Values)
                                if (value is char[] chars)
                                    Array.Clear(chars);
                    }
                    // A failed plugin stop ends the whole cycle at once, with that error as the
                    // cycle result.
                    if (fetched.Error == GaldaVio.Core.Import.PluginImportError.StopFailed) { entries.Add(new(source, PluginCycleStatus.Failed, GaldaVio.Core.Import.PluginImportError.StopFailed)); return new(entries.ToImmutable(), GaldaVio.Core.Import.PluginImportError.StopFailed); }
                    if (Stopped(source)) break;
                    if (fetched.Error is { } error) { entries.Add(new(source, PluginCycleStatus.Failed, error) { Diagnostics = fetched.Diagnostics, HasAdditionalErrors = fetched.HasAdditionalErrors }); continue; }
                    // The time is read through localNow when given, so tests can fix it.
                    var initial = await Task.Run(() => PreviewPluginImport(fetched, (localNow?.Invoke()) ?? DateTimeOffset.Now, null, cancellationToken)); if (Stopped(source)) break;
                    if (!initial.CanConfirm) { entries.Add(new(source, PluginCycleStatus.Failed, GaldaVio.Core.Import.PluginImportError.InvalidResponse)); continue; }
                    // Review is asked only when the preview has changes. Otherwise the unchanged
                    // preview is confirmed directly and recorded as Pending, not Imported.
                    var accepted = initial.HasChanges ? await review(fetched, initial) : initial; if (Stopped(source)) break;
                    if (accepted is null) { entries.Add(new(source, PluginCycleStatus.Cancelled)); continue; }
                    // A preview from a different fetch would apply data the caller never reviewed
                    // for this source, so it throws and the source is recorded as failed.
                    if (!ReferenceEquals(accepted.FetchedFrom, fetched)) throw new InvalidOperationException("The preview does not belong to this fetch.");
                    confirming = true;
                    var result = (await ImportConfirmationLog.RunAsync(accepted.Mode, async () => (await Task.Run(() =>
                    {
                        try
                        {
                            // The commit-time checks throw on cancellation and report whether the
                            // session is active; CanConfirmPluginImport revalidates the importer
                            // connection in the same transaction.
                            return ledger.TryConfirmImport(accepted, localNow?.Invoke() ?? DateTimeOffset.Now, session, () =>
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                return ParentActive();
                            }, transaction => CanConfirmPluginImport(accepted, transaction));
                        }
                        catch (UnauthorizedAccessException) when (!ParentActive()) { return null; }
                    }), false), log)).Item1;
                    if (result is null && Stopped(source)) break;
                    if (result is null) { entries.Add(new(source, PluginCycleStatus.Failed, GaldaVio.Core.Import.PluginImportError.InternalError)); continue; }
                    entries.Add(new(source, accepted.HasChanges ? PluginCycleStatus.Imported : PluginCycleStatus.Pending));
                }
                catch (GaldaVio.Core.Import.ImportMatchLimitExceededException exception)
                {
                    if (!confirming) log?.Error("IMPORT_PREVIEW_FAILED", exception);
                    if (Stopped(source)) break;
                    entries.Add(new(source, PluginCycleStatus.Failed, GaldaVio.Core.Import.PluginImportError.MatchLimitExceeded));
                }
                catch (Exception exception)
                {
                    if (Stopped(source)) break;
                    if (!confirming) log?.Error("OPERATION_FAILED", exception, "operation=plugin_cycle");
                    entries.Add(new(source, PluginCycleStatus.Failed, GaldaVio.Core.Import.PluginImportError.InternalError));
                }
            }
            // The final stop state is reported as well, so a cycle that ran through all sources
            // can still return Cancelled or ParentSessionEnded.
            return new(entries.ToImmutable(), StopError());
        }
        finally { Interlocked.Exchange(ref pluginCycleRunning, 0); }
    }

    /// <summary>Performs the command in a detached process. No database transaction is held while it runs.</summary>
    public Task<GaldaVio.Core.Import.PluginImportResult> FetchPluginImportAsync(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, IReadOnlyDictionary<string, object> settings,
        CancellationToken cancellationToken = default) => FetchPluginImportAsync(plugin, sourceId, settings, GaldaVio.Core.Import.PluginProcess.Timeout, TechnicalLog.Current, cancellationToken, null);

    /// <summary>
    /// Fetches through the importer process with no transaction held. For authorized sources it
    /// uses the cached or managed pair. An expired access token is refreshed once and the fetch
    /// retried. A success is tagged with the session and connection stamp that PreviewPluginImport
    /// later requires.
    /// </summary>
    internal async Task<GaldaVio.Core.Import.PluginImportResult> FetchPluginImportAsync(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, IReadOnlyDictionary<string, object> settings,
        TimeSpan timeout, TechnicalLog? log, CancellationToken cancellationToken = default, long? expectedSession = null)
    {
        ArgumentNullException.ThrowIfNull(plugin); ArgumentNullException.ThrowIfNull(settings);
        // The cycle passes its own session. A direct call captures one, and a null or inactive
        // session returns ParentSessionEnded.
        var session = expectedSession ?? Parent.CaptureSession();
        if (session is not long token || !Parent.IsSessionActive(token)) return new(null, null, GaldaVio.Core.Import.PluginImportError.ParentSessionEnded, default, false);
        if (cancellationToken.IsCancellationRequested) return new(null, null, GaldaVio.Core.Import.PluginImportError.Cancelled, default, false);
        if (Interlocked.CompareExchange(ref pluginActionRunning, 1, 0) != 0) return new(null, null, GaldaVio.Core.Import.PluginImportError.Busy, default, false);
        try
        {
            GaldaVio.Core.Import.PluginImportError? StopError() =>
                Parent.IsSessionActive(token) ? cancellationToken.IsCancellationRequested ? GaldaVio.Core.Import.PluginImportError.Cancelled : null
                                              : GaldaVio.Core.Import.PluginImportError.ParentSessionEnded;
            var refreshSource = ReadPluginSource(sourceId);
            var refreshAuth = plugin.Authorization;
            // The source must exist, be enabled and belong to this plugin, and its
            // needs-authorization flag must agree with whether the plugin declares authorization.
            if ((refreshSource?.RequiresAuthorization ?? false) != (refreshAuth is not null) || refreshSource is null || !refreshSource.Enabled || refreshSource.ImporterId != plugin.Id)
                return new(null, null, GaldaVio.Core.Import.PluginImportError.SourceUnavailable, default, false);
            var stamp = SourceStamp(sourceId, plugin.Id, refreshSource.Identity);
            string? refreshChild = BoundChild(plugin, refreshSource.Identity);
            // A plugin without authorization needs a source with no identity. One with
            // authorization needs a bound child and a source that is not awaiting reauthorization.
            if (refreshAuth is null ? refreshSource.Identity is not null : refreshChild is null || authorizationRequired.Contains(sourceId))
                return new(null, null, GaldaVio.Core.Import.PluginImportError.Authorization, default, false);
            var effectiveSettings = EffectiveSettings(plugin, sourceId, settings);
            if (effectiveSettings is null) return new(null, null, GaldaVio.Core.Import.PluginImportError.InvalidSettings, default, false);
            // The session copy is tried first. Only when there is none is the managed pair read.
            // The use of managed storage is then passed to the refresh as seed is null.
            var seed = refreshAuth is null ? null : Parent.CopySessionPair(token, sourceId, PairKey(plugin, stamp.Identity!));
            try
            {
                using var stored = refreshAuth is null || seed is not null ? null : ReadManagedPair(token, sourceId, plugin);
                var current = seed ?? stored;
                if (refreshAuth is not null && current is null)
                    return new(null, null, GaldaVio.Core.Import.PluginImportError.Authorization, default, false);
                var result = await RunPluginFetchAsync(plugin, sourceId, effectiveSettings, token, current, "fetch", timeout, log, refreshChild, cancellationToken).ConfigureAwait(false);
                // Refreshes only on the token-expired error, and only while nothing has stopped
                // and the connection still matches.
                if (refreshAuth is not null && Expired(result) && StopError() is null && IsCurrentConnection(sourceId, stamp, requireEnabled: true))
                {
                    var refreshed = await RefreshPluginAsync(plugin, sourceId, stamp, seed is null, token,
                        () => RunPluginFetchAsync(plugin, sourceId, effectiveSettings, token, current, "refresh", GaldaVio.Core.Import.PluginProcess.RefreshTimeout, log, refreshChild, cancellationToken),
                        log, cancellationToken).ConfigureAwait(false);
                    current?.Dispose();
                    using var renewed = refreshed.Pair;
                    // A refused refresh returns its own result, which carries the rejection
                    // category.
                    if (renewed is null) return refreshed;
                    if (StopError() is { } refreshStop) return new(null, null, refreshStop, default, false);
                    if (!IsCurrentConnection(sourceId, stamp, requireEnabled: true))
                        return new(null, null, GaldaVio.Core.Import.PluginImportError.SourceUnavailable, default, false);
                    // The retry uses the renewed pair; a second expiry is not refreshed again but
                    // marks the source for reauthorization below.
                    result = await RunPluginFetchAsync(plugin, sourceId, effectiveSettings, token, renewed, "fetch", timeout, log, refreshChild, cancellationToken).ConfigureAwait(false);
                }
                // A failed stop is passed on unchanged so the cycle can end.
                if (result.Error == GaldaVio.Core.Import.PluginImportError.StopFailed)
                    return result;
                if (StopError() is { } stopError)
                    return new(null, null, stopError, default, false);
                if (!IsCurrentConnection(sourceId, stamp, requireEnabled: true))
                    return new(null, null, GaldaVio.Core.Import.PluginImportError.SourceUnavailable, default, false);
                if (refreshAuth is not null && Expired(result))
                    RequireReauthorization(token, sourceId);
                // A success keeps only the request and input, adding the ledger's instance id, the
                // session token and the stamp; error results are returned as they came.
                return result.Error is not null
                    ? result
                    : new(result.Request, result.Input, null, default, false) { Session = new(ledger.ImportInstanceId, token), Connection = stamp };
            }
            finally { seed?.Dispose(); }
        }
        catch (UnauthorizedAccessException) when (!Parent.IsSessionActive(token))
        {
            return new(null, null, GaldaVio.Core.Import.PluginImportError.ParentSessionEnded, default, false);
        }
        catch (CryptographicException) { return new(null, null, GaldaVio.Core.Import.PluginImportError.SecretUnavailable, default, false); }
        catch (SqliteException) { return new(null, null, GaldaVio.Core.Import.PluginImportError.InternalError, default, false); }
        finally { Interlocked.Exchange(ref pluginActionRunning, 0); }
    }

    /// <summary>
    /// For names among the authorization's secrets the callback returns a fresh copy of the
    /// matching pair value. All other names are read and decrypted from ordinary storage under the
    /// session.
    /// </summary>
    private Task<GaldaVio.Core.Import.PluginImportResult> RunPluginFetchAsync(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, Dictionary<string, object> settings, long token,
        GaldaVio.Core.Import.PluginSecretPair? pair, string action, TimeSpan timeout, TechnicalLog? log,
        string? expectedChild, CancellationToken cancellationToken) =>
        GaldaVio.Core.Import.PluginProcess.Shared.RunAsync(
            plugin, sourceId, settings, () => Parent.IsSessionActive(token),
            name => plugin.Authorization is { } auth && auth.Secrets.IndexOf(name) is var index && index >= 0
                ? pair?.Values[index].ToArray() : ReadPluginSecret(token, sourceId, plugin.Id, name),
            timeout, log!, cancellationToken, action, expectedChild, null);

    /// <summary>
    /// Only this exact detail triggers a refresh; other authorization errors are final.
    /// </summary>
    private static bool Expired(GaldaVio.Core.Import.PluginImportResult result) =>
        result.Error == GaldaVio.Core.Import.PluginImportError.Authorization && result.ErrorDetail == "access_token_expired";

    /// <summary>Stored settings overlaid with the given ones; null when a managed secret is supplied or a file setting is invalid.</summary>
    private Dictionary<string, object>? EffectiveSettings(GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, IReadOnlyDictionary<string, object> settings)
    {
        var effective = ReadPluginConfiguration(plugin, sourceId).Values.ToDictionary(pair => pair.Key, pair => pair.Value!, StringComparer.Ordinal);
        foreach (var (name, value) in settings)
        {
            if (plugin.IsManagedSecret(name)) return null;
            effective[name] = value;
        }
        return plugin.Settings.Any(field => field.Type == GaldaVio.Core.Import.PluginSettingType.File &&
                                            effective.TryGetValue(field.Name, out var value) && !ValidOrdinarySetting(field, value))
            ? null : effective;
    }

    /// <summary>
    /// Previews a successful importer response under the parent session that fetched it;
    /// the importer connection is revalidated inside the preview transaction.
    /// </summary>
    /// <exception cref="GaldaVio.Core.Import.ImportMatchLimitExceededException">The preview needs too many matches.</exception>
    /// <exception cref="InvalidOperationException">The importer connection has changed.</exception>
    public GaldaVio.Core.Import.ImportPreview PreviewPluginImport(GaldaVio.Core.Import.PluginImportResult fetched, DateTimeOffset localNow, ImmutableDictionary<int, long>? bindings = null, CancellationToken cancellationToken = default)
    {
        // Accepts only results produced by a successful fetch. The session must belong to this
        // ledger instance and still be active. Caller-supplied bindings replace the fetched ones.
        ArgumentNullException.ThrowIfNull(fetched);
        if (fetched.Request?.SourceId is not { } sourceId || fetched.Input is not { } input || fetched.Session is not { } workSession || fetched.Connection is not { } stamp)
            throw new ArgumentException("Only a successful importer response can be previewed.", nameof(fetched));
        if (workSession.StoreId != ledger.ImportInstanceId || !Parent.IsSessionActive(workSession.Token))
            throw new UnauthorizedAccessException("The importer result belongs to another instance or parent session.");
        cancellationToken.ThrowIfCancellationRequested();
        var request = fetched.Request with { Bindings = bindings ?? fetched.Request.Bindings };
        // The last callback runs inside the preview transaction and throws if the importer
        // connection changed after the fetch.
        return ledger.PreviewImport(
            request, input, localNow, workSession.Token,
            ImportCheckpoint(workSession.Token, cancellationToken),
            fetched, tx => { if (!IsCurrentConnection(sourceId, stamp, requireEnabled: true, tx)) throw new InvalidOperationException("The importer connection has changed."); });
    }

    /// <summary>
    /// Used as the commit-time check by ConfirmImport and the cycle. A plugin preview missing its
    /// stamp or source id is refused.
    /// </summary>
    private bool CanConfirmPluginImport(GaldaVio.Core.Import.ImportPreview preview, SqliteTransaction tx) =>
        // Ordinary imports have no plugin snapshot. Plugin previews must revalidate the connection.
        preview.FetchedFrom is null ||
        preview.FetchedFrom.Connection is { } stamp && preview.SourceId is { } sourceId && IsCurrentConnection(sourceId, stamp, requireEnabled: true, tx);
    /// <summary>
    /// Compares full paths, ignoring case on Windows; a path that cannot be resolved counts as
    /// different.
    /// </summary>
    private static bool SamePath(string path, string other)
    {
        try
        {
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(other),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException) { return false; }
    }
    /// <summary>Lists persisted external sources.</summary>
    public ImmutableArray<ExternalSource> GetExternalSources()
    {
        // Requires parent mode, and the session is checked again after the read, so a lock during
        // the read throws instead of returning the list.
        var session = RequirePluginSession();
        using var command = SqliteDatabase.Command(connection, """
SELECT s.id, s.name, s.importer_key, s.archived_utc IS NULL,
    EXISTS (SELECT 1 FROM source_records WHERE source_id = s.id), s.last_import_utc, s.importer_identity,
    s.importer_requires_authorization
FROM sources s WHERE s.kind = 'external' ORDER BY s.id;
""");
        using var reader = command.ExecuteReader();
        var builder = ImmutableArray.CreateBuilder<ExternalSource>();
        while (reader.Read())
            builder.Add(new(reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetBoolean(3),
                reader.GetBoolean(4), reader.IsDBNull(5) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5))) { HasIdentity = !reader.IsDBNull(6), RequiresAuthorization = reader.GetBoolean(7) });
        EnsureParentSession(session);
        return builder.ToImmutable();
    }

    /// <summary>Creates or updates a connected source. Returns null if the change is refused or another source owns the key.</summary>
    public long? TryConnectPlugin(GaldaVio.Core.Import.ImportPlugin plugin, DateTimeOffset now, long? existingSourceId = null)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        var session = RequirePluginSession();
        using var tx = connection.BeginTransaction(deferred: false);
        var previous = existingSourceId is { } existing ? ReadPluginSource(existing, tx) : null;
        var authorized = plugin.Authorization is not null;
        // An authorized source may not be reconnected to the same importer without authorization.
        if (previous?.RequiresAuthorization == true && previous.ImporterId == plugin.Id && !authorized) return null;
        // True when the source changes importer or changes whether it needs authorization. Such a
        // change ends its current sign-in.
        var replacesAuthorized = previous is not null && (previous.RequiresAuthorization != authorized || previous.ImporterId != plugin.Id);
        var identity = previous?.Identity;
        if (replacesAuthorized && BoundChild(plugin, identity) is null)
        {
            // A source with records cannot drop its identity when authorization is involved on
            // either side. A source without records has the identity cleared because it does not
            // bind under the new plugin.
            if (previous!.HasHistory && (identity is not null || previous.RequiresAuthorization || authorized)) return null;
            if (BoundChild(plugin, identity) is null) identity = null;
        }
        // A new source is inserted archived (archived_utc = now), so it starts disabled. Both
        // statements return no row when another source already owns the key, and sourceId is then
        // null.
        using var command = existingSourceId is null
            ? SqliteDatabase.Command(connection, """
INSERT INTO sources (kind, name, importer_key, importer_requires_authorization, archived_utc)
SELECT 'external', $name, $key, $requiresAuthorization, $disabled
WHERE NOT EXISTS (SELECT 1 FROM sources WHERE importer_key = $key)
RETURNING id;
""", tx, ("$name", plugin.Name), ("$key", plugin.Id), ("$requiresAuthorization", authorized), ("$disabled", now.ToUnixTimeMilliseconds()))
            : SqliteDatabase.Command(connection, """
UPDATE sources SET importer_key = $key, importer_identity = $identity,
    importer_requires_authorization = $requiresAuthorization
WHERE id = $id AND kind = 'external'
    AND NOT EXISTS (SELECT 1 FROM sources WHERE importer_key = $key AND id <> $id)
RETURNING id;
""", tx, ("$key", plugin.Id), ("$identity", identity), ("$requiresAuthorization", authorized), ("$id", existingSourceId));
        var sourceId = command.ExecuteScalar() as long?;
        if (replacesAuthorized && sourceId is { } replacedSource)
        {
            // The managed pair is deleted only when authorization is involved before or after the
            // change.
            if (previous!.RequiresAuthorization || authorized) DeleteManagedPair(tx, replacedSource);
        }
        // The transaction commits even when no row changed; nothing was written in that case.
        EnsureParentSession(session); tx.Commit();
        if (replacesAuthorized && sourceId is { } changedSource)
        {
            Parent.SetSessionPair(session, changedSource, null, null);
            authorizationRequired.Remove(changedSource);
            InvalidatePluginResults(changedSource);
        }
        return sourceId;
    }

    public bool TrySetSourceEnabled(long sourceId, bool enabled, DateTimeOffset now) =>
        ChangeSource("""
UPDATE sources SET archived_utc = CASE WHEN $enabled THEN NULL ELSE coalesce(archived_utc, $now) END
WHERE id = $id AND kind = 'external' RETURNING id;
""", sourceId, false, ("$enabled", enabled), ("$now", now.ToUnixTimeMilliseconds()));

    public bool TryDeleteSource(long sourceId) =>
        ChangeSource("""
DELETE FROM sources WHERE id = $id AND kind = 'external'
    AND NOT EXISTS (SELECT 1 FROM source_records WHERE source_id = $id)
RETURNING id;
""", sourceId, true);

    /// <summary>
    /// Runs one statement under the session. A returned row counts as a change. The session is
    /// re-checked before commit, and in-memory state is only touched after the commit.
    /// </summary>
    private bool ChangeSource(string sql, long sourceId, bool delete, params (string, object?)[] parameters)
    {
        var session = RequirePluginSession();
        using var tx = connection.BeginTransaction(deferred: false);
        using var command = SqliteDatabase.Command(connection, sql, tx, [("$id", sourceId), .. parameters]);
        var changed = command.ExecuteScalar() is long;
        EnsureParentSession(session); tx.Commit();
        if (changed)
        {
            // Any change makes fetched results for this source stale. A deletion also drops its
            // cached pair and reauthorization flag.
            InvalidatePluginResults(sourceId);
            if (delete)
            {
                Parent.SetSessionPair(session, sourceId, null, null);
                authorizationRequired.Remove(sourceId);
            }
        }
        return changed;
    }

    /// <summary>Reads every declared setting without turning missing values into defaults.</summary>
    public PluginConfiguration GetPluginConfiguration(GaldaVio.Core.Import.ImportPlugin plugin, long sourceId)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        var session = RequirePluginSession();
        // Throws ArgumentException if the source is not an external source connected to this
        // plugin; archived sources are allowed.
        RequirePluginSource(plugin, sourceId);
        var result = ReadPluginConfiguration(plugin, sourceId);
        EnsureParentSession(session);
        return result;
    }

    /// <summary>
    /// Keeps only stored values whose setting the plugin still declares, whose stored type text
    /// matches the declared type, and that pass ValidOrdinarySetting. Undeclared, retyped or
    /// invalid values are dropped, not defaulted. Ordinary secrets are reported by name only.
    /// </summary>
    private PluginConfiguration ReadPluginConfiguration(GaldaVio.Core.Import.ImportPlugin plugin, long sourceId)
    {
        var fields = plugin.Settings.ToDictionary(field => field.Name, StringComparer.Ordinal);
        var values = ImmutableDictionary.CreateBuilder<string, object?>(StringComparer.Ordinal);
        using (var command = SqliteDatabase.Command(connection, "SELECT name, type, value FROM importer_settings WHERE source_id = $id AND importer_key = $key;", null, ("$id", sourceId), ("$key", plugin.Id)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var name = reader.GetString(0);
                if (fields.TryGetValue(name, out var field) && reader.GetString(1) == field.Type.ToString())
                {
                    object? value = field.Type == GaldaVio.Core.Import.PluginSettingType.Boolean
                        ? reader.GetBoolean(2) : reader.GetValue(2);
                    if (ValidOrdinarySetting(field, value)) values.Add(name, value);
                }
            }
        using var secretCommand = SqliteDatabase.Command(connection, """
SELECT name FROM importer_secrets WHERE source_id = $id AND importer_key = $key AND managed = 0;
""", null, ("$id", sourceId), ("$key", plugin.Id));
        using var secrets = secretCommand.ExecuteReader();
        var names = ImmutableHashSet.CreateBuilder(StringComparer.Ordinal);
        while (secrets.Read()) if (!plugin.IsManagedSecret(secrets.GetString(0))) names.Add(secrets.GetString(0));
        return new(values.ToImmutable(), names.ToImmutable());
    }

    /// <summary>Replaces the stored settings and ordinary secrets; managed secrets are refused.</summary>
    public void SavePluginConfiguration(
        GaldaVio.Core.Import.ImportPlugin plugin, long sourceId,
        IReadOnlyDictionary<string, object?> values, IReadOnlyDictionary<string, char[]?> secrets)
    {
        // Validates everything before opening a transaction. Every value must be declared and
        // valid. Every required non-secret setting must be present. Secrets must not be managed
        // and must have identifier names, and a non-null secret must be declared as a Secret
        // setting and valid.
        ArgumentNullException.ThrowIfNull(plugin);
        var session = RequirePluginSession();
        var fields = plugin.Settings.ToDictionary(field => field.Name, StringComparer.Ordinal);
        if (values.Any(pair => !fields.TryGetValue(pair.Key, out var field) || !ValidOrdinarySetting(field, pair.Value)) ||
            plugin.Settings.Any(field => field.Required && field.Type != GaldaVio.Core.Import.PluginSettingType.Secret && !values.Keys.Contains(field.Name, StringComparer.Ordinal)) ||
            secrets.Any(pair => plugin.IsManagedSecret(pair.Key) || !GaldaVio.Core.Import.PluginDiscovery.IsIdentifier(pair.Key) ||
                (pair.Value is not null && (!fields.TryGetValue(pair.Key, out var field) || field.Type != GaldaVio.Core.Import.PluginSettingType.Secret || !GaldaVio.Core.Import.PluginProcess.ValidSetting(field, pair.Value)))))
            throw new ArgumentException("Invalid importer settings.");
        try
        {
            using var tx = connection.BeginTransaction(deferred: false);
            RequirePluginSource(plugin, sourceId, tx);
            // Settings are replaced as a whole: any stored setting missing from values is removed.
            using (var delete = SqliteDatabase.Command(connection, "DELETE FROM importer_settings WHERE source_id = $id AND importer_key = $key;", tx, ("$id", sourceId), ("$key", plugin.Id)))
                delete.ExecuteNonQuery();
            foreach (var (name, value) in values)
            {
                using var command = SqliteDatabase.Command(connection, """
INSERT INTO importer_settings (source_id, importer_key, name, type, value)
VALUES ($id, $key, $name, $type, $value);
""", tx, ("$id", sourceId), ("$key", plugin.Id), ("$name", name), ("$type", fields[name].Type.ToString()), ("$value", value));
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The importer setting could not be saved.");
            }
            foreach (var (name, secret) in secrets)
            {
                // A null secret deletes the stored ordinary secret; a secret not named in the
                // dictionary is left unchanged.
                if (secret is null) { using var delete = SqliteDatabase.Command(connection, "DELETE FROM importer_secrets WHERE source_id = $id AND importer_key = $key AND name = $name\n    AND managed = 0;", tx, ("$id", sourceId), ("$key", plugin.Id), ("$name", name)); delete.ExecuteNonQuery(); continue; }
                WritePluginSecret(tx, session, sourceId, plugin.Id, name, secret);
            }
            // The generation is bumped after commit, so results fetched under the old
            // configuration become stale.
            EnsureParentSession(session); tx.Commit(); InvalidatePluginResults(sourceId);
        }
        catch (EncoderFallbackException) { throw new ArgumentException("Invalid importer settings."); }
        catch (CryptographicException) { throw new InvalidOperationException("An importer secret could not be saved."); }
    }

    /// <summary>
    /// Encodes the characters to UTF-8 in a temporary buffer, encrypts it under the session and
    /// zeroes the buffer afterwards.
    /// </summary>
    private void WritePluginSecret(SqliteTransaction tx, long session, long sourceId, string importerId, string name, ReadOnlySpan<char> secret)
    {
        var associated = ImporterSecrets.AssociatedName(importerId, name);
        var existing = ImporterSecrets.Read(connection, tx, sourceId, importerId, name);
        // An existing value is decrypted first and the plaintext zeroed at once; if decryption
        // throws, the save stops before anything is overwritten.
        if (existing is not null) CryptographicOperations.ZeroMemory(Parent.DecryptSecret(session, sourceId, associated, existing));
        var bytes = new byte[GaldaVio.Core.Import.PluginJson.Utf8.GetByteCount(secret)];
        try
        {
            GaldaVio.Core.Import.PluginJson.Utf8.GetBytes(secret, bytes);
            var encrypted = Parent.EncryptSecret(session, sourceId, associated, bytes);
            ImporterSecrets.Write(connection, tx, sourceId, importerId, name, encrypted, managed: false);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Captures the session or throws. Callers check the returned token again before committing.
    /// </summary>
    private long RequirePluginSession() => Parent.CaptureSession() is { } session ? session : throw new UnauthorizedAccessException("Parent mode is locked.");
    private bool IsPluginSource(GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, SqliteTransaction? tx, bool requireEnabled)
    {
        using var command = SqliteDatabase.Command(connection, """
SELECT 1 FROM sources WHERE id = $id AND kind = 'external' AND importer_key = $key
    AND (NOT $enabled OR archived_utc IS NULL);
""", tx, ("$id", sourceId), ("$key", plugin.Id), ("$enabled", requireEnabled));
        // $enabled false disables the archive check, so archived sources also match.
        return command.ExecuteScalar() is long value && value == 1;
    }

    private void RequirePluginSource(GaldaVio.Core.Import.ImportPlugin plugin, long sourceId, SqliteTransaction? tx = null)
    {
        if (!IsPluginSource(plugin, sourceId, tx, requireEnabled: false)) throw new ArgumentException("Importer not connected to this source.");
    }

    /// <summary>
    /// Secret-typed fields never pass. A file setting may not name the store's own database file.
    /// </summary>
    private bool ValidOrdinarySetting(GaldaVio.Core.Import.PluginSetting field, object? value) =>
        field.Type != GaldaVio.Core.Import.PluginSettingType.Secret &&
        GaldaVio.Core.Import.PluginProcess.ValidSetting(field, value) &&
        (field.Type != GaldaVio.Core.Import.PluginSettingType.File || !SamePath((string)value!, connection.DataSource));

    /// <summary>
    /// Full subject CRUD readback, deliberately including subjects with no current alias.
    /// </summary>
    public ImmutableArray<SubjectSummary> GetSubjectCatalog()
    {
        EnsureUnlocked(); var session = Parent.SessionToken;
        using var command = SqliteDatabase.Command(connection, """
SELECT s.id, s.name, a.id, a.name_key, src.id, src.name, src.kind
FROM subjects s
LEFT JOIN subject_aliases a ON a.subject_id = s.id
LEFT JOIN sources src ON src.id = a.source_id
ORDER BY s.name, s.id, src.name, src.id, a.name_key, a.id;
""");
        using var reader = command.ExecuteReader(); var result = ImmutableArray.CreateBuilder<SubjectSummary>();
        var aliases = ImmutableArray.CreateBuilder<SubjectAliasSummary>(); long? current = null; var currentName = "";
        // When the id changes, the previous subject is flushed with its aliases and the builder is
        // cleared for the next one.
        while (reader.Read()) { var id = reader.GetInt64(0); if (id != current) { if (current is not null) result.Add(new(current.Value, currentName, aliases.ToImmutable())); aliases.Clear(); current = id; currentName = reader.GetString(1); } if (!reader.IsDBNull(2)) aliases.Add(new(reader.GetInt64(2), reader.GetString(3), reader.GetInt64(4), reader.GetString(5), reader.GetString(6) == "manual")); }
        // The last subject is flushed after the loop because no id change follows it.
        if (current is not null) result.Add(new(current.Value, currentName, aliases.ToImmutable()));
        EnsureParentSession(session); return result.ToImmutable();
    }

    public long CreateSubject(string name)
    {
        // SubjectName runs as an argument, before ChangeSubject opens its transaction, so an
        // invalid name throws without writing.
        return (long)ChangeSubject("INSERT INTO subjects (name) VALUES ($name) RETURNING id;", ("$name", SubjectName(name)))!;
    }

    public bool TryRenameSubject(long subjectId, string name) =>
        ChangeSubject("UPDATE subjects SET name = $name WHERE id = $id RETURNING id;", ("$id", subjectId), ("$name", SubjectName(name))) is long;

    public bool TryMoveSubjectAlias(long aliasId, long fromSubjectId, long toSubjectId) =>
        ChangeSubject("""
UPDATE subject_aliases SET subject_id = $target
WHERE id = $alias AND subject_id = $from AND subject_id <> $target
  AND EXISTS (SELECT 1 FROM subjects WHERE id = $target)
RETURNING id;
""", ("$alias", aliasId), ("$from", fromSubjectId), ("$target", toSubjectId)) is long;

    public bool TryDeleteSubject(long subjectId) =>
        ChangeSubject("""
DELETE FROM subjects WHERE id = $id
    AND NOT EXISTS (SELECT 1 FROM subject_aliases WHERE subject_id = $id)
RETURNING id;
""", ("$id", subjectId)) is long;

    /// <summary>
    /// Requires parent mode and rejects null, blank and NUL-containing names, then normalizes
    /// through the ledger so stored names match the ledger's form.
    /// </summary>
    private string SubjectName(string name)
    {
        EnsureUnlocked(); ArgumentNullException.ThrowIfNull(name);
        if (string.IsNullOrWhiteSpace(name) || name.Contains('\0')) throw new ArgumentException("A valid subject name is required.", nameof(name));
        return GradeLedger.NormalizeSubject(name);
    }

    /// <summary>
    /// Returns the first column of the RETURNING row, or null when no row matched. The session is
    /// checked after the statement and before commit, so a lock in between rolls the change back.
    /// </summary>
    private object? ChangeSubject(string sql, params (string, object?)[] parameters)
    {
        EnsureUnlocked(); var session = Parent.SessionToken;
        using var tx = connection.BeginTransaction(deferred: false);
        using var command = SqliteDatabase.Command(connection, sql, tx, parameters);
        var result = command.ExecuteScalar(); EnsureParentSession(session); tx.Commit(); return result;
    }
}
