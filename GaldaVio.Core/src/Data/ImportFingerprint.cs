/*
 * Computes a SHA-256 hex digest over the settings delay value and every row of a fixed list of
 * tables, all read through the caller's connection and transaction. Capture hashes the delay value
 * first, then AddTable walks each table in list order and rowid order. Each value is turned into
 * type-tagged text by ValueText and passed to Add, which prefixes its UTF-8 byte length so
 * neighbouring values cannot run together. An optional checkpoint callback runs before each table
 * and before each row.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

/// <summary>Canonical, transaction-local SHA-256 fingerprint of the durable import state.</summary>
internal static class ImportFingerprint
{
    /// <summary>
    /// The order of this list is part of the digest, so reordering, adding or removing a name
    /// changes every fingerprint; the names are put straight into SQL text, not passed as
    /// parameters.
    /// </summary>
    private static readonly string[] Tables =
    [
        "sources", "subjects", "subject_aliases", "marks", "source_records", "observations",
        "mark_merges", "mark_merge_members", "mark_matches", "mark_revisions", "operations"
    ];

    internal static string Capture(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Action? checkpoint = null)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var settings = SqliteDatabase.Command(
                   connection, "SELECT delay_days FROM settings WHERE id = 1;", transaction))
        {
            // With no settings row, ExecuteScalar returns null and the literal text "null" is
            // hashed.
            Add(hash, settings.ExecuteScalar()?.ToString() ?? "null");
        }

        // Fixed list: table order, row physical/key order, then every returned value in a
        // length-prefixed type-tagged canonical form.
        foreach (var table in Tables)
            AddTable(connection, transaction, hash, table, checkpoint);

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void AddTable(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IncrementalHash hash,
        string table,
        Action? checkpoint)
    {
        // The callback runs before any of this table is read, and again before each row at the
        // loop below.
        checkpoint?.Invoke();
        Add(hash, table);
        using var command = SqliteDatabase.Command(
            connection, $"SELECT * FROM {table} ORDER BY rowid;", transaction);
        using var rows = command.ExecuteReader();
        var rowCount = 0;
        while (rows.Read())
        {
            checkpoint?.Invoke();
            // The per-row index and the closing count mark row boundaries, so the same values
            // split across different rows give a different digest.
            Add(hash, $"row:{rowCount}");
            for (var i = 0; i < rows.FieldCount; i++)
                Add(hash, ValueText(rows.GetValue(i)));
            rowCount++;
        }
        Add(hash, $"count:{rowCount}");
    }

    /// <summary>
    /// Type tags keep the integer 5 ("i:5") apart from the text "5" ("s:5"); any other type, such
    /// as a double, falls to "o:" with its interpolated text.
    /// </summary>
    private static string ValueText(object value) => value switch
    {
        DBNull => "null",
        string text => "s:" + text,
        long number => $"i:{number}",
        byte[] bytes => "b:" + Convert.ToHexString(bytes),
        _ => $"o:{value}"
    };

    /// <summary>
    /// Example: "ab" appends the bytes 02 00 00 00 61 62, so "ab" then "c" cannot hash like "a"
    /// then "bc".
    /// </summary>
    private static void Add(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[sizeof(int)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }
}
