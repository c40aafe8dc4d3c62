/*
 * Runs an import plugin as a child process and exchanges a newline-terminated JSON request and
 * responses with it over its standard streams. RunAsync admits one run at a time per instance. It
 * validates and copies the settings, reading stored secrets through the supplied callback,
 * serializes them into a fixed 64 KiB buffer and passes that to ExchangeAsync. ExchangeAsync
 * starts the process, writes the request, reads stdout lines through ReadFramesAsync and discards
 * stderr; "authorize" feeds every line to PluginAuthorizationMessages, while other actions expect
 * a single final line. Session end, caller cancellation and deadlines share one token, and on an
 * early stop the process tree is killed and given a short grace period.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using GaldaVio.Core.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;

namespace GaldaVio.Core.Import;

/// <summary>Launches one selected plugin with exclusive stdout/stderr handling and secret stdin.</summary>
internal sealed class PluginProcess
{
    /// <summary>
    /// Writes a byte array as a JSON string from its raw UTF-8 bytes instead of the serializer's
    /// default Base64 form, so secret setting values reach the plugin as text. It is write-only:
    /// reading throws.
    /// </summary>
    private sealed class SecretJsonConverter : JsonConverter<byte[]>
    {
        public override byte[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, byte[] value, JsonSerializerOptions options)
        {
            // Secret bytes remain the source of truth while being serialized.
            writer.WriteStringValue(value.AsSpan());
        }
    }

    /// <summary>
    /// The single-run guard in launchState belongs to the instance, so a second concurrent call
    /// through Shared is rejected as Busy rather than queued.
    /// </summary>
    internal static readonly PluginProcess Shared = new();
    private static readonly JsonSerializerOptions RequestOptions = new()
    {
        Converters = { new SecretJsonConverter() }
    };
    /// <summary>
    /// 0 means idle, 1 means a run holds the launch, and 2 means an earlier run could not stop its
    /// process. A run starts only through the compare-exchange from 0, so once 2 is stored every
    /// later RunAsync on this instance returns StopFailed.
    /// </summary>
    private int launchState;
    /// <summary>
    /// A fetch line must stay under MaxResponseBytes and other actions' lines under SmallFrame,
    /// which is also the request buffer size. An authorize run may write at most
    /// AuthorizationOutput bytes in total across all its lines.
    /// </summary>
    internal const int MaxResponseBytes = 10 * 1024 * 1024;
    private const int SmallFrame = 64 * 1024;
    private const int AuthorizationOutput = 1024 * 1024;
    /// <summary>
    /// These are limits for callers to pass as the timeout argument; RunAsync itself uses only the
    /// value it receives.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromSeconds(300);
    internal static readonly TimeSpan RefreshTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Every handled failure comes back as a result with Error set. Exceptions of other kinds
    /// propagate, but only after the finally has zeroed the buffers and released the launch state.
    /// Start and outcome are logged only for the "fetch" action.
    /// </summary>
    internal async Task<PluginImportResult> RunAsync(ImportPlugin plugin, long sourceId,
        IReadOnlyDictionary<string, object> settings, Func<bool> sessionActive, Func<string, byte[]?> readSecret,
        TimeSpan timeout, TechnicalLog? log, CancellationToken cancellationToken,
        string action = "fetch", string? identity = null, Action<PluginAuthorizationUpdate>? update = null)
    {
        int owner = Interlocked.CompareExchange(ref launchState, 1, 0);
        if (owner != 0)
            return new(null, null, owner == 2 ? PluginImportError.StopFailed : PluginImportError.Busy);
        Stopwatch? elapsed = Stopwatch.StartNew();
        if (action == "fetch")
            log?.Info("IMPORTER_START");
        bool stopped = true;
        var validated = new Dictionary<string, object>(StringComparer.Ordinal);
        // The request is built in a fixed 64 KiB array that is zeroed in the finally whatever
        // happens.
        byte[] request = new byte[SmallFrame];
        PluginImportResult result;
        try
        {
            // The checks run in order: session, cancellation, settings, then executable lookup. A
            // non-null return from TryGetExecutable counts as a lookup failure.
            if (!sessionActive()) result = new(null, null, PluginImportError.ParentSessionEnded);
            else if (cancellationToken.IsCancellationRequested) result = new(null, null, PluginImportError.Cancelled);
            else if (!TryCopySettings(plugin, settings, readSecret, validated, action))
                result = new(null, null, PluginImportError.InvalidSettings);
            else if (PluginDiscovery.TryGetExecutable(plugin, out string executable) is not null)
                result = new(null, null, PluginImportError.InternalError);
            else
            {
                string source = sourceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                int requestLength = WriteRequest(request, source, validated, action, identity);
                // Clearing right after serialization zeroes the secret byte arrays, including the
                // ones readSecret returned. From here the plaintext lives only in the request
                // buffer until SendRequestAsync zeroes it.
                ClearSettings(validated);
                (result, stopped) = await ExchangeAsync(executable, Path.Combine(plugin.PluginsRoot, plugin.DirectoryName),
                    sourceId, source, request.AsMemory(0, requestLength), sessionActive, timeout, cancellationToken,
                    action, identity, plugin.Authorization, update).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is EncoderFallbackException or NotSupportedException)
        {
            // A request larger than the buffer makes the non-expandable stream in WriteRequest
            // throw NotSupportedException, so it is reported here as invalid settings, like an
            // encoding failure.
            result = new(null, null, PluginImportError.InvalidSettings);
        }
        catch (CryptographicException)
        {
            result = new(null, null, PluginImportError.SecretUnavailable);
        }
        catch (UnauthorizedAccessException) when (!sessionActive())
        {
            // An access failure is reported as the session ending only when the session has
            // actually ended; otherwise it propagates.
            result = new(null, null, PluginImportError.ParentSessionEnded);
        }
        catch (SqliteException)
        {
            result = new(null, null, PluginImportError.InternalError);
        }
        finally
        {
            ClearSettings(validated);
            CryptographicOperations.ZeroMemory(request);
            Interlocked.Exchange(ref launchState, stopped ? 0 : 2);
        }
        string duration = elapsed.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!stopped)
            log?.Warn("IMPORTER_STOP_FAILED", $"duration_ms={duration}");
        // The success branch reads result.Input.Records, so a fetch result without Error is
        // expected to carry Input.
        if (action == "fetch" && result.Error is { } failure)
            log?.Warn("IMPORTER_REJECTED", $"duration_ms={duration} category={failure}");
        else if (action == "fetch")
            log?.Info("IMPORTER_OK", $"duration_ms={duration} marks={result.Input.Records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        return result;
    }

    /// <summary>
    /// Returns the result and whether the child is known to have stopped. The linked token combines
    /// the caller's token, the per-call deadline, the external source given to the authorization
    /// handler, and finalDeadline, which ReadFramesAsync arms after a final line with a secret
    /// pair. readStop is kept separate so the readers and the exit wait keep running through
    /// cleanup until the process has been killed.
    /// </summary>
    private static async Task<(PluginImportResult Value, bool Stopped)> ExchangeAsync(
        string executable, string directory, long sourceId, string source, Memory<byte> request,
        Func<bool> sessionActive, TimeSpan timeout, CancellationToken cancellationToken,
        string action, string? identity, PluginAuthorization? authorization, Action<PluginAuthorizationUpdate>? update)
    {
        Task? output = null;
        Stream? stdoutPipe = null;
        using var deadline = new CancellationTokenSource(timeout);
        using var external = new CancellationTokenSource();
        using var finalDeadline = new CancellationTokenSource();
        using CancellationTokenSource operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            deadline.Token, cancellationToken, external.Token, finalDeadline.Token);
        using CancellationTokenSource readStop = new();
        using PluginAuthorizationMessages? messages = action == "authorize"
            ? new PluginAuthorizationMessages(source, authorization!, update!, external)
            : null;
        using MemoryStream frame = new(action == "fetch" ? 0 : SmallFrame);
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = PluginJson.Utf8
            }
        };
        // Cancels the linked token once the session ends. It is awaited in the finally only after
        // that token has been cancelled, so the await always completes.
        Task watcher = WatchSessionAsync(sessionActive, operationCancellation);
        Stream? stdinPipe = null;
        Stream? stderrPipe = null;
        Task? input = null;
        Task? all = null;
        Task? stderr = null;
        Task? exited = null;
        bool started = false;
        bool settlementCompleted = false;
        bool stopped = true;
        PluginImportResult localResult = new(null, null, PluginImportError.InternalError);
        try
        {
            // An early return still runs the finally, which sees started as false and skips
            // termination.
            if (!sessionActive()) return (new(null, null, PluginImportError.ParentSessionEnded), true);
            operationCancellation.Token.ThrowIfCancellationRequested();
            started = process.Start();
            if (started)
            {
                stdoutPipe = process.StandardOutput.BaseStream;
                stderrPipe = process.StandardError.BaseStream;
                Stream stdin = process.StandardInput.BaseStream;
                stdinPipe = stdin;
                output = ReadFramesAsync(stdoutPipe, frame, action, messages, finalDeadline, readStop.Token,
                    operationCancellation.Token);
                stderr = DiscardAsync(stderrPipe, readStop.Token);
                // For non-authorize actions stdin is closed after the request so the plugin sees
                // end of input. An authorize run keeps it open so a cancel line can be sent later.
                input = SendRequestAsync(stdin, request, messages is null, operationCancellation.Token);
                // The exit wait uses readStop rather than the operation token, so TerminateAsync
                // can still await it after the operation is cancelled.
                exited = process.WaitForExitAsync(readStop.Token);
                List<Task> settlement = [output, stderr, input, exited];
                all = Task.WhenAll(settlement);
                // A stream may fault before the process exits. Observe that fault as soon
                // as it occurs instead of waiting for process exit or an external deadline.
                while (settlement.Count > 0)
                {
                    // WaitAsync lets a deadline or session end interrupt the wait even when no
                    // task finishes. Awaiting the finished task rethrows its fault at once, for
                    // example a ResponseTooLargeException from the reader while the process is
                    // still running.
                    Task settled = await Task.WhenAny(settlement).WaitAsync(operationCancellation.Token)
                        .ConfigureAwait(false);
                    await settled.ConfigureAwait(false);
                    settlement.Remove(settled);
                }
                settlementCompleted = true;
                // A cancellation that raced with the last task still discards the collected
                // output.
                operationCancellation.Token.ThrowIfCancellationRequested();
                if (messages is null)
                    localResult = PluginResponse.Read(frame.GetBuffer().AsMemory(0, (int)frame.Length),
                        process.ExitCode, sourceId, source, operationCancellation.Token, identity, authorization, action);
                else
                {
                    PluginImportResult? final = messages.Final;
                    // An authorize final result is kept only when exit code 0 goes with a final
                    // carrying a secret pair, or a non-zero exit with a final without one. Any
                    // other combination, leftover partial frame bytes, or a clean exit with no
                    // final becomes invalid_envelope. A non-zero exit with no lines at all stays
                    // InternalError.
                    if (final is not null && ((process.ExitCode == 0) == (final.Pair is not null)))
                        localResult = final;
                    else if (process.ExitCode == 0 || messages.Final is not null || frame.Length != 0)
                        localResult = PluginResponse.Invalid("invalid_envelope");
                    else if (messages.HasMessages)
                        localResult = PluginResponse.Invalid("invalid_envelope");
                }
            }
        }
        catch (ResponseTooLargeException)
        {
            localResult = PluginResponse.Invalid("response_too_large");
        }
        catch (InvalidFrameException error)
        {
            localResult = error.Result;
        }
        catch (OperationCanceledException) when (operationCancellation.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception or UnauthorizedAccessException
            or NotSupportedException)
        {
        }
        finally
        {
            // The pair is captured before the result may be overwritten below, so a pair dropped
            // by that override is still disposed.
            PluginSecretPair? pending = localResult.Pair;
            // Session end takes precedence over caller cancellation, which takes precedence over
            // any of the three deadlines, and each override also replaces a successful result. For
            // example, a fetch whose deadline fires reports Timeout even though the cancellation
            // catch left InternalError.
            if (!sessionActive())
                localResult = new(null, null, PluginImportError.ParentSessionEnded);
            else if (cancellationToken.IsCancellationRequested)
                localResult = new(null, null, PluginImportError.Cancelled);
            else if (deadline.IsCancellationRequested || external.IsCancellationRequested ||
                finalDeadline.IsCancellationRequested)
                localResult = new(null, null, PluginImportError.Timeout);
            // This is recorded before cleanup cancels the token itself, so it reflects only a
            // cancellation that actually interrupted the run.
            bool cancelled = operationCancellation.IsCancellationRequested;
            await operationCancellation.CancelAsync().ConfigureAwait(false);
            // Termination is needed only when the settlement loop did not finish; otherwise the
            // exit wait and both readers have already completed.
            if (started && !settlementCompleted)
            {
                // An authorize run interrupted after its request was fully written, and before any
                // final result arrived, is first asked to cancel over the still-open stdin.
                if (messages is not null && input?.IsCompletedSuccessfully == true && stdinPipe is not null && cancelled &&
                    messages.Final is null)
                {
                    await TrySendCancelAsync(process, stdinPipe, request.Length, source).ConfigureAwait(false);
                }
                // DrainOutputAsync starts here, so it waits on the stdout reader only once the
                // kill has been attempted.
                stopped = await TerminateAsync(process, exited, DrainOutputAsync(),
                    stderr).ConfigureAwait(false);
            }
            // The readers are stopped only after termination, so they can keep draining output
            // during the kill's grace period.
            await readStop.CancelAsync().ConfigureAwait(false);
            ClosePipe(stdinPipe);
            ClosePipe(stdoutPipe);
            ClosePipe(stderrPipe);
            // Marks a faulted combined task as observed, since after an early exit nothing else
            // awaits it.
            _ = all?.ContinueWith(task => task.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            await watcher.ConfigureAwait(false);
            // The pair is released unless it is handed to the caller, which happens only when the
            // child stopped and the final result still carries it.
            if (!stopped || localResult.Pair is null)
                (pending ?? messages?.Final?.Pair)?.Dispose();
            // Zeroes the frame's whole backing array, which may hold plugin bytes beyond the
            // current length.
            if (frame.TryGetBuffer(out ArraySegment<byte> clear))
                CryptographicOperations.ZeroMemory(clear.Array!);
            pending = null;
        }
        // If the child could not be confirmed stopped, any result is replaced by StopFailed.
        return (stopped ? localResult : new(null, null, PluginImportError.StopFailed), stopped);

        // If the stdout reader failed before cleanup, stdout keeps being read and dropped until
        // EOF or readStop, so the killed process is not left writing into an unread pipe.
        async Task DrainOutputAsync()
        {
            if (output is null || stdoutPipe is null) return;
            try { await output.ConfigureAwait(false); }
            catch (Exception) when (!readStop.IsCancellationRequested)
            {
                await DiscardAsync(stdoutPipe, readStop.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Polls every 100 ms and cancels stop once sessionActive returns false. If stop is cancelled
    /// elsewhere, the loop ends quietly.
    /// </summary>
    internal static async Task WatchSessionAsync(Func<bool> sessionActive, CancellationTokenSource stop)
    {
        try
        {
            while (sessionActive())
                await Task.Delay(TimeSpan.FromMilliseconds(100), stop.Token).ConfigureAwait(false);
            await stop.CancelAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    // The cleanup token is deliberately finite and never flows from the process result.
    private static async Task<bool> TerminateAsync(Process process, Task? exited, Task? stdout, Task? stderr)
    {
        try
        {
            // Killing the whole tree can race with a natural exit. That InvalidOperationException
            // is ignored only when the process has in fact exited.
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) when (process.HasExited) { }
            }
            // Without the exit and stderr tasks, completion cannot be confirmed, so the child
            // counts as not stopped.
            if (exited is null || stderr is null) return false;
            // The exit wait and both readers must finish within 5 seconds. A timeout or one of the
            // listed faults returns false, which RunAsync turns into the locked StopFailed state.
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            Task settled = Task.WhenAll(exited, stdout, stderr);
            // Observed up front because WaitAsync may abandon the combined task on timeout, which
            // would leave a later fault unobserved.
            ObserveFault(settled);
            await settled.WaitAsync(grace.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or AggregateException
            or IOException or NotSupportedException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serializes the envelope as one UTF-8 JSON line into the caller's buffer and returns the byte
    /// count including the newline. The stream cannot grow, so an envelope longer than the buffer
    /// throws NotSupportedException.
    /// </summary>
    private static int WriteRequest(byte[] buffer, string source, Dictionary<string, object> settings,
        string action, string? identity)
    {
        using MemoryStream stream = new(buffer);
        var envelope = new Dictionary<string, object?>
        {
            ["protocol_version"] = 1,
            ["action"] = action,
            ["source_id"] = source,
            ["settings"] = settings
        };
        // identity is added only when given, so the key is absent rather than null.
        if (identity is not null)
            envelope["identity"] = identity;
        JsonSerializer.Serialize(stream, envelope, RequestOptions);
        stream.WriteByte((byte)'\n');
        return checked((int)stream.Position);
    }

    /// <summary>
    /// Zeroes the request span even when the write fails or is cancelled. Because the span is a
    /// slice of RunAsync's buffer, that buffer is cleared in place.
    /// </summary>
    private static async Task SendRequestAsync(Stream stream, Memory<byte> request, bool close, CancellationToken token)
    {
        try { await stream.WriteAsync(request, token).ConfigureAwait(false); }
        finally
        {
            CryptographicOperations.ZeroMemory(request.Span);
            if (close) ClosePipe(stream);
        }
    }

    /// <summary>
    /// Best effort: nothing is sent when the process has exited, or when the cancel line plus the
    /// original request and newline would exceed 64 KiB of stdin. For example, a 65,000-byte
    /// request leaves room for a cancel message of at most 535 bytes. Writing and waiting for exit
    /// share one 500 ms budget, listed failures are ignored, and termination follows regardless.
    /// </summary>
    private static async Task TrySendCancelAsync(Process process, Stream stdin, int requestLength, string source)
    {
        if (process.HasExited) return;
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol_version = 1,
            action = "authorize",
            source_id = source,
            type = "cancel"
        });
        if (requestLength + bytes.Length + 1 > SmallFrame) return;
        using var grace = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        try
        {
            await stdin.WriteAsync(bytes, grace.Token).ConfigureAwait(false);
            await stdin.WriteAsync("\n"u8.ToArray(), grace.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException
            or OperationCanceledException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Thrown by ReadFramesAsync to abort the exchange. InvalidFrameException carries the result to
    /// report.
    /// </summary>
    private sealed class ResponseTooLargeException : Exception;
    private sealed class InvalidFrameException(PluginImportResult result) : Exception
    {
        internal PluginImportResult Result { get; } = result;
    }

    /// <summary>
    /// Zeroes every byte-array value in place and empties the dictionary, so a second call does
    /// nothing.
    /// </summary>
    private static void ClearSettings(Dictionary<string, object> settings)
    {
        foreach (object value in settings.Values)
            if (value is byte[] secret) CryptographicOperations.ZeroMemory(secret);
        settings.Clear();
    }

    /// <summary>
    /// An IOException from disposal is ignored so cleanup goes on to close the remaining pipes.
    /// </summary>
    private static void ClosePipe(Stream? pipe)
    {
        try { pipe?.Dispose(); } catch (IOException) { }
    }

    private static void ObserveFault(Task task) => _ = task.ContinueWith(
        faulted => faulted.Exception, CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>
    /// Reads and drops a stream until EOF. Cancellation of token surfaces as an exception to the
    /// awaiting caller.
    /// </summary>
    private static async Task DiscardAsync(Stream stream, CancellationToken token)
    {
        byte[] chunk = new byte[8192];
        try { while (await stream.ReadAsync(chunk, token).ConfigureAwait(false) != 0) { } }
        // This buffer never persists plugin output; it is cleared on EOF, cancellation and fault.
        finally { CryptographicOperations.ZeroMemory(chunk); }
    }

    /// <summary>
    /// Splits stdout into newline-terminated lines in frame; maxFrame bounds one line and maxOutput
    /// bounds all bytes read. Fetch uses 10 MiB for both, and authorize uses 64 KiB per line within
    /// 1 MiB in total. Other actions use 64 KiB for both.
    /// </summary>
    private static async Task ReadFramesAsync(Stream stream, MemoryStream frame, string action,
        PluginAuthorizationMessages? messages, CancellationTokenSource finalDeadline,
        CancellationToken readToken, CancellationToken stopToken)
    {
        int maxFrame = action == "fetch" ? MaxResponseBytes : SmallFrame;
        int maxOutput = action == "authorize" ? AuthorizationOutput : maxFrame;
        byte[] chunk = new byte[8192];
        int total = 0;
        bool finalLine = false;
        try
        {
            while (true)
            {
                // Requests at most one byte past the output limit so an overrun is caught without
                // reading further. With maxOutput 65,536 and total 65,530, up to 7 bytes are
                // requested, and 7 arriving makes total 65,537, which throws.
                int read = await stream.ReadAsync(chunk.AsMemory(0,
                    Math.Min(chunk.Length, maxOutput - total + 1)), readToken).ConfigureAwait(false);
                // At EOF an unterminated partial line is invalid JSON. An empty stream, or one
                // ending right after a newline, returns normally.
                if (read == 0)
                {
                    if (!finalLine && frame.Length != 0) throw new InvalidFrameException(
                        PluginResponse.Invalid("invalid_json"));
                    return;
                }
                // Checked after each read, so data that arrives after the operation is cancelled
                // is not processed.
                stopToken.ThrowIfCancellationRequested();
                total += read;
                if (total > maxOutput) throw new ResponseTooLargeException();
                int offset = 0;
                while (offset < read)
                {
                    // Once the final line has arrived, any further byte is rejected.
                    if (finalLine) throw new InvalidFrameException(PluginResponse.Invalid("invalid_envelope"));
                    int newline = Array.IndexOf(chunk, (byte)'\n', offset, read - offset);
                    int copy = (newline < 0 ? read : newline) - offset;
                    int candidateLength = checked((int)frame.Length + copy);
                    // A line must be strictly shorter than maxFrame, counting a trailing carriage
                    // return but not the newline.
                    if (candidateLength >= maxFrame) throw new ResponseTooLargeException();
                    // Capacity doubles, reaching at least the needed length and never exceeding
                    // maxFrame. A fetch frame starting at zero capacity therefore grows to exactly
                    // its first write.
                    if (candidateLength > frame.Capacity)
                        frame.Capacity = Math.Min(maxFrame, Math.Max(candidateLength, frame.Capacity * 2));
                    frame.Write(chunk, offset, copy);
                    if (newline < 0) break;
                    // A zero-length line is invalid JSON.
                    if (candidateLength == 0) throw new InvalidFrameException(PluginResponse.Invalid("invalid_json"));
                    // One trailing carriage return is tolerated as a CRLF ending, and any other
                    // carriage return in the line is rejected. The tolerated one stays in the
                    // bytes passed on.
                    int stringLength = frame.GetBuffer()[candidateLength - 1] == '\r'
                        ? candidateLength - 1 : candidateLength;
                    if (frame.GetBuffer().AsSpan(0, stringLength).Contains((byte)'\r'))
                        throw new InvalidFrameException(PluginResponse.Invalid("invalid_json"));
                    // For non-authorize actions the line stays in frame for PluginResponse.Read.
                    if (messages is null)
                        finalLine = true;
                    else
                    {
                        // Each authorize line goes to the message handler and is then zeroed and
                        // dropped, so frame only ever holds the line being assembled.
                        PluginImportResult? rejected = messages.Accept(frame.GetBuffer().AsMemory(0, candidateLength));
                        if (rejected is not null) throw new InvalidFrameException(rejected);
                        CryptographicOperations.ZeroMemory(frame.GetBuffer().AsSpan(0, candidateLength));
                        frame.SetLength(0);
                        finalLine = messages.Final is not null;
                        // After a final result carrying a secret pair, the process has five more
                        // seconds before finalDeadline cancels the run, which is then reported as
                        // Timeout.
                        if (messages.Final?.Pair is not null)
                            finalDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                    }
                    offset = newline + 1;
                }
            }
        }
        finally { CryptographicOperations.ZeroMemory(chunk); }
    }

    /// <summary>
    /// Builds the settings for the plugin by walking its declared settings in order. The caller
    /// must not supply a managed secret, or any secret during authorize. Authorize omits those
    /// secrets entirely, while other actions load them through readSecret and fail if none is
    /// stored. Supplied values are validated and secret text becomes UTF-8 bytes. A secret that is
    /// not supplied falls back to its stored value, which must be non-empty when required.
    /// </summary>
    private static bool TryCopySettings(ImportPlugin plugin, IReadOnlyDictionary<string, object> settings,
        Func<string, byte[]?> readSecret, Dictionary<string, object> validated, string action)
    {
        var remaining = settings.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        foreach (PluginSetting descriptor in plugin.Settings)
        {
            if (descriptor.Type == PluginSettingType.Secret &&
                (action == "authorize" || plugin.IsManagedSecret(descriptor.Name)))
            {
                if (remaining.ContainsKey(descriptor.Name)) return false;
                if (action == "authorize") continue;
                byte[]? stored = readSecret(descriptor.Name);
                if (stored is null) return false;
                validated.Add(descriptor.Name, stored);
                continue;
            }
            if (remaining.Remove(descriptor.Name, out object? value))
            {
                // Reject malformed values before JSON serialization.
                if (!ValidSetting(descriptor, value)) return false;
                // A char[] password is encoded directly; otherwise the value has already been
                // validated as a string.
                validated.Add(descriptor.Name, descriptor.Type == PluginSettingType.Secret
                    ? value is not char[] password
                        ? PluginJson.Utf8.GetBytes((string)value!) : PluginJson.Utf8.GetBytes(password)
                    : value!);
                continue;
            }
            if (descriptor.Type == PluginSettingType.Secret)
            {
                byte[]? stored = readSecret(descriptor.Name);
                if (stored is not null)
                {
                    validated.Add(descriptor.Name, stored);
                    if (!descriptor.Required || stored.Length != 0) continue;
                    return false;
                }
            }
            if (descriptor.Required) return false;
        }
        // Leftover keys match no descriptor and fail the copy. A false return can leave secrets in
        // validated, which RunAsync's finally zeroes.
        return remaining.Count == 0;
    }

    /// <summary>
    /// Secret and string values must not contain NUL and must be non-empty when required; secrets
    /// accept either string or char[]. Integers accept only int or long, a file must be a
    /// non-blank, fully qualified path, and unknown types are rejected.
    /// </summary>
    internal static bool ValidSetting(PluginSetting descriptor, object? value) => descriptor.Type switch
    {
        PluginSettingType.Secret => value is char[] password
            ? !password.AsSpan().Contains('\0') && (!descriptor.Required || password.Length > 0)
            : value is string secret && !secret.Contains('\0') && (!descriptor.Required || secret.Length > 0),
        PluginSettingType.String => value is string text && !text.Contains('\0') &&
            (!descriptor.Required || text.Length > 0),
        PluginSettingType.Integer => value is int or long,
        PluginSettingType.Boolean => value is bool,
        PluginSettingType.File => value is string file && PluginJson.NonBlank(file) && Path.IsPathFullyQualified(file),
        _ => false
    };
}
