using System.Diagnostics.CodeAnalysis;
using GaldaVio.Core.Data;

namespace GaldaVio.Desktop;

/// What the operations table shows and in what order — the twin of
/// `GradeTableData` and the same scheme: a pure function of the
/// journal, the filter, the sorting and the culture, testable without
/// an Avalonia thread.
internal static class OperationTableData
{
    /// The operations matching the filter, in the journal's own order.
    internal static IReadOnlyList<OperationSummary> Filter(
        IReadOnlyList<OperationSummary> operations,
        OperationFilter filter,
        System.TimeZoneInfo zone) =>
        operations.Where(operation => filter.Matches(operation, zone)).ToArray();

    /// The comparison a sorting column maps to: the posting instant, the
    /// operation kind, the amount, or the notes text in the culture (the
    /// text from `notes` when given, otherwise the comment).
    internal static Comparison<OperationSummary> Comparer(
        OperationSortColumn column,
        System.Globalization.CultureInfo culture,
        Func<OperationSummary, string?>? notes = null) =>
        column switch
        {
            OperationSortColumn.DateTime => (left, right) => left.PostedAt.CompareTo(right.PostedAt),
            OperationSortColumn.Operation => (left, right) => left.Kind.CompareTo(right.Kind),
            OperationSortColumn.Amount => (left, right) => left.Amount.CompareTo(right.Amount),
            OperationSortColumn.Notes => (left, right) => culture.CompareInfo.Compare(
                notes?.Invoke(left) ?? left.Comment ?? "",
                notes?.Invoke(right) ?? right.Comment ?? ""),
            _ => throw new ArgumentOutOfRangeException(nameof(column)),
        };

    /// <summary>
    /// The DateTime column orders by exact instant, not by the local day the filter uses. Kinds
    /// compare by their enum values, not their labels. When `notes` returns null the comment is
    /// used. Rows with neither text sort as an empty string, so they come first when ascending.
    /// </summary>
    internal static IReadOnlyList<OperationSummary> Sort(
        IReadOnlyList<OperationSummary> operations,
        OperationSortColumn column,
        SortDirection direction,
        System.Globalization.CultureInfo culture,
        Func<OperationSummary, string?>? notes = null) =>
        TableSort.Apply(operations, Comparer(column, culture, notes), direction);
}
