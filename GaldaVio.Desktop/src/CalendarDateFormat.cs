using System.Globalization;

namespace GaldaVio.Desktop;

/// <summary>
/// How dates are typed and shown: "dmy" (31.12.2025), "iso" (2025-12-31) or "mdy" (12/31/2025).
/// A null code is automatic and follows the language's own order of day, month and year.
/// </summary>
internal sealed class CalendarDateFormat
{
    private readonly string pattern;

    internal CalendarDateFormat(string? code, string language)
    {
        Code = code ?? Automatic(language);
        pattern = Code switch
        {
            "iso" => "yyyy-MM-dd",
            "mdy" => "MM/dd/yyyy",
            _ => "dd.MM.yyyy",
        };
    }

    /// <summary>The effective code: an automatic format reports the code it resolved to.</summary>
    internal string Code { get; }

    /// <summary>
    /// Leading zeros may be left out, so 1.2.2025 reads as 01.02.2025; anything else, including a
    /// date that does not exist, gives null.
    /// </summary>
    internal DateOnly? TryParse(string? text) =>
        DateOnly.TryParseExact(text?.Trim(), [pattern, pattern.Replace("dd", "d").Replace("MM", "M")],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    internal string Display(DateOnly date) => date.ToString(pattern, CultureInfo.InvariantCulture);

    /// <summary>The moment in this machine's time zone.</summary>
    internal string Display(DateTimeOffset moment) => moment.ToLocalTime().ToString(pattern + " HH:mm", CultureInfo.InvariantCulture);

    private static string Automatic(string language)
    {
        try
        {
            var order = CultureInfo.GetCultureInfo(language).DateTimeFormat.ShortDatePattern.TrimStart();
            return order.StartsWith('y') ? "iso" : order.StartsWith('M') ? "mdy" : "dmy";
        }
        catch (CultureNotFoundException)
        {
            return "dmy";
        }
    }
}
