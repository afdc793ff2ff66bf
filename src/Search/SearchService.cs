/*
 * Runs searches for one or more leaders and turns the matches into per-leader groups with
 * snippets, dates and row labels. Search resolves the leader list and calls SearchLeader for each
 * leader. SearchLeader builds the query and dispatches on scope. Document scope pages a sorted
 * top-N from the speeches index. Other scopes collect the best unit per speech from the units
 * index, then sort and page that list in memory. Only the rows on the page are loaded, with their
 * bodies fetched through a BodyReader, and each searcher is acquired and released around a single
 * call.
 */
using System.Diagnostics;
using Dorvitix.Core.Data;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace Dorvitix.Core.Search;

/// The full request-to-response pipeline: one search per selected leader,
/// with only one page of rows hydrated per leader.
public sealed class SearchService(
    SearchIndexWriter index,
    SpeechRepository speeches,
    LeaderRepository leaders) : IDisposable
{
    public SearchResponse Search(SearchRequest request)
    {
        // The clock covers leader lookup, every leader search and the suggestion; TookMs is
        // floored at 1 so a fast request never reports 0.
        var clock = Stopwatch.StartNew();
        var allLeaders = leaders.List(includeDisabled: false);
        // With no ids, every enabled leader is searched in list order. Otherwise the request's
        // order is kept: an id with no enabled leader becomes null and is dropped by OfType, and a
        // repeated id yields a repeated group.
        var selected = request.LeaderIds.Count == 0
            ? allLeaders.ToList()
            : request.LeaderIds.Select(id => allLeaders.FirstOrDefault(leader => leader.Id == id)).OfType<Leader>().ToList();

        // Books and the body reader are built once and shared by every leader's search.
        var books = speeches.Books();
        var bodies = new BodyReader(ids => speeches.GetBodies(ids));
        var groups = selected.Select(leader =>
        {
            var results = SearchLeader(request, leader.Id, books, bodies);
            // Replaces the id-only Leader that SearchLeader sets with the full record.
            results.Leader = leader;
            return results;
        }).ToList();

        return new SearchResponse
        {
            Groups = groups,
            Suggestion = Suggest(request),
            TookMs = Math.Max(1, clock.ElapsedMilliseconds),
            RequestId = Guid.NewGuid().ToString(),
            EffectiveQuery = request.Query
        };
    }

    /// One leader's results — what the pane renderer pulls per leader.
    public LeaderSearchResults SearchLeader(
        SearchRequest request,
        string leaderId,
        IReadOnlyList<BookInfo> books,
        BodyReader bodies)
    {
        var clock = Stopwatch.StartNew();
        // Book exclusions and the books-only flag are resolved per leader before the query is
        // built.
        var built = QueryBuilder.Build(request, leaderId, BookFilter.For(books, leaderId, request.ExcludedBooks, request.BooksOnly));
        // These bounds cap the document-scope fetch size, page * pageSize, at 50,000.
        var page = Math.Clamp(request.Page, 1, 500);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);

        var results = request.Scope == SearchScope.Document
            ? SearchDocuments(request, built, page, pageSize, bodies)
            : SearchUnits(request, built, page, pageSize, bodies);
        // Callers outside Search get only the id here; Search overwrites it with the full leader.
        results.Leader = new Leader { Id = leaderId };
        results.TookMs = Math.Max(1, clock.ElapsedMilliseconds);
        return results;
    }

    private LeaderSearchResults SearchDocuments(
        SearchRequest request,
        BuiltQuery built,
        int page,
        int pageSize,
        BodyReader bodies)
    {
        // The searcher is released in finally even if the search or a document load throws.
        var searcher = index.AcquireSpeeches();
        try
        {
            var sort = QueryBuilder.BuildSort(request);
            // Lucene returns the first page * pageSize hits in sort order; with page 3 and
            // pageSize 20 it fetches 60, and the next lines keep hits 41 to 60.
            var top = searcher.Search(built.Combined, null, page * pageSize, sort, doDocScores: true, doMaxScore: false);
            var start = (page - 1) * pageSize;
            var hits = top.ScoreDocs.Skip(start).Take(pageSize).ToArray();
            var docs = hits.Select(hit => searcher.Doc(hit.Doc)).ToArray();
            // Bodies are fetched once per distinct speech id, and only for this page; an id
            // missing from the result gives empty snippet text.
            var texts = bodies(docs.Select(doc => doc.Get("speechId") ?? "").Distinct().ToList());
            // Weights for the exact-phrase queries are built once and reused to test each hit on
            // the page.
            var weights = Weights(searcher, built.ExactPhrase);
            var terms = QueryBuilder.PositiveTerms(request);

            var items = hits.Select((hit, index) =>
            {
                var doc = docs[index];
                var text = texts.GetValueOrDefault(doc.Get("speechId") ?? "") ?? "";
                // start + index is the row's position across pages, so row labels continue from
                // one page to the next.
                return MapHit(doc, hit.Score, request, built, terms, text, "body_exact", Matches(searcher, weights, hit.Doc), null, start + index);
            }).ToList();
            // If no row on this page holds the exact phrase, a separate query checks the whole
            // result set.
            var exact = items.Any(item => item.ExactPhrase) || HoldsExactPhrase(searcher, built);
            return new LeaderSearchResults { Items = items, Total = top.TotalHits, ExactMatchFound = exact };
        }
        finally
        {
            index.ReleaseSpeeches(searcher);
        }
    }

    private LeaderSearchResults SearchUnits(
        SearchRequest request,
        BuiltQuery built,
        int page,
        int pageSize,
        BodyReader bodies)
    {
        var searcher = index.AcquireUnits();
        try
        {
            // The collector keeps one best-scoring unit per speech, so the sorting and paging
            // below work on speeches rather than units.
            var collector = new BestUnitCollector();
            searcher.Search(built.Combined, collector);
            var candidates = collector.Finish();

            var leaves = searcher.IndexReader.Leaves;

            foreach (var hit in candidates)
            {
                // hit.Doc is a top-level id; SubIndex finds its segment, and subtracting DocBase
                // gives the segment-local id that doc values expect.
                var leaf = leaves[ReaderUtil.SubIndex(hit.Doc, leaves)];
                var local = hit.Doc - leaf.DocBase;
                // A missing date field reads as 0, which the date sorts treat as undated.
                hit.Date = leaf.AtomicReader.GetNumericDocValues("dateGregorian_sort")?.Get(local) ?? 0;
                // Titles are read only when sorting by title.
                if (request.Sort == SearchSort.Title)
                {
                    var dv = leaf.AtomicReader.GetSortedDocValues("title_raw");
                    if (dv != null)
                    {
                        var bytes = new BytesRef();
                        dv.Get(local, bytes);
                        hit.Title = bytes.Utf8ToString();
                    }
                }
            }

            // Date sorts put dated hits first (true sorts before false when descending) and break
            // ties by score; the default ranks by score, then dated before undated, then newest
            // first.
            IOrderedEnumerable<UnitHit> ordered = request.Sort switch
            {
                SearchSort.DateDesc => candidates
                    .OrderByDescending(hit => hit.Date > 0)
                    .ThenByDescending(hit => hit.Date)
                    .ThenByDescending(hit => hit.Score),
                SearchSort.DateAsc => candidates
                    .OrderByDescending(hit => hit.Date > 0)
                    .ThenBy(hit => hit.Date)
                    .ThenByDescending(hit => hit.Score),
                SearchSort.Title => candidates.OrderBy(hit => hit.Title, StringComparer.Ordinal).ThenByDescending(hit => hit.Score),
                _ => candidates.OrderByDescending(hit => hit.Score).ThenByDescending(hit => hit.Date > 0).ThenByDescending(hit => hit.Date)
            };

            var start = (page - 1) * pageSize;
            // Sorting needs every candidate's keys, but only this page's rows are loaded and
            // hydrated below.
            var pageHits = ordered.Skip(start).Take(pageSize).ToList();
            var texts = bodies(pageHits.Select(hit => hit.SpeechId).Distinct().ToList());
            var weights = Weights(searcher, built.ExactPhrase);
            var terms = QueryBuilder.PositiveTerms(request);

            var items = pageHits.Select((hit, index) =>
            {
                var doc = searcher.Doc(hit.Doc);
                var position = doc.GetField("position")?.GetInt32Value() ?? 0;
                // The unit's text is recovered by re-splitting the speech body the same way and
                // taking the stored position.
                var text = UnitText(doc.Get("scope"), position, texts.GetValueOrDefault(hit.SpeechId) ?? "");
                // Only paragraph scope exposes the position as a paragraph number.
                int? paragraph = request.Scope == SearchScope.Paragraph ? position : null;
                return MapHit(doc, hit.Score, request, built, terms, text, "content_exact", Matches(searcher, weights, hit.Doc), paragraph, start + index);
            }).ToList();
            var exact = items.Any(item => item.ExactPhrase) || HoldsExactPhrase(searcher, built);
            // Total is the number of distinct speeches with at least one matching unit.
            return new LeaderSearchResults { Items = items, Total = candidates.Count, ExactMatchFound = exact };
        }
        finally
        {
            index.ReleaseUnits(searcher);
        }
    }

    /// <summary>
    /// A "sentence" scope splits by sentence and any other value by paragraph. A position outside
    /// the split, such as 7 when the body now yields 5 paragraphs, gives an empty string.
    /// </summary>
    private static string UnitText(string? scope, int position, string body)
    {
        var units = scope == "sentence" ? TextSplitter.SplitSentences(body) : TextSplitter.SplitParagraphs(body);
        return position >= 0 && position < units.Length ? units[position] : "";
    }

    private static SpeechSummary MapHit(
        Document doc,
        float score,
        SearchRequest request,
        BuiltQuery built,
        IReadOnlyList<string> terms,
        string text,
        string field,
        bool exactPhrase,
        int? paragraph,
        int index)
    {
        // Blank or whitespace-only fields become null so the fallbacks apply; a missing title
        // falls back to a fixed text.
        var title = EmptyToNull(doc.Get("title")) ?? "بدون عنوان";
        var date = EmptyToNull(doc.Get("dateGregorian"));
        // Keeps the first 10 characters, so a value carrying a time part is cut down to its date.
        if (date is { Length: > 10 }) date = date[..10];
        // Prefix/suffix flexibility in snippets applies only to advanced-mode requests that ask
        // for it.
        var flexible = request.Mode == SearchMode.Advanced && request.Advanced?.Flexibility.PrefixSuffix == true;
        return new SpeechSummary
        {
            Id = doc.Get("speechId") ?? doc.Get("id") ?? "",
            LeaderId = doc.Get("leaderId") ?? "",
            Title = title,
            TitleHtml = terms.Count == 0 ? PersianHighlighter.EscapeHtml(title) : PersianHighlighter.HighlightText(title, terms),
            RowLabel = PersianNormalizer.ToPersianDigits(index + 1),
            Category = EmptyToNull(doc.Get("category")),
            DateJalali = EmptyToNull(doc.Get("dateJalali")) ?? JalaliCalendarHelper.IsoToJalali(date),
            DateGregorian = date,
            SourceUrl = EmptyToNull(doc.Get("sourceUrl")),
            AudioUrl = EmptyToNull(doc.Get("audioUrl")),
            VideoUrl = EmptyToNull(doc.Get("videoUrl")),
            Snippets = [SnippetBuilder.Build(text, field, built.Highlight, terms, flexible)],
            Reasons = terms.Select(term => new SearchReason { Term = term, Kind = "query" }).ToList(),
            Score = float.IsNaN(score) ? 0 : score,
            ExactPhrase = exactPhrase,
            MatchedTerms = [.. terms],
            Paragraph = paragraph
        };
    }

    private static bool HoldsExactPhrase(IndexSearcher searcher, BuiltQuery built)
    {
        // With no exact-anywhere query there is nothing to check.
        if (built.ExactAnywhere == null) return false;
        // Both the main query and the exact query must match, and a single hit is enough to
        // answer.
        return searcher.Search(new BooleanQuery { { built.Combined, Occur.MUST }, { built.ExactAnywhere, Occur.MUST } }, 1).TotalHits > 0;
    }

    /// Lucene evaluates a Weight against a leaf reader; for membership we
    /// drive the scorers directly, one doc at a time.
    private static List<Weight> Weights(IndexSearcher searcher, IReadOnlyList<Query> queries) =>
        queries.Select(searcher.CreateNormalizedWeight).ToList();

    /// <summary>
    /// A fresh scorer is made for each call because Advance only moves forward. Landing exactly on
    /// the local id means the document matches that query, and passing LiveDocs skips deleted
    /// documents. With no weights the answer is false.
    /// </summary>
    private static bool Matches(IndexSearcher searcher, List<Weight> weights, int doc)
    {
        if (weights.Count == 0) return false;
        var leaves = searcher.IndexReader.Leaves;
        var leaf = leaves[ReaderUtil.SubIndex(doc, leaves)];
        var local = doc - leaf.DocBase;
        foreach (var weight in weights)
        {
            var scorer = weight.GetScorer(leaf, leaf.AtomicReader.LiveDocs);
            if (scorer != null && scorer.Advance(local) == local) return true;
        }
        return false;
    }

    /// Page one's did-you-mean, for the query as typed.
    public string? Suggest(SearchRequest request)
    {
        // An empty query gets no suggestion.
        if (string.IsNullOrEmpty(request.Query)) return null;
        // The index and field follow the scope, so suggestions come from the same text that was
        // searched.
        var isSpeech = request.Scope == SearchScope.Document;
        var searcher = isSpeech ? index.AcquireSpeeches() : index.AcquireUnits();
        try
        {
            return SpellSuggester.Suggest(searcher, request.Query, isSpeech ? "body_exact" : "content_exact");
        }
        finally
        {
            // Each searcher goes back to the pool it was acquired from.
            if (isSpeech) index.ReleaseSpeeches(searcher);
            else index.ReleaseUnits(searcher);
        }
    }

    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// One speech's best unit. SpeechId, Score and the top-level Doc come from the collector, while
    /// Date and Title are filled in afterwards for sorting.
    /// </summary>
    private sealed class UnitHit
    {
        public required string SpeechId { get; init; }
        public required float Score { get; init; }
        public required int Doc { get; init; }
        public long Date { get; set; }
        public string Title { get; set; } = "";
    }

    /// <summary>
    /// Keeps the highest-scoring matching unit for each speech id. Within a segment it tracks bests
    /// by speechId_dv ordinal in flat arrays. Ordinals only mean something inside one segment, so
    /// each segment's bests are resolved to ids and merged into _best before the next segment
    /// starts. Finish must be called after the search.
    /// </summary>
    private sealed class BestUnitCollector : ICollector
    {
        private readonly Dictionary<string, UnitHit> _best = new(StringComparer.Ordinal);
        private SortedDocValues? _ids;
        private float[] _scores = [];
        private int[] _docs = [];
        private Scorer? _scorer;
        private int _docBase;

        public bool AcceptsDocsOutOfOrder => false;

        public void SetScorer(Scorer scorer) => _scorer = scorer;

        public void SetNextReader(AtomicReaderContext context)
        {
            // Flush has to run before _ids and the arrays are replaced, because the pending
            // ordinals belong to the previous segment.
            Flush();
            _docBase = context.DocBase;
            _ids = context.AtomicReader.GetSortedDocValues("speechId_dv");
            var count = _ids?.ValueCount ?? 0;
            _scores = new float[count];
            _docs = new int[count];
            // -1 marks an ordinal that has no hit yet in this segment.
            Array.Fill(_docs, -1);
        }

        public void Collect(int doc)
        {
            // Without doc values in this segment, or without a scorer, hits are ignored.
            if (_ids == null || _scorer == null) return;
            var ord = _ids.GetOrd(doc);
            // A negative ordinal means the unit has no speech id, so it is skipped.
            if (ord < 0) return;
            var score = _scorer.GetScore();
            // Ties keep the first unit seen, since only a strictly higher score replaces it.
            if (_docs[ord] >= 0 && _scores[ord] >= score) return;
            _scores[ord] = score;
            // The id is stored top-level so it can be used with the searcher after collection.
            _docs[ord] = _docBase + doc;
        }

        public List<UnitHit> Finish()
        {
            // Flushes the last segment, which no later SetNextReader call would do.
            Flush();
            return [.. _best.Values];
        }

        private void Flush()
        {
            if (_ids == null) return;
            var term = new BytesRef();
            for (var ord = 0; ord < _docs.Length; ord++)
            {
                if (_docs[ord] < 0) continue;
                _ids.LookupOrd(ord, term);
                var id = term.Utf8ToString();
                // Across segments, a speech's entry is replaced only by a strictly higher score.
                if (!_best.TryGetValue(id, out var current) || current.Score < _scores[ord])
                {
                    _best[id] = new UnitHit { SpeechId = id, Score = _scores[ord], Doc = _docs[ord] };
                }
            }
            // Clearing _ids makes a second Flush a no-op.
            _ids = null;
        }
    }

    /// <summary>
    /// Maps speech ids to body text; callers treat an id missing from the result as an empty body.
    /// </summary>
    public delegate IReadOnlyDictionary<string, string> BodyReader(IReadOnlyCollection<string> ids);

    /// <summary>
    /// Rebuild from the full table, reporting progress after every batch.
    /// </summary>
    public int RebuildIndex(IProgress<int>? progress = null) =>
        RebuildIndex(index, speeches.EnumerateAll(), progress);

    /// <summary>
    /// Rebuild from any sequence of speech records, committing and
    /// reporting progress every 500 records.
    /// </summary>
    public static int RebuildIndex(
        SearchIndexWriter index,
        IEnumerable<SpeechRecord> speeches,
        IProgress<int>? progress = null)
    {
        // All existing documents are removed first, so afterwards the index holds only the given
        // records.
        index.DeleteAll();
        var count = 0;
        foreach (var record in speeches)
        {
            index.AddSpeech(record);
            count++;
            // With 1,200 records this commits and reports at 500 and 1,000, and the final commit
            // then reports 1,200.
            if (count % 500 == 0)
            {
                // One commit per batch so readers see rows as they land.
                index.Commit();
                progress?.Report(count);
            }
        }
        // The final commit covers the last partial batch; when the count is a multiple of 500, the
        // same count is reported twice.
        index.Commit();
        progress?.Report(count);
        return count;
    }

    /// <summary>Index startup: rebuild when the index is empty but the
    /// database is not (first run, or the directory was wiped).</summary>
    public bool IsIndexMissing => index.SpeechDocumentCount == 0 && speeches.Count() > 0;

    /// <summary>Keep the index in step with edits to a single speech.</summary>
    public void IndexSpeech(SpeechRecord record) => index.IndexSpeech(record);
    public void DeleteSpeech(string id) => index.DeleteSpeech(id);
    public void Commit() => index.Commit();

    /// <summary>Live document count, for admin status displays.</summary>
    public int IndexedSpeechCount => index.SpeechDocumentCount;

    /// <summary>
    /// Disposes only the index writer; the repositories are left alone.
    /// </summary>
    public void Dispose() => index.Dispose();
}
