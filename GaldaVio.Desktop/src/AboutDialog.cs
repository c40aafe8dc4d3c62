/*
 * Shows a fixed-width About window, centred on its owner, with an icon, the program name, the
 * assembly version and the display name of the given language, and one Close button that Escape
 * also triggers.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace GaldaVio.Desktop;

/// <summary>
/// The program's name, its version and the language it shows. Closing it always yields false.
/// </summary>
sealed class AboutDialog : Window {
    internal AboutDialog(string language) {
        Title = Localization.Get("About"); Width = 380; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // ToString(3) keeps major.minor.build, such as 1.4.0, and a missing version leaves the
        // line empty.
        var version = typeof(AboutDialog).Assembly.GetName().Version?.ToString(3) ?? "";
        // A language code that has no entry in Localization.Languages is shown as the bare code.
        var languageName = Localization.Languages.FirstOrDefault(choice => choice.Id == language)?.Name ?? language;
        var close = Ui.DialogButton(Localization.Get("Close"), () => Close(false), primary: true);
        close.IsCancel = true;
        var stack = new StackPanel { Margin = new(24), Spacing = 14 };
        stack.Children.Add(Ui.Horizontal(10, Ui.IconTile("M12 3 L21 8 L12 13 L3 8 Z M7 10.5 V16 C9 18 15 18 17 16 V10.5"),
            Ui.Text(Localization.Get("AppName"), 23, FontWeight.SemiBold)));
        stack.Children.Add(Ui.Text(version, color: Ui.Muted));
        stack.Children.Add(Ui.Text(languageName, color: Ui.Muted));
        stack.Children.Add(Ui.DialogFooter(close));
        Content = stack;
        // Focus goes to Close once the window is open, so the keyboard starts on it.
        Opened += (_, _) => close.Focus();
    }
}
