/*
 * Lists the states a grade list can be filtered by.
 */
namespace GaldaVio.Desktop;

internal enum GradeFilterState { Pending, Accrued, Deleted, Disputed }
