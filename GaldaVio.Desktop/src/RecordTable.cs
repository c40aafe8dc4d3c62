/*
 * Builds a sortable, selectable table: a header row of clickable column buttons above a ListBox
 * whose rows come from a caller-supplied builder, with a placeholder text laid over it when there
 * are no records. Callers push data through Fill, which sorts by the current column and direction
 * and then restores selection, anchor and scroll position by record id from a Position snapshot,
 * either passed in or captured from the current state. Clicking a header toggles or changes the
 * sort and refills from the last source list. Scroll offsets wait in pendingOffset and are applied
 * later on the UI thread once the list is visible, so hiding the table or refilling it keeps the
 * scroll position.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GaldaVio.Desktop;

sealed class RecordTable<T> where T : class
{
    private readonly ListBox list;
    private readonly Func<T, long> getId;
    private readonly TableColumn<T>[] columns;
    private readonly TextBlock[] indicators;
    private readonly TextBlock empty;
    /// <summary>
    /// Last unsorted list given to Fill; header clicks re-sort it, and Fill compares it by
    /// reference to decide whether to recount.
    /// </summary>
    private IReadOnlyList<T> source = [];
    /// <summary>
    /// Sorted list currently bound to the ListBox; selection indexes and the anchor index refer to
    /// positions in this list.
    /// </summary>
    private IReadOnlyList<T> records = [];
    /// <summary>
    /// Can differ from DisplayedCount when Fill is given an explicit total.
    /// </summary>
    private int totalCount;
    /// <summary>
    /// Scroll offset not yet applied to the list; Capture prefers it over the live offset.
    /// </summary>
    private Vector? pendingOffset;
    private int sortColumn;
    private SortDirection sortDirection;

    internal Control View { get; }
    /// <summary>
    /// Non-null only when exactly one row is selected.
    /// </summary>
    internal T? Selected => Count == 1 ? list.SelectedItem as T : null;
    internal int Count => list.Selection.Count;
    internal int DisplayedCount => records.Count;
    internal int SourceCount => totalCount;
    /// <summary>
    /// Lazily maps selected indexes to records, so it reflects the selection at enumeration time.
    /// </summary>
    internal IEnumerable<T> SelectedRecords => list.Selection.SelectedIndexes.Select(index => records[index]);
    internal event Action? SelectionChanged;

    /// <summary>
    /// Throws on null or empty columns; columnDefinitions is the Avalonia column-definition string
    /// used for the header grid.
    /// </summary>
    internal RecordTable(
        string caption,
        string columnDefinitions,
        IReadOnlyList<TableColumn<T>> columns,
        int defaultSortColumn,
        SortDirection defaultDirection,
        Func<T, Control> row,
        Func<T, long> getId,
        bool multiple = false)
    {
        ArgumentNullException.ThrowIfNull(columns);
        if (columns.Count == 0)
        {
            throw new ArgumentException("At least one table column is required.", nameof(columns));
        }

        this.getId = getId;
        this.columns = columns.ToArray();
        indicators = new TextBlock[this.columns.Length];
        // Out-of-range defaults are clamped, e.g. 5 with three columns becomes 2 and -1 becomes 0.
        sortColumn = Math.Clamp(defaultSortColumn, 0, this.columns.Length - 1);
        sortDirection = defaultDirection;
        list = new LedgerList
        {
            Background = Brushes.Transparent,
            AutoScrollToSelectedItem = false,
            SelectionMode = multiple ? SelectionMode.Multiple : SelectionMode.Single,
            ItemTemplate = new FuncDataTemplate<T>((item, _) => item is null ? null : Rule(row(item)))
        };
        list.Classes.Add("ledger");
        AutomationProperties.SetName(list, caption);
        ScrollViewer.SetIsScrollInertiaEnabled(list, false);
        list.SelectionChanged += (_, _) => SelectionChanged?.Invoke();
        if (multiple)
        {
            // Tunnel routing lets Meta+A select every row before the list itself handles the key.
            list.AddHandler(
                InputElement.KeyDownEvent,
                (_, e) =>
                {
                    if (e.Key == Key.A && e.KeyModifiers == KeyModifiers.Meta)
                    {
                        list.SelectAll();
                        e.Handled = true;
                    }
                },
                RoutingStrategies.Tunnel);
        }

        empty = Ui.Text(Localization.Get("NoRecords"), 14, FontWeight.Normal, "AppMuted");
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;
        // The placeholder shares the list's grid cell, so it must not intercept pointer input
        // meant for the list.
        empty.IsHitTestVisible = false;
        var content = new Grid();
        content.Children.Add(list);
        content.Children.Add(empty);
        var body = new Border
        {
            Child = Header(columnDefinitions),
            CornerRadius = new CornerRadius(7, 7, 0, 0)
        };
        body.Bind(Border.BackgroundProperty, Ui.Resource("AppSubtle"));
        Grid.SetRow(content, 1);
        View = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { body, content }
        };
        // Shows the arrow for the initial sort column before any data arrives.
        UpdateIndicators();
    }

    /// <summary>
    /// Snapshots state by record id so it survives reordering; an anchor index outside records
    /// gives a null anchor, and the offset falls back from pendingOffset to the live scroll offset
    /// to zero.
    /// </summary>
    internal Position Capture()
    {
        var anchor = list.Selection.AnchorIndex;
        var selected = SelectedRecords.Select(getId).ToHashSet();
        long? anchoredRecord = anchor < 0 || anchor >= records.Count ? null : getId(records[anchor]);
        return new Position(selected, anchoredRecord, pendingOffset ?? list.Scroll?.Offset ?? default);
    }

    /// <summary>
    /// The items are rebuilt each time the menu opens, so they can depend on the current selection.
    /// </summary>
    internal void SetMenu(Func<IEnumerable<MenuItem>> items)
    {
        var menu = new ContextMenu();
        menu.Opening += (_, _) => menu.ItemsSource = items().ToArray();
        list.ContextMenu = menu;
    }

    internal void SelectAll() => list.SelectAll();
    internal void ClearSelection() => list.UnselectAll();
    internal void CloseMenu() => list.ContextMenu?.Close();

    /// <summary>
    /// An explicit total always wins; otherwise the count is reset to the new list's size unless
    /// the same list instance is refilled. Example: Fill(hundredItems, total: 500) gives
    /// SourceCount 500 and DisplayedCount 100, and a later header click calling Fill(source) keeps
    /// 500.
    /// </summary>
    internal void Fill(IReadOnlyList<T> updated, Position? restore = null, int? total = null)
    {
        var refreshedSameRecords = ReferenceEquals(updated, source);
        if (total is { } value)
        {
            totalCount = value;
        }
        else if (!refreshedSameRecords)
        {
            totalCount = updated.Count;
        }

        // Sorting happens first so the no-change check compares against the order that would be
        // displayed.
        var sorted = TableSort.Apply(updated, columns[sortColumn].Compare, sortDirection);
        // With no explicit restore, identical items in identical order (by T's default equality)
        // leave the list, selection and scroll untouched.
        if (restore is null
            && source.SequenceEqual(updated)
            && records.SequenceEqual(sorted))
        {
            return;
        }

        // Must capture before records is replaced, because Capture indexes into the old records.
        var position = restore ?? Capture();
        source = updated;
        list.ItemsSource = sorted;
        records = sorted;
        var retained = TableSelection.Retain(position.SelectedIds, sorted.Select(getId));
        // Groups the clear and the per-row selects into one batch rather than a change per row.
        using (list.Selection.BatchUpdate())
        {
            list.Selection.Clear();
            var anchorIndex = -1;
            for (var index = 0; index < sorted.Count; index++)
            {
                var id = getId(sorted[index]);
                if (retained.Contains(id))
                {
                    list.Selection.Select(index);
                }

                // The anchor is located by id even when that record is no longer selected.
                if (id == position.AnchorId)
                {
                    anchorIndex = index;
                }
            }

            // The anchor is only reassigned when the anchored record is still present in the new
            // list.
            if (anchorIndex >= 0)
            {
                list.Selection.AnchorIndex = anchorIndex;
            }
        }

        empty.IsVisible = sorted.Count == 0;
        // The offset is stored first and applied later, since the new items may not be laid out
        // yet.
        pendingOffset = position.Offset;
        RestoreOffset();
    }

    /// <summary>
    /// Does nothing if visibility is unchanged; hiding saves the current offset, and showing
    /// reapplies it because RestoreOffset only works while the list is effectively visible.
    /// </summary>
    internal void SetVisible(bool visible)
    {
        if (visible == View.IsVisible)
        {
            return;
        }

        if (!visible)
        {
            pendingOffset = Capture().Offset;
        }

        View.IsVisible = visible;
        if (visible)
        {
            RestoreOffset();
        }
    }

    /// <summary>
    /// Builds one button per column, each placed in the header grid column of the same index.
    /// </summary>
    private Control Header(string columnDefinitions)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(columnDefinitions),
            MinHeight = 38,
            Margin = new Thickness(12, 0, 13, 0),
            ColumnSpacing = 8
        };
        for (var index = 0; index < columns.Length; index++)
        {
            // Copies the loop index so every click handler keeps its own column number.
            var column = index;
            var indicator = Ui.Text("", 10, FontWeight.Normal, "AppMuted");
            indicators[index] = indicator;
            var content = Ui.Horizontal(7,
                Ui.Icon(columns[index].Glyph, 16, "AppMuted"),
                Ui.Text(columns[index].Title, 13, FontWeight.SemiBold),
                indicator);
            var button = new Button
            {
                Content = content,
                Background = Brushes.Transparent,
                BorderThickness = default,
                Padding = default,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            AutomationProperties.SetName(button, columns[index].Title);
            ToolTip.SetTip(button, columns[index].Title);
            // Clicking the current sort column flips direction, and clicking another column starts
            // ascending; Fill(source) then captures the current selection and scroll, and keeps
            // totalCount because the reference is unchanged.
            button.Click += (_, _) =>
            {
                if (sortColumn == column)
                {
                    sortDirection = sortDirection == SortDirection.Ascending
                        ? SortDirection.Descending
                        : SortDirection.Ascending;
                }
                else
                {
                    sortColumn = column;
                    sortDirection = SortDirection.Ascending;
                }

                UpdateIndicators();
                Fill(source);
            };
            Grid.SetColumn(button, index);
            header.Children.Add(button);
        }

        return header;
    }

    /// <summary>
    /// Only the active sort column shows an arrow; all others are blanked.
    /// </summary>
    private void UpdateIndicators()
    {
        for (var index = 0; index < indicators.Length; index++)
        {
            indicators[index].Text = index != sortColumn
                ? ""
                : sortDirection == SortDirection.Ascending ? "▲" : "▼";
        }
    }

    /// <summary>
    /// Posted at background priority so it runs after pending layout work; if the list is hidden or
    /// has no scroll viewer yet, the offset stays pending for the next SetVisible(true) or Fill.
    /// </summary>
    private void RestoreOffset()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (list.IsEffectivelyVisible && list.Scroll is { } scrollable && pendingOffset is { } offset)
            {
                scrollable.Offset = offset;
                pendingOffset = null;
            }
        }, DispatcherPriority.Background);
    }

    private static Border Rule(Control row)
    {
        var rule = new Border
        {
            Child = row,
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 39
        };
        rule.Bind(Border.BorderBrushProperty, Ui.Resource("AppLine"));
        return rule;
    }

    /// <summary>
    /// Renders with the standard ListBox theme through StyleKeyOverride.
    /// </summary>
    private sealed class LedgerList : ListBox
    {
        protected override Type StyleKeyOverride => typeof(ListBox);

        public override bool UpdateSelectionFromEvent(Control container, RoutedEventArgs e)
        {
            // On macOS in multiple mode, Control+left-click toggles the clicked row, and Shift
            // with it extends a range, instead of the base handling.
            if (OperatingSystem.IsMacOS()
                && SelectionMode == SelectionMode.Multiple
                && e is PointerPressedEventArgs { Handled: false } pressed
                && pressed.Properties.IsLeftButtonPressed
                && pressed.KeyModifiers.HasFlag(KeyModifiers.Control)
                && IndexFromContainer(container) is var index and >= 0)
            {
                UpdateSelection(
                    index,
                    true,
                    pressed.KeyModifiers.HasFlag(KeyModifiers.Shift),
                    true,
                    false,
                    false);
                e.Handled = true;
                return true;
            }

            return base.UpdateSelectionFromEvent(container, e);
        }
    }

    /// <summary>
    /// Holds ids rather than indexes so the selection can be matched against a re-sorted or
    /// replaced list.
    /// </summary>
    internal readonly record struct Position(
        HashSet<long> SelectedIds,
        long? AnchorId,
        Vector Offset);
}
