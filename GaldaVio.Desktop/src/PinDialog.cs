/*
 * Shows a four-digit PIN keypad that sets up, enters or changes the parent PIN through
 * ParentAccess, plus a control that draws a square matrix of '1' and '0' characters. Digits from
 * the on-screen keys or the keyboard collect in the input buffer, and the fourth digit triggers
 * Submit. Submit either stores the value for a later step or runs the access check on a background
 * task through Work, while the busy flags block input and closing. Report turns the outcome into
 * feedback text or closes the dialog with true. A one-second timer refreshes the prompt so the
 * lockout countdown and a lost unlock show up live.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using GaldaVio.Core.Data;
using TechnicalLog = GaldaVio.Core.Diagnostics.TechnicalLog;

namespace GaldaVio.Desktop;

internal sealed class PinDialog : Window
{
    internal enum Mode { Setup, Enter, Change }
    private readonly ParentAccess access; private readonly Action<bool> setDatabaseBusy; private readonly Mode mode;
    private readonly TextBlock prompt = new() { FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock masked = new() { FontSize = 25, Text = "○ ○ ○ ○" }; private readonly TextBlock feedback = Ui.Feedback("AppNegative");
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Step counts the PINs gathered so far. In Setup, 0 asks for the new PIN and 1 for its repeat.
    /// In Change, 0 asks for the current PIN, 1 for the new one and 2 for the repeat; current and
    /// first hold the earlier entries.
    /// </summary>
    private string input = "", first = "", current = ""; private int step; private bool busy; private Button? firstKey;
    internal PinDialog(ParentAccess access, Mode mode, Action<bool> setDatabaseBusy)
    {
        this.access = access; this.mode = mode; this.setDatabaseBusy = setDatabaseBusy;
        Title = Localization.Get(mode == Mode.Setup ? "PinSetupTitle" : mode == Mode.Change ? "PinChangeTitle" : "PinEnterTitle");
        Width = 350; Height = 405; MinWidth = 350; MinHeight = 405; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel root = new() { Margin = new Avalonia.Thickness(24), Spacing = 14 };
        root.Children.Add(prompt); root.Children.Add(masked); root.Children.Add(feedback);
        Grid keys = new() { ColumnDefinitions = new ColumnDefinitions("*,*,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"), ColumnSpacing = 8, RowSpacing = 8 };
        for (int number = 1; number <= 9; number++)
        {
            string digit = number.ToString(); Button button = KeyButton(digit, () => AddDigit(digit[0]));
            if (number == 1) firstKey = button;
            // Digits fill a 3x3 grid row by row, so 5 lands in column 1, row 1 and 9 in column 2,
            // row 2.
            Grid.SetColumn(button, (number - 1) % 3); Grid.SetRow(button, (number - 1) / 3); keys.Children.Add(button);
        }
        Button backspace = KeyButton("⌫", Backspace); Grid.SetRow(backspace, 3); keys.Children.Add(backspace);
        // Backspace takes column 0 of the last row, and zero spans the other two columns.
        Button zero = KeyButton("0", () => AddDigit('0')); Grid.SetRow(zero, 3); Grid.SetColumn(zero, 1); Grid.SetColumnSpan(zero, 2); keys.Children.Add(zero);
        root.Children.Add(keys);
        Button closeButton = Ui.DialogButton(Localization.Get(mode == Mode.Setup ? "Close" : "Cancel"), () => Close(false));
        closeButton.IsCancel = true;
        root.Children.Add(Ui.DialogFooter(closeButton));
        Content = new ScrollViewer { Content = root };
        Ui.TrackActivity(this, access); KeyDown += HandleKey;
        timer.Tick += (_, _) => UpdatePrompt(); timer.Start();
        // Closing is refused while a PIN operation runs so its result is not lost. After closing,
        // the stored PIN strings are wiped.
        Opened += (_, _) => firstKey?.Focus(); Closing += (_, e) => { if (busy) e.Cancel = true; }; Closed += (_, _) => { timer.Stop(); input = first = current = ""; };
        UpdatePrompt();
    }
    private static Button KeyButton(string caption, Action action) { Button button = Ui.Button(caption, action); button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center; button.MinHeight = 36; return button; }
    private void HandleKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { if (!busy) Close(false); e.Handled = true; return; }
        string key = e.Key.ToString();
        // Key names such as "D7" or "NumPad7" are parsed, so both the top-row digits and the
        // numeric keypad reach AddDigit.
        if (key.Length == 2 && key[0] == 'D' && key[1] is >= '0' and <= '9') { AddDigit(key[1]); e.Handled = true; }
        else if (key.Length == 7 && key.StartsWith("NumPad", StringComparison.Ordinal) && key[6] is >= '0' and <= '9') { AddDigit(key[6]); e.Handled = true; }
        else if (e.Key == Key.Back) { Backspace(); e.Handled = true; }
    }
    private async void AddDigit(char digit)
    {
        // Input is ignored while an operation runs, during a lockout, once four digits are held,
        // or in Change mode when access is no longer unlocked.
        if (busy || mode == Mode.Change && !access.IsUnlocked || access.LockoutRemaining > TimeSpan.Zero || input.Length == 4) return;
        // Filled dots track the digit count. For example, two digits display "● ● ○ ○".
        input += digit; masked.Text = string.Join(' ', Enumerable.Repeat("●", input.Length).Concat(Enumerable.Repeat("○", 4 - input.Length)));
        if (input.Length == 4) await Submit();
    }
    private void Backspace()
    {
        if (input.Length == 0) return; input = input[..^1];
        masked.Text = string.Join(' ', Enumerable.Repeat("●", input.Length).Concat(Enumerable.Repeat("○", 4 - input.Length)));
    }
    private async Task Submit()
    {
        // The buffer is cleared before any await, so keys pressed during the operation start a
        // fresh entry and are not appended to the value being checked.
        string value = input; input = ""; masked.Text = "○ ○ ○ ○"; feedback.Text = "";
        if (mode == Mode.Enter) { await Report(await Work(() => access.TryEnter(value), PinAttempt.Error)); return; }
        if (mode == Mode.Setup)
        {
            if (step == 0) { first = value; step = 1; }
            else
            {
                // A null result means the operation threw. False means the two entries differed.
                // Either way, setup restarts from the first PIN.
                bool? result = await Work<bool?>(() => access.TrySetInitialPin(first, value), null);
                if (result == true) await CloseAsync();
                else { feedback.Text = Localization.Get(result == false ? "PinMismatch" : "ActionError"); first = ""; step = 0; }
            }
        }
        else if (step == 0) { current = value; step = 1; }
        else if (step == 1) { first = value; step = 2; }
        else { await Report(await Work(() => access.TryChangePin(current, first, value), PinAttempt.Error)); first = current = ""; step = 0; }
        UpdatePrompt();
    }
    private async Task<T> Work<T>(Func<T> operation, T onError)
    {
        // Busy is set before the background task starts, and the finally block always clears both
        // flags, even when the operation throws and onError is returned.
        busy = true; setDatabaseBusy(true); UpdatePrompt();
        try { return await Task.Run(operation); }
        catch (Exception ex) { TechnicalLog.Current?.Error("OPERATION_FAILED", ex, "operation=pin"); return onError; }
        finally { setDatabaseBusy(false); busy = false; }
    }
    private async Task Report(PinAttempt result)
    {
        switch (result)
        {
            case PinAttempt.Success: await CloseAsync(); break;
            case PinAttempt.Incorrect: feedback.Text = Localization.Get(mode == Mode.Change ? "PinChangeError" : "PinIncorrect"); break;
            case PinAttempt.Locked: feedback.Text = Localization.Get("PinLocked"); break;
            case PinAttempt.NotConfigured: feedback.Text = Localization.Get("PinNotConfigured"); break;
            case PinAttempt.Error: feedback.Text = Localization.Get(mode == Mode.Change ? "PinChangeFailed" : "ActionError"); break;
        }
        UpdatePrompt();
    }
    /// <summary>
    /// Yielding first lets Close(true) run in a later continuation instead of inside the awaiting
    /// caller.
    /// </summary>
    private async Task CloseAsync() { await Task.Yield(); Close(true); }
    private void UpdatePrompt()
    {
        if (busy) { prompt.Text = Localization.Get("PinWorking"); return; }
        // When access locks during a change, any partially entered PINs are discarded and the
        // sequence starts over.
        if (mode == Mode.Change && !access.IsUnlocked) { current = input = first = ""; step = 0; masked.Text = "○ ○ ○ ○"; prompt.Text = Localization.Get("ParentLocked"); return; }
        prompt.Text = Localization.Get(mode == Mode.Setup ? step == 0 ? "PinSetupPrompt" : "PinRepeatPrompt" : mode == Mode.Change ? step == 0 ? "PinCurrentPrompt" : step == 1 ? "PinNewPrompt" : "PinRepeatPrompt" : "PinEnterPrompt");
        TimeSpan remaining = access.LockoutRemaining;
        // The countdown rounds up, so 2.3 seconds remaining shows as 3.
        if (remaining > TimeSpan.Zero) feedback.Text = Localization.Format("PinWait", Math.Ceiling(remaining.TotalSeconds));
        else if (feedback.Text?.StartsWith(Localization.Get("PinWaitPrefix"), StringComparison.Ordinal) == true) feedback.Text = "";
    }
}
internal sealed record PluginAuthorizationOutcome(bool Saved);

internal sealed class PluginQrView : Control
{
    private string? modules;
    /// <summary>
    /// Aliased edges keep module borders sharp, and hit testing is off so clicks pass through.
    /// </summary>
    internal PluginQrView() { ClipToBounds = true; IsHitTestVisible = false; Avalonia.Media.RenderOptions.SetEdgeMode(this, Avalonia.Media.EdgeMode.Aliased); }
    internal int MatrixSize { get; private set; }
    /// <summary>
    /// Values are read row-major, one character per module, and a '1' is drawn dark.
    /// </summary>
    internal void Show(int size, string values) { MatrixSize = size; modules = values; InvalidateVisual(); }
    internal void Clear() { MatrixSize = 0; modules = null; InvalidateVisual(); }
    public override void Render(Avalonia.Media.DrawingContext context)
    {
        Avalonia.Rect surface = new(Bounds.Size);
        context.FillRectangle(Avalonia.Media.Brushes.White, surface);
        // Drawing is skipped unless the string exactly fills a size×size grid of at least 21; the
        // white background is still painted.
        string? values = modules; if (values is null || values.Length == 0 || MatrixSize < 21 || values.Length != MatrixSize * MatrixSize) return;
        // Four blank modules are added on each side. For example, size 21 in a 300×300 area gives
        // framedSize 29 and scale floor(300/29)=10. The drawing is then 290 wide, centred at left
        // 5.
        int framedSize = MatrixSize + 8; double scale = Math.Floor(Math.Min(surface.Width, surface.Height) / framedSize); if (scale < 1) return;
        double drawingSize = scale * framedSize, left = Math.Floor((surface.Width - drawingSize) / 2), top = Math.Floor((surface.Height - drawingSize) / 2);
        for (int row = 0; row < MatrixSize; row++)
        {
            int column = 0; while (column < MatrixSize)
            {
                // Consecutive dark modules in a row are merged and filled as a single rectangle
                // instead of one per module.
                if (values[row * MatrixSize + column] != '1') { column++; continue; }
                int start = column;
                while (column < MatrixSize && values[row * MatrixSize + column] == '1') column++;
                context.FillRectangle(Avalonia.Media.Brushes.Black, new Avalonia.Rect(left + (start + 4) * scale, top + (row + 4) * scale, (column - start) * scale, scale));
            }
        }
    }
}
