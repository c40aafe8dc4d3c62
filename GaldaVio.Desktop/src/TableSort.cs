namespace GaldaVio.Desktop;

/// A press on a column header: the column's comparison, optionally
/// flipped, the tied rows kept in journal order — the same in both
/// directions. The grade table and the operations table share this
/// scheme; only their comparison functions differ.
internal static class TableSort
{
    internal static IReadOnlyList<T> Apply<T>(IReadOnlyList<T> items, Comparison<T> compare, SortDirection direction)
    {
        // Each item carries its original index, which serves as the tie-breaker below.
        var indexed = items.Select((item, index) => (item, index)).ToArray();
        Array.Sort(indexed, (left, right) =>
        {
            var result = compare(left.item, right.item);
            // Only a non-zero result is negated, so ties stay in journal order when descending.
            // Array.Sort alone is not stable.
            return result != 0 ? (direction == SortDirection.Ascending ? result : -result) : left.index.CompareTo(right.index);
        });
        return indexed.Select(entry => entry.item).ToArray();
    }
}
