/*
 * Holds the shapes a grade import passes around: parsed records and errors tagged with source line
 * numbers, a read result, a request carrying mode, source, date range and bindings, and binding
 * candidate and match records. GradeReadResult copies its inputs into immutable arrays and exposes
 * them read-only.
 */
using System.Collections.Immutable;
namespace GaldaVio.Core.Import;

public sealed record ImportError(int LineNumber, string Code, string Message);
public sealed record ImportGradeRecord(int LineNumber, DateOnly Date, string Subject, int Grade, string? ExternalId, string? Comment);
internal sealed record ImportRow(int LineNumber, DateOnly? Date, string ExternalId);

public sealed class GradeReadResult
{
    private readonly ImmutableArray<ImportGradeRecord> records;
    private readonly ImmutableArray<ImportError> errors;
    private readonly ImmutableArray<ImportRow> rows;
    internal GradeReadResult(
        IReadOnlyList<ImportGradeRecord> records,
        IReadOnlyList<ImportError> errors,
        IReadOnlyList<ImportRow>? rows = null)
    {
        this.errors = errors.ToImmutableArray();
        // Any error empties the record list, so callers get either every parsed record or none,
        // and CanImport reports the same condition.
        this.records = this.errors.IsEmpty ? records.ToImmutableArray() : [];
        // Rows fall back to one per record, built from its line number, date and external id, even
        // when errors have already emptied the records.
        this.rows = (rows ?? records.Select(record =>
            new ImportRow(record.LineNumber, record.Date, record.ExternalId))).ToImmutableArray();
    }
    public IReadOnlyList<ImportGradeRecord> Records => records;
    public IReadOnlyList<ImportError> Errors => errors;
    internal IReadOnlyList<ImportRow> Rows => rows;
    public bool CanImport => errors.IsEmpty;
}

public sealed class ImportMatchLimitExceededException : InvalidOperationException
{
    internal ImportMatchLimitExceededException() : base("Too many new potential matches in one import.") { }
}

public sealed record ImportRequest(ImportMode Mode, long? SourceId = null, string? NewSourceName = null, DateOnly? From = null, DateOnly? To = null)
{ public ImmutableDictionary<int, long> Bindings { get; init; } = ImmutableDictionary<int, long>.Empty; }

public sealed record ImportSourceSummary(long Id, string Name, bool Archived);

public sealed record ImportBindingCandidate(
    long RecordId, long MarkId, DateOnly Date, string Subject, int Grade, string? Comment);

public sealed record ImportMatch(
    int? LineNumber, string? ExternalId, long? CandidateMarkId, int? CandidateLine, string Reason)
{ public long? BindingId { get; init; } }
