/*
 * Gives the two directions a sorted list can be ordered in.
 */
namespace GaldaVio.Desktop;

internal enum SortDirection { Ascending, Descending }
