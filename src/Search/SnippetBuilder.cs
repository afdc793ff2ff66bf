using System.Text;
using System.Text.RegularExpressions;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Lucene.Net.Analysis.TokenAttributes;

namespace Dorvitix.Core.Search;

/// <summary>
/// Builds a hit's snippet by analyzing its text as the index did and marking the tokens the query's
/// HighlightSpec matched.
/// </summary>
public static partial class SnippetBuilder
{
    private const int WordsAround = 9;

    public static SearchSnippet Build(string text, string field, HighlightSpec spec, IReadOnlyList<string> terms, bool flexible)
    {
        var tokens = Analyze(text, field);
        var marks = Marks(tokens, spec, flexible);
        var words = WordRegex().Matches(text).Select(match => (Start: match.Index, End: match.Index + match.Length)).ToArray();
        // With no match, the opening words unmarked, as PersianHighlighter.MakeSnippets does.
        if (marks.Count == 0)
            return new SearchSnippet { Html = PersianHighlighter.EscapeHtml(string.Join(" ", words.Take(WordsAround * 2).Select(word => text[word.Start..word.End]))) };

        int WordAt(int offset) => Math.Max(0, Array.FindLastIndex(words, word => word.Start <= offset));
        var first = WordAt(marks[0].Start);
        var start = Math.Max(0, first - WordsAround);
        var end = Math.Min(words.Length, WordAt(marks[0].End - 1) + 1 + WordsAround);
        // Marks that start within three words of the window's end widen it, as merged excerpts do.
        foreach (var mark in marks.Skip(1))
        {
            if (WordAt(mark.Start) > end + 3) break;
            end = Math.Max(end, Math.Min(words.Length, WordAt(mark.End - 1) + 1 + WordsAround));
        }

        var from = words[start].Start;
        var to = words[end - 1].End;
        var shown = marks.Where(mark => mark.Start >= from && mark.End <= to).ToList();
        var html = new StringBuilder(start > 0 ? "… " : "");
        var at = from;
        foreach (var (markStart, markEnd) in shown)
        {
            html.Append(PersianHighlighter.EscapeHtml(text[at..markStart]))
                .Append("<mark>").Append(PersianHighlighter.EscapeHtml(text[markStart..markEnd])).Append("</mark>");
            at = markEnd;
        }
        html.Append(PersianHighlighter.EscapeHtml(text[at..to])).Append(end < words.Length ? " …" : "");

        // Marks separated only by whitespace read as one run, so a phrase marked word by word still
        // counts as marked.
        var runs = new List<(int Start, int End)>();
        foreach (var mark in shown)
        {
            if (runs.Count > 0 && string.IsNullOrWhiteSpace(text[runs[^1].End..mark.Start]))
                runs[^1] = (runs[^1].Start, mark.End);
            else
                runs.Add(mark);
        }
        return new SearchSnippet
        {
            Html = html.ToString(),
            Terms = terms.Where(term => runs.Any(run => PersianHighlighter.ContainsPersianTerm(text[run.Start..run.End], term))).ToList()
        };
    }

    private static List<(string Term, int Start, int End)> Analyze(string text, string field)
    {
        List<(string, int, int)> tokens = [];
        using var stream = DorvitixAnalyzers.PerField.GetTokenStream(field, text);
        var term = stream.AddAttribute<ICharTermAttribute>();
        var offset = stream.AddAttribute<IOffsetAttribute>();
        stream.Reset();
        while (stream.IncrementToken())
            tokens.Add((term.ToString(), offset.StartOffset, offset.EndOffset));
        stream.End();
        return tokens;
    }

    // Character ranges of the original text to mark, in order and without overlaps.
    private static List<(int Start, int End)> Marks(List<(string Term, int Start, int End)> tokens, HighlightSpec spec, bool flexible)
    {
        var marked = new List<(int Start, int End)>();
        var patterns = flexible ? spec.Phrases.SelectMany(phrase => phrase).Where(test => test.IsPattern).ToList() : [];
        for (var i = 0; i < tokens.Count; i++)
        {
            if (spec.Terms.Contains(tokens[i].Term) || patterns.Any(test => test.Matches(tokens[i].Term)))
                marked.Add((tokens[i].Start, tokens[i].End));
            foreach (var phrase in spec.Phrases)
            {
                // A flexible phrase (one with pattern tests) marks only when prefix/suffix mapping is on.
                if (i + phrase.Count > tokens.Count || (!flexible && phrase.Any(test => test.IsPattern)))
                    continue;
                if (phrase.Select((test, index) => test.Matches(tokens[i + index].Term)).All(matches => matches))
                    marked.Add((tokens[i].Start, tokens[i + phrase.Count - 1].End));
            }
        }
        marked.Sort();
        var merged = new List<(int Start, int End)>();
        foreach (var mark in marked)
        {
            if (merged.Count > 0 && mark.Start < merged[^1].End)
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, mark.End));
            else
                merged.Add(mark);
        }
        return merged;
    }

    [GeneratedRegex(@"\S+")]
    private static partial Regex WordRegex();
}
