/*
 * Breaks a body into trimmed, non-empty paragraphs at line breaks, or into sentences after . ! ?
 * or the Arabic question mark or semicolon when whitespace follows, and also at any newline.
 */
using System.Text.RegularExpressions;

namespace Dorvitix.Core.Persian;

public static partial class TextSplitter
{
    public static string[] SplitParagraphs(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return [];
        // Consecutive breaks can leave empty pieces, such as between two CRLF pairs, and the
        // filter drops them.
        return [.. ParagraphRegex().Split(body).Select(part => part.Trim()).Where(part => part.Length > 0)];
    }

    public static string[] SplitSentences(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return [];
        return [.. SentenceRegex().Split(body).Select(part => part.Trim()).Where(part => part.Length > 0)];
    }

    [GeneratedRegex(@"\r?\n+")]
    private static partial Regex ParagraphRegex();
    [GeneratedRegex(@"(?<=[.!?؟؛])\s+|\n+")]
    private static partial Regex SentenceRegex();
}
