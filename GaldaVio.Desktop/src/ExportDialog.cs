/*
 * A window that exports store data as CSV files into a folder the user picks, optionally limited
 * to a from/to date range. ChooseFolder sets directory, which enables Export. Export validates the
 * dates, asks before overwriting existing reports, and then runs the store export on a background
 * thread while the database is flagged busy. SetControls toggles the busy flag, which disables
 * every control and blocks closing the window until the work ends.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;

namespace GaldaVio.Desktop;

sealed class ExportDialog : Window {
    readonly GaldaVioStore store;
    readonly Action<bool> setDatabaseBusy;
    readonly DateField from = new(null, "From"), to = new(null, "To");
    readonly TextBlock folder = Ui.Text(Localization.Get("ExportNoFolder"), 14, color: "AppMuted");
    readonly TextBlock feedback = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
    readonly ProgressBar progress = new() { Height = 4, IsIndeterminate = true, IsVisible = false };
    readonly Button browse, export, close;
    /// <summary>
    /// Stays null until a folder with a local path is chosen. While it is null, Export stays
    /// disabled.
    /// </summary>
    string? directory;
    bool busy;
    internal ExportDialog(GaldaVioStore store, Action<bool> setDatabaseBusy) {
        this.store = store; this.setDatabaseBusy = setDatabaseBusy;
        Title = Localization.Get("ExportCsv");
        Width = 540; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        var dateHint = Ui.Text(Localization.Get("ExportDateHint"), 13, color: "AppMuted"); dateHint.TextWrapping = TextWrapping.Wrap;
        var csvHint = Ui.Text(Localization.Get("ExportTextHint"), 13, color: "AppMuted"); csvHint.TextWrapping = TextWrapping.Wrap;
        browse = Ui.DialogButton(Localization.Get("ExportChooseFolder"), ChooseFolder);
        export = Ui.DialogButton(Localization.Get("ExportAction"), Export, Glyph.Check, true);
        close = Ui.DialogButton(Localization.Get("Close"), Close); close.IsCancel = true;
        var footer = Ui.DialogFooter(close, export);
        var stack = new StackPanel { Margin = new(20), Spacing = 12 };
        stack.Children.Add(Ui.Horizontal(10, Ui.IconTile(Glyph.Grades, 36), Ui.Text(Title, 23, FontWeight.SemiBold)));
        stack.Children.Add(browse); stack.Children.Add(folder);
        stack.Children.Add(Ui.Horizontal(8, Ui.Text(Localization.Get("From"), 14), from.View, Ui.Text(Localization.Get("To"), 14), to.View));
        stack.Children.Add(dateHint); stack.Children.Add(csvHint);
        stack.Children.Add(feedback); stack.Children.Add(progress); stack.Children.Add(footer);
        Content = stack;
        Ui.SetLine(feedback); SetControls(false);
        Ui.TrackActivity(this, store.Parent);
        // Cancelling Closing while busy keeps the window open during the folder picker or an
        // export.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
    }
    void SetControls(bool working) {
        busy = working;
        browse.IsEnabled = export.IsEnabled = close.IsEnabled = !working; from.IsEnabled = to.IsEnabled = !working;
        // This overrides the shared assignment above, so Export is enabled only when the dialog is
        // idle and a folder is set.
        export.IsEnabled = !working && directory != null;
    }
    async void ChooseFolder() {
        SetControls(true);
        try {
            var folders = await StorageProvider.OpenFolderPickerAsync(new() { Title = Localization.Get("ExportChooseFolder") });
            // Only the first picked folder is used, and using disposes it. If the picker is
            // dismissed, the method returns with the earlier directory unchanged.
            using var selected = folders.FirstOrDefault();
            if (selected is null) return;
            // A folder without a local path sets directory to null. That disables Export and shows
            // the folder error, replacing any earlier choice.
            directory = selected.TryGetLocalPath();
            Ui.SetLine(folder, directory ?? Localization.Get("ExportNoFolder"));
            SetFeedback(directory == null ? "ExportFolderError" : null);
        } catch (Exception ex) {
            TechnicalLog.Current?.Error("OPERATION_FAILED", ex, "operation=choose_export_folder");
            SetFeedback("ExportFolderError");
        }
        finally { SetControls(false); }
    }
    async void Export() {
        // The guard repeats the button state in case Export is invoked while busy or before a
        // folder is chosen.
        if (busy || directory == null) return;
        string target = directory;
        var start = from.Read(out DateOnly? startDate);
        var end = to.Read(out DateOnly? endDate);
        // An empty field leaves that end of the range open. Invalid text in either field stops the
        // export before any work starts.
        if (start == DateFieldRead.Invalid || end == DateFieldRead.Invalid) { SetFeedback("FilterFormatError"); return; }
        // Only a start later than the end is rejected, so a single-day range with equal dates
        // passes.
        if (startDate is { } s && endDate is { } e && s > e) { SetFeedback("FilterRangeError"); return; }
        SetControls(true);
        SetFeedback(null);
        var stopwatch = Stopwatch.StartNew();
        // This records whether the build began, so the failure log can name the phase as prepare
        // or build.
        bool buildStarted = false;
        try {
            // Existing reports are checked off the UI thread. The same result is passed to
            // ExportCsv after the user agrees to overwrite.
            var existing = await Task.Run(() => GaldaVioStore.ExistingCsvReports(target));
            if (existing != CsvExportFiles.None && !await new ConfirmDialog(store.Parent, Localization.Get("ExportOverwrite"),
                    Localization.Get("ExportOverwriteQuestion"), "ExportOverwrite", null)
                .ShowDialog<bool>(this)) {
                SetFeedback("ExportCancelled", "AppMuted");
                return;
            }
            TechnicalLog.Current?.Info("EXPORT_START");
            buildStarted = true;
            progress.IsVisible = true;
            // The database is flagged busy only after confirmation, but the finally block clears
            // the flag on every path, including cancellation.
            setDatabaseBusy(true);
            var result = await Task.Run(() => store.ExportCsv(target, startDate, endDate, existing));
            TechnicalLog.Current?.Info("EXPORT_OK", $"duration_ms={stopwatch.ElapsedMilliseconds} marks={result.Marks} operations={result.Operations}");
            ShowFeedback(Localization.Format("ExportSuccess", result.Marks, result.Operations), "AppPositive");
        } catch (CsvExportPublishException ex) {
            TechnicalLog.Current?.Error("EXPORT_FAILED", ex, $"phase=publish duration_ms={stopwatch.ElapsedMilliseconds}");
            SetFeedback("ExportPublishError");
        } catch (Exception ex) {
            TechnicalLog.Current?.Error("EXPORT_FAILED", ex, $"phase={(buildStarted ? "build" : "prepare")} duration_ms={stopwatch.ElapsedMilliseconds}");
            SetFeedback("ExportError");
        }
        finally { setDatabaseBusy(false); progress.IsVisible = false; SetControls(false); }
    }
    /// <summary>
    /// A null key clears the feedback line. The colour defaults to the negative style.
    /// </summary>
    void SetFeedback(string? key, string color = "AppNegative") => ShowFeedback(key == null ? null : Localization.Get(key), color);
    /// <summary>
    /// Toggling both classes leaves at most one applied. AppMuted sets neither class.
    /// </summary>
    void ShowFeedback(string? text, string color) {
        feedback.Classes.Set("positive", color == "AppPositive");
        feedback.Classes.Set("negative", color == "AppNegative");
        Ui.SetLine(feedback, text);
    }
}
