/*
 * Converts between Jalali date strings and ISO "yyyy-MM-dd" strings through one shared
 * PersianCalendar, and adds small helpers for the current year, month length and formatting.
 * Jalali input has its digits normalized first and is then matched against a year/month/day
 * pattern. Malformed or out-of-range input gives null rather than an exception. Jalali output is
 * written with Persian digits.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dorvitix.Core.Persian;

public static partial class JalaliCalendarHelper
{
    private static readonly PersianCalendar Calendar = new();

    public static string? JalaliToIso(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Digits are normalized before matching so that int.Parse, which reads only ASCII digits,
        // can parse the captured groups.
        var normalized = PersianNormalizer.ToEnglishDigits(value).Trim();
        var match = JalaliDateRegex().Match(normalized);
        if (!match.Success)
            return null;

        var year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

        try
        {
            // The month is checked first because GetDaysInMonth throws on an invalid month; the
            // catch below still covers years outside the calendar's supported range.
            if (month is < 1 or > 12)
                return null;

            var daysInMonth = Calendar.GetDaysInMonth(year, month);
            // Months 7 to 12 have at most 30 days, so a day such as 31 in those months returns
            // null here instead of throwing.
            if (day is < 1 || day > daysInMonth)
                return null;

            var date = Calendar.ToDateTime(year, month, day, 0, 0, 0, 0);
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public static string? IsoToJalali(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // A date such as "2025-09-06" is read as noon UTC rather than local midnight,
        // so a negative UTC offset cannot move it to the previous day.
        var datePart = value.Length >= 10 ? value[..10] : value;
        // Only the first ten characters are kept, so a full timestamp is converted by its written
        // date and not by its instant.
        if (!DateTime.TryParse(datePart + "T12:00:00Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
            return null;

        var year = Calendar.GetYear(date);
        var month = Calendar.GetMonth(date);
        var day = Calendar.GetDayOfMonth(date);

        // The year is not padded here, unlike FormatJalali; the '/' separators let JalaliToIso
        // read the result back.
        return PersianNormalizer.ToPersianDigits($"{year}/{month:00}/{day:00}");
    }

    /// <summary>
    /// Only the shape is checked, not the ranges: "1403/13/40" yields (1403, 13, 40).
    /// </summary>
    public static (int Year, int Month, int Day)? ParseJalaliParts(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = PersianNormalizer.ToEnglishDigits(value).Trim();
        var match = JalaliDateRegex().Match(normalized);
        if (!match.Success)
            return null;

        return (
            int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    public static int TodayJalaliYear()
    {
        // Uses the machine's local date, so near midnight the year can differ from the UTC date's
        // year.
        var today = DateTime.Today;
        return Calendar.GetYear(today);
    }

    public static int DaysInMonth(int year, int month) => Calendar.GetDaysInMonth(year, month);

    /// <summary>
    /// No range check; the year is padded to four digits, e.g. (403, 1, 5) gives "0403/01/05".
    /// </summary>
    public static string FormatJalali(int year, int month, int day) => $"{year:0000}/{month:00}/{day:00}";

    /// <summary>
    /// Either separator is accepted, even mixed as in "1403-05/07", but only a four-digit year.
    /// </summary>
    [GeneratedRegex(@"^(\d{4})[/-](\d{1,2})[/-](\d{1,2})$")]
    private static partial Regex JalaliDateRegex();
}
