/*
 * A modal yes/no window that shows a wrapped message. The action button closes it with true and
 * Cancel closes it with false, so callers await ShowDialog<bool> to get the answer.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GaldaVio.Core.Data;

namespace GaldaVio.Desktop;

sealed class ConfirmDialog : Window {
    internal ConfirmDialog(ParentAccess parent, string title, string message, string actionKey = "Delete",
        string? glyph = Glyph.Delete) {
        Title = title; Width = 420; SizeToContent = SizeToContent.Height; MinWidth = 420; MinHeight = 150;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new(24), Spacing = 18 };
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        // Only these three action keys count as destructive. For them the confirm button gets the
        // danger flag, and for every other key it gets the opposite flag.
        bool danger = actionKey is "Delete" or "PluginDeleteSource" or "PluginRemoveAuthorization";
        var yes = Ui.DialogButton(Localization.Get(actionKey), () => Close(true), glyph, !danger, danger);
        var cancel = Ui.DialogButton(Localization.Get("Cancel"), () => Close(false));
        // IsCancel makes Escape trigger Cancel, which closes the dialog with false.
        cancel.IsCancel = true;
        stack.Children.Add(Ui.DialogFooter(cancel, yes));
        Content = stack;
        Ui.TrackActivity(this, parent);
        // Once the window opens, focus starts on Cancel rather than on the action button.
        Opened += (_, _) => cancel.Focus();
    }
}
