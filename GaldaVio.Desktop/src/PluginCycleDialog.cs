/*
 * Runs a plugin import cycle in a modal window and reports the outcome for each source. Once the
 * window opens, it awaits the catalog task and passes it to store.RunPluginCycleAsync with two
 * callbacks. ReadInputs asks for each source's settings in a nested InputsDialog, and Review shows
 * the fetched preview in an ImportDialog. Both callbacks check Active, which turns false when the
 * shared token source is cancelled or the parent access is no longer unlocked. The single footer
 * button requests a stop while the cycle runs and becomes a Close button once the finally block
 * sets finished.
 */
using System.Collections.Immutable;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using GaldaVio.Core.Import;

namespace GaldaVio.Desktop;

internal sealed class PluginCycleDialog : Window
{
    /// <summary>
    /// Shared cancellation for the whole cycle. Stop cancels it, RunPluginCycleAsync receives its
    /// token, and Active reads it.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly GaldaVioStore store;
    private readonly TextBlock status = Text(Localization.Get("PluginStarting"));
    private readonly StackPanel results = new() { Spacing = 6 };
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 4 };
    private readonly Button cancel;
    /// <summary>
    /// Set only in the finally block, whether the cycle returned or threw. Until then, the button
    /// and the window's close request both mean "stop" rather than "close".
    /// </summary>
    private bool finished;

    internal PluginCycleDialog(
        GaldaVioStore store,
        Task<PluginCatalog> catalog,
        Func<Task> refresh)
    {
        this.store = store;
        Title = Localization.Get("GetGrades");
        Width = 560;
        Height = 335;
        MinWidth = 480;
        MinHeight = 275;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        cancel = Ui.DialogButton(Localization.Get("PluginStop"), () => { if (finished) { Close(); } else { Stop(); } });
        cancel.IsCancel = true;
        var header = Ui.Horizontal(10,
            Ui.IconTile(Glyph.Grades, 36),
            Ui.Text(Title, 23, Avalonia.Media.FontWeight.SemiBold));
        var log = Ui.Card(new ScrollViewer { Content = results }, new Avalonia.Thickness(11));
        Content = new Grid
        {
            Margin = new Avalonia.Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            RowSpacing = 9,
            Children =
            {
                header,
                new StackPanel { Spacing = 5, Children = { status, progress } }.WithRow(1),
                log.WithRow(2),
                Ui.DialogFooter(cancel).WithRow(3)
            }
        };
        // While the cycle runs, a title-bar close becomes a stop request and the window stays
        // open. Without this, Closed would dispose the token source while the cycle still uses its
        // token.
        Closing += (_, e) => { if (finished) { return; } e.Cancel = true; Stop(); };
        Closed += (_, _) => stop.Dispose();
        Ui.TrackActivity(this, store.Parent);
        // The cycle starts on Opened so the window is visible before the catalog task is awaited.
        Opened += async (_, _) =>
        {
            try
            {
                var catalogResult = await catalog;
                var result = await store.RunPluginCycleAsync(
                    catalogResult, ReadInputs, Review, stop.Token);
                // Refreshes only when something was imported or is pending. If every entry was
                // skipped or failed, refresh is not called.
                if (result.Entries.Any(entry =>
                    entry.Status is PluginCycleStatus.Imported or PluginCycleStatus.Pending))
                {
                    await refresh();
                }

                ShowResult(result);
            }
            catch (Exception exception)
            {
                GaldaVio.Core.Diagnostics.TechnicalLog.Current?.Error(
                    "OPERATION_FAILED", exception, "operation=plugin_cycle");
                status.Text = Localization.Get("ImporterErrorInternalError");
            }
            finally
            {
                // Runs on both success and failure, so the user can always close the window
                // afterwards.
                finished = true;
                progress.IsVisible = false;
                cancel.Content = Localization.Get("Close");
                cancel.IsEnabled = true;
            }
        };
    }

    /// <summary>
    /// Disables the button until the finally block re-enables it as Close. This prevents repeated
    /// stop requests while the cycle winds down.
    /// </summary>
    private void Stop()
    {
        stop.Cancel();
        status.Text = Localization.Get("PluginStopping");
        cancel.IsEnabled = false;
    }

    private bool Active() => !stop.IsCancellationRequested && store.Parent.IsUnlocked;

    /// <summary>
    /// Returns an empty dictionary without opening a window when the source has no fields. A null
    /// result comes from Skip, Stop, the inactivity timer, or a close without a decision.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, object>?> ReadInputs(PluginCycleSource source)
    {
        status.Text = Localization.Format("PluginFetching", source.Source.Name);
        var fields = new PluginFields(source, true, Active);
        if (fields.Children.Count == 0)
        {
            return new Dictionary<string, object>();
        }

        return await new InputsDialog(source, fields, Active, Stop, store.Parent)
            .ShowDialog<IReadOnlyDictionary<string, object>?>(this);
    }

    /// <summary>
    /// The ImportDialog gets no-op callbacks. The status changes to "writing" only when a preview
    /// was saved and the run is still active.
    /// </summary>
    private async Task<ImportPreview?> Review(PluginImportResult fetched, ImportPreview preview)
    {
        status.Text = Localization.Format("PluginReviewing", preview.SourceName);
        var savedPreview = await new ImportDialog(
            store, _ => { }, () => Task.CompletedTask, fetched, preview, Active, Stop)
            .ShowPluginReview(this, preview);
        if (savedPreview is not null && Active())
        {
            status.Text = Localization.Get("ImportWriting");
        }

        return savedPreview;
    }

    private void ShowResult(PluginCycleResult result)
    {
        // Status precedence: a stop reason wins, then an empty entry list, then the normal finish
        // text. For example, a StopReason of Authorization reads the "ImporterErrorAuthorization"
        // text.
        status.Text = result.StopReason is { } reason
            ? Localization.Get("ImporterError" + reason)
            : Localization.Get(result.Entries.Length == 0
                ? "PluginNothingToFetch" : "PluginFinished");
        foreach (var entry in result.Entries)
        {
            // Precedence per entry: missing package, then an authorization error with its
            // reconnect hint, then the status text when there is no error, otherwise the error's
            // own text.
            var value = entry.PackageMissing
                ? Localization.Get("PluginPackageMissing")
                : entry.Error == PluginImportError.Authorization
                    ? Localization.Get("ImporterErrorAuthorizationReconnect")
                    : entry.Error is null
                        ? Localization.Get("PluginResult" + entry.Status)
                        : Localization.Get("ImporterError" + entry.Error);
            results.Children.Add(Text($"{entry.Source.Name} — {value}"));
            // Diagnostics and the "more errors" note are grouped into one wrapped block under the
            // entry line.
            if (!entry.Diagnostics.IsEmpty || entry.HasAdditionalErrors)
            {
                var errors = entry.Diagnostics.Select(ImportDialog.PluginErrorText);
                if (entry.HasAdditionalErrors)
                {
                    errors = errors.Append(Localization.Get("PluginAdditionalErrors"));
                }

                results.Children.Add(Text(string.Join(
                    "\n", errors)));
            }
        }
    }

    private static TextBlock Text(string text)
    {
        var block = Ui.Text(text, 14, Avalonia.Media.FontWeight.Normal);
        block.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Collects one source's run settings. It closes with a value dictionary when the user
    /// continues, or with null otherwise.
    /// </summary>
    private sealed class InputsDialog : Window
    {
        /// <summary>
        /// True once a button or the timer chose the result. A close without a decision is treated
        /// as stopping the whole cycle.
        /// </summary>
        private bool hasDecision;

        internal InputsDialog(
            PluginCycleSource source,
            PluginFields fields,
            Func<bool> active,
            Action stop,
            GaldaVio.Core.Data.ParentAccess access)
        {
            Title = Localization.Get("PluginRunSettings");
            Width = 540;
            MinWidth = 465;
            MinHeight = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Grows 64 per field within 300–480. For example, 3 fields give 230+192=422; 0 fields
            // give 300; 5 fields give 550, clamped to 480.
            Height = Math.Clamp(230 + fields.Children.Count * 64, 300, 480);
            var feedback = Ui.Feedback("AppNegative");
            Ui.SetLine(feedback, null);
            var start = Ui.DialogButton(Localization.Get("PluginContinue"), () =>
            {
                // Ignored while the run is inactive or a picker is open, so no values are returned
                // from a stale or half-finished state.
                if (!active() || fields.IsPicking)
                {
                    return;
                }

                if (!fields.TryRead(true, out var values, out var secrets, out var invalid))
                {
                    Ui.SetLine(feedback, Localization.Format("PluginInvalidField", invalid));
                    return;
                }

                // Ordinal keys. Secrets are written after plain values, so a secret overrides a
                // value with the same key.
                var result = values.ToDictionary(
                    pair => pair.Key, pair => pair.Value,
                    StringComparer.Ordinal);
                foreach (var (key, value) in secrets)
                {
                    result[key] = value;
                }

                Finish(result);
            }, isDefault: true);
            // Cancels the whole cycle, then closes unless a picker is open. After cancellation,
            // the timer closes the window on its next tick.
            var stopRun = Ui.DialogButton(Localization.Get("PluginStop"), () =>
            {
                stop();
                if (!fields.IsPicking)
                {
                    Finish(null);
                }
            });
            stopRun.IsCancel = true;
            // Skips only this source. Because Finish sets hasDecision, the Closing handler does
            // not stop the cycle.
            var skip = Ui.DialogButton(Localization.Get("PluginSkip"), () =>
            {
                if (!fields.IsPicking)
                {
                    Finish(null);
                }
            });
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 5 };
            actions.Children.Add(skip);
            Content = new Grid
            {
                Margin = new Avalonia.Thickness(14),
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel { Spacing = 5, Children =
                    {
                        Ui.Text(source.Source.Name, 18, Avalonia.Media.FontWeight.SemiBold),
                        Text(Localization.Get("PluginOnceHint"))
                    }},
                    new ScrollViewer { Content = fields, Margin = new Avalonia.Thickness(0, 7) }.WithRow(1),
                    new StackPanel { Spacing = 5, Children =
                    {
                        feedback,
                        Ui.DialogFooterWithAuxiliary(actions, stopRun, start)
                    }}.WithRow(2)
                }
            };
            // Polls once a second. When the run becomes inactive, entered secrets are cleared and
            // the window closes, though it waits while a picker is open.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) =>
            {
                if (!active())
                {
                    fields.ClearSecrets();
                    if (!fields.IsPicking)
                    {
                        Finish(null);
                    }
                }
            };
            Opened += (_, _) => timer.Start();
            // The stop runs even when the close is then refused because a picker is open.
            Closing += (_, e) =>
            {
                if (!hasDecision)
                {
                    stop();
                }

                if (fields.IsPicking)
                {
                    e.Cancel = true;
                }
            };
            // Secrets are cleared again on every close path, including a normal Continue.
            Closed += (_, _) => { timer.Stop(); fields.ClearSecrets(); };
            Ui.TrackActivity(this, access);
        }

        /// <summary>
        /// Marks the result as deliberate before closing, so Closing does not treat it as a stop.
        /// </summary>
        private void Finish(IReadOnlyDictionary<string, object>? result)
        {
            hasDecision = true;
            Close(result);
        }
    }
}
