/*
 * Tests a grade summary against optional date range, subject, value and state criteria; a null
 * criterion accepts any grade.
 */
using GaldaVio.Core.Data;

namespace GaldaVio.Desktop;

internal sealed record GradeFilter(
    DateOnly? From,
    DateOnly? To,
    string? Subject,
    int? Value,
    GradeFilterState? State)
{
    internal bool Matches(GradeSummary grade)
    {
        // Date bounds are inclusive, and subjects must match exactly, case included (ordinal
        // comparison).
        return (From is null || grade.Date >= From)
            && (To is null || grade.Date <= To)
            && (Subject is null || string.Equals(grade.Subject, Subject, StringComparison.Ordinal))
            && (Value is null || grade.Value == Value)
            && (State is null || GradeTableData.StateOf(grade) == State);
    }
}
