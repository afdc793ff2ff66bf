/*
 * Splits text into lowercase word tokens at any run of characters that are neither letters nor
 * digits. Tokenize normalizes first and drops one-character tokens, while TokenizeLiteral skips
 * normalization and keeps every non-empty token.
 */
using System.Text.RegularExpressions;
using System.Globalization;

namespace Dorvitix.Core.Persian;

public static partial class PersianTokenizer
{
    private static readonly CultureInfo Fa = CultureInfo.GetCultureInfo("fa-IR");

    public static string[] Tokenize(string value)
    {
        // Null, empty or whitespace-only input gives an empty array.
        if (string.IsNullOrWhiteSpace(value)) return [];
        return [.. TokenSplitRegex().Split(PersianNormalizer.Normalize(value).ToLower(Fa)).Where(token => token.Length > 1)];
    }

    public static string[] TokenizeLiteral(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        return [.. TokenSplitRegex().Split(value.ToLower(Fa)).Select(token => token.Trim()).Where(token => token.Length > 0)];
    }

    [GeneratedRegex(@"[^\p{L}\p{N}]+", RegexOptions.CultureInvariant)]
    private static partial Regex TokenSplitRegex();
}
