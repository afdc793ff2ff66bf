/*
 * Folds Persian and Arabic text into one comparable form. It converts digits in both directions,
 * applies Unicode compatibility folding, removes diacritics and tatweel, maps Arabic letter forms
 * to Persian ones and collapses whitespace. SafeHttpUrl also lives here and accepts only absolute
 * http or https URLs.
 */
using System.Text.RegularExpressions;

namespace Dorvitix.Core.Persian;

public static partial class PersianNormalizer
{
    private const string PersianDigits = "۰۱۲۳۴۵۶۷۸۹";
    private const string ArabicDigits = "٠١٢٣٤٥٦٧٨٩";

    public static string ToEnglishDigits(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var persian = PersianDigits.IndexOf(chars[i]);
            // A digit's index in the table equals its value, so the Persian digit at index 7
            // becomes '7'. The Arabic-Indic table is checked only when the Persian lookup fails.
            if (persian >= 0) chars[i] = (char)('0' + persian);
            else
            {
                var arabic = ArabicDigits.IndexOf(chars[i]);
                if (arabic >= 0) chars[i] = (char)('0' + arabic);
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// Only ASCII digits are mapped; existing Persian or Arabic digits and all other characters
    /// pass through unchanged.
    /// </summary>
    public static string ToPersianDigits(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = PersianDigits[chars[i] - '0'];
        return new string(chars);
    }

    /// <summary>
    /// The invariant culture keeps the sign and digits in ASCII before mapping, so -42 becomes a
    /// minus sign followed by two Persian digits.
    /// </summary>
    public static string ToPersianDigits(this int value) => ToPersianDigits(value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public static string Normalize(string value)
    {
        // Null becomes an empty string, and an empty string stays empty.
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // FormKC first folds compatibility characters, such as Arabic presentation forms, into
        // standard letters so the character map below can catch them.
        var normalized = value.Normalize(System.Text.NormalizationForm.FormKC);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (IsArabicDiacritic(ch) || ch == 'ـ') continue;
            sb.Append(ch switch
            {
                'ى' or 'ي' => 'ی',
                'ك' => 'ک',
                'ة' or 'ۀ' => 'ه',
                'ؤ' => 'و',
                'أ' or 'إ' => 'ا',
                '\u200c' => ' ',
                _ => ch
            });
        }
        return CollapseWhitespace(sb.ToString()).Trim();
    }

    public static bool IsArabicDiacritic(char ch) => ch is >= '\u064B' and <= '\u065F' or '\u0670' or >= '\u06D6' and <= '\u06ED';

    public static string CollapseWhitespace(string value) => WhitespaceRegex().Replace(value, " ");

    public static string? SafeHttpUrl(object? value)
    {
        if (value is not string raw || string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)) return null;
        // Any other scheme, a relative string or a non-string value yields null. The result is the
        // Uri's canonical string, not the raw input.
        return uri.Scheme is "http" or "https" ? uri.ToString() : null;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
