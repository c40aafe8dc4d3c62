namespace GaldaVio.Core.Data;

/// <summary>A grade accrues delayDays after its basis date; a delay of 0 accrues the same day.</summary>
public static class AccrualSchedule
{
    public static DateOnly GetAccrualDate(DateOnly basis, int delayDays) => basis.AddDays(delayDays);

    public static bool IsValidDelay(int days) => days is >= 0 and <= 365;
}
