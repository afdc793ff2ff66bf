/*
 * Keeps two Lucene indexes over the same speech records: a speeches index with one document per
 * speech, and a units index with one document per paragraph and per sentence. Every document of
 * either kind carries the shared metadata from AddCommon, including the owning speechId, so
 * deleting by that one term removes a speech together with all of its units. Writes go through the
 * two IndexWriters. Reads go through SearcherManagers built on those writers, which refresh on
 * each acquire, and every acquired searcher must be released. Commit makes the changes durable on
 * disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Similarities;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace Dorvitix.Core.Search;

/// <summary>
/// Builds and maintains the Lucene indexes used for speech search.
///
/// Two indexes are kept:
/// - speeches: title/body/metadata documents
/// - units:    per-paragraph and per-sentence documents inside a speech
/// </summary>
public sealed class SearchIndexWriter : IDisposable
{
    private readonly IndexWriter _speeches;
    private readonly IndexWriter _units;
    private readonly SearcherManager _speechSearchers;
    private readonly SearcherManager _unitSearchers;
    private readonly FSDirectory _speechDir;
    private readonly FSDirectory _unitDir;

    /// <summary>
    /// The writers and the searchers share this one instance, so the similarity used when documents
    /// are written is the same one used when queries are scored.
    /// </summary>
    public static readonly SiteBm25Similarity Similarity = new();

    /// <summary>Opens or creates indexes under the given directories.</summary>
    public SearchIndexWriter(string speechesPath, string unitsPath, bool create = false)
    {
        System.IO.Directory.CreateDirectory(speechesPath);
        System.IO.Directory.CreateDirectory(unitsPath);
        _speechDir = FSDirectory.Open(speechesPath);
        _unitDir = FSDirectory.Open(unitsPath);

        // With create set, any existing index in the directory is replaced. Otherwise documents
        // are appended to what is already there.
        var mode = create ? OpenMode.CREATE : OpenMode.CREATE_OR_APPEND;
        var speechConfig = new IndexWriterConfig(DorvitixAnalyzers.Version, DorvitixAnalyzers.PerField)
        {
            OpenMode = mode,
            RAMBufferSizeMB = 64,
            Similarity = Similarity,
        };
        _speeches = new IndexWriter(_speechDir, speechConfig);

        // The units index gets more documents per speech than the speeches index (one per
        // paragraph plus one per sentence), and it has the larger buffer.
        var unitConfig = new IndexWriterConfig(DorvitixAnalyzers.Version, DorvitixAnalyzers.PerField)
        {
            OpenMode = mode,
            RAMBufferSizeMB = 96,
            Similarity = Similarity,
        };
        _units = new IndexWriter(_unitDir, unitConfig);

        // Because the managers are opened from the writers, a refresh can show adds and deletes
        // that have not been committed yet. applyAllDeletes keeps documents removed by
        // DeleteSpeech out of refreshed searchers.
        _speechSearchers = new SearcherManager(_speeches, applyAllDeletes: true, new Bm25SearcherFactory());
        _unitSearchers = new SearcherManager(_units, applyAllDeletes: true, new Bm25SearcherFactory());
    }

    public int SpeechDocumentCount
    {
        get
        {
            var searcher = AcquireSpeeches();
            // NumDocs leaves out deleted documents, so a speech removed but not yet merged away is
            // not counted.
            try { return searcher.IndexReader.NumDocs; }
            finally { ReleaseSpeeches(searcher); }
        }
    }

    /// <summary>
    /// Each call must be paired with ReleaseSpeeches, or the acquired reader stays referenced.
    /// </summary>
    public IndexSearcher AcquireSpeeches()
    {
        _speechSearchers.MaybeRefresh();
        return _speechSearchers.Acquire();
    }

    public IndexSearcher AcquireUnits()
    {
        _unitSearchers.MaybeRefresh();
        return _unitSearchers.Acquire();
    }

    public void ReleaseSpeeches(IndexSearcher searcher) => _speechSearchers.Release(searcher);

    public void ReleaseUnits(IndexSearcher searcher) => _unitSearchers.Release(searcher);

    /// <summary>Re-indexes a single speech.</summary>
    public void IndexSpeech(SpeechRecord record)
    {
        // Lucene applies a buffered delete only to documents added before it, so the documents
        // AddSpeech adds right after it are kept.
        DeleteSpeech(record.Id);
        AddSpeech(record);
    }

    /// <summary>
    /// Nothing is deleted first here, so calling this twice for the same record leaves duplicate
    /// documents in both indexes.
    /// </summary>
    public void AddSpeech(SpeechRecord record)
    {
        _speeches.AddDocument(BuildSpeechDocument(record));
        foreach (var unit in BuildUnitDocuments(record))
            _units.AddDocument(unit);
    }

    public void DeleteSpeech(string speechId)
    {
        // One term matches both the speech document (whose id equals its speechId) and every unit
        // document, whose ids differ but which share the same speechId.
        _speeches.DeleteDocuments(new Term("speechId", speechId));
        _units.DeleteDocuments(new Term("speechId", speechId));
    }

    public void DeleteAll()
    {
        _speeches.DeleteAll();
        _units.DeleteAll();
        // The commit writes the empty state to disk and refreshes the searchers.
        Commit();
    }

    public void Commit()
    {
        // The two indexes are committed one after the other, not as a single step.
        _speeches.Commit();
        _units.Commit();
        _speechSearchers.MaybeRefresh();
        _unitSearchers.MaybeRefresh();
    }

    public void Dispose()
    {
        // The managers are disposed before the writers they read from, and the directories last,
        // because the writers still use them until they close.
        _speechSearchers.Dispose();
        _unitSearchers.Dispose();
        _speeches.Dispose();
        _units.Dispose();
        _speechDir.Dispose();
        _unitDir.Dispose();
    }

    public static Document BuildSpeechDocument(SpeechRecord record)
    {
        var doc = new Document();
        AddCommon(doc, record, record.Id);
        AddText(doc, "body", record.Body);
        return doc;
    }

    /// <summary>One document per paragraph and per sentence for the unit index.</summary>
    public static IEnumerable<Document> BuildUnitDocuments(SpeechRecord record)
    {
        // Positions are counted separately for each scope, so paragraph 0 and sentence 0 both
        // exist. The scope is part of the unit id to keep the ids apart.
        var paragraphs = TextSplitter.SplitParagraphs(record.Body);
        var sentences = TextSplitter.SplitSentences(record.Body);

        // This is a lazy iterator, so the documents are built only as AddSpeech enumerates them.
        for (var i = 0; i < paragraphs.Length; i++)
            yield return BuildUnit(record, "paragraph", i, paragraphs[i]);
        for (var i = 0; i < sentences.Length; i++)
            yield return BuildUnit(record, "sentence", i, sentences[i]);
    }

    private static Document BuildUnit(SpeechRecord record, string scope, int position, string content)
    {
        var doc = new Document();
        // For example, speech "abc" gives unit ids such as "abc:paragraph:2" and "abc:sentence:0".
        AddCommon(doc, record, $"{record.Id}:{scope}:{position}");
        doc.Add(new StringField("scope", scope, Field.Store.YES));
        doc.Add(new Int32Field("position", position, Field.Store.YES));
        AddText(doc, "content", content);
        return doc;
    }

    private static void AddCommon(Document doc, SpeechRecord record, string id)
    {
        doc.Add(new StringField("id", id, Field.Store.YES));
        doc.Add(new StringField("speechId", record.Id, Field.Store.YES));
        doc.Add(new SortedDocValuesField("speechId_dv", new BytesRef(record.Id)));
        doc.Add(new StringField("leaderId", record.LeaderId, Field.Store.YES));
        doc.Add(new TextField("title", record.Title ?? "", Field.Store.YES));
        doc.Add(new TextField("title_exact", record.Title ?? "", Field.Store.YES));
        // This doc value holds the raw title for sorting and is kept apart from the analyzed title
        // fields.
        doc.Add(new SortedDocValuesField("title_raw", new BytesRef(record.Title ?? "")));
        doc.Add(new StringField("category", record.Category ?? "", Field.Store.YES));
        doc.Add(new StringField("dateJalali", record.DateJalali ?? "", Field.Store.YES));
        doc.Add(new StringField("dateGregorian", record.DateGregorian ?? "", Field.Store.YES));

        // Date stored three ways:
        //   dateGregorian_sort: numeric doc value used for sorting.
        //   dateNum:            stored numeric field, only when a date is known.
        //   hasDate_sort:       1 if the record has a real date, else 0.
        var dateNum = ToSortableDate(record.DateGregorian);
        // An unknown date is written as 0 here. An ascending sort would put undated speeches
        // first, and hasDate_sort lets a sort place dated ones ahead.
        doc.Add(new NumericDocValuesField("dateGregorian_sort", dateNum));
        if (dateNum > 0)
            doc.Add(new Int64Field("dateNum", dateNum, Field.Store.YES));
        doc.Add(new NumericDocValuesField("hasDate_sort", dateNum > 0 ? 1L : 0L));

        doc.Add(new StringField("sourceUrl", record.SourceUrl ?? "", Field.Store.YES));
        doc.Add(new StringField("audioUrl", record.AudioUrl ?? "", Field.Store.YES));
        doc.Add(new StringField("videoUrl", record.VideoUrl ?? "", Field.Store.YES));
    }

    private static void AddText(Document doc, string field, string value)
    {
        // A null body or content becomes empty text, so all three fields are still present.
        value ??= "";
        doc.Add(new TextField(field, value, Field.Store.YES));
        doc.Add(new TextField(field + "_exact", value, Field.Store.YES));
        doc.Add(new TextField(field + "_literal", value, Field.Store.YES));
    }

    /// <summary>Encodes a gregorian date as a sortable number, e.g. 2010-12-09 => 20101209.</summary>
    public static long ToSortableDate(string? iso)
    {
        // Input shorter than ten characters, or blank, gives 0, which the callers treat as "no
        // date".
        if (string.IsNullOrWhiteSpace(iso) || iso.Length < 10)
            return 0;
        // Only the digit slices at offsets 0, 5 and 8 are parsed; the characters at 4 and 7 are
        // not checked. For "2010-12-09", y is 2010, m is 12 and d is 9, so 2010×10000 + 12×100 + 9
        // = 20101209.
        if (int.TryParse(iso.AsSpan(0, 4), out var y)
            && int.TryParse(iso.AsSpan(5, 2), out var m)
            && int.TryParse(iso.AsSpan(8, 2), out var d))
        {
            return y * 10_000L + m * 100L + d;
        }
        return 0;
    }

    private sealed class Bm25SearcherFactory : SearcherFactory
    {
        /// <summary>
        /// Every searcher the managers open gets the shared Similarity, so query scoring matches
        /// what was used when documents were written.
        /// </summary>
        public override IndexSearcher NewSearcher(IndexReader reader)
            => new IndexSearcher(reader) { Similarity = Similarity };
    }
}
