/*
 * Creates, opens and checks the application's SQLite database. Every connection comes from
 * Connect, which turns on foreign keys and recursive triggers and refuses the connection if either
 * does not read back as 1. A new database gets the embedded schema script, the singleton settings
 * row and user_version 1 in a single transaction. Opening an existing file checks that version,
 * compares every schema object with a reference built from the same script in a scratch in-memory
 * database, and runs integrity and foreign-key checks. Command is the shared helper that builds
 * commands with an optional transaction and parameters.
 */
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

/// <summary>Creates, opens, and validates the single local SQLite source of truth.</summary>
internal static class SqliteDatabase
{
    internal const int SchemaVersion = 1;
    /// <summary>
    /// Built lazily, once per process, the first time Validate needs it; the scratch connection is
    /// disposed after its schema is read.
    /// </summary>
    private static readonly Lazy<Dictionary<(string Type, string Name), (string TableName, string Sql)>> ExpectedSchema =
        new(() =>
        {
            using var scratch = Connect(":memory:", SqliteOpenMode.Memory);
            ApplySchema(scratch);
            return ReadSchema(scratch);
        });

    internal static SqliteConnection CreateFile(string path)
    {
        RequireAbsolutePath(path);
        // CreateNew throws if the file already exists, so an existing database is never
        // overwritten; the empty file is then initialized.
        File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None).Dispose();
        return InitializeAndReturn(Connect(path, SqliteOpenMode.ReadWrite));
    }

    internal static SqliteConnection CreateInMemory() =>
        InitializeAndReturn(Connect(":memory:", SqliteOpenMode.Memory));

    /// <summary>Opens an existing current-generation database and leaves it unchanged.</summary>
    internal static SqliteConnection OpenFile(string path)
    {
        RequireAbsolutePath(path);
        try
        {
            // A read-only probe checks the version before any read-write open.
            using var probe = Connect(path, SqliteOpenMode.ReadOnly);
            RequireCurrentVersion(probe);
        }
        catch (SqliteException error) when (error.SqliteExtendedErrorCode == 776)
        {
        }

        // Validate checks the version again on this connection, so the read-write open is still
        // checked when the probe's exception was ignored.
        var connection = Connect(path, SqliteOpenMode.ReadWrite);
        try
        {
            Validate(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    internal static SqliteConnection Connect(
        string dataSource,
        SqliteOpenMode mode,
        SqliteCacheMode cache = SqliteCacheMode.Private)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dataSource,
            Mode = mode,
            Cache = cache,
            ForeignKeys = true,
            Pooling = false
        }.ToString());
        try
        {
            connection.Open();
            // Recursive triggers are a per-connection setting, so every new connection sets them
            // here.
            using var pragma = Command(connection, "PRAGMA recursive_triggers = ON;");
            pragma.ExecuteNonQuery();
            using var foreignKeys = Command(connection, "PRAGMA foreign_keys;");
            using var recursiveTriggers = Command(connection, "PRAGMA recursive_triggers;");
            if (foreignKeys.ExecuteScalar() is not (long and 1) || recursiveTriggers.ExecuteScalar() is not (long and 1))
                throw new InvalidOperationException("SQLite requires foreign keys and recursive triggers.");
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    internal static void InitializeNew(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        using var empty = Command(
            connection, "SELECT count(*) FROM main.sqlite_schema;", transaction);
        // Refuses a nonzero user_version or any existing schema object, so only a blank database
        // is initialized.
        if (ReadVersion(connection, transaction) != 0 || empty.ExecuteScalar() is not (long and 0))
            throw new InvalidOperationException("Only a new empty SQLite database can be initialized.");
        ApplySchema(connection, transaction);
        using (var settings = Command(connection, "INSERT INTO main.settings (id) VALUES (1);", transaction))
            settings.ExecuteNonQuery();
        using (var version = Command(connection, $"PRAGMA main.user_version = {SchemaVersion};", transaction))
            version.ExecuteNonQuery();
        // The checks run before commit, so a failure leaves nothing written.
        CheckIntegrity(connection, transaction);
        transaction.Commit();
    }

    internal static void Validate(SqliteConnection connection)
    {
        // Every check reads the same snapshot within this deferred transaction.
        using var transaction = connection.BeginTransaction(deferred: true);
        RequireCurrentVersion(connection, transaction);
        CheckSchema(connection, transaction);
        CheckIntegrity(connection, transaction);
        transaction.Commit();
    }

    private static SqliteConnection InitializeAndReturn(SqliteConnection connection)
    {
        // On failure the connection is disposed before the exception is rethrown, so callers never
        // receive a half-initialized connection.
        try { InitializeNew(connection); return connection; }
        catch { connection.Dispose(); throw; }
    }

    private static void RequireCurrentVersion(
        SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var found = ReadVersion(connection, transaction);
        if (found != SchemaVersion)
            throw new NotSupportedException(
                $"Unsupported SQLite schema version {found}; expected {SchemaVersion}.");
    }

    private static long ReadVersion(
        SqliteConnection connection, SqliteTransaction? transaction)
    {
        using var command = Command(connection, "PRAGMA main.user_version;", transaction);
        return (long)command.ExecuteScalar()!;
    }

    private static void ApplySchema(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var stream = typeof(SqliteDatabase).Assembly.GetManifestResourceStream(
            "GaldaVio.Core.Data.SchemaV1.sql") ?? throw new InvalidOperationException("SQLite schema resource is missing.");
        using var reader = new StreamReader(stream);
        using var command = Command(connection, reader.ReadToEnd(), transaction);
        command.ExecuteNonQuery();
    }

    private static void CheckSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        var expected = ExpectedSchema.Value;
        var actual = ReadSchema(connection, transaction);
        // Every expected object must exist with identical SQL text.
        foreach (var (key, definition) in expected)
        {
            if (!actual.TryGetValue(key, out var actualDefinition))
                throw new InvalidDataException($"SQLite schema is missing {key.Type} '{key.Name}'.");
            if (actualDefinition != definition)
                throw new InvalidDataException(
                    $"SQLite schema has a different definition for {key.Type} '{key.Name}'.");
        }
        // Any extra table, index, view or trigger also fails validation.
        foreach (var key in actual.Keys)
        {
            if (!expected.ContainsKey(key))
                throw new InvalidDataException($"SQLite schema has an unexpected {key.Type} '{key.Name}'.");
        }
    }

    private static Dictionary<(string Type, string Name), (string TableName, string Sql)> ReadSchema(
        SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = Command(connection, """
            SELECT type, name, tbl_name, sql FROM main.sqlite_schema
            WHERE name NOT GLOB 'sqlite_*';
            """, transaction);
        using var reader = command.ExecuteReader();
        var result = new Dictionary<(string Type, string Name), (string TableName, string Sql)>();
        while (reader.Read())
            result.Add((reader.GetString(0), reader.GetString(1)),
                (reader.GetString(2), reader.GetString(3).Replace("\r\n", "\n", StringComparison.Ordinal)));
        return result;
    }

    private static void CheckIntegrity(SqliteConnection connection, SqliteTransaction transaction)
    {
        using (var command = Command(
                   connection, "PRAGMA main.integrity_check;", transaction))
        using (var reader = command.ExecuteReader())
        {
            // Success means exactly one row reading "ok"; any other first row or any extra row
            // fails.
            if (!reader.Read() || reader.GetString(0) != "ok" || reader.Read())
                throw new InvalidDataException("SQLite integrity_check failed.");
        }
        using (var command = Command(
                   connection, "PRAGMA main.foreign_key_check;", transaction))
        using (var reader = command.ExecuteReader())
        {
            // Any returned row is a foreign-key violation.
            if (reader.Read()) throw new InvalidDataException("SQLite foreign_key_check failed.");
        }
        using var settings = Command(
            connection, "SELECT id FROM main.settings;", transaction);
        using var rows = settings.ExecuteReader();
        // Requires exactly one settings row, with id 1.
        if (!rows.Read() || rows.GetInt64(0) != 1 || rows.Read())
            throw new InvalidDataException(
                "SQLite database is missing its singleton settings row or has invalid settings.");
    }

    internal static SqliteCommand Command(
        this SqliteConnection connection,
        string sql,
        SqliteTransaction? transaction = null,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static void RequireAbsolutePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Relative paths are refused so that the file location does not depend on the current
        // directory.
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute SQLite file path is required.", nameof(path));
    }
}
