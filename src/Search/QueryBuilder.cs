using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Spans;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;

namespace Dorvitix.Core.Search;

/// <summary>
/// Turns a search request into a scored query, a non-scoring filter, exact-phrase queries and
/// highlight terms, all against the same analyzed "_exact" fields.
/// </summary>
public static class QueryBuilder
{
    /// <summary>
    /// Any narrowed scope searches "content"; only SearchScope.Document searches "body". The "_exact"
    /// suffix is appended by callers.
    /// </summary>
    public static string TextField(SearchScope scope) => scope != SearchScope.Document ? "content" : "body";

    public static BuiltQuery Build(SearchRequest request, string leaderId, BookFilter? books = null)
    {
        var exact = TextField(request.Scope) + "_exact";
        List<Query> named = [];
        var highlight = new HighlightSpec();
        Query scored = request.Mode == SearchMode.Advanced
            ? Advanced(request, exact, named, highlight)
            : Lexical(request, exact, named, highlight);
        // ExactAnywhere is built only outside advanced mode. A null books argument falls back to
        // BookFilter.None, so Filters never sees null.
        return new() { Scored = scored, Filter = Filters(request, leaderId, books ?? BookFilter.None), ExactPhrase = named, Highlight = highlight, ExactAnywhere = request.Mode != SearchMode.Advanced ? ExactAnywhere(request, exact) : null };
    }

    /// <summary>Exact-anywhere disjunction over the main query and the query's typed variant, when they differ.</summary>
    private static Query? ExactAnywhere(SearchRequest request, string exact)
    {
        // An empty query and a missing typed variant both become "" and are dropped here, so with
        // neither present the result is null rather than an empty disjunction.
        var variants = new[] { request.Query, TypedQueryVariant(request) ?? "" }.Where(term => term.Length > 0)
            .Select(term => KeywordQuery.ExactPhraseFilter(term, exact)).OfType<Query>().ToList();
        return variants.Count == 0 ? null : KeywordQuery.AnyOf(variants);
    }

    /// <summary>
    /// In both date orders, hasDate_sort descending comes first so dated documents precede undated
    /// ones. Score breaks remaining ties. The default ordering puts relevance first and uses
    /// newest-first date only for ties.
    /// </summary>
    public static Sort BuildSort(SearchRequest request) => request.Sort switch
    {
        SearchSort.DateDesc => new Sort(new SortField("hasDate_sort", SortFieldType.INT64, reverse: true), new SortField("dateGregorian_sort", SortFieldType.INT64, reverse: true), SortField.FIELD_SCORE),
        SearchSort.DateAsc => new Sort(new SortField("hasDate_sort", SortFieldType.INT64, reverse: true), new SortField("dateGregorian_sort", SortFieldType.INT64), SortField.FIELD_SCORE),
        SearchSort.Title => new Sort(new SortField("title_raw", SortFieldType.STRING), SortField.FIELD_SCORE),
        _ => new Sort(SortField.FIELD_SCORE, new SortField("hasDate_sort", SortFieldType.INT64, reverse: true), new SortField("dateGregorian_sort", SortFieldType.INT64, reverse: true)),
    };

    /// <summary>
    /// Terms for highlighting or display, deduplicated ordinally with first-occurrence order kept.
    /// </summary>
    public static IReadOnlyList<string> PositiveTerms(SearchRequest request)
    {
        var typedVariant = TypedQueryVariant(request);
        List<string> result = [];
        if (request.Mode == SearchMode.Advanced)
        {
            var (phrases, words) = AdvancedLogic.PositiveTerms(AdvancedLogic.RequestGroups(request.Advanced, request.AdvancedTranslated).Groups);
            result.AddRange(phrases);
            result.AddRange(words);
            // In advanced mode the typed variant is added whole but not tokenized.
            if (typedVariant is not null)
                result.Add(typedVariant);
        }
        else
        {
            result.AddRange(PersianTokenizer.Tokenize(request.Query));
            foreach (var clause in request.Clauses)
                result.AddRange(PersianTokenizer.Tokenize(clause.Term));
            if (typedVariant is not null)
            {
                result.Add(typedVariant);
                // In lexical mode the typed variant is added both as one string and as its tokens,
                // so phrase and single-word highlighting can both find it.
                result.AddRange(PersianTokenizer.Tokenize(typedVariant));
            }
        }
        return result.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The normalized display text for a non-Persian query, or null when none applies
    /// (Persian display, nothing typed, or the typing is just an unshaped copy of the query).</summary>
    public static string? TypedQueryVariant(SearchRequest request)
    {
        var locale = request.SearchLocale;
        // A null, empty or "fa" locale never yields a variant.
        if (string.IsNullOrEmpty(locale) || locale == "fa")
            return null;
        var displayed = PersianNormalizer.Normalize(request.SearchDisplayQuery ?? "");
        // Comparing the normalized display text with the query drops display text that differs
        // only before normalization.
        if (displayed.Length == 0 || displayed == request.Query)
            return null;
        // A display string that tokenizes to nothing, such as punctuation only, is treated as
        // absent.
        return PersianTokenizer.Tokenize(displayed).Length == 0 ? null : displayed;
    }

    public static string Describe(Query query) => query.ToString() ?? "";

    // ---- Lexical: every entered term required; each term matched as typed and as written ----

    /// <summary>Groups of terms: the plain query plus the clauses — a clause with OR opens a new group,
    /// otherwise it joins the previous one ("a OR b c" = a | (b AND c)). Within a group the terms are ANDed;
    /// at least one group, or the typed-text variant when present, must match.</summary>
    private static Query Lexical(SearchRequest request, string exact, List<Query> named, HighlightSpec highlight)
    {
        // MinimumNumberShouldMatch = 1 makes the SHOULD groups a true OR. With no groups and no
        // typed variant the query is an empty BooleanQuery, which matches nothing.
        BooleanQuery outer = new() { MinimumNumberShouldMatch = 1 };
        foreach (var group in LogicalGroups(request))
        {
            BooleanQuery and = new();
            for (var index = 0; index < group.Count; index++)
                and.Add(KeywordQuery.Build(group[index], exact, index == 0 && group[index] == request.Query ? KeywordQuery.Role.Primary : KeywordQuery.Role.Secondary, named, highlight), Occur.MUST);
            outer.Add(and, Occur.SHOULD);
        }
        var typedVariant = TypedQueryVariant(request);
        if (typedVariant is not null)
            outer.Add(KeywordQuery.Build(typedVariant, exact, KeywordQuery.Role.Typed, named, highlight), Occur.SHOULD);
        return outer;
    }

    private static List<List<string>> LogicalGroups(SearchRequest request)
    {
        List<List<string>> groups = [];
        if (request.Query.Length > 0)
            groups.Add([request.Query]);
        foreach (var clause in request.Clauses.Where(item => item.Term.Length > 0))
        {
            // A leading clause starts a group even when it is AND, because there is nothing yet to
            // join it to. For example, an empty query with clauses "b" (AND) and "c" (OR) gives
            // [[b],[c]].
            if (groups.Count == 0 || clause.Operator == SearchOperator.Or)
                groups.Add([clause.Term]);
            else
                groups[^1].Add(clause.Term);
        }
        return groups;
    }

    // ---- Advanced query box: boolean tree of groups; every row also matches its title ----

    private static Query Advanced(SearchRequest request, string exact, List<Query> named, HighlightSpec highlight)
    {
        var flexible = request.Advanced?.Flexibility.PrefixSuffix ?? false;
        var (groups, booleanOperator) = AdvancedLogic.RequestGroups(request.Advanced, request.AdvancedTranslated);
        var tree = AdvancedLogic.Tree(groups, booleanOperator);
        // A cap on how many forms each word may expand to, shared among the words of exact rows.
        var typedWords = tree.Groups.SelectMany(group => group.Positive.Concat(group.Negative))
            .Where(row => row.Type == AdvancedRowType.Exact)
            .Sum(row => WordForms.TypedWords(row.Text).Length + WordForms.TypedWords(row.Translated ?? "").Length);
        // Words of exact rows share a budget of about 400 expansions, with a floor of 16 per word.
        // For example, 10 words give 40 each, and 50 words give max(16, 8) = 16. Math.Max(1, …)
        // guards against division by zero when there are no exact rows.
        var formsPerWord = Math.Max(16, 400 / Math.Max(1, typedWords));
        List<Query> groupQueries = [];
        foreach (var group in tree.Groups)
        {
            BooleanQuery groupQuery = new();
            if (group.Positive.Count > 0)
            {
                if (group.Operator == BooleanOperator.And)
                {
                    foreach (var row in group.Positive)
                        groupQuery.Add(RowInTextOrTitle(exact, row, flexible, formsPerWord, named, highlight), Occur.MUST);
                }
                else
                {
                    BooleanQuery anyOf = new() { MinimumNumberShouldMatch = 1 };
                    foreach (var row in group.Positive)
                        anyOf.Add(RowInTextOrTitle(exact, row, flexible, formsPerWord, named, highlight), Occur.SHOULD);
                    groupQuery.Add(anyOf, Occur.MUST);
                }
            }
            else
                groupQuery.Add(new MatchAllDocsQuery(), Occur.MUST);
            foreach (var row in group.Negative)
                groupQuery.Add(RowInTextOrTitle(exact, new AdvancedRow { Type = AdvancedRowType.Any, Text = row.Text, Translated = row.Translated }, flexible, formsPerWord, null, null), Occur.MUST_NOT);
            groupQueries.Add(groupQuery);
        }
        if (groupQueries.Count == 0)
            return new BooleanQuery();
        BooleanQuery outer = new();
        if (booleanOperator == BooleanOperator.And)
        {
            foreach (var groupQuery in groupQueries)
                outer.Add(groupQuery, Occur.MUST);
        }
        else
        {
            outer.MinimumNumberShouldMatch = 1;
            foreach (var groupQuery in groupQueries)
                outer.Add(groupQuery, Occur.SHOULD);
        }
        return outer;
    }

    /// <summary>A row matches in the body text or in the title — "every row matches body or title".</summary>
    private static Query RowInTextOrTitle(string exact, AdvancedRow row, bool flexible, int formsPerWord, List<Query>? named, HighlightSpec? highlight)
    {
        BooleanQuery either = new() { MinimumNumberShouldMatch = 1 };
        either.Add(RowClause(exact, row, flexible, formsPerWord, named, highlight), Occur.SHOULD);
        // Title matches pass a null highlight so that only body hits are highlighted. They do
        // still add to named.
        either.Add(RowClause(KeywordQuery.TitleField, row, flexible, formsPerWord, named, highlight: null), Occur.SHOULD);
        return either;
    }

    /// <summary>A row's term(s): an exact multi-word one is a gap-free phrase, an "all" one an AND of its words,
    /// any other an OR of its words; when the term has a translation either form matches.</summary>
    private static Query RowClause(string exact, AdvancedRow row, bool flexible, int formsPerWord, List<Query>? named, HighlightSpec? highlight)
    {
        List<Query> spellings = [];
        // Text and Translated are treated the same way. An empty translation has no words and is
        // skipped by the continue below.
        foreach (var text in new[] { row.Text, row.Translated ?? "" })
        {
            var words = WordForms.TypedWords(text);
            if (words.Length == 0)
                continue;
            if (row.Type == AdvancedRowType.Exact)
                spellings.Add(words.Length > 1
                    ? PhraseClause(exact, words, flexible, formsPerWord, named, highlight)
                    : WordClause(exact, words[0], flexible, highlight));
            else
            {
                List<Query> matchers = [.. words.Select(word => WordClause(exact, word, flexible, highlight))];
                if (matchers.Count == 1)
                    spellings.Add(matchers[0]);
                else
                {
                    BooleanQuery compound = new();
                    if (row.Type == AdvancedRowType.All)
                    {
                        foreach (var matcher in matchers)
                            compound.Add(matcher, Occur.MUST);
                    }
                    else
                    {
                        compound.MinimumNumberShouldMatch = 1;
                        foreach (var matcher in matchers)
                            compound.Add(matcher, Occur.SHOULD);
                    }
                    spellings.Add(compound);
                }
            }
        }
        // If both text and translation produce no words, spellings is empty and an empty
        // BooleanQuery is returned, which matches nothing.
        if (spellings.Count == 1)
            return spellings[0];
        BooleanQuery outer = new() { MinimumNumberShouldMatch = 1 };
        foreach (var spelling in spellings)
            outer.Add(spelling, Occur.SHOULD);
        return outer;
    }

    /// <summary>An exact multi-word phrase: gap-free and in order in the exact field; with flexibility,
    /// the words' written forms in the same order match as well.</summary>
    private static Query PhraseClause(string exact, string[] words, bool flexible, int formsPerWord, List<Query>? named, HighlightSpec? highlight)
    {
        var keywordPhrase = KeywordQuery.KeywordPhrase(string.Join(' ', words));
        // The ExactPhraseClauses are ORed together. This same query is recorded in named, so
        // exact-phrase reporting ignores the flexible alternative.
        var exactPhrase = KeywordQuery.AnyOf(KeywordQuery.ExactPhraseClauses(exact, keywordPhrase));
        named?.Add(exactPhrase);
        foreach (var variant in KeywordQuery.EzafeVariants(keywordPhrase))
            highlight?.AddPhrase(Tokens(exact, variant));
        if (!flexible)
            return exactPhrase;
        var flexiblePhrase = FlexiblePhraseSpan(exact, words, formsPerWord, highlight);
        // FlexiblePhraseSpan returns null for more than eight words, or when a word has no pattern
        // and no index parts. In that case only the exact phrase is used.
        if (flexiblePhrase is null)
            return exactPhrase;
        BooleanQuery phrase = new() { MinimumNumberShouldMatch = 1 };
        phrase.Add(exactPhrase, Occur.SHOULD);
        phrase.Add(flexiblePhrase, Occur.SHOULD);
        return phrase;
    }

    /// <summary>A single word: each of its article alternatives as a term or phrase, plus, with flexibility,
    /// a pattern over its written forms.</summary>
    private static Query WordClause(string exact, string word, bool flexible, HighlightSpec? highlight)
    {
        List<Query> spellings = [];
        foreach (var variant in KeywordQuery.ArticleAlternatives(word))
        {
            var tokens = Tokens(exact, variant);
            // A variant that analyzes to no tokens becomes an empty BooleanQuery, which matches
            // nothing, so the other alternatives in the AnyOf still decide.
            spellings.Add(MatchPhrase(exact, tokens, 0, 1f) ?? new BooleanQuery());
            if (tokens.Count == 1) highlight?.AddTerms(tokens); else highlight?.AddPhrase(tokens);
        }
        var pattern = flexible ? WordForms.FormsPattern(word) : null;
        if (pattern is not null)
        {
            spellings.Add(new RegexpQuery(new Term(exact, WordForms.ToAppTerm(pattern))));
            // The written forms the pattern finds are marked too, as in a flexible phrase.
            highlight?.AddPhrase([TokenTest.Pattern(WordForms.ToAppTerm(pattern), null)]);
        }
        return KeywordQuery.AnyOf(spellings);
    }

    /// <summary>A gap-free, in-order span over each word's written forms (or its index parts);
    /// null for no words or more than eight.</summary>
    private static SpanQuery? FlexiblePhraseSpan(string exact, string[] words, int formsPerWord, HighlightSpec? highlight)
    {
        // Phrases are capped at eight words to bound span expansion. Each regexp word may expand
        // to up to formsPerWord terms.
        if (words.Length is > 8 or 0)
            return null;
        List<SpanQuery> parts = [];
        List<TokenTest> consumedTokens = [];
        foreach (var word in words)
        {
            var pattern = WordForms.FormsPattern(word);
            if (pattern is not null)
            {
                var term = WordForms.ToAppTerm(pattern);
                // The top-terms rewrite keeps at most formsPerWord matching forms per word and
                // drops the rest, so rare forms beyond the cap are not matched.
                parts.Add(new SpanMultiTermQueryWrapper<RegexpQuery>(new RegexpQuery(new Term(exact, term))) { MultiTermRewriteMethod = new SpanMultiTermQueryWrapper<RegexpQuery>.TopTermsSpanBooleanQueryRewrite(formsPerWord) });
                consumedTokens.Add(TokenTest.Pattern(term, null));
            }
            else
            {
                var variants = WordForms.IndexParts(word).Select(WordForms.ToAppTerm).ToArray();
                // A word with neither a pattern nor index parts makes the whole flexible span
                // impossible.
                if (variants.Length == 0) return null;
                consumedTokens.AddRange(variants.Select(TokenTest.Term));
                // A word indexed as several parts must match those parts adjacent and in order
                // (slop 0), nested inside the outer span.
                parts.Add(variants.Length == 1 ? new SpanTermQuery(new Term(exact, variants[0])) : new SpanNearQuery(variants.Select(part => (SpanQuery)new SpanTermQuery(new Term(exact, part))).ToArray(), 0, true));
            }
        }
        highlight?.AddPhrase(consumedTokens);
        return parts.Count == 1 ? parts[0] : new SpanNearQuery(parts.ToArray(), 0, true);
    }

    private static Query Filters(SearchRequest request, string leaderId, BookFilter books)
    {
        BooleanQuery outer = new();
        // The leader restriction is always applied, whatever else the filter contains.
        outer.Add(new TermQuery(new Term("leaderId", leaderId)), Occur.MUST);

        if (request.Scope != SearchScope.Document)
            outer.Add(new TermQuery(new Term("scope", request.Scope == SearchScope.Paragraph ? "paragraph" : "sentence")), Occur.MUST);

        if (books.Only is not null)
        {
            BooleanQuery only = new();
            foreach (var category in books.Only)
                only.Add(new TermQuery(new Term("category", category)), Occur.SHOULD);
            outer.Add(only, Occur.MUST);
            // A whitelist of categories is applied with the date range and speech ids below; its
            // excluded-category list is empty.
        }
        if (DateFilter(request) is { } dateRange)
            outer.Add(dateRange, Occur.MUST);
        foreach (var category in books.Exclude)
            outer.Add(new TermQuery(new Term("category", category)), Occur.MUST_NOT);
        if (request.OnlySpeechIds is { } speeches)
            outer.Add(speeches.Count > 0 ? new ConstantScoreQuery(new FieldCacheTermsFilter("speechId_dv", speeches.ToArray())) : new BooleanQuery(), Occur.MUST);
        return outer;
    }

    private static Query? DateFilter(SearchRequest request)
    {
        var from = SearchIndexWriter.ToSortableDate(request.DateFrom);
        var to = SearchIndexWriter.ToSortableDate(request.DateTo);
        // A 0 from ToSortableDate means no bound on that side. The range is inclusive at both
        // ends, and either end may be open.
        if (from == 0 && to == 0)
            return null;
        return NumericRangeQuery.NewInt64Range("dateNum", from == 0 ? null : from, to == 0 ? null : to, true, true);
    }

    // ---- analysis-consistent highlighting TokenStream support ----

    public static List<(string Term, int Position)> Tokens(string field, string text)
    {
        List<(string, int)> result = [];
        using var stream = DorvitixAnalyzers.Exact.GetTokenStream(field, text ?? "");
        var attribute = stream.AddAttribute<Lucene.Net.Analysis.TokenAttributes.ICharTermAttribute>();
        var increment = stream.AddAttribute<Lucene.Net.Analysis.TokenAttributes.IPositionIncrementAttribute>();
        stream.Reset();
        // Starting at -1 makes the first token, whose increment is normally 1, land at position 0.
        // Tokens stacked with increment 0 share a position.
        var position = -1;
        while (stream.IncrementToken())
        {
            position += increment.PositionIncrement;
            result.Add((attribute.ToString(), position));
        }
        // End() must run after the loop and before disposal so the analyzer can finish the stream.
        stream.End();
        return result;
    }

    /// <summary>A phrase matcher over analyzed tokens at their positions, with the given slop and boost.
    /// Single-token phrases collapse to a bare TermQuery.</summary>
    internal static Query? MatchPhrase(string field, List<(string Term, int Position)> tokens, int slop, float boost)
    {
        if (tokens.Count == 0)
            return null;
        // A single token is returned as a TermQuery, which keeps the boost; the slop does not
        // apply.
        if (tokens.Count == 1)
            return new TermQuery(new Term(field, tokens[0].Term)) { Boost = boost };
        var phrase = new PhraseQuery { Slop = slop, Boost = boost };
        foreach (var (term, position) in tokens)
            phrase.Add(new Term(field, term), position);
        return phrase;
    }
}
