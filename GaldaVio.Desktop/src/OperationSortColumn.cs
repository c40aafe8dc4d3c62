/*
 * Lists the columns an operations list can be sorted by.
 */
namespace GaldaVio.Desktop;

internal enum OperationSortColumn { DateTime, Operation, Amount, Notes }
