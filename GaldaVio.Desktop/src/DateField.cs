/*
 * Wraps a date text box together with a button that opens a calendar flyout, and reports whether
 * the typed text is empty, a parseable date or invalid. The text box holds the only copy of the
 * value. Today, Clear and calendar picks all write Text, and each write re-raises TextChanged for
 * listeners. A required field hides Clear, but Read still returns Empty for blank text, so callers
 * must check IsRequired themselves.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GaldaVio.Desktop;

sealed class DateField {
    readonly TextBox input;
    readonly bool required;
    internal DateField(string? initial, string labelKey, bool required = false) {
        this.required = required;
        input = Ui.DateInput(initial, labelKey);
        input.Width = 118; input.MinHeight = 36;
        input.TextChanged += (_, _) => TextChanged?.Invoke();
        var calendar = new Calendar();
        var picker = new Flyout();
        var today = Ui.Button(Localization.Get("DateToday"), () => {
            SetToday();
            picker.Hide();
        }, showText: false);
        var clear = Ui.Button(Localization.Get("DateClear"), () => {
            Text = ""; picker.Hide(); input.Focus();
        }, showText: false);
        clear.IsVisible = !required;
        picker.Content = new StackPanel {
            Spacing = 6,
            Children = {
                calendar,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { clear, today } }
            }
        };
        // Clearing the previous selection lets a click on the same day fire SelectedDatesChanged
        // again. The calendar scrolls to the typed date, or to today when the text is blank or
        // unparseable.
        picker.Opening += (_, _) => { calendar.SelectedDate = null; calendar.DisplayDate = (Ui.TryParseDate(input.Text) ?? DateOnly.FromDateTime(DateTime.Now)).ToDateTime(TimeOnly.MinValue); };
        calendar.SelectedDatesChanged += (_, _) => {
            // This skips the change event raised when Opening sets SelectedDate to null.
            if (calendar.SelectedDate is { } value) {
                Text = Ui.Date(DateOnly.FromDateTime(value));
                picker.Hide();
            }
        };
        // The button gets a no-op action, and Click is wired afterwards, because a lambda cannot
        // use pickDate inside its own declaration.
        var pickDate = Ui.Button("", () => { }, Glyph.Calendar, showText: false);
        pickDate.Click += (_, _) => picker.ShowAt(pickDate);
        pickDate.MinHeight = 36;
        ToolTip.SetTip(pickDate, Localization.Get("PickDate"));
        AutomationProperties.SetName(pickDate, Localization.Get("PickDate"));
        View = Ui.Horizontal(6, input, pickDate);
    }
    internal Control View { get; }
    internal event Action? TextChanged;
    /// <summary>
    /// A null box text reads as an empty string.
    /// </summary>
    internal string Text { get => input.Text ?? ""; set => input.Text = value; }
    internal bool IsEnabled { get => View.IsEnabled; set => View.IsEnabled = value; }
    /// <summary>
    /// Returns Empty with a null value for blank or whitespace text, Invalid with a null value when
    /// parsing fails, and Valid with the date otherwise. For example, "   " gives Empty, not
    /// Invalid.
    /// </summary>
    internal DateFieldRead Read(out DateOnly? value) {
        value = null;
        if (string.IsNullOrWhiteSpace(input.Text)) return DateFieldRead.Empty;
        value = Ui.TryParseDate(input.Text);
        return value == null ? DateFieldRead.Invalid : DateFieldRead.Valid;
    }
    internal bool IsRequired => required;
    void SetToday() => Text = Ui.Date(DateOnly.FromDateTime(DateTime.Now));
}
