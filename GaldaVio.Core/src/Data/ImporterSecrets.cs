/*
 * Encrypts importer secrets and stores them in SQLite. PBKDF2-SHA256 turns a PIN and a salt into a
 * key. AES-GCM seals each secret under a fresh random nonce, with associated data that ties the
 * ciphertext to a source id and a name, so a payload moved to another row fails to decrypt. A
 * stored payload is a version byte, then the nonce, the tag and the ciphertext. Read, Write and
 * ReadAll only move these opaque payloads in and out of the importer_secrets table.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

internal static class ImporterSecrets
{
    internal const int SaltSize = 16;

    private const int Iterations = 600_000;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const byte Version = 1;
    /// <summary>
    /// The header is 1 + 12 + 16 = 29 bytes, so a 5-byte secret is stored as 34 bytes.
    /// </summary>
    private const int HeaderSize = 1 + NonceSize + TagSize;
    /// <summary>
    /// The trailing NUL separates this prefix from the source id written after it in the associated
    /// data.
    /// </summary>
    private static ReadOnlySpan<byte> Domain => "GaldaVio.PluginSecret.v1\0"u8;

    internal static byte[] DeriveKey(ReadOnlySpan<char> pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

    internal static byte[] Encrypt(byte[] key, long sourceId, string name,
        ReadOnlySpan<byte> plaintext)
    {
        // GCM ciphertext is as long as the plaintext, so the buffer needs only the header on top.
        var result = new byte[HeaderSize + plaintext.Length];
        result[0] = Version;
        var nonce = result.AsSpan(1, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        // The tag goes into bytes 13 to 28, and the ciphertext follows from byte 29, after the
        // nonce that was filled first.
        aes.Encrypt(nonce, plaintext, result.AsSpan(HeaderSize), result.AsSpan(1 + NonceSize, TagSize),
            AssociatedData(sourceId, name));
        return result;
    }

    internal static byte[] Decrypt(byte[] key, long sourceId, string name, byte[] payload)
    {
        // Payloads shorter than the header, or with another version byte, are rejected before any
        // cipher is built.
        if (payload.Length < HeaderSize || payload[0] != Version)
            throw new CryptographicException("Unsupported or damaged importer secret.");
        var result = new byte[payload.Length - HeaderSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // The tag check fails if the key, the nonce, the ciphertext, or the source id and name
            // given here differ from those given to Encrypt.
            aes.Decrypt(payload.AsSpan(1, NonceSize), payload.AsSpan(HeaderSize),
                payload.AsSpan(1 + NonceSize, TagSize), result, AssociatedData(sourceId, name));
            // The result is discarded; this call only checks the bytes as text, and a
            // DecoderFallbackException is turned into a CryptographicException below.
            PluginJson.Utf8.GetCharCount(result);
            // Decrypted secrets that contain a NUL byte are refused.
            if (result.AsSpan().Contains((byte)0))
                throw new CryptographicException("Invalid stored importer secret.");
            return result;
        }
        catch (DecoderFallbackException)
        {
            // The plaintext is wiped on every failure path before the exception leaves.
            CryptographicOperations.ZeroMemory(result);
            throw new CryptographicException("Invalid stored importer secret.");
        }
        catch { CryptographicOperations.ZeroMemory(result); throw; }
    }

    private static byte[] AssociatedData(long sourceId, string name)
    {
        // The layout is the domain, an 8-byte big-endian source id, then the UTF-8 name, so a
        // 3-byte name adds 11 bytes after the domain.
        var bytes = new byte[Domain.Length + sizeof(long) + PluginJson.Utf8.GetByteCount(name)];
        Domain.CopyTo(bytes);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(Domain.Length), sourceId);
        PluginJson.Utf8.GetBytes(name, bytes.AsSpan(Domain.Length + sizeof(long)));
        return bytes;
    }

    internal static string AssociatedName(string importerId, string name) =>
        importerId + '\0' + name;

    internal static byte[]? Read(SqliteConnection connection, SqliteTransaction? tx,
        long sourceId, string importerId, string name, bool? managed = null)
    {
        using var command = SqliteDatabase.Command(connection,
            """
            SELECT payload FROM importer_secrets WHERE source_id = $id AND importer_key = $importer AND name = $name
                AND ($managed IS NULL OR managed = $managed);
            """, tx, ("$id", sourceId), ("$name", name), ("$importer", importerId),
            ("$managed", managed));
        // Returns null when no row matches; a non-null managed value limits the match to rows with
        // that flag.
        return (byte[]?)command.ExecuteScalar();
    }

    internal static void Write(SqliteConnection connection, SqliteTransaction? tx, long sourceId,
        string importerId, string name, byte[] payload, bool? managed = null)
    {
        // New rows default managed to 0. On conflict, a null managed keeps the stored flag. The
        // WHERE skips the update when managed is false but the existing row is managed.
        using var command = SqliteDatabase.Command(connection,
            """
            INSERT INTO importer_secrets (source_id, importer_key, name, payload, managed)
                VALUES ($id, $importer, $name, $payload, coalesce($managed, 0))
            ON CONFLICT (source_id, importer_key, name) DO UPDATE
                SET payload = excluded.payload, managed = coalesce($managed, importer_secrets.managed)
                WHERE $managed IS NOT 0 OR importer_secrets.managed = 0;
            """, tx, ("$id", sourceId), ("$name", name), ("$importer", importerId),
            ("$payload", payload), ("$managed", managed));
        // A skipped conflict update affects zero rows, and that is reported as an error.
        if (command.ExecuteNonQuery() != 1)
            throw new CryptographicException("Importer secret was not written.");
    }

    internal static List<(long SourceId, string ImporterId, string Name, byte[] Payload)> ReadAll(
        SqliteConnection connection, SqliteTransaction? tx)
    {
        using var command = SqliteDatabase.Command(connection,
            "SELECT source_id, importer_key, name, payload FROM importer_secrets ORDER BY source_id, importer_key, name;", tx);
        using var reader = command.ExecuteReader();
        // Rows come back still encrypted, ordered by source id, importer key and name.
        var rows = new List<(long, string, string, byte[])>();
        while (reader.Read())
            rows.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                reader.GetFieldValue<byte[]>(3)));
        return rows;
    }
}
