/*
 * Builds one small corpus and checks the search API against it, through the HTTP-style LocalApi
 * and through SearchService directly. SearchCorpus writes six speeches for one leader, three of
 * them marked as book chapters in their metadata. It then loads audience and occasion labels from
 * a gzipped index bundle and rebuilds the search index once. xUnit's IClassFixture hands that
 * single instance to every test in SearchTests, so the tests only read it.
 * RebuildSearchIndexesContentDb is the one test that writes, and it builds its own TestHost so the
 * shared corpus stays as it is.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvitix.Core.Data;
using Dorvitix.Core.Models;

namespace Dorvitix.Core.Tests;

/// <summary>A small corpus written through SpeechRepository and indexed through SearchService.RebuildIndex.</summary>
public sealed class SearchCorpus : IDisposable
{
    /// <summary>
    /// Every corpus speech is written under this leader id, and Search sends it whenever a body
    /// gives no leaderIds.
    /// </summary>
    public const string Leader = "ali-khamenei";
    /// <summary>
    /// Owns the temporary folders and host; Dispose releases both.
    /// </summary>
    public TestHost Test { get; } = new();

    public SearchCorpus()
    {
        // Each line of s1's body is a paragraph. The paragraph-scope test expects the second line
        // as paragraph 1, so numbering starts at zero.
        Speech("s1", "اقتصاد مقاومتی و تولید ملی", "1395/01/01", "2016-03-20", "سخنرانی",
            "سخنان در دیدار کارگران.\nاقتصاد مقاومتی راه پیشرفت کشور است. تولید ملی باید تقویت شود.\nجوانان امید آینده هستند.");
        Speech("s2", "دیدار با دانشجویان", "1389/02/20", "2010-05-10", "سخنرانی",
            "دانشجویان و جوانان باید به علم توجه کنند.\nکتابهای خوب سرمایه هستند و خواندن آنها لازم است.");
        // s3 to s5 carry a book id and order in MetadataJson; s3 and s4 share b1, which is what
        // excludedBooks removes.
        Speech("s3", "درس یکم", "1378/10/25", "2000-01-15", "کتاب اخلاق", "اخلاق و اقتصاد خانواده.", "b1", 1);
        Speech("s4", "درس دوم", "1384/03/11", "2005-06-01", "کتاب اخلاق", "اقتصاد و کار در اخلاق اسلامی.", "b1", 2);
        Speech("s5", "فصل نخست", "1382/01/01", "2003-03-21", "کتاب دوم", "اقتصاد در نگاه دینی.", "b2", 1);
        // s6 has neither date, so every date bound drops it and both date sorts place it last.
        Speech("s6", "بیانیه", null, null, "سخنرانی", "اقتصاد کشاورزی بی‌تاریخ.");
        // Audience and occasion labels come with an index bundle, as a content update loads them.
        var profiles = new[] { ("s2", "students", "o1"), ("s1", "workers", "o2"), ("s3", "students", "o2") }
            .Select(p => new object?[] { p.Item1, TextHash.BodyHash(Test.Host.Speeches.Get(p.Item1)!.Body), null, Array.Empty<object>(), new[] { p.Item2 }, new[] { p.Item3 } });
        // Each profile row holds a speech id, the hash of the body read back after Upsert, a null,
        // an empty array, an audience code and an occasion code. The bundle labels students on s2
        // and s3, workers on s1, and o2 on s1 and s3.
        Test.Host.Index.LoadBundle(TestHost.Gzip(new
        {
            format = 1, version = "v1", themes = Array.Empty<object>(), terms = Array.Empty<object>(), rels = Array.Empty<object>(),
            links = Array.Empty<object>(), cites = Array.Empty<object>(), related = Array.Empty<object>(), profiles,
            lists = new { audiences = new { students = "دانشجویان", workers = "کارگران" }, occasions = new { o1 = "دیدار", o2 = "درس" } }
        }));
        // This must run after the Upserts and the bundle load. The count of 6 confirms the undated
        // s6 was indexed too.
        Assert.Equal(6, Test.Host.Search.RebuildIndex());
    }

    /// <summary>
    /// With book "b1" and order 2 the interpolation yields {"book":{"id":"b1","order":2}}; the
    /// doubled braces are literal braces. Without a book the metadata is "{}".
    /// </summary>
    private void Speech(string id, string title, string? jalali, string? iso, string category, string body, string? book = null, int order = 0) =>
        Test.Host.Speeches.Upsert(new SpeechRecord
        {
            Id = id, LeaderId = Leader, Title = title, DateJalali = jalali, DateGregorian = iso, Category = category, Body = body,
            SourceUrl = $"https://example.org/{id}", MetadataJson = book == null ? "{}" : $"{{\"book\":{{\"id\":\"{book}\",\"order\":{order}}}}}"
        });

    /// <summary>
    /// TestHost.Post asserts the status, so a test expecting 400 or 503 passes it here and still
    /// gets the error body.
    /// </summary>
    public async Task<JsonNode> Search(object body, int status = 200)
    {
        var json = JsonSerializer.SerializeToNode(body)!.AsObject();
        // TryAdd leaves a caller's own leaderIds in place; the 503 test depends on this to send an
        // unknown leader.
        json.TryAdd("leaderIds", new JsonArray(Leader));
        return await Test.Post("/api/search", json.ToJsonString(), status);
    }

    /// <summary>
    /// Reads only the first group, which is the single leader's group for these requests.
    /// </summary>
    public async Task<JsonArray> Items(object body) => (await Search(body))["groups"]![0]!["items"]!.AsArray();

    /// <summary>
    /// Keeps the server's order; tests that call Order() only check membership.
    /// </summary>
    public async Task<string[]> Ids(object body) => [.. (await Items(body)).Select(item => item!["id"]!.GetValue<string>())];

    public void Dispose() => Test.Dispose();
}

public class SearchTests(SearchCorpus corpus) : IClassFixture<SearchCorpus>
{
    /// <summary>
    /// Takes the first snippet's marked-up HTML.
    /// </summary>
    private static string Html(JsonNode? item) => item!["snippets"]![0]!["html"]!.GetValue<string>();

    [Fact]
    public async Task KeywordSearchReturnsTheSpeechWithMarkedSnippetAndSorts()
    {
        var result = await corpus.Search(new { query = "اقتصاد مقاومتی" });
        var group = result["groups"]![0]!;
        Assert.True(group["exactMatchFound"]!.GetValue<bool>());
        // The total is 1 because only s1 contains the second word.
        Assert.Equal(1, group["total"]!.GetValue<int>());
        var hit = group["items"]![0]!;
        Assert.Equal("s1", hit["id"]!.GetValue<string>());
        Assert.Equal(SearchCorpus.Leader, hit["leaderId"]!.GetValue<string>());
        Assert.Equal("اقتصاد مقاومتی و تولید ملی", hit["title"]!.GetValue<string>());
        Assert.Equal("1395/01/01", hit["dateJalali"]!.GetValue<string>());
        Assert.Equal("2016-03-20", hit["dateGregorian"]!.GetValue<string>());
        Assert.Equal("https://example.org/s1", hit["sourceUrl"]!.GetValue<string>());
        Assert.True(hit["score"]!.GetValue<double>() > 0);
        Assert.Contains("<mark>اقتصاد</mark> <mark>مقاومتی</mark> راه پیشرفت", Html(hit));
        Assert.Equal(["اقتصاد", "مقاومتی"], hit["snippets"]![0]!["terms"]!.AsArray().Select(term => term!.GetValue<string>()));

        // Both words present but never side by side: found, yet no exact match.
        var apart = (await corpus.Search(new { query = "اقتصاد کشور" }))["groups"]![0]!;
        Assert.Equal("s1", apart["items"]![0]!["id"]!.GetValue<string>());
        Assert.False(apart["exactMatchFound"]!.GetValue<bool>());

        // "a AND b" needs both words; "a OR b" either.
        Assert.Equal(["s2"], await corpus.Ids(new { query = "جوانان", clauses = new[] { new { term = "علم", @operator = "AND" } } }));
        // Sorted before comparing because the order of an OR result is not what is being tested.
        Assert.Equal(["s1", "s2"], (await corpus.Ids(new { query = "مقاومتی", clauses = new[] { new { term = "دانشجویان", @operator = "OR" } } })).Order());

        // The Gregorian dates 2016, 2005, 2003 and 2000 give s1, s4, s5, s3 in descending order.
        // Ascending order reverses these, but s6 stays last in both.
        Assert.Equal(["s1", "s4", "s5", "s3", "s6"], await corpus.Ids(new { query = "اقتصاد", sort = "date_desc" }));
        Assert.Equal(["s3", "s5", "s4", "s1", "s6"], await corpus.Ids(new { query = "اقتصاد", sort = "date_asc" }));
        Assert.Equal(["s1", "s6", "s4", "s3", "s5"], await corpus.Ids(new { query = "اقتصاد", sort = "title" }));

        // The in-process call gives the same hit, with the full leader.
        var service = corpus.Test.Host.Search.Search(new SearchRequest { Query = "مقاومتی", LeaderIds = [SearchCorpus.Leader] });
        // The in-process result is typed, and its group holds a Leader object rather than just an
        // id.
        Assert.Equal(SearchCorpus.Leader, service.Groups[0].Leader.Id);
        Assert.Equal(("s1", "1395/01/01"), (service.Groups[0].Items[0].Id, service.Groups[0].Items[0].DateJalali));
    }

    [Fact]
    public async Task UnitScopesReturnTheMatchingParagraphOrSentence()
    {
        var paragraph = (await corpus.Items(new { query = "تولید ملی", scope = "paragraph" }))[0]!;
        Assert.Equal(("s1", 1), (paragraph["id"]!.GetValue<string>(), paragraph["paragraph"]!.GetValue<int>()));
        Assert.Equal("اقتصاد مقاومتی راه پیشرفت کشور است. <mark>تولید</mark> <mark>ملی</mark> باید تقویت شود.", Html(paragraph));
        Assert.Equal("اقتصاد مقاومتی و تولید ملی", paragraph["title"]!.GetValue<string>());

        var sentence = (await corpus.Items(new { query = "تولید", scope = "sentence" }))[0]!;
        Assert.Equal("s1", sentence["id"]!.GetValue<string>());
        // Sentence units carry no paragraph number, so the JSON field is missing.
        Assert.Null(sentence["paragraph"]);
        Assert.Equal("<mark>تولید</mark> ملی باید تقویت شود.", Html(sentence));

        // Units are sorted in memory, one per speech, undated last.
        Assert.Equal(["s3", "s5", "s4", "s1", "s6"], await corpus.Ids(new { query = "اقتصاد", scope = "sentence", sort = "date_asc" }));
        Assert.Equal(["s1", "s6", "s4", "s3", "s5"], await corpus.Ids(new { query = "اقتصاد", scope = "paragraph", sort = "title" }));
    }

    [Fact]
    public async Task AdvancedSearchTakesGroupsPhrasesExclusionsAndInflectedForms()
    {
        // Advanced wraps the options in mode "advanced". Row builds one condition whose type is
        // exact, all, any or none.
        object Advanced(object advanced) => new { mode = "advanced", advanced };
        object Row(string type, string text) => new { type, text };

        // An inflected form is found and marked only with prefix/suffix flexibility.
        Assert.Empty(await corpus.Ids(Advanced(new { groups = new[] { new { rows = new[] { Row("exact", "کتاب") } } } })));
        // Without prefixSuffix the exact row misses s2's inflected word. With it, the whole
        // inflected word is marked.
        var flexible = await corpus.Items(Advanced(new { groups = new[] { new { rows = new[] { Row("exact", "کتاب") } } }, flexibility = new { prefixSuffix = true } }));
        Assert.Equal("s2", Assert.Single(flexible)!["id"]!.GetValue<string>());
        Assert.Contains("<mark>کتابهای</mark> خوب", Html(flexible[0]));
        var phrase = await corpus.Items(Advanced(new { exactPhrase = "کتاب خوب", flexibility = new { prefixSuffix = true } }));
        Assert.Contains("<mark>کتابهای خوب</mark> سرمایه", Html(Assert.Single(phrase)));

        // Exact phrase in order, with an excluded word.
        Assert.Equal(["s1"], await corpus.Ids(Advanced(new { exactPhrase = "تولید ملی" })));
        Assert.Empty(await corpus.Ids(Advanced(new { exactPhrase = "ملی تولید" })));
        // Only s6 contains the excluded word, so only s6 drops out; s2 never contains the required
        // word.
        Assert.Equal(["s1", "s3", "s4", "s5"], (await corpus.Ids(Advanced(new { allWords = "اقتصاد", excludedWords = "کشاورزی" }))).Order());

        // (اقتصاد AND اخلاق, none دوم) OR (any of علم جوانان)
        var groups = new object[]
        {
            new { @operator = "and", rows = new[] { Row("all", "اقتصاد اخلاق"), Row("none", "دوم") } },
            new { @operator = "or", rows = new[] { Row("any", "علم"), Row("any", "کارگران") } }
        };
        // The first group needs both words, which leaves s3 and s4. s4 has the excluded word only
        // in its title, so the expected result shows titles are checked too, leaving s3. The
        // second group matches s2 by body and s1 by its body's mention of workers, so OR gives s1,
        // s2 and s3.
        Assert.Equal(["s1", "s2", "s3"], (await corpus.Ids(Advanced(new { groups, groupOperator = "or" }))).Order());
    }

    [Fact]
    public async Task FiltersNarrowByDatesLabelsAndBooks()
    {
        // A Jalali lower bound of 1390 keeps only s1 (1395).
        Assert.Equal(["s1"], await corpus.Ids(new { query = "اقتصاد", dateFrom = "1390/01/01" }));
        Assert.Equal(["s3", "s5"], (await corpus.Ids(new { query = "اقتصاد", dateTo = "2004-12-31" })).Order());
        // A Gregorian lower bound is mixed with a Jalali upper bound in Persian digits. That upper
        // bound equals s4's own date, so the bound includes its end day.
        Assert.Equal(["s4", "s5"], (await corpus.Ids(new { query = "اقتصاد", dateFrom = "2003-01-01", dateTo = "۱۳۸۴/۰۳/۱۱" })).Order());

        Assert.Equal(["s2"], await corpus.Ids(new { query = "جوانان", audience = "students" }));
        // o2 is on s1 and s3, and of these only s1 contains the word.
        Assert.Equal(["s1"], await corpus.Ids(new { query = "جوانان", occasion = "o2" }));
        // The students audience (s2, s3) and occasion o2 (s1, s3) overlap only on s3, which lacks
        // the word. This shows the two filters combine as AND.
        Assert.Empty(await corpus.Ids(new { query = "جوانان", audience = "students", occasion = "o2" }));
        // An unknown code is no filter.
        Assert.Equal(2, (await corpus.Ids(new { query = "جوانان", audience = "nobody" })).Length);

        // booksOnly keeps the leader's books, still under the date range and label filters.
        string[] only = [SearchCorpus.Leader];
        // booksOnly takes leader ids and keeps only speeches with book metadata.
        Assert.Equal(["s3", "s4", "s5"], (await corpus.Ids(new { query = "اقتصاد", booksOnly = only })).Order());
        // A lower bound in 2004 keeps s4 (2005) and drops s3 (2000) and s5 (2003).
        Assert.Equal(["s4"], await corpus.Ids(new { query = "اقتصاد", booksOnly = only, dateFrom = "2004-01-01" }));
        Assert.Equal(["s3"], await corpus.Ids(new { query = "اقتصاد", booksOnly = only, audience = "students" }));
        Assert.Equal(["s5"], await corpus.Ids(new { query = "اقتصاد", booksOnly = only, excludedBooks = new[] { "b1" } }));
        // Without booksOnly, excludedBooks removes only the b1 chapters and keeps speeches that
        // belong to no book.
        Assert.Equal(["s1", "s5", "s6"], (await corpus.Ids(new { query = "اقتصاد", excludedBooks = new[] { "b1" } })).Order());
    }

    [Fact]
    public async Task MisspelledWordGetsDidYouMean()
    {
        // The query differs from an indexed word only in its last letter.
        var result = await corpus.Search(new { query = "اقتصاذ" });
        Assert.Empty(result["groups"]![0]!["items"]!.AsArray());
        Assert.Equal("اقتصاد", result["suggestion"]!.GetValue<string>());
        Assert.Null((await corpus.Search(new { query = "اقتصاد" }))["suggestion"]);
        // Two misspelled words corrected into an indexed phrase, with the correct word kept.
        Assert.Equal("اقتصاد تولید ملی", (await corpus.Search(new { query = "اقتصاد تولیذ ملس" }))["suggestion"]!.GetValue<string>());
        // Suggest is called in-process with sentence scope and gives the same correction.
        Assert.Equal("اقتصاد", corpus.Test.Host.Search.Suggest(new SearchRequest { Query = "اقتصاذ", Scope = SearchScope.Sentence }));
    }

    [Fact]
    public async Task BadRequestsAnswer400AndNoKnownLeader503()
    {
        var empty = await corpus.Search(new { query = "" }, 400);
        Assert.Equal("INVALID_REQUEST", empty["code"]!.GetValue<string>());
        // details[0].path names the failing field.
        Assert.Equal("query", empty["details"]![0]!["path"]![0]!.GetValue<string>());
        // Month 13 is invalid.
        var date = await corpus.Search(new { query = "اقتصاد", dateFrom = "1400/13/40" }, 400);
        Assert.Equal("INVALID_JALALI_DATE", date["code"]!.GetValue<string>());
        // An unknown leader id answers 503 rather than 400.
        var leader = await corpus.Search(new { query = "اقتصاد", leaderIds = new[] { "nobody" } }, 503);
        Assert.Equal("TEMPORARILY_UNAVAILABLE", leader["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task RebuildSearchIndexesContentDb()
    {
        // A fresh host, so adding a speech and rebuilding never touches the shared corpus index.
        using var test = new TestHost();
        test.Host.Speeches.Upsert(new SpeechRecord { Id = "r1", LeaderId = "imam-khomeini", Title = "پیام", Body = "استقلال و آزادی." });
        var body = """{"query":"آزادی","leaderIds":["imam-khomeini"]}""";
        // Upsert alone leaves the speech out of the search index until a rebuild runs.
        Assert.Empty((await test.Post("/api/search", body))["groups"]![0]!["items"]!.AsArray());
        // The rebuild endpoint is posted an empty body.
        await test.Post("/api/app/rebuild-search", "");
        Assert.Equal("r1", (await test.Post("/api/search", body))["groups"]![0]!["items"]![0]!["id"]!.GetValue<string>());
    }
}
