/*
 * Helpers for reading plugin JSON. Parse decodes the bytes as strict UTF-8, so malformed bytes
 * throw before JSON parsing, and it refuses duplicate property names. The accessors return default
 * or null for the wrong kind, so callers can chain Field and Text and check the result once.
 */
namespace GaldaVio.Core.Import;

using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using CsvHelper;
using GaldaVio;

/// <summary>Applies the versioned framed JSON exchange with a plugin process.</summary>
internal static class PluginJson
{
    /// <summary>
    /// No byte order mark is emitted, and invalid bytes throw instead of being replaced.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(false, true);
    internal const int Version = 1;

    /// <summary>
    /// The character count is discarded; the call exists only for its decoding check.
    /// </summary>
    internal static JsonDocument Parse(ReadOnlyMemory<byte> bytes)
    { Utf8.GetCharCount(bytes.Span); return JsonDocument.Parse(bytes, new() { AllowDuplicateProperties = false }); }
    internal static JsonElement Field(this JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? value : default;
    internal static string? Text(this JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    internal static int? Integer(this JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var item) ? item : null;
    internal static bool Only(this JsonElement value, params string[] names) => value.ValueKind == JsonValueKind.Object &&
        value.EnumerateObject().All(property => names.Contains(property.Name));
    internal static bool NonBlank(string? text) => !string.IsNullOrWhiteSpace(text) && !text.Contains('\0');
    /// <summary>
    /// A namespace is 1 to 64 characters of lowercase ASCII letters, digits, dash, dot or
    /// underscore, starting with a letter or digit.
    /// </summary>
    internal static bool IsIdentityNamespace(string? text) => text is [var first, ..] && text.Length <= 64 &&
        (char.IsAsciiLetterLower(first) || char.IsAsciiDigit(first)) && text.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch is '-' or '.' or '_');
    /// <summary>
    /// Child ids allow 1 to 128 ASCII letters, digits, dashes or underscores, with no dots.
    /// </summary>
    internal static bool IsChildId(string? text) => text is [_, ..] && text.Length <= 128 &&
        text.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');

}
