/*
 * Checks the JSON lines a plugin sends during an authorize exchange, one line per Accept call.
 * Challenge and status lines go to an optional callback, and an authorized or failed line sets
 * Final. Any line after Final is set is rejected. One valid challenge may bring forward the
 * cancellation of the shared deadline source, and Dispose detaches the callback so later updates
 * are dropped.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GaldaVio.Core.Import;

internal sealed class PluginAuthorizationMessages : IDisposable
{
    string source;
    PluginAuthorization authorization;
    Action<PluginAuthorizationUpdate>? update;
    CancellationTokenSource deadline;
    /// <summary>
    /// count includes every line passed to Accept, rejected ones too, while statuses counts only
    /// accepted status lines.
    /// </summary>
    int count, statuses;
    /// <summary>
    /// Set by the first valid challenge, so a second challenge fails its case guard and falls
    /// through to invalid_envelope.
    /// </summary>
    bool challenged;
    readonly HashSet<string> reportedStates = new(StringComparer.Ordinal);

    public PluginAuthorizationMessages(string source, PluginAuthorization authorization,
        Action<PluginAuthorizationUpdate>? update, CancellationTokenSource deadline)
    {
        this.source = source;
        this.authorization = authorization;
        this.update = update;
        this.deadline = deadline;
    }

    internal PluginImportResult? Final { get; private set; }
    internal bool HasMessages => count > 0;

    /// <summary>
    /// Reads one authorize line. Challenge and status lines are handed to update; authorized and
    /// failed lines become Final. A returned result rejects the exchange.
    /// </summary>
    internal PluginImportResult? Accept(ReadOnlyMemory<byte> line)
    {
        // Counted before any check, so HasMessages is true even when the first line is garbage.
        count++;
        if (Final is not null) return PluginResponse.Invalid("invalid_envelope");
        JsonDocument document;
        try { document = PluginJson.Parse(line); }
        catch (Exception error) when (error is JsonException or DecoderFallbackException)
        {
            return PluginResponse.Invalid("invalid_json");
        }
        using (document)
        {
            var root = document.RootElement;
            if (PluginResponse.CheckEnvelope(root, source, "authorize") is { } rejected) return rejected;
            // Each case guard passes only when Only accepts these four fields plus the type's own
            // fields; otherwise the line goes to default.
            string[] envelope = ["protocol_version", "action", "source_id", "type"];
            switch (root.Field("type").Text())
            {
                case "challenge" when !challenged && root.Only([.. envelope, "expires_at", "qr"]):
                    var qr = root.Field("qr");
                    var size = qr.Field("size").Integer();
                    var modules = qr.Field("modules").Text();
                    // The timestamp must be whole seconds ending in Z, with no offset. Size must
                    // be 21 to 177 in steps of four, the QR symbol sizes: 25 passes because (25 -
                    // 17) % 4 is 0, while 26 fails. Modules must be exactly size squared
                    // characters of '0' or '1', for example 441 for size 21. A missing size is
                    // null, which fails the range test.
                    if (!DateTimeOffset.TryParseExact(root.Field("expires_at").Text(), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
                        || !qr.Only("size", "modules") || size is not (>= 21 and <= 177) || (size - 17) % 4 != 0
                        || modules is null || modules.Length != size * size || modules.Any(ch => ch is not ('0' or '1')))
                        return PluginResponse.Invalid("invalid_challenge");
                    challenged = true;
                    // A challenge that is not answered within 5 seconds of its expiry ends the
                    // exchange as Timeout; one that outlasts the whole exchange leaves that limit.
                    var left = expires - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);
                    // An expiry 3 seconds past gives left = 2 s, so the deadline is cancelled
                    // after 2 s; 6 seconds past gives -1 s and cancels at once.
                    if (left <= TimeSpan.Zero) deadline.Cancel();
                    else if (left < PluginProcess.AuthorizationTimeout) deadline.CancelAfter(left);
                    update?.Invoke(new PluginQrChallenge(expires, size.Value, modules));
                    return null;
                case "status" when root.Only([.. envelope, "state"]):
                    var state = root.Field("state").Text();
                    // Each state is reported once, and only a known state passes.
                    if (state is not ("waiting" or "scanned" or "confirming") || !reportedStates.Add(state))
                        return PluginResponse.Invalid("invalid_status");
                    statuses++;
                    update?.Invoke(new PluginAuthorizationStatus(state));
                    return null;
                case "authorized" when root.Only([.. envelope, "secrets", "choices"]):
                    var choices = ReadChoices(root.Field("choices"));
                    // Choices are read first and the pair only if they are valid; either failure
                    // rejects the line and leaves Final null, so another line may still arrive.
                    var pair = choices.IsDefault ? null : PluginSecretPair.Read(root.Field("secrets"), authorization);
                    if (pair is null) return PluginResponse.Invalid("invalid_authorization");
                    Final = new PluginImportResult { Pair = pair, Choices = choices };
                    return null;
                case "failed" when root.Only([.. envelope, "error"]):
                    // Final is set even when it is returned as a rejection, so any later line gets
                    // invalid_envelope.
                    Final = PluginResponse.ReadFailure(root.Field("error"));
                    // A malformed error object is the only failure that carries diagnostics.
                    return Final.Diagnostics.IsEmpty ? null : Final;
                default:
                    return PluginResponse.Invalid("invalid_envelope");
            }
        }
    }

    /// <summary>
    /// Stops further updates once the exchange has ended; the final pair stays with the caller.
    /// </summary>
    public void Dispose() => update = null;

    /// <summary>
    /// Returns default rather than an empty array to mean invalid, which the caller tests with
    /// IsDefault. The array must hold 1 to 100 items, each with only an id and a label. Ids must
    /// pass IsChildId and be unique under ordinal comparison. Labels must be non-empty, have no
    /// control characters and be at most 200 runes, so a surrogate pair counts as one.
    /// </summary>
    static ImmutableArray<PluginChildChoice> ReadChoices(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return default;
        int n = value.GetArrayLength();
        if (n is < 1 or > 100) return default;
        var choices = ImmutableArray.CreateBuilder<PluginChildChoice>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateArray())
        {
            string? id = PluginJson.Text(PluginJson.Field(item, "id"));
            string? label = PluginJson.Text(PluginJson.Field(item, "label"));
            // A single bad or duplicate item rejects the whole list.
            if (!PluginJson.Only(item, "id", "label") || !PluginJson.IsChildId(id) || !identifiers.Add(id!)
                || label is not { Length: > 0 } || label.Any(char.IsControl) || label.EnumerateRunes().Count() > 200)
                return default;
            choices.Add(new(id!, label));
        }
        return choices.ToImmutable();
    }
}
