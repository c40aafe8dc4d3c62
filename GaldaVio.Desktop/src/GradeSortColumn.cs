/*
 * Lists the columns a grade list can be sorted by.
 */
namespace GaldaVio.Desktop;

internal enum GradeSortColumn { Date, Subject, Value, State }
