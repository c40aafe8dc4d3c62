/*
 * Runs one request of a line-delimited JSON protocol over standard input and output. It reads a
 * single request frame, checks it into a Request, runs the authorize, refresh or fetch action
 * against a MeshClient, and writes each reply as one JSON line that echoes the protocol version,
 * action and source id. Each action has an overall time budget counted from start-up. Authorize
 * also watches the input for a cancel frame on a background task, while refresh and fetch require
 * the input to end after the request. Failures become a framed error and exit code 1, and the
 * input buffer and each serialized frame are zeroed after use, since both can carry tokens.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;

namespace GaldaVio.MeshImporter;

internal static class MeshProtocol
{
    /// <summary>
    /// Rejects JSON that repeats a property name, so Only and Text never have to pick between
    /// duplicate keys.
    /// </summary>
    internal static readonly JsonDocumentOptions StrictJson = new() { AllowDuplicateProperties = false };
    /// <summary>
    /// Replies use snake_case names (SourceId becomes source_id) and drop null members, so each
    /// Payload writes only the fields its frame sets.
    /// </summary>
    private static readonly JsonSerializerOptions OutputJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// Keys under settings that carry the token pair; refresh and fetch accept them, and authorize
    /// rejects them.
    /// </summary>
    internal const string AccessName = "mesh_access_token", RefreshName = "mesh_refresh_token";
    internal const int SmallFrame = 64 * 1024, LargeFrame = 10 * 1024 * 1024;

    /// <summary>
    /// Returns the exit code: 0 when the action finished and its reply was written, 1 otherwise.
    /// Every timeout except the 500 ms error write runs on the given clock.
    /// </summary>
    internal static async Task<int> RunAsync(
        Stream stdin, Stream stdout, Func<MeshClient> openClient,
        TimeProvider? clock = null
    )
    {
        clock ??= TimeProvider.System;
        var started = clock.GetTimestamp();
        // Cancelled by a cancel frame, by a bad control frame or by the final cleanup, and linked
        // into the token of every action step.
        using var session = new CancellationTokenSource();
        Request? request = null;
        Task? authorizing = null;
        Task<JsonDocument?>? pendingInput = null;
        MeshError? controlError = null;
        var cancelled = false;
        // This 60 second limit covers only the wait for the first request frame.
        using var operation = new CancellationTokenSource(TimeSpan.FromSeconds(60), clock);
        var input = new InputFrames(stdin);

        // The read runs on its own task and the caller only waits on it, so cancellation returns
        // at once even if the stream read ignores the token. pendingInput keeps the real task so
        // cleanup can wait for it before zeroing the buffer.
        Task<JsonDocument?> ReadPendingAsync(CancellationToken token) =>
            (pendingInput = Task.Run(() => input.ReadAsync(token))).WaitAsync(token);

        try
        {
            try
            {
                // A clean end of input before any frame counts as malformed; with request still
                // null, the catch exits with 1 and writes nothing.
                using (var first = await ReadPendingAsync(operation.Token)
                    ?? throw new JsonException())
                    request = Request.ReadEnvelope(first.RootElement);
                // The budget is in seconds and covers the whole run, including the time already
                // spent reading the request.
                var budget = request.Action switch
                {
                    "authorize" => 300, "refresh" => 60, "fetch" => 120,
                    _ => throw new MeshError("incompatible_protocol")
                };
                if (request.ValidationError is { } invalid) throw invalid;
                // Example: a fetch whose request took 5 s to arrive keeps 120 − 5 = 115 s.
                var remaining = TimeSpan.FromSeconds(budget) - clock.GetElapsedTime(started);
                if (remaining <= TimeSpan.Zero) throw new MeshError("timeout");
                using var budgeted = new CancellationTokenSource(remaining, clock);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    budgeted.Token, session.Token
                );
                var token = linked.Token;
                if (request.Action == "authorize")
                {
                    // During authorize, a second frame may only be a matching cancel, and a clean
                    // end of input has the same effect.
                    var watched = session.Token;
                    authorizing = Task.Run(async () =>
                    {
                        try
                        {
                            using JsonDocument? control = await input.ReadAsync(watched);
                            if (control is not null)
                            {
                                var envelope = control.RootElement;
                                // The cancel frame must have exactly these keys, version 1, action
                                // authorize, the request's source_id and type cancel.
                                if (!Only(
                                        envelope, "protocol_version",
                                        "action", "source_id", "type"
                                    ) ||
                                    !VersionOne(envelope) ||
                                    Text(envelope, "action") != "authorize" ||
                                    Text(envelope, "source_id") != request.Source ||
                                    Text(envelope, "type") != "cancel")
                                    throw new JsonException();
                            }
                            // The flag is set before cancelling, so the main catch sees a
                            // requested cancel and exits with 1 without an error frame.
                            Volatile.Write(ref cancelled, true);
                            await session.CancelAsync();
                        }
                        catch (OperationCanceledException)
                            when (watched.IsCancellationRequested) { }
                        catch (ObjectDisposedException)
                            when (watched.IsCancellationRequested) { }
                        catch (Exception)
                        {
                            // Any other failure of the control read, such as a bad frame or bad
                            // UTF-8, is recorded so the main catch reports invalid_response
                            // instead of a timeout.
                            Volatile.Write(ref controlError, new MeshError("invalid_response"));
                            try { await session.CancelAsync(); }
                            catch (ObjectDisposedException) { }
                        }
                        finally
                        {
                            // In authorize runs, this task does the final zeroing of the input
                            // buffer, and RunAsync's cleanup skips it.
                            input.Clear();
                        }
                    });
                }
                else
                {
                    // Refresh and fetch require the input to end right after the request. Any
                    // further frame, even a valid one, is rejected, and a malformed one surfaces
                    // as invalid_response.
                    using var extra = await ReadPendingAsync(token);
                    if (extra is not null) throw new MeshError("invalid_response");
                }
                // Stops before opening the client if the budget ran out or a cancel already
                // arrived.
                token.ThrowIfCancellationRequested();
                using var client = openClient();
                if (request.Action == "authorize")
                {
                    await AuthorizeAsync(client, request, stdout, clock, token);
                }
                else
                {
                    var payload = request.Action switch
                    {
                        "refresh" => await RefreshAsync(client, request, token),
                        _ => await FetchAsync(client, request, clock, token)
                    };
                    await WriteAsync(stdout, request, payload, token);
                }
                return 0;
            }
            catch (Exception exception)
            {
                // No error frame is written in three cases: the request was unreadable and there
                // is nothing to echo, the user cancelled authorize, or output itself failed.
                if (request is null || Volatile.Read(in cancelled) ||
                    exception is BrokenOutput)
                {
                    return 1;
                }
                // A recorded control error comes first, because the exception seen here may be the
                // cancellation it caused.
                var known = Volatile.Read(in controlError) ?? (exception switch
                {
                    MeshError error => error,
                    OperationCanceledException => new MeshError("timeout"),
                    System.Net.Http.HttpRequestException or IOException =>
                        new MeshError("source_unavailable"),
                    JsonException or DecoderFallbackException =>
                        new MeshError("invalid_response"),
                    _ => new MeshError("internal_error")
                });
                try
                {
                    // The error write gets its own 500 ms limit, separate from the spent action
                    // token.
                    using var timeout = new CancellationTokenSource(
                        TimeSpan.FromMilliseconds(500)
                    );
                    // Authorize errors carry type failed; refresh and fetch errors have no type
                    // field.
                    await WriteAsync(
                        stdout, request, new Payload(
                        request.Action == "authorize" ? "failed" : null,
                        Error: new(known.Code, known.Detail)
                        ), timeout.Token
                    );
                }
                catch (Exception)
                {
                    // Once the framed error cannot be written, the non-zero result still
                    // reports the failure.
                }
                return 1;
            }
        }
        finally
        {
            // This cancels the token that the background control read is waiting on.
            await session.CancelAsync();
            // Without an authorize task, the buffer is zeroed here. If a read is still pending,
            // zeroing waits until it finishes, because that read may still be filling the buffer
            // or may hold a document parsed over it.
            if (authorizing is null)
            {
                if (pendingInput is not null)
                    _ = pendingInput.ContinueWith(
                        task =>
                        {
                            // Reading Exception marks a failed read as observed.
                            if (task.IsCompletedSuccessfully) task.Result?.Dispose();
                            else _ = task.Exception;
                            input.Clear();
                        }, CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default
                    );
                else input.Clear();
            }
        }
    }

    /// <summary>
    /// Writes a challenge frame with the QR matrix and its UTC expiry, then status frames, then an
    /// authorized frame with the token pair and labelled children. Each step runs under both the
    /// run token and a timer ending at the QR deadline.
    /// </summary>
    private static async Task AuthorizeAsync(
        MeshClient client, Request request, Stream stdout,
        TimeProvider clock, CancellationToken token
    )
    {
        var (text, deadline) = await client.StartQrAsync(clock, token);
        var qr = MeshClient.MakeQr(text);
        var remaining = deadline - clock.GetUtcNow();
        // A deadline already past is reported as qr_expired rather than as a timeout.
        if (remaining <= TimeSpan.Zero) throw new MeshError("authorization", "qr_expired");
        using var expiry = new CancellationTokenSource(remaining, clock);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(
            token, expiry.Token
        );
        var qrToken = session.Token;
        try
        {
            // expires_at is written in whole UTC seconds with a Z suffix, in invariant format so
            // the culture cannot alter it.
            await WriteAsync(stdout, request, new(
                "challenge",
                deadline.UtcDateTime.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture
                ),
                qr
            ), qrToken);
            await WriteAsync(stdout, request, new("status", State: "waiting"), qrToken);
            // The callback writes each reported state as its own status frame under the QR token.
            Tokens pair = await client.CompleteQrAsync(
                state => WriteAsync(
                    stdout, request, new("status", State: state), qrToken
                ),
                clock, qrToken
            );
            var choices = await client.GetChildrenAsync(
                pair.Access, labels: true, isFetch: false, qrToken
            );
            await WriteAsync(stdout, request, new(
                "authorized", Secrets: pair, Choices: choices
            ), qrToken);
        }
        catch (OperationCanceledException)
            when (expiry.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // Only cancellation by the QR timer becomes qr_expired; run-budget or cancel-frame
            // cancellation still propagates as OperationCanceledException.
            throw new MeshError("authorization", "qr_expired");
        }
    }

    /// <summary>
    /// Trades the refresh token for a new pair, then checks the identity with the new access token.
    /// If the child is missing, the refresh fails and no tokens are written.
    /// </summary>
    private static async Task<Payload> RefreshAsync(
        MeshClient client, Request request, CancellationToken token
    )
    {
        Tokens pair = await client.RefreshAsync(request.Pair!.Refresh, token);
        await CheckChildAsync(client, request, pair.Access, token);
        return new Payload(Secrets: pair, Identity: request.Identity);
    }

    /// <summary>
    /// The period runs from start_date to today's local date on the clock. Marks are fetched only
    /// after the identity check, and the reply is always marked partial.
    /// </summary>
    private static async Task<Payload> FetchAsync(
        MeshClient client, Request request,
        TimeProvider clock, CancellationToken token
    )
    {
        var period = MeshPeriod.Create(
            request.Start!, DateOnly.FromDateTime(clock.GetLocalNow().DateTime)
        );
        var access = request.Pair!.Access;
        await CheckChildAsync(client, request, access, token);
        var marks = await client.GetMarksAsync(
            access, request.Identity!, period, token
        );
        return new Payload(
            Identity: request.Identity, Mode: "partial",
            Period: period, Marks: marks
        );
    }

    /// <summary>
    /// Throws authorization with child_unavailable when no child returned for the access token has
    /// the requested Id.
    /// </summary>
    private static async Task CheckChildAsync(
        MeshClient client, Request request, string access, CancellationToken token
    )
    {
        // Only fetch passes isFetch; the identity must belong to the children the tokens can
        // see.
        var children = await client.GetChildrenAsync(
            access, labels: false, isFetch: request.Action == "fetch", token
        );
        if (!children.Any(child => child.Id == request.Identity))
            throw new MeshError("authorization", "child_unavailable");
    }

    /// <summary>
    /// One reply frame. Null members are omitted, so one record serves challenge, status,
    /// authorized, refresh, fetch and error frames; only WriteAsync fills the three envelope
    /// properties.
    /// </summary>
    private sealed record Payload(
        string? Type = null,
        string? ExpiresAt = null,
        QrMatrix? Qr = null,
        string? State = null,
        Tokens? Secrets = null,
        List<ChildChoice>? Choices = null,
        string? Identity = null,
        string? Mode = null,
        MeshPeriod? Period = null,
        List<MeshMark>? Marks = null,
        Error? Error = null
    )
    {
        public int ProtocolVersion { get; init; }
        public string? Action { get; init; }
        public string? SourceId { get; init; }
    }
    private sealed record Error(string Code, string? Detail);

    /// <summary>
    /// Marks standard output as unusable, which tells RunAsync not to attempt an error frame.
    /// </summary>
    private sealed class BrokenOutput : Exception;

    private static async Task WriteAsync(
        Stream output, Request request, Payload payload, CancellationToken token
    )
    {
        token.ThrowIfCancellationRequested();
        var simple = request.Action != "fetch";
        // The envelope is stamped onto a copy, so callers never set version, action or source id.
        byte[] frame = JsonSerializer.SerializeToUtf8Bytes(payload with
        {
            ProtocolVersion = 1, Action = request.Action, SourceId = request.Source
        }, OutputJson);
        // The length excludes the newline. A fetch frame of exactly 10 * 1024 * 1024 bytes is
        // already rejected as fetch_failed, and other frames fail with invalid_response from
        // 65,536 bytes.
        var limit = simple ? SmallFrame : LargeFrame;
        if (frame.Length >= limit)
        {
            CryptographicOperations.ZeroMemory(frame);
            throw new MeshError(simple ? "invalid_response" : "fetch_failed");
        }
        if (token.IsCancellationRequested)
        {
            CryptographicOperations.ZeroMemory(frame);
            token.ThrowIfCancellationRequested();
        }
        // Writing on a separate task lets WaitAsync give up on a blocked stream; the task still
        // zeroes the frame whenever the write ends.
        Task writing = Task.Run(async () =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await output.WriteAsync(frame, token);
                await output.WriteAsync(Encoding.UTF8.GetBytes("\n"), token);
                await output.FlushAsync(token);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(frame);
            }
        });
        try { await writing.WaitAsync(token); }
        catch (Exception error) when (
            error is IOException or OperationCanceledException or ObjectDisposedException
        )
        {
            // The abandoned write may fault later; this continuation runs only then and reads the
            // exception so it stays observed.
            _ = writing.ContinueWith(
                static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default
            );
            // Only IOException, cancellation and disposal become BrokenOutput; other exceptions
            // propagate unchanged.
            throw new BrokenOutput();
        }
    }

    /// <summary>
    /// ReadEnvelope throws only when source_id or action cannot be echoed. Any other problem is
    /// stored as ValidationError and raised later by RunAsync, so the error frame can still name
    /// the action and source.
    /// </summary>
    private sealed record Request(
        string Action,
        string Source
    )
    {
        internal string? Identity { get; init; }
        internal string? Start { get; init; }
        internal Tokens? Pair { get; init; }
        internal MeshError? ValidationError { get; init; }

        internal static Request ReadEnvelope(JsonElement root)
        {
            var source = Text(root, "source_id"); var action = Text(root, "action");
            if (string.IsNullOrEmpty(source) || source.Contains('\0') ||
                string.IsNullOrEmpty(action) || action.Any(char.IsControl))
                throw new JsonException();
            var value = new Request(action, source);
            // Version and action are checked before shape, so an unsupported request reports
            // incompatible_protocol whatever its other fields.
            if (!VersionOne(root) || action is not ("authorize" or "refresh" or "fetch"))
                return value with { ValidationError = new("incompatible_protocol") };
            var authorize = action == "authorize";
            var settings = Field(root, "settings");
            var identity = Text(root, "identity");
            var start = Text(settings, "start_date");
            var invalid = new MeshError("invalid_settings");
            // Only allows missing keys, but settings must be an object, and refresh and fetch need
            // a valid identity. start_date may be absent, but if present it must be a string
            // without NUL. For example, an authorize request carrying identity fails with
            // invalid_settings.
            var shape = (authorize ?
                    Only(root, "protocol_version", "action", "source_id", "settings") :
                    Only(root, "protocol_version", "action", "source_id",
                        "settings", "identity") && ValidIdentity(identity)) &&
                (authorize ? Only(settings, "start_date") :
                    Only(settings, "start_date", AccessName, RefreshName)) &&
                (Field(settings, "start_date").ValueKind == JsonValueKind.Undefined ||
                    (start is not null && !start.Contains('\0')));
            if (!shape) return value with { ValidationError = invalid };
            if (authorize) return value with { Start = start };
            var access = Text(settings, AccessName);
            var refresh = Text(settings, RefreshName);
            // A missing token reaches Tokens.Valid as null.
            if (!Tokens.Valid(access) || !Tokens.Valid(refresh))
                return value with { ValidationError = invalid };
            return value with { Identity = identity, Start = start, Pair = new(access, refresh) };
        }
    }

    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, for a non-object or a missing name,
    /// so lookups can chain without checks.
    /// </summary>
    internal static JsonElement Field(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value)
            ? value : default;

    /// <summary>
    /// Returns null for absent and non-string values alike, so a number such as 5 looks the same as
    /// a missing key.
    /// </summary>
    internal static string? Text(JsonElement obj, string name) =>
        Field(obj, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// True for an object whose every key is listed, including an empty object; false for any
    /// non-object, including a missing element.
    /// </summary>
    internal static bool Only(JsonElement obj, params string[] names) =>
        obj.ValueKind == JsonValueKind.Object &&
        obj.EnumerateObject().All(p => names.Contains(p.Name));

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits, hyphens or underscores: child_01 passes, but an empty
    /// string, a space or a non-ASCII letter fails.
    /// </summary>
    internal static bool ValidIdentity(string? id) =>
        id is { Length: >= 1 and <= 128 } && id.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Compares the raw number text, so only the literal 1 passes, and 1.0 or 1e0 are refused.
    /// </summary>
    private static bool VersionOne(JsonElement root) =>
        Field(root, "protocol_version") is { ValueKind: JsonValueKind.Number } value &&
        value.GetRawText() == "1";

    /// <summary>
    /// Splits input into newline-terminated UTF-8 JSON frames in one SmallFrame buffer that is
    /// never compacted, so all frames of a run share 64 KiB. begin is the first unread byte and end
    /// is the end of received data, so calls must not overlap.
    /// </summary>
    private sealed class InputFrames
    {
        /// <summary>
        /// Throws on invalid bytes instead of substituting them, so bad UTF-8 becomes a
        /// DecoderFallbackException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);
        private Stream input;
        private readonly byte[] buffer = new byte[SmallFrame];
        private int begin, end;
        public InputFrames(Stream input) => this.input = input;

        public async Task<JsonDocument?> ReadAsync(CancellationToken token)
        {
            // The search resumes where the last one stopped, so bytes already checked for a
            // newline are not searched again.
            var scan = begin;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var newline = Array.IndexOf(buffer, (byte)10, scan, end - scan);
                if (newline >= 0)
                {
                    var count = newline - begin;
                    // Tolerate a CRLF line ending.
                    if (count > 0 && buffer[newline - 1] == 13) count--;
                    // Example: a first 100-byte frame puts its newline at index 100, so begin
                    // becomes 101.
                    Memory<byte> frame = buffer.AsMemory(begin, count);
                    begin = newline + 1;
                    // A CR anywhere other than before the newline is malformed.
                    if (frame.Span.Contains((byte)13)) throw new JsonException();
                    // The count is discarded; the call only makes bad UTF-8 throw before parsing.
                    Utf8.GetCharCount(frame.Span);
                    // The document reads directly from the buffer, so it must be disposed before
                    // Clear zeroes it.
                    return JsonDocument.Parse(frame, StrictJson);
                }
                // A full buffer with no newline means the frame is too long. When the buffer was
                // consumed exactly to its end, a one-byte probe tells end of input from more data.
                if (end == buffer.Length)
                {
                    if (begin == end && await input.ReadAsync(new byte[1], token) == 0)
                        return null;
                    throw new JsonException();
                }
                scan = end;
                var read = await input.ReadAsync(buffer.AsMemory(end), token);
                if (read == 0)
                {
                    // Bytes after the last newline at end of input form an unterminated frame.
                    if (begin != end) throw new JsonException();
                    return null;
                }
                end += read;
            }
        }

        /// <summary>
        /// Zeroes the whole buffer but leaves begin and end unchanged.
        /// </summary>
        public void Clear() => CryptographicOperations.ZeroMemory(buffer);
    }
}
