/*
 * Reviews open grade matches one pair at a time. It loads a match review from the store, lists
 * each open pair, and shows the disputed and candidate grades side by side. The user can add
 * related grades and pick which record becomes the main one. Preview asks the store for a merge
 * preview over the included grades, and Confirm commits that same preview object. Changing the
 * pair, the included set or the main choice clears the preview, so a merge can't be confirmed
 * against choices that differ from what was last shown. The distinct, preview and confirm actions
 * run through Run, and a one-second timer also locks the dialog once the parent is no longer
 * unlocked.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;

namespace GaldaVio.Desktop;

internal sealed class MatchDialog : Window
{
    private readonly GaldaVioStore store;
    private readonly Action refreshOwner;
    private readonly ComboBox pairs = new()
    {
        MinWidth = 340,
        MaxWidth = 780
    };
    private readonly ComboBox main = new()
    {
        MinWidth = 340,
        MaxWidth = 780
    };
    private readonly StackPanel comparison = new() { Spacing = 8 };
    private readonly StackPanel workspace = new() { Spacing = 8 };
    private readonly StackPanel financialPreview = new() { Spacing = 3 };
    private readonly TextBlock feedback = Ui.Feedback("AppNegative");
    private readonly TextBlock status = Ui.Feedback("AppMuted");
    private readonly Button distinct;
    private readonly Button preview;
    private readonly Button confirm;
    /// <summary>
    /// Grade ids whose records are offered as main choices and sent to the merge preview; after
    /// ShowPair it always holds the pair's two ids, plus any related grades the user has checked.
    /// </summary>
    private readonly HashSet<long> included = [];
    /// <summary>
    /// Assigned by the Reload call in the constructor, before any handler can read it.
    /// </summary>
    private MatchReview review = null!;
    /// <summary>
    /// The preview currently on screen. Confirm submits this object rather than recomputing, and
    /// ClearPreview resets it to null.
    /// </summary>
    private GradeMergePreview? shownPreview;
    /// <summary>
    /// True while Reload replaces the pair list, so the SelectionChanged handler skips ShowPair
    /// during the fill; Reload then calls ShowPair once itself.
    /// </summary>
    private bool filling;

    internal MatchDialog(GaldaVioStore store, Action refreshOwner, long? selectedGrade)
    {
        this.store = store;
        this.refreshOwner = refreshOwner;
        Title = Localization.Get("ImportMatches");
        Width = 900;
        Height = 670;
        MinWidth = 650;
        MinHeight = 510;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetName(pairs, Localization.Get("ChooseMatch"));
        AutomationProperties.SetName(main, Localization.Get("MainMatchRecord"));
        pairs.SelectionChanged += (_, _) =>
        {
            if (!filling)
            {
                ShowPair();
            }
        };
        // Picking another main record invalidates any preview, which also disables Confirm until
        // Preview runs again.
        main.SelectionChanged += (_, _) => ClearPreview();
        distinct = Ui.DialogButton(Localization.Get("MatchDistinct"), ResolveDistinct, null, false, false);
        preview = Ui.DialogButton(Localization.Get("ImportPreview"), Preview, Glyph.Grades, false, false);
        confirm = Ui.DialogButton(Localization.Get("ConfirmMatchMerge"), Confirm, Glyph.Check, true, false);
        workspace.Children.AddRange([
            GradeRecordView.Heading("ChooseMatch"),
            pairs,
            comparison,
            GradeRecordView.Heading("MainMatchRecord"),
            main,
            financialPreview
        ]);
        Grid root = new() { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 10, Margin = new Thickness(18) };
        root.Children.Add(new ScrollViewer { Content = workspace });
        Button close = Ui.DialogButton(Localization.Get("Close"), Close, null, false, false);
        close.IsCancel = true;
        WrapPanel actions = new() { ItemSpacing = 8, LineSpacing = 5 };
        actions.Children.Add(distinct);
        actions.Children.Add(preview);
        StackPanel footer = new() { Spacing = 7 };
        footer.Children.Add(feedback);
        footer.Children.Add(status);
        footer.Children.Add(Ui.DialogFooterWithAuxiliary(actions, new Control[] { close, confirm }));
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;
        Ui.TrackActivity(this, store.Parent);
        // Polls the parent's unlock state every second, so the dialog locks even when the user
        // does nothing; it is stopped on Closed.
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (!store.Parent.IsUnlocked)
            {
                Lock();
            }
        };
        Closed += (_, _) => timer.Stop();
        Reload(selectedGrade: selectedGrade);
        timer.Start();
    }

    /// <summary>
    /// The combo items are built from review.Matches in the same order, so the selected index maps
    /// straight into that array; index -1 gives null.
    /// </summary>
    private OpenGradeMatch? SelectedPair => pairs.SelectedIndex is >= 0 and var index ? review.Matches[index] : null;

    /// <summary>
    /// The Tag holds the record that FillMainChoices attached to each item.
    /// </summary>
    private MatchSourceRecord? SelectedMain => (main.SelectedItem as ComboBoxItem)?.Tag as MatchSourceRecord;

    /// <summary>
    /// Picks the first match whose id equals matchId, or whose disputed or candidate grade equals
    /// selectedGrade, and falls back to index 0. With both arguments null, no comparison matches,
    /// so the first match is selected.
    /// </summary>
    private void Reload(long? matchId = null, long? selectedGrade = null)
    {
        review = store.GetMatchReview();
        var index = 0;
        for (var i = 0; i < review.Matches.Length; i++)
        {
            var pair = review.Matches[i];
            if (pair.Id == matchId || pair.DisputedId == selectedGrade || pair.CandidateId == selectedGrade)
            {
                index = i;
                break;
            }
        }

        filling = true;
        pairs.ItemsSource = review.Matches.Select(pair =>
            GradeRecordView.Choice($"#{pair.Id} · {GradeRecordView.RecordLabel(review.Grades[pair.DisputedId].Main)} ↔ {GradeRecordView.RecordSource(review.Grades[pair.CandidateId].Main)}", null)).ToArray();
        pairs.SelectedIndex = review.Matches.IsEmpty ? -1 : index;
        filling = false;
        ShowPair();
    }

    private void ShowPair()
    {
        comparison.Children.Clear();
        included.Clear();
        // With no pair selected, the workspace and every action button except Close are hidden.
        workspace.IsVisible = distinct.IsVisible = preview.IsVisible = confirm.IsVisible = SelectedPair is not null;
        Ui.SetLine(feedback, null);
        if (SelectedPair is not { } pair)
        {
            ClearPreview();
            Ui.SetLine(status, Localization.Get("NoOpenMatches"));
            return;
        }

        // The pair's own two grades are always part of the merge set and get no checkbox.
        included.UnionWith([pair.DisputedId, pair.CandidateId]);
        Grid sideBySide = new() { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        sideBySide.Children.Add(Card(review.Grades[pair.DisputedId]));
        Control candidate = Card(review.Grades[pair.CandidateId]);
        Grid.SetColumn(candidate, 1);
        sideBySide.Children.Add(candidate);
        comparison.Children.Add(sideBySide);

        // Other grade ids the review relates to the disputed grade, minus the pair itself, in
        // ascending order; each one is offered unchecked inside an expander showing its card.
        var others = review.RelatedIds(pair.DisputedId, null).Where(id => !included.Contains(id)).Order().ToArray();
        if (others.Length > 0)
        {
            comparison.Children.Add(GradeRecordView.Heading("RelatedMatchGrades"));
        }

        foreach (var id in others)
        {
            CheckBox include = new() { Content = Localization.Format("IncludeMatchGrade", GradeRecordView.RecordLabel(review.Grades[id].Main)) };
            Expander wrapper = new() { Header = include, Content = Card(review.Grades[id]) };
            // Toggling a related grade rebuilds the main-record choices, which also clears the
            // preview.
            include.IsCheckedChanged += (_, _) =>
            {
                if (include.IsChecked == true)
                {
                    included.Add(id);
                }
                else
                {
                    included.Remove(id);
                }

                FillMainChoices();
            };
            comparison.Children.Add(wrapper);
        }

        FillMainChoices();
    }

    private void FillMainChoices()
    {
        var selected = SelectedMain?.Id;
        // Records come grouped by ascending grade id, then two stable sorts move non-deleted
        // records first and, among those, non-manual ones first. For example, records A (deleted),
        // B (manual) and C (neither) end up as C, B, A.
        var options = included.OrderBy(id => id)
            .SelectMany(id => review.Grades[id].Records)
            .OrderBy(value => value.IsDeleted)
            .ThenBy(value => value.IsManual)
            .ToArray();
        main.ItemsSource = options.Select(record =>
            GradeRecordView.Choice(GradeRecordView.RecordLabel(record), record)).ToArray();
        // Keeps the previous main record if its id is still among the options; FindIndex gives -1
        // otherwise, and Math.Max turns that into the first option.
        main.SelectedIndex = Math.Max(0, Array.FindIndex(options, record => record.Id == selected));
        ClearPreview();
    }

    private void ClearPreview()
    {
        shownPreview = null;
        confirm.IsEnabled = false;
        financialPreview.Children.Clear();
        Ui.SetLine(feedback, null);
        Ui.SetLine(status, null);
    }

    private void Preview() => Run(() =>
    {
        ClearPreview();
        if (SelectedPair is not { } pair || SelectedMain is not { } selected)
        {
            return;
        }

        // Compares how many ids RelatedIds returns for the included set against the included
        // count. A mismatch is reported as a disconnected selection, and no preview is requested.
        if (review.RelatedIds(pair.DisputedId, included).Count != included.Count)
        {
            Ui.SetLine(feedback, Localization.Get("MatchDisconnected"));
            return;
        }

        // The selected record's RootId is passed on its own and left out of the included ids sent
        // with it, along with the record id and the current time. A null result means the match
        // changed underneath, which is handled as stale.
        shownPreview = store.PreviewMatchMerge(pair.Id, selected.RootId,
            included.Where(id => id != selected.RootId), selected.Id, DateTimeOffset.Now);
        if (shownPreview is not { } value)
        {
            Stale(pair.Id);
            return;
        }

        StackPanel stack = new() { Spacing = 3 };
        stack.Children.Add(GradeRecordView.Heading("MergeFinancialPreview"));
        stack.Children.Add(GradeRecordView.Line(GradeRecordView.RecordLabel(value.Main), false));
        if (Ui.Comment("CommentPrefix", value.Main.Comment) is { } comment)
        {
            stack.Children.Add(GradeRecordView.Line(comment, false));
        }

        stack.Children.Add(GradeRecordView.Line(Localization.Format("MergeAmounts", Amount(value.Posted), Amount(value.Target), Amount(value.Compensation)), false));
        stack.Children.Add(GradeRecordView.Line(Localization.Format("MatchStatus", GradeRecordView.Status(value.State, value.IsDisputed)), false));
        if (value.ImmediateAccrual is { } immediate)
        {
            stack.Children.Add(GradeRecordView.Line(Localization.Format("MergeImmediateAccrual", Amount(immediate)), false));
        }
        else if (value.EligibleDate is { } eligible)
        {
            stack.Children.Add(GradeRecordView.Line(Localization.Format("MatchDue", Ui.Date(eligible)), false));
        }

        financialPreview.Children.Add(Ui.Card(stack, new Thickness(10), true));
        // A conflicting preview stays visible but cannot be confirmed; the conflict message points
        // the user to the distinct resolution.
        confirm.IsEnabled = !value.HasConflict;
        if (value.HasConflict)
        {
            Ui.SetLine(feedback, Localization.Get("MatchDistinctConflict"));
        }

        financialPreview.BringIntoView();
    });

    /// <summary>
    /// Resolving as distinct needs no preview or main record, only a selected pair.
    /// </summary>
    private void ResolveDistinct() => Run(() =>
    {
        if (SelectedPair is not { } pair)
        {
            return;
        }

        if (!store.TryResolveMatchAsDistinct(pair.Id, DateTimeOffset.Now))
        {
            Stale(pair.Id);
            return;
        }

        Updated("MatchResolved");
    });

    private void Confirm() => Run(() =>
    {
        // The guard is repeated because Confirm may only commit a conflict-free preview that is
        // still on screen.
        if (shownPreview is not { HasConflict: false } value || SelectedPair is not { } pair)
        {
            return;
        }

        if (!store.TryConfirmMatchMerge(value, DateTimeOffset.Now))
        {
            Stale(pair.Id);
            return;
        }

        Updated("MatchMerged");
    });

    /// <summary>
    /// Reload runs before the message because ShowPair and ClearPreview blank the feedback line.
    /// Reloading on the same match id keeps the user on that pair if it is still open, otherwise on
    /// the first one.
    /// </summary>
    private void Stale(long matchId)
    {
        Reload(matchId: matchId);
        refreshOwner();
        Ui.SetLine(feedback, Localization.Get("MatchStale"));
    }

    /// <summary>
    /// The owner is refreshed and the review reloaded first; the status is set last because
    /// reloading clears it. When no matches remain, the no-open-matches note is appended.
    /// </summary>
    private void Updated(string message)
    {
        refreshOwner();
        Reload();
        Ui.SetLine(status, review.Matches.IsEmpty
            ? Localization.Get(message) + " " + Localization.Get("NoOpenMatches")
            : Localization.Get(message));
    }

    /// <summary>
    /// Checks the unlock state before each action. An UnauthorizedAccessException locks the dialog,
    /// and any other exception is logged under a fixed tag, clears the preview and shows a generic
    /// error.
    /// </summary>
    private void Run(Action operation)
    {
        try
        {
            if (!store.Parent.IsUnlocked)
            {
                Lock();
                return;
            }

            operation();
        }
        catch (UnauthorizedAccessException)
        {
            Lock();
        }
        catch (Exception ex)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", ex, "operation=match_decision");
            ClearPreview();
            Ui.SetLine(feedback, Localization.Get("ActionError"));
        }
    }

    /// <summary>
    /// Hides the workspace and the action buttons but leaves Close, so the user can still leave the
    /// dialog.
    /// </summary>
    private void Lock()
    {
        ClearPreview();
        workspace.IsVisible = distinct.IsVisible = preview.IsVisible = confirm.IsVisible = false;
        Ui.SetLine(feedback, Localization.Get("ParentLocked"));
    }

    /// <summary>
    /// Summarises one grade; the due date and pending correction lines appear only when those
    /// values are present.
    /// </summary>
    private static Control Card(MatchGrade grade)
    {
        StackPanel stack = GradeRecordView.RecordDetails(grade.Main);
        stack.Children.Add(GradeRecordView.Line(Localization.Format("MatchStatus", GradeRecordView.Status(grade.State, grade.IsDisputed)), false));
        stack.Children.Add(GradeRecordView.Line(Localization.Format("MatchContribution", Amount(grade.Posted), Amount(grade.Target)), false));
        if (grade.EligibleDate is { } eligible)
        {
            stack.Children.Add(GradeRecordView.Line(Localization.Format("MatchDue", Ui.Date(eligible)), false));
        }

        if (grade.PendingAdjustment is { } pending)
        {
            stack.Children.Add(GradeRecordView.Line(Localization.Get("PendingCorrection") + " " + Amount(pending), false));
        }

        return Ui.Card(stack, new Thickness(10), false);
    }

    private static string Amount(long amount) => Ui.Amount(amount, true);
}
