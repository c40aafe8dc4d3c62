/*
 * Builds the settings window, which has two cards. The appearance card holds the theme, accent,
 * language and date-format choices, and they are saved together by the footer button. The dialog
 * then closes with the new AppearanceSettings, or with null when the user presses Close. The
 * protected card holds the child name, the delay, the auto-lock minutes and a PIN change, and each
 * of these is applied on its own by an inline button. Every button checks store.Parent.IsUnlocked
 * again before writing. A one-second timer switches between the protected controls and a hint as
 * the lock state changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GaldaVio.Core;
using GaldaVio.Core.Data;
using GaldaVio.Core.Diagnostics;
using System;
using System.Globalization;
using System.Linq;

namespace GaldaVio.Desktop;

internal sealed class SettingsDialog : Window
{
    /// <summary>
    /// These arrays run parallel to the combo boxes: a combo's SelectedIndex indexes the array
    /// directly. Their order must match the label lists passed to Choice, and the DateFormats order
    /// must match its items.
    /// </summary>
    private static readonly string[] Themes = ["system", "light", "dark"];
    private static readonly string[] Accents = ["green", "blue", "purple", "orange"];
    private static readonly string?[] DateFormats = [null, "dmy", "iso", "mdy"];
    private readonly GaldaVioStore store;
    private readonly ComboBox theme;
    private readonly ComboBox accent;
    private readonly ComboBox language;
    private readonly ComboBox dateFormat;
    private readonly TextBlock appearanceError = Ui.Feedback("AppNegative");

    /// <summary>
    /// Raised after the child name is applied. It carries the value read back from the store, which
    /// may be null.
    /// </summary>
    internal event Action<string?>? ChildNameChanged;

    internal SettingsDialog(GaldaVioStore store, Action<bool> setDatabaseBusy)
    {
        this.store = store;
        var current = store.GetAppearance();
        Title = Localization.Get("Settings");
        Width = 480;
        // The height is chosen only once, at creation, from the lock state at that moment. The
        // timer changes what is shown but never resizes the window.
        Height = store.Parent.IsUnlocked ? 630 : 385;
        MinWidth = 425;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        theme = Choice("Theme", ["SystemTheme", "LightTheme", "DarkTheme"], Array.IndexOf(Themes, current.Theme));
        accent = Choice("Accent", ["GreenAccent", "BlueAccent", "PurpleAccent", "OrangeAccent"], Array.IndexOf(Accents, current.Accent));
        language = new ComboBox
        {
            ItemsSource = Localization.Languages,
            SelectedItem = Localization.Languages.First(choice => choice.Id == Localization.Language)
        };
        AutomationProperties.SetName(language, Localization.Get("Language"));
        dateFormat = new ComboBox
        {
            ItemsSource = DateFormats.Select(Ui.DateFormatLabel),
            SelectedIndex = Array.IndexOf(DateFormats, current.DateFormat)
        };
        AutomationProperties.SetName(dateFormat, Localization.Get("DateFormat"));
        var appearancePanel = new StackPanel { Spacing = 8 };
        appearancePanel.Children.Add(Heading("Appearance", Glyph.Settings));
        appearancePanel.Children.Add(Field("Theme", theme));
        appearancePanel.Children.Add(Field("Accent", accent));
        appearancePanel.Children.Add(Field("Language", language));
        appearancePanel.Children.Add(Field("DateFormat", dateFormat));
        appearancePanel.Children.Add(appearanceError);
        Ui.SetLine(appearanceError, null);
        var locked = Ui.Text(Localization.Get("ProtectedSettingsHint"), 13, FontWeight.Normal, "AppMuted");
        locked.TextWrapping = TextWrapping.Wrap;
        var changes = ParentSettings(setDatabaseBusy);
        var parentPanel = new StackPanel { Spacing = 9 };
        parentPanel.Children.Add(Heading("ProtectedSettings", Glyph.Lock));
        parentPanel.Children.Add(locked);
        parentPanel.Children.Add(changes);
        // Exactly one of the two is visible: the protected controls when unlocked, and the hint
        // otherwise.
        void ShowProtectedSettings() { changes.IsVisible = store.Parent.IsUnlocked; locked.IsVisible = !changes.IsVisible; }
        ShowProtectedSettings();
        var content = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        content.Children.Add(Ui.Card(appearancePanel, new Thickness(13), raised: false));
        content.Children.Add(Ui.Card(parentPanel, new Thickness(13), raised: false));
        // The lock state is read again every second, so a lock or unlock while the dialog is open
        // shows within about a second. The timer is stopped on Closed, so it does not keep ticking
        // after the window closes.
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        refresh.Tick += (_, _) => ShowProtectedSettings();
        refresh.Start();
        Closed += (_, _) => refresh.Stop();
        var close = Ui.DialogButton(Localization.Get("Close"), () => Close(null));
        close.IsCancel = true;
        var buttons = Ui.DialogFooter(
            close,
            Ui.DialogButton(Localization.Get("SaveAppearance"), Save, primary: true));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(16, 0, 16, 14);
        // The footer sits in the Auto row, so it stays below the scrolling content in the star
        // row.
        Grid.SetRow(buttons, 1);
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new ScrollViewer { Content = content },
                buttons
            }
        };
        Ui.TrackActivity(this, store.Parent);
    }

    private void Save()
    {
        try
        {
            // The selected indices are read back through the parallel arrays, and the language
            // comes from the selected LanguageChoice. SetAppearance runs before Close, so if it
            // throws the dialog stays open and shows ActionError.
            var next = new AppearanceSettings(
                Themes[theme.SelectedIndex],
                Accents[accent.SelectedIndex],
                ((LanguageChoice)language.SelectedItem!).Id,
                DateFormats[dateFormat.SelectedIndex]);
            store.SetAppearance(next);
            Close(next);
        }
        catch (Exception x)
        {
            TechnicalLog.Current?.Error("OPERATION_FAILED", x, "operation=save_appearance");
            Ui.SetLine(appearanceError, Localization.Get("ActionError"));
        }
    }

    private Control ParentSettings(Action<bool> setDatabaseBusy)
    {
        var childName = TextSetting();
        // The delay is checked by AccrualSchedule.IsValidDelay. The auto-lock timeout allows 1 to
        // 60 minutes inclusive, so "0" or "61" shows TimeoutError.
        var delay = NumberSetting("DelayLabel", store.GetDelayDays(), AccrualSchedule.IsValidDelay,
            store.SetDelayDays, "DelayError");
        var timeout = NumberSetting("AutoLockLabel", store.Parent.TimeoutMinutes,
            minutes => minutes is >= 1 and <= 60, store.Parent.SetTimeoutMinutes, "TimeoutError");
        var pinError = Ui.Feedback("AppNegative");
        Ui.SetLine(pinError, null);

        var changePin = Ui.DialogInlineButton(Localization.Get("ChangePin"), async () =>
        {
            try
            {
                // If the parent is locked, the click does nothing. This covers the time before the
                // next timer tick hides the button.
                if (!store.Parent.IsUnlocked) return;
                // Opens the PIN dialog as a modal child of this window. Its bool result is
                // ignored.
                await new PinDialog(store.Parent, PinDialog.Mode.Change, setDatabaseBusy).ShowDialog<bool>(this);
            }
            catch (Exception x)
            {
                TechnicalLog.Current?.Error("OPERATION_FAILED", x, "operation=open_pin_dialog");
                Ui.SetLine(pinError, Localization.Get("OpenFormError"));
            }
        }, false, Glyph.Lock);

        var stack = new StackPanel { Spacing = 9 };
        stack.Children.Add(childName);
        stack.Children.Add(delay);
        stack.Children.Add(timeout);
        stack.Children.Add(changePin);
        stack.Children.Add(pinError);
        return stack;
    }

    private Control TextSetting()
    {
        var input = Ui.Input(store.GetChildName() ?? string.Empty);
        input.MinWidth = 220;
        AutomationProperties.SetName(input, Localization.Get("ChildNameLabel"));
        var hint = Ui.Text(Localization.Get("ChildNameHint"), 12, FontWeight.Normal, "AppMuted");
        hint.TextWrapping = TextWrapping.Wrap;
        var error = Ui.Feedback("AppNegative");
        var saved = Ui.Feedback("AppPositive");
        Ui.SetLine(error, null);
        Ui.SetLine(saved, null);
        var apply = Ui.DialogInlineButton(Localization.Get("Apply"), () =>
        {
            Ui.SetLine(saved, null);
            try
            {
                if (!store.Parent.IsUnlocked)
                {
                    Ui.SetLine(error, Localization.Get("ParentLocked"));
                    return;
                }

                // The name is read back right after saving, so the box shows the value the store
                // actually kept.
                store.SetChildName(input.Text);
                input.Text = store.GetChildName() ?? string.Empty;
                Ui.SetLine(error, null);
                Ui.SetLine(saved, Localization.Get("SettingSaved"));
                ChildNameChanged?.Invoke(store.GetChildName());
            }
            catch (Exception x)
            {
                TechnicalLog.Current?.Error("OPERATION_FAILED", x, "operation=save_child_name");
                // The lock state is checked again after a failure. If the parent became locked,
                // the message names that instead of a generic error.
                Ui.SetLine(error, Localization.Get(store.Parent.IsUnlocked ? "ActionError" : "ParentLocked"));
            }
        });
        return new StackPanel
        {
            Spacing = 5,
            Children =
            {
                Ui.Text(Localization.Get("ChildNameLabel"), 13, FontWeight.Normal),
                hint,
                Ui.Horizontal(8, input, apply, saved),
                error
            }
        };
    }

    private Control NumberSetting(string key, int current, Func<int, bool> valid,
        Action<int> save, string invalid)
    {
        // The invariant culture is used here to match the invariant parsing in Apply.
        var input = Ui.Input(current.ToString(CultureInfo.InvariantCulture));
        input.Width = 90;
        AutomationProperties.SetName(input, Localization.Get(key));
        var error = Ui.Feedback("AppNegative");
        var saved = Ui.Feedback("AppPositive");
        Ui.SetLine(error, null);
        Ui.SetLine(saved, null);
        var apply = Ui.DialogInlineButton(Localization.Get("Apply"), () =>
        {
            // The success mark is cleared on every click, so an old "saved" text never sits next
            // to a new error.
            Ui.SetLine(saved, null);
            // Format and range are checked before the lock state, so bad input is reported even
            // while locked. "1,5" fails to parse. "-3" parses, because NumberStyles.Integer allows
            // a sign, and is then rejected by valid.
            if (!int.TryParse(input.Text?.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var value) || !valid(value))
            {
                Ui.SetLine(error, Localization.Get(invalid));
                return;
            }
            try
            {
                if (!store.Parent.IsUnlocked)
                {
                    Ui.SetLine(error, Localization.Get("ParentLocked"));
                    return;
                }

                save(value);
                Ui.SetLine(error, null);
                Ui.SetLine(saved, Localization.Get("SettingSaved"));
            }
            catch (Exception x)
            {
                TechnicalLog.Current?.Error("OPERATION_FAILED", x, "operation=save_setting");
                // After a failure the lock state is checked again, so a parent that locked during
                // the save sees ParentLocked.
                Ui.SetLine(error, Localization.Get(store.Parent.IsUnlocked ? "ActionError" : "ParentLocked"));
            }
        });
        return new StackPanel
        {
            Spacing = 5,
            Children =
            {
                Ui.Text(Localization.Get(key), 13, FontWeight.Normal),
                Ui.Horizontal(8, input, apply, saved),
                error
            }
        };
    }

    /// <summary>
    /// Each label key is localized. Item order follows the caller's label array, and that array
    /// must match the array of stored values.
    /// </summary>
    private static ComboBox Choice(string name, string[] labels, int selected)
    {
        var box = new ComboBox
        {
            ItemsSource = labels.Select(Localization.Get).ToArray(),
            SelectedIndex = selected,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(box, Localization.Get(name));
        return box;
    }

    private static Control Field(string name, ComboBox input)
    {
        var label = Ui.Text(Localization.Get(name), 13, FontWeight.Normal);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The label takes the fixed 110-pixel first column, and the combo fills column 1.
        Grid.SetColumn(input, 1);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
        grid.Children.Add(label);
        grid.Children.Add(input);
        return grid;
    }
    private static Control Heading(string text, string glyph) =>
        Ui.Horizontal(7, Ui.Icon(glyph, 17, "AppAccentInk"), Ui.Text(Localization.Get(text), 16, FontWeight.SemiBold));
}
