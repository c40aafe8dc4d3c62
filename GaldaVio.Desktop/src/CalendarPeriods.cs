namespace GaldaVio.Desktop;

/// The calendar's quick periods, computed from today's date: a period
/// ends today and begins sooner — today itself, the first day of the
/// month, or September 1 of the learning year.
internal static class CalendarPeriods
{
    /// <summary>
    /// This is a one-day period, since OperationFilter treats both bounds as inclusive.
    /// </summary>
    internal static (DateOnly From, DateOnly To) Today(DateOnly today) => (today, today);

    /// <summary>
    /// On the first of the month this is a single day. The school year likewise starts on the
    /// previous September 1 until September arrives.
    /// </summary>
    internal static (DateOnly From, DateOnly To) Month(DateOnly today) => (new DateOnly(today.Year, today.Month, 1), today);

    /// September 1 of this year from September on; before September,
    /// September 1 of the previous year.
    internal static (DateOnly From, DateOnly To) SchoolYear(DateOnly today) =>
        (new DateOnly(today.Month >= 9 ? today.Year : today.Year - 1, 9, 1), today);
}
