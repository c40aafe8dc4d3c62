/*
 * Lets the user pick a different main record for one mark. Reload fills the combo box with the
 * group's other records and shows the current main record. Preview asks the store for a
 * MainRecordPreview and keeps it in `shown`. Confirm hands that same object back, so any change of
 * selection first discards it and disables confirm. Preview, confirm and the initial load all go
 * through Run, which checks the parent's unlock state and turns failures into a feedback line,
 * while a one-second timer locks the view if the parent locks while the dialog is open.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Desktop;

// Main-record change dialog: the previous main record is shown first, then the chosen new one
// is previewed, and the change is applied only after confirmation.
internal sealed class MainRecordDialog : Window
{
    private readonly GaldaVioStore store;
    private readonly long markId;
    private readonly ComboBox choices = new() { MinWidth = 340, MaxWidth = 700 };
    private readonly StackPanel workspace = new() { Spacing = 8 };
    private readonly ContentControl previous = new();
    private readonly ContentControl review = new();
    private readonly TextBlock feedback = Ui.Feedback("AppNegative");
    private readonly Button preview;
    private readonly Button confirm;
    /// <summary>
    /// The preview that Confirm will submit. ClearPreview resets it to null, so it is set only
    /// while its result card is on screen.
    /// </summary>
    private MainRecordPreview? shown;

    internal MainRecordDialog(GaldaVioStore store, long markId)
    {
        this.store = store;
        this.markId = markId;
        Title = Localization.Get("ChangeMainRecord");
        Width = 740;
        Height = 555;
        MinWidth = 560;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetName(
            choices,
            Localization.Get("NewMainRecord"));

        preview = Ui.DialogButton(
            Localization.Get("ImportPreview"),
            () => Run(Preview),
            Glyph.Grades,
            false);
        confirm = Ui.DialogButton(
            Localization.Get("ConfirmMainRecord"),
            () => Run(Confirm),
            Glyph.Check,
            true,
            false);
        // A new selection invalidates the shown preview, so Confirm can never submit a result
        // computed for a different record.
        choices.SelectionChanged += (_, _) => ClearPreview();
        workspace.Children.AddRange(new Control[] { GradeRecordView.Heading("PreviousMainRecord"), previous, GradeRecordView.Heading("NewMainRecord"), choices, review });

        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(18), RowSpacing = 10 };
        root.Children.Add(new ScrollViewer { Content = workspace });
        var close = Ui.DialogButton(Localization.Get("Close"), Close);
        close.IsCancel = true;
        var footer = new StackPanel { Spacing = 7 };
        footer.Children.Add(feedback);
        footer.Children.Add(Ui.DialogFooterWithAuxiliary(preview, close, confirm));
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;

        Ui.TrackActivity(this, store.Parent);
        // Polls the unlock state each second. The Closed handler stops it so it does not keep
        // ticking after the window is gone.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { if (!store.Parent.IsUnlocked) Lock(); };
        Closed += (_, _) => timer.Stop();
        Run(Reload);
        timer.Start();
    }

    /// <summary>
    /// Null when nothing is selected or the item's Tag is not a MatchSourceRecord.
    /// </summary>
    private MatchSourceRecord? Selection => (choices.SelectedItem as ComboBoxItem)?.Tag as MatchSourceRecord;

    private void Reload()
    {
        var group = store.GetMainRecordChoices(markId);
        // The current main record is excluded, and OrderBy on the bool puts active records before
        // deleted ones. For example, main A plus B (deleted) and C (active) gives C, then B. A
        // null group yields an empty array.
        var eligible = group?.Records
            .Where(item => item.Id != group.Main.Id)
            .OrderBy(item => item.IsDeleted)
            .Select(item => GradeRecordView.Choice(GradeRecordView.RecordLabel(item), item))
            .ToArray() ?? Array.Empty<ComboBoxItem>();
        // With no eligible records, the workspace and both action buttons are hidden and only the
        // stale message remains.
        preview.IsVisible = confirm.IsVisible = workspace.IsVisible = eligible.Length > 0;
        choices.ItemsSource = eligible;
        // No record is preselected, so after ClearPreview the preview button stays disabled until
        // the user chooses one.
        choices.SelectedIndex = -1;
        ClearPreview();
        if (group is not null) ShowPrevious(group.Main, group.EligibleDate);
        if (eligible.Length == 0) Ui.SetLine(feedback, Localization.Get("MainRecordStale"));
    }

    private void ClearPreview()
    {
        shown = null;
        review.Content = null;
        confirm.IsEnabled = false;
        preview.IsEnabled = Selection is not null;
        Ui.SetLine(feedback, null);
    }

    private void ShowPrevious(MatchSourceRecord record, DateOnly? due)
    {
        var panel = GradeRecordView.RecordDetails(record);
        panel.Children.Add(GradeRecordView.Line(RecordState(record)));
        panel.Children.Add(GradeRecordView.Line(Due(due)));
        previous.Content = Ui.Card(panel, new Thickness(10));
    }

    private void Preview()
    {
        ClearPreview();
        if (Selection is not { } selected) return;
        // A null result means the change can no longer be computed, so Stale reloads the choices
        // and reports it.
        shown = store.PreviewMainRecordChange(markId, selected.Id, DateTimeOffset.Now);
        if (shown is not { } result) {
            Stale();
            return;
        }
        // The previous-record card is redrawn from the preview's own snapshot, so both cards
        // describe the same state.
        ShowPrevious(result.Previous, result.PreviousEligibleDate);
        var panel = GradeRecordView.RecordDetails(result.NewMain);
        panel.Children.Insert(0, GradeRecordView.Heading("MainRecordFinancialPreview"));
        panel.Children.Add(GradeRecordView.Line(Localization.Format("MatchStatus", GradeRecordView.Status(result.State, result.IsDisputed))));
        panel.Children.Add(GradeRecordView.Line(Due(result.EligibleDate)));
        panel.Children.Add(GradeRecordView.Line(Localization.Format(
            "MatchContribution",
            Signed(result.Posted),
            Signed(result.Target))));
        panel.Children.Add(GradeRecordView.Line(Localization.Format(
            "MainRecordAdjustment",
            result.PendingAdjustment is { } adjustment ? Signed(adjustment) : "—")));
        // Without an immediate accrual, the line states that the balance is unchanged.
        panel.Children.Add(GradeRecordView.Line(
            result.ImmediateAccrual is { } accrual
            ? Localization.Format("MergeImmediateAccrual", Signed(accrual))
            : Localization.Get("MainRecordBalanceUnchanged")));
        review.Content = Ui.Card(panel, new Thickness(10), true);
        confirm.IsEnabled = true;
        review.BringIntoView();
    }

    private void Confirm()
    {
        if (shown is not { } result) return;
        // Close(true) sets the dialog result. A rejected confirmation reloads instead of closing.
        if (store.TryConfirmMainRecordChange(result, DateTimeOffset.Now)) Close(true);
        else Stale();
    }

    /// <summary>
    /// The message is set after Reload because Reload's ClearPreview empties the feedback line.
    /// </summary>
    private void Stale() { Reload(); Ui.SetLine(feedback, Localization.Get("MainRecordStale")); }

    private void Run(Action operation)
    {
        try
        {
            // The unlock check runs before every operation, and an UnauthorizedAccessException
            // raised inside one also ends in Lock.
            if (store.Parent.IsUnlocked) operation();
            else Lock();
        }
        catch (UnauthorizedAccessException) { Lock(); }
        catch (Exception exception)
        {
            // Any other failure is logged under a fixed operation tag, and the preview is cleared
            // so a half-built result cannot be confirmed.
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=change_main_record");
            ClearPreview();
            Ui.SetLine(feedback, Localization.Get("ActionError"));
        }
    }

    private void Lock()
    {
        // Drops the choices and the previous-record card so no record data stays visible while the
        // parent is locked.
        choices.ItemsSource = null;
        previous.Content = null;
        ClearPreview();
        workspace.IsVisible = preview.IsVisible = confirm.IsVisible = false;
        Ui.SetLine(feedback, Localization.Get("ParentLocked"));
    }

    private static string RecordState(MatchSourceRecord record) => Localization.Format("MatchStatus", Localization.Get(record.IsDeleted ? "DeletedState" : "MainRecordActive"));
    /// <summary>
    /// Shows "—" when there is no eligible date.
    /// </summary>
    private static string Due(DateOnly? due) => Localization.Format("MatchDue", due is { } date ? Ui.Date(date) : "—");
    private static string Signed(long amount) => Ui.Amount(amount, signed: true);
}
