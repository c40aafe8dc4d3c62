/*
 * Lists external data sources together with discovered import plugins that no source uses yet, and
 * lets the user connect, authorize, enable or disable, delete, replace and configure them.
 * Discovery runs when the window opens. Load then fetches the sources off the UI thread, builds
 * the Choice list, picks a selection and calls ShowChoice, which rebuilds the details panel for
 * that item. Every user action goes through Run, which allows one operation at a time, disables
 * the list and details, shows progress and turns exceptions into feedback lines. CheckSession is
 * called after awaits and on a one-second timer; once the parent store is seen locked, the dialog
 * clears its content and secrets and refuses all further work.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using GaldaVio.Core.Import;

namespace GaldaVio.Desktop;

/// <summary>External data-source setup. Files are read and checked off-thread.</summary>
[SuppressMessage("Maintainability", "CA1506", Justification = "Provider setup intentionally keeps the related Avalonia controls together.")]
internal sealed class PluginsDialog : Window
{
    private readonly GaldaVioStore store;
    private readonly ListBox listing = new();
    private readonly StackPanel details = new() { Spacing = 8 };
    private readonly TextBlock feedback = Ui.Feedback("AppNegative");
    private readonly TextBlock savedNotice = Ui.Feedback("AppPositive");
    private readonly ProgressBar progress = new() { IsIndeterminate = true, Height = 4 };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Stays null until the Opened handler assigns the discovery result, and Load and Unconnected
    /// read it, so both may only run after that assignment.
    /// </summary>
    private PluginCatalog catalog = null!;
    /// <summary>
    /// Holds the connected sources first and then the unconnected plugins, in list order;
    /// ShowChoice derives its replacement candidates from the entries that have no Source.
    /// </summary>
    private Choice?[] choices = [];
    /// <summary>
    /// The current settings form, kept so its secrets can be cleared on reselection, on close and
    /// when the lock is observed.
    /// </summary>
    private PluginFields? fields;
    /// <summary>
    /// Set by Run for the length of an operation; it rejects nested Run calls and blocks window
    /// closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Suppresses the SelectionChanged handler while Load replaces the items and sets the selection
    /// itself, so Load's own ShowChoice call is the only refresh.
    /// </summary>
    private bool loadingList;
    /// <summary>
    /// Latches once a lock is seen; it is never reset, so the dialog stays emptied until it is
    /// closed.
    /// </summary>
    private bool locked;

    /// <summary>Creates a provider-setup window; plugin discovery runs once it opens.</summary>
    internal PluginsDialog(GaldaVioStore store, Func<Task<PluginCatalog>> discover)
    {
        this.store = store;
        Title = Localization.Get("Plugins");
        Width = 830; Height = 585; MinWidth = 680; MinHeight = 430;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetName(listing, Localization.Get("Plugins"));
        listing.Classes.Add("ledger");
        // Rows show the multi-line text from Choice.ToString, and null items render nothing.
        listing.ItemTemplate = new FuncDataTemplate<Choice?>((choice, _) => choice is null ? null : Wrapped(choice.ToString(), 13));
        ScrollViewer.SetHorizontalScrollBarVisibility(listing, ScrollBarVisibility.Disabled);
        var heading = Ui.Horizontal(10,
            Ui.IconTile(Glyph.Plug),
            Ui.Text(Title, 23, FontWeight.SemiBold));
        var detailsScroll = new ScrollViewer { Content = details, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var body = new Grid
        {
            ColumnDefinitions = new("1*,1.65*"),
            ColumnSpacing = 10,
        };
        var list = Ui.Card(listing, new(5), false);
        var detailsCard = Ui.Card(detailsScroll, new(12), false);
        Grid.SetColumn(detailsCard, 1);
        body.Children.Add(list);
        body.Children.Add(detailsCard);
        var close = Ui.DialogButton(Localization.Get("Close"), Close);
        // Escape closes the window, but the Closing handler below can still refuse.
        close.IsCancel = true;
        var footer = new StackPanel { Spacing = 4 };
        footer.Children.Add(progress);
        footer.Children.Add(feedback);
        footer.Children.Add(savedNotice);
        footer.Children.Add(Ui.DialogFooter(close));
        Content = new Grid
        {
            Margin = new(16), RowDefinitions = new("Auto,*,Auto"), RowSpacing = 8,
            Children = { heading, body, footer },
        };
        Grid.SetRow(body, 1);
        Grid.SetRow(footer, 2);
        progress.IsVisible = false;
        Ui.SetLine(feedback, null);
        Ui.SetLine(savedNotice, null);
        Ui.TrackActivity(this, store.Parent);
        // The parent session is polled so a lock clears the window without waiting for an action.
        timer.Tick += (_, _) => CheckSession();
        // Stopping the timer ends polling, and clearing the secrets wipes any values still held in
        // the form.
        Closed += (_, _) => { timer.Stop(); fields?.ClearSecrets(); };
        // Closing is refused while an operation or a file pick is in progress.
        Closing += (_, e) => { if (busy || fields?.IsPicking == true) e.Cancel = true; };
        // Discovery runs inside Run, so if the session is already locked on open, Run returns
        // early and catalog is never assigned. The issue count is shown only after loading, and
        // only while the session is still unlocked.
        Opened += async (_, _) => { timer.Start(); await Run(async () => { catalog = await discover(); await Load(); if (CheckSession() && catalog.Issues.Length != 0) Ui.SetLine(feedback, Localization.Format("PluginDiscoveryIssues", catalog.Issues.Length)); }); };
        // A selection change made while busy is dropped by Run, and the details keep showing the
        // previous item.
        listing.SelectionChanged += async (_, _) => { if (!loadingList) await Run(ShowChoice); };
    }

    /// <summary>Denies access only after confirming that the parent lock was observed.</summary>
    private bool CheckSession()
    {
        // After the lock has been observed, the store is not asked again.
        if (locked) return false;
        if (store.Parent.IsUnlocked) return true;
        // Secrets, details and list items are all cleared, so nothing sensitive stays visible or
        // in memory once locked.
        locked = true; fields?.ClearSecrets(); details.Children.Clear();
        listing.ItemsSource = null; Ui.SetLine(savedNotice, null);
        Ui.SetLine(feedback, Localization.Get("ParentLocked"));
        return false;
    }

    private async Task Run(Func<Task> work)
    {
        // Returning here covers a running operation, an open file picker and a locked session; the
        // caller gets no error.
        if (busy || fields?.IsPicking == true || !CheckSession()) return;
        busy = progress.IsVisible = true;
        listing.IsEnabled = details.IsEnabled = false;
        Ui.SetLine(feedback, null);
        Ui.SetLine(savedNotice, null);
        try { await work(); }
        catch (ArgumentException) { if (CheckSession()) Ui.SetLine(feedback, Localization.Get("ImporterErrorInvalidSettings")); }
        catch (Exception ex) { TechnicalLog.Current?.Error("OPERATION_FAILED", ex, "operation=plugin_management"); if (CheckSession()) Ui.SetLine(feedback, Localization.Get("ActionError")); }
        finally { busy = progress.IsVisible = false; listing.IsEnabled = details.IsEnabled = CheckSession(); }
    }

    /// <summary>Reloads connected sources and connections that can replace unavailable providers.</summary>
    private async Task Load(long? selectId = null, string? selectPlugin = null)
    {
        // Sources are read on the thread pool, and the session is checked again after the await
        // before anything is touched.
        var sources = await Task.Run(store.GetExternalSources);
        if (!CheckSession()) return;
        var plugins = catalog.Plugins.ToDictionary(plugin => plugin.Id, StringComparer.Ordinal);
        // Each source is paired with the plugin whose Id equals its ImporterId, or with null. For
        // example, sources A (importer "x") and B (no importer) with plugins x and y give [A+x,
        // B+null, null+y].
        choices = [
            .. sources.Select(source => new Choice(source, source.ImporterId is null ? null : plugins.GetValueOrDefault(source.ImporterId))),
            .. Unconnected(sources).Select(plugin => new Choice(null, plugin)),
        ];
        loadingList = true;
        try
        {
            listing.ItemsSource = choices;
            // A source id wins; otherwise an unconnected entry with the given plugin id is chosen;
            // failing both, the first item is chosen. An empty list leaves nothing selected, and
            // ShowChoice then shows the no-plugin text.
            listing.SelectedItem = choices.FirstOrDefault(
                item => selectId is long id ? item?.Source?.Id == id
                    : selectPlugin is not null && item?.Source is null && item.Plugin?.Id == selectPlugin)
                ?? choices.FirstOrDefault();
        }
        finally { loadingList = false; }
        // Called directly because loadingList kept SelectionChanged from doing it.
        await ShowChoice();
    }

    /// <summary>Plugins that no source is connected to yet.</summary>
    private IEnumerable<ImportPlugin> Unconnected(IEnumerable<ExternalSource> sources)
    {
        // Sources without an importer add null to the set, and that null never matches a plugin
        // Id.
        var connected = sources.Select(source => source.ImporterId).ToHashSet(StringComparer.Ordinal);
        return catalog.Plugins.Where(plugin => !connected.Contains(plugin.Id));
    }

    private async Task ShowChoice()
    {
        // The previous form's secrets are wiped before it is discarded.
        fields?.ClearSecrets();
        fields = null; details.Children.Clear();
        if (listing.SelectedItem is not Choice) { details.Children.Add(Wrapped(Localization.Get("PluginNone"), 13)); return; }
        var (source, plugin) = (Choice)listing.SelectedItem;
        // Entries built by Load always have a Source or a Plugin, so the plugin name is the
        // fallback for unconnected entries.
        details.Children.Add(Wrapped(source?.Name ?? plugin!.Name, 18));
        if (source is null)
        {
            details.Children.Add(Wrapped(plugin!.Id + " · " + plugin.Version, 13));
            details.Children.Add(Wrapped(Localization.Get("PluginConnectHint"), 13));
            details.Children.Add(Ui.DialogButton(Localization.Get("PluginConnect"), async () =>
            {
                await Run(async () =>
                {
                    // A null id means the stored state no longer matches what was shown; otherwise
                    // the list is reloaded with the new source selected.
                    var id = await Task.Run(() => store.TryConnectPlugin(plugin, DateTimeOffset.Now));
                    if (id is null) Ui.SetLine(feedback, Localization.Get("PluginSourceChanged"));
                    else await Load(id);
                });
            }, primary: true));
            return;
        }

        details.Children.Add(Wrapped(Localization.Format("PluginLastImport",
            source.LastImport is { } date ? Ui.DateTimeText(date) : Localization.Get("PluginNever")), 13));
        if (source.ImporterId is { } importer)
            details.Children.Add(Wrapped(plugin is null
                ? $"{importer} · {Localization.Get("PluginUnavailable")}"
                : $"{plugin.Name} · {importer} · {plugin.Version}", 13));
        // Authorization controls need both a source that requires it and an available plugin that
        // defines Authorization.
        if (source.RequiresAuthorization && plugin?.Authorization is not null)
        {
            // The access-pair check runs off the UI thread, and its text is added only if the
            // session is still unlocked.
            var available = await Task.Run(() => store.HasPluginAccessPair(plugin, source.Id));
            if (!CheckSession()) return;
            details.Children.Add(Wrapped(Localization.Get(available
                ? "PluginAccessPairAvailable" : "PluginAccessPairUnavailable"), 13));
            var authorize = Ui.DialogButton(Localization.Get(source.HasIdentity
                ? "PluginReauthorize" : "PluginAuthorize"),
                async () =>
                {
                    await Run(async () =>
                    {
                        var result = await new PluginAuthorizationDialog(store, plugin, source).ShowDialog<PluginAuthorizationOutcome?>(this);
                        // A null result means the authorization dialog was dismissed, and nothing
                        // is reloaded.
                        if (result is null || !CheckSession()) return;
                        await Load(source.Id);
                        Ui.SetLine(savedNotice, Localization.Get(
                            result.Saved ? "PluginAuthSaved" : "PluginAuthSessionOnly"));
                    });
                },
                Glyph.SignIn);
            details.Children.Add(authorize);
        }
        // Removing authorization stays offered even when the plugin is unavailable.
        if (source.RequiresAuthorization)
            details.Children.Add(Ui.DialogButton(
                Localization.Get("PluginRemoveAuthorization"), async () => await Run(async () =>
                {
                    // Nothing happens if the user declines or the session locked while the
                    // confirmation was open.
                    if (!await new ConfirmDialog(store.Parent,
                        Localization.Get("PluginRemoveAuthorization"),
                        Localization.Format("PluginRemoveAuthorizationQuestion", source.Name),
                        "PluginRemoveAuthorization",
                        Glyph.Delete).ShowDialog<bool>(this)
                        || !CheckSession()) return;
                    if (!await Task.Run(() => store.TryRemovePluginAuthorization(source.Id, DateTimeOffset.Now))) { Ui.SetLine(feedback, Localization.Get("PluginSourceChanged")); return; }
                    await Load(source.Id);
                    if (CheckSession()) Ui.SetLine(savedNotice, Localization.Get("PluginAuthorizationRemoved"));
                }), Glyph.Delete, false, true));
        // The new state is the opposite of the Enabled value in the snapshot shown; a false result
        // from the store is reported as a changed source.
        var toggle = Ui.DialogButton(Localization.Get(source.Enabled ? "PluginDisable" : "PluginEnable"),
            async () => await Run(async () =>
            {
                if (!await Task.Run(() => store.TrySetSourceEnabled(source.Id, !source.Enabled, DateTimeOffset.Now)))
                {
                    Ui.SetLine(feedback, Localization.Get("PluginSourceChanged"));
                    return;
                }
                await Load(source.Id);
            }));
        var delete = Ui.DialogButton(Localization.Get("PluginDeleteSource"), async () =>
        {
            await Run(async () =>
            {
                if (!await new ConfirmDialog(store.Parent,
                    Localization.Get("PluginDeleteSource"),
                    Localization.Format("PluginDeleteQuestion", source.Name),
                    "PluginDeleteSource",
                    Glyph.Delete).ShowDialog<bool>(this)
                    || !CheckSession()) return;
                // The importer id is captured before deletion, so after reloading, that plugin's
                // now-unconnected entry is selected.
                var selectPlugin = source.ImporterId;
                if (!await Task.Run(() => store.TryDeleteSource(source.Id)))
                {
                    Ui.SetLine(feedback, Localization.Get("PluginSourceChanged"));
                    return;
                }
                await Load(selectPlugin: selectPlugin);
            });
        }, Glyph.Delete, false, true);
        // Sources with history cannot be deleted, and the tooltip tells the user why the button is
        // off.
        delete.IsEnabled = !source.HasHistory;
        // History is the real constraint; keep the simple button state while explaining it.
        if (source.HasHistory) ToolTip.SetTip(delete, Localization.Get("PluginHistory"));
        details.Children.Add(Ui.Horizontal(8, toggle, delete));

        // Candidates are the unconnected entries in choices; their Plugin is set whenever Source
        // is null, as Load builds them.
        var replacements = choices.Where(item => item!.Source is null)
            .Select(item => new Replacement(item!.Plugin!)).ToArray();
        if (replacements.Length != 0)
        {
            var candidates = new ComboBox { ItemsSource = replacements, PlaceholderText = Localization.Get("PluginChooseReplacement"), MinWidth = 180, MaxWidth = 270 };
            AutomationProperties.SetName(candidates, Localization.Get("PluginChooseReplacement"));
            // A source without an importer gets Connect, and one with an importer gets Replace.
            var replace = Ui.DialogButton(Localization.Get(source.ImporterId is null ? "PluginConnect" : "PluginReplace"), async () =>
            {
                await Run(async () =>
                {
                    if (candidates.SelectedItem is not Replacement target) return;
                    if (!await new ConfirmDialog(store.Parent,
                        Localization.Get("PluginReplace"),
                        Localization.Format("PluginReplaceQuestion", source.Name, target.Plugin.Name),
                        "PluginConnect",
                        Glyph.Check).ShowDialog<bool>(this)
                        || !CheckSession()) return;
                    // Passing source.Id attaches the chosen plugin to the existing source; the
                    // returned id is then selected on reload.
                    if (await Task.Run(() => store.TryConnectPlugin(target.Plugin, DateTimeOffset.Now, source.Id)) is not { } id)
                    {
                        Ui.SetLine(feedback, Localization.Get("PluginSourceChanged"));
                        return;
                    }
                    await Load(id);
                });
            }, primary: false);
            // The button starts disabled and follows whether a Replacement is selected in the
            // combo box.
            replace.IsEnabled = false;
            candidates.SelectionChanged += (_, _) => replace.IsEnabled = candidates.SelectedItem is Replacement;
            details.Children.Add(Ui.Horizontal(7, candidates, replace));
        }

        // Settings need the plugin itself, so a source whose importer is unavailable ends here.
        if (plugin is null) return;
        var configuration = await Task.Run(() => store.GetPluginConfiguration(plugin, source.Id));
        if (!CheckSession()) return;
        // The form gets CheckSession as a callback; it is stored even when empty, so the clearing
        // paths above still reach it.
        var form = new PluginFields(new PluginCycleSource(source, plugin, configuration), false, CheckSession);
        fields = form;
        if (form.Children.Count == 0) return;
        details.Children.Add(Wrapped(Localization.Get("PluginSettings"), 16));
        details.Children.Add(form);
        var apply = Ui.DialogButton(Localization.Get("Apply"), async () =>
        {
            await Run(async () =>
            {
                // When reading fails, the offending field is named in the feedback and nothing is
                // saved.
                if (!form.TryRead(false, out var values, out var secrets, out var field))
                {
                    Ui.SetLine(feedback, Localization.Format("PluginInvalidField", field));
                    return;
                }
                try { await Task.Run(() => store.SavePluginConfiguration(plugin, source.Id, values, secrets)); }
                finally { foreach (var secret in secrets.Values) if (secret is not null) Array.Clear(secret); }
                if (!CheckSession()) return;
                // Rebuilding the panel reloads the stored configuration into a fresh form before
                // the saved notice is shown.
                await ShowChoice();
                Ui.SetLine(savedNotice, Localization.Get("SettingSaved"));
            });
        }, primary: true);
        details.Children.Add(apply);
    }

    private static TextBlock Wrapped(string text, int size = 13)
    {
        var block = Ui.Text(text, size);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// A null Source marks an unconnected plugin; a null Plugin marks a source whose importer is
    /// absent or not discovered.
    /// </summary>
    private sealed record Choice(ExternalSource? Source, ImportPlugin? Plugin)
    {
        public override string ToString()
        {
            if (Source is null)
                return $"{Plugin!.Name} · {Plugin.Id} · {Localization.Get("PluginNotConnected")}";
            var state = Localization.Get(Source.Enabled ? "PluginEnabled" : "PluginDisabled");
            // A source without an importer is labeled CSV-only; otherwise the label tells whether
            // its plugin was found.
            var availability = Source.ImporterId is null
                ? Localization.Get("PluginCsvOnly")
                : Localization.Get(Plugin is null ? "PluginUnavailable" : "PluginAvailable");
            return $"{Source.Name}\n{state} · {availability}";
        }
    }

    private sealed record Replacement(ImportPlugin Plugin)
    {
        /// <summary>
        /// Combo box text is the plugin name and Id, with the Id telling apart plugins that share a
        /// name.
        /// </summary>
        public override string ToString() => Plugin.Name + " · " + Plugin.Id;
    }
}
