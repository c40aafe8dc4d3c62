/*
 * Checks a marks response and turns it into MeshMark records. MeshMarks.Read requires a root
 * holding a payload array with no pagination-style keys and at most 20000 entries. A first pass
 * requires every element to be an object with a unique, non-blank id. A second pass checks each
 * mark's grade type and scale against a MarkSchema, its single-digit 1 to 5 value, its date within
 * the period and its text fields. Any failure throws MeshError with a code and a detail, so Read
 * either returns every mark or none.
 */
using System.Text.Json;
namespace GaldaVio.MeshImporter;
internal sealed record MeshMark(string ExternalId, DateOnly Date, string Subject, int Grade, string Comment);
internal sealed class MarkSchema(params MarkSchema.Rule[] rules)
{
    internal sealed record Rule(string TypeField, JsonElement Type, string ScaleField, JsonElement Scale)
    {
        /// <summary>
        /// Parses JSON literal text into the expected element, so "false" becomes a False element
        /// and "\"five\"" becomes a String element.
        /// </summary>
        internal Rule(string typeField, string type, string scaleField, string scale)
            : this(typeField, JsonSerializer.Deserialize<JsonElement>(type)!, scaleField, JsonSerializer.Deserialize<JsonElement>(scale)!) { }
    }
    internal void RequireConfirmedGrade(JsonElement mark)
    {
        var type = MeshProtocol.Field(mark, "type");
        var scale = MeshProtocol.Field(mark, "scale");
        // A mark carrying "type" is matched only against rules keyed on "type"; without it the
        // code falls back to "is_point", and scale falls back the same way to
        // "original_grade_system_type".
        var typeField = type.ValueKind == JsonValueKind.Undefined ? "is_point" : "type";
        var scaleField = scale.ValueKind == JsonValueKind.Undefined ? "original_grade_system_type" : "scale";
        // Rules are filtered on type first, so anyType tells a known type with a wrong scale apart
        // from a type no rule covers. For example, with Production, is_point=false plus a scale
        // other than "five" gives unsupported_grade_scale.
        var matches = rules.Where(rule => rule.TypeField == typeField && Matches(MeshProtocol.Field(mark, typeField), rule.Type));
        var anyType = false;
        foreach (var rule in matches)
        {
            anyType = true;
            if (rule.ScaleField == scaleField && Matches(MeshProtocol.Field(mark, scaleField), rule.Scale)) return;
        }
        throw new MeshError("fetch_failed", anyType ? "unsupported_grade_scale" : "unsupported_grade_type");
    }
    /// <summary>
    /// Value kinds must agree. Strings compare by decoded value, so escaped and plain spellings are
    /// equal. Other kinds compare by raw text, so 5 and 5.0 differ.
    /// </summary>
    static bool Matches(JsonElement value, JsonElement expected) => value.ValueKind == expected.ValueKind
        && (value.ValueKind == JsonValueKind.String ? value.ValueEquals(expected.GetString()!) : value.GetRawText() == expected.GetRawText());
    internal static MarkSchema Production { get; } = new(new Rule("is_point", "false", "original_grade_system_type", "\"five\""));
}
internal static class MeshMarks
{
    internal static List<MeshMark> Read(JsonElement root, MeshPeriod period, MarkSchema schema, CancellationToken token)
    {
        var payload = MeshProtocol.Field(root, "payload");
        if (payload.ValueKind != JsonValueKind.Array) throw new MeshError("invalid_response", "marks_shape_changed");
        // Any pagination-like key fails the import, so a partial page is never taken as the full
        // set of marks.
        if (root.EnumerateObject().Any(p => p.Name is "total" or "count" or "limit" or "links" or "offset" or "cursor" or "next" or "page" or "meta" or "has_more" or "pagination" or "truncated"))
            throw new MeshError("fetch_failed", "pagination_detected");
        if (!MeshProtocol.Only(root, "payload")) throw new MeshError("invalid_response", "marks_shape_changed");
        if (payload.GetArrayLength() > 20_000) throw new MeshError("fetch_failed");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every id is checked before any record is built, so a duplicate late in the array fails
        // before grade or date checks run.
        foreach (var mark in payload.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            if (mark.ValueKind != JsonValueKind.Object) throw new MeshError("invalid_response", "marks_shape_changed");
            var externalId = ScalarId(MeshProtocol.Field(mark, "id"));
            if (string.IsNullOrWhiteSpace(externalId) || externalId.Contains('\0')) throw new MeshError("fetch_failed", "missing_mark_id");
            if (!seen.Add(externalId)) throw new MeshError("fetch_failed", "duplicate_mark_id");
        }
        var marks = new List<MeshMark>(payload.GetArrayLength());
        foreach (var item in payload.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            var value = MeshProtocol.Field(item, "value");
            // A numeric 5 yields raw text "5", while 4.0 yields "4.0", which fails the length
            // check below.
            var raw = value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null };
            // The schema check runs before the value check, so a mark on an unsupported scale
            // reports the scale even if its value looks like 1 to 5.
            schema.RequireConfirmedGrade(item);
            // Only one digit from '1' to '5' passes; "10" or "0" is rejected, and '4' becomes
            // grade 4 by subtracting '0'.
            if (raw is not { Length: 1 } || raw[0] is < '1' or > '5') throw new MeshError("fetch_failed", "unsupported_grade_scale");
            if (!MeshPeriod.TryDate(MeshProtocol.Text(item, "date"), out var date)) throw new MeshError("invalid_response", "marks_shape_changed");
            // Both period bounds are inclusive.
            if (date < period.From || date > period.To) throw new MeshError("fetch_failed", "out_of_period");
            var subject = MeshProtocol.Text(item, "subject_name");
            var comment = MeshProtocol.Text(item, "comment");
            if (string.IsNullOrWhiteSpace(subject) || subject.Contains('\0') || MeshProtocol.Field(item, "comment").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.String) || comment?.Contains('\0') == true) throw new MeshError("invalid_response", "marks_shape_changed");
            // The first pass already guarantees this id is non-null and unique.
            marks.Add(new(ScalarId(MeshProtocol.Field(item, "id"))!, date, subject, raw[0] - '0', comment!));
        }
        return marks;
    }
    internal static string? ScalarId(JsonElement field)
    {
        if (field.ValueKind == JsonValueKind.String) return field.GetString();
        if (field.ValueKind != JsonValueKind.Number) return null;
        var raw = field.GetRawText();
        // A number is kept only if its raw text is ASCII digits with optional leading minus signs,
        // so 1.5 or 1e3 give null.
        return raw.TrimStart('-').All(char.IsAsciiDigit) ? raw : null;
    }
}
