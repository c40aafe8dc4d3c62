/*
 * Defines plugin authorization messages and PluginSecretPair, which reads two named secret strings
 * from a JSON value and holds them as UTF-8 byte arrays. Read takes the field names from
 * auth.Secrets, requires the value to pass the Only check for exactly those names, and decodes
 * each field. Temporary buffers and a half-read first value are zeroed on failure paths. Dispose
 * zeroes both arrays, so the owner must dispose the pair after use.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GaldaVio.Core.Import;

public abstract record PluginAuthorizationUpdate;

public sealed record PluginQrChallenge(DateTimeOffset ExpiresAt, int Size, string Modules) : PluginAuthorizationUpdate;

public sealed record PluginAuthorizationStatus(string State) : PluginAuthorizationUpdate;

public sealed record PluginChildChoice(string Id, string Label);

/// <summary>An outcome that must be shown even when exporting or saving an issued temp package fails.</summary>
public sealed record PluginAuthorizationResult(PluginImportError? Error = null, string? ErrorDetail = null);

internal sealed class PluginSecretPair(byte[] first, byte[] second) : IDisposable
{
    internal byte[][] Values { get; } = [first, second];

    internal static bool IsValidValue(ReadOnlySpan<byte> bytes)
    {
        // Accepts 1 to 16384 bytes of well-formed UTF-8 with no control characters; a value
        // containing a tab or an invalid byte sequence fails.
        if (bytes.Length is 0 or > 16384)
        {
            return false;
        }

        while (!bytes.IsEmpty)
        {
            if (Rune.DecodeFromUtf8(bytes, out var rune, out var consumed) != OperationStatus.Done ||
                Rune.IsControl(rune))
            {
                return false;
            }
            bytes = bytes[consumed..];
        }

        return true;
    }

    internal static PluginSecretPair? Read(JsonElement value, PluginAuthorization auth)
    {
        var names = auth.Secrets;
        if (!PluginJson.Only(value, [names[0], names[1]]))
        {
            return null;
        }

        var first = ReadValue(PluginJson.Field(value, names[0]));
        if (first is null)
        {
            return null;
        }
        // If second stays null, because ReadValue returned null or threw, the finally block zeroes
        // first since no pair will own it.
        byte[]? second = null;
        try
        {
            second = ReadValue(PluginJson.Field(value, names[1]));
            return second is null ? null : new PluginSecretPair(first, second);
        }
        finally
        {
            if (second is null)
            {
                CryptographicOperations.ZeroMemory(first);
            }
        }
    }

    private static byte[]? ReadValue(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // The raw UTF-8, quotes included, is re-read so that CopyString unescapes directly into a
        // byte buffer; the unescaped length never exceeds ValueSpan's length, so the buffer is
        // large enough.
        var reader = new Utf8JsonReader(JsonMarshal.GetRawUtf8Value(value));
        reader.Read();
        var buffer = new byte[reader.ValueSpan.Length];
        try
        {
            var decoded = buffer.AsSpan(0, reader.CopyString(buffer));
            // Valid bytes are copied into an exact-size array, and the possibly larger buffer is
            // zeroed in the finally block either way.
            return IsValidValue(decoded) ? decoded.ToArray() : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    public void Dispose()
    {
        foreach (var value in Values)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }
}
