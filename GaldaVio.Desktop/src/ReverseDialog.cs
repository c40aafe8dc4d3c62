/*
 * Shows a modal window that confirms the reversal of one spend. The constructor fills the window
 * with the spend's date, its unsigned amount and its comment, and adds a required reason box. Save
 * checks the reason and passes it, with the spend id and the current time, to
 * store.TryReverseSpend. On success the window closes with true; Cancel closes it with false. Any
 * refusal or error leaves the window open with a message in the error line.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using System;

namespace GaldaVio.Desktop;

internal sealed class ReverseDialog : Window
{
    private readonly GaldaVioStore store;
    /// <summary>
    /// Only the id is kept. The other fields of the summary are read once, into labels, while the
    /// constructor runs.
    /// </summary>
    private readonly long spendId;
    private readonly TextBox reason = Ui.Input(string.Empty);
    private readonly TextBlock error = Ui.Feedback("AppNegative");

    internal ReverseDialog(GaldaVioStore store, OperationSummary spend)
    {
        this.store = store;
        spendId = spend.Id;
        Title = Localization.Get("ReverseTitle");
        Width = 440;
        Height = 260;
        MinWidth = 440;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        var amount = Ui.Text(null, 14, FontWeight.SemiBold);
        Ui.SetAmount(amount, spend.Amount, signed: false);
        var date = Ui.Text(Ui.OriginalSpendDate(spend.PostedAt), 14, FontWeight.Normal);
        stack.Children.Add(Ui.Horizontal(10, date, amount));
        // A null or whitespace comment is replaced by the NoComment text. When that check is false
        // the comment cannot be null, so the null-forgiving operator is sound.
        var comment = Ui.Text(Localization.Format("CommentPrefix", string.IsNullOrWhiteSpace(spend.Comment) ? Localization.Get("NoComment") : spend.Comment!), 14, FontWeight.Normal);
        comment.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(comment);
        stack.Children.Add(new TextBlock { Text = Localization.Get("ReasonLabel") });
        stack.Children.Add(reason);
        stack.Children.Add(error);
        var save = Ui.DialogButton(Localization.Get("ReverseSpend"), Save, primary: true);
        // Cancel closes with false and a successful Save closes with true, so the bool result of
        // the dialog tells the two apart.
        var cancel = Ui.DialogButton(Localization.Get("Cancel"), () => Close(false));
        // IsCancel makes the Escape key press this button.
        cancel.IsCancel = true;
        stack.Children.Add(Ui.DialogFooter(cancel, save));
        // The scroll viewer keeps every row reachable when a long wrapped comment is taller than
        // the window.
        Content = new ScrollViewer { Content = stack };
        Ui.TrackActivity(this, store.Parent);
        // Focus moves to the reason box once the window is shown, so the user can type without
        // clicking first.
        Opened += (_, _) => reason.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    private void Save()
    {
        // The reason is trimmed before it is checked and before it is stored, so "  lost  " is
        // saved as "lost" and "   " is rejected.
        var text = reason.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            error.Text = Localization.Get("ReverseError");
            return;
        }

        try
        {
            // A null result means the store refused this reversal. Any non-null value counts as
            // success and is not used further.
            var childBalance = store.TryReverseSpend(spendId, text, DateTimeOffset.Now);
            if (childBalance is null)
            {
                error.Text = Localization.Get("ReverseNotAllowed");
                return;
            }

            Close(true);
        }
        catch (UnauthorizedAccessException)
        {
            error.Text = Localization.Get("ParentLocked");
        }
        catch (Exception x)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", x, "operation=reverse_spend");
            error.Text = Localization.Get("ReversePostError");
        }
    }
}
