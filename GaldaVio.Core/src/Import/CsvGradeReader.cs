using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace GaldaVio.Core.Import;

/// <summary>
/// Reads grades from a CSV file in the form the CSV export writes: UTF-8 (a byte order mark is
/// optional), semicolons between fields, and a header row naming date, subject and grade, and
/// optionally external_id and comment. Other columns are ignored, so an exported marks.csv reads
/// back. Every row goes through ImportValidation.ReadRecord, so each row reports all its errors.
/// </summary>
public static class CsvGradeReader
{
    private static readonly string[] Required = ["date", "subject", "grade"];
    /// <summary>First characters that make a spreadsheet read a field as a formula; the export
    /// writes such text after an apostrophe.</summary>
    internal const string FormulaStart = "=+-@\t\r";

    public static GradeReadResult Read(Stream input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var records = new List<ImportGradeRecord>();
        var errors = new List<ImportError>();
        var rows = new List<ImportRow>();
        // An encoding with a preamble makes the reader skip a leading byte order mark; the second
        // argument makes invalid bytes throw.
        using var reader = new StreamReader(input, new UTF8Encoding(true, true), detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = ";",
            MissingFieldFound = null,
            DetectColumnCountChanges = false,
        });
        try
        {
            if (!csv.Read() || !csv.ReadHeader() || csv.HeaderRecord is not { } header
                || header.Distinct(StringComparer.Ordinal).Count() != header.Length
                || Required.Any(name => !header.Contains(name, StringComparer.Ordinal)))
            {
                errors.Add(new ImportError(1, "invalid_header", "The header must name the date, subject and grade columns once each."));
            }
            else
            {
                var hasExternalId = header.Contains("external_id");
                var hasComment = header.Contains("comment");
                // Text fields lose the apostrophe that the export puts before a formula character.
                string? Text(string name) { var text = csv.GetField(name); return text is ['\'', var first, ..] && FormulaStart.Contains(first) ? text[1..] : text; }
                while (csv.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = csv.Parser.Row;
                    var grade = csv.GetField("grade");
                    var record = ImportValidation.ReadRecord(
                        line,
                        csv.GetField("date"),
                        Text("subject"),
                        int.TryParse(grade, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null,
                        hasExternalId ? Text("external_id") : null,
                        hasComment ? Text("comment") : null,
                        errors.Add,
                        rows,
                        otherNull: csv.Parser.Record?.Any(field => field.Contains('\0')) == true);
                    if (record is not null) records.Add(record);
                }
            }
            // The rest of the input is read, so a hash over the stream covers the whole file.
            reader.ReadToEnd();
        }
        catch (Exception error) when (error is CsvHelperException or DecoderFallbackException)
        {
            errors.Add(new ImportError(csv.Parser.Row, "invalid_file", "The file is not readable UTF-8 CSV."));
        }
        return new GradeReadResult(records, errors, rows);
    }
}
