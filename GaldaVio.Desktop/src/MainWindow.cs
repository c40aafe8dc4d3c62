/*
 * An Avalonia main window for a points ledger. It shows four totals, a grade table and an
 * operation table that share date filters, and a detail panel for the selected record. Parent-only
 * actions are shown only while ParentAccess is unlocked. Data flows from Refresh to ReadView,
 * which applies due accrual through store.Refresh or reads store.GetOverview, and then to
 * RefreshView. RefreshView fills both tables with filtered rows and then updates the counts and
 * detail panels. The exclusiveDialogOpen and databaseBusy flags stop a second data dialog from
 * opening, stop timed refreshes from running, and stop the window from closing while a dialog or
 * database job is active. A settings change calls BuildView again, which recreates every control
 * field, so filter values and typed dates are kept in plain fields rather than in the controls.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using GaldaVio.Core.Import;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using GradePosition = GaldaVio.Desktop.RecordTable<GaldaVio.Core.Data.GradeSummary>.Position;
using OperationPosition = GaldaVio.Desktop.RecordTable<GaldaVio.Core.Data.OperationSummary>.Position;

namespace GaldaVio.Desktop;

/// <summary>
/// Every control field below is reassigned on each BuildView call, so a handler that captured an
/// older control would point at a control that is no longer shown.
/// </summary>
sealed class MainWindow : Window
{
    readonly GaldaVioStore store;
    readonly GaldaVioApplication app;
    /// <summary>
    /// Applied date bounds, shared by the grade and operation filters; null means that side of the
    /// range is open.
    /// </summary>
    DateOnly? filterFrom;
    DateOnly? filterTo;
    /// <summary>
    /// The applied subject; UpdateSubjectChoices sets it back to null once no grade has that
    /// subject any more.
    /// </summary>
    string? filterSubjectName;
    /// <summary>
    /// Holds the selected grade value, which equals the valueFilter index because index 0 is the
    /// "all values" entry.
    /// </summary>
    int? filterGradeValue;
    GradeFilterState? filterGradeState;
    OperationKind? filterOperationKind;
    /// <summary>
    /// Set on the first BuildView so that the default range, open start and today as end, is
    /// applied once and later rebuilds keep what the user chose.
    /// </summary>
    bool filtersInitialized;
    /// <summary>
    /// Stores the resource key instead of the message text so a rebuild after a language change
    /// shows the error in the new language.
    /// </summary>
    string? filterErrorKey;
    /// <summary>
    /// The pending adjustment read by the last UpdateGrade call; ConfirmSelected sends exactly this
    /// object, so the store can reject it as stale if it has changed since it was shown.
    /// </summary>
    PendingAdjustment? shownAdjustment;
    /// <summary>
    /// True while RefreshView refills the tables; the selection handlers ignore events in that time
    /// because RefreshView updates both detail panels itself afterwards.
    /// </summary>
    bool filling;
    /// <summary>
    /// The lock state last applied by UpdateMode; it is null before the first call, so that call
    /// always applies, and UpdateTab treats null as locked.
    /// </summary>
    bool? unlocked;
    /// <summary>
    /// Set while a dialog opened through ShowExclusiveDialog or AccrueSelected is showing; it
    /// blocks other exclusive dialogs and cancels window closing.
    /// </summary>
    bool exclusiveDialogOpen;
    /// <summary>
    /// Set by dialogs through SetDatabaseBusy or by ShowExclusiveDialog; while set, Refresh and
    /// grade-detail reads skip the store.
    /// </summary>
    bool databaseBusy;
    readonly string instanceDirectory;
    /// <summary>
    /// Plugin discovery started by the constructor; RediscoverPlugins waits for it before it starts
    /// a new discovery.
    /// </summary>
    readonly Task<PluginCatalog> startupDiscovery;

    /// <summary>
    /// The order must match the stateFilter items after the leading "all" entry, because a combo
    /// index i maps to GradeFilterStates[i - 1].
    /// </summary>
    static readonly GradeFilterState[] GradeFilterStates =
        [GradeFilterState.Pending, GradeFilterState.Accrued, GradeFilterState.Deleted, GradeFilterState.Disputed];
    /// <summary>
    /// Maps typeFilter indexes the same way: index i maps to OperationFilterKinds[i - 1].
    /// </summary>
    static readonly OperationKind[] OperationFilterKinds = [OperationKind.Accrual, OperationKind.Adjustment, OperationKind.Spend, OperationKind.SpendReversal];

    TextBlock? balance;
    TextBlock? earned;
    TextBlock? spent;
    TextBlock? pending;
    TextBlock? refreshError;
    TextBlock? appTitle;
    DateField? filterStart;
    DateField? filterEnd;
    /// <summary>
    /// Raw text of the two date fields, kept so BuildView can recreate the fields with the same
    /// entries.
    /// </summary>
    string filterStartText = "";
    string filterToText = "";
    ComboBox? subjectFilter;
    ComboBox? valueFilter;
    ComboBox? stateFilter;
    ComboBox? typeFilter;
    Control? gradeFilters;
    Control? operationFilters;
    TextBlock? filterCount;
    TextBlock? filterError;
    TextBlock? actionError;
    TabStrip? tabs;
    ContentControl? mode;
    Button? enter;
    Button? leave;
    Button? add;
    Button? spend;
    Button? import;
    Button? matches;
    Button? edit;
    Button? delete;
    Button? early;
    Button? confirm;
    Button? changeMain;
    Button? subjects;
    Button? plugins;
    Button? fetch;
    Control? gradeDetails;
    Control? operationDetails;
    Control? gradeActions;
    Control? operationActions;
    TextBlock? gradeTitle;
    TextBlock? gradeSources;
    TextBlock? gradeRelated;
    TextBlock? gradeComment;
    TextBlock? gradeScheduled;
    TextBlock? gradePosted;
    TextBlock? gradeBlocked;
    TextBlock? adjustmentAmount;
    Control? pendingDetail;
    TextBlock? operationTitle;
    TextBlock? operationDate;
    TextBlock? operationAmount;
    TextBlock? operationComment;
    TextBlock? operationReason;
    TextBlock? operationGrade;
    TextBlock? originalSpendDate;
    TextBlock? originalSpendAmount;
    TextBlock? originalSpendComment;
    Control? originalSpendLine;
    RecordTable<GradeSummary>? grades;
    RecordTable<OperationSummary>? history;
    /// <summary>
    /// Star and fixed column widths shared by the grade table header and every row built by Row;
    /// the four entries must stay aligned with GradeColumnsFor and GradeRow.
    /// </summary>
    const string GradeColumns = "1.1*,2*,.8*,1.25*";
    /// <summary>
    /// The first operation column is a fixed 156 pixels for the date and time; the remaining three
    /// share the width.
    /// </summary>
    const string OperationColumns = "156,1.05*,.75*,1.8*";

    /// <summary>
    /// Goes through ShowExclusiveDialog, so F1 or the Help button does nothing while another
    /// exclusive dialog is open or the database is busy.
    /// </summary>
    async void ShowHelp()
    {
        await ShowExclusiveDialog(() => new HelpDialog(
            Localization.Get("Help"),
            Localization.ReadHelp(),
            Localization.Get("CopyHelp"),
            Localization.Get("Close")));
    }

    /// <summary>
    /// An iterator, so items and their enabled flags are computed each time SetMenu's consumer
    /// enumerates it, from the selection at that moment; the two accrual and match items appear
    /// only when unlocked.
    /// </summary>
    IEnumerable<MenuItem> GradeMenu()
    {
        if (ParentAccess.IsUnlocked)
        {
            yield return MenuItem(
                "AccrueNow",
                AccrueSelected,
                AccrualSelection().Eligible > 0);
            // The handler checks HasOpenMatch again at click time because the selection can change
            // between building the menu and clicking the item.
            yield return MenuItem("ResolveSelectedMatch", () =>
            {
                var grade = grades?.Selected;
                if (grade?.HasOpenMatch == true)
                    ShowParent(() => new MatchDialog(store, () => Refresh(null, null, accrueDue: true), grade.Id));
            }, grades?.Selected?.HasOpenMatch == true);
        }

        yield return MenuItem("CopyData", CopyGrades, grades?.Count > 0);
        yield return MenuItem("SelectAllRows", () => grades?.SelectAll());
        yield return MenuItem("ClearSelection", () => grades?.ClearSelection(), grades?.Count > 0);
    }

    /// <summary>
    /// Builds a localized menu item; enabled defaults to true, as used for "SelectAllRows".
    /// </summary>
    static MenuItem MenuItem(string key, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = Localization.Get(key), IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Copies the selected grades as four columns in table order; a disputed grade shows the
    /// disputed label instead of its state.
    /// </summary>
    void CopyGrades()
    {
        CopyRows((grades?.SelectedRecords ?? []).Select(grade => new[]
        {
            Ui.Date(grade.Date), grade.Subject,
            grade.Value.ToString(CultureInfo.InvariantCulture),
            Localization.Get(grade.IsDisputed ? "DisputedState" : StateKey(grade.State))
        }));
    }

    /// <summary>
    /// The fourth column joins the comment and the reason with " · "; OfType&lt;string&gt; drops
    /// whichever is null, so a row with neither gives an empty cell.
    /// </summary>
    void CopyOperations()
    {
        CopyRows((history?.SelectedRecords ?? []).Select(operation => new[]
        {
            Ui.DateTimeText(operation.PostedAt), OperationText(operation),
            operation.Amount.ToString(CultureInfo.InvariantCulture),
            string.Join(" · ", new[] { Ui.Comment("CommentPrefix", operation.Comment), OperationReason(operation) }.OfType<string>())
        }));
    }

    /// <summary>
    /// Rows become tab-separated cells and newline-separated lines. Errors go to refreshError when
    /// the operations table is visible, because actionError sits inside the grade detail panel and
    /// would be hidden then.
    /// </summary>
    async void CopyRows(IEnumerable<string[]> rows)
    {
        try
        {
            var text = string.Join(Environment.NewLine,
                rows.Select(row => string.Join('\t', row.Select(QuoteCell))));
            // An empty selection gives empty text and the clipboard is left untouched, so its
            // previous contents survive.
            if (text.Length > 0 && Clipboard is { } clipboard)
                await clipboard.SetTextAsync(text);
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=copy_rows");
            Ui.SetLine(history?.View.IsVisible == true ? refreshError : actionError,
                Localization.Get("ActionError"));
        }
    }

    /// <summary>
    /// Quotes only cells that contain a tab, CR, LF or quote, doubling inner quotes; for example,
    /// a"b becomes "a""b" and plain text passes unchanged.
    /// </summary>
    static string QuoteCell(string cell) =>
        cell.IndexOfAny(['\t', '\r', '\n', '"']) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;

    ParentAccess ParentAccess => store.Parent;

    /// <summary>
    /// Order matters: discovery starts first on the thread pool, and BuildView must run before
    /// RefreshView because RefreshView dereferences the control fields. The first read uses
    /// store.Refresh, so due accrual is applied at startup.
    /// </summary>
    internal MainWindow(GaldaVioStore store, GaldaVioApplication app, string instanceDirectory)
    {
        this.store = store;
        this.app = app;
        this.instanceDirectory = instanceDirectory;
        startupDiscovery = DiscoverPlugins();
        Width = 1180;
        Height = 700;
        MinWidth = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BuildView();
        RefreshView(store.Refresh(DateTimeOffset.Now), store.GetOperations());
        // Captured before the window opens; the Opened handler then requires PIN setup and closes
        // the window if the setup dialog does not return true.
        var needsPin = !ParentAccess.IsConfigured;
        UpdateMode();
        // Polls every second; UpdateMode returns at once when the lock state is unchanged, so this
        // only rebuilds the mode controls when the state flips.
        var sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        sessionTimer.Tick += (_, _) => UpdateMode();
        sessionTimer.Start();
        // BR-01: running accrual is applied during use as well as at startup.
        var accrualTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        accrualTimer.Tick += (_, _) => Refresh(accrueDue: true);
        accrualTimer.Start();
        // Closing is refused while a data dialog or database job is active, so the window cannot
        // close underneath it.
        Closing += (_, e) =>
        {
            if (exclusiveDialogOpen || databaseBusy)
                e.Cancel = true;
        };
        Ui.TrackActivity(this, ParentAccess);
        // Tunnel routing lets the window see F1 before the focused child does; F1 pressed with any
        // modifier is ignored.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None)
            {
                ShowHelp();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Stops both timers and locks parent access so the unlocked state does not outlive the
        // window.
        Closed += (_, _) =>
        {
            sessionTimer.Stop();
            accrualTimer.Stop();
            ParentAccess.Lock();
        };
        Opened += async (_, _) =>
        {
            if (needsPin && !await new PinDialog(ParentAccess, PinDialog.Mode.Setup, SetDatabaseBusy).ShowDialog<bool>(this))
                Close();
            UpdateMode();
        };
    }

    /// <summary>
    /// Skipped while databaseBusy is set, so the 30-second timer never reads the store during an
    /// import or a plugin run. Success clears refreshError; a failure is logged and shown there.
    /// The optional positions pass through to the table Fill calls.
    /// </summary>
    void Refresh(GradePosition? gradePosition = null, OperationPosition? historyPosition = null, bool accrueDue = true)
    {
        if (databaseBusy)
            return;
        try
        {
            var (overview, operations) = ReadView(accrueDue);
            RefreshView(overview, operations, gradePosition, historyPosition);
            Ui.SetLine(refreshError, null);
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=refresh");
            Ui.SetLine(refreshError, Localization.Get("RefreshError"));
        }
    }

    (GaldaVioOverview Overview, IReadOnlyList<OperationSummary> Operations) ReadView(bool accrueDue = true) =>
        (accrueDue ? store.Refresh(DateTimeOffset.Now) : store.GetOverview(),
         store.GetOperations());

    /// <summary>
    /// UpdateSubjectChoices runs before the GradeFilter is built because it may clear
    /// filterSubjectName; a vanished subject then no longer hides every grade.
    /// </summary>
    void RefreshView(
        GaldaVioOverview overview,
        IReadOnlyList<OperationSummary> operations,
        GradePosition? gradePosition = null,
        OperationPosition? historyPosition = null)
    {
        Ui.SetAmount(balance, overview.Balance);
        Ui.SetAmount(earned, overview.Earned);
        Ui.SetAmount(spent, overview.Spent);
        Ui.SetAmount(pending, overview.Pending);
        matches!.Content = Localization.Format("MatchesCount", overview.OpenMatchCount);
        matches.IsEnabled = overview.OpenMatchCount > 0;
        UpdateSubjectChoices(overview.Grades);
        var gradeFilter = new GradeFilter(filterFrom, filterTo, filterSubjectName, filterGradeValue, filterGradeState);
        var operationFilter = new OperationFilter(filterFrom, filterTo, filterOperationKind);
        filling = true;
        try
        {
            // Fill receives the filtered rows plus the unfiltered total, which later feed
            // DisplayedCount and SourceCount for the "shown of total" text.
            grades!.Fill(GradeTableData.Filter(overview.Grades, gradeFilter), gradePosition, overview.Grades.Count);
            history!.Fill(OperationTableData.Filter(operations, operationFilter, TimeZoneInfo.Local), historyPosition, operations.Count);
        }
        finally
        {
            // Reset in finally so that a failing Fill cannot leave the selection handlers switched
            // off.
            filling = false;
        }
        UpdateCount();
        UpdateGrade();
        UpdateOperation();
    }

    void UpdateTitle()
    {
        var child = store.GetChildName();
        Title = child == null ? Localization.Get("AppName") : Localization.Format("AppNameWithChild", child);
        if (appTitle != null) appTitle.Text = Title;
    }

    /// <summary>
    /// Subjects are deduplicated ordinally and sorted by the current culture.
    /// </summary>
    void UpdateSubjectChoices(IReadOnlyList<GradeSummary> grades)
    {
        var subjects = grades.Select(grade => grade.Subject)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.CurrentCulture)
            .ToArray();
        var desired = SubjectFilter.Build(subjects, Localization.Get("FilterAllSubjects"));
        // Null right after BuildView because the new combo has no ItemsSource yet, so the items
        // are always set on a first call.
        var oldNames = subjectFilter!.ItemsSource?.OfType<SubjectFilterItem>().Select(item => item.Name).ToArray();
        // The items are replaced only when the name list changes, so the timed refresh does not
        // reset the user's combo selection every 30 seconds.
        if (oldNames == null || !oldNames.SequenceEqual(desired.Select(item => item.Name), StringComparer.Ordinal))
        {
            var selected = subjectFilter.SelectedItem as SubjectFilterItem;
            subjectFilter.ItemsSource = desired;
            // Keeps the combo's current choice, or else the applied subject; if that name is not
            // in the new list, index 0, the "all subjects" item, is selected.
            var name = selected?.Name ?? filterSubjectName;
            var index = name == null ? 0 : SubjectFilter.IndexOf(desired, name);
            subjectFilter.SelectedItem = desired[index >= 0 ? index : 0];
        }
        if (filterSubjectName != null && !subjects.Contains(filterSubjectName, StringComparer.Ordinal))
            filterSubjectName = null;
    }

    /// <summary>
    /// Tab index 1 is operations; the text counts the active table's rows after filtering against
    /// its unfiltered total.
    /// </summary>
    void UpdateCount()
    {
        var isHistory = tabs!.SelectedIndex == 1;
        var displayed = isHistory ? history!.DisplayedCount : grades!.DisplayedCount;
        var source = isHistory ? history!.SourceCount : grades!.SourceCount;
        filterCount!.Text = Localization.Format("ShownCount", displayed, source);
    }

    /// <summary>
    /// The force flag is used after BuildView, where the new controls still need their visibility
    /// set although the lock state did not change. The grade menu is closed first so it cannot keep
    /// showing items from the previous mode.
    /// </summary>
    void UpdateMode(bool force = false)
    {
        var next = ParentAccess.IsUnlocked;
        if (!force && next == unlocked)
            return;
        unlocked = next;
        grades!.CloseMenu();
        mode!.Content = Ui.Horizontal(7,
            Ui.Icon(next ? Glyph.Lock : Glyph.Eye, 17, "AppAccentInk"),
            Ui.Text(Localization.Get(next ? "ParentMode" : "ViewMode"), 13));
        enter!.IsVisible = !next;
        leave!.IsVisible = next;
        subjects!.IsVisible = next;
        plugins!.IsVisible = next;
        UpdateTab();
        UpdateGrade();
        UpdateOperation();
    }

    /// <summary>
    /// The title line is shown only when no single grade is selected; with Count above one it shows
    /// the accrual summary of the selection. Details come from the store only when a grade is
    /// selected and the database is free; a read failure leaves them null, which blanks the detail
    /// lines.
    /// </summary>
    void UpdateGrade()
    {
        var grade = grades!.Selected;
        var (eligible, amount) = AccrualSelection();
        gradeTitle!.Text = grades.Count > 1
            ? AccrualSummary(grades.Count, eligible, amount)
            : Localization.Get("ChooseGrade");
        gradeTitle.IsVisible = grade == null;
        ToolTip.SetTip(gradeTitle, grades.Count > 1 ? gradeTitle.Text : null);
        GradeDetails? details = null;
        if (grade != null && !databaseBusy)
        {
            try { details = store.GetGradeDetails(grade.Id); }
            catch (Exception exception)
            {
                TechnicalLog.Current?.Error("OPERATION_FAILED", exception,
                    "operation=read_grade_details");
                Ui.SetLine(actionError, Localization.Get("RefreshError"));
            }
        }

        // The grade! dereference holds because details is only non-null when a grade was selected.
        Ui.SetLine(gradeSources, details == null ? null : Localization.Format(
            grade!.IsMerged ? "DetailMainSource" : "DetailSource",
            SourceLabel(details.MainSource)));
        Ui.SetLine(gradeRelated, details?.RelatedSources is { Count: > 0 } ? Localization.Format(
            "DetailRelatedSources",
            string.Join(" · ", details.RelatedSources.Select(SourceLabel))) : null);
        Ui.SetLine(gradeScheduled, details?.EligibleDate is { } eligibleDate
            ? Localization.Format("DetailEligibleDate", Ui.Date(eligibleDate)) : null);
        Ui.SetLine(gradePosted, details?.PostedContribution is { } posted
            ? Localization.Format("DetailPosted", Ui.Amount(posted, true)) : null);
        // A pending grade that is also disputed is flagged as blocked.
        Ui.SetLine(gradeBlocked, grade?.State == GradeState.Pending && grade.IsDisputed
            ? Localization.Get("DetailBlocked") : null);
        Ui.SetLine(gradeComment, Ui.Comment("CommentPrefix", grade?.Comment));
        shownAdjustment = details?.PendingAdjustment;
        pendingDetail!.IsVisible = shownAdjustment != null;
        if (shownAdjustment != null)
            Ui.SetAmount(adjustmentAmount, shownAdjustment.Amount, true);
        var unlocked = ParentAccess.IsUnlocked;
        // Edit and delete apply only to manual grades that are not already deleted, and only while
        // unlocked.
        edit!.IsVisible = delete!.IsVisible = unlocked && grade?.IsManual == true && grade.State != GradeState.Deleted;
        early!.IsVisible = unlocked && eligible > 0;
        confirm!.IsVisible = unlocked && shownAdjustment != null;
        changeMain!.IsVisible = unlocked && grade?.IsMerged == true;
        // delete is not tested here because its visibility always equals edit's.
        gradeActions!.IsVisible = edit.IsVisible || early.IsVisible || confirm.IsVisible || changeMain.IsVisible;
    }

    /// <summary>
    /// Fills the operation panel from the single selected operation, or shows the "choose" prompt
    /// and blank lines when none is selected.
    /// </summary>
    void UpdateOperation()
    {
        var operation = history!.Selected;
        operationTitle!.Text = operation == null ? Localization.Get("ChooseOperation") : OperationText(operation);
        Ui.SetLine(operationDate, operation == null ? null : Ui.DateTimeText(operation.PostedAt));
        operationAmount!.IsVisible = operation != null;
        if (operation != null) Ui.SetAmount(operationAmount, operation.Amount, true);
        // A linked grade shows its subject, date and value, plus a deleted marker when that grade
        // has since been deleted.
        Ui.SetLine(operationGrade, operation?.Grade is { } relatedGrade
            ? Localization.Format("OperationGrade", relatedGrade.Subject,
                Ui.Date(relatedGrade.Date), relatedGrade.Value)
              + (relatedGrade.IsDeleted ? " · " + Localization.Get("DeletedState") : "")
            : null);
        Ui.SetLine(operationComment, Ui.Comment("CommentPrefix", operation?.Comment));
        Ui.SetLine(operationReason, OperationReason(operation));
        // Only a spend reversal is expected to carry an original spend; its line is hidden
        // otherwise.
        var originalSpend = operation?.OriginalSpend;
        originalSpendLine!.IsVisible = originalSpend != null;
        Ui.SetLine(originalSpendComment, Ui.Comment("OriginalSpendComment", originalSpend?.Comment));
        if (originalSpend != null)
        {
            Ui.SetLine(originalSpendDate, Ui.OriginalSpendDate(originalSpend.PostedAt));
            Ui.SetAmount(originalSpendAmount, originalSpend.Amount);
        }
        // Reversal is offered only for a spend that is not already reversed, and only while
        // unlocked.
        operationActions!.IsVisible = ParentAccess.IsUnlocked && operation?.Kind == OperationKind.Spend && !operation.IsReversed;
    }

    /// <summary>
    /// Both date fields are validated before any filter changes, so a format or range error leaves
    /// the previously applied filters in force. A comparison with a null side is false, so an open
    /// bound never counts as inverted; a start of the 10th with an end of the 1st gives
    /// FilterRangeError.
    /// </summary>
    void ApplyFilters()
    {
        var fromRead = filterStart!.Read(out var from);
        var toRead = filterEnd!.Read(out var to);
        if (fromRead == DateFieldRead.Invalid || toRead == DateFieldRead.Invalid)
        {
            SetFilterError("FilterFormatError");
            return;
        }
        if (from > to)
        {
            SetFilterError("FilterRangeError");
            return;
        }
        filterStartText = filterStart.Text;
        filterToText = filterEnd.Text;
        filterFrom = from;
        filterTo = to;
        filterSubjectName = (subjectFilter!.SelectedItem as SubjectFilterItem)?.Name;
        // Index 0 means all values; index 3 selects grade value 3.
        filterGradeValue = valueFilter!.SelectedIndex <= 0 ? null : valueFilter.SelectedIndex;
        filterGradeState = stateFilter!.SelectedIndex <= 0 ? null : GradeFilterStates[stateFilter.SelectedIndex - 1];
        filterOperationKind = typeFilter!.SelectedIndex <= 0 ? null : OperationFilterKinds[typeFilter.SelectedIndex - 1];
        SetFilterError(null);
        // Refreshes without accrual, because filtering only changes what is shown.
        Refresh(accrueDue: false);
    }

    /// <summary>
    /// Unlike the first build, which sets the end date to today, reset leaves both bounds open.
    /// </summary>
    void ResetFilters()
    {
        filterStart!.Text = filterEnd!.Text = "";
        filterStartText = filterToText = "";
        filterFrom = filterTo = null;
        filterSubjectName = null;
        filterGradeValue = null;
        filterGradeState = null;
        filterOperationKind = null;
        subjectFilter!.SelectedIndex = 0;
        valueFilter!.SelectedIndex = 0;
        stateFilter!.SelectedIndex = 0;
        typeFilter!.SelectedIndex = 0;
        SetFilterError(null);
        Refresh(accrueDue: false);
    }

    /// <summary>
    /// The period is written as text and then parsed again by ApplyFilters, so preset buttons go
    /// through the same validation as typed dates.
    /// </summary>
    void SetPeriod((DateOnly Start, DateOnly End) period)
    {
        filterStart!.Text = Ui.Date(period.Start);
        filterEnd!.Text = Ui.Date(period.End);
        ApplyFilters();
    }

    void SetFilterError(string? key)
    {
        filterErrorKey = key;
        Ui.SetLine(filterError, key == null ? null : Localization.Get(key));
    }

    /// <summary>
    /// A false result shows the failure key, UnauthorizedAccessException shows the locked message,
    /// and any other exception is logged. The view is refreshed with accrual and the mode rechecked
    /// in every case, so the screen matches the store even after a failure.
    /// </summary>
    void RunChange(Func<bool> operation, string failure, string operationCode)
    {
        Ui.SetLine(actionError, null);
        try
        {
            if (!operation())
                Ui.SetLine(actionError, Localization.Get(failure));
        }
        catch (UnauthorizedAccessException)
        {
            Ui.SetLine(actionError, Localization.Get("ParentLocked"));
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, $"operation={operationCode}");
            Ui.SetLine(actionError, Localization.Get("ActionError"));
        }
        Refresh(accrueDue: true);
        UpdateMode();
    }

    /// <summary>
    /// The grade is captured before the dialog opens, so the delete targets the grade named in the
    /// question even if the selection changes meanwhile. RunChange handles its own errors, so the
    /// catch here mainly covers opening the dialog.
    /// </summary>
    async void DeleteSelected()
    {
        if (!ParentAccess.IsUnlocked)
        {
            UpdateMode();
            return;
        }
        var grade = grades!.Selected;
        if (grade == null) return;
        try
        {
            var confirmed = await new ConfirmDialog(
                ParentAccess, Localization.Get("DeleteTitle"),
                Localization.Format("DeleteQuestion", grade.Subject, Ui.Date(grade.Date)),
                "Delete", Glyph.Delete)
                .ShowDialog<bool>(this);
            if (confirmed)
                RunChange(() => store.TryDeleteManualGrade(grade.Id, DateTimeOffset.Now),
                    "DeleteNotAllowed", "delete_grade");
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=open_delete_dialog");
            Ui.SetLine(actionError, Localization.Get("DeleteOpenError"));
        }
    }

    /// <summary>
    /// Marks itself exclusive for the confirmation dialog, which also blocks closing, but leaves
    /// databaseBusy unset. The preview of the selected ids is passed back on confirmation, so a
    /// selection that changed meanwhile is reported as AccrualStale.
    /// </summary>
    async void AccrueSelected()
    {
        if (exclusiveDialogOpen || databaseBusy || !ParentAccess.IsUnlocked) return;
        exclusiveDialogOpen = true;
        try
        {
            var preview = store.PreviewEarlyAccrual(grades!.SelectedRecords.Select(grade => grade.Id));
            if (preview.EligibleCount == 0)
            {
                // A refresh without accrual brings the table up to date before the user is told
                // that nothing is eligible.
                Refresh(accrueDue: false);
                Ui.SetLine(actionError, Localization.Get("AccrualNotAllowed"));
                return;
            }
            var summary = AccrualSummary(preview.SelectedCount, preview.EligibleCount, preview.Amount);
            var confirmed = await new ConfirmDialog(
                ParentAccess, Localization.Get("AccrualConfirmTitle"),
                Localization.Format("AccrualConfirmQuestion", summary),
                "AccrueNow", Glyph.Clock).ShowDialog<bool>(this);
            if (confirmed)
                RunChange(() => store.TryConfirmEarlyAccrual(preview, DateTimeOffset.Now),
                    "AccrualStale", "accrue_selection");
        }
        catch (UnauthorizedAccessException)
        {
            Ui.SetLine(actionError, Localization.Get("ParentLocked"));
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=accrue_selection");
            Ui.SetLine(actionError, Localization.Get("ActionError"));
        }
        finally
        {
            // Cleared in finally so that an exception or a cancelled dialog cannot leave the
            // exclusive flag set for good.
            exclusiveDialogOpen = false;
            UpdateMode();
        }
    }

    (int Eligible, long Amount) AccrualSelection()
    {
        // Summarize returns three values; the first is discarded and only the eligible count and
        // total amount are kept.
        var (_, eligible, amount) = GradeTableData.Summarize(grades!.SelectedRecords);
        return (eligible, amount);
    }

    static string AccrualSummary(int selected, int eligible, long amount) =>
        Localization.Format("AccrualSelection", selected, eligible, Ui.Amount(amount, true));

    static string SourceLabel(GradeSource source) =>
        source.IsManual ? Localization.Get("DetailManualSource") : source.Name;

    /// <summary>
    /// Uses shownAdjustment instead of reading it again, so exactly what the user saw is confirmed;
    /// if the grade or adjustment is missing, the panel is redrawn to drop the stale button.
    /// </summary>
    void ConfirmSelected()
    {
        var grade = grades!.Selected;
        var adjustment = shownAdjustment;
        if (grade == null || adjustment == null)
        {
            Ui.SetLine(actionError, Localization.Get("NoPendingAdjustment"));
            UpdateGrade();
            return;
        }
        RunChange(() => store.TryConfirmAdjustment(grade.Id, adjustment, DateTimeOffset.Now) is not null,
            "AdjustmentStale", "confirm_adjustment");
    }

    /// <summary>
    /// Not exclusive. The window refreshes only when the dialog returns true and refresh was
    /// requested, and UpdateMode always runs afterwards because dialogs such as the PIN entry can
    /// change the lock state.
    /// </summary>
    async void Show(Func<Window> create, bool refresh = false, bool accrueDue = true)
    {
        try
        {
            if (await create().ShowDialog<bool>(this) && refresh) Refresh(accrueDue: accrueDue);
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=open_dialog");
            Ui.SetLine(refreshError, Localization.Get("OpenFormError"));
        }
        UpdateMode();
    }

    /// <summary>
    /// Rechecks the lock at click time; when locked, it only updates the mode so the parent
    /// controls disappear.
    /// </summary>
    void ShowParent(Func<Window> create, bool accrueDue = true)
    {
        if (ParentAccess.IsUnlocked)
            Show(create, true, accrueDue);
        else
            UpdateMode();
    }

    async void ShowImport()
    {
        // The read-only View context can never receive the import controls;
        // this additional check closes the path before a dialog could start
        // any database work.
        if (!ParentAccess.IsUnlocked)
        {
            UpdateMode();
            return;
        }
        // Passes RefreshAfterImport so the dialog can refresh the window while it still holds the
        // database flag.
        await ShowExclusiveDialog(() => new ImportDialog(store, SetDatabaseBusy, RefreshAfterImport));
    }

    async void ShowExport()
    {
        // Export is an observable read and is available from either context.
        await ShowExclusiveDialog(() => new ExportDialog(store, SetDatabaseBusy));
    }

    /// <summary>
    /// Runs on the thread pool so that scanning the instance directory does not block the UI
    /// thread.
    /// </summary>
    Task<PluginCatalog> DiscoverPlugins() =>
        Task.Run(() => PluginDiscovery.Discover(instanceDirectory));

    /// <summary>
    /// Waits for the startup discovery to finish before starting a new one, so a rediscovery does
    /// not overlap the startup discovery.
    /// </summary>
    async Task<PluginCatalog> RediscoverPlugins()
    {
        await startupDiscovery;
        return await DiscoverPlugins();
    }

    async void ShowPlugins()
    {
        // Installation and removal are parent actions.
        if (!ParentAccess.IsUnlocked)
            return;
        await ShowExclusiveDialog(
            () => new PluginsDialog(store, RediscoverPlugins), true);
    }

    async void GetGrades()
    {
        if (!ParentAccess.IsUnlocked)
            return;
        // Unlike PluginsDialog, which receives the function, this dialog gets a discovery task
        // that has already started.
        await ShowExclusiveDialog(() => new PluginCycleDialog(
            store, RediscoverPlugins(), RefreshAfterImport), true);
    }

    void SetDatabaseBusy(bool busy)
    {
        databaseBusy = busy;
    }

    /// <summary>
    /// Returns at once if another exclusive dialog or database job is active. With reserveDatabase,
    /// the busy flag covers the dialog's whole lifetime. Both flags are reset in finally even if
    /// the dialog set busy itself, and UpdateGrade runs again because detail reads were skipped
    /// while busy.
    /// </summary>
    async Task ShowExclusiveDialog(Func<Window> create, bool reserveDatabase = false)
    {
        if (exclusiveDialogOpen || databaseBusy) return;
        exclusiveDialogOpen = true;
        databaseBusy = reserveDatabase;
        try
        {
            await create().ShowDialog(this);
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception,
                "operation=open_data_dialog");
            Ui.SetLine(refreshError, Localization.Get("OpenFormError"));
        }
        finally
        {
            databaseBusy = exclusiveDialogOpen = false;
            UpdateMode();
            UpdateGrade();
        }
    }

    /// <summary>
    /// Positions are captured before the read so the selection survives the refill. The read runs
    /// on the thread pool, and RefreshView runs after the await on the calling context. It skips
    /// Refresh's databaseBusy check, so it works while a dialog holds the database.
    /// </summary>
    async Task RefreshAfterImport()
    {
        var gradePosition = grades!.Capture();
        var historyPosition = history!.Capture();
        try
        {
            var loaded = await Task.Run(() => ReadView(accrueDue: true));
            RefreshView(loaded.Overview, loaded.Operations, gradePosition, historyPosition);
            Ui.SetLine(refreshError, null);
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception,
                "operation=refresh_after_import");
            Ui.SetLine(refreshError, Localization.Get("RefreshError"));
        }
    }

    /// <summary>
    /// ChildNameChanged updates the title while the dialog is still open; a non-null result means
    /// the appearance changed and the window must be rebuilt.
    /// </summary>
    async void ShowSettings()
    {
        try
        {
            var dialog = new SettingsDialog(store, SetDatabaseBusy);
            dialog.ChildNameChanged += _ => UpdateTitle();
            if (await dialog.ShowDialog<AppearanceSettings?>(this) is { } changed)
                await Dispatcher.UIThread.InvokeAsync(() => ApplySettings(changed));
            UpdateTitle();
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception, "operation=open_settings");
            Ui.SetLine(refreshError, Localization.Get("OpenFormError"));
        }
        UpdateMode();
    }

    /// <summary>
    /// Typed dates and table positions are captured while the old date format is still active.
    /// After the switch, dates that parsed are written again in the new format, and text that did
    /// not parse is kept as typed. BuildView then recreates every control on the same tab, and
    /// UpdateMode is forced because the lock state itself did not change.
    /// </summary>
    void ApplySettings(AppearanceSettings changed)
    {
        app.ApplyAppearance(changed);
        var enteredStart = filterStart!.Text;
        var enteredEnd = filterEnd!.Text;
        var tab = tabs!.SelectedIndex;
        var from = Ui.TryParseDate(enteredStart);
        var to = Ui.TryParseDate(enteredEnd);
        var gradePosition = grades!.Capture();
        var historyPosition = history!.Capture();
        Localization.SetLanguage(changed.Language);
        Ui.SetDateFormat(changed.DateFormat, Localization.Language);
        filterStartText = from is { } start ? Ui.Date(start) : enteredStart;
        filterToText = to is { } end ? Ui.Date(end) : enteredEnd;
        BuildView(tab);
        Refresh(gradePosition, historyPosition, accrueDue: true);
        UpdateMode(force: true);
    }

    /// <summary>
    /// Tells the compiler that BuildView assigns every listed field, which is what makes the
    /// null-forgiving uses elsewhere valid once the constructor has run.
    /// </summary>
    [MemberNotNull(nameof(balance), nameof(earned), nameof(spent), nameof(pending), nameof(refreshError),
        nameof(appTitle), nameof(filterStart), nameof(filterEnd), nameof(subjectFilter), nameof(valueFilter),
        nameof(stateFilter), nameof(typeFilter), nameof(gradeFilters), nameof(operationFilters), nameof(filterCount),
        nameof(filterError), nameof(actionError), nameof(tabs), nameof(mode), nameof(enter), nameof(leave),
        nameof(add), nameof(spend), nameof(import), nameof(matches),
        nameof(edit), nameof(delete), nameof(early), nameof(confirm), nameof(changeMain), nameof(subjects), nameof(plugins), nameof(fetch), nameof(gradeDetails), nameof(operationDetails),
        nameof(gradeActions), nameof(operationActions), nameof(gradeTitle), nameof(gradeSources), nameof(gradeRelated),
        nameof(gradeComment), nameof(gradeScheduled), nameof(gradePosted), nameof(gradeBlocked), nameof(adjustmentAmount),
        nameof(pendingDetail), nameof(operationTitle), nameof(operationDate), nameof(operationAmount),
        nameof(operationComment), nameof(operationReason), nameof(operationGrade), nameof(originalSpendDate), nameof(originalSpendAmount),
        nameof(originalSpendComment), nameof(originalSpendLine), nameof(grades), nameof(history))]
    void BuildView(int tab = 0)
    {
        // Runs once per window: no start date and today as the end date; later rebuilds keep the
        // applied values.
        if (!filtersInitialized)
        {
            filtersInitialized = true;
            var today = DateOnly.FromDateTime(DateTime.Now);
            filterFrom = null;
            filterTo = today;
            filterToText = Ui.Date(today);
            filterStartText = "";
        }

        appTitle = Ui.Text(null, 34, FontWeight.Bold);
        UpdateTitle();
        refreshError = Ui.Feedback("AppNegative");
        actionError = Ui.Feedback("AppNegative");
        // Both feedback lines start hidden; earlier error messages are not carried over into a
        // rebuilt view.
        Ui.SetLine(refreshError, null);
        Ui.SetLine(actionError, null);
        var titleBlock = new StackPanel { Spacing = 2, Margin = new Thickness(2, 0, 0, 2) };
        titleBlock.Children.Add(appTitle);
        titleBlock.Children.Add(Ui.Text(Localization.Get("Overview"), 15, color: "AppMuted"));
        titleBlock.Children.Add(refreshError);

        var totals = new Grid { ColumnDefinitions = new("1.4*,*,*,*"), ColumnSpacing = 10 };
        balance = AddTotal(totals, 0, "Balance", Glyph.Coins);
        earned = AddTotal(totals, 1, "Earned", Glyph.Trend);
        spent = AddTotal(totals, 2, "Spent", Glyph.Bag);
        pending = AddTotal(totals, 3, "Pending", Glyph.Clock);

        mode = new ContentControl { VerticalContentAlignment = VerticalAlignment.Center };
        // Sign-in uses Show, not ShowExclusiveDialog, and Show calls UpdateMode afterwards, so a
        // successful PIN entry reveals the parent controls.
        enter = Ui.Button(Localization.Get("SignIn"), () => Show(() =>
            new PinDialog(ParentAccess, PinDialog.Mode.Enter, SetDatabaseBusy)),
            Glyph.SignIn,
            accent: true);
        // Locks at once and updates the mode so parent-only controls hide without waiting for the
        // timer.
        leave = Ui.Button(Localization.Get("SignOut"), () => { ParentAccess.Lock(); UpdateMode(); },
            Glyph.SignOut);
        subjects = Ui.Button(Localization.Get("Subjects"), () => ShowParent(() =>
            new SubjectsDialog(store, () => Refresh(accrueDue: false))),
            Glyph.Book);
        plugins = Ui.Button(Localization.Get("Plugins"), ShowPlugins,
            Glyph.Plug);
        var session = Ui.Card(mode, new Thickness(10, 5), true);
        session.HorizontalAlignment = HorizontalAlignment.Left;
        var exportCsv = Ui.Button(
            Localization.Get("ExportCsv"), ShowExport,
            "M6 3 H18 A2 2 0 0 1 20 5 V19 A2 2 0 0 1 18 21 H6 A2 2 0 0 1 4 19 V5 A2 2 0 0 1 6 3 M8 8 H16 " +
            "M8 12 H16 M8 16 H12");
        var help = Ui.Button(Localization.Get("Help"), ShowHelp);
        ToolTip.SetTip(help, Localization.Get("Help") + " (F1)");
        var header = Toolbar(exportCsv, subjects, plugins,
            Ui.Button(Localization.Get("Settings"), ShowSettings,
                Glyph.Settings),
            help,
            Ui.Button(Localization.Get("About"), () =>
                Show(() => new AboutDialog(Localization.Language))));
        enter.HorizontalAlignment = leave.HorizontalAlignment = HorizontalAlignment.Right;
        var modeStates = new Grid();
        modeStates.Children.Add(enter);
        modeStates.Children.Add(leave);
        modeStates.HorizontalAlignment = HorizontalAlignment.Right;
        var modeCard = new Border { Child = modeStates, BorderThickness = new(1, 0, 0, 0), Padding = new(14, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Top };
        modeCard.Bind(Border.BorderBrushProperty, Ui.Resource("AppLine"));
        var toolbar = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 8 };
        Place(toolbar, session, 0, 0);
        Place(toolbar, header, 0, 1);
        Place(toolbar, modeCard, 0, 2);

        // Starts on the tab passed in, so a rebuild after settings keeps the tab the user was on.
        tabs = new TabStrip { ItemsSource = new[] { Tab("Grades", Glyph.Grades),
            Tab("Operations", Glyph.Operations) }, SelectedIndex = tab };
        add = Ui.Button(Localization.Get("AddGrade"), () => ShowParent(() => new GradeDialog(store)),
            Glyph.Plus);
        spend = Ui.Button(Localization.Get("Spend"), () => ShowParent(() => new SpendDialog(store)),
            Glyph.Bag);
        import = Ui.Button(
            Localization.Get("ImportCsv"), ShowImport,
            "M6 3 H18 A2 2 0 0 1 20 5 V19 A2 2 0 0 1 18 21 H6 A2 2 0 0 1 4 19 V5 A2 2 0 0 1 6 3 M8 8 H16 " +
            "M8 12 H16 M8 16 H12");
        // Opens on the currently selected grade's id, or null when none is selected; the real
        // count replaces the zero on the first RefreshView.
        matches = Ui.Button(Localization.Format("MatchesCount", 0), () =>
                ShowParent(() => new MatchDialog(store, () => Refresh(accrueDue: true), grades?.Selected?.Id)));
        fetch = Ui.Button(Localization.Get("GetGrades"), GetGrades,
            "M6 3 H18 A2 2 0 0 1 20 5 V19 A2 2 0 0 1 18 21 H6 A2 2 0 0 1 4 19 V5 A2 2 0 0 1 6 3 M8 8 H16 " +
            "M8 12 H16 M8 16 H12");
        var tabBar = Bar(tabs, Toolbar(matches, import, fetch, add, spend), "Auto,*");
        var tabBarLine = new Border { Child = tabBar, BorderThickness = new(0, 0, 0, 1) };
        tabBarLine.Bind(Border.BorderBrushProperty, Ui.Resource("AppLine"));

        // Recreated from the saved text, so typed entries, including invalid ones, survive a
        // rebuild.
        filterStart = new DateField(filterStartText, "From");
        filterEnd = new DateField(filterToText, "To");
        filterError = Ui.Feedback("AppNegative");
        // Shows any stored filter error again in the current language.
        SetFilterError(filterErrorKey);
        subjectFilter = new ComboBox { MinWidth = 155, MaxWidth = 230 };
        // Value n sits at index n, so the stored value doubles as the selected index.
        valueFilter = new ComboBox
        {
            ItemsSource = new[] { Localization.Get("FilterAllValues"), "1", "2", "3", "4", "5" },
            SelectedIndex = filterGradeValue ?? 0,
            MinWidth = 105
        };
        stateFilter = new ComboBox
        {
            ItemsSource = (string[])[Localization.Get("FilterAllStates"),
                ..GradeFilterStates.Select(FilterStateLabel)],
            SelectedIndex = filterGradeState is { } state ? Array.IndexOf(GradeFilterStates, state) + 1 : 0,
            MinWidth = 128
        };
        typeFilter = new ComboBox
        {
            ItemsSource = (string[])[Localization.Get("FilterAllOperations"),
                ..OperationFilterKinds.Select(OperationLabel)],
            SelectedIndex = filterOperationKind is { } kind ? Array.IndexOf(OperationFilterKinds, kind) + 1 : 0,
            MinWidth = 160
        };
        AutomationProperties.SetName(subjectFilter, Localization.Get("FilterSubject"));
        AutomationProperties.SetName(valueFilter, Localization.Get("FilterValue"));
        AutomationProperties.SetName(stateFilter, Localization.Get("FilterState"));
        AutomationProperties.SetName(typeFilter, Localization.Get("FilterType"));
        var gradeFilterPanel = new WrapPanel { ItemSpacing = 8, LineSpacing = 4 };
        gradeFilterPanel.Children.Add(Ui.Text(Localization.Get("FilterSubject"), 13));
        gradeFilterPanel.Children.Add(subjectFilter);
        gradeFilterPanel.Children.Add(Ui.Text(Localization.Get("FilterValue"), 13));
        gradeFilterPanel.Children.Add(valueFilter);
        gradeFilterPanel.Children.Add(Ui.Text(Localization.Get("FilterState"), 13));
        gradeFilterPanel.Children.Add(stateFilter);
        gradeFilters = gradeFilterPanel;
        var operationFilterPanel = new WrapPanel { ItemSpacing = 8, LineSpacing = 4 };
        operationFilterPanel.Children.Add(Ui.Text(Localization.Get("FilterType"), 13));
        operationFilterPanel.Children.Add(typeFilter);
        operationFilters = operationFilterPanel;
        filterCount = Ui.Text("", 13, color: "AppMuted");
        var periodHeader = new WrapPanel
        {
            Children =
            {
                Ui.Horizontal(6,
                    Ui.Icon(Glyph.Calendar, 17, "AppAccentInk"),
                    Ui.Text(Localization.Get("FilterByDate"), 13, FontWeight.SemiBold)),
                Ui.Text(Localization.Get("From"), 13), filterStart.View,
                Ui.Text(Localization.Get("To"), 13), filterEnd.View,
                FilterButton(Localization.Get("Apply"), ApplyFilters, true),
                FilterButton(Localization.Get("ResetFilters"), ResetFilters),
                FilterButton(Localization.Get("PeriodToday"), () => SetPeriod(CalendarPeriods.Today(Today()))),
                FilterButton(Localization.Get("PeriodMonth"), () => SetPeriod(CalendarPeriods.Month(Today()))),
                FilterButton(Localization.Get("PeriodSchoolYear"), () => SetPeriod(CalendarPeriods.SchoolYear(Today())))
            },
            ItemSpacing = 6,
            LineSpacing = 4
        };
        var results = new WrapPanel { Children = { gradeFilters, operationFilters, filterCount }, ItemSpacing = 14, LineSpacing = 4 };
        var filtersArea = new StackPanel { Spacing = 4, Children = { periodHeader, results, filterError } };

        // Both tables sort by their first column, the date, in descending order by default, and
        // are keyed by record id.
        grades = new RecordTable<GradeSummary>(Localization.Get("Grades"),
            GradeColumns, GradeColumnsFor(CultureInfo.CurrentCulture), defaultSortColumn: 0, SortDirection.Descending,
            GradeRow, grade => grade.Id, true);
        history = new RecordTable<OperationSummary>(Localization.Get("Operations"), OperationColumns,
            OperationColumnsFor(CultureInfo.CurrentCulture), defaultSortColumn: 0, SortDirection.Descending,
            OperationRow, operation => operation.Id, false);
        grades.SetMenu(GradeMenu);
        history.SetMenu(() => new[] { MenuItem("CopyData", CopyOperations, history?.Count > 0) });
        // A new grade selection clears the last action error, since it belonged to the previous
        // record.
        grades.SelectionChanged += () =>
        {
            if (filling) return;
            Ui.SetLine(actionError, null);
            UpdateGrade();
        };
        history.SelectionChanged += () =>
        {
            if (!filling)
                UpdateOperation();
        };
        // Both tables share one panel cell; UpdateTab shows one and hides the other.
        var tables = new Panel();
        tables.Children.Add(grades.View);
        tables.Children.Add(history.View);
        // Must follow the creation of actionError, because BuildDetails places that same control
        // inside the grade detail panel.
        BuildDetails();
        tabs.SelectionChanged += (_, _) => UpdateTab();

        var ledger = new Grid { RowDefinitions = new("Auto,Auto,*"), RowSpacing = 9 };
        Place(ledger, tabBarLine, 0);
        Place(ledger, filtersArea, 1);
        Place(ledger, tables, 2);

        var root = new Grid { RowDefinitions = new("Auto,Auto,Auto,*,Auto"), Margin = new(20, 15), RowSpacing = 11 };
        Place(root, titleBlock, 0);
        Place(root, totals, 1);
        var sessionCard = Ui.Card(toolbar, new(12, 7));
        Place(root, sessionCard, 2);
        Place(root, Ui.Card(ledger, new(11, 5, 11, 9)), 3);
        var detailBody = new Panel();
        detailBody.Children.Add(gradeDetails);
        detailBody.Children.Add(operationDetails);
        Place(root, Ui.Card(detailBody, new(13, 10)), 4);
        // Applies tab visibility using the unlocked value from before the rebuild; the forced
        // UpdateMode that follows applies the current lock state.
        UpdateTab();
        var body = new Panel();
        body.Children.Add(root);
        // Below 620 pixels of height, the layout tightens margins, spacing, title size and tile
        // heights.
        body.SizeChanged += (_, e) =>
        {
            var compact = e.NewSize.Height < 620;
            root.Margin = new(20, compact ? 9 : 15);
            root.RowSpacing = compact ? 8 : 11;
            appTitle.FontSize = compact ? 27 : 34;
            foreach (Control child in totals.Children) child.MinHeight = compact ? 72 : 90;
            sessionCard.Padding = new Thickness(12, compact ? 4 : 7);
            ledger.RowSpacing = compact ? 6 : 9;
        };
        Content = body;
    }

    /// <summary>
    /// Builds both detail panels. Each action button checks its selection again at click time,
    /// because the button can still be clicked after the selection changes.
    /// </summary>
    void BuildDetails()
    {
        gradeTitle = DetailTitle();
        gradeSources = DetailLine();
        gradeRelated = DetailLine();
        gradeComment = DetailLine();
        gradeScheduled = DetailLine();
        gradePosted = DetailLine();
        gradeBlocked = DetailLine();
        adjustmentAmount = Ui.Text("", 13, FontWeight.SemiBold);
        pendingDetail = Ui.Horizontal(5,
            Ui.Text(Localization.Get("PendingCorrection"), 13, color: "AppMuted"),
            adjustmentAmount);
        edit = Ui.Button(Localization.Get("Edit"),
            () => { if (grades!.Selected is { } grade) ShowParent(() => new GradeDialog(store, grade)); },
            Glyph.Edit);
        delete = Ui.Button(Localization.Get("Delete"), DeleteSelected,
            Glyph.Delete);
        early = Ui.Button(Localization.Get("AccrueNow"), AccrueSelected,
            Glyph.Clock, accent: true);
        confirm = Ui.Button(Localization.Get("ConfirmAdjustment"), ConfirmSelected,
            Glyph.Check, accent: true);
        changeMain = Ui.Button(
            Localization.Get("ChangeMainRecord"),
            () =>
            {
                if (grades!.Selected is { IsMerged: true } grade)
                    ShowParent(() => new MainRecordDialog(store, grade.Id), false);
            });
        gradeActions = Actions(edit, delete, early, confirm, changeMain);
        var metadata = new WrapPanel { ItemSpacing = 12, LineSpacing = 3 };
        metadata.Children.Add(gradeSources);
        metadata.Children.Add(gradeScheduled);
        metadata.Children.Add(gradePosted);
        var gradeMetadata = metadata;
        gradeDetails = Details("GradeDetails",
            Glyph.Book, gradeTitle, gradeActions,
            gradeMetadata, gradeRelated, gradeComment, gradeBlocked, pendingDetail, actionError!);

        operationTitle = DetailTitle();
        operationDate = DetailLine();
        operationAmount = Ui.Text("", 13, FontWeight.SemiBold);
        operationComment = DetailLine();
        operationReason = DetailLine();
        operationGrade = DetailLine();
        originalSpendDate = DetailLine();
        originalSpendAmount = Ui.Text("", 13, FontWeight.SemiBold);
        originalSpendComment = DetailLine();
        originalSpendLine = Ui.Horizontal(10, originalSpendDate, originalSpendAmount);
        // Repeats the unreversed-spend check of UpdateOperation so that a stale button cannot
        // reverse the wrong operation.
        operationActions = Actions(Ui.Button(
            Localization.Get("ReverseSpend"),
            () =>
            {
                if (history?.Selected is
                    {
                        Kind: OperationKind.Spend,
                        IsReversed: false
                    } operation)
                    ShowParent(() => new ReverseDialog(store, operation));
            }, Glyph.Undo, accent: true));
        operationDetails = Details("OperationDetails",
            Glyph.Operations,
            operationTitle, operationActions, Ui.Horizontal(10, operationDate, operationAmount),
            operationGrade, operationComment, operationReason, originalSpendLine, originalSpendComment);
    }

    /// <summary>
    /// Any index other than 1 counts as the grade tab. The grade toolbar buttons and the spend
    /// button need unlocked to be exactly true, so the null state before the first UpdateMode hides
    /// them.
    /// </summary>
    void UpdateTab()
    {
        var grade = tabs!.SelectedIndex != 1;
        grades!.SetVisible(grade);
        history!.SetVisible(!grade);
        gradeDetails!.IsVisible = grade;
        operationDetails!.IsVisible = !grade;
        gradeFilters!.IsVisible = grade;
        operationFilters!.IsVisible = !grade;
        add!.IsVisible = grade && unlocked == true;
        import!.IsVisible = grade && unlocked == true;
        fetch!.IsVisible = grade && unlocked == true;
        matches!.IsVisible = grade && unlocked == true;
        spend!.IsVisible = !grade && unlocked == true;
        UpdateCount();
    }

    static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);

    static Button FilterButton(string caption, Action action, bool accent = false)
    {
        var button = Ui.Button(caption, action, null, accent);
        button.Padding = new(8, 4);
        button.FontSize = 13;
        return button;
    }

    /// <summary>
    /// Any state not matched explicitly, including Pending, falls through to the pending label.
    /// </summary>
    static string FilterStateLabel(GradeFilterState state) => Localization.Get(state switch
    {
        GradeFilterState.Accrued => "AccruedState",
        GradeFilterState.Deleted => "DeletedState",
        GradeFilterState.Disputed => "DisputedState",
        _ => "PendingState"
    });

    /// <summary>
    /// Throws for a kind outside the four listed, which also stops the typeFilter items from being
    /// built.
    /// </summary>
    static string OperationLabel(OperationKind kind) => Localization.Get(kind switch
    {
        OperationKind.Accrual => "Accrual",
        OperationKind.Adjustment => "Adjustment",
        OperationKind.Spend => "SpendOperation",
        OperationKind.SpendReversal => "SpendReversal",
        _ => throw new InvalidOperationException("Unknown operation kind.")
    });

    /// <summary>
    /// Column order must match GradeColumns and the cell order in GradeRow, since the header and
    /// the rows line up by position.
    /// </summary>
    static IReadOnlyList<TableColumn<GradeSummary>> GradeColumnsFor(CultureInfo culture) =>
    [
        new(Localization.Get("Date"), Glyph.Calendar,
            GradeTableData.Comparer(GradeSortColumn.Date, culture)),
        new(Localization.Get("Subject"), Glyph.Book,
            GradeTableData.Comparer(GradeSortColumn.Subject, culture)),
        new(Localization.Get("Grade"), Glyph.Star,
            GradeTableData.Comparer(GradeSortColumn.Value, culture)),
        new(Localization.Get("State"), Glyph.Layers,
            GradeTableData.Comparer(GradeSortColumn.State, culture))
    ];

    /// <summary>
    /// The notes column sorts on the text from OperationNotes, so the sort order follows the joined
    /// text that the cell displays.
    /// </summary>
    static IReadOnlyList<TableColumn<OperationSummary>> OperationColumnsFor(CultureInfo culture) =>
    [
        new(Localization.Get("DateTime"), Glyph.Calendar,
            OperationTableData.Comparer(OperationSortColumn.DateTime, culture, null)),
        new(Localization.Get("Operation"), Glyph.Operations,
            OperationTableData.Comparer(OperationSortColumn.Operation, culture, null)),
        new(Localization.Get("Amount"), Glyph.Coins,
            OperationTableData.Comparer(OperationSortColumn.Amount, culture, null)),
        new(Localization.Get("Notes"), Glyph.Grades,
            OperationTableData.Comparer(OperationSortColumn.Notes, culture, OperationNotes))
    ];

    /// <summary>
    /// Joins comment and reason with " · ", dropping whichever is null; both null gives an empty
    /// string.
    /// </summary>
    static string OperationNotes(OperationSummary operation) =>
        string.Join(" · ", new[]
        {
            Ui.Comment("CommentPrefix", operation.Comment),
            OperationReason(operation)
        }.OfType<string>());

    /// <summary>
    /// Column 0, the balance, is the featured tile with larger text and icon; the icon hides when
    /// the tile is narrower than 202 pixels, or 159 for the others.
    /// </summary>
    static TextBlock AddTotal(Grid totals, int column, string label, string icon)
    {
        var featured = column == 0;
        var amount = DetailTitle(featured ? 39 : 27);
        var caption = Ui.Text(Localization.Get(label), 13, FontWeight.Medium, color: featured ? "AppAccentInk" : "AppMuted");
        caption.TextWrapping = TextWrapping.Wrap;
        var tile = Ui.IconTile(icon, featured ? 52 : 38);
        var stack = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { caption, amount }
        };
        var content = Bar(tile, stack, "Auto,*", featured ? 12 : 9);
        content.SizeChanged += (_, e) => tile.IsVisible = e.NewSize.Width >= (featured ? 202 : 159);
        var summary = Ui.Card(content, new(featured ? 15 : 12, 8), featured);
        summary.MinHeight = 90;
        Place(totals, summary, 0, column);
        return amount;
    }

    /// <summary>
    /// The value cell uses the invariant culture, so the grade digit does not change with the UI
    /// language.
    /// </summary>
    static Control GradeRow(GradeSummary grade) => Row(GradeColumns,
        Cell(Ui.Date(grade.Date)), Cell(grade.Subject), Cell(grade.Value.ToString(CultureInfo.InvariantCulture)),
        StateChip(grade.State, grade.IsDisputed));

    /// <summary>
    /// The amount is drawn with Ui.SetAmount using its third argument set to true, as in the detail
    /// panels; the notes text is muted.
    /// </summary>
    static Control OperationRow(OperationSummary operation)
    {
        var amount = Cell(null);
        amount.FontWeight = FontWeight.SemiBold;
        Ui.SetAmount(amount, operation.Amount, true);
        var notes = OperationNotes(operation);
        return Row(OperationColumns,
            Cell(Ui.DateTimeText(operation.PostedAt)), Cell(OperationText(operation)),
            amount,
            Cell(notes, "AppMuted"));
    }

    /// <summary>
    /// A dispute overrides the state's look; the tooltip then adds the underlying state, because
    /// the chip no longer shows it.
    /// </summary>
    static Border StateChip(GradeState state, bool disputed)
    {
        var (key, glyph, foreground, background) = disputed
            ? ("DisputedState", Glyph.Layers, "AppWaiting", "AppWaitingSoft")
            : state switch
            {
                GradeState.Accrued => ("AccruedState", Glyph.Check, "AppPositive", "AppPositiveSoft"),
                GradeState.Deleted => ("DeletedState", Glyph.Cross, "AppNegative", "AppNegativeSoft"),
            _ => ("PendingState", Glyph.Clock, "AppWaiting", "AppWaitingSoft")
            };
        var chip = new Border
        {
            CornerRadius = new(12), Padding = new(8, 3),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.Horizontal(5, Ui.Icon(glyph, 14, foreground), Ui.Text(Localization.Get(key), 12, FontWeight.SemiBold, foreground))
        };
        chip.Bind(Border.BackgroundProperty, Ui.Resource(background));
        if (disputed)
            ToolTip.SetTip(chip, Localization.Get(key) + " · " + Localization.Get(StateKey(state)));
        return chip;
    }

    /// <summary>
    /// Any state other than Accrued or Deleted maps to the pending key.
    /// </summary>
    internal static string StateKey(GradeState state) => state switch
    {
        GradeState.Accrued => "AccruedState",
        GradeState.Deleted => "DeletedState",
        _ => "PendingState"
    };

    /// <summary>
    /// The icon tile hides below 315 pixels of width so the text keeps room; the action area sits
    /// in an auto column on the right.
    /// </summary>
    static Control Details(string heading, string glyph, TextBlock title, Control actions, params Control[] metadata)
    {
        var body = new StackPanel { Spacing = 2, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Ui.Text(Localization.Get(heading), 12, color: "AppMuted"));
        body.Children.Add(title);
        body.Children.AddRange(metadata);
        var tile = Ui.IconTile(glyph, 46);
        var content = Bar(tile, body, "Auto,*", 11);
        content.SizeChanged += (_, e) => tile.IsVisible = e.NewSize.Width >= 315;
        return Bar(content, actions, "*,Auto", 14);
    }

    /// <summary>
    /// Wraps the buttons under a "record actions" caption, with a left border separating them from
    /// the details.
    /// </summary>
    static Control Actions(params Button[] buttons)
    {
        var panel = Ui.Horizontal(6, buttons);
        var labelled = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center, Children =
            { Ui.Text(Localization.Get("RecordActions"), 12, color: "AppMuted"), panel } };
        var actions = new Border { Child = labelled, BorderThickness = new(1, 0, 0, 0), Padding = new(13, 2) };
        actions.Bind(Border.BorderBrushProperty, Ui.Resource("AppLine"));
        return actions;
    }

    static TabStripItem Tab(string label, string glyph)
    {
        var tab = new TabStripItem { Content = Ui.Horizontal(7, Ui.Icon(glyph, 17), new TextBlock { Text = Localization.Get(label) }), MinWidth = 135,
            FontSize = 15, FontWeight = FontWeight.SemiBold, MinHeight = 42, Padding = new(14, 6, 14, 2),
            CornerRadius = new(7, 7, 0, 0) };
        tab.Classes.Add("ledger-tab");
        return tab;
    }

    /// <summary>
    /// Places each cell in the column with the same index, so the number of cells should equal the
    /// number of column definitions.
    /// </summary>
    static Grid Row(string columns, params Control[] cells)
    {
        var row = new Grid { ColumnDefinitions = new(columns), MinHeight = 38, Margin = new(12, 0, 13, 0), ColumnSpacing = 8 };
        for (var i = 0; i < cells.Length; i++) Place(row, cells[i], 0, i);
        return row;
    }

    /// <summary>
    /// The tooltip carries the full text because long cells are cut off with an ellipsis.
    /// </summary>
    static TextBlock Cell(string? text, string? color = null)
    {
        var block = Ui.Text(text, 14, color: color);
        block.VerticalAlignment = VerticalAlignment.Center;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(block, text);
        return block;
    }

    static TextBlock DetailTitle(double size = 18) =>
        new() { FontSize = size, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
    static TextBlock DetailLine()
    {
        var line = Ui.Text("", 13, color: "AppMuted");
        line.TextTrimming = TextTrimming.CharacterEllipsis;
        line.VerticalAlignment = VerticalAlignment.Center;
        return line;
    }
    /// <summary>
    /// A two-column grid with the left control in column 0 and the right one in column 1; the
    /// default columns let the left side stretch.
    /// </summary>
    static Grid Bar(Control left, Control right, string columns = "*,Auto", double spacing = 8)
    {
        var bar = new Grid { ColumnDefinitions = new(columns), ColumnSpacing = spacing };
        Place(bar, left, 0, 0); Place(bar, right, 0, 1);
        return bar;
    }

    static WrapPanel Toolbar(params Control[] buttons)
    {
        var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, ItemSpacing = 8, LineSpacing = 4 };
        panel.Children.AddRange(buttons);
        return panel;
    }
    /// <summary>
    /// Sets the grid row and column before adding the control; the column defaults to 0.
    /// </summary>
    static void Place(Grid grid, Control control, int row, int col = 0)
    {
        Grid.SetRow(control, row); Grid.SetColumn(control, col); grid.Children.Add(control);
    }
    /// <summary>
    /// Adjustments with the reason "mark_merge" show a localized merge text; any other reason is
    /// shown as stored, and null gives no line.
    /// </summary>
    static string? OperationReason(OperationSummary? operation) =>
        Ui.Comment("ReasonPrefix", operation?.Kind == OperationKind.Adjustment && operation.Reason == "mark_merge"
            ? Localization.Get("MergeReason") : operation?.Reason);

    /// <summary>
    /// A reversed spend gets its own label, so the table tells it apart from an active spend; an
    /// unknown kind throws.
    /// </summary>
    static string OperationText(OperationSummary operation) => Localization.Get(operation.Kind switch
    {
        OperationKind.Accrual => "Accrual",
        OperationKind.Adjustment => "Adjustment",
        OperationKind.Spend => operation.IsReversed ? "ReversedSpend" : "SpendOperation",
        OperationKind.SpendReversal => "SpendReversal",
        _ => throw new InvalidOperationException("Unknown operation kind.")
    });
}
