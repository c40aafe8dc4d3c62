/*
 * Holds the importer's coded exception, whose message is the code itself, and the access and
 * refresh token pair bound to its JSON property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace GaldaVio.MeshImporter;
internal sealed class MeshError : Exception { public MeshError(string code, string? detail = null) : base(code) => (Code, Detail) = (code, detail); public string Code { get; } public string? Detail { get; } }
internal sealed record Tokens(
    [property: JsonPropertyName("mesh_access_token")] string Access,
    [property: JsonPropertyName("mesh_refresh_token")] string Refresh)
{
    /// <summary>
    /// Accepts text only if it is non-blank, has no control characters and is at most 16384 bytes
    /// once UTF-8 encoded.
    /// </summary>
    internal static bool Valid(string? text) => !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl) && System.Text.Encoding.UTF8.GetByteCount(text) <= 16 * 1024;
}
