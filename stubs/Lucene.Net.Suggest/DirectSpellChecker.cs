// Stands in for Lucene.Net.Suggest (namespace Lucene.Net.Search.Spell), which the package registry
// does not serve: only what Dorvitix's SpellSuggester calls.
using Lucene.Net.Index;

namespace Lucene.Net.Search.Spell;

public enum SuggestMode
{
    /// <summary>Suggests only for a word that the index does not hold.</summary>
    SUGGEST_WHEN_NOT_IN_INDEX
}

public sealed class SuggestWord
{
    public string String { get; set; } = "";
}

/// <summary>
/// Suggests indexed terms of the query term's field that lie within MaxEdits Levenshtein edits of it.
/// </summary>
public sealed class DirectSpellChecker
{
    public int MaxEdits { get; set; } = 2;
    public int MinPrefix { get; set; } = 1;
    public int MinQueryLength { get; set; } = 4;
    public int MaxInspections { get; set; } = 5;
    public float Accuracy { get; set; } = 0.5f;
    public float ThresholdFrequency { get; set; }
    public float MaxQueryFrequency { get; set; } = 0.01f;

    /// <summary>
    /// Terms sharing the first MinPrefix characters, with similarity (1 - edits / shorter length) of
    /// at least Accuracy and a document frequency of at least ThresholdFrequency; closest first, then
    /// most frequent.
    /// </summary>
    public SuggestWord[] SuggestSimilar(Term term, int numSug, IndexReader reader, SuggestMode mode)
    {
        var word = term.Text;
        if (word.Length < MinQueryLength || reader.DocFreq(term) > 0)
            return [];
        var terms = MultiFields.GetTerms(reader, term.Field);
        if (terms == null)
            return [];
        var prefix = word[..Math.Min(MinPrefix, word.Length)];
        var found = new List<(string Text, int Edits, int Frequency)>();
        var termsEnum = terms.GetEnumerator();
        while (termsEnum.MoveNext())
        {
            var candidate = termsEnum.Term.Utf8ToString();
            if (!candidate.StartsWith(prefix, StringComparison.Ordinal) || Math.Abs(candidate.Length - word.Length) > MaxEdits)
                continue;
            var edits = Distance(word, candidate);
            if (edits == 0 || edits > MaxEdits || termsEnum.DocFreq < ThresholdFrequency)
                continue;
            if (1f - (float)edits / Math.Min(word.Length, candidate.Length) < Accuracy)
                continue;
            found.Add((candidate, edits, termsEnum.DocFreq));
        }
        return found.OrderBy(item => item.Edits).ThenByDescending(item => item.Frequency).ThenBy(item => item.Text, StringComparer.Ordinal)
            .Take(numSug).Select(item => new SuggestWord { String = item.Text }).ToArray();
    }

    private static int Distance(string a, string b)
    {
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[b.Length];
    }
}
