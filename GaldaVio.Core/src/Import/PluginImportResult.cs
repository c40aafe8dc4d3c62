/*
 * Validates a plugin's raw JSON reply and condenses it into one PluginImportResult. A fetch yields
 * an import request with parsed marks, a refresh yields a rotated secret pair, and anything else
 * yields an error code with bounded diagnostics. Read first checks size, exit code and mark count,
 * then parses the document and checks the envelope's protocol version, action and source id. It
 * then branches: a nonzero exit reads a structured error, "refresh" reads secrets, and otherwise
 * mode, period and every mark are validated. All marks are checked even after an error, so the
 * diagnostics cover every row, but any error discards all records.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GaldaVio.Core.Import;

/// <summary>
/// The single validated outcome boundary for a plugin execution.
/// </summary>
public sealed class PluginImportResult
{
    /// <summary>
    /// A default diagnostics array is normalized to Empty, so Diagnostics can be enumerated without
    /// an IsDefault check.
    /// </summary>
    internal PluginImportResult(
        ImportRequest? request = null,
        GradeReadResult? input = null,
        PluginImportError? error = null,
        ImmutableArray<ImportError> diagnostics = default,
        bool hasAdditionalErrors = false)
    {
        Request = request;
        Input = input;
        Error = error;
        Diagnostics = diagnostics.IsDefault ? ImmutableArray<ImportError>.Empty : diagnostics;
        HasAdditionalErrors = hasAdditionalErrors;
    }

    public PluginImportError? Error { get; }
    public ImmutableArray<ImportError> Diagnostics { get; }

    /// <summary>True when the session found more distinct validation errors
    /// than it retains. The error still rejects exactly like the full set.</summary>
    public bool HasAdditionalErrors { get; }

    /// <summary>Safe fixed plugin code for diagnostics; null when absent.</summary>
    public string? ErrorDetail { get; internal init; }

    /// <summary>
    /// Read sets Request and Input only on a valid fetch, and Pair only on a valid refresh.
    /// Connection, Session and Choices are init-only and never assigned by Read. An unset Choices
    /// stays a default array rather than Empty, unlike Diagnostics.
    /// </summary>
    internal ImportRequest? Request { get; }
    internal PluginSourceStamp? Connection { get; init; }
    internal GradeReadResult? Input { get; }
    internal ParentAccessStamp? Session { get; init; }
    internal PluginSecretPair? Pair { get; init; }
    internal ImmutableArray<PluginChildChoice> Choices { get; init; }
}

internal sealed record ParentAccessStamp(Guid StoreId, long Token);

internal sealed record PluginSourceStamp(
    string ImporterId,
    string Identity,
    long Generation);

internal static class PluginResponse
{
    /// <summary>
    /// MaxMarks bounds the streaming pre-count in ExceedsMarkLimit. MaxDiagnostics bounds the
    /// retained errors, and any overflow is reported through HasAdditionalErrors.
    /// </summary>
    internal const int MaxMarks = 20_000;
    internal const int MaxDiagnostics = 100;
    /// <summary>
    /// The only property names a mark object may carry. Passed to PluginJson.Only for each element.
    /// </summary>
    private static readonly string[] MarkFields =
        ["date", "subject", "grade", "external_id", "comment"];

    internal static PluginImportResult Read(
        ReadOnlyMemory<byte> bytes,
        int exitCode,
        long sourceId,
        string? wireSourceId,
        CancellationToken cancellationToken,
        string? identity = null,
        PluginAuthorization? authorization = null,
        string action = "fetch")
    {
        cancellationToken.ThrowIfCancellationRequested();
        // 10 MiB is 10,485,760 bytes. A larger reply is rejected before any JSON reading.
        if (bytes.Length > 10 * 1024 * 1024)
        {
            return Invalid("response_too_large");
        }

        // A crash or absent status returns no structured payload.
        if (bytes.IsEmpty && exitCode != 0)
        {
            return new PluginImportResult(
                null,
                null,
                PluginImportError.InternalError);
        }


        try
        {
            // The pre-count runs only for fetch and before PluginJson.Parse. A reply with more
            // than 20,000 marks is therefore refused before a document is built.
            if (action == "fetch" && ExceedsMarkLimit(bytes.Span, cancellationToken))
            {
                return Invalid("too_many_marks");
            }
            using var document = PluginJson.Parse(bytes);
            var root = document.RootElement;
            // The envelope is checked before the exit code, so error replies must also carry the
            // expected protocol version, action and source id.
            var rejected = CheckEnvelope(root, wireSourceId, action);
            if (rejected is not null)
            {
                return rejected;
            }
            // An error reply may hold only these four top-level properties. Everything else about
            // it is judged by ReadFailure.
            if (exitCode != 0)
            {
                if (!PluginJson.Only(root, "protocol_version", "action", "source_id", "error"))
                {
                    return Invalid("invalid_error");
                }
                return ReadFailure(PluginJson.Field(root, "error"));
            }

            var wireIdentity = PluginJson.Field(root, "identity");
            // With no expected identity, the reply must leave the field out entirely. With one,
            // the wire text must match it exactly.
            if (identity is null
                ? wireIdentity.ValueKind != JsonValueKind.Undefined
                : PluginJson.Text(wireIdentity) != identity)
            {
                return Invalid("identity_mismatch");
            }

            // A refresh reply may hold only these properties. A null result from
            // PluginSecretPair.Read rejects it as invalid_envelope.
            if (action == "refresh")
            {
                var rotated = PluginJson.Only(
                        root,
                        "protocol_version",
                        "action",
                        "source_id",
                        "identity",
                        "secrets")
                    ? PluginSecretPair.Read(PluginJson.Field(root, "secrets"), authorization)
                    : null;
                return rotated is null
                    ? Invalid("invalid_envelope")
                    : new PluginImportResult { Pair = rotated };
            }

            var modeName = PluginJson.Text(PluginJson.Field(root, "mode"));
            // Any mode name other than "partial" or "full", including a missing one, maps to null
            // and is rejected just below.
            var mode = modeName switch
            {
                "partial" => ImportMode.Partial,
                "full" => ImportMode.Full,
                _ => (ImportMode?)null,
            };
            var marks = PluginJson.Field(root, "marks");
            // && binds tighter than ||, so the second test rejects only a full import made with an
            // authorization. Under authorization, only partial mode passes.
            if (mode is null
                || authorization is not null && mode == ImportMode.Full
                || marks.ValueKind != JsonValueKind.Array
                || !PluginJson.Only(root, "protocol_version", "action", "source_id", "identity", "mode", "period", "marks"))
            {
                return Invalid("invalid_envelope");
            }

            DateOnly? from = null;
            DateOnly? to = null;
            var period = PluginJson.Field(root, "period");
            // Period is optional for partial imports and required for full ones. When present, it
            // must hold exactly "from" and "to", both must parse as dates, and from must not be
            // later than to, though equal dates pass.
            if (period.ValueKind != JsonValueKind.Undefined || mode == ImportMode.Full)
            {
                if (!PluginJson.Only(period, "from", "to")
                    || !ImportValidation.TryParseDate(PluginJson.Text(PluginJson.Field(period, "from")), out var parsedFrom)
                    || !ImportValidation.TryParseDate(PluginJson.Text(PluginJson.Field(period, "to")), out var parsedTo)
                    || parsedFrom > parsedTo)
                {
                    return Invalid("invalid_period");
                }
                from = parsedFrom;
                to = parsedTo;
            }

            var request = new ImportRequest(mode.Value, sourceId, null, from, to);
            var records = new List<ImportGradeRecord>();
            var rows = new List<ImportRow>();
            var errors = new List<ImportError>();
            var hasAdditionalErrors = false;
            // Every error path, including those inside ImportValidation, goes through Keep, so one
            // cap applies. Example: 150 errors keep the first 100 and set hasAdditionalErrors.
            void Keep(ImportError error)
            {
                if (errors.Count < MaxDiagnostics)
                {
                    errors.Add(error);
                }
                else
                {
                    hasAdditionalErrors = true;
                }
            }

            var index = 0;
            foreach (var element in marks.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Row numbers start at 1, while Invalid uses 0 for errors about the reply as a
                // whole.
                index++;
                var fieldsValid = PluginJson.Only(element, MarkFields);
                if (!fieldsValid)
                {
                    Keep(new ImportError(index, "invalid_record", "Expected an object with only mark fields."));
                }

                // Non-object elements are skipped after their error is recorded. Objects with
                // unexpected properties still go through ReadRecord, so faults in their known
                // fields are reported too.
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var optionalTextValid =
                    IsOptionalText(PluginJson.Field(element, "external_id"))
                    && IsOptionalText(PluginJson.Field(element, "comment"));
                if (!optionalTextValid)
                {
                    Keep(new ImportError(index, "invalid_record", "Optional mark fields must be strings or null."));
                }

                // ReadRecord reports field errors through Keep and adds entries to rows.
                // ValidateBatch then checks rows against the request as a whole.
                var record = ImportValidation.ReadRecord(
                    index,
                    PluginJson.Text(PluginJson.Field(element, "date")),
                    PluginJson.Text(PluginJson.Field(element, "subject")),
                    PluginJson.Integer(PluginJson.Field(element, "grade")),
                    PluginJson.Text(PluginJson.Field(element, "external_id")),
                    PluginJson.Text(PluginJson.Field(element, "comment")),
                    Keep,
                    rows,
                    otherNull: false);
                // Any disqualifying wire value rejects the whole response.
                // Never publish a mark found before a later/earlier invalid
                // field; parsing continues separately to classify every row.
                if (record is not null && fieldsValid && optionalTextValid)
                {
                    records.Add(record);
                }
            }

            // The cancellation check is passed as a delegate, so the batch checks can stop between
            // rows.
            ImportValidation.ValidateBatch(
                request,
                rows,
                Keep,
                cancellationToken.ThrowIfCancellationRequested);

            // Success requires zero errors. On failure the collected records are dropped and only
            // the diagnostics are returned.
            return errors.Count == 0
                ? new PluginImportResult(
                    request,
                    new GradeReadResult(records, []))
                : new PluginImportResult(
                    null,
                    null,
                    PluginImportError.InvalidResponse,
                    [.. errors],
                    hasAdditionalErrors);
        }
        catch (Exception exception) when (exception is JsonException
            or System.Text.DecoderFallbackException
            or InvalidOperationException)
        {
            // JSON syntax errors, invalid UTF-8 and InvalidOperationException all collapse to
            // invalid_json, including a JsonException thrown by the pre-count reader.
            // OperationCanceledException is not among them, so cancellation propagates.
            return Invalid("invalid_json");
        }
    }

    /// <summary>Counts mark objects in the byte-bounded response without a
    /// DOM. Well-formedness is checked later by the full parser.</summary>
    private static bool ExceedsMarkLimit(ReadOnlySpan<byte> bytes, CancellationToken cancellationToken)
    {
        var reader = new Utf8JsonReader(bytes);
        // A root that is not an object is not counted here. The full parser decides later whether
        // it is acceptable.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            return false;
        }
        var count = 0;
        // Walks only the top-level properties. After each name, Read moves to the value, and any
        // value other than the marks array is skipped whole.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isMarks = reader.ValueTextEquals("marks"u8);
            reader.Read();
            if (isMarks && reader.TokenType == JsonTokenType.StartArray)
            {
                // Each array element is counted once and skipped whole, so nested content does not
                // add to the count. Example: the 20,001st element returns true.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (++count > MaxMarks)
                    {
                        return true;
                    }
                    reader.Skip();
                }
            }
            else
            {
                reader.Skip();
            }
        }
        return false;
    }

    /// <summary>
    /// Absent, string and null are the three accepted shapes for external_id and comment.
    /// </summary>
    private static bool IsOptionalText(JsonElement value) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.String or JsonValueKind.Null;

    internal static PluginImportResult? CheckEnvelope(JsonElement root, string? source, string action)
    {
        // The protocol version must be exactly 1 and the action must echo the expected one.
        // Otherwise the result is IncompatibleProtocol with no diagnostics, unlike Invalid.
        if (PluginJson.Integer(PluginJson.Field(root, "protocol_version")) != 1
            || PluginJson.Text(PluginJson.Field(root, "action")) != action)
        {
            return new PluginImportResult(null, null, PluginImportError.IncompatibleProtocol);
        }
        // The source id must equal the expected value exactly. Null means accepted, and a non-null
        // result is the rejection.
        return PluginJson.Text(PluginJson.Field(root, "source_id")) == source
            ? null
            : Invalid("source_mismatch");
    }

    internal static PluginImportResult ReadFailure(JsonElement error)
    {
        if (!PluginJson.Only(error, "code", "detail"))
        {
            return Invalid("invalid_error");
        }
        var rawDetail = PluginJson.Field(error, "detail");
        var detail = PluginJson.Text(rawDetail);
        // Detail is optional. When present it must be 1 to 64 characters, start with a lowercase
        // ASCII letter, and contain only lowercase letters, digits and underscores. "qr_expired"
        // passes, while "Qr" or "1x" fail.
        if (rawDetail.ValueKind != JsonValueKind.Undefined
            && (detail is not { Length: >= 1 and <= 64 }
                || !char.IsAsciiLetterLower(detail[0])
                || !detail.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '_')))
        {
            return Invalid("invalid_error");
        }
        // Error codes outside this fixed set are rejected as invalid_error rather than mapped to a
        // default.
        var code = PluginJson.Text(PluginJson.Field(error, "code")) switch
        {
            "authorization" => PluginImportError.Authorization,
            "source_unavailable" => PluginImportError.SourceUnavailable,
            "invalid_settings" => PluginImportError.InvalidSettings,
            "fetch_failed" => PluginImportError.FetchFailed,
            "timeout" => PluginImportError.Timeout,
            "invalid_response" => PluginImportError.InvalidResponse,
            "incompatible_protocol" => PluginImportError.IncompatibleProtocol,
            "internal_error" => PluginImportError.InternalError,
            _ => (PluginImportError?)null,
        };
        if (code is null)
        {
            return Invalid("invalid_error");
        }
        // Only details in this fixed list are exposed as ErrorDetail. Other well-formed details
        // are accepted but reduced to null.
        return new PluginImportResult(null, null, code)
        {
            ErrorDetail = detail switch
            {
                "login_incomplete" or "refresh_rejected"
                    or "login_tokens_missing" or "access_token_expired"
                    or "qr_expired"
                    or "unsupported_second_factor" or "child_unavailable"
                    or "duplicate_mark_id" or "profile_shape_changed"
                    or "marks_shape_changed" or "pagination_detected"
                    or "missing_mark_id" or "unsupported_grade_scale"
                    or "unsupported_grade_type" or "out_of_period" => detail,
                _ => null,
            },
        };
    }

    /// <summary>
    /// Builds a single diagnostic at row 0 that carries the given code with a fixed message, so no
    /// plugin text reaches the result.
    /// </summary>
    internal static PluginImportResult Invalid(string code) => new(
        null,
        null,
        PluginImportError.InvalidResponse,
        ImmutableCollectionsMarshal.AsImmutableArray(
            new[] { new ImportError(0, code, "The importer response was rejected.") }));
}
