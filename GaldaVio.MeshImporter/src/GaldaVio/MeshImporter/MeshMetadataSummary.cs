/*
 * Counts marks by a fingerprint of five metadata fields, each reduced to a fixed bucket label, in
 * an ordinally sorted map. Unexpected values collapse to labels such as other_string, so the
 * summary never carries a mark's own text or numbers.
 */
using System.Text.Json;
namespace GaldaVio.MeshImporter;
internal static class MeshMetadataSummary
{
    internal const string FileName = "mesh-metadata-summary.txt";
    static readonly string[] Fields = ["type", "scale", "original_grade_system_type", "is_point", "is_exam"];
    internal static SortedDictionary<string, int> Describe(JsonElement payload, CancellationToken token)
    {
        var rows = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // A key looks like "type=missing scale=missing original_grade_system_type=string_five
        // is_point=false is_exam=missing", and identical keys increase one count.
        foreach (var mark in payload.EnumerateArray()) { token.ThrowIfCancellationRequested(); var key = string.Join(" ", Fields.Select(field => field + "=" + Bucket(MeshProtocol.Field(mark, field)))); rows[key] = rows.GetValueOrDefault(key) + 1; }
        return rows;
    }
    /// <summary>
    /// Only the listed values get their own labels; any other number or string falls to
    /// other_number or other_string.
    /// </summary>
    internal static string Bucket(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined => "missing", JsonValueKind.True => "true", JsonValueKind.False => "false", JsonValueKind.Null => "null", JsonValueKind.Object => "object", JsonValueKind.Array => "array",
        JsonValueKind.Number => value.GetRawText() switch { "5" => "number_5", "10" => "number_10", "100" => "number_100", _ => "other_number" },
        JsonValueKind.String => value.GetString() switch { "mark" => "string_mark", "exam" => "string_exam", "average" => "string_average", "five" => "string_five", "FIVE" => "string_upper_five", "5" => "string_5", "five_point" => "string_five_point", "Пятибалльная" => "string_ru_five_point", "" => "empty_string", _ => "other_string" },
        _ => "other"
    };
}
