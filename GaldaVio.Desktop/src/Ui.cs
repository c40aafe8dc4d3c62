/*
 * Builds Avalonia controls in code, binding every themed color through a dynamic resource key so
 * that a theme switch re-colors controls already on screen. Small factories for text, cards,
 * icons, buttons and dialog footers share one spacing and size vocabulary. Date input, parsing and
 * display all read one static CalendarDateFormat that SetDateFormat replaces, so the format at the
 * time of each call decides the result. Amounts and optional comments become localized text, and
 * TrackActivity forwards window input to a ParentAccess.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using GaldaVio.Core.Data;
using Path = Avalonia.Controls.Shapes.Path;

namespace GaldaVio.Desktop;

internal static class Ui
{
    /// <summary>
    /// These are resource keys, not colors; they only resolve once the theme supplies resources
    /// with these names.
    /// </summary>
    internal const string Canvas = "AppCanvas", Surface = "AppSurface", Line = "AppLine", Subtle = "AppSubtle", Muted = "AppMuted";
    internal const string AccentInk = "AppAccentInk", AccentSoft = "AppAccentSoft";
    internal const string Positive = "AppPositive", Negative = "AppNegative", Waiting = "AppWaiting";
    internal const string PositiveSoft = "AppPositiveSoft", NegativeSoft = "AppNegativeSoft", WaitingSoft = "AppWaitingSoft";

    /// <summary>
    /// A new extension per binding keeps each control tracking the key, so a changed resource
    /// re-applies instead of staying frozen.
    /// </summary>
    internal static DynamicResourceExtension Resource(string key) => new(key);

    internal static TextBlock Text(string? text = null, double size = 14, FontWeight weight = FontWeight.Normal, string? color = null)
    {
        var value = new TextBlock { Text = text, FontSize = size, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };
        // Without a color key the foreground is left unset, so the text inherits its color from
        // its container.
        if (color is not null) value.Bind(TextBlock.ForegroundProperty, Resource(color));
        return value;
    }

    /// <summary>Shows informative feedback without permitting an undersized
    /// localization or display scale to clip the sentence invisibly.</summary>
    internal static void SetLine(TextBlock label, string? text = null)
    {
        label.Text = text;
        // Null and empty both hide the label, so a cleared feedback line takes no layout space.
        label.IsVisible = !string.IsNullOrEmpty(text);
        ToolTip.SetTip(label, text);
    }

    internal static TextBlock Feedback(string color = Negative)
    {
        // The label starts with empty text and wraps, so a long message grows downward instead of
        // widening its dialog.
        var value = Text("", size: 13, color: color);
        value.TextWrapping = TextWrapping.Wrap;
        return value;
    }

    internal static Border Card(Control child, Thickness padding, bool raised = false)
    {
        var value = new Border { Child = child, Padding = padding, CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1) };
        // A raised card uses one brush for background and border, so the border vanishes. The
        // 1px thickness stays, so raised and plain cards keep the same size.
        value.Bind(Border.BackgroundProperty, Resource(raised ? AccentSoft : Surface));
        value.Bind(Border.BorderBrushProperty, Resource(raised ? AccentSoft : Line));
        return value;
    }

    internal static Border IconTile(string glyph, int size = 36)
    {
        // The icon is half the tile, using integer division: 36 gives 18, and 35 gives 17.
        var border = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Center, Child = Icon(glyph, size / 2, AccentInk) };
        border.Bind(Border.BackgroundProperty, Resource(AccentSoft));
        return border;
    }

    // Non-text colors follow the selected theme instead of freezing one accent.
    internal static Control Icon(string glyph, int size = 17, string? color = null)
    {
        var path = new Path { Data = Geometry.Parse(glyph), StrokeThickness = 1.75, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
        // With no color key, the stroke follows the Path's own inherited text foreground, so an
        // icon inside a button matches the button's caption color in every state.
        if (color is null) path.Bind(Shape.StrokeProperty, path.GetObservable(TextBlock.ForegroundProperty));
        else path.Bind(Shape.StrokeProperty, Resource(color));
        // The 24 by 24 canvas matches the glyph coordinates, and the Viewbox scales them to size.
        // Hit testing is off, so clicks reach the surrounding control.
        var viewbox = new Viewbox { Width = size, Height = size, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Child = new Canvas { Width = 24, Height = 24, Children = { path } } };
        return viewbox;
    }

    internal static Button Button(string caption, Action action, string? glyph = null, bool accent = false, bool showText = true)
    {
        // Content starts as the plain caption and is replaced only when a glyph is given.
        var button = new Button { Content = caption, Padding = new Thickness(12, 7) };
        if (glyph is not null)
        {
            button.Content = showText ? Horizontal(7, Icon(glyph), new TextBlock { Text = caption }) : Icon(glyph);
            // Set only when a glyph is present, because an icon-only button has no text a screen
            // reader could announce.
            AutomationProperties.SetName(button, caption);
        }
        if (accent) button.Classes.Add("accent");
        // The sender and arguments are ignored, and the action runs on every click.
        button.Click += (_, _) => action();
        return button;
    }

    internal static Button DialogButton(string caption, Action action, string? glyph = null, bool primary = false,
        bool destructive = false, bool isDefault = false)
    {
        // Destructive wins over primary, so a button never carries both classes.
        var button = Button(caption, action, glyph, primary && !destructive);
        button.IsDefault = isDefault;
        button.MinWidth = 104;
        button.MinHeight = 36;
        button.Padding = new Thickness(14, 7);
        button.VerticalAlignment = VerticalAlignment.Center;
        if (destructive) button.Classes.Add("danger");
        return button;
    }

    internal static Button DialogInlineButton(string caption, Action action, bool accent = false, string? glyph = null)
    {
        var button = Button(caption, action, glyph, accent);
        button.MinHeight = 36;
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    internal static Control DialogFooter(params Control[] items)
    {
        var footer = Horizontal(8, items);
        footer.HorizontalAlignment = HorizontalAlignment.Right;
        return footer;
    }

    internal static Control DialogFooterWithAuxiliary(Control auxiliary, params Control[] items)
    {
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Children = { auxiliary, new Border { Width = 16 } },
        };
        footer.Children.AddRange(items);
        return footer;
    }

    internal static TextBox Input(string value = "") =>
        new() { Text = value, MinHeight = 34 };

    // Date parsing and formatting are presentation-boundary policy rather than
    // domain rules.
    private static CalendarDateFormat dateFormat = new(null, "ru");

    internal static TextBox DateInput(string draft, string label)
    {
        // Falls back to empty text when a null draft arrives despite the non-nullable parameter.
        var input = Input(draft ?? "");
        input.Width = 126;
        input.PlaceholderText = DateFormatLabel(dateFormat.Code);
        input.Bind(TextBox.PlaceholderForegroundProperty, Resource(Muted));
        // The label parameter is a localization key, not display text.
        AutomationProperties.SetName(input, Localization.Get(label));
        return input;
    }

    internal static void SetDateFormat(string? explicitFormat, string language) =>
        dateFormat = new CalendarDateFormat(explicitFormat, language);

    /// <summary>
    /// Any code other than the three listed, including an empty one, shows the automatic-format
    /// label.
    /// </summary>
    internal static string DateFormatLabel(string format) => Localization.Get(format switch
    {
        "dmy" => "DateFormatDmy",
        "iso" => "DateFormatIso",
        "mdy" => "DateFormatMdy",
        _ => "DateFormatAutomatic",
    });

    /// <summary>
    /// The result depends on whichever format the last SetDateFormat call installed.
    /// </summary>
    internal static DateOnly? TryParseDate(string text) => dateFormat.TryParse(text);
    internal static string Date(DateOnly date) => dateFormat.Display(date);

    internal static StackPanel Horizontal(double spacing, params Control[] children)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.AddRange(children);
        return panel;
    }

    internal static void TrackActivity(Window window, ParentAccess parent)
    {
        // Tunnel routing lets the window see each event before its children can mark it handled,
        // so activity is recorded for input anywhere in the window. The handlers are never removed
        // and last as long as the window.
        window.AddHandler(InputElement.PointerMovedEvent,
            (_, _) => parent.RecordActivity(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerPressedEvent,
            (_, _) => parent.RecordActivity(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerWheelChangedEvent,
            (_, _) => parent.RecordActivity(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.KeyDownEvent,
            (_, _) => parent.RecordActivity(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    // Sign is metadata rather than prose: every operation direction has a
    // non-color companion, so accessibility modes and color-vision deficiency
    // do not depend on green/red perception alone.
    internal static void SetAmount(TextBlock label, long amount, bool signed = false)
    {
        label.Text = Amount(amount, signed);
        ToolTip.SetTip(label, label.Text);
        // Zero clears both classes, so a zero amount gets neutral styling.
        label.Classes.Set("positive", amount > 0);
        label.Classes.Set("negative", amount < 0);
    }

    /// <summary>
    /// Invariant culture keeps the sign form independent of user settings: signed 150 gives "+150 "
    /// plus the unit text, and -150 gives "-150 " plus the unit from ToString. Zero has no sign.
    /// </summary>
    internal static string Amount(long amount, bool signed = false) =>
        (signed && amount > 0 ? "+" : "") + amount.ToString(System.Globalization.CultureInfo.InvariantCulture)
        + " " + Localization.Get("Unit");

    internal static string DateTimeText(DateTimeOffset date) => dateFormat.Display(date);
    internal static string OriginalSpendDate(DateTimeOffset date) =>
        Localization.Format("OriginalSpendAt", DateTimeText(date));

    // Optional user notes must not create an empty sentence fragment.
    internal static string? Comment(string key, string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : Localization.Format(key, text);
}

/// <summary>
/// Separates a blank date field from text that failed to parse, which a single nullable date cannot
/// express.
/// </summary>
internal enum DateFieldRead { Empty, Valid, Invalid }
