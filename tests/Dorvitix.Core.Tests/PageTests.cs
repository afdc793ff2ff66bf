using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvitix.Core.Api;
using Dorvitix.Core.Data;
using Dorvitix.Core.Models;

namespace Dorvitix.Core.Tests;

/// <summary>
/// One corpus for every page test: speeches of two leaders (one book of two chapters, one speech
/// whose text changed after indexing), a disabled leader's media speech, an index bundle and a
/// two-ayah Qur'an bundle.
/// </summary>
public sealed class Corpus : IDisposable
{
    public const string K = "imam-khomeini", A = "ali-khamenei";
    public TestHost Test { get; } = new();

    static readonly Dictionary<string, string> Bodies = new()
    {
        ["k1"] = "پاراگراف نخست درباره عدالت است.\n\nبسم الله الرحمن الرحیم آیه دوم.\nحدیث پیامبر اینجاست.",
        ["k2"] = "عدالت و آیه دوم در سخن دوم.\nشعری از حافظ خوانده شد.",
        ["k3"] = "عدالت بی‌تاریخ.",
        ["c1"] = "فصل دوم درباره عدالت.",
        ["c2"] = "فصل نخست.",
        // Its evidence follows a stretch with no space, longer than the citation window.
        ["a1"] = new string('ا', 300) + "عدالت نزد رهبر دوم.",
        ["o1"] = "صوت.",
    };

    public Corpus()
    {
        var host = Test.Host;
        host.Leaders.Upsert(new Leader { Id = "off", Slug = "off", Name = "خاموش", Enabled = false, SortOrder = 9 });
        void Add(string id, string leader, string title, string? date, string meta = "{}", string? audio = null, string? video = null) =>
            host.Speeches.Upsert(new SpeechRecord
            {
                Id = id, LeaderId = leader, Title = title, Body = Bodies[id], DateGregorian = date, MetadataJson = meta,
                Year = date == null ? null : int.Parse(date[..4]), AudioUrl = audio, VideoUrl = video,
                SourceUrl = "https://example.org/" + id, Category = id[0] == 'c' ? "کتاب نمونه" : null,
            });
        Add("k1", K, "الف", "2020-03-01", """{"footnotes":[{"number":2,"text":" دوم "},{"number":"1","text":"یک"},{"number":1.5,"text":"x"},{"number":3,"text":" "}],"sahifehVolume":3,"pageStart":"12","page_end":14}""", audio: "https://example.org/k1.mp3");
        Add("k2", K, "ب", "2021-06-01", audio: "", video: "https://example.org/k2.mp4");
        Add("k3", K, "آ", null);
        Add("c1", K, "فصل ۲", "2019-01-01", """{"book":{"id":"bk","order":2,"part":"بخش دوم","startPage":5,"endPage":9},"pageBreaks":[{"p":6,"offset":10},{"p":5,"offset":0},{"p":0,"offset":1}]}""");
        Add("c2", K, "فصل ۱", null, """{"book":{"id":"bk","order":1}}""");
        Add("a1", A, "ج", "2018-02-02", audio: "https://example.org/a1.mp3", video: "https://example.org/a1.mp4");
        Add("o1", "off", "د", "2022-01-01", audio: "https://example.org/o1.mp3");

        object[] Profile(string id, string[] audiences, string[] occasions, string? hash = null) =>
            [id, hash ?? TextHash.BodyHash(Bodies[id]), "خلاصهٔ " + id, new[] { "بند" }, audiences, occasions];
        // A link or citation on the first occurrence of a word in a paragraph of the reader's split.
        (int, int) Span(string id, int paragraph, string word)
        {
            var at = IndexData.ReaderParagraphs(Bodies[id])[paragraph].IndexOf(word, StringComparison.Ordinal);
            return (at, at + word.Length);
        }
        object[] Link(int term, string id, int paragraph, int salience, int def)
        {
            var (start, end) = Span(id, paragraph, "عدالت");
            return [term, id, paragraph, start, end, "", salience, def];
        }
        object?[] Cite(string id, int paragraph, string kind, string word, int? surah = null, int? from = null, int? to = null,
            string? speaker = null, string? origin = null, string? poet = null)
        {
            var (start, end) = Span(id, paragraph, word);
            return [id, paragraph, kind, surah, from, to, speaker, origin, poet, start, end, word + " [1]"];
        }
        var bundle = new
        {
            format = 1, version = "v1",
            lists = new { audiences = new Dictionary<string, string> { ["students"] = "دانشجویان", ["workers"] = "کارگران" },
                          occasions = new Dictionary<string, string> { ["nowruz"] = "نوروز" } },
            themes = new[] { new object?[] { "th", "اجتماعی", null, 0 } },
            terms = new[]
            {
                new object?[] { "justice", "عدالت", "concept", null, new[] { "th" }, new[] { "edalat old" } },
                new object?[] { "freedom", "آزادی", "concept", "یادداشت", Array.Empty<string>(), Array.Empty<string>() },
                new object?[] { "iran", "ایران", "place", null, Array.Empty<string>(), Array.Empty<string>() },
            },
            rels = new[] { new[] { "justice", "freedom", "b" }, new[] { "justice", "iran", "r" } },
            profiles = new[]
            {
                Profile("k1", ["students"], ["nowruz"]), Profile("k2", ["workers"], []), Profile("c1", [], []),
                Profile("a1", ["students"], []), Profile("k3", ["workers"], [], hash: "0000000000000000"),
            },
            links = new[]
            {
                Link(0, "k1", 0, 3, 1), Link(0, "k2", 0, 2, 0), Link(0, "c1", 0, 2, 0), Link(0, "a1", 0, 3, 1), Link(0, "k3", 0, 3, 0),
                Link(1, "k1", 0, 1, 0), Link(9, "k1", 0, 3, 0),
            },
            cites = new[]
            {
                Cite("k1", 1, "Q", "بسم الله", 1, 1, 2), Cite("k2", 0, "Q", "آیه دوم", 1, 2, 2), Cite("a1", 0, "Q", "عدالت", 1, 1, 1),
                Cite("k1", 2, "H", "حدیث پیامبر", speaker: "پیامبر", origin: "کافی، ج۱"),
                Cite("k2", 1, "P", "شعری", poet: "حافظ"),
            },
            related = new[] { new object[] { "k1", "k2", 0.9, new[] { 0, 1, 7 } } },
        };
        host.Index.LoadBundle(TestHost.Gzip(bundle));
        host.Index.LoadQuran(TestHost.Gzip(new
        {
            surahs = new[] { new object[] { 1, "الفاتحة", 7 } },
            ayahs = new[] { new object?[] { 1, 1, "بِسْمِ اللَّهِ", "به نام خدا" }, new object?[] { 1, 2, "الْحَمْدُ لِلَّهِ", null } },
        }));
    }

    public void Dispose() => Test.Dispose();
}

public class PageTests(Corpus corpus) : IClassFixture<Corpus>
{
    const string K = Corpus.K, A = Corpus.A;
    readonly TestHost test = corpus.Test;
    static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static string[] Ids(JsonNode? items, string key = "id") => items!.AsArray().Select(item => item![key]!.GetValue<string>()).ToArray();
    static string S(JsonNode? node) => node!.GetValue<string>();
    static int I(JsonNode? node) => node!.GetValue<int>();

    [Fact]
    public async Task SpeechPageCarriesTextLeaderIndexPanelsAndBookChapters()
    {
        var page = await test.Get("/api/page/speech?id=k1");
        Assert.Equal("الف", S(page["speech"]!["title"]));
        Assert.StartsWith("پاراگراف نخست", S(page["speech"]!["body"]));
        Assert.Equal(K, S(page["leader"]!["id"]));
        Assert.Null(page["chapters"]);
        var index = page["index"]!;
        Assert.Equal("خلاصهٔ k1", S(index["profile"]!["summary"]));
        Assert.Equal("students", S(index["profile"]!["audiences"]![0]));
        // Only terms with a link of salience 2 or more are listed: freedom (salience 1) is not.
        Assert.Equal(["justice"], Ids(index["terms"]));
        Assert.Equal(["Q", "H"], Ids(index["citations"], "kind"));
        Assert.Equal("بسم الله", S(index["citations"]![0]!["quote"]));
        Assert.Equal("الفاتحة", S(index["citations"]![0]!["surahName"]));
        Assert.Equal(["k2"], Ids(index["related"]));
        Assert.Equal(["justice", "freedom"], Ids(index["related"]![0]!["shared"]));

        var chapter = await test.Get("/api/page/speech?id=c1");
        Assert.Equal(["c2", "c1"], Ids(chapter["chapters"], "speechId"));
        Assert.Equal("بخش دوم", S(chapter["chapters"]![1]!["part"]));
        Assert.Equal(5, chapter["chapters"]![1]!["startPage"]!.GetValue<double>());
        // A speech whose text changed since indexing shows no panel.
        Assert.Null((await test.Get("/api/page/speech?id=k3"))["index"]);
        await test.Get("/api/page/speech?id=nope", 404);
    }

    [Fact]
    public async Task LeaderPageFiltersByKnownLabelsAndListingPagesSortsAndFilters()
    {
        var page = await test.Get("/api/page/leader?slug=emam-khomeini&audience=students&occasion=nowruz");
        Assert.Equal(K, S(page["leader"]!["id"]));
        Assert.Equal(["k1"], Ids(page["items"]));
        Assert.Equal("nowruz", S(page["labels"]!["occasion"]));
        // An unknown label is dropped, so the page lists every speech outside books, newest first.
        var all = await test.Get("/api/page/leader?slug=emam-khomeini&audience=nobody");
        Assert.Equal(["k2", "k1", "k3"], Ids(all["items"]));
        Assert.Equal("", S(all["labels"]!["audience"]));
        await test.Get("/api/page/leader?slug=nobody", 404);

        const string list = "/api/leaders/emam-khomeini/speeches";
        var second = await test.Get(list + "?page=2&pageSize=1&sort=date_asc");
        Assert.Equal(3, I(second["total"]));
        Assert.Equal(["k2"], Ids(second["items"]));
        Assert.Equal(["k3", "k1", "k2"], Ids((await test.Get(list + "?sort=title"))["items"]));
        var ranged = await test.Get(list + "?dateFrom=2020-06-01&dateTo=2021-12-31");
        Assert.Equal(["k2"], Ids(ranged["items"]));
        Assert.Equal("۱۴۰۰/۰۳/۱۱", S(ranged["items"]![0]!["dateJalali"]));
        Assert.Null(ranged["items"]![0]!["audioUrl"]);
        Assert.Equal(["k2"], Ids((await test.Get(list + "?audience=workers"))["items"]));
        await test.Get("/api/leaders/nobody/speeches", 404);
    }

    [Fact]
    public async Task MultimediaListsEnabledLeadersMediaByKindAndLeader()
    {
        var all = await test.Get("/api/multimedia");
        Assert.Equal(["k2", "k1", "a1"], Ids(all["items"]));
        Assert.Equal("seyed-ali-khamenei", S(all["items"]![2]!["leaderSlug"]));
        Assert.Equal(["k2", "a1"], Ids((await test.Get("/api/multimedia?mediaKind=video"))["items"]));
        Assert.Equal(["a1"], Ids((await test.Get("/api/multimedia?mediaKind=both"))["items"]));
        Assert.Equal(["k1", "a1"], Ids((await test.Get("/api/multimedia?mediaKind=audio"))["items"]));
        Assert.Equal(["k2", "k1"], Ids((await test.Get("/api/multimedia?leaderId=" + K))["items"]));
    }

    [Fact]
    public async Task BookOpensOnItsFirstChapterAndPortraitAnswersItsBytesType()
    {
        Assert.Equal("c2", S((await test.Get("/api/page/book?id=bk"))["speechId"]));
        await test.Get("/api/page/book?id=none", 404);

        byte[] png = [0x89, 0x50, 0x4E, 0x47], gif = [0x47, 0x49, 0x46, 0x38], jpeg = [0xFF, 0xD8, 0xFF, 0xE0];
        test.Host.Leaders.SetImage(K, png, "https://example.org/k.png");
        test.Host.Leaders.SetImage(A, gif, "https://example.org/a.gif");
        test.Host.Leaders.SetImage("off", jpeg, "https://example.org/o.jpg");
        foreach (var (id, bytes, type) in new[] { (K, png, "image/png"), (A, gif, "image/gif"), ("off", jpeg, "image/jpeg") })
        {
            var response = await test.Send("GET", "/api/media/leader/" + id);
            Assert.Equal((200, type), (response.Status, response.ContentType));
            Assert.Equal(bytes, response.Body);
        }
        Assert.Equal(404, (await test.Send("GET", "/api/media/leader/mojtaba-khamenei")).Status);
    }

    [Fact]
    public async Task ShareSendsParagraphsFootnotesSahifehAndBookPageBreaks()
    {
        var shared = (await test.Post("/api/share/speeches", """{"ids":["k1","c1","k1",5,"missing"]}"""))["speeches"]!;
        Assert.Equal(["c1", "k1"], shared.AsObject().Select(pair => pair.Key).Order());
        var k1 = shared["k1"]!;
        Assert.Equal(3, k1["paragraphs"]!.AsArray().Count);
        Assert.Equal("[{\"number\":1,\"text\":\"یک\"},{\"number\":2,\"text\":\"دوم\"}]", k1["footnotes"]!.ToJsonString(Json));
        Assert.Equal("{\"volume\":3,\"pageStart\":12,\"pageEnd\":14}", k1["sahifeh"]!.ToJsonString());
        Assert.Null(k1["book"]);
        var c1 = shared["c1"]!;
        Assert.Null(c1["sahifeh"]);
        Assert.Equal("کتاب نمونه", S(c1["book"]!["title"]));
        Assert.Equal("[{\"p\":5,\"offset\":0},{\"p\":6,\"offset\":10}]", c1["book"]!["pageBreaks"]!.ToJsonString());
        await test.Post("/api/share/speeches", """{"ids":[]}""", 400);
    }

    [Fact]
    public async Task IndexListsTermsAndCitationsPerLeaderAndSource()
    {
        var terms = await test.Get("/api/index/terms");
        var rows = terms["rows"]!.AsArray().ToDictionary(row => S(row![0]), row => row!);
        Assert.Equal(["freedom", "iran", "justice"], rows.Keys.ToArray());
        // id, label, kind index, links, texts, theme indices, aliases, broader indices, defs
        Assert.Equal("[\"justice\",\"عدالت\",0,3,3,[0],\"edalat old\",[],1]", rows["justice"].ToJsonString(Json));
        Assert.Equal("[2]", rows["freedom"][7]!.ToJsonString());
        Assert.Equal(3, I(rows["iran"][2]));
        Assert.Equal("اجتماعی", S(terms["themes"]![0]!["label"]));
        Assert.Equal(1, I((await test.Get("/api/index/terms?leader=" + A))["rows"]![2]![3]));
        Assert.Equal(1, I((await test.Get("/api/index/terms?src=bk"))["rows"]![2]![3]));

        var quran = await test.Get("/api/index/citations?tab=quran");
        Assert.Equal("[[1,1,\"الفاتحة\",\"بِسْمِ اللَّهِ\",\"به نام خدا\",1],[1,2,\"الفاتحة\",\"الْحَمْدُ لِلَّهِ\",\"\",1]]", quran["ayahs"]!.ToJsonString(Json));
        var hadith = (await test.Get("/api/index/citations?tab=hadith"))["records"]![0]!;
        Assert.Equal(("حدیث پیامبر", "پیامبر", "کافی، ج۱", "k1"), (S(hadith[0]), S(hadith[1]), S(hadith[2]), S(hadith[3])));
        Assert.Equal("حافظ", S((await test.Get("/api/index/citations?tab=poetry"))["records"]![0]![1]));
        Assert.Empty((await test.Get("/api/index/citations?tab=poetry&leader=" + A))["records"]!.AsArray());
        await test.Get("/api/index/citations?tab=other", 400);
    }

    [Fact]
    public async Task TermPageGivesRecordsYearsDefinitionsFirstUseRedirectsAndComparison()
    {
        var page = await test.Get("/api/page/term?id=justice");
        // The leader with most links is chosen; the speech whose text changed (k3) is not counted.
        Assert.Equal(K, S(page["leaderId"]));
        Assert.Equal(3, I(page["total"]));
        Assert.Equal(["k1", "k2", "c1"], Ids(page["records"], "speechId"));
        Assert.Equal("عدالت", S(page["records"]![0]!["evidence"]));
        Assert.Equal(["freedom"], Ids(page["term"]!["narrower"]));
        Assert.Equal(["iran"], Ids(page["term"]!["related"]));
        Assert.Equal("[{\"year\":2019,\"links\":1},{\"year\":2020,\"links\":1},{\"year\":2021,\"links\":1}]", page["years"]!.ToJsonString());
        Assert.Equal(["k1"], Ids(page["definitions"], "speechId"));
        Assert.Equal("پاراگراف نخست درباره عدالت است.", string.Concat(new[] { "before", "evidence", "after" }.Select(key => S(page["definitions"]![0]![key]))));
        Assert.Equal("c1", S(page["firstUse"]!["speechId"]));

        var narrowed = await test.Get("/api/page/term?id=justice&src=speeches&sort=old&year=2021");
        Assert.Equal((1, "old"), (I(narrowed["total"]), S(narrowed["sort"])));
        Assert.Equal("k1", S(narrowed["firstUse"]!["speechId"]));
        var other = (await test.Get("/api/page/term?id=justice&leader=" + A))["records"]!;
        Assert.Equal(["a1"], Ids(other, "speechId"));
        Assert.Equal(("… " + new string('ا', 260), "عدالت"), (S(other[0]!["before"]), S(other[0]!["evidence"])));

        Assert.Equal("/index/justice?leader=x%20y", S((await test.Get("/api/page/term?id=edalat-old&leader=x+y"))["redirect"]));
        await test.Get("/api/page/term?id=nothing", 404);

        var comparison = (await test.Get("/api/page/compare?id=justice"))["comparison"]!;
        Assert.Equal(["k1", "k2", "c1"], Ids(comparison[K], "speechId"));
        Assert.Equal(["a1"], Ids(comparison[A], "speechId"));
        await test.Get("/api/page/compare?id=nothing", 404);
    }

    [Fact]
    public async Task SourcesTabsAndAyahPage()
    {
        var quran = await test.Get("/api/page/sources?tab=quran");
        Assert.Equal(K, S(quran["leaderId"]));
        Assert.Equal("{\"quran\":2,\"hadith\":1,\"poetry\":1}", quran["counts"]![K]!.ToJsonString());
        Assert.Equal("[{\"surah\":1,\"name\":\"الفاتحة\",\"citations\":2,\"ayahs\":[{\"surah\":1,\"ayah\":1,\"citations\":1},{\"surah\":1,\"ayah\":2,\"citations\":1}]}]",
            quran["surahs"]!.ToJsonString(Json));
        Assert.Null(quran["list"]);

        var hadith = await test.Get("/api/page/sources?tab=hadith");
        Assert.Equal("پیامبر", S(hadith["speaker"]));
        Assert.Equal("کافی", S(hadith["groups"]!["origins"]![0]!["key"]));
        Assert.Equal("پیامبر — کافی، ج۱", S(hadith["list"]!["records"]![0]!["sublabel"]));
        Assert.Equal(1, I((await test.Get("/api/page/sources?tab=hadith&origin=" + Uri.EscapeDataString("کافی")))["list"]!["total"]));
        var poetry = await test.Get("/api/page/sources?tab=poetry");
        Assert.Equal(("حافظ", 1), (S(poetry["poet"]), I(poetry["list"]!["total"])));
        var audiences = await test.Get("/api/page/sources?tab=audiences");
        Assert.Equal("{\"students\":{\"ali-khamenei\":1,\"imam-khomeini\":1},\"workers\":{\"imam-khomeini\":1}}",
            Sorted(audiences["labels"]!));
        Assert.Equal(K, S(audiences["leaderId"]));
        Assert.Equal("{\"nowruz\":{\"imam-khomeini\":1}}", Sorted((await test.Get("/api/page/sources?tab=occasions"))["labels"]!));

        // Verse 2 is cited alone (k2) and inside the range 1–2 (k1).
        var ayah = await test.Get("/api/page/ayah?surah=1&ayah=2");
        Assert.Equal(("الفاتحة", "الْحَمْدُ لِلَّهِ"), (S(ayah["ayah"]!["surahName"]), S(ayah["ayah"]!["text"])));
        Assert.Equal("{\"imam-khomeini\":2}", ayah["counts"]!.ToJsonString());
        Assert.Equal(["k1", "k2"], Ids(ayah["records"], "speechId"));
        Assert.Equal(0, I((await test.Get($"/api/page/ayah?surah=1&ayah=2&leader={A}"))["total"]));
        await test.Get("/api/page/ayah?surah=1&ayah=9", 404);
        await test.Get("/api/page/ayah?surah=x&ayah=1", 404);
    }

    static string Sorted(JsonNode node) => node is JsonObject obj
        ? "{" + string.Join(",", obj.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => $"\"{pair.Key}\":{Sorted(pair.Value!)}")) + "}"
        : node.ToJsonString();
}
