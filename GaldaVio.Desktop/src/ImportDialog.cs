/*
 * Runs a grade import from a CSV file or shows a preview fetched by a plugin. In file mode the
 * user picks a file, a source and a mode, builds a preview, can change bindings per line, and then
 * confirms the write. In plugin mode the dialog shows a ready preview and returns the accepted
 * preview, or null, to the caller through Close. All async work goes through Run, which sets busy,
 * toggles the database-busy callback and maps errors to feedback text; RunPreview adds a
 * cancellation source kept in previewStop. Editing any input calls Invalidate, which drops the
 * current Review. Confirm rereads the file and compares its SHA-256 with the hash taken at preview
 * time.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GaldaVio.Core;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using GaldaVio.Core.Import;
using System.Diagnostics;
using System.Security.Cryptography;

namespace GaldaVio.Desktop;

internal sealed class ImportDialog : Window
{
    private readonly GaldaVioStore store;
    private readonly Action<bool> setDatabaseBusy;
    private readonly Func<Task> refreshAfterImport;
    private readonly TextBlock fileName = Ui.Text(Localization.Get("ImportNoFile"), 14, FontWeight.Normal, "AppMuted");
    private readonly ComboBox sources = new() { MinWidth = 210, MaxWidth = 350 };
    private readonly TextBox newSource = Ui.Input();
    private readonly ComboBox mode = new()
    {
        ItemsSource = new[] { Localization.Get("ImportPartial"), Localization.Get("ImportFull") },
        SelectedIndex = 0
    };
    private readonly DateField from = new(null, "From");
    private readonly DateField to = new(null, "To");
    private readonly StackPanel form;
    private readonly StackPanel period;
    private readonly Button previewButton;
    private readonly Button confirmButton;
    private readonly Button cancel;
    private readonly Button skip;
    private readonly TextBlock feedback = Ui.Feedback("AppNegative");
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 4 };
    private readonly TextBlock workLabel = Ui.Text(null, 14, FontWeight.Normal, "AppMuted");
    private readonly TextBlock totals = Ui.Text();
    private readonly TextBlock hint = Ui.Text(null, 14, FontWeight.Normal, "AppMuted");
    private readonly TextBlock empty = Ui.Text(Localization.Get("NoRecords"), 14, FontWeight.Normal, "AppMuted");
    private readonly TabStrip categories = new();
    private readonly ListBox rows = new();
    private readonly SelectableTextBlock detail = new() { TextWrapping = TextWrapping.Wrap, Padding = new Thickness(10) };
    private readonly ComboBox bindingChoice = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly StackPanel bindingPanel;
    private readonly ScrollViewer detailScroll;
    /// <summary>
    /// Picked file, owned by the dialog. A replaced file is disposed in ChooseFile, and the last
    /// one is disposed on Closed.
    /// </summary>
    private IStorageFile? file;
    /// <summary>
    /// Review currently on screen. It is null after any input change, and during work started with
    /// clearReview, so Confirm never sees an outdated preview.
    /// </summary>
    private Review? review;
    /// <summary>
    /// busy spans a Run call; picking spans the open file picker; locked latches once the session
    /// check fails and is never reset; showingRow stops ChangeBinding from reacting while ShowRow
    /// refills bindingChoice.
    /// </summary>
    private bool busy, picking, locked, showingRow;
    /// <summary>
    /// Non-null switches the dialog to plugin mode: no file or form work, and Confirm hands the
    /// preview back through Close instead of writing it.
    /// </summary>
    private readonly PluginImportResult? fetched;
    private readonly Func<bool>? pluginSessionActive;
    private readonly Action? stopPluginCycle;
    /// <summary>
    /// pluginCancelRequested records a stop request that Run's finally acts on once work ends.
    /// pluginDecision is set by FinishPlugin so that Closing does not treat its own Close as a
    /// stop.
    /// </summary>
    private bool pluginCancelRequested, pluginDecision;
    /// <summary>
    /// Non-null only while RunPreview is running. Cancel and CheckSession cancel through it.
    /// </summary>
    private CancellationTokenSource? previewStop;
    /// <summary>
    /// Set when the window is closed during a preview; RunPreview's finally closes the window once
    /// the work has unwound.
    /// </summary>
    private bool closeAfterPreview;

    internal ImportDialog(
        GaldaVioStore store,
        Action<bool> setDatabaseBusy,
        Func<Task> refreshAfterImport,
        PluginImportResult? fetched = null,
        ImportPreview? initialPreview = null,
        Func<bool>? pluginSessionActive = null,
        Action? stopPluginCycle = null)
    {
        this.store = store;
        this.setDatabaseBusy = setDatabaseBusy;
        this.refreshAfterImport = refreshAfterImport;
        this.fetched = fetched;
        this.pluginSessionActive = pluginSessionActive;
        this.stopPluginCycle = stopPluginCycle;
        Title = Localization.Get(fetched is null ? "ImportCsv" : "ImportPreview");
        Width = 990;
        Height = 625;
        MinWidth = 710;
        MinHeight = 490;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetName(sources, Localization.Get("ImportSource"));
        AutomationProperties.SetName(mode, Localization.Get("ImportMode"));
        // The form is built in every mode because UpdateControls and Invalidate use form, period
        // and newSource. With an initial plugin preview only the card content is replaced.
        Control? formChild = form = new StackPanel { Spacing = 7, Children =
        {
            Across("Auto,*", Ui.Button(Localization.Get("ImportChooseFile"), ChooseFile), fileName.Also(t => t.TextTrimming = TextTrimming.CharacterEllipsis)),
            Across("Auto,Auto,*",
                Ui.Text(Localization.Get("ImportSource")),
                sources,
                newSource.Also(t => { t.PlaceholderText = Localization.Get("ImportSourceName"); t.MinWidth = 185; AutomationProperties.SetName(t, Localization.Get("ImportSourceName")); })),
            Ui.Horizontal(10,
                Ui.Text(Localization.Get("ImportMode")),
                mode,
                period = Ui.Horizontal(7, Ui.Text(Localization.Get("From")), from.View, Ui.Text(Localization.Get("To")), to.View))
        } };
        previewButton = Ui.DialogButton(Localization.Get("ImportPreview"), Preview,
            Glyph.Eye);
        confirmButton = Ui.DialogButton(Localization.Get("ImportConfirm"), Confirm,
            Glyph.Check, primary: true);
        // In plugin mode Cancel reads as a stop action, Skip is shown, and Preview is hidden
        // because the preview comes ready-made.
        cancel = Ui.DialogButton(Localization.Get(fetched is null ? "Cancel" : "PluginStop"), Cancel);
        cancel.IsCancel = true;
        skip = Ui.DialogButton(Localization.Get("PluginSkip"), () => FinishPlugin(null));
        skip.IsVisible = fetched is not null;
        previewButton.IsVisible = fetched is null;
        Control footer = Ui.DialogFooterWithAuxiliary(new WrapPanel { ItemSpacing = 8, LineSpacing = 5,
            Children = { skip, previewButton } }, cancel, confirmButton);

        rows.Classes.Add("ledger");
        // Each list item is drawn from Caption, which covers errors, match rows and record rows. A
        // null item gets no control.
        rows.ItemTemplate = new FuncDataTemplate<object?>((item, _) =>
        {
            if (item is null) return null;
            return Ui.Text(Caption(item)).Also(t => { t.TextTrimming = TextTrimming.CharacterEllipsis; t.Margin = new Thickness(10, 7); });
        });
        ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(rows, Localization.Get("ImportPreview"));
        AutomationProperties.SetName(bindingChoice, Localization.Get("ImportBindingChoice"));
        bindingPanel = new StackPanel { Margin = new Thickness(10, 4), Spacing = 4, Children =
        {
            Ui.Text(Localization.Get("ImportBindingChoice")),
            bindingChoice
        } };
        detailScroll = new ScrollViewer
        {
            Content = new StackPanel { Children = { bindingPanel, detail } },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        Control? resultBody = new Grid { Children =
        {
            Across("1*,1.25*", rows, detailScroll),
            empty
        } };
        totals.TextWrapping = hint.TextWrapping = TextWrapping.Wrap;
        // This local layout grid shadows the review field only inside the constructor. It stacks
        // tabs, totals, hint, and the rows/details area with its empty-state label.
        Control review = Down("Auto,Auto,Auto,*", categories, totals, hint, resultBody);
        Control progressSection = new StackPanel
        {
            Spacing = 4,
            Children = { feedback, workLabel, progress, footer }
        };

        // With an initial plugin preview the editable form becomes a read-only summary of source,
        // mode and period. When either date is missing a no-period text is shown.
        if (initialPreview is not null)
        {
            string period = initialPreview.From is { } from && initialPreview.To is { } to
                ? $"{Ui.Date(from)} — {Ui.Date(to)}"
                : Localization.Get("PluginNoPeriod");
            formChild = Ui.Text(Localization.Format("PluginPreviewInfo", initialPreview.SourceName,
                Localization.Get(initialPreview.Mode == ImportMode.Full ? "ImportFull" : "ImportPartial"), period))
                .Also(t => t.TextWrapping = TextWrapping.Wrap);
        }

        Grid layout = Down("Auto,Auto,*,Auto",
            Ui.Horizontal(10,
                Ui.IconTile(Glyph.Grades, 36),
                Ui.Text(Title, 23, FontWeight.SemiBold)),
            Ui.Card(formChild, new Thickness(11)), Ui.Card(review, new Thickness(10)), progressSection);
        layout.Margin = new Thickness(16);
        Content = layout;

        // Any change to source, mode, new source name or dates discards the preview, so a confirm
        // always matches the inputs on screen.
        sources.SelectionChanged += (_, _) => Invalidate();
        mode.SelectionChanged += (_, _) => Invalidate();
        foreach (TextBox input in new[] { newSource }) input.TextChanged += (_, _) => Invalidate();
        from.TextChanged += Invalidate;
        to.TextChanged += Invalidate;
        categories.SelectionChanged += (_, _) => ShowCategory();
        rows.SelectionChanged += (_, _) => ShowRow();
        bindingChoice.SelectionChanged += (_, _) => ChangeBinding();
        Ui.TrackActivity(this, store.Parent);
        // Polls the session every second. A lock latches through CheckSession, and in plugin mode,
        // once idle, ends the dialog with a null result.
        var refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        refreshTimer.Tick += (_, _) =>
        {
            if (!CheckSession() && fetched is not null && !busy) FinishPlugin(null);
        };
        // File mode loads the import sources off the UI thread. Archived sources are left out, and
        // a final entry with a null Id stands for a new source. For example, active #1 "A" plus
        // archived #2 gives "A · #1" and the new-source entry, with the first one selected.
        Opened += async (_, _) =>
        {
            if (fetched is not null) return;
            refreshTimer.Start();
            var stopwatch = Stopwatch.StartNew();
            await Run(Localization.Get("ImportLoading"), "OpenFormError", async () =>
            {
                IReadOnlyList<ImportSourceSummary> loaded = await Task.Run(store.GetImportSources);
                sources.ItemsSource = loaded.Where(source => !source.Archived)
                    .Select(source => new SourceChoice(source.Id, $"{source.Name}  ·  #{source.Id}"))
                    .Append(new SourceChoice(null, Localization.Get("ImportNewSource")))
                    .ToArray();
                sources.SelectedIndex = 0;
            }, "IMPORT_SOURCES_FAILED", stopwatch);
        };
        // A running preview is cancelled and the close is postponed through closeAfterPreview. In
        // plugin mode a close without a decision counts as a stop request. The window stays open
        // while busy or picking.
        Closing += (_, closing) =>
        {
            if (busy && previewStop is not null)
            {
                closeAfterPreview = true;
                Cancel();
            }
            if (fetched is not null && !pluginDecision)
            {
                pluginCancelRequested = true;
                stopPluginCycle?.Invoke();
            }
            if (busy || picking) closing.Cancel = true;
        };
        // Stops the poll timer and releases the picked file handle.
        Closed += (_, _) =>
        {
            refreshTimer.Stop();
            file?.Dispose();
        };
        // Sets the initial hint and control state. Plugin mode starts the timer here because the
        // Opened handler returns early for it.
        Invalidate();
        if (fetched is not null) refreshTimer.Start();
    }

    /// <summary>
    /// Opens the dialog without awaiting it, then builds the Review from the plugin's preview on
    /// the thread pool inside RunPreview. The returned task gives whatever FinishPlugin passes to
    /// Close: the accepted preview, or null on skip, stop or lock.
    /// </summary>
    internal async Task<ImportPreview?> ShowPluginReview(Window owner, ImportPreview initial)
    {
        Task<ImportPreview?> decision = ShowDialog<ImportPreview?>(owner);
        await RunPreview(async token =>
        {
            Review built = await Task.Run(() => new Review(initial, null, null, null, token));
            // The review is shown only if the preview was not cancelled and the session is still
            // active; otherwise the list stays empty.
            if (!token.IsCancellationRequested && CheckSession()) ShowReview(built);
        });
        return await decision;
    }

    /// <summary>
    /// First cancels a running preview, whatever the mode. File mode closes only when idle, because
    /// Closing would refuse while busy. Plugin mode records the stop and stops the plugin cycle; if
    /// work is running, Run's finally calls FinishPlugin(null) later.
    /// </summary>
    private void Cancel()
    {
        var stop = previewStop;
        if (stop is not null)
        {
            stop.Cancel();
            workLabel.Text = Localization.Get("ImportCancelling");
            UpdateControls();
        }

        if (fetched is null)
        {
            if (!busy) Close();
            return;
        }

        pluginCancelRequested = true;
        stopPluginCycle?.Invoke();
        if (!busy) FinishPlugin(null);
    }

    /// <summary>
    /// pluginDecision must be set before Close, or the Closing handler would report the decision as
    /// a stop request.
    /// </summary>
    private void FinishPlugin(ImportPreview? accepted)
    {
        pluginDecision = true;
        Close(accepted);
    }

    /// <summary>
    /// Asks pluginSessionActive when one was supplied, and otherwise the parent store's unlock
    /// state. The first failure latches locked, cancels any preview and invalidates, so no stale
    /// review stays confirmable. After that it returns false without checking again.
    /// </summary>
    private bool CheckSession()
    {
        if (locked) return false;
        if (pluginSessionActive?.Invoke() ?? store.Parent.IsUnlocked) return true;
        locked = true;
        previewStop?.Cancel();
        Invalidate();
        return false;
    }

    /// <summary>
    /// Every control's state is derived here from busy, picking and locked, the current selections
    /// and the review, so callers only change flags and then call this.
    /// </summary>
    private void UpdateControls()
    {
        bool enabled = !busy && !picking && !locked;
        form.IsEnabled = enabled;
        bindingChoice.IsEnabled = enabled;
        newSource.IsVisible = sources.SelectedItem is SourceChoice { Id: null };
        period.IsVisible = mode.SelectedIndex == 1;
        // Preview needs a chosen file and a source entry, and the new-source entry counts as one.
        previewButton.IsEnabled = enabled && file is not null && sources.SelectedItem is SourceChoice;
        confirmButton.IsEnabled = enabled && review?.Preview.CanConfirm == true;
        skip.IsEnabled = enabled;
        // This reads as (uncancelled preview running OR (plugin mode and no stop requested)) ?
        // true : idle. So Cancel can interrupt a preview or a plugin session even while busy.
        cancel.IsEnabled = previewStop is { IsCancellationRequested: false } ||
            fetched is not null && !pluginCancelRequested ? true : !busy && !picking;
        // Label priority: plugin stop, then Close when locked, then cancel-preview while a preview
        // runs, then plain Cancel.
        cancel.Content = Localization.Get(fetched is not null ? "PluginStop" : locked ? "Close" :
            previewStop is not null && busy ? "ImportCancelPreview" : "Cancel");
        progress.IsVisible = workLabel.IsVisible = busy;
    }

    /// <summary>
    /// Clears the review and tabs. ShowCategory then empties the rows. Any earlier feedback is
    /// wiped and replaced by the locked message when locked. The preview hint is hidden when locked
    /// and in plugin mode.
    /// </summary>
    private void Invalidate()
    {
        review = null;
        categories.ItemsSource = null;
        ShowCategory();
        Ui.SetLine(totals, null);
        Ui.SetLine(hint, locked || fetched is not null ? null : Localization.Get("ImportPreviewHint"));
        Ui.SetLine(feedback, locked ? Localization.Get("ParentLocked") : null);
        UpdateControls();
    }

    /// <summary>
    /// async void event handler. picking blocks other actions and also blocks closing while the
    /// picker is open.
    /// </summary>
    private async void ChooseFile()
    {
        if (busy || picking || !CheckSession()) return;
        picking = true;
        UpdateControls();
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localization.Get("ImportChooseFile"),
                FileTypeFilter = [new FilePickerFileType(Localization.Get("ImportFileType")) { Patterns = ["*.csv"] }, FilePickerFileTypes.All]
            });
            // A dismissed picker returns no files, and the current file and preview are then kept.
            if (files.FirstOrDefault() is { } selected)
            {
                // The session may have locked while the picker was open. The new file is then
                // released and nothing is stored.
                if (!CheckSession())
                {
                    selected.Dispose();
                    return;
                }
                // The previous handle is released before it is replaced. Invalidate then drops the
                // preview built from the old file.
                file?.Dispose();
                file = selected;
                Ui.SetLine(fileName, file.Name);
                Invalidate();
            }
        }
        catch (Exception error)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", error, "operation=choose_import_file");
            if (CheckSession()) Ui.SetLine(feedback, Localization.Get("ImportReadError"));
        }
        finally
        {
            picking = false;
            UpdateControls();
        }
    }

    private async void Preview()
    {
        // Does nothing while other work or the picker is active, when locked, or without a file
        // and a source entry.
        if (busy || picking || !CheckSession() || file is not { } selected ||
            sources.SelectedItem is not SourceChoice requestedSource) return;
        // Runs before validation so that a stale review and old feedback are cleared even when
        // validation stops early.
        Invalidate();
        if (requestedSource.Id is null && string.IsNullOrWhiteSpace(newSource.Text))
        {
            Ui.SetLine(feedback, Localization.Get("ImportSourceRequired"));
            newSource.Focus();
            return;
        }
        bool full = mode.SelectedIndex == 1;
        DateOnly? from = null, to = null;
        // Only full mode uses dates: both must parse, both are required, and From must not be
        // after To. For example, From on the 10th and To on the 5th gives the range error. Partial
        // mode sends null dates.
        if (full)
        {
            var fromRead = this.from.Read(out from);
            var toRead = this.to.Read(out to);
            if (fromRead == DateFieldRead.Invalid || toRead == DateFieldRead.Invalid)
            {
                Ui.SetLine(feedback, Localization.Get("ImportDateInvalid"));
                return;
            }
            if (from is null || to is null)
            {
                Ui.SetLine(feedback, Localization.Get("ImportPeriodRequired"));
                return;
            }
            if (from > to)
            {
                Ui.SetLine(feedback, Localization.Get("FilterRangeError"));
                return;
            }
        }
        // The new-source name is sent only when the new-source entry is selected. An existing
        // source sends its Id and a null name.
        var request = new ImportRequest(full ? ImportMode.Full : ImportMode.Partial, requestedSource.Id,
            requestedSource.Id is null ? newSource.Text : null, from, to);
        await RunPreview(async token =>
        {
            // Reading, hashing and preview building run on the thread pool. ShowReview runs after
            // the await, once the token and session have been checked.
            Review built = await Task.Run(async () =>
            {
                var (csv, signature) = await ReadFile(selected, token);
                return BuildReview(request, csv, signature, token);
            });
            if (!token.IsCancellationRequested && CheckSession()) ShowReview(built);
        });
    }

    /// <summary>
    /// The store computes the preview. The Review keeps the request, parsed CSV and hash so that
    /// binding changes can rebuild without rereading, and so that Confirm can detect file changes.
    /// </summary>
    private Review BuildReview(ImportRequest request, GradeReadResult csv, byte[] signature, CancellationToken token)
        => new(store.PreviewImport(request, csv, DateTimeOffset.Now, token), request, csv, signature, token);

    private async void ChangeBinding()
    {
        Review? shown = review;
        // showingRow prevents a rebuild loop when ShowRow sets bindingChoice's items and
        // selection. Only record rows with a line number can be rebound.
        if (showingRow || busy || picking || !CheckSession() ||
            shown is null || rows.SelectedItem is not ImportRecordPreview { LineNumber: { } line } ||
            bindingChoice.SelectedItem is not BindingChoice selection) return;
        var current = shown.Preview.Bindings;
        // Picking a candidate maps the line to that record id, and picking the no-binding entry
        // removes the line's mapping.
        var requested = selection.Candidate is { } candidate
            ? current.SetItem(line, candidate.RecordId)
            : current.Remove(line);
        // When the bindings collection returns the same instance there is no effective change, and
        // nothing is rebuilt.
        if (ReferenceEquals(requested, current)) return;
        await RunPreview(async token =>
        {
            // File mode rebuilds from the stored request, CSV and hash, with only the bindings
            // replaced. Plugin mode asks the store to preview the fetched result again with the
            // new bindings.
            Review built = await Task.Run(() => fetched is null
                ? BuildReview(shown.Request! with { Bindings = requested }, shown.Csv!, shown.Signature!, token)
                : new Review(store.PreviewPluginImport(fetched, DateTimeOffset.Now, requested, token), null, null, null, token));
            // The changed line is passed on so that ShowReview reselects the same row after the
            // rebuild.
            if (!token.IsCancellationRequested && CheckSession()) ShowReview(built, line);
        });
    }

    private async void Confirm()
    {
        // Needs an idle dialog, an active session and a review the store marked confirmable. The
        // review is captured before Run's Invalidate clears it.
        if (busy || picking || !CheckSession() || review is not { Preview.CanConfirm: true } approved) return;
        // Plugin mode writes nothing here and returns the preview to ShowPluginReview's caller.
        if (fetched is not null)
        {
            FinishPlugin(approved.Preview);
            return;
        }
        if (file is not { } selected) return;
        bool committed = false;
        // No technical log code is passed, so write failures only reach the feedback line.
        // clearReview makes the list empty while writing.
        await Run(Localization.Get("ImportWriting"), "ImportWriteError", async () =>
        {
            var (result, fileChanged) = await ImportConfirmationLog.RunAsync(approved.Preview.Mode,
                () => Task.Run<(ImportResult?, bool)>(async () =>
                {
                    // Rereads and rehashes the file. If the hash differs, or is null because the
                    // file no longer parses as importable, the result is (null, true) and nothing
                    // is written.
                    var (_, signature) = await ReadFile(selected);
                    if (signature is null || !signature.AsSpan().SequenceEqual(approved.Signature))
                        return (null, true);
                    return (store.ConfirmImport(approved.Preview, DateTimeOffset.Now), false);
                }), TechnicalLog.Current);
            // A null result with an unchanged file means the store's ConfirmImport returned null,
            // which is shown as a stale-preview message.
            if (result is null)
            {
                if (CheckSession()) Ui.SetLine(feedback, Localization.Get(fileChanged ? "ImportFileChanged" : "ImportStale"));
                return;
            }
            committed = true;
            await refreshAfterImport();
        }, null, null, true);
        // The window closes only after a write succeeds and the refresh callback finishes.
        // Failures leave the dialog open with feedback.
        if (committed) Close();
    }

    /// <summary>
    /// previewStop lives exactly as long as this call, so Cancel and CheckSession can reach the
    /// token. The source is disposed after the finally block clears the field.
    /// </summary>
    private async Task RunPreview(Func<CancellationToken, Task> work)
    {
        using var stop = new CancellationTokenSource();
        previewStop = stop;
        try
        {
            await Run(Localization.Get("ImportPlanning"), "ImportPreviewError",
                () => work(stop.Token), "IMPORT_PREVIEW_FAILED", Stopwatch.StartNew(), true);
        }
        finally
        {
            previewStop = null;
            // Completes a close that Closing postponed during a preview. Plugin mode instead
            // finishes through Run's finally.
            if (fetched is null && closeAfterPreview) Close();
        }
    }

    /// <summary>
    /// Shared busy wrapper. It does nothing once the session is locked, and it never lets
    /// exceptions escape to the async void handlers that call it.
    /// </summary>
    private async Task Run(string status, string failure, Func<Task> work, string? technicalCode = null,
        Stopwatch? timer = null, bool clearReview = false)
    {
        if (!CheckSession()) return;
        busy = true;
        setDatabaseBusy(true);
        if (clearReview) Invalidate();
        workLabel.Text = status;
        UpdateControls();
        try { await work(); }
        catch (OperationCanceledException) when (previewStop?.IsCancellationRequested == true)
        {
            if (CheckSession()) Ui.SetLine(feedback, Localization.Get("ImportPreviewCancelled"));
        }
        catch (UnauthorizedAccessException) when (previewStop is not null && !CheckSession()) { }
        catch (Exception error)
        {
            if (technicalCode is not null)
                TechnicalLog.Current?.Error(technicalCode, error, timer is null ? null : $"duration_ms={timer.ElapsedMilliseconds}");
            // A match-limit error and IO or access errors get their own messages; everything else
            // gets the caller's failure text.
            if (CheckSession()) Ui.SetLine(feedback, Localization.Get(
                error is ImportMatchLimitExceededException ? "ImporterErrorMatchLimitExceeded" :
                error is IOException or UnauthorizedAccessException ? "ImportReadError" : failure));
        }
        finally
        {
            // Busy is released first, then the session is rechecked, which may latch the lock,
            // then controls refresh. Plugin mode ends with null if a stop was requested or the
            // session locked.
            setDatabaseBusy(false);
            busy = false;
            CheckSession();
            UpdateControls();
            if (fetched is not null && (pluginCancelRequested || locked)) FinishPlugin(null);
        }
    }

    /// <summary>
    /// Hashes the bytes through a CryptoStream while the CSV reader consumes them, so the file is
    /// read once. leaveOpen is set because input is disposed by its own await using.
    /// </summary>
    private static async Task<(GradeReadResult Result, byte[]? Signature)> ReadFile(
        IStorageFile file, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using Stream input = await file.OpenReadAsync();
        using var signature = SHA256.Create();
        using var hashing = new CryptoStream(input, signature, CryptoStreamMode.Read, leaveOpen: true);
        var result = CsvGradeReader.Read(hashing, cancellationToken);
        // A file that cannot be imported gets a null hash, which Confirm treats as a changed file.
        return (result, result.CanImport ? signature.Hash : null);
    }

    private void ShowReview(Review result, int? selectedLine = null)
    {
        review = result;
        // One tab per group, labelled with its item count, for example a New group of three gives
        // "New (3)".
        categories.ItemsSource = result.Groups.Select(group => new TabStripItem
        {
            Content = $"{Localization.Get(group.Key)} ({group.Items.Length})",
            Padding = new Thickness(10, 5), FontSize = 14, FontWeight = FontWeight.SemiBold,
            MinHeight = 32, CornerRadius = new CornerRadius(7),
            Classes = { "ledger-tab" }
        }).ToArray();
        // After a binding change the tab holding the record for that line is chosen, and the first
        // such group wins. Otherwise the first non-empty category is used.
        int selected = selectedLine is { } line
            ? Array.FindIndex(result.Groups, group => group.Items.Any(item => item is ImportRecordPreview row && row.LineNumber == line))
            : -1;
        categories.SelectedIndex = selected >= 0 ? selected : result.FirstCategory;
        // A non-confirmable preview gets a binding-specific hint when any error is an invalid or
        // duplicate binding. A confirmable one hints only when binding candidates exist.
        Ui.SetLine(hint, !result.Preview.CanConfirm
            ? Localization.Get(result.Preview.Errors.Any(error => error.Code is "invalid_binding" or "duplicate_binding")
                ? "ImportBindingErrorsHint" : "ImportErrorsHint")
            : result.HasBindingCandidates ? Localization.Get("ImportBindingHint") : null);
        Ui.SetLine(totals, result.Preview.CanConfirm
            ? Localization.Format("ImportTotals", Ui.Amount(result.Preview.BalanceBefore), Ui.Amount(result.Preview.BalanceAfter),
                Ui.Amount(result.Preview.PendingBefore, signed: true), Ui.Amount(result.Preview.PendingAfter, signed: true), Ui.Amount(result.PendingCorrections, signed: true))
            : null);
        // ShowCategory selects the first row. The block below replaces that with the row for the
        // changed line and scrolls it into view.
        ShowCategory();
        if (selected >= 0)
        {
            rows.SelectedIndex = Array.FindIndex(result.Groups[selected].Items,
                item => item is ImportRecordPreview row && row.LineNumber == selectedLine);
            if (rows.SelectedItem is { } selectedRow) rows.ScrollIntoView(selectedRow);
        }
    }

    /// <summary>
    /// With no review or an out-of-range tab the list is cleared. The first row is selected and the
    /// scroll resets to the top. The empty label shows only when a review exists but this tab has
    /// no items.
    /// </summary>
    private void ShowCategory()
    {
        int index = categories.SelectedIndex;
        rows.ItemsSource = review is { } shown && index >= 0 && index < shown.Groups.Length
            ? shown.Groups[index].Items : null;
        bool any = rows.ItemCount > 0;
        rows.SelectedIndex = any ? 0 : -1;
        ShowRow();
        rows.IsVisible = detailScroll.IsVisible = any;
        empty.IsVisible = review is not null && !any;
        if (rows.Scroll is ScrollViewer scroll) scroll.Offset = new Vector();
    }

    private void ShowRow()
    {
        // Guards ChangeBinding: setting ItemsSource and SelectedIndex below raises
        // SelectionChanged on bindingChoice.
        showingRow = true;
        try
        {
            object? selected = rows.SelectedItem;
            detail.Text = selected is null ? "" : Describe(selected);
            detailScroll.Offset = new Vector();
            // The binding picker appears only for record rows that have candidates.
            bindingPanel.IsVisible = selected is ImportRecordPreview { BindingCandidates.Length: > 0 };
            if (bindingPanel.IsVisible && selected is ImportRecordPreview { LineNumber: { } line } && review is { } shown)
            {
                // A value of 0 from GetValueOrDefault means the line has no binding.
                long selectedBinding = shown.Preview.Bindings.GetValueOrDefault(line);
                var items = new[] { new BindingChoice(null) }.Concat(((ImportRecordPreview)selected).BindingCandidates
                    .Where(candidate => candidate.RecordId == selectedBinding || !shown.BoundTargets.Contains(candidate.RecordId))
                    .Select(candidate => new BindingChoice(candidate))).ToArray();
                bindingChoice.ItemsSource = items;
                bindingChoice.SelectedIndex = selectedBinding == 0
                    ? 0
                    : Array.FindIndex(items, choice => choice.Candidate?.RecordId == selectedBinding);
            }
            else bindingChoice.ItemsSource = null;
        }
        finally { showingRow = false; }
    }

    /// <summary>
    /// Puts child i in column i, so the column spec should list at least as many columns as there
    /// are children.
    /// </summary>
    private static Grid Across(string columns, params Control[] children)
    {
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(columns), ColumnSpacing = 8 };
        for (int index = 0; index < children.Length; index++)
        {
            Grid.SetColumn(children[index], index);
            grid.Children.Add(children[index]);
        }
        return grid;
    }

    /// <summary>
    /// Same as Across but by rows, with child i in row i.
    /// </summary>
    private static Grid Down(string heights, params Control[] children)
    {
        Grid grid = new() { RowDefinitions = new RowDefinitions(heights), RowSpacing = 6 };
        for (int index = 0; index < children.Length; index++) { Grid.SetRow(children[index], index); grid.Children.Add(children[index]); }
        return grid;
    }

    /// <summary>
    /// One-line list text. Subjects are cut to 180 characters, and external ids to 24 when the row
    /// has binding candidates.
    /// </summary>
    private static string Caption(object item)
    {
        const string separator = "  ·  ";
        return item switch
        {
            ImportError error => ErrorText(error),
            MatchRow row => Localization.Format("ImportLine", row.Record.LineNumber) + " → " + Candidate(row.Match),
            ImportRecordPreview row => $"{Ui.Date(row.Date)}{separator}{row.Grade}{separator}{Excerpt(row.Subject, 180)}" +
                (row.BindingCandidates.Length > 0 ? separator + Localization.Format("ImportExternalId", Excerpt(row.ExternalId, 24)) : ""),
            _ => ""
        };
    }

    private static string Describe(object item)
    {
        return item switch
        {
            ImportError error => ErrorText(error),
            ImportRecordPreview row => DescribeRecord(row),
            MatchRow row => $"{Identify(row.Record)}\n{Values(row.Record.Date, row.Record.Subject, row.Record.Grade, row.Record.Comment)}\n\n" +
                $"{Localization.Format("ImportCandidate", Candidate(row.Match))}\n{Localization.Get("ImportMatchReason")}",
            _ => ""
        };
    }

    /// <summary>
    /// Updated and Bound rows also show the earlier values, and for those kinds the Previous fields
    /// must be filled. Bound rows say that the existing record is kept.
    /// </summary>
    private static string DescribeRecord(ImportRecordPreview row)
    {
        string incoming = Values(row.Date, row.Subject, row.Grade, row.Comment);
        if (row.Change == ImportChangeKind.Updated)
        {
            string old = Values(row.PreviousDate!.Value, row.PreviousSubject!, row.PreviousGrade!.Value, row.PreviousComment);
            incoming = $"{Localization.Get(row.WasDeleted ? "ImportBeforeDeleted" : "ImportBefore")}\n{old}\n\n" +
                $"{Localization.Get("ImportAfter")}\n{incoming}";
        }
        else if (row.Change == ImportChangeKind.Bound)
        {
            string old = Values(row.PreviousDate!.Value, row.PreviousSubject!, row.PreviousGrade!.Value, row.PreviousComment);
            incoming = $"{Localization.Get("ImportBindingKeepsRecord")}\n{old}\n\n" +
                $"{Localization.Get("ImportBindingIncoming")}\n{incoming}";
        }
        string state = row.StateAfter switch
        {
            "pending" => Localization.Get("PendingState"),
            "accrued" => Localization.Get("AccruedState"),
            "deleted" => Localization.Get("DeletedState"),
            _ => ""
        };
        // Rows with no state after import get a secondary-row note instead of amounts. An eligible
        // date is added only for pending rows.
        string impact = row.StateAfter is null
            ? Localization.Get("ImportSecondary")
            : $"{Localization.Format("ImportPosted", Ui.Amount(row.PostedContributionBefore, signed: true))}\n" +
              $"{Localization.Format("ImportTarget", Ui.Amount(row.TargetContributionAfter, signed: true))}\n" +
              $"{Localization.Format("ImportImmediate", Ui.Amount(row.BalanceImpact, signed: true))}\n" +
              $"{Localization.Format("ImportCorrection", Ui.Amount(row.PendingAdjustmentAfter, signed: true))}\n" +
              $"{Localization.Get("State")}: {state}" +
              (row.EligibleDateAfter is { } eligible && row.StateAfter == "pending" ? "  ·  " + Localization.Format("ImportEligible", Ui.Date(eligible)) : "");
        return $"{Identify(row)}\n\n{incoming}\n\n{impact}";
    }

    /// <summary>
    /// Joins only the parts present, so a row without an external id shows just its line and mark.
    /// </summary>
    private static string Identify(ImportRecordPreview row)
        => string.Join("  ·  ", new[] { row.LineNumber is { } line ? Localization.Format("ImportLine", line) : null,
            row.ExternalId is { } external ? Localization.Format("ImportExternalId", external) : null,
            row.MarkId is { } id ? Localization.Format("ImportMark", id) : null }.OfType<string>());

    private static string Values(DateOnly date, string subject, int grade, string? comment)
        => $"{Ui.Date(date)}  ·  {subject}  ·  {Localization.Format("GradeLabel", grade)}\n{Localization.Format("CommentPrefix", comment ?? Localization.Get("NoComment"))}";

    /// <summary>
    /// Points to the candidate's CSV line when there is one, and otherwise to its mark id.
    /// </summary>
    private static string Candidate(ImportMatch match) => match.CandidateLine is { } line
        ? Localization.Format("ImportLine", line) : Localization.Format("ImportMark", match.CandidateMarkId);

    private static string ErrorText(ImportError error)
        => Localization.Format("ImportLine", error.LineNumber) + ": " + Localization.Get("CsvError_" + error.Code);

    internal static string PluginErrorText(ImportError error)
    {
        if (error.LineNumber == 0) return Localization.Get("PluginDiagnostic_" + error.Code);
        string text = Localization.Get(error.Code == "invalid_record" ? "PluginDiagnostic_invalid_record" : "CsvError_" + error.Code);
        return Localization.Format("PluginMarkNumber", error.LineNumber) + ": " + text;
    }

    /// <summary>
    /// Truncates first, then turns CR and LF into spaces so captions stay on one line. For example,
    /// a 200-character subject becomes its first 180 characters plus "…".
    /// </summary>
    private static string Excerpt(string value, int limit = 180) =>
        (value.Length > limit ? value[..limit] + "…" : value).Replace('\r', ' ').Replace('\n', ' ');
    /// <summary>
    /// ToString gives the ComboBox text. A null Id marks the new-source entry.
    /// </summary>
    private sealed record SourceChoice(long? Id, string Name)
    {
        public override string ToString() => Name;
    }
    private sealed record Group(string Key, object?[] Items);
    private sealed record MatchRow(ImportMatch Match, ImportRecordPreview Record);
    /// <summary>
    /// A null Candidate is the no-binding entry. Otherwise the candidate's id, date, grade, subject
    /// and comment are shown, shortened.
    /// </summary>
    private sealed record BindingChoice(ImportBindingCandidate? Candidate)
    {
        public override string ToString() => Candidate is not { } candidate
            ? Localization.Get("ImportNoBinding")
            : $"{Localization.Format("ImportSourceRecord", candidate.RecordId)} · {Ui.Date(candidate.Date)} · {candidate.Grade} · " +
                $"{Excerpt(candidate.Subject, 34)} · {Excerpt(candidate.Comment ?? Localization.Get("NoComment"), 48)}";
    }

    /// <summary>
    /// Precomputes the tabs and totals for one preview. It can be built on the thread pool and
    /// stops early through the token.
    /// </summary>
    private sealed class Review
    {
        internal ImportPreview Preview { get; }
        internal ImportRequest? Request { get; }
        internal GradeReadResult? Csv { get; }
        internal byte[]? Signature { get; }
        internal Group[] Groups { get; }
        internal int FirstCategory { get; }
        internal long PendingCorrections { get; }
        internal bool HasBindingCandidates { get; }
        internal HashSet<long> BoundTargets { get; }

        internal Review(ImportPreview preview, ImportRequest? request = null,
            GradeReadResult? csv = null, byte[]? signature = null,
            CancellationToken cancellationToken = default)
        {
            Preview = preview;
            Request = request;
            Csv = csv;
            Signature = signature;
            // Record ids already bound to some line. ShowRow uses them to hide candidates taken by
            // other lines.
            BoundTargets = preview.Bindings.Values.ToHashSet();
            // A preview that cannot be confirmed shows a single error tab, sorted by line number.
            if (!preview.CanConfirm)
            {
                Groups =
                [
                    new("ImportErrors", preview.Errors.OrderBy(error =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return error.LineNumber;
                    }).ToArray())
                ];
                return;
            }
            var grouped = preview.Items.ToLookup(item =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return item.Change;
            });
            // The preview's records keyed by line number. Duplicate line numbers would throw here,
            // and every match's line must be among the records.
            var byLine = preview.Items.Where(item => item.LineNumber is not null)
                .ToDictionary(item => item.LineNumber!.Value);
            HasBindingCandidates = preview.Items.Any(item => item.BindingCandidates.Length > 0);
            // The bindings tab appears only when there are bound rows, placed after Deleted. The
            // other tabs appear even when empty.
            Group[] bindings = grouped[ImportChangeKind.Bound].ToArray() is { Length: > 0 } bindingRows
                ? [new Group("ImportBindings", bindingRows)] : Array.Empty<Group>();
            Groups =
            [
                new("ImportNew", grouped[ImportChangeKind.New].ToArray()),
                new("ImportUpdated", grouped[ImportChangeKind.Updated].ToArray()),
                new("ImportUnchanged", grouped[ImportChangeKind.Unchanged].ToArray()),
                new("ImportDeleted", grouped[ImportChangeKind.Deleted].ToArray()),
                ..bindings,
                new("ImportMatches", preview.Matches.Select(match =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return new MatchRow(match, byLine[match.LineNumber!.Value]);
                }).ToArray())
            ];
            // Opens on the first non-empty tab, and falls back to 0 when all are empty.
            FirstCategory = Array.FindIndex(Groups, group => group.Items.Length > 0);
            if (FirstCategory < 0) FirstCategory = 0;
            // Total pending adjustment after import across all records, shown in the totals line.
            PendingCorrections = preview.Items.Sum(item => item.PendingAdjustmentAfter);
        }
    }
}
