/*
 * Turns Persian text into HTML-escaped fragments in which matched search terms are wrapped in mark
 * tags, tolerating letter variants and diacritics. Terms are normalized and turned into a regex
 * alternation by PersianVariantPattern, and ApplyMarks applies it to text that has already been
 * escaped. MakeSnippets cuts word windows around matches, merges nearby ones and highlights each
 * window. FilterHighlightMarks strips marks whose inner text matches none of a given term list,
 * and regex errors fall back to unmarked text or an ordinal contains check instead of throwing.
 */
using System.Text.RegularExpressions;
using System.Net;
using System.Globalization;
using Dorvitix.Core.Models;

namespace Dorvitix.Core.Persian;

public static partial class PersianHighlighter
{
    private static readonly CultureInfo Fa = CultureInfo.GetCultureInfo("fa-IR");
    private const string Diacritics = @"[\u064B-\u065F\u0670\u06D6-\u06ED]*";

    /// <summary>
    /// HtmlEncode writes apostrophes as &amp;#39;; this rewrites them to the zero-padded &amp;#039;
    /// form.
    /// </summary>
    public static string EscapeHtml(string value) => WebUtility.HtmlEncode(value).Replace("&#39;", "&#039;", StringComparison.Ordinal);

    public static string HighlightText(string value, IEnumerable<string> terms)
    {
        // Longest terms come first so the alternation prefers a longer match over a shorter one
        // sharing its start; for example, a 5-letter term is tried before a 3-letter term that is
        // its prefix. Empty terms are dropped, but single-character terms are kept.
        var clean = terms.Select(PersianNormalizer.Normalize).Where(term => term.Length > 0).Distinct().OrderByDescending(term => term.Length).ToArray();
        if (clean.Length == 0) return EscapeHtml(value);
        return ApplyMarks(EscapeHtml(value), string.Join("|", clean.Select(PersianVariantPattern)));
    }

    public static string HighlightPlain(string value, IEnumerable<string> terms)
    {
        // Unlike HighlightText, this drops terms shorter than two characters, and through
        // PlainTermPattern a long term also matches without a leading article.
        var clean = terms.Select(PersianNormalizer.Normalize).Where(term => term.Length > 1).Distinct().OrderByDescending(term => term.Length).ToArray();
        var escaped = EscapeHtml(value);
        if (clean.Length == 0) return escaped;
        var pattern = string.Join("|", clean.Select(PlainTermPattern));
        return ApplyMarks(escaped, pattern);
    }

    public static bool ContainsPersianTerm(string text, string term)
    {
        var normalized = PersianNormalizer.Normalize(term);
        if (normalized.Length == 0) return false;
        try
        {
            // Only the term is normalized, not the text; the variant pattern absorbs letter-form
            // and diacritic differences in the text. A pattern error falls back to an ordinal
            // search for the normalized term.
            return Regex.IsMatch(text, PersianVariantPattern(normalized), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch (ArgumentException)
        {
            return text.Contains(normalized, StringComparison.Ordinal);
        }
    }

    public static string FilterHighlightMarks(string html, IEnumerable<string> terms)
    {
        // Each term is split into single lowercased words, so a mark survives when its inner text
        // matches any one word of any term.
        var tokens = terms
            .SelectMany(term => PersianNormalizer.Normalize(term).ToLower(Fa).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Distinct()
            .Where(token => token.Length > 0).ToArray();
        var patterns = tokens.Select(token =>
        {
            try { return new Regex(PersianVariantPattern(token), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
            catch (ArgumentException) { return null; }
        }).Where(pattern => pattern != null).Cast<Regex>().ToArray();
        // Only marks with no nested tag are visited. A mark that matches no word is replaced by
        // its bare inner text, which stays escaped.
        return MarkTagRegex().Replace(html, match =>
        {
            var inner = match.Groups[1].Value;
            return patterns.Any(pattern => pattern.IsMatch(inner)) ? match.Value : inner;
        });
    }

    public static List<SearchSnippet> MakeSnippets(string body, IEnumerable<string> terms, int wordsAround = 9)
    {
        var normalized = PersianNormalizer.Normalize(body);
        // Words come from the normalized body, so snippets show normalized spelling rather than
        // the original text.
        var words = WhitespaceRegex().Split(normalized).Where(w => w.Length > 0).ToArray();
        var folded = words.Select(word => word.ToLower(Fa)).ToArray();
        var cleanTerms = terms.Select(term => PersianNormalizer.Normalize(term).ToLower(Fa)).Where(term => term.Length > 0).Distinct().ToArray();
        var windows = new List<(int Start, int End, HashSet<string> Terms)>();
        foreach (var term in cleanTerms)
        {
            var parts = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // A term of k words is tested at every start where k consecutive words fit. Each word
            // is compared with WordMatches containment rather than equality.
            for (var i = 0; i <= folded.Length - parts.Length; i++)
            {
                var matches = true;
                for (var j = 0; j < parts.Length; j++)
                    if (!WordMatches(folded[i + j], parts[j])) { matches = false; break; }
                if (!matches) continue;
                // A window spans wordsAround words on each side, clipped to the text. For example,
                // with 9 around and a one-word match at index 4 of 100 words, it runs from 0 to
                // 14, with the end exclusive.
                windows.Add((Math.Max(0, i - wordsAround), Math.Min(words.Length, i + parts.Length + wordsAround), new HashSet<string> { term }));
            }
        }
        // When nothing matches, a single snippet of the first 2×wordsAround words (18 by default)
        // is returned with no terms.
        if (windows.Count == 0)
            return [new SearchSnippet { Html = EscapeHtml(string.Join(" ", words.Take(wordsAround * 2))), Terms = [] }];
        windows.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.End.CompareTo(b.End));
        var merged = new List<(int Start, int End, HashSet<string> Terms)>();
        foreach (var window in windows)
        {
            // A window that starts no more than three words after the previous end is merged into
            // it. For example, a window ending at 14 merges with one starting at 17, while one
            // starting at 18 begins a new window.
            if (merged.Count > 0 && window.Start <= merged[^1].End + 3)
            {
                // The tuple is a value copy, so it is written back after editing. Its HashSet is
                // the same object the earlier window carried, so adding terms changes that set in
                // place.
                var previous = merged[^1];
                previous.End = Math.Max(previous.End, window.End);
                foreach (var t in window.Terms) previous.Terms.Add(t);
                merged[^1] = previous;
            }
            else merged.Add(window);
        }
        // At most eight merged windows are returned, and ellipses mark text cut at either end. The
        // matched terms also pick up any other search term found anywhere in the window text.
        return merged.Take(8).Select(window =>
        {
            var text = string.Join(" ", words.Skip(window.Start).Take(window.End - window.Start));
            var prefix = window.Start > 0 ? "… " : "";
            var suffix = window.End < words.Length ? " …" : "";
            var matchedTerms = window.Terms.Concat(cleanTerms.Where(term => ContainsPersianTerm(text, term))).Distinct().ToList();
            return new SearchSnippet { Html = prefix + HighlightText(text, matchedTerms) + suffix, Terms = matchedTerms };
        }).ToList();
    }

    public static string PersianVariantPattern(string term)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in term)
        {
            sb.Append(ch switch
            {
                ' ' => @"[\s\u200c]+",
                'ی' => "[یيى]" + Diacritics,
                'ک' => "[کك]" + Diacritics,
                'ا' => "[اآأإٱء]" + Diacritics,
                'ه' => "[هةۀ]" + Diacritics,
                _ => Regex.Escape(ch.ToString()) + Diacritics
            });
        }
        return sb.ToString();
    }

    private static string PlainTermPattern(string term)
    {
        var pattern = PersianVariantPattern(term);
        // Terms of five or more characters that start with the two-letter Arabic article also
        // match without it; for example, a 6-character term also matches its 4-character
        // remainder.
        return term.StartsWith("ال", StringComparison.Ordinal) && term.Length >= 5
            ? $"(?:{pattern}|{PersianVariantPattern(term[2..])})"
            : pattern;
    }

    /// <summary>
    /// Matching is case-insensitive, and an invalid pattern returns the escaped text with no marks.
    /// </summary>
    private static string ApplyMarks(string escaped, string pattern)
    {
        // Entities of the escaped text are matched first and kept whole, so no mark lands inside one.
        try { return Regex.Replace(escaped, "(&#?[a-z0-9]+;)|(" + pattern + ")", match => match.Groups[1].Success ? match.Value : $"<mark>{match.Value}</mark>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
        catch (ArgumentException) { return escaped; }
    }

    private static bool WordMatches(string word, string token) =>
        word == token || word.Contains(token, StringComparison.Ordinal) || (word.Length >= 3 && token.Contains(word, StringComparison.Ordinal));

    [GeneratedRegex(@"<mark>([^<]*)</mark>")]
    private static partial Regex MarkTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
