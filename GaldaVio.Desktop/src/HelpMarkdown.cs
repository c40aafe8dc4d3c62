/*
 * Parses help Markdown line by line into a HelpDocument of blocks. Each trimmed line is classified
 * by the first rule that matches, in this order: blank, HTML or quote marker, code fence, heading,
 * rule, list item, table start, and otherwise paragraph text. Text lines in a row are joined with
 * spaces into one paragraph, which every other block kind closes first. Inlines splits text into
 * styled spans, and ToPlainText flattens the blocks back into text without styling.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GaldaVio.Desktop;

/// <summary>
/// Reads the small part of Markdown that help files use: headings, paragraphs, flat lists, pipe
/// tables, fenced code, rules, and bold, italic and code spans. Anything beyond that, such as
/// HTML, block quotes, nested lists or an unclosed code fence, makes the whole document a
/// fallback, which the help window replaces with a notice.
/// </summary>
internal static partial class HelpMarkdown
{
    /// <summary>
    /// Group 1 holds the hashes, whose count is the level, and group 2 holds the title without any
    /// closing hashes, so "## Setup ##" gives level 2 and "Setup"; "#Setup" with no space is not a
    /// heading and becomes paragraph text.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.*?)\s*#*\s*$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"^([-*+])\s+(.*)$")]
    private static partial Regex Bullet();

    /// <summary>
    /// Up to nine digits followed by "." or ")"; the marker keeps its punctuation, such as "3)".
    /// </summary>
    [GeneratedRegex(@"^(\d{1,9}[.)])\s+(.*)$")]
    private static partial Regex Numbered();

    /// <summary>
    /// Every column needs at least three hyphens with optional colons at either end, such as
    /// "|---|:---:|"; leading spaces are allowed because the line is tested untrimmed.
    /// </summary>
    [GeneratedRegex(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?\s*$")]
    private static partial Regex TableSeparator();

    /// <summary>
    /// Three or more of the same mark, with spaces allowed between them, such as "* * *" or "___".
    /// </summary>
    [GeneratedRegex(@"^(\*\s*){3,}$|^(-\s*){3,}$|^(_\s*){3,}$")]
    private static partial Regex RuleLine();

    /// <summary>
    /// One shared result that has no blocks and the fallback flag set.
    /// </summary>
    private static readonly HelpDocument Fallback = new([], true);

    internal static HelpDocument ParseDocument(string markdown)
    {
        // Normalising CRLF and lone CR to LF makes files with any line ending split into the same
        // lines.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var blocks = new List<HelpBlock>();
        var paragraph = new List<string>();
        void EndParagraph()
        {
            if (paragraph.Count > 0) blocks.Add(new HelpParagraph(Inlines(string.Join(' ', paragraph))));
            paragraph.Clear();
        }
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            var text = line.Trim();
            if (text.Length == 0) { EndParagraph(); continue; }
            // The test runs on the trimmed line, so an indented "<" or ">" also makes the whole
            // document a fallback.
            if (text.StartsWith('<') || text.StartsWith('>')) return Fallback;
            if (text.StartsWith("```"))
            {
                EndParagraph();
                var code = new List<string>();
                while (++index < lines.Length && !lines[index].Trim().StartsWith("```")) code.Add(lines[index]);
                // Reaching the end of the lines means no closing fence was found.
                if (index == lines.Length) return Fallback;
                // Code lines are kept untrimmed so their indentation survives, and the loop's
                // index++ steps past the closing fence.
                blocks.Add(new HelpCode(code));
                continue;
            }
            // Indented list items would be nested lists.
            var indented = line.Length > 0 && char.IsWhiteSpace(line[0]);
            // Rules are tested before list items because "* * *" also matches the bullet pattern
            // and would otherwise start a list.
            if (Heading().Match(text) is { Success: true } heading)
            {
                EndParagraph();
                blocks.Add(new HelpHeading(heading.Groups[1].Length, Inlines(heading.Groups[2].Value)));
            }
            else if (RuleLine().IsMatch(text))
            {
                EndParagraph();
                blocks.Add(new HelpRule());
            }
            else if (ListItem(text) is { } first)
            {
                // Only an indented first item returns here; an indented later item stops the list,
                // then comes back here on the next pass.
                if (indented) return Fallback;
                EndParagraph();
                var ordered = first.Ordered;
                var items = new List<HelpListItem> { first.Item };
                // The list grows while the next line is non-blank, unindented and of the same
                // kind, so a blank line or a switch between bullets and numbers starts a new list.
                while (index + 1 < lines.Length && lines[index + 1].Trim().Length > 0)
                {
                    var next = ListItem(lines[index + 1].Trim());
                    // Indexing [0] is safe here because the trimmed line is non-empty, so the line
                    // has at least one character.
                    if (next is null || next.Value.Ordered != ordered || char.IsWhiteSpace(lines[index + 1][0])) break;
                    items.Add(next.Value.Item);
                    index++;
                }
                blocks.Add(new HelpList(ordered, items));
            }
            else if (text.StartsWith('|') && index + 1 < lines.Length && TableSeparator().IsMatch(lines[index + 1]))
            {
                EndParagraph();
                var headers = Cells(text);
                var rows = new List<HelpTableRow>();
                // Skips the separator line so that the row loop starts after it.
                index++;
                // Rows with more cells than the header keep them; ToPlainText drops the extra
                // cells with Take.
                while (index + 1 < lines.Length && lines[index + 1].Trim().StartsWith('|'))
                {
                    var cells = Cells(lines[++index].Trim());
                    // A short row is filled with empty cells, so every column has one.
                    while (cells.Count < headers.Count) cells.Add([]);
                    rows.Add(new HelpTableRow(cells));
                }
                blocks.Add(new HelpTable(headers, rows));
            }
            else
            {
                // Indented text right after a list, with no paragraph between, reads in Markdown
                // as a list item's continuation, which this parser does not support.
                if (indented && paragraph.Count == 0 && blocks.LastOrDefault() is HelpList) return Fallback;
                paragraph.Add(text);
            }
        }
        // Closes a paragraph that runs to the end of the document.
        EndParagraph();
        return new HelpDocument(blocks, false);
    }

    /// <summary>The text of the blocks as shown, one blank line between blocks.</summary>
    internal static string ToPlainText(IReadOnlyList<HelpBlock> blocks)
    {
        // Ordered items keep their source marker, such as "2.", while every bullet item is shown
        // as "•" whatever its source marker.
        var parts = blocks.Select(block => block switch
        {
            HelpHeading heading => Plain(heading.Inlines),
            HelpParagraph paragraph => Plain(paragraph.Inlines),
            HelpList list => string.Join('\n', list.Items.Select(item => (list.Ordered ? item.Marker : "•") + " " + Plain(item.Inlines))),
            HelpTable table => string.Join('\n', new[] { table.Headers }.Concat(table.Rows.Select(row => row.Cells))
                .Select(cells => string.Join('\t', cells.Take(table.Headers.Count).Select(Plain)))),
            HelpCode code => string.Join('\n', code.Lines),
            HelpRule => "—",
            _ => "",
        });
        return string.Join("\n\n", parts);
    }

    private static string Plain(IReadOnlyList<HelpInline> inlines) => string.Concat(inlines.Select(inline => inline.Text));

    private static (bool Ordered, HelpListItem Item)? ListItem(string text)
    {
        if (Bullet().Match(text) is { Success: true } bullet) return (false, new(bullet.Groups[1].Value, Inlines(bullet.Groups[2].Value)));
        if (Numbered().Match(text) is { Success: true } number) return (true, new(number.Groups[1].Value, Inlines(number.Groups[2].Value)));
        return null;
    }

    /// <summary>
    /// Strips one outer pipe at each end before splitting, so "|a||" gives the two cells "a" and
    /// "".
    /// </summary>
    private static List<IReadOnlyList<HelpInline>> Cells(string row)
    {
        var text = row.Trim();
        if (text.StartsWith('|')) text = text[1..];
        if (text.EndsWith('|')) text = text[..^1];
        return text.Split('|').Select(cell => (IReadOnlyList<HelpInline>)Inlines(cell.Trim())).ToList();
    }

    /// <summary>
    /// Splits a line into spans: `code`, **bold**, *italic* or _italic_. A marker without its
    /// closing twin stays as text.
    /// </summary>
    private static List<HelpInline> Inlines(string text)
    {
        var result = new List<HelpInline>();
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0) result.Add(new HelpInline(plain.ToString()));
            plain.Clear();
        }
        var index = 0;
        while (index < text.Length)
        {
            // Backtick is tested first, and "**" before a single "*", so bold text is not read as
            // two italic markers.
            var marker = text[index] == '`' ? "`" : text.AsSpan(index).StartsWith("**") ? "**"
                : text[index] is '*' or '_' ? text[index].ToString() : null;
            var end = marker is null ? -1 : text.IndexOf(marker, index + marker.Length, StringComparison.Ordinal);
            // A missing closer (-1) or an empty span such as "``" leaves the opening character as
            // plain text, and the scan moves on by one character.
            if (marker is null || end <= index + marker.Length)
            {
                plain.Append(text[index++]);
                continue;
            }
            Flush();
            // Spans do not nest: "**a _b_**" gives one bold span whose text is "a _b_".
            var inner = text[(index + marker.Length)..end];
            result.Add(new HelpInline(inner, Bold: marker == "**", Italic: marker is "*" or "_", Code: marker == "`"));
            // Scanning resumes after the closing marker.
            index = end + marker.Length;
        }
        Flush();
        return result;
    }
}
