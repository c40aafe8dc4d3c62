/*
 * Formats grade match-source records into labels, detail panels and combo-box items, and shows
 * help text in a dialog built from parsed markdown. HelpDialog parses the markdown once. It
 * renders each block through Render, which hands it to a builder for that block kind. The builders
 * share the TextBlock helper, which turns inline spans into styled runs. The dialog's copy button
 * puts the same content on the clipboard as plain text. The records at the end define the block
 * kinds that Render switches on.
 */
namespace GaldaVio.Desktop;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GaldaVio.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class GradeRecordView
{
    /// <summary>
    /// The disputed marker is added after a " · " separator only when disputed is true, so an
    /// undisputed grade shows just its localized state name.
    /// </summary>
    internal static string Status(GradeState state, bool disputed) =>
        Localization.Get(MainWindow.StateKey(state)) + (disputed ? " · " + Localization.Get("DisputedState") : "");

    /// <summary>
    /// Yields text such as "#12 · source · ID 77". Manual records show the localized manual label
    /// instead of Source, and the ID part is left out when ExternalId is null.
    /// </summary>
    internal static string RecordSource(MatchSourceRecord record) =>
        $"#{record.Id} · {(record.IsManual ? Localization.Get("ManualMatchSource") : record.Source)}" +
        (record.ExternalId is null ? "" : " · ID " + record.ExternalId);

    /// <summary>
    /// The original subject is shown in parentheses only when it differs, e.g. Subject "Math" and
    /// OriginalSubject "Mathematics" give "Math (Mathematics)".
    /// </summary>
    private static string MatchSubject(MatchSourceRecord record) =>
        record.Subject == record.OriginalSubject ? record.Subject
        : record.Subject + " (" + record.OriginalSubject + ")";

    /// <summary>
    /// A one-line form for lists: source, date, subject and value, plus a localized deleted marker
    /// when the record is deleted.
    /// </summary>
    internal static string RecordLabel(MatchSourceRecord record) =>
        $"{RecordSource(record)} · {Ui.Date(record.Date)} · {MatchSubject(record)} · {record.Value}" +
        (record.IsDeleted ? " · " + Localization.Get("DeletedState") : "");

    /// <summary>
    /// The multi-line form: a bold source line, a date/subject/grade line and a comment line. A
    /// null or whitespace comment is shown as an em dash.
    /// </summary>
    internal static StackPanel RecordDetails(MatchSourceRecord record) => new()
    {
        Spacing = 3,
        Children =
        {
            Line(RecordSource(record), true),
            Line($"{Ui.Date(record.Date)} · {MatchSubject(record)} · {Localization.Format("GradeLabel", record.Value)}"),
            Line(Localization.Format("CommentPrefix",
                string.IsNullOrWhiteSpace(record.Comment) ? "—" : record.Comment))
        }
    };
    /// <summary>
    /// Long labels are cut with an ellipsis and the tooltip carries the full text. The optional tag
    /// travels with the item so a selection can be mapped back to its object.
    /// </summary>
    internal static ComboBoxItem Choice(string label, object? tag = null)
    {
        TextBlock text = Ui.Text(label);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(text, label);
        return new ComboBoxItem { Content = text, Tag = tag };
    }
    internal static TextBlock Heading(string key) => Line(Localization.Get(key), true);
    /// <summary>
    /// Lines always wrap; "bold" here means SemiBold rather than Bold.
    /// </summary>
    internal static TextBlock Line(string text, bool bold = false)
    {
        TextBlock line = Ui.Text(text, weight: bold ? FontWeight.SemiBold : FontWeight.Normal);
        line.TextWrapping = TextWrapping.Wrap;
        return line;
    }
}

/// <summary>
/// A resizable help window centered on its owner, with scrolling rendered markdown above a footer
/// holding a feedback line and the copy and close buttons.
/// </summary>
sealed class HelpDialog : Window
{
    internal HelpDialog(string title, string markdown, string copyCaption, string closeCaption)
    {
        Title = title;
        Width = 780;
        Height = 620;
        MinWidth = 420;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Both the rendered view and the copy text come from this one parsed document, so the two
        // cannot disagree.
        HelpDocument document = HelpMarkdown.ParseDocument(markdown);
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(4, 2, 14, 10) };
        if (document.IsFallback)
        {
            // When the parser falls back, the whole body is replaced by a single localized notice
            // instead of partial content.
            body.Children.Add(Paragraph([new(Localization.Get("HelpTooComplex"), false, false, false)]));
        }
        else
        {
            foreach (HelpBlock block in document.Blocks)
            {
                body.Children.Add(Render(block));
            }
        }
        // Copying mirrors what is shown: the fallback notice or the plain-text form of the blocks.
        string copyText = document.IsFallback
            ? Localization.Get("HelpTooComplex")
            : HelpMarkdown.ToPlainText(document.Blocks);
        // Horizontal scrolling is disabled so wrapping text follows the window width; wide code
        // blocks scroll inside their own viewer.
        var scroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        AutomationProperties.SetName(scroll, title);
        TextBlock feedback = Ui.Feedback("AppNegative");
        // Starts with a null message, the same value the copy handler sets after a successful
        // copy.
        Ui.SetLine(feedback, null);
        Button copy = Ui.DialogButton(copyCaption, async () =>
        {
            try
            {
                if (Clipboard is not null)
                {
                    await Clipboard.SetTextAsync(copyText);
                }
                // If no clipboard is available nothing is copied and copyCaption is shown in the
                // feedback line; after a successful copy the line is cleared again.
                Ui.SetLine(feedback, Clipboard is null ? copyCaption : null);
            }
            catch (Exception error)
            {
                // Any clipboard error is logged with an operation tag and shows the same feedback,
                // so the dialog stays open and usable.
                GaldaVio.Core.Diagnostics.TechnicalLog.Current?.Error("OPERATION_FAILED", error, "operation=copy_help");
                Ui.SetLine(feedback, copyCaption);
            }
        }, Glyph.Grades);
        Button close = Ui.DialogButton(closeCaption, Close);
        // Marking Close as the cancel button lets Escape dismiss the dialog.
        close.IsCancel = true;
        var footer = new StackPanel { Spacing = 4, Children =
        {
            feedback,
            Ui.DialogFooterWithAuxiliary(copy, close)
        } };
        // Row 0 is star-sized so the scroller takes all remaining height, and the footer in row 1
        // sizes to its content.
        Grid.SetRow(scroll, 0);
        Grid.SetRow(footer, 1);
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 10,
            Margin = new Thickness(15),
            Children =
            {
                scroll,
                footer
            }
        };
    }

    /// <summary>
    /// A block kind with no match renders as an empty paragraph instead of throwing.
    /// </summary>
    private static Control Render(HelpBlock block) => block switch
    {
        HelpHeading heading => Heading(heading),
        HelpParagraph paragraph => Paragraph(paragraph.Inlines),
        HelpList list => List(list),
        HelpTable table => Table(table),
        HelpRule => Rule(),
        HelpCode code => Code(code),
        _ => Paragraph(Array.Empty<HelpInline>())
    };
    private static Control Rule()
    {
        var rule = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 5),
            Opacity = .8
        };
        rule.Bind(Border.BackgroundProperty, Ui.Resource("AppLine"));
        return rule;
    }
    /// <summary>
    /// Level 1 gives 25pt bold, level 2 gives 19pt bold, and deeper levels give 16pt SemiBold.
    /// Every heading but level 1 gets a 9px top gap to separate it from the content before it.
    /// </summary>
    private static SelectableTextBlock Heading(HelpHeading heading)
    {
        SelectableTextBlock text = TextBlock(heading.Inlines,
            heading.Level == 1 ? 25 : heading.Level == 2 ? 19 : 16,
            heading.Level <= 2 ? FontWeight.Bold : FontWeight.SemiBold);
        text.Margin = new Thickness(0, heading.Level == 1 ? 2 : 9, 0, 0);
        return text;
    }
    private static SelectableTextBlock Paragraph(IReadOnlyList<HelpInline> inlines)
    {
        SelectableTextBlock text = TextBlock(inlines, 14, FontWeight.Normal);
        text.LineHeight = 21;
        return text;
    }
    /// <summary>
    /// Each item is a two-column grid. Ordered lists show the item's own marker text, unordered
    /// ones a bullet, and the marker column's 22px minimum keeps item text aligned.
    /// </summary>
    private static Control List(HelpList list)
    {
        var panel = new StackPanel { Spacing = 5 };
        foreach (HelpListItem item in list.Items)
        {
            TextBlock marker = Ui.Text(list.Ordered ? item.Marker : "•", color: "AppMuted");
            marker.VerticalAlignment = VerticalAlignment.Top;
            marker.Margin = new Thickness(0, 1, 0, 0);
            marker.MinWidth = 22;
            SelectableTextBlock content = TextBlock(item.Inlines, 14, FontWeight.Normal);
            content.LineHeight = 21;
            Grid.SetColumn(marker, 0);
            Grid.SetColumn(content, 1);
            panel.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 6,
                Children =
                {
                marker,
                content
                }
            });
        }
        return panel;
    }
    private static Control Table(HelpTable table)
    {
        // The column count follows the header count, with a minimum of one. With 3 headers and 2
        // rows the grid gets "*,*,*" columns and "Auto,Auto,Auto" rows, the extra row holding the
        // headers.
        int columns = Math.Max(1, table.Headers.Count);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(',', Enumerable.Repeat("*", columns))),
            RowDefinitions = new RowDefinitions(string.Join(',', Enumerable.Repeat("Auto", table.Rows.Count + 1)))
        };
        for (int column = 0; column < columns; column++)
        {
            Border header = TableCell(table.Headers[column], true);
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }
        for (int row = 0; row < table.Rows.Count; row++)
        {
            HelpTableRow values = table.Rows[row];
            for (int column = 0; column < columns; column++)
            {
                // Cells are read by header column index, so each row is taken to have at least as
                // many cells as there are headers.
                Border cell = TableCell(values.Cells[column], false);
                Grid.SetRow(cell, row + 1);
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }
        // The outer border draws the top and left edges, which the cells leave out. ClipToBounds
        // keeps cell backgrounds inside the rounded corners.
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true,
            Padding = new Thickness(1),
            Margin = new Thickness(0, 2, 0, 4),
            Child = grid
        };
        border.Bind(Border.BorderBrushProperty, Ui.Resource("AppLine"));
        border.Bind(Border.BackgroundProperty, Ui.Resource("AppSurface"));
        return border;
    }
    /// <summary>
    /// Each cell draws only its right and bottom edges, so neighboring cells never double a line.
    /// Header cells also get the subtle background.
    /// </summary>
    private static Border TableCell(IReadOnlyList<HelpInline> inlines, bool header)
    {
        SelectableTextBlock text = TextBlock(inlines, 13, header ? FontWeight.SemiBold : FontWeight.Normal);
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var border = new Border
        {
            Child = text,
            Padding = new Thickness(8, 5),
            MinHeight = 28,
            BorderThickness = new Thickness(0, 0, 1, 1)
        };
        border.Bind(Border.BorderBrushProperty, Ui.Resource("AppLine"));
        if (header)
        {
            border.Bind(Border.BackgroundProperty, Ui.Resource("AppSubtle"));
        }
        return border;
    }
    /// <summary>
    /// One shared family is used for both code blocks and inline code spans.
    /// </summary>
    private static readonly FontFamily Monospace = new("monospace");
    /// <summary>
    /// Lines are joined with newlines and never wrapped. Long lines scroll horizontally inside this
    /// block, not in the dialog.
    /// </summary>
    private static Control Code(HelpCode code)
    {
        var text = new SelectableTextBlock
        {
            Text = string.Join('\n', code.Lines),
            FontFamily = Monospace,
            FontSize = 13,
            TextWrapping = TextWrapping.NoWrap
        };
        var scroller = new ScrollViewer
        {
            Content = text,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        var border = new Border { Child = scroller, Padding = new Thickness(10, 7), CornerRadius = new CornerRadius(7) };
        border.Bind(Border.BackgroundProperty, Ui.Resource("AppSubtle"));
        return border;
    }
    /// <summary>
    /// Each inline becomes a Run on one selectable block. Bold inlines override the block weight
    /// and others keep it. Code inlines switch to monospace and get accent foreground and subtle
    /// background brushes.
    /// </summary>
    private static SelectableTextBlock TextBlock(IReadOnlyList<HelpInline> inlines, double size, FontWeight weight)
    {
        var text = new SelectableTextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        text.VerticalAlignment = VerticalAlignment.Top;
        foreach (HelpInline inline in inlines)
        {
            var run = new Avalonia.Controls.Documents.Run(inline.Text)
            {
                FontWeight = inline.Bold ? FontWeight.Bold : weight,
                FontStyle = inline.Italic ? FontStyle.Italic : FontStyle.Normal,
                FontFamily = inline.Code ? Monospace : text.FontFamily
            };
            if (inline.Code)
            {
                run.Bind(Avalonia.Controls.Documents.TextElement.ForegroundProperty, Ui.Resource("AppAccentInk"));
                run.Bind(Avalonia.Controls.Documents.TextElement.BackgroundProperty, Ui.Resource("AppSubtle"));
            }
            text.Inlines!.Add(run);
        }
        return text;
    }
}
/// <summary>
/// The base of the parsed help model; Render picks a control builder by matching on these subtypes.
/// </summary>
internal abstract record HelpBlock;
internal sealed record HelpHeading(int Level, IReadOnlyList<HelpInline> Inlines) : HelpBlock;
internal sealed record HelpParagraph(IReadOnlyList<HelpInline> Inlines) : HelpBlock;
internal sealed record HelpList(bool Ordered, IReadOnlyList<HelpListItem> Items) : HelpBlock;
