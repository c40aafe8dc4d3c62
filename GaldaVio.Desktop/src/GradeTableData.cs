using System.Diagnostics.CodeAnalysis;
using GaldaVio.Core.Data;

namespace GaldaVio.Desktop;

/// What the grades table shows and in what order — a pure function of
/// the journal, the filter, the sorting and the culture, so all of it
/// can be tested without an Avalonia thread.
internal static class GradeTableData
{
    /// The grades matching the filter, in the journal's own order.
    internal static IReadOnlyList<GradeSummary> Filter(IReadOnlyList<GradeSummary> grades, GradeFilter filter) =>
        grades.Where(filter.Matches).ToArray();

    /// A grade's filter state, resolved with the disputed-wins rule.
    internal static GradeFilterState StateOf(GradeSummary grade) =>
        grade.IsDisputed ? GradeFilterState.Disputed : grade.State switch
        {
            GradeState.Accrued => GradeFilterState.Accrued,
            GradeState.Deleted => GradeFilterState.Deleted,
            _ => GradeFilterState.Pending,
        };

    /// The comparison a sorting column maps to: the grade's date, its
    /// subject in the current culture, its value, or its filter state
    /// (pending · accrued · deleted · disputed).
    internal static Comparison<GradeSummary> Comparer(GradeSortColumn column, System.Globalization.CultureInfo culture) =>
        column switch
        {
            GradeSortColumn.Date => (left, right) => left.Date.CompareTo(right.Date),
            GradeSortColumn.Subject => (left, right) => culture.CompareInfo.Compare(left.Subject, right.Subject),
            GradeSortColumn.Value => (left, right) => left.Value.CompareTo(right.Value),
            GradeSortColumn.State => (left, right) => StateRank(left).CompareTo(StateRank(right)),
            _ => throw new ArgumentOutOfRangeException(nameof(column)),
        };

    /// <summary>
    /// Ties keep their journal order in both directions, as TableSort guarantees.
    /// </summary>
    internal static IReadOnlyList<GradeSummary> Sort(
        IReadOnlyList<GradeSummary> grades,
        GradeSortColumn column,
        SortDirection direction,
        System.Globalization.CultureInfo culture) =>
        TableSort.Apply(grades, Comparer(column, culture), direction);

    /// The numbers of the action bar: how many grades are selected, how
    /// many of them have an early contribution, and what those add up to.
    /// Grades without an early contribution count only in the selection.
    internal static (int Selected, int Counted, long EarlyTotal) Summarize(IEnumerable<GradeSummary> selected)
    {
        // Counting happens in a single pass, so `selected` may be a one-shot sequence.
        var selectedCount = 0;
        var counted = 0;
        long total = 0;
        foreach (var grade in selected)
        {
            selectedCount++;
            // Null means no early contribution, but a zero amount still counts. For example,
            // selected grades with 150, 0 and null give (3, 2, 150).
            if (grade.EarlyContribution is { } kopecks)
            {
                counted++;
                // The sum is in kopecks and kept as long, so large selections do not overflow an
                // int.
                total += kopecks;
            }
        }
        return (selectedCount, counted, total);
    }

    /// <summary>
    /// A disputed grade always ranks last among the known states, whatever its underlying state.
    /// Any unexpected state value sorts after all of them.
    /// </summary>
    private static int StateRank(GradeSummary grade) =>
        StateOf(grade) switch
        {
            GradeFilterState.Pending => 0,
            GradeFilterState.Accrued => 1,
            GradeFilterState.Deleted => 2,
            GradeFilterState.Disputed => 3,
            _ => 4,
        };
}
