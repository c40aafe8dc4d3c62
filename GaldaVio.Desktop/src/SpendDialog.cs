/*
 * Shows a modal window that records a spend. The user enters a positive whole amount and an
 * optional comment. Save checks the amount and passes it to store.TrySpend with the current time.
 * A null result means the spend was refused and shows Insufficient; success closes the window with
 * true. Cancel closes it with false.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using System;
using System.Globalization;

namespace GaldaVio.Desktop;

internal sealed class SpendDialog : Window
{
    private readonly GaldaVioStore store;
    private readonly TextBox amount = Ui.Input(string.Empty);
    private readonly TextBox comment = Ui.Input(string.Empty);
    private readonly TextBlock error = Ui.Feedback("AppNegative");

    internal SpendDialog(GaldaVioStore store)
    {
        this.store = store;
        Title = Localization.Get("SpendTitle");
        Width = 430;
        Height = 270;
        MinWidth = 430;
        MinHeight = 250;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var stack = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = Localization.Get("SpendAmountLabel") });
        stack.Children.Add(amount);
        stack.Children.Add(new TextBlock { Text = Localization.Get("CommentLabel") });
        stack.Children.Add(comment);
        stack.Children.Add(error);
        var save = Ui.DialogButton(Localization.Get("Spend"), Save, primary: true);
        var cancel = Ui.DialogButton(Localization.Get("Cancel"), () => Close(false));
        cancel.IsCancel = true;
        stack.Children.Add(Ui.DialogFooter(cancel, save));
        Content = stack;
        Ui.TrackActivity(this, store.Parent);
        // Focus starts in the amount box once the window has opened.
        Opened += (_, _) => amount.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    private void Save()
    {
        // The amount is trimmed and parsed as a long with the invariant culture. Zero, negative
        // numbers, "2.5" and "1,000" are all rejected with SpendError before the store is called.
        if (!long.TryParse(amount.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var value) || value <= 0)
        {
            error.Text = Localization.Get("SpendError");
            return;
        }

        try
        {
            // A blank or whitespace comment is passed as null. Any other comment is passed as
            // typed, without trimming.
            var text = comment.Text;
            var childBalance = store.TrySpend(value, DateTimeOffset.Now,
                string.IsNullOrWhiteSpace(text) ? null : text);
            // A null balance means the store refused the spend, and the dialog shows Insufficient.
            // It stays open so the user can enter a new amount.
            if (childBalance is null)
            {
                error.Text = Localization.Get("Insufficient");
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
            TechnicalLog.Current?.Error("OPERATION_FAILED", x, "operation=spend");
            error.Text = Localization.Get("PostSpendError");
        }
    }
}
