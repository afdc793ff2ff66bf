using System.Globalization;
using System.Text.RegularExpressions;
using Dorvitix.Core.Persian;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Support;
using Lucene.Net.Util;

namespace Dorvitix.Core.Search;

// Builds the search query of one keyword as its own clause, holding every step below and the
// fields that may answer for it.
public static partial class KeywordQuery
{
    public const string TitleField = "title_exact";

    // Step weights, strongest first.
    public static class Steps
    {
        public const float TitleExact = 1000;  // "Z A" as a phrase, in the title
        public const float TextExact = 600;    // "Z A" as a phrase, in the headings and bodies
        public const float TitleAll = 300;     // every untyped word of "Z A", in one title
        public const float TitleNear = 250;    // "Z" near "A" in the title, in either order
        public const float TextNear = 200;     // the same across one text's bodies
        public const float TextClose = 100;    // "Z" near "A" within a heading, bodies together
        public const float TitleWord = 50;     // any word of "A" as typed, in the title
    }

    // Positions within this many of one another still count as near, so the words of a
    // keyword may sit a few apart or be transposed.
    private const int CloseSlop = 12;
    private const int NearSlop = 3;
    private const int EzafeSlots = 3;    // optional کسرهٔ اضافه joins per keyword, see EzafeVariants
    private const int ArticlePhrases = 6; // phrase forms per clause, see ArticleVariants

    // The query text of a keyword: normalized, kasra ezafe removed, one space between words.
    public static string KeywordPhrase(string term) => WithoutEzafe(PersianNormalizer.Normalize(term));

    private static readonly CultureInfo Fa = CultureInfo.GetCultureInfo("fa-IR");

    [GeneratedRegex(@"(\S*ه)\s+ی(?=\s|$)")]
    private static partial Regex Ezafe();

    // Drops a detached ی after a word ending in ه and collapses whitespace to single spaces.
    public static string WithoutEzafe(string text) => Spaces().Replace(Ezafe().Replace(text, "$1"), " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // Words an ezafe may have joined across a boundary; only the first EzafeSlots boundaries of a
    // phrase expand, bounding the cross product to 2^EzafeSlots variants.
    public static IReadOnlyList<string> EzafeVariants(string phrase)
    {
        // Empty entries are dropped, so runs of spaces never produce empty words or extra join
        // points.
        var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The last word is never a slot, because an ezafe only joins a word to a following one.
        var slots = words[..Math.Max(0, words.Length - 1)]
            .Select((word, index) => (word, index))
            .Where(item => item.word.EndsWith('ه'))
            .Select(item => item.index)
            .Take(EzafeSlots)
            .ToList();

        var variants = new List<string>();
        // Each bit of the mask toggles one slot, so with 3 slots the loop yields 8 variants, and
        // mask 0 is the phrase unchanged.
        for (var mask = 0; mask < 1 << slots.Count; mask++)
        {
            variants.Add(string.Join(' ', words.Select((word, index) =>
            {
                // IndexOf over at most EzafeSlots entries, so the lookup stays cheap.
                var slot = slots.IndexOf(index);
                // Re-inserts the detached ی that WithoutEzafe removed, as a separate word after
                // the ه.
                return slot >= 0 && (mask & (1 << slot)) != 0 ? word + " ی" : word;
            })));
        }

        return variants;
    }

    public static IReadOnlyList<string> ArticleAlternatives(string word)
    {
        var article = WordForms.ArticleForm(word);
        // The articled form, when there is one, comes last, and callers rely on this through [^1].
        return article is null ? [word] : [word, article];
    }

    // The phrase as written, then one form per articled word, up to a small number of forms.
    public static IReadOnlyList<string> ArticleVariants(string phrase)
    {
        var words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The unchanged phrase is always first, so it is present even when no word has an article
        // form.
        var variants = new List<string> { string.Join(' ', words) };
        for (var position = 0; position < words.Length; position++)
        {
            var article = WordForms.ArticleForm(words[position]);
            // The check runs before the Add, so the list can reach ArticlePhrases + 1 forms (the
            // written phrase plus six).
            if (article == null || variants.Count > ArticlePhrases)
            {
                continue;
            }

            // Copies the loop variable so the lambda sees this position and not a later one.
            var at = position;
            variants.Add(string.Join(' ', words.Select((other, index) => index == at ? article : other)));
        }

        return variants;
    }

    // The weight a keyword's position gives its steps: typed keywords count double, secondary
    // ones half. The steps and their weights, strongest first:
    //   1000 "Z A" as a phrase, in the title          250 "Z" near "A" in the title, either order
    //    600 ... in the headings and bodies           200 ... across one text's bodies
    //    300 every untyped word of it, in one title   100 ... within a heading, bodies together
    //                                                  50 any word of "A" as typed, in the title
    public enum Role
    {
        Primary,
        Typed,
        Secondary,
    }

    // One keyword: every word required across text and title, then the weighted steps; the
    // phrase steps only when the keyword has more than one word. Exact-phrase clauses go to
    // `named` unless the keyword is secondary, and the keyword's terms go to `highlight`.
    public static Query Build(string term, string text, Role role, List<Query>? named, HighlightSpec? highlight)
    {
        var phrase = KeywordPhrase(term);
        // For example, TitleExact gives 2000 for a typed keyword, 1000 for a primary one and 500
        // for a secondary one.
        var scale = role switch { Role.Typed => 2f, Role.Secondary => 0.5f, _ => 1f };
        if (highlight is not null)
        {
            highlight.AddTerms(QueryBuilder.Tokens(text, phrase));
            foreach (var word in ArticledWords(phrase))
            {
                // Marked as "so" as well as "so the" so a heading or bold match highlights a
                // body that only has the articled form.
                highlight.AddTerms(QueryBuilder.Tokens(text, ArticleAlternatives(word)[^1]));
            }
        }

        var keyword = new BooleanQuery();
        // With no boost, these required clauses act only as a filter on every word; the step
        // weights below set the score.
        foreach (var step in EveryWord(phrase, [text, TitleField], scale))
        {
            keyword.Add(step, Occur.MUST);
        }

        // A title-only copy of the required words, scored as one constant step.
        keyword.Add(Step(AllOf(EveryWord(phrase, [TitleField])), Steps.TitleAll * scale), Occur.SHOULD);

        // Single-word keywords stop at the steps above.
        var words = PersianTokenizer.Tokenize(phrase).Distinct(StringComparer.Ordinal).ToArray();
        if (words.Length > 1)
        {
            foreach (var word in words)
            {
                keyword.Add(
                    Step(AnyTerm(TitleField, string.Join(' ', ArticleAlternatives(word))), Steps.TitleWord * scale),
                    Occur.SHOULD);
            }

            var titlePhrases = AnyOf(ExactPhraseClauses(TitleField, phrase));
            var textPhrases = AnyOf(ExactPhraseClauses(text, phrase));
            keyword.Add(Step(titlePhrases, Steps.TitleExact * scale), Occur.SHOULD);
            keyword.Add(Step(textPhrases, Steps.TextExact * scale), Occur.SHOULD);
            // Secondary keywords keep their phrase steps but do not add them to the named clauses.
            if (role != Role.Secondary && named is not null)
            {
                named.Add(titlePhrases);
                named.Add(textPhrases);
            }

            keyword.Add(Step(NearPhrase(TitleField, phrase, NearSlop), Steps.TitleNear * scale), Occur.SHOULD);
            keyword.Add(Step(NearPhrase(text, phrase, NearSlop), Steps.TextNear * scale), Occur.SHOULD);
            // This is the same phrase as TextNear with a wider slop, so the closer match also
            // satisfies this step and both weights add up.
            keyword.Add(Step(NearPhrase(text, phrase, CloseSlop), Steps.TextClose * scale), Occur.SHOULD);
        }

        return keyword;
    }

    // The exact phrase of a term with more than one word, in the text or the title, for use as
    // a required match. Null when there is nothing exact to require, so callers keep the query
    // untouched.
    public static Query? ExactPhraseFilter(string term, string text)
    {
        var phrase = KeywordPhrase(term);
        // Measured on tokens rather than spaces, so a single word with punctuation still counts as
        // one.
        if (PersianTokenizer.Tokenize(phrase).Length < 2)
        {
            return null;
        }

        return AnyOf([.. ExactPhraseClauses(text, phrase), .. ExactPhraseClauses(TitleField, phrase)]);
    }

    // One exact phrase query per ezafe variant of the phrase.
    public static List<Query> ExactPhraseClauses(string field, string phrase)
    {
        return EzafeVariants(phrase)
            .Select(variant => QueryBuilder.MatchPhrase(field, QueryBuilder.Tokens(field, variant), 0, 1f))
            .OfType<Query>()
            .ToList();
    }

    public static Query AnyOf(IReadOnlyList<Query> clauses)
    {
        // A single clause is returned unwrapped so no extra Boolean layer is added.
        if (clauses.Count == 1)
        {
            return clauses[0];
        }

        // Needs at least one clause to match, even when this query is nested under MUST clauses.
        var query = new BooleanQuery { MinimumNumberShouldMatch = 1 };
        foreach (var clause in clauses)
        {
            query.Add(clause, Occur.SHOULD);
        }

        return query;
    }

    private static Query AllOf(IReadOnlyList<Query> clauses)
    {
        if (clauses.Count == 1)
        {
            return clauses[0];
        }

        var query = new BooleanQuery();
        foreach (var clause in clauses)
        {
            query.Add(clause, Occur.MUST);
        }

        return query;
    }

    // Wrapped so the whole step contributes once, at its boosted weight, however many of its
    // parts match.
    private static Query Step(Query filter, float boost) => new ConstantScoreQuery(filter) { Boost = boost };

    // The phrase and its articled forms, each matched within the given slop.
    private static Query NearPhrase(string field, string phrase, int slop)
    {
        return AnyOf(ArticleVariants(phrase)
            .Select(variant => QueryBuilder.MatchPhrase(field, QueryBuilder.Tokens(field, variant), slop, 1f))
            .OfType<Query>()
            .ToList());
    }

    // The normalized, lower-cased words of one phrase item, split at every character that is
    // neither a letter nor a digit.
    private static string[] ItemWords(string item)
    {
        // Lower-cases with the fa-IR culture, so casing does not depend on the culture of the
        // current thread.
        return NotLetterDigit().Split(PersianNormalizer.Normalize(item).ToLower(Fa))
            .Where(word => word.Length > 0)
            .ToArray();
    }

    private static List<string> ArticledWords(string phrase)
    {
        return phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(ItemWords)
            .Where(words => words.Length == 1 && WordForms.ArticleForm(words[0]) != null)
            .Select(words => words[0])
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NotLetterDigit();

    [GeneratedRegex(@"[\p{L}\p{N}]")]
    private static partial Regex LetterOrDigit();

    // One clause requiring every word that carries no article, and one per articled word that
    // matches either its plain or its articled form.
    private static List<Query> EveryWord(string phrase, string[] fields, float? boost = null)
    {
        var articled = ArticledWords(phrase);
        if (articled.Count == 0)
        {
            return [CrossFields(phrase, fields, all: true, boost)];
        }

        var clauses = new List<Query>();
        var rest = string.Join(' ', phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(item =>
            {
                var words = ItemWords(item);
                return words.Length != 1 || !articled.Contains(words[0]);
            }));
        // The rest may be only punctuation, and in that case no clause is added for it.
        if (LetterOrDigit().IsMatch(rest))
        {
            clauses.Add(CrossFields(rest, fields, all: true, boost));
        }

        clauses.AddRange(articled.Select(word =>
            CrossFields(string.Join(' ', ArticleAlternatives(word)), fields, all: false, boost)));

        return clauses;
    }

    private static Query CrossFields(string text, string[] fields, bool all, float? boost)
    {
        // One term across several fields is blended, so it counts as one match however many
        // of the fields hold it.
        Query PerTerm(string term) => fields.Length == 1
            ? new TermQuery(new Term(fields[0], term))
            : new BlendedTermQuery(fields, term);

        var tokens = QueryBuilder.Tokens(fields[0], text);
        // When there are no tokens the result is an empty BooleanQuery, which matches nothing.
        if (tokens.Count == 0)
        {
            return new BooleanQuery();
        }

        Query eachWord;
        if (tokens.Count == 1)
        {
            eachWord = PerTerm(tokens[0].Term);
        }
        else
        {
            var words = new BooleanQuery();
            if (!all)
            {
                // At least one of the SHOULD words must match, since this query may be the only
                // one present.
                words.MinimumNumberShouldMatch = 1;
            }

            foreach (var token in tokens)
            {
                words.Add(PerTerm(token.Term), all ? Occur.MUST : Occur.SHOULD);
            }

            eachWord = words;
        }

        if (boost.HasValue)
        {
            // A single-term query takes the boost directly, without a wrapper.
            eachWord.Boost = boost.Value;
        }

        return eachWord;
    }

    private static Query AnyTerm(string field, string text)
    {
        return AnyOf(QueryBuilder.Tokens(field, text).Select(token => (Query)new TermQuery(new Term(field, token.Term))).ToList());
    }

    // One term over several fields, scored as a disjunction by max with the document
    // frequencies of the fields blended, so a term in a rare field does not outweigh the same
    // term in a common one.
    internal sealed class BlendedTermQuery : Query
    {
        private readonly Term[] _terms;

        public BlendedTermQuery(string[] fields, string text)
        {
            _terms = fields.Select(field => new Term(field, text)).ToArray();
        }

        public override Query? Rewrite(IndexReader reader)
        {
            var context = reader.Context;
            var contexts = _terms.Select(term => TermContext.Build(context, term)).ToArray();
            // The tie-breaker is 0, so only the best field scores.
            var disjuncts = new DisjunctionMaxQuery(0) { Boost = Boost };
            // Takes the largest df of any field as the shared document frequency, so every field
            // scores as if the term were as common as it is there.
            var maxDocFreq = contexts.Max(c => c.DocFreq);

            if (maxDocFreq == 0)
            {
                // Nothing matches: plain term queries, same as dismax over absent terms.
                foreach (var term in _terms)
                {
                    disjuncts.Add(new TermQuery(term));
                }

                return disjuncts;
            }

            // The summed total term frequencies bound the blended document frequency.
            var sumTotalTermFreq = long.MaxValue;
            for (var i = 0; i < _terms.Length; i++)
            {
                // A -1 from any field makes the total unknown, and it stays -1 from then on.
                if (sumTotalTermFreq != -1 && contexts[i].TotalTermFreq != -1)
                {
                    sumTotalTermFreq = Math.Min(sumTotalTermFreq, reader.GetSumTotalTermFreq(_terms[i].Field));
                }
                else
                {
                    sumTotalTermFreq = -1;
                }
            }

            var denominator = reader.MaxDoc;
            if (sumTotalTermFreq != -1 && denominator > sumTotalTermFreq)
            {
                // A field can hold fewer term occurrences than there are documents, and the lower
                // of the two limits the df.
                denominator = (int)sumTotalTermFreq;
            }

            var docFreq = (int)Math.Min(denominator, maxDocFreq);
            for (var i = 0; i < _terms.Length; i++)
            {
                var termQuery = contexts[i].DocFreq == 0
                    ? new TermQuery(_terms[i])
                    : new TermQuery(_terms[i], WithDocFreq(context, contexts[i], Math.Min(
                        reader.GetDocCount(_terms[i].Field), docFreq)));
                disjuncts.Add(termQuery);
            }

            return disjuncts;
        }

        // Rebuilds a term's statistics with the given document frequency, registered on its
        // first segment.
        private static TermContext WithDocFreq(IndexReaderContext top, TermContext context, int docFreq)
        {
            // The totalTermFreq is raised to at least docFreq, since every matching document holds
            // the term at least once.
            var totalTermFreq = context.TotalTermFreq < 0 ? -1 : Math.Max(context.TotalTermFreq, docFreq);
            var merged = new TermContext(top);
            for (var ord = 0; ord < top.Leaves.Count; ord++)
            {
                var state = context.Get(ord);
                if (state != null)
                {
                    // All the statistics go on the first segment found, and later segments get
                    // zero, so the sums come to the blended values exactly once.
                    merged.Register(state, ord, docFreq, totalTermFreq);
                    docFreq = 0;
                    totalTermFreq = totalTermFreq < 0 ? -1 : 0;
                }
            }

            return merged;
        }

        public override string ToString(string? field)
        {
            return "blended(" + string.Join(" ", _terms) + ")" + ToStringUtils.Boost(Boost);
        }

        public override bool Equals(object? obj)
        {
            return obj is BlendedTermQuery other
                   && Boost == other.Boost
                   && _terms.SequenceEqual(other._terms);
        }

        public override int GetHashCode()
        {
            return _terms.Aggregate(Boost.GetHashCode(), (hash, term) => HashCode.Combine(hash, term));
        }
    }
}
