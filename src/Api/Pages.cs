/*
 * Builds the JSON payloads for the speech, leader, index-term, comparison, citation-source and
 * Quran-verse pages from a SQLite connection. Each public page method first looks up its main
 * record and returns null if it is absent, then gathers related data from SiteData and IndexData.
 * The term, sources and verse pages follow one path: PickLeader chooses a leader from the query or
 * by a per-page weight, ParseSources narrows that leader's sources, and PageOf reads the page
 * number. These values form an IndexData.Scope for a paged query of PageSize rows. Lists placed
 * into a result are deep-cloned, since a JsonNode that already has a parent cannot be added to
 * another.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

public static class Pages
{
    /// <summary>
    /// Rows per page for the paged record queries in Term, Sources and Ayah.
    /// </summary>
    public const int PageSize = 30;

    /// <summary>
    /// The pseudo-source "speeches" always comes first, followed by this leader's distinct non-null
    /// book ids in sorted order; a leader with books b1 and b2 yields ["speeches","b1","b2"].
    /// </summary>
    public static List<string> AllSources(SqliteConnection connection, string leaderId) =>
        new List<string> {"speeches"}.Concat(
            Sql.Rows(connection,
                    "SELECT DISTINCT book_id FROM speeches WHERE leader_id = $leader AND book_id IS NOT NULL ORDER BY book_id",
                    new {leader = leaderId},
                    reader => reader.GetString(0))).ToList();

    public static List<string> ParseSources(SqliteConnection connection, string leaderId, string? value)
    {
        var all = AllSources(connection, leaderId);
        if (string.IsNullOrWhiteSpace(value)) return all;
        // Entries keep the query's order and only known sources survive, so "b2,zzz" gives ["b2"];
        // duplicates are kept, and "b1,b1" gives ["b1","b1"].
        var picked = value.Split(',').Where(all.Contains).ToList();
        // If nothing valid was picked, all sources are used, so an empty source filter never
        // reaches a query.
        return picked.Count > 0 ? picked : all;
    }

    /// <summary>
    /// Null, non-numeric, zero, negative and 1 all map to page 1.
    /// </summary>
    private static int PageOf(string? value) =>
        int.TryParse(value, out var page) && page > 1 ? page : 1;

    /// <summary>
    /// Each item is copied with DeepClone, so the returned array holds its own nodes.
    /// </summary>
    private static JsonArray Array<T>(IEnumerable<T> items) where T : JsonNode =>
        new JsonArray(items.Select(item => (JsonNode)item.DeepClone()).ToArray());

    private static string PickLeader(List<JsonObject> leaders, string? wanted, Func<string, double> weight)
    {
        // An explicitly requested leader wins when its id is in the list; an unknown id falls
        // through to the weighted choice.
        var chosen = leaders.FirstOrDefault(leader => leader["id"]!.GetValue<string>() == wanted)?["id"]?.GetValue<string>();
        // The leader with the highest weight is chosen. OrderByDescending is stable, so among tied
        // weights the first leader in list order wins. An empty leader list yields null.
        return chosen ?? leaders.OrderByDescending(leader => weight(leader["id"]!.GetValue<string>()))
            .Select(leader => leader["id"]!.GetValue<string>()).FirstOrDefault()!;
    }

    public static JsonObject? Speech(SqliteConnection connection, string id)
    {
        var speech = SiteData.Speech(connection, id);
        if (speech == null) return null;
        var leaderId = speech["leaderId"]!.GetValue<string>();
        // The leader may not be found, in which case "leader" is null.
        var leader = SiteData.Leaders(connection, true).FirstOrDefault(item => item["id"]!.GetValue<string>() == leaderId);
        // Chapters are only included when the speech belongs to a book.
        var book = SiteData.BookOf(connection, id);
        return new JsonObject
        {
            ["speech"] = speech,
            ["leader"] = leader?.DeepClone(),
            ["index"] = IndexData.SpeechIndex(connection, id, speech["body"]!.GetValue<string>()),
            ["leaders"] = Array(SiteData.Leaders(connection, false)),
            ["chapters"] = book == null ? null : SiteData.BookChapters(connection, book),
        };
    }

    public static JsonObject? Leader(SqliteConnection connection, string slug, string? audience, string? occasion)
    {
        var leader = SiteData.Leaders(connection, false).FirstOrDefault(item => item["slug"]!.GetValue<string>() == slug);
        if (leader == null) return null;
        var labels = IndexData.HasIndex(connection);
        var lists = IndexData.Lists(connection);
        // A filter name is kept only when an index exists and the name is a key of the matching
        // list; otherwise it becomes "", which is what ListSpeeches then receives.
        var audienceName = labels && audience != null && lists["audiences"]![audience] != null ? audience : "";
        var occasionName = labels && occasion != null && lists["occasions"]![occasion] != null ? occasion : "";
        // First page of 20 speeches, newest first.
        var speeches = SiteData.ListSpeeches(connection, leader["id"]!.GetValue<string>(), 1, 20, "date_desc", null, null, audience: audienceName, occasion: occasionName);
        return new JsonObject
        {
            ["leader"] = leader.DeepClone(),
            ["items"] = speeches["items"]!.DeepClone(),
            ["total"] = speeches["total"]!.DeepClone(),
            ["labels"] = labels ? new JsonObject {["audience"] = audienceName, ["occasion"] = occasionName} : null,
        };
    }

    public static JsonObject? Term(SqliteConnection connection, string rawId,
        IReadOnlyDictionary<string, string> query)
    {
        var term = IndexData.Term(connection, rawId);
        if (term == null)
        {
            // An id that is not current may be a former id, which is answered with a redirect
            // instead of null.
            var formerId = IndexData.TermIdOfFormer(connection, rawId);
            if (formerId == null) return null;
            // Every key and value is escaped, and the query is carried over unchanged. For
            // example, former id "x" now "y" with leader=a gives "/index/y?leader=a".
            var carried = string.Join("&", query.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
            var moved = "/index/" + Uri.EscapeDataString(formerId) + (carried.Length > 0 ? "?" + carried : "");
            return new JsonObject {["redirect"] = moved};
        }
        var leaders = SiteData.Leaders(connection, false);
        var byLeader = new Dictionary<string, int>();
        // Links are summed per leader across all stats entries; repeated entries for the same
        // leader add up. This sum is the PickLeader weight, so the default leader is the one with
        // the most links.
        foreach (var stat in term["stats"]!.AsArray())
        {
            var id = stat!["leaderId"]!.GetValue<string>();
            byLeader[id] = byLeader.GetValueOrDefault(id) + stat["links"]!.GetValue<int>();
        }
        var leaderId = PickLeader(leaders, query.GetValueOrDefault("leader"), id => byLeader.GetValueOrDefault(id));
        var sources = ParseSources(connection, leaderId, query.GetValueOrDefault("src"));
        var scope = new IndexData.Scope(leaderId, sources);
        // A missing, unparsable or zero year gives null, meaning no year filter.
        int? year = int.TryParse(query.GetValueOrDefault("year"), out var parsedYear) && parsedYear != 0 ? parsedYear : null;
        // Any sort other than "old" or "new" falls back to "salience".
        var sort = query.GetValueOrDefault("sort") is "old" or "new" ? query["sort"] : "salience";
        var page = PageOf(query.GetValueOrDefault("page"));
        // The queries use the term's own id, not rawId.
        var (total, records) = IndexData.TermRecords(connection, term["id"]!.GetValue<string>(), scope, year, sort, page, PageSize);
        return new JsonObject
        {
            ["term"] = term,
            ["leaders"] = Array(leaders),
            ["leaderId"] = leaderId,
            ["sources"] = new JsonArray(sources.Select(source => (JsonNode)source).ToArray()),
            ["year"] = year,
            ["sort"] = sort,
            ["page"] = page,
            ["total"] = total,
            ["records"] = records,
            ["years"] = IndexData.TermYears(connection, term["id"]!.GetValue<string>(), scope),
            ["definitions"] = IndexData.Definitions(connection, term["id"]!.GetValue<string>(), scope),
            ["firstUse"] = IndexData.FirstUse(connection, term["id"]!.GetValue<string>(), scope),
        };
    }

    public static JsonObject? Compare(SqliteConnection connection, string id)
    {
        var term = IndexData.Term(connection, id);
        // A missing term gives null.
        if (term == null) return null;
        return new JsonObject
        {
            ["term"] = term,
            ["leaders"] = Array(SiteData.Leaders(connection, false)),
            ["comparison"] = IndexData.Comparison(connection, term["id"]!.GetValue<string>(), 5),
        };
    }

    public static JsonObject? Sources(SqliteConnection connection, IReadOnlyDictionary<string, string> query)
    {
        var leaders = SiteData.Leaders(connection, false);
        var counts = IndexData.CitationCounts(connection);
        var kinds = new HashSet<string> {"hadith", "poetry"};
        var labels = new HashSet<string> {"audiences", "occasions"};
        // The tab is "quran" unless the query names one of the four other tabs.
        var tab = kinds.Contains(query.GetValueOrDefault("tab")) || labels.Contains(query.GetValueOrDefault("tab"))
            ? query["tab"] : "quran";
        var labelled = labels.Contains(tab);
        // Label tabs work on a copy of their count table; the other tabs get an empty object.
        var table = labelled ? IndexData.LabelCounts(connection)[tab]!.DeepClone().AsObject() : new JsonObject();
        // On label tabs the weight is the sum of this leader's count over every row of the table.
        // Otherwise it is the leader's count for the tab, with 0 when absent.
        var leaderId = PickLeader(leaders, query.GetValueOrDefault("leader"), id => labelled
            ? table.Sum(row => row.Value?[id]?.GetValue<int>() ?? 0)
            : counts[id]?[tab]?.GetValue<int>() ?? 0);
        var sources = ParseSources(connection, leaderId, query.GetValueOrDefault("src"));
        var scope = new IndexData.Scope(leaderId, sources);
        var page = PageOf(query.GetValueOrDefault("page"));
        // Surahs are only loaded for the Quran tab.
        var surahs = tab == "quran" ? IndexData.CitedSurahs(connection, scope) : new JsonArray();
        // Tabs other than hadith and poetry get the same three keys with empty arrays, so the
        // result keeps one shape.
        var groups = tab is "hadith" or "poetry"
            ? IndexData.CitationGroups(connection, scope)
            : new JsonObject {["speakers"] = new JsonArray(), ["origins"] = new JsonArray(), ["poets"] = new JsonArray()};
        string? speaker = query.GetValueOrDefault("speaker"), origin = query.GetValueOrDefault("origin"), poet = query.GetValueOrDefault("poet");
        // Without a chosen speaker, origin or poet, the hadith and poetry tabs
        // open on the first named group.
        if (tab == "hadith" && speaker == null && origin == null && groups["speakers"]!.AsArray().Count > 0)
            speaker = FirstGroupKey(groups["speakers"]!.AsArray());
        if (tab == "poetry" && poet == null && groups["poets"]!.AsArray().Count > 0)
            poet = FirstGroupKey(groups["poets"]!.AsArray());
        // "_" stands for the empty group key, matching what FirstGroupKey returns.
        string? Decode(string value) => value == "_" ? "" : value;
        // A hadith speaker takes precedence over an origin. Quran and label tabs get no filter,
        // which leaves "list" null.
        var filter = tab == "hadith" && speaker != null ? new IndexData.CitationFilter("H", null, null, Decode(speaker), null, null)
            : tab == "hadith" && origin != null ? new IndexData.CitationFilter("H", null, null, null, Decode(origin), null)
            : tab == "poetry" && poet != null ? new IndexData.CitationFilter("P", null, null, null, null, Decode(poet))
            : null;
        JsonObject? list = null;
        if (filter != null)
        {
            var (total, records) = IndexData.CitationRecords(connection, filter, scope, page, PageSize);
            list = new JsonObject {["total"] = total, ["records"] = records};
        }
        var result = new JsonObject
        {
            ["leaders"] = Array(leaders),
            ["tab"] = tab,
            ["leaderId"] = leaderId,
            ["sources"] = new JsonArray(sources.Select(source => (JsonNode)source).ToArray()),
            ["page"] = page,
            ["counts"] = counts,
            ["labels"] = table,
            ["surahs"] = surahs,
            ["groups"] = groups,
            ["q"] = query.GetValueOrDefault("q") ?? "",
            ["list"] = list,
            ["names"] = new JsonObject(),
        };
        // These keys are written only when set, including values defaulted above.
        if (speaker != null) result["speaker"] = speaker;
        if (origin != null) result["origin"] = origin;
        if (poet != null) result["poet"] = poet;
        return result;
    }

    public static JsonObject? Ayah(SqliteConnection connection, int surah, int ayahNumber,
        IReadOnlyDictionary<string, string> query)
    {
        var ayah = IndexData.Ayah(connection, surah, ayahNumber);
        if (ayah == null) return null;
        var leaders = SiteData.Leaders(connection, false);
        var counts = new JsonObject();
        // Counts per leader the Quran citations of this surah whose verse range covers the verse.
        // A citation of verses 3 to 7 counts for verse 5.
        foreach (var (leader, count) in Sql.Rows(connection,
            "SELECT leader_id, COUNT(*) FROM citations_live WHERE kind = 'Q' AND surah = $surah AND $ayah BETWEEN ayah_from AND ayah_to GROUP BY leader_id",
            new {surah, ayah = ayahNumber},
            reader => (reader.GetString(0), reader.GetInt32(1))))
            counts[leader] = count;
        // The leader with the most citations of this verse is the default.
        var leaderId = PickLeader(leaders, query.GetValueOrDefault("leader"), id => counts[id]?.GetValue<int>() ?? 0);
        var sources = ParseSources(connection, leaderId, query.GetValueOrDefault("src"));
        var page = PageOf(query.GetValueOrDefault("page"));
        var filter = new IndexData.CitationFilter("Q", surah, ayahNumber, null, null, null);
        var (total, records) = IndexData.CitationRecords(connection, filter,
            new IndexData.Scope(leaderId, sources), page, PageSize);
        return new JsonObject
        {
            ["ayah"] = ayah,
            ["leaders"] = Array(leaders),
            ["counts"] = counts,
            ["leaderId"] = leaderId,
            ["sources"] = new JsonArray(sources.Select(source => (JsonNode)source).ToArray()),
            ["page"] = page,
            ["total"] = total,
            ["records"] = records,
        };
    }

    /// <summary>
    /// Picks the first group with a non-empty key, else the first group. An empty or missing key
    /// becomes "_". list[0] fails on an empty array; the calls in Sources pass only arrays that
    /// have items.
    /// </summary>
    internal static string FirstGroupKey(JsonArray list)
    {
        var group = list.FirstOrDefault(item => item!["key"]!.GetValue<string>().Length > 0) ?? list[0];
        var key = group?["key"]?.GetValue<string>();
        return string.IsNullOrEmpty(key) ? "_" : key;
    }
}
