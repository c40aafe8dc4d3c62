using GaldaVio.Core.Data;

namespace GaldaVio.Desktop;

/// The period and kind selection above the operations table. `Matches`
/// keeps only the operations inside both bounds — each optional — and
/// with the requested kind. The bounds are compared with the operation's
/// local date in the given time zone.
internal sealed record OperationFilter(DateOnly? From, DateOnly? To, OperationKind? Kind)
{
    /// <summary>
    /// The checks run cheapest first: the kind test comes before any time-zone conversion.
    /// </summary>
    internal bool Matches(OperationSummary operation, TimeZoneInfo zone)
    {
        if (Kind is { } kind && operation.Kind != kind)
            return false;

        if (From is null && To is null)
            return true;

        // Bounds are inclusive local days. For example, an operation posted at 22:30 UTC falls on
        // the next local day in a UTC+3 zone.
        var local = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(operation.PostedAt.UtcDateTime, zone));
        if (From is { } from && local < from)
            return false;
        if (To is { } to && local > to)
            return false;
        return true;
    }
}
