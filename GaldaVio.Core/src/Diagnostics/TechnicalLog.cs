/*
 * Appends single-line, timestamped UTF-8 entries to a size-capped log file in one directory. When
 * the next line would overflow the cap, the current file is rotated into a single previous file.
 * Codes are filtered to upper-case ASCII letters, digits and underscores. Details have control
 * characters replaced and are truncated, so each entry stays on one line. Writes are serialized by
 * a lock. The first failure inside the write marks the instance unavailable, and every later entry
 * is dropped without an exception reaching the caller.
 */
using System.Globalization;
using System.Text;

namespace GaldaVio.Core.Diagnostics;

public sealed class TechnicalLog
{
    /// <summary>
    /// 2 MiB + 512 KiB = 2,621,440 bytes. Rotation keeps each file at or under the cap, so the
    /// current and previous files together stay within 5,242,880 bytes, which equals TotalBytes.
    /// </summary>
    public const long MaxFileBytes = 2L * 1024 * 1024 + 512L * 1024;
    public const long TotalBytes = 5L * 1024 * 1024;
    public const string FileName = "application.log";
    public const string PreviousFileName = "application.log.1";
    private const int MaxDetailLength = 512;
    /// <summary>
    /// No byte-order mark is written. Invalid UTF-16 input is replaced instead of throwing.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, false);

    private readonly string directory;
    private readonly long maxFileBytes;
    private readonly object gate = new();
    /// <summary>
    /// Read without the lock as a fast path and checked again inside it. Once set, it is never
    /// cleared for this instance.
    /// </summary>
    private bool unavailable;

    /// <summary>
    /// maxFileBytes must be positive. It defaults to MaxFileBytes but can be lowered per instance.
    /// </summary>
    public TechnicalLog(string directory, long maxFileBytes = MaxFileBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (maxFileBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxFileBytes));
        }
        this.directory = directory;
        this.maxFileBytes = maxFileBytes;
    }

    /// <summary>Process-local writer.</summary>
    public static TechnicalLog? Current { get; set; }
    public string DirectoryPath => directory;

    public void Info(string code, string? details = null) => Write("INFO", code, details);
    public void Warn(string code, string? details = null) => Write("WARN", code, details);

    public void Error(string code, Exception error, string? details = null)
    {
        // A null error yields "Unknown". Example: details "duration_ms=12" with an IOException
        // become "duration_ms=12 error=IOException".
        var errorCode = error?.GetType().Name ?? "Unknown";
        var combined = string.IsNullOrWhiteSpace(details)
            ? "error=" + errorCode
            : details + " error=" + errorCode;
        Write("ERROR", code, combined);
    }

    private void Write(string level, string code, string? details)
    {
        if (unavailable)
        {
            return;
        }
        var timestamp = DateTimeOffset.UtcNow.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);
        var line = $"{timestamp} {level} {SafeCode(code)}";
        if (!string.IsNullOrWhiteSpace(details))
        {
            line += " " + SafeDetail(details);
        }
        var bytes = Utf8.GetBytes(line + "\n");
        // A single entry larger than the whole cap is dropped, because no file under the cap could
        // ever hold it.
        if (bytes.Length > maxFileBytes)
        {
            return;
        }

        lock (gate)
        {
            if (unavailable)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, FileName);
                var previous = Path.Combine(directory, PreviousFileName);
                var current = File.Exists(path) ? new FileInfo(path).Length : 0L;
                // Example with the default cap: current size 2,621,400 plus a 50-byte line gives
                // 2,621,450, which exceeds the cap, so the file is moved and the line starts a
                // fresh file. An empty file is never rotated.
                if (current > 0 && current + bytes.Length > maxFileBytes)
                {
                    // One-deep retention: the current file replaces any older
                    // previous generation.
                    File.Move(path, previous, overwrite: true);
                }
                // FileShare.ReadWrite lets other handles read or write the file during the append.
                // Flushing to disk on each entry trades speed for durability.
                using var file = new FileStream(
                    path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                file.Write(bytes);
                file.Flush(flushToDisk: true);
            }
            catch (Exception)
            {
                // Any failure here, such as permissions, a full disk or a locked file, turns
                // logging off for the rest of this instance's life.
                unavailable = true;
            }
        }
    }

    private static string SafeCode(string? code)
    {
        // Example: "import-ok" becomes "IMPORTOK". Null input, or input with no allowed
        // characters, becomes "UNKNOWN". The result is cut to 64 characters.
        var safe = new string((code ?? "").Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_').ToArray()).ToUpperInvariant();
        if (safe.Length == 0)
        {
            return "UNKNOWN";
        }
        return safe.Length <= 64 ? safe : safe[..64];
    }

    private static string SafeDetail(string details)
    {
        // Single-line details only, bounded in length.
        var safe = new string(details.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray()).Trim();
        // Control characters, including newlines, become spaces before trimming. The result is
        // then cut to 512 characters.
        return safe.Length <= MaxDetailLength ? safe : safe[..MaxDetailLength];
    }
}
