/*
 * Describes one table column: its header title and glyph, and the comparison used to sort rows by
 * it.
 */
namespace GaldaVio.Desktop;

sealed record TableColumn<T>(
    string Title,
    string Glyph,
    Comparison<T> Compare);
