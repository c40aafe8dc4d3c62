/*
 * Shows a dialog where store subjects can be created, renamed and deleted, and where their aliases
 * can be moved to another subject. Reload fetches the catalog and picks a selection. ShowSubject
 * then fills the alias list, name box and target list, and UpdateButtons enables whatever the
 * selection and text allow. Every action goes through Apply, which checks the parent session, runs
 * the store call, reloads and reports the result. A timer hides the workspace once the parent
 * session is locked, and the owner is refreshed on close only if a change succeeded.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using System.Collections.Immutable;

namespace GaldaVio.Desktop;

internal sealed class SubjectsDialog : Window
{
    private const string DeleteIconPath = Glyph.Delete;

    private readonly GaldaVioStore store;
    /// <summary>
    /// Two columns: the alias pane on the right gets 1.4 times the width of the subject pane on the
    /// left.
    /// </summary>
    private readonly Grid workspace = new() { ColumnDefinitions = new("*,1.4*"), ColumnSpacing = 16 };
    private readonly ListBox subjects = new();
    private readonly ListBox aliases = new();
    private readonly ComboBox target = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox newName = Ui.Input("");
    private readonly TextBox name = Ui.Input("");
    private readonly TextBlock feedback = Ui.Feedback("AppNegative");
    private readonly TextBlock status = Ui.Feedback("AppMuted");
    private readonly TextBlock aliasHint = Ui.Feedback("AppMuted");
    private readonly Button create;
    private readonly Button rename;
    private readonly Button delete;
    private readonly Button move;
    /// <summary>
    /// Kept in the same order as the labels in the subjects list, so a list index is also an index
    /// here; targets mirrors the target box the same way.
    /// </summary>
    private ImmutableArray<SubjectSummary> catalog = [];
    private ImmutableArray<SubjectSummary> targets = [];
    /// <summary>
    /// filling is true while code refills lists and text, so the handlers ignore those changes;
    /// changed records whether any store change succeeded.
    /// </summary>
    private bool filling, changed;

    internal SubjectsDialog(
        GaldaVioStore store,
        Action refreshOwner)
    {
        this.store = store;
        Title = Localization.Get("Subjects");
        Width = 850;
        Height = 535;
        MinWidth = 680;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        NameControl(subjects, "Subjects");
        NameControl(aliases, "SubjectAliases");
        NameControl(target, "SubjectAliasTarget");
        NameControl(newName, "NewSubjectName");
        NameControl(name, "SubjectName");
        newName.PlaceholderText = Localization.Get("NewSubjectName");
        target.PlaceholderText = Localization.Get("SubjectAliasTarget");
        create = Ui.DialogButton(Localization.Get("CreateSubject"), Create, Glyph.Plus, true, false);
        rename = Ui.DialogButton(Localization.Get("RenameSubject"), Rename, Glyph.Edit, false, false);
        delete = Ui.DialogButton(Localization.Get("Delete"), Delete, DeleteIconPath, false, destructive: true);
        move = Ui.DialogButton(Localization.Get("MoveSubjectAlias"), Move, Glyph.Operations, true, false);
        var left = Panel("Subjects", subjects, Column(newName, create));
        var right = Panel("SubjectAliases", aliases, Column(
            aliasHint, target, move,
            Ui.Text(Localization.Get("SubjectName"), 14),
            name,
            Ui.Horizontal(8, rename, delete)));
        workspace.Children.Add(left);
        Grid.SetColumn(right, 1);
        workspace.Children.Add(right);
        var content = new Grid { RowDefinitions = new("*,Auto"), RowSpacing = 10, Margin = new(18) };
        content.Children.Add(workspace);
        var close = Ui.DialogButton(Localization.Get("Close"), Close);
        close.IsCancel = true;
        var bottom = new StackPanel { Spacing = 4 };
        bottom.Children.Add(feedback);
        bottom.Children.Add(status);
        bottom.Children.Add(Ui.DialogFooter(close));
        Grid.SetRow(bottom, 1);
        content.Children.Add(bottom);
        Content = content;
        // Selection changes made during a refill are ignored; a user pick clears old messages and
        // shows the chosen subject.
        subjects.SelectionChanged += (_, _) =>
        {
            if (!filling)
            {
                Ui.SetLine(feedback);
                Ui.SetLine(status);
                ShowSubject();
            }
        };
        aliases.SelectionChanged += (_, _) => UpdateButtons();
        target.SelectionChanged += (_, _) => UpdateButtons();
        newName.TextChanged += (_, _) => UpdateButtons();
        name.TextChanged += (_, _) => UpdateButtons();
        Ui.TrackActivity(this, store.Parent);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => CheckSession();
        Closed += (_, _) =>
        {
            timer.Stop();
            if (changed)
            {
                refreshOwner();
            }
        };
        Reload();
        timer.Start();
    }

    /// <summary>
    /// Null when nothing is selected; otherwise it depends on catalog matching the list's order.
    /// </summary>
    private SubjectSummary? Selected =>
        subjects.SelectedIndex < 0 ? null : catalog[subjects.SelectedIndex];

    private void Reload(long? id = null)
    {
        var current = store.GetSubjectCatalog();
        filling = true;
        subjects.ItemsSource = current.Select(SubjectLabel).ToArray();
        catalog = current;
        // Selects the subject with the given id. When id is null or not in the catalog, FindIndex
        // gives -1 and Math.Max turns it into 0, the first subject; an empty catalog selects
        // nothing.
        subjects.SelectedIndex = catalog.IsEmpty ? -1 : Math.Max(0,
            Array.FindIndex(catalog.ToArray(), s => s.Id == id));
        filling = false;
        ShowSubject();
    }

    private void ShowSubject()
    {
        var subject = Selected;
        filling = true;
        name.Text = subject?.Name ?? "";
        // Alias rows follow subject.Aliases in order, so Move can index Aliases with the list's
        // selected index; manual aliases show a localized source label instead of a source name.
        aliases.ItemsSource = subject?.Aliases.Select(a => Localization.Format(
            "SubjectAliasLabel", a.NameKey,
            a.IsManual ? Localization.Get("ManualMatchSource") : a.SourceName,
            a.SourceId)).ToArray();
        aliases.SelectedIndex = -1;
        // A subject can't receive its own aliases, so it is left out of the targets.
        targets = [.. catalog.Where(s => s.Id != subject?.Id)];
        target.ItemsSource = targets.Select(SubjectLabel).ToArray();
        target.SelectedIndex = -1;
        filling = false;
        // Hint for three cases: no subject, a subject without aliases, or move instructions.
        Ui.SetLine(aliasHint, subject is null ? Localization.Get("NoSubjects")
            : subject.Aliases.IsEmpty ? Localization.Get("NoSubjectAliases")
            : Localization.Get("SubjectAliasMoveHint"));
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (filling) return;
        var subject = Selected;
        create.IsEnabled = !string.IsNullOrWhiteSpace(newName.Text);
        name.IsEnabled = subject is not null;
        rename.IsEnabled = subject is not null
            && !string.IsNullOrWhiteSpace(name.Text) && name.Text != subject.Name;
        delete.IsEnabled = subject is { Aliases.IsEmpty: true };
        target.IsEnabled = aliases.SelectedIndex >= 0 && !targets.IsEmpty;
        // Move needs a selected alias, at least one other subject and a chosen target.
        move.IsEnabled = target.IsEnabled && target.SelectedIndex >= 0;
    }

    private bool CheckSession()
    {
        // Once the workspace is hidden, this stays false even if the session unlocks again, so the
        // dialog remains locked until closed.
        if (workspace.IsVisible && store.Parent.IsUnlocked) return true;
        workspace.IsVisible = false;
        Ui.SetLine(status);
        Ui.SetLine(feedback, Localization.Get("ParentLocked"));
        return false;
    }

    /// <summary>
    /// The id returned by CreateSubject becomes the selection after the reload.
    /// </summary>
    private void Create() => Apply(() => store.CreateSubject(newName.Text ?? ""),
        "SubjectCreated", clearNew: true);

    private void Rename()
    {
        // A refused rename yields null, which Apply reports as rejected while keeping the current
        // selection.
        if (Selected is { } subject) Apply(() => store.TryRenameSubject(
            subject.Id, name.Text ?? "") ? subject.Id : null, "SubjectRenamed");
    }

    private void Move()
    {
        if (Selected is { } subject && aliases.SelectedIndex >= 0
            && target.SelectedIndex >= 0)
        {
            var alias = subject.Aliases[aliases.SelectedIndex];
            var destination = targets[target.SelectedIndex].Id;
            // On success the destination id is returned, so the reload selects the subject that
            // now holds the alias.
            Apply(() => store.TryMoveSubjectAlias(alias.Id, subject.Id, destination)
                ? destination : null, "SubjectAliasMoved");
        }
    }

    private async void Delete()
    {
        if (!CheckSession() || Selected is not { Aliases.IsEmpty: true } subject) return;
        try
        {
            var confirmed = await new ConfirmDialog(store.Parent,
                Localization.Get("DeleteSubjectTitle"),
                Localization.Format("DeleteSubjectQuestion", SubjectLabel(subject)),
                "Delete", DeleteIconPath).ShowDialog<bool>(this);
            // Apply checks the session again after the confirmation closes, before deleting.
            if (confirmed) Apply(() => store.TryDeleteSubject(subject.Id)
                ? subject.Id : null, "SubjectDeleted");
        }
        catch (Exception exception)
        {
            // An exception here, such as one from showing the confirmation, is logged and shown in
            // the dialog, since nothing awaits this async void method.
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception,
                "operation=open_delete_dialog");
            Ui.SetLine(feedback, Localization.Get("DeleteOpenError"));
        }
    }

    private void Apply(Func<long?> change, string success, bool clearNew = false)
    {
        if (!CheckSession()) return;
        Ui.SetLine(feedback);
        Ui.SetLine(status);
        try
        {
            // change returns the id of the affected subject on success, or null when the store
            // refused the change.
            var id = change();
            // Once true, changed stays true, so a later rejection doesn't prevent the owner
            // refresh on close.
            changed |= id is not null;
            if (id is not null && clearNew) newName.Clear();
            // On rejection the reload keeps the previous subject, because Selected is read before
            // Reload replaces catalog.
            Reload(id ?? Selected?.Id);
            if (id is null) Ui.SetLine(feedback, Localization.Get("SubjectChangeRejected"));
            else Ui.SetLine(status, Localization.Get(success));
        }
        catch (ArgumentException)
        {
            Ui.SetLine(feedback, Localization.Get("InvalidSubjectName"));
        }
        catch (UnauthorizedAccessException)
        {
            // An access failure from the store re-runs the session check, which hides the
            // workspace if the parent is locked.
            CheckSession();
        }
        catch (Exception exception)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", exception,
                "operation=subject_change");
            Ui.SetLine(feedback, Localization.Get("ActionError"));
        }
    }

    private static string SubjectLabel(SubjectSummary subject) =>
        $"{subject.Name}  ·  #{subject.Id}";

    private static void NameControl(Control control, string key) =>
        AutomationProperties.SetName(control, Localization.Get(key));

    /// <summary>
    /// Title row on top, the list taking the remaining height, and the actions row below.
    /// </summary>
    private static Grid Panel(string title, Control list, Control actions)
    {
        var grid = new Grid { RowDefinitions = new("Auto,*,Auto"), RowSpacing = 7 };
        grid.Children.Add(Ui.Text(Localization.Get(title), 14));
        Grid.SetRow(list, 1);
        grid.Children.Add(list);
        Grid.SetRow(actions, 2);
        grid.Children.Add(actions);
        return grid;
    }

    private static StackPanel Column(params Control[] controls)
    {
        var panel = new StackPanel { Spacing = 7 };
        panel.Children.AddRange(controls);
        return panel;
    }
}
