using System.Collections.Immutable;
using System.Text.Json;

namespace GaldaVio.Core.Import;

internal sealed class PluginAuthorizationMessages
{
    string source;
    PluginAuthorization authorization;
    Action<PluginAuthorizationUpdate>? update;
    CancellationTokenSource deadline;
    int count, statuses;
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

    static ImmutableArray<PluginChildChoice> ReadChoices(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return default;
        int n = value.GetArrayLength();
        // A non-array, empty or over-100 value yields a default array rather than an empty one,
        // and so does any single failing entry, rejecting the whole list.
        if (n is < 1 or > 100) return default;
        var choices = ImmutableArray.CreateBuilder<PluginChildChoice>();
        // Ordinal matching means ids that differ only in case are not duplicates.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateArray())
        {
            string? id = PluginJson.Text(PluginJson.Field(item, "id"));
            string? label = PluginJson.Text(PluginJson.Field(item, "label"));
            if (!PluginJson.Only(item, "id", "label") || !PluginJson.IsChildId(id) || !identifiers.Add(id!)
                || label is not { Length: > 0 } || label.Any(char.IsControl) || label.EnumerateRunes().Count() > 200)
                return default;
            choices.Add(new(id!, label));
        }
        return choices.ToImmutable();
    }
}
