/*
 * Validates raw grade-import input in two passes. ReadRecord checks one record's fields, reports
 * each failure through a callback, and records an ImportRow for every record whether or not it is
 * valid. ValidateBatch then uses those collected rows to find external IDs repeated across the
 * batch. For full imports it also flags rows that lack an ID or are dated outside the requested
 * period. ImportResult carries the counts an import produces.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using GaldaVio.Core.Data;

namespace GaldaVio.Core.Import;

public sealed record ImportResult(
    long SourceId,
    int NewCount,
    int UpdatedCount,
    int UnchangedCount,
    int DeletedCount,
    int PotentialMatchCount,
    long Balance,
    long Pending)
{
    public int BoundCount { get; init; }
}

internal static class ImportValidation
{
    /// <summary>Strictly accepts `YYYY-MM-DD` according to the invariant calendar.</summary>
    internal static bool TryParseDate(string? value, out DateOnly date)
    {
        date = default;
        // Shape checks first reject anything that is not exactly ten characters with dashes at
        // positions 4 and 7.
        if (value is null || value.Length != 10 || value[4] != '-' || value[7] != '-')
        {
            return false;
        }

        // Requiring ASCII digits everywhere else rejects signs, spaces and non-ASCII digits, and
        // TryParseExact then rejects impossible calendar dates such as 2023-02-30.
        for (var index = 0; index < value.Length; index++)
        {
            if (index is not 4 and not 7 && !char.IsAsciiDigit(value[index]))
            {
                return false;
            }
        }

        return DateOnly.TryParseExact(
            value,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
    }

    /// <summary>Reads a grade record without throwing and reports every error of the record.</summary>
    internal static ImportGradeRecord? ReadRecord(
        int number,
        string? dateText,
        string? subject,
        int? grade,
        string? externalId,
        string? comment,
        Action<ImportError> report,
        List<ImportRow> rows,
        bool otherNull = false)
    {
        var valid = true;
        // Each failed check clears valid and reports its own error without returning, so one
        // record can yield several errors.
        void Error(string code, string message)
        {
            valid = false;
            report(new ImportError(number, code, message));
        }

        // otherNull lets the caller flag a U+0000 found in a field that is not passed to this
        // method.
        if (otherNull || dateText?.Contains('\0') == true || subject?.Contains('\0') == true
            || externalId?.Contains('\0') == true || comment?.Contains('\0') == true)
        {
            Error("null_character", "Text fields must not contain U+0000.");
        }

        var dateValid = TryParseDate(dateText, out var date);
        if (!dateValid)
        {
            Error("invalid_date", "Expected a date in YYYY-MM-DD format.");
        }
        if (string.IsNullOrWhiteSpace(subject))
        {
            Error("empty_subject", "The subject must not be empty.");
        }
        if (grade is not { } gradeValue || !GradeScale.IsValid(gradeValue))
        {
            Error("invalid_grade", "Expected an integer grade from 1 to 5.");
        }

        // An empty external ID becomes null, so ValidateBatch treats it as missing and never
        // groups it as a duplicate.
        externalId = externalId is "" ? null : externalId;
        // A row is added even for invalid records, with a null date when parsing failed, so batch
        // checks still see its line number and ID.
        rows.Add(new ImportRow(number, dateValid ? date : null, externalId));
        // The null-forgiving subject and grade.Value rely on valid being true, which means both
        // checks passed.
        return valid
            ? new ImportGradeRecord(number, date, subject!, grade!.Value, externalId, comment is "" ? null : comment)
            : null;
    }

    internal static List<ImportError> ValidateBatch(ImportRequest request, IReadOnlyList<ImportRow> rows)
    {
        var errors = new List<ImportError>();
        ValidateBatch(request, rows, errors.Add);
        return errors;
    }

    /// <summary>Validates a file before changes, including batch-wide external-ID properties.</summary>
    internal static void ValidateBatch(ImportRequest request, IReadOnlyList<ImportRow> rows, Action<ImportError> report, Action? check = null)
    {
        // Rows are grouped by external ID using ordinal comparison, and check is invoked during
        // grouping, for each group and for each reported row, so the caller can run its own check
        // at every step.
        foreach (var duplicate in rows.ToLookup(row =>
        {
            check?.Invoke();
            return row.ExternalId;
        }, StringComparer.Ordinal))
        {
            check?.Invoke();
            if (!string.IsNullOrEmpty(duplicate.Key) && duplicate.Count() >= 2)
            {
                foreach (var row in duplicate)
                {
                    check?.Invoke();
                    report(new ImportError(row.LineNumber, "duplicate_external_id", "This external ID occurs more than once in the input."));
                }
            }
        }

        if (request.Mode == ImportMode.Full)
        {
            foreach (var row in rows)
            {
                check?.Invoke();
                if (string.IsNullOrEmpty(row.ExternalId))
                {
                    report(new ImportError(row.LineNumber, "missing_external_id", "A full import requires an external ID for every record."));
                }
                // Rows whose date failed to parse are skipped here because invalid_date was
                // already reported, and both period bounds are inclusive.
                if (row.Date is { } date && (date < request.From || date > request.To))
                {
                    report(new ImportError(row.LineNumber, "outside_period", $"The record date must be within {request.From:yyyy-MM-dd}..{request.To:yyyy-MM-dd}."));
                }
            }
        }
    }
}
