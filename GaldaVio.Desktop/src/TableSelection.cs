namespace GaldaVio.Desktop;

/// Which rows stay selected when the table is refreshed: the remembered
/// set is pruned to rows that are still visible.
internal static class TableSelection
{
    internal static HashSet<long> Retain(IEnumerable<long> selected, IEnumerable<long> visible)
    {
        var visibleSet = visible.ToHashSet();
        // Rows hidden by the filter are dropped, not kept for later. An empty visible set clears
        // the selection.
        return selected.Where(visibleSet.Contains).ToHashSet();
    }
}
