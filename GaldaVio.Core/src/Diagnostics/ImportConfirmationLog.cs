/*
 * Wraps an import confirmation delegate in timed log entries. It logs a start line with the mode
 * and awaits the delegate. It then logs either the result counts or a rejection reason, or it logs
 * the exception and rethrows it. The log is optional: with a null log the delegate still runs, and
 * its outcome or exception reaches the caller as it would without this wrapper.
 */
using System.Diagnostics;
using GaldaVio.Core.Import;

namespace GaldaVio.Core.Diagnostics;

public static class ImportConfirmationLog
{
    public static async Task<(ImportResult? Result, bool FreshnessMismatch)> RunAsync(
        ImportMode mode,
        Func<Task<(ImportResult? Result, bool FreshnessMismatch)>> confirm,
        TechnicalLog? log)
    {
        // The timer starts before the start entry, so every later duration covers the whole
        // confirmation call.
        var timer = Stopwatch.StartNew();
        log?.Info(
            "IMPORT_START",
            "mode=" + (mode == ImportMode.Full ? "full" : "partial"));
        try
        {
            var outcome = await confirm().ConfigureAwait(false);
            // A non-null Result counts as success. Otherwise FreshnessMismatch chooses between the
            // two rejection reasons.
            if (outcome.Result is { } result)
            {
                log?.Info(
                    "IMPORT_OK",
                    FormattableString.Invariant($"{Summary(timer)} new={result.NewCount} updated={result.UpdatedCount} unchanged={result.UnchangedCount} deleted={result.DeletedCount} bound={result.BoundCount}"));
            }
            else
            {
                log?.Info(
                    "IMPORT_REJECTED",
                    Summary(timer) + " reason=" + (outcome.FreshnessMismatch ? "file_changed" : "stale"));
            }
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and the match limit are logged at Info as rejections rather than
            // failures. Each catch uses a bare throw, so the caller still receives the original
            // exception.
            log?.Info("IMPORT_REJECTED", Summary(timer) + " reason=cancelled");
            throw;
        }
        catch (ImportMatchLimitExceededException)
        {
            log?.Info("IMPORT_REJECTED", Summary(timer) + " reason=match_limit");
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception is logged at Error level. Only its type name reaches the line,
            // through TechnicalLog.Error.
            log?.Error("IMPORT_FAILED", exception, Summary(timer));
            throw;
        }
    }

    /// <summary>
    /// Invariant formatting keeps the millisecond figure independent of the current culture.
    /// </summary>
    private static string Summary(Stopwatch timer) =>
        FormattableString.Invariant($"duration_ms={timer.ElapsedMilliseconds}");
}
