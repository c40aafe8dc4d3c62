/*
 * Selects pending marks that are ready to accrue and writes their accrual operations and accrued
 * revisions in batches, and previews and confirms grade imports. A preview validates the request,
 * opens an immediate transaction, captures a fingerprint, resolves the source and builds a plan.
 * It then applies the plan without grades, reads balance and pending sums before and after, and
 * rolls everything back. Confirming repeats those checks against the preview's instance, session
 * token, basis date and fingerprint, rebuilds the plan, applies it with grades and commits only if
 * parent mode is still unlocked. The plan matches incoming records to stored ones by external ID,
 * plans deletions for full imports and resolves line-to-record bindings for stored records without
 * an external ID.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

internal sealed partial class GradeLedger
{
    /// <summary>
    /// Returns pending marks whose main observation is not deleted, optionally narrowed to one
    /// mark, to eligible dates up to dueThrough (compared as text), or to the selected mark ids,
    /// ordered by eligible date then mark id.
    /// </summary>
    internal List<AccrualCandidate> ReadAccrualCandidates(
        SqliteTransaction? tx = null,
        long? markId = null,
        string? dueThrough = null,
        IReadOnlyCollection<long>? selectedIds = null,
        Action? checkpoint = null)
    {
        // The recursive CTE walks from the mark through every mark it absorbed by merging,
        // transitively, and excludes the mark if any family member has an unresolved match or
        // already has an accrual operation. Selected ids travel as a JSON array expanded by
        // json_each; null disables that filter, while an empty collection becomes "[]" and matches
        // nothing.
        using var c = SqliteDatabase.Command(_connection, """
SELECT r.mark_id, r.id, r.main_observation_id, o.grade, r.local_basis_date
FROM current_marks r
JOIN observations o ON o.id = r.main_observation_id
WHERE r.state = 'pending' AND o.is_deleted = 0
  AND ($mark IS NULL OR r.mark_id = $mark)
  AND ($due IS NULL OR r.eligible_date <= $due)
  AND ($ids IS NULL OR r.mark_id IN (SELECT value FROM json_each($ids)))
  AND NOT EXISTS (
      WITH RECURSIVE family(id) AS (
          VALUES (r.mark_id)
          UNION ALL
          SELECT m.absorbed_mark_id FROM family f
          JOIN mark_merges e ON e.kept_mark_id = f.id
          JOIN mark_merge_members m ON m.merge_id = e.id
      )
      SELECT 1 FROM family f
      WHERE EXISTS (SELECT 1 FROM mark_matches m WHERE m.mark_id = f.id AND m.outcome IS NULL)
         OR EXISTS (SELECT 1 FROM operations p WHERE p.mark_id = f.id AND p.kind = 'accrual')
  )
ORDER BY r.eligible_date, r.mark_id;
""", tx,
            ("$mark", markId), ("$due", dueThrough),
            ("$ids", selectedIds is null ? null : JsonSerializer.Serialize(selectedIds)));
        var ready = new List<AccrualCandidate>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            // Runs once per row read, so the callback can act during long reads; anything it
            // throws ends the read.
            checkpoint?.Invoke();
            // Columns are read by position, so the SELECT order must stay aligned with the
            // record's constructor parameters.
            ready.Add(new(
                r.GetInt64(0),
                r.GetInt64(1),
                r.GetInt64(2),
            r.GetInt32(3),
                r.GetString(4)));
        }
        return ready;
    }

    /// <summary>
    /// Inserts, inside the caller's transaction, one 'accrual' operation and one 'accrued' revision
    /// with a NULL eligible date for each candidate, all stamped with postedUtc. Rolling back a
    /// failure partway through is left to the caller.
    /// </summary>
    internal void WriteAccruals(
        SqliteTransaction tx,
        List<AccrualCandidate> ready,
        long postedUtc,
        Action? checkpoint = null)
    {
        // Chunks of 500 keep each multi-row INSERT bounded; for example, 1,234 candidates run as
        // 500, 500 and 234.
        for (var start = 0; start < ready.Count; start += 500)
        {
            checkpoint?.Invoke();
            var batch = ready.GetRange(start, Math.Min(500, ready.Count - start));
            var operationValues = new string[batch.Count]; var revisionValues = new string[batch.Count];
            // Names use index i*11, so the second item uses $a11, $m11, $r11, $o11 and $b11. Only
            // five values per item are added, and the capacity is just an upper bound.
            var parameters = new List<(string, object?)>(1 + batch.Count * 11) { ("$now", postedUtc) };
            for (var i = 0; i < batch.Count; i++)
            {
                var item = batch[i];
                var index = i * 11;
                operationValues[i] = $"('accrual', $a{index}, $now, $m{index}, $r{index})";
                parameters.Add(($"$a{index}", item.Amount)); parameters.Add(($"$m{index}", item.Mark)); parameters.Add(($"$r{index}", item.Revision));
                revisionValues[i] = $"($m{index}, $o{index}, $now, $b{index}, NULL, 'accrued')";
                parameters.Add(($"$o{index}", item.Observation)); parameters.Add(($"$b{index}", item.Basis));
            }
            // Both statements receive the same parameter array, and each one references only the
            // names it needs.
            using var insertOperations = SqliteDatabase.Command(_connection,
                "INSERT INTO operations (kind, amount, posted_utc, mark_id, mark_revision_id)\nVALUES " + string.Join(", ", operationValues) + ";",
                tx, parameters.ToArray());
            // Any row count other than the batch size aborts with an exception instead of leaving
            // operations without revisions.
            if (insertOperations.ExecuteNonQuery() != batch.Count) throw new InvalidDataException("Not all initial accruals were written.");
            checkpoint?.Invoke();
            using var insertRevisions = SqliteDatabase.Command(_connection,
                "INSERT INTO mark_revisions (mark_id, main_observation_id, changed_utc, local_basis_date, eligible_date, state)\nVALUES " + string.Join(", ", revisionValues) + ";",
                tx, parameters.ToArray());
            if (insertRevisions.ExecuteNonQuery() != batch.Count) throw new InvalidDataException("Not all accrued grade revisions were written.");
        }
    }

    /// <summary>
    /// Returns the first column of the first row, or null when there is no row.
    /// </summary>
    private object? Scalar(string sql, SqliteTransaction? tx = null, params (string Name, object? Value)[] parameters)
    {
        using var c = SqliteDatabase.Command(_connection, sql, tx, parameters);
        return c.ExecuteScalar();
    }

    /// <summary>
    /// Invariant yyyy-MM-dd text matches how dates are compared here, where ordinal string order
    /// equals chronological order.
    /// </summary>
    private static string DateText(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Previews are stamped with this id, and confirmation rejects a preview stamped by another
    /// instance.
    /// </summary>
    internal Guid ImportInstanceId => instanceId;

    /// <summary>
    /// Produces a preview without persisting anything. Structural or binding errors return an empty
    /// preview with those errors, while authorization and source problems throw.
    /// </summary>
    internal ImportPreview PreviewImport(
        ImportRequest request, GradeReadResult input, DateTimeOffset localNow,
        long parentSessionToken, Action? checkpoint = null, PluginImportResult? fetchedFrom = null,
        Action<SqliteTransaction>? checkSource = null)
    {
        // A no-op default lets every later step call checkpoint without null checks.
        checkpoint ??= static () => { };
        checkpoint();
        ValidateImportRequest(request);
        IReadOnlyList<ImportGradeRecord> records = input.Records;
        // The basis date is the calendar part of the local clock time, and its offset is ignored.
        var basisDate = DateOnly.FromDateTime(localNow.DateTime);
        var structural = input.Errors.ToList();
        // Only CSV input, which has no fetchedFrom, gets batch validation here. Validation errors
        // return before any transaction is opened.
        if (fetchedFrom is null)
            ImportValidation.ValidateBatch(request, input.Rows, structural.Add, checkpoint);
        checkpoint();
        if (structural.Count > 0)
            return EmptyPreview(request, records, structural, basisDate, parentSessionToken);
        // An immediate transaction takes the write lock at the start, so the fingerprint, plan and
        // totals all see one state.
        using var tx = _connection.BeginTransaction(deferred: false);
        checkSource?.Invoke(tx);
        if (fetchedFrom is null && CsvSourceRequiresAuthorization(request.SourceId, tx))
            throw new InvalidOperationException("CSV cannot be imported into a source connected to an importer that requires authorization.");
        checkpoint();
        // Captured before anything is applied, so confirmation can detect whether the data changed
        // after the preview.
        var fingerprint = ImportFingerprint.Capture(_connection, tx, checkpoint);
        checkpoint();
        var source = ResolveImportSource(request, tx);
        var plan = BuildImportPlan(tx, source, request, records, basisDate, checkpoint);
        checkpoint();
        if (plan.BindingErrors.Count > 0)
            return EmptyPreview(request, records, plan.BindingErrors, basisDate, parentSessionToken);
        var beforeTotals = ReadTotals(tx);
        checkpoint();
        var beforePending = ReadPendingSum(tx);
        // Applies the plan inside the transaction only to measure its effect on balance and
        // pending sums.
        var applied = ApplyImport(tx, plan, localNow, applyGrades: false, checkpoint);
        checkpoint();
        var afterTotals = ReadTotals(tx);
        checkpoint();
        var afterPending = ReadPendingSum(tx);
        var previews = BuildImportPreviewItems(tx, plan, applied, checkpoint);
        checkpoint();
        // The rollback discards the trial apply. The early return on binding errors and any
        // exception rely on disposal of the transaction instead.
        tx.Rollback();
        var preview = new ImportPreview(
            request, records, fingerprint, basisDate, source.Id, source.Name, source.IsNew,
            previews, applied.Matches, Array.Empty<ImportError>(),
            beforeTotals.Balance, afterTotals.Balance, beforePending, afterPending, parentSessionToken, instanceId, fetchedFrom);
        checkpoint();
        return preview;
    }

    /// <summary>
    /// Returns null when the preview no longer fits the current state. That covers a wrong instance
    /// or session token, a preview that cannot be confirmed, a changed day, CSV into an authorizing
    /// source, a rejected source check, a changed fingerprint, validation errors or binding errors.
    /// It throws only if parent mode locked during the work.
    /// </summary>
    internal ImportResult? TryConfirmImport(
        ImportPreview preview, DateTimeOffset localNow, long parentSessionToken,
        Func<bool> stillUnlocked, Func<SqliteTransaction, bool>? checkSource = null)
    {
        ArgumentNullException.ThrowIfNull(preview); ArgumentNullException.ThrowIfNull(stillUnlocked);
        if (!preview.CanConfirm || preview.InstanceId != instanceId || preview.ParentSessionToken != parentSessionToken) return null;
        ValidateImportRequest(preview.Request);
        var basisDate = DateOnly.FromDateTime(localNow.DateTime);
        // A preview made late on one day and confirmed after midnight returns null, because
        // eligibility depends on the basis date.
        if (basisDate != preview.BasisDate) return null;
        using var tx = _connection.BeginTransaction(deferred: false);
        if (preview.FetchedFrom is null && CsvSourceRequiresAuthorization(preview.SourceId, tx)
            || checkSource is not null && !checkSource(tx)
            || ImportFingerprint.Capture(_connection, tx) != preview.Fingerprint)
            return null;
        var source = ResolveImportSource(preview.Request, tx);
        // Rebuilds the row shapes from the stored records so batch validation runs again on
        // exactly what will be written.
        var rows = preview.Records.Select(record => new ImportRow(record.LineNumber, record.Date, record.ExternalId)).ToArray();
        if (ImportValidation.ValidateBatch(preview.Request, rows).Count > 0) return null;
        var plan = BuildImportPlan(tx, source, preview.Request, preview.Records, basisDate);
        if (plan.BindingErrors.Count > 0) return null;
        var applied = ApplyImport(tx, plan, localNow, applyGrades: true);
        var totals = ReadTotals(tx);
        var pending = ReadPendingSum(tx);
        // Checked after all work and right before commit. Throwing here leaves the transaction
        // uncommitted, and disposal discards it.
        if (!stillUnlocked() || preview.ParentSessionToken != parentSessionToken) throw new UnauthorizedAccessException("Parent mode is locked.");
        tx.Commit();
        // Per-kind counts come from the rebuilt plan, not from the preview.
        return new(
            applied.SourceId,
            plan.Records.Count(record => record.Change == ImportChangeKind.New),
            plan.Records.Count(record => record.Change == ImportChangeKind.Updated),
            plan.Records.Count(record => record.Change == ImportChangeKind.Unchanged),
            plan.Deletions.Count,
            applied.PotentialMatchCount,
            totals.Balance,
            pending)
        { BoundCount = plan.Records.Count(record => record.Change == ImportChangeKind.Bound) };
    }

    /// <summary>
    /// Error previews carry an empty fingerprint and zero totals. The source id and name come from
    /// the request, and the source counts as new when no id was given.
    /// </summary>
    private ImportPreview EmptyPreview(
        ImportRequest request, IReadOnlyList<ImportGradeRecord> records, IReadOnlyList<ImportError> errors,
        DateOnly basisDate, long parentSessionToken)
        => new(request, records, "", basisDate, request.SourceId, request.NewSourceName?.Trim() ?? "",
            request.SourceId is null, Array.Empty<ImportRecordPreview>(), Array.Empty<ImportMatch>(), errors,
            0, 0, 0, 0, parentSessionToken, instanceId);

    /// <summary>
    /// True only when the column holds the integer 1. A missing source or a NULL value gives false.
    /// </summary>
    private bool CsvSourceRequiresAuthorization(long? sourceId, SqliteTransaction tx)
    {
        if (sourceId is null) return false;
        using var cmd = SqliteDatabase.Command(_connection,
            "SELECT importer_requires_authorization FROM sources WHERE id = $id;", tx,
            ("$id", sourceId.Value));
        return cmd.ExecuteScalar() is long required && required == 1;
    }

    /// <summary>
    /// Enforces a known mode, exactly one of an existing source id or a non-blank new name, a
    /// positive id, and for full imports both bounds present with From not after To.
    /// </summary>
    private static void ValidateImportRequest(ImportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Mode is not (ImportMode.Partial or ImportMode.Full))
            throw new ArgumentOutOfRangeException(nameof(request), "Unknown import mode.");
        // The two tests are equal when both are true (neither given) or both are false (both
        // given), and either case is rejected.
        if ((request.SourceId is null) == string.IsNullOrWhiteSpace(request.NewSourceName))
            throw new ArgumentException("Choose exactly one existing or new import source.", nameof(request));
        // The pattern is false for null, so only a supplied id of zero or less throws.
        if (request.SourceId is <= 0) throw new ArgumentOutOfRangeException(nameof(request), "The source ID must be positive.");
        if (request.Mode == ImportMode.Full)
        {
            if (request.From is null || request.To is null)
                throw new ArgumentException("A full import requires both inclusive period boundaries.", nameof(request));
            if (request.From > request.To) throw new ArgumentException("The period start must not be after its end.", nameof(request));
        }
    }

    /// <summary>
    /// An existing source must exist, have kind 'external' and not be archived, and its stored name
    /// is used. A new source gets a null id and the trimmed name, and nothing is inserted here.
    /// </summary>
    private ImportSource ResolveImportSource(ImportRequest request, SqliteTransaction tx)
    {
        if (request.SourceId is { } sourceId)
        {
            using var select = SqliteDatabase.Command(_connection,
            "SELECT name, kind, archived_utc FROM sources WHERE id = $id;", tx, ("$id", sourceId));
            using var reader = select.ExecuteReader();
            if (!reader.Read()) throw new ArgumentException("The selected import source does not exist.", nameof(request));
            if (reader.GetString(1) != "external") throw new ArgumentException("Only an external source can be imported.", nameof(request));
            if (!reader.IsDBNull(2)) throw new InvalidOperationException("An archived source cannot be imported.");
            return new(sourceId, reader.GetString(0), false);
        }
        return new(null, request.NewSourceName!.Trim(), true);
    }

    private ImportPlan BuildImportPlan(
        SqliteTransaction tx, ImportSource source, ImportRequest request,
        IReadOnlyList<ImportGradeRecord> records, DateOnly basisDate, Action? checkpoint = null)
    {
        checkpoint?.Invoke();
        // A new source maps to 0. It has no stored records and therefore no legacy candidates, so
        // no subject lookup ever uses that 0.
        long sourceId = source.Id ?? 0;
        var existing = source.Id is { } knownSource ? ReadExistingImportRecords(tx, knownSource, checkpoint) : [];
        var existingById = new Dictionary<string, ExistingImportRecord>(StringComparer.Ordinal);
        var legacyCandidates = new List<ExistingImportRecord>();
        foreach (var record in existing)
        {
            checkpoint?.Invoke();
            // Add throws if two stored records share an external ID. Live records without an
            // external ID become candidates for binding.
            if (record.ExternalId is not null) existingById.Add(record.ExternalId, record);
            else if (!record.Deleted) legacyCandidates.Add(record);
        }
        var deletions = new List<PlannedImportDeletion>();
        // A full import plans a deletion for each live stored record with an external ID, dated
        // inside [From, To], whose ID is absent from the incoming records.
        if (request.Mode == ImportMode.Full)
        {
            var imported = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in records)
            {
                checkpoint?.Invoke();
                if (record.ExternalId is not null) imported.Add(record.ExternalId);
            }
            foreach (var record in existingById.Values)
            {
                checkpoint?.Invoke();
                if (!record.Deleted && InImportPeriod(record.Date, request) && !imported.Contains(record.ExternalId!))
                    deletions.Add(new(record));
            }
        }

        var rows = new List<PlannedImportRecord>();
        var errors = new List<ImportError>();
        var appliedLines = new HashSet<int>();
        var appliedSubjects = request.Bindings.Values.GroupBy(id => id)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        var exactCandidates = legacyCandidates.ToLookup(
            record => (record.SubjectId, record.Date, record.Grade));
        // Built only when bindings exist. The null-forgiving use below relies on that, because it
        // runs only for a line found in Bindings.
        var bindingCandidateById = request.Bindings.Count == 0
            ? null
            : legacyCandidates.ToDictionary(record => record.RecordId);
        var subjectCache = new Dictionary<string, long?>(StringComparer.Ordinal);
        var candidateCache = new Dictionary<
            (long SubjectId, string Date, int Grade), ImmutableArray<ImportBindingCandidate>>();
        foreach (var record in records)
        {
            checkpoint?.Invoke();
            ExistingImportRecord? current = null;
            if (record.ExternalId is not null) existingById.TryGetValue(record.ExternalId, out current);
            var change = current is null ? ImportChangeKind.New : current.IsUnchanged(record) ? ImportChangeKind.Unchanged : ImportChangeKind.Updated;
            var candidates = ImmutableArray<ImportBindingCandidate>.Empty;
            // A subject is resolved only when legacy candidates exist, the record matched no
            // stored external ID, and it carries a non-empty external ID. Otherwise the line has
            // no candidates and any binding for it is invalid.
            var legacySubject = legacyCandidates.Count == 0
                || current is not null || string.IsNullOrEmpty(record.ExternalId)
                ? (long?)null
                : ReadBindingSubject(tx, sourceId, record.Subject, subjectCache);
            // Candidate lists are cached per (subject, date, grade), so records sharing a key
            // reuse one list.
            if (legacySubject is { } subjectId && !candidateCache.TryGetValue((subjectId, DateText(record.Date), record.Grade), out candidates))
            {
                candidates = exactCandidates[(subjectId, DateText(record.Date), record.Grade)].Select(item =>
                {
                    checkpoint?.Invoke();
                    return new ImportBindingCandidate(item.RecordId, item.MarkId, record.Date, item.Subject, item.Grade, item.Comment);
                }).ToImmutableArray();
                candidateCache.Add((subjectId, DateText(record.Date), record.Grade), candidates);
            }
            // A binding is accepted only if the chosen record is a legacy candidate with the same
            // resolved subject, date text and grade and is picked by one line only. It then
            // becomes the current record with kind Bound.
            if (request.Bindings.TryGetValue(record.LineNumber, out var id))
            {
                appliedLines.Add(record.LineNumber);
                if (!(bindingCandidateById!.TryGetValue(id, out var binding)
                    && legacySubject is { } subject && subject == binding.SubjectId
                    && DateText(record.Date) == binding.Date && record.Grade == binding.Grade))
                    errors.Add(InvalidBinding(record.LineNumber));
                else if (appliedSubjects.Contains(id))
                    errors.Add(new(record.LineNumber, "duplicate_binding",
                        "A source record cannot receive more than one external ID."));
                else { current = binding; change = ImportChangeKind.Bound; }
            }
            // A line whose binding failed keeps its original change kind, and its error is carried
            // separately.
            rows.Add(new(record, change, current, candidates));
        }

        // Bindings naming lines absent from the records are also reported as invalid.
        foreach (var line in request.Bindings.Keys)
        {
            checkpoint?.Invoke();
            if (!appliedLines.Contains(line)) errors.Add(InvalidBinding(line));
        }

        return new ImportPlan(source, basisDate, rows, deletions, errors);
    }

    private static ImportError InvalidBinding(int line) => new(
        line, "invalid_binding", "The selected source record is not eligible for this external ID.");

    /// <summary>
    /// Results are cached per normalized subject key, including null, so a failed lookup is not
    /// repeated. A source-specific alias wins over the unique-subject search.
    /// </summary>
    private long? ReadBindingSubject(
        SqliteTransaction tx, long sourceId, string subject, Dictionary<string, long?> cache)
    {
        var key = SubjectKey(subject);
        if (cache.TryGetValue(key, out var cached)) return cached;
        var alias = Scalar("SELECT subject_id FROM subject_aliases WHERE source_id = $source AND name_key = $key;", tx,
            ("$source", sourceId), ("$key", key)) as long?;
        cached = alias ?? FindUniqueSubject(tx, key);
        cache.Add(key, cached);
        return cached;
    }

    /// <summary>
    /// The period is inclusive at both ends, and it relies on full-mode validation having set both
    /// bounds. The ordinal text comparison works because both sides use yyyy-MM-dd.
    /// </summary>
    private static bool InImportPeriod(string date, ImportRequest request)
        => string.CompareOrdinal(date, request.From!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0
            && string.CompareOrdinal(date, request.To!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) <= 0;
}
