/*
 * Guards a parent mode behind a four-digit PIN, which is stored in the settings row as a salted
 * PBKDF2 hash. It keeps an in-memory session with an inactivity timeout, plus a one-minute lockout
 * after five wrong PINs in a row. All session state is read and changed under sessionGate, and
 * CheckSession ends an expired session only when something queries it. Every entry and every
 * session end increments sessionToken, so callers capture a token before outside work and pass it
 * back later; token-checked methods refuse once it is stale. A successful entry also derives a key
 * for importer secrets from the PIN and a separate stored salt.
 */
using System.Security.Cryptography;
using GaldaVio.Core.Import;
using Microsoft.Data.Sqlite;

namespace GaldaVio.Core.Data;

/// <summary>Outcome of a parent-mode entry attempt.</summary>
public enum PinAttempt
{
    Success,
    Incorrect,
    PersistenceFailed,
    /// <summary>The desktop's name for a failed operation.</summary>
    Error = PersistenceFailed,
    Locked,
    NotConfigured
}

/// <summary>Persistent PIN, failure lockout, and monotonic inactivity timeout.</summary>
public sealed class ParentAccess
{
    /// <summary>
    /// Measured from the timestamp of the fifth consecutive failure; see LockoutRemaining.
    /// </summary>
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Written into every stored hash and checked in Verify, so changing it makes existing hashes
    /// throw InvalidDataException there.
    /// </summary>
    private const int Iterations = 210000;

    private readonly SqliteConnection connection;
    private readonly TimeProvider clock;
    /// <summary>
    /// Consecutive wrong PINs; reset by a correct PIN or when an expired lockout is read.
    /// </summary>
    private int failures;
    /// <summary>
    /// A TimeProvider timestamp, not a wall-clock time; null when no lockout is in force.
    /// </summary>
    private long? lockoutStarted;
    private long lastActivity;
    private bool unlocked;
    /// <summary>
    /// Generation counter: it rises on every Enter and EndSession, so any token captured earlier no
    /// longer matches.
    /// </summary>
    private long sessionToken;
    /// <summary>
    /// Importer-secret key owned by this object; it is zeroed whenever replaced or the session
    /// ends.
    /// </summary>
    private byte[]? secretKey;
    private readonly object sessionGate = new();
    /// <summary>
    /// Keyed by source id; the stored pairs are copies owned here and disposed when replaced or
    /// when the session ends.
    /// </summary>
    private readonly Dictionary<long, (string Key, PluginSecretPair Pair)> sessionPairs = [];

    internal ParentAccess(SqliteConnection connection, TimeProvider? clock = null)
    {
        this.connection = connection;
        this.clock = clock ?? TimeProvider.System;
        using var command = SqliteDatabase.Command(
            connection, "SELECT parent_timeout_minutes FROM settings WHERE id = 1;");
        // The timeout is read once here; the cast needs the settings row to hold a non-null
        // integer, and checked throws if it does not fit in an int.
        TimeoutMinutes = checked((int)(long)command.ExecuteScalar()!);
    }

    /// <summary>True when a non-empty-PIN hash has already been stored.</summary>
    public bool IsConfigured => ReadHash() is not null;

    /// <summary>Persisted inactivity timeout (1-60 minutes).</summary>
    public int TimeoutMinutes { get; private set; }

    /// <summary>Persists a new timeout; affects subsequent inactivity measurements.</summary>
    public void SetTimeoutMinutes(int minutes)
    {
        // The range is checked before the lock state, so a bad value throws
        // ArgumentOutOfRangeException even while locked.
        if (minutes is < 1 or > 60)
            throw new ArgumentOutOfRangeException(nameof(minutes));
        if (!IsUnlocked)
            throw new InvalidOperationException("Parent mode is locked.");

        using var tx = connection.BeginTransaction();
        using var command = SqliteDatabase.Command(
            connection, "UPDATE settings SET parent_timeout_minutes = $minutes WHERE id = 1;",
            tx, ("$minutes", minutes));
        command.ExecuteNonQuery();
        // The commit precedes the in-memory change, so a failed write leaves TimeoutMinutes
        // unchanged.
        tx.Commit();
        lock (sessionGate)
        {
            TimeoutMinutes = minutes;
            // Restarting the countdown means a shorter timeout does not end the session at once
            // just because more time has already passed.
            lastActivity = clock.GetTimestamp();
        }
    }

    /// <summary>Whether the local session is currently Parent mode.</summary>
    public bool IsUnlocked { get { lock (sessionGate) return CheckSession(); } }

    /// <summary>Monotonic session generation used to close lock/execution races.</summary>
    internal long SessionToken { get { lock (sessionGate) return sessionToken; } }

    /// <summary>Captures the active session before external plugin work begins.</summary>
    internal long? CaptureSession()
    {
        // Null when no session is open.
        lock (sessionGate) return CheckSession() ? sessionToken : null;
    }

    /// <summary>True only while timeout/lock has not advanced past the captured session.</summary>
    internal bool IsSessionActive(long token)
    {
        lock (sessionGate) return CheckSession() && sessionToken == token;
    }

    /// <summary>Remaining lockout, or zero when entry is currently allowed.</summary>
    public TimeSpan LockoutRemaining
    {
        get
        {
            lock (sessionGate)
            {
                if (lockoutStarted is not { } started)
                    return TimeSpan.Zero;
                // Example: a lockout that started 40 seconds ago returns 20 seconds.
                var remaining = Lockout - clock.GetElapsedTime(started);
                if (remaining > TimeSpan.Zero)
                    return remaining;
                // An expired lockout clears itself on read and resets failures, giving five fresh
                // attempts.
                lockoutStarted = null;
                failures = 0;
                return TimeSpan.Zero;
            }
        }
    }

    /// <summary>Hashes and stores the first PIN in the existing settings singleton.</summary>
    public bool TrySetInitialPin(string pin, string confirmation)
    {
        if (!Valid(pin) || pin != confirmation) return false;
        // The token is captured before the slow hashing so that Enter can refuse if a lock or
        // another entry happened meanwhile.
        var sessionGeneration = SessionToken;
        using var tx = connection.BeginTransaction();
        var salt = RandomNumberGenerator.GetBytes(16);
        using var command = SqliteDatabase.Command(connection, """
            UPDATE settings SET pin_hash = $hash, importer_secret_salt = $salt
            WHERE id = 1 AND pin_hash IS NULL AND NOT EXISTS (SELECT 1 FROM importer_secrets);
            """, tx, ("$hash", Hash(pin)), ("$salt", salt));
        // The WHERE clause matches no row once a hash exists or any importer secret is stored, so
        // a repeat call returns false and writes nothing.
        if (command.ExecuteNonQuery() != 1) return false;
        // Uses the new 16-byte salt saved in importer_secret_salt, separate from the salt embedded
        // in the hash string.
        byte[]? derived = ImporterSecrets.DeriveKey(pin.AsSpan(), salt);
        try
        {
            tx.Commit();
            Enter(sessionGeneration, ref derived);
            return true;
        }
        finally
        {
            // Zeroes the key unless Enter took ownership by setting the reference to null.
            ClearKey(ref derived);
        }
    }

    /// <summary>Checks the PIN; entry re-validates immediately before accepting success.</summary>
    public PinAttempt TryEnter(string pin)
    {
        // Checked before the hash is read, so attempts during lockout neither run PBKDF2 nor add
        // to the failure count.
        if (LockoutRemaining > TimeSpan.Zero) return PinAttempt.Locked;
        var sessionGeneration = SessionToken;
        if (ReadHash() is not { } stored) return PinAttempt.NotConfigured;
        // A malformed PIN counts as a failure just like a wrong one.
        if (!Valid(pin) || !Verify(stored, pin)) return Fail();
        lock (sessionGate) failures = 0;
        // Do not derive importer secret wrapping while holding the session lock.
        var salt = ReadSalt();
        // A missing or wrong-length salt still allows entry, but with no key, so EncryptSecret and
        // DecryptSecret then throw CryptographicException.
        byte[]? derived = salt is { Length: 16 } ? ImporterSecrets.DeriveKey(pin.AsSpan(), salt) : null;
        try
        {
            // Enter refuses when the session generation moved during verification, which is
            // reported as PersistenceFailed.
            return Enter(sessionGeneration, ref derived)
                ? PinAttempt.Success
                : PinAttempt.PersistenceFailed;
        }
        finally
        {
            ClearKey(ref derived);
        }
    }

    /// <summary>
    /// Replaces the PIN after checking the current one. A wrong current PIN counts toward the
    /// lockout; a new PIN that is malformed or not repeated exactly is refused as Incorrect
    /// without counting. Stored importer secrets are re-encrypted under the new PIN's key in the
    /// same transaction, so they stay readable.
    /// </summary>
    public PinAttempt TryChangePin(string currentPin, string newPin, string repeatPin)
    {
        if (LockoutRemaining > TimeSpan.Zero) return PinAttempt.Locked;
        var sessionGeneration = SessionToken;
        if (!IsUnlocked) return PinAttempt.Error;
        if (ReadHash() is not { } stored) return PinAttempt.NotConfigured;
        if (!Valid(currentPin) || !Verify(stored, currentPin)) return Fail();
        lock (sessionGate) failures = 0;
        if (!Valid(newPin) || newPin != repeatPin) return PinAttempt.Incorrect;
        // The old key is null when no salt is stored; this only matters if secrets exist, where
        // the throw below fires.
        byte[]? oldKey = ReadSalt() is { Length: ImporterSecrets.SaltSize } oldSalt
            ? ImporterSecrets.DeriveKey(currentPin.AsSpan(), oldSalt) : null;
        var salt = RandomNumberGenerator.GetBytes(ImporterSecrets.SaltSize);
        byte[]? derived = ImporterSecrets.DeriveKey(newPin.AsSpan(), salt);
        try
        {
            using var tx = connection.BeginTransaction();
            // Every secret is decrypted with the old key and written back under the new one in the
            // same transaction; any throw disposes the transaction uncommitted, so it rolls back
            // and the PIN stays as it was.
            foreach (var (sourceId, importerId, name, payload) in ImporterSecrets.ReadAll(connection, tx))
            {
                var associated = ImporterSecrets.AssociatedName(importerId, name);
                var plaintext = ImporterSecrets.Decrypt(
                    oldKey ?? throw new CryptographicException("Importer secret key is unavailable."),
                    sourceId, associated, payload);
                try
                {
                    ImporterSecrets.Write(connection, tx, sourceId, importerId, name,
                        ImporterSecrets.Encrypt(derived, sourceId, associated, plaintext));
                }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
            }
            using var command = SqliteDatabase.Command(connection,
                "UPDATE settings SET pin_hash = $hash, importer_secret_salt = $salt WHERE id = 1;",
                tx, ("$hash", Hash(newPin)), ("$salt", salt));
            command.ExecuteNonQuery();
            tx.Commit();
            lock (sessionGate)
            {
                // The open session keeps going under the new key; one that ended meanwhile
                // simply needs the new PIN.
                if (CheckSession() && sessionToken == sessionGeneration)
                {
                    ClearKey(ref secretKey);
                    secretKey = derived;
                    derived = null;
                    lastActivity = clock.GetTimestamp();
                }
            }
            return PinAttempt.Success;
        }
        finally
        {
            ClearKey(ref derived);
            ClearKey(ref oldKey);
        }
    }

    internal byte[] EncryptSecret(
        long token, long sourceId, string name, ReadOnlySpan<byte> plaintext)
    {
        // Running under the lock keeps EndSession from zeroing the key midway through an
        // encryption.
        lock (sessionGate) return ImporterSecrets.Encrypt(RequireSecretKey(token), sourceId, name, plaintext);
    }

    internal byte[] DecryptSecret(long token, long sourceId, string name, byte[] payload)
    {
        lock (sessionGate) return ImporterSecrets.Decrypt(RequireSecretKey(token), sourceId, name, payload);
    }

    private byte[] RequireSecretKey(long token)
    {
        // A stale token and an expired session both throw here, before the key is used.
        if (!CheckSession() || token != sessionToken)
            throw new UnauthorizedAccessException("Parent session has ended.");
        return secretKey ?? throw new CryptographicException("Importer secret key is unavailable.");
    }

    /// <summary>Records user activity while unlocked.</summary>
    public void RecordActivity()
    {
        // Activity only extends a session that is still open; it never revives an expired one.
        lock (sessionGate) if (CheckSession()) lastActivity = clock.GetTimestamp();
    }

    /// <summary>Immediately destroys the local parent session.</summary>
    public void Lock() { lock (sessionGate) EndSession(); }

    private bool CheckSession()
    {
        // Example: with a 5-minute timeout and last activity exactly 5 minutes ago, the elapsed
        // time is not below the limit, so the session ends here.
        if (unlocked && clock.GetElapsedTime(lastActivity) >= TimeSpan.FromMinutes(TimeoutMinutes))
            EndSession();
        return unlocked;
    }

    private void EndSession()
    {
        // Raising the token makes every captured token stale, even if the session was already
        // locked.
        sessionToken++;
        unlocked = false;
        ClearKey(ref secretKey);
        ClearSessionPairs();
    }

    internal PluginSecretPair? CopySessionPair(long token, long sourceId, string key)
    {
        lock (sessionGate)
        {
            if (!CheckSession() || token != sessionToken)
                throw new UnauthorizedAccessException("Parent session has ended.");
            // Returns fresh copies only when the stored key matches, so the caller may dispose its
            // copy without touching the stored pair.
            return sessionPairs.TryGetValue(sourceId, out var entry) && entry.Key == key
                ? new PluginSecretPair(
                    entry.Pair.Values[0].ToArray(),
                    entry.Pair.Values[1].ToArray())
                : null;
        }
    }

    /// <summary>Stores or clears the one session-only pair for a source.</summary>
    internal bool SetSessionPair(long token, long sourceId, string key, PluginSecretPair? pair)
    {
        lock (sessionGate)
        {
            if (!CheckSession() || token != sessionToken)
                return false;
            // A replaced pair is disposed here; the new pair is stored as copies, so the caller
            // keeps ownership of the one it passed in.
            if (sessionPairs.Remove(sourceId, out var old))
                old.Pair.Dispose();
            if (pair is not null)
                sessionPairs.Add(sourceId, (key, new PluginSecretPair(
                    pair.Values[0].ToArray(), pair.Values[1].ToArray())));
            return true;
        }
    }

    private void ClearSessionPairs()
    {
        foreach (var entry in sessionPairs.Values)
            entry.Pair.Dispose();
        sessionPairs.Clear();
    }

    private bool Enter(long generation, ref byte[]? key)
    {
        lock (sessionGate)
        {
            // This ends a session that expired during verification, which raises the token, so the
            // generation check below then refuses entry.
            CheckSession();
            if (sessionToken != generation)
                return false;
            ClearKey(ref secretKey);
            ClearSessionPairs();
            secretKey = key;
            key = null;
            unlocked = true;
            // Raised on entry too, so tokens captured before this entry cannot act in the new
            // session.
            sessionToken++;
            lastActivity = clock.GetTimestamp();
            return true;
        }
    }

    private static void ClearKey(ref byte[]? key)
    {
        if (key is not null) CryptographicOperations.ZeroMemory(key);
        key = null;
    }

    private PinAttempt Fail()
    {
        lock (sessionGate)
        {
            // Only the fifth consecutive failure starts the lockout and ends any open session;
            // later attempts are stopped by the lockout check until it expires.
            if (++failures == 5)
            {
                lockoutStarted = clock.GetTimestamp();
                EndSession();
            }
        }
        return PinAttempt.Incorrect;
    }

    /// <summary>
    /// Exactly four ASCII digits; null and other digit characters are refused.
    /// </summary>
    private static bool Valid(string pin) => pin is { Length: 4 } && pin.All(c => c is >= '0' and <= '9');

    private static string Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        Span<byte> digest = stackalloc byte[32];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(
                pin.AsSpan(), salt, digest, Iterations, HashAlgorithmName.SHA256);
            // Stored as "pbkdf2-sha256:210000:<base64 salt>:<base64 digest>", with a new random
            // salt for each hash.
            return $"pbkdf2-sha256:{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(digest)}";
        }
        finally { CryptographicOperations.ZeroMemory(digest); }
    }

    private static bool Verify(string stored, string pin)
    {
        var parts = stored.Split(':');
        // An unknown format throws rather than counting as a wrong PIN, and TryEnter lets the
        // exception propagate.
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || parts[1] != Iterations.ToString())
            throw new InvalidDataException("Unsupported PIN hash format.");
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            if (salt.Length != 16 || expected.Length != 32)
                throw new InvalidDataException("Invalid PIN hash.");
            Span<byte> actual = stackalloc byte[32];
            try
            {
                Rfc2898DeriveBytes.Pbkdf2(
                    pin.AsSpan(), salt, actual, Iterations, HashAlgorithmName.SHA256);
                // A constant-time comparison of the 32-byte digests.
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            finally { CryptographicOperations.ZeroMemory(actual); }
        }
        catch (FormatException error) { throw new InvalidDataException("Invalid PIN hash.", error); }
    }

    private byte[]? ReadSalt()
    {
        using var command = SqliteDatabase.Command(
            connection, "SELECT importer_secret_salt FROM settings WHERE id = 1;");
        // A NULL column gives null through the as cast.
        return command.ExecuteScalar() as byte[];
    }

    private string? ReadHash(SqliteTransaction? tx = null)
    {
        using var command = SqliteDatabase.Command(connection, "SELECT pin_hash FROM settings WHERE id = 1;", tx);
        var value = command.ExecuteScalar();
        return value is DBNull ? null : (string?)value;
    }
}
