/*
 * Immutable records model help content: a document is an ordered list of blocks such as tables,
 * rules and code, and their text is split into inline runs with formatting flags.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GaldaVio.Desktop;

internal sealed record HelpListItem(string Marker, IReadOnlyList<HelpInline> Inlines);

/// <summary>
/// Each header and each cell is its own list of runs, so one cell can mix formatting.
/// </summary>
internal sealed record HelpTable(
    IReadOnlyList<IReadOnlyList<HelpInline>> Headers,
    IReadOnlyList<HelpTableRow> Rows) : HelpBlock;

internal sealed record HelpTableRow(IReadOnlyList<IReadOnlyList<HelpInline>> Cells);
internal sealed record HelpRule : HelpBlock;
internal sealed record HelpCode(IReadOnlyList<string> Lines) : HelpBlock;
internal sealed record HelpInline(string Text, bool Bold = false, bool Italic = false, bool Code = false);
internal sealed record HelpDocument(IReadOnlyList<HelpBlock> Blocks, bool IsFallback);
