using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Spell;

namespace Dorvitix.Core.Search;

public static class SpellSuggester
{
    private const int MinLength = 3;
    private const int MaxShingle = 3;

    public static string? Suggest(IndexSearcher searcher, string query, string field)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        // Only the text of each token is kept, not its position.
        var tokens = QueryBuilder.Tokens(field, query).Select(token => token.Term).ToList();
        if (tokens.Count == 0)
            return null;

        var reader = searcher.IndexReader;
        var checker = new DirectSpellChecker
        {
            MaxEdits = 2,
            MinPrefix = 1,
            MinQueryLength = MinLength,
            MaxInspections = 5,
            Accuracy = 0.5f,
            ThresholdFrequency = 0f,
            MaxQueryFrequency = 0.01f
        };

        var corrections = new Dictionary<string, string[]>(StringComparer.Ordinal);
        string[] SuggestCorrections(string word)
        {
            // Results are cached per word, so a word seen alone and again inside several runs is
            // looked up once. Words shorter than MinLength, or already in the index, get no
            // options.
            if (!corrections.TryGetValue(word, out var cached))
                corrections[word] = cached = word.Length >= MinLength && reader.DocFreq(new Term(field, word)) == 0
                    ? checker.SuggestSimilar(new Term(field, word), 5, reader, SuggestMode.SUGGEST_WHEN_NOT_IN_INDEX).Select(option => option.String).ToArray()
                    : Array.Empty<string>();

            return cached;
        }

        var parts = new List<string>();
        for (var i = 0; i < tokens.Count; i++)
        {
            // Each word is replaced by its best single-word option, or kept as typed when it has
            // none, unless a run starting at it yields a phrase.
            var single = SuggestCorrections(tokens[i]);
            var part = single.Length > 0 ? single[0] : tokens[i];
            var covered = 1;

            // A run of common misspelled words must be seen together: "نجربت بد" forms no
            // phrase, yet its corrections form "تجربه بد", which must win. The longest run that
            // yields a phrase replaces all of its words.
            for (var size = 2; size <= MaxShingle && i + size <= tokens.Count; size++)
            {
                var run = tokens.GetRange(i, size);
                // A run that already occurs as a phrase in the index, or is under MinLength
                // characters with its spaces, needs no correction.
                if (string.Join(' ', run).Length < MinLength || PhraseCount(searcher, field, run) > 0)
                    continue;

                var best = RunOption(searcher, field, run, SuggestCorrections);
                if (best != null)
                    (part, covered) = (best, size);
            }
            parts.Add(part);
            i += covered - 1;
        }

        // A query with nothing to correct gets no suggestion.
        return parts.SequenceEqual(tokens) ? null : string.Join(' ', parts);
    }

    // Prefers, word by word, the nearest option, picking from the phrases the index
    // actually contains.
    private static string? RunOption(IndexSearcher searcher, string field, List<string> run, Func<string, string[]> options)
    {
        var original = string.Join(' ', run);

        // The seed list holds one empty prefix, so the first word's choices each start a
        // combination. The count is the product of the choice counts: three words with five
        // options each give 125 phrase searches.
        var combinations = (IEnumerable<List<string>>)new[] { new List<string>() };
        var hasOptions = false;
        foreach (var word in run)
        {
            // Offering the typed word again is pointless when the index has no term for it:
            // it could never end up in a phrase.
            var choices = options(word);
            hasOptions |= choices.Length > 0;
            if (choices.Length == 0)
                choices = new[] { word };

            combinations = combinations.SelectMany(prefix => choices.Select(choice => prefix.Append(choice).ToList())).ToList();
        }

        // When no word in the run has an option, every combination equals the typed run, which is
        // already known to form no phrase.
        if (!hasOptions)
            return null;

        string? best = null;
        float bestSimilarity = 0;
        var bestCount = 0;
        foreach (var candidate in combinations)
        {
            var joined = string.Join(' ', candidate);
            // Candidates must keep the run's first character, matching the spell checker's
            // MinPrefix of 1.
            if (joined.Length == 0 || joined[0] != original[0])
                continue;

            var distance = Distance(original, joined);
            if (distance > 2)
                continue;

            // For example, "abcd" against "abed" has distance 1 and shorter length 4, giving 0.75.
            var similarity = 1f - (float)distance / Math.Min(original.Length, joined.Length);
            if (similarity < 0.5f)
                continue;

            var count = PhraseCount(searcher, field, candidate);
            if (count == 0)
                continue;

            // Higher similarity wins, and a tie goes to the phrase with more hits; an equal count
            // keeps the earlier candidate.
            if (best == null || similarity > bestSimilarity || similarity == bestSimilarity && count > bestCount)
                (best, bestSimilarity, bestCount) = (joined, similarity, count);
        }

        return best;
    }

    private static int PhraseCount(IndexSearcher searcher, string field, IReadOnlyList<string> words)
    {
        var phrase = new PhraseQuery();
        foreach (var word in words)
            phrase.Add(new Term(field, word));

        var collector = new TotalHitCountCollector();
        searcher.Search(phrase, collector);
        return collector.TotalHits;
    }

    // Levenshtein distance, counting a swap of adjacent characters as one edit.
    private static int Distance(string a, string b)
    {
        var rows = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++)
            rows[i, 0] = i;

        for (var j = 0; j <= b.Length; j++)
            rows[0, j] = j;

        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                var substitution = a[i - 1] == b[j - 1] ? 0 : 1;
                rows[i, j] = Math.Min(Math.Min(rows[i - 1, j] + 1, rows[i, j - 1] + 1), rows[i - 1, j - 1] + substitution);
                // A swap of the last two characters costs one edit from two rows back, so "ab" to
                // "ba" is 1, not 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    rows[i, j] = Math.Min(rows[i, j], rows[i - 2, j - 2] + 1);
            }
        }

        return rows[a.Length, b.Length];
    }
}
