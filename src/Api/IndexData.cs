/*
 * Read-only queries over a SQLite term index, citation tables and Qur'an tables, each turned into
 * JSON nodes for an API. Most reads take a Scope, and its leader id and source list are bound as
 * parameters on the command that runs the query. Term-link and citation reads both end up as
 * LinkRow values and go through WithText. WithText decompresses the speech bodies with Bodies,
 * splits them with ReaderParagraphs and cuts a bounded excerpt around the stored character
 * offsets. Those offsets only line up when the paragraphs come from this same split. Themes feeds
 * both the compact and the single-term views, and Fold gives the folded comparison form that
 * TermIdOfFormer uses to match ids against aliases.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dorvitix.Core.Data;
using Dorvitix.Core.Persian;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

/// <summary>
/// Data layer of the term index «فهرست موضوعی»: the serving reads of index_terms /
/// index_links / index_term_stats, plus the citation and controlled-vocabulary reads.
/// </summary>
public static partial class IndexData
{
    /// <summary>
    /// Filter for scoped reads. LeaderId is bound as $leader, and Sources is expanded by Sql.In
    /// into an IN list whose parameters use the "s" prefix.
    /// </summary>
    public sealed record Scope(string LeaderId, IReadOnlyList<string> Sources);

    /// <summary>
    /// Order matters: TermsCompact sends each term's position in this array as its kind index and
    /// ships the array as "kinds". An unknown kind gets IndexOf -1, which Math.Max turns into 0,
    /// the first entry.
    /// </summary>
    public static readonly string[] Kinds = ["concept", "term", "person", "place", "event", "org"];

    /// <summary>
    /// One index link or citation with everything WithText needs. EvStart and EvEnd are character
    /// offsets into the paragraph numbered Paragraph in the ReaderParagraphs split. Sublabel,
    /// Salience and IsDef are left out of the output when null.
    /// </summary>
    private sealed record LinkRow(
        string SpeechId, string LeaderId, string Source, string Title, string? Category, string DateJalali, string? DateGregorian,
        int Paragraph, int EvStart, int EvEnd, string? Sublabel, int? Salience, bool? IsDef);

    /// <summary>
    /// The column order must match the ordinals ReadLink reads, 0 through 12. Title, category and
    /// date_jalali come from speeches (alias s), and the rest come from the link (alias l).
    /// Comparison rewrites the "l." prefixes as text, so every link column must keep that prefix.
    /// </summary>
    private const string LinkColumns = "l.speech_id, l.leader_id, l.source, s.title, s.category, s.date_jalali, l.date_gregorian, l.paragraph,\r\nl.ev_start, l.ev_end, l.sublabel, l.salience, l.is_def";

    /// <summary>
    /// True once index_links_live has at least one row; SpeechIndex returns null before any other
    /// query when this is false.
    /// </summary>
    public static bool HasIndex(SqliteConnection connection)
    {
        return Sql.Scalar(connection, "SELECT EXISTS(SELECT 1 FROM index_links_live)") == 1;
    }

    /// <summary>
    /// Reads the themes in ord order. byId maps each theme id to its position and its object. The
    /// returned array holds deep clones because a JsonNode can have only one parent, so the
    /// originals in byId stay free to use. Duplicate theme ids would make ToDictionary throw.
    /// </summary>
    private static JsonArray Themes(SqliteConnection connection, out Dictionary<string, (int At, JsonObject Theme)> byId)
    {
        var themes = Sql.Rows(connection, "SELECT id, label, note FROM index_themes ORDER BY ord", null, reader => new JsonObject
        {
            ["id"] = reader.GetString(0),
            ["label"] = reader.GetString(1),
            ["note"] = Sql.Str(reader, 2),
        });
        // Example: themes ordered A, B, C give byId["B"] = (1, B), and that 1 is what TermsCompact
        // writes as a theme index.
        byId = themes.Select((theme, index) => (theme, index)).ToDictionary(item => item.theme["id"]!.GetValue<string>(), item => (item.index, item.theme));
        return new JsonArray([.. themes.Select(row => (JsonNode)row.DeepClone())]);
    }

    /// <summary>A cross-section of the index: compact arrays (id,label,kindIndex,links,texts,themeIdx[],aliases,broaderIdx[],defs).</summary>
    public static JsonObject TermsCompact(SqliteConnection connection, Scope scope)
    {
        // themeAt is used below to turn each term's theme ids into positions in this themes array.
        var themes = Themes(connection, out var themeAt);

        using var command = connection.CreateCommand();
        // Sql.In adds the source parameters to this command and returns the IN list text that is
        // spliced into the query below.
        var sources = Sql.In(command, "s", scope.Sources);
        command.Parameters.AddWithValue("$leader", scope.LeaderId);
        // The LEFT JOIN keeps every term, including those with no stats in scope; COALESCE turns
        // their missing sums into 0. Stats are summed over all sources in scope for the one
        // leader. ORDER BY t.id fixes the row positions that the broader indices refer to.
        command.CommandText = $"""
SELECT t.id, t.label, t.kind, t.themes, t.aliases,
       COALESCE(s.links, 0), COALESCE(s.texts, 0), COALESCE(s.defs, 0)
FROM index_terms t
LEFT JOIN (
  SELECT term_id, SUM(links) AS links, SUM(texts) AS texts, SUM(defs) AS defs FROM index_term_stats
  WHERE leader_id = $leader AND source IN {sources} GROUP BY term_id
) s ON s.term_id = t.id
ORDER BY t.id
""";
        // All rows are buffered first so that every term's position is known before broader links
        // are turned into indices.
        var rows = new List<(string Id, string Label, string Kind, List<string> Themes, List<string> Aliases, int Links, int Texts, int Defs)>();
        using (var reader = command.ExecuteReader())
            while (reader.Read())
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), Sql.JsonList(reader, 3), Sql.JsonList(reader, 4), reader.GetInt32(5), reader.GetInt32(6), reader.GetInt32(7)));
        // Maps term id to row position. A repeated id would make ToDictionary throw.
        var index = rows.Select((row, i) => (row.Id, i)).ToDictionary(item => item.Id, item => item.i);

        // child → the indices of its broader terms.
        var broaders = new Dictionary<string, List<int>>();
        // A 'broader' row (a, b) makes a a broader term of b, so a's position is added to b's
        // list. Example: rel (x, y) with x at row 4 gives broaders["y"] = [4]. Rows whose a is not
        // a known term are skipped.
        foreach (var (a, b) in Sql.Rows(connection, "SELECT a, b FROM index_rels WHERE rel = 'broader'", null, reader => (A: reader.GetString(0), B: reader.GetString(1))))
            if (index.TryGetValue(a, out var parent))
                (broaders.TryGetValue(b, out var list) ? list : broaders[b] = []).Add(parent);

        var array = new JsonArray();
        // Each row is a positional array: id, label, kind index, links, texts, theme indices,
        // aliases joined with "|", broader row indices, defs. Theme ids missing from index_themes
        // are dropped.
        foreach (var row in rows)
            array.Add(new JsonArray(
                row.Id, row.Label, Math.Max(0, Array.IndexOf(Kinds, row.Kind)), row.Links, row.Texts,
                new JsonArray([.. row.Themes.Where(themeAt.ContainsKey).Select(id => (JsonNode)themeAt[id].At)]),
                string.Join("|", row.Aliases),
                new JsonArray([.. broaders.GetValueOrDefault(row.Id) ?? []]),
                row.Defs));

        // kinds and themes travel with the rows so a client can resolve the kind and theme
        // indices.
        return new JsonObject { ["kinds"] = new JsonArray([.. Kinds]), ["themes"] = themes, ["rows"] = array };
    }

    /// <summary>
    /// Full record of one term, including its relations and its unscoped stats. Returns null when
    /// the id matches no term.
    /// </summary>
    public static JsonObject? Term(SqliteConnection connection, string id)
    {
        // The row.Id null test below is this method's not-found check.
        var row = Sql.One(connection, "SELECT id, label, kind, scope_note, themes, aliases FROM index_terms WHERE id = $id",
            new { id },
            reader => (Id: reader.GetString(0), Label: reader.GetString(1), Kind: reader.GetString(2), Scope: Sql.Str(reader, 3), Themes: Sql.JsonList(reader, 4), Aliases: Sql.JsonList(reader, 5)));
        if (row.Id is null) return null;

        // The full theme list is read, and the result keeps only this term's themes, in
        // index_themes ord order rather than the term's own order.
        var themes = Themes(connection, out _);

        JsonObject Link(SqliteDataReader reader) => new()
        {
            ["id"] = reader.GetString(0), ["label"] = reader.GetString(1),
        };

        // Broader terms are the a side of 'broader' rows whose b is this term, sorted by label.
        var broaders = Sql.Rows(connection, "SELECT t.id, t.label FROM index_rels r JOIN index_terms t ON t.id = r.a WHERE r.b = $id AND r.rel = 'broader' ORDER BY t.label", new { id }, Link);
        // Narrower terms are the reverse direction. Each carries its links summed over every
        // leader and source, with no scope, and they are ordered by that sum descending, then by
        // label.
        var narrowers = Sql.Rows(connection, "SELECT t.id, t.label, COALESCE((SELECT SUM(links) FROM index_term_stats s WHERE s.term_id = t.id), 0) AS links\r\nFROM index_rels r JOIN index_terms t ON t.id = r.b\r\nWHERE r.a = $id AND r.rel = 'broader' ORDER BY links DESC, t.label", new { id },
            reader => new JsonObject { ["id"] = reader.GetString(0), ["label"] = reader.GetString(1), ["links"] = reader.GetInt32(2) });
        // 'related' is read in both directions: a row matches when either end is this term, and
        // the CASE joins to the other end.
        var related = Sql.Rows(connection, """
SELECT t.id, t.label FROM index_rels r JOIN index_terms t ON t.id = CASE WHEN r.a = $id THEN r.b ELSE r.a END
WHERE (r.a = $id OR r.b = $id) AND r.rel = 'related' ORDER BY t.label
""", new { id }, Link);
        // One entry per leader and source with no scope filter. Both dates go through DateOrNull.
        var stats = Sql.Rows(connection, "SELECT leader_id, source, links, texts, first_date, last_date FROM index_term_stats WHERE term_id = $id", new { id },
            reader => new JsonObject
            {
                ["leaderId"] = reader.GetString(0), ["source"] = reader.GetString(1), ["links"] = reader.GetInt32(2), ["texts"] = reader.GetInt32(3),
                ["firstDate"] = SiteData.DateOrNull(Sql.Str(reader, 4)), ["lastDate"] = SiteData.DateOrNull(Sql.Str(reader, 5)),
            });

        // Theme objects are deep-cloned because they already belong to the themes array.
        return new JsonObject
        {
            ["id"] = row.Id,
            ["label"] = row.Label,
            ["kind"] = row.Kind,
            ["scopeNote"] = row.Scope,
            ["themes"] = new JsonArray([.. themes.Where(theme => row.Themes.Contains(theme!["id"]!.GetValue<string>())).Select(theme => (JsonNode?)theme!.DeepClone())]),
            ["aliases"] = new JsonArray([.. row.Aliases.Select(alias => (JsonNode)alias)]),
            ["broader"] = new JsonArray([.. broaders]),
            ["narrower"] = new JsonArray([.. narrowers]),
            ["related"] = new JsonArray([.. related]),
            ["stats"] = new JsonArray([.. stats]),
        };
    }

    /// <summary>A former id points to the term whose aliases hold it.</summary>
    public static string? TermIdOfFormer(SqliteConnection connection, string id)
    {
        // ids write spaces as hyphens, so both sides are folded and compared in that form.
        var wanted = Fold(id.Replace('-', ' ')).Replace(' ', '-');
        // Only terms whose aliases text is not exactly '[]' are scanned, and each alias is folded
        // and hyphenated the same way as the id. Example: id "foo-bar" becomes "foo bar", then
        // folds to "foo bar", then becomes "foo-bar"; the alias "Foo  Bar" also ends as "foo-bar".
        // The query has no ORDER BY, so when several terms match, whichever row comes first wins.
        foreach (var row in Sql.Rows(connection, "SELECT id, aliases FROM index_terms WHERE aliases <> '[]'", null, reader => (Id: reader.GetString(0), Aliases: Sql.JsonList(reader, 1))))
            if (row.Aliases.Any(alias => Fold(alias).Replace(' ', '-') == wanted)) return row.Id;
        // No alias matched.
        return null;
    }

    /// <summary>
    /// Link counts per year for one term in scope. Links with a null year are excluded, and years
    /// with no links are absent rather than given as 0.
    /// </summary>
    public static JsonArray TermYears(SqliteConnection connection, string id, Scope scope)
    {
        using var command = connection.CreateCommand();
        var sources = Sql.In(command, "s", scope.Sources);
        command.CommandText = $"""
SELECT year, COUNT(*) FROM index_links_live
WHERE term_id = $id AND leader_id = $leader AND source IN {sources} AND year IS NOT NULL
GROUP BY year ORDER BY year
""";
        // $id and $leader are added after the text is set. The source parameters were already
        // added by Sql.In.
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$leader", scope.LeaderId);
        var array = new JsonArray();
        using var reader = command.ExecuteReader();
        while (reader.Read()) array.Add(new JsonObject { ["year"] = reader.GetInt32(0), ["links"] = reader.GetInt32(1) });
        return array;
    }

    /// <summary>
    /// The ordinals follow LinkColumns. Only the Gregorian date passes through DateOrNull. is_def
    /// is read as an integer, where any nonzero value means true and NULL stays null.
    /// </summary>
    private static LinkRow ReadLink(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), Sql.Str(reader, 4), Sql.Str(reader, 5), SiteData.DateOrNull(Sql.Str(reader, 6)),
        reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9), Sql.Str(reader, 10),
        reader.IsDBNull(11) ? null : reader.GetInt32(11), reader.IsDBNull(12) ? null : reader.GetInt32(12) != 0);

    /// <summary>Index links of a term within a scope (index_links_live carries the effective links).</summary>
    private static List<LinkRow> Links(SqliteConnection connection, string where, Scope scope, string id, string tail, Action<SqliteCommand>? extra = null)
    {
        // where and tail are spliced into the SQL as raw text. where starts with AND, and tail
        // carries ORDER BY and LIMIT. Any parameter named in those fragments, such as $year, must
        // be bound through extra.
        using var command = connection.CreateCommand();
        var sources = Sql.In(command, "s", scope.Sources);
        command.CommandText = $"""
SELECT {LinkColumns} FROM index_links_live l JOIN speeches s ON s.id = l.speech_id
WHERE l.term_id = $id AND l.leader_id = $leader AND l.source IN {sources} {where} {tail}
""";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$leader", scope.LeaderId);
        // Runs after the base parameters so the fragments' own parameters sit on this same command
        // before it executes.
        extra?.Invoke(command);
        var rows = new List<LinkRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) rows.Add(ReadLink(reader));
        return rows;
    }

    // The reader view's citation window (chars) around a link.
    private const int Window = 260;

    // The reader's paragraph split: blank-only parts are dropped.
    public static List<string> ReaderParagraphs(string body)
    {
        // Splits on runs of newlines, so "a\n\nb" gives two paragraphs. Parts made only of
        // whitespace are removed, which shifts later indices, so stored paragraph numbers are only
        // meaningful against this exact split.
        return Regex.Split(body, @"\n+").Where(paragraph => paragraph.Trim().Length > 0).ToList();
    }

    /// <summary>Attaches a bounded window around the evidence; whole = the full paragraph.</summary>
    private static JsonArray WithText(SqliteConnection connection, IReadOnlyList<LinkRow> rows, bool whole = false)
    {
        var array = new JsonArray();
        // No rows means no body query at all.
        if (rows.Count == 0) return array;

        // Each distinct speech body is fetched and split once, however many of its links appear in
        // rows.
        var bodies = Bodies(connection, rows.Select(row => row.SpeechId).Distinct().ToList()).ToDictionary(item => item.Key, item => ReaderParagraphs(item.Value));
        foreach (var row in rows)
        {
            // A row whose speech body was not found, or whose paragraph index is outside the
            // split, is skipped. The output can therefore hold fewer entries than rows.
            if (!bodies.TryGetValue(row.SpeechId, out var paragraphs) || row.Paragraph < 0 || row.Paragraph >= paragraphs.Count) continue;
            var paragraph = paragraphs[row.Paragraph];
            // The offsets are clamped into the paragraph, and the end is never before the start.
            // Example: in a 100-character paragraph, EvStart 120 and EvEnd 130 become 100 and 100,
            // which gives empty evidence.
            var evStart = Math.Max(0, Math.Min(row.EvStart, paragraph.Length));
            var evEnd = Math.Max(evStart, Math.Min(row.EvEnd, paragraph.Length));
            var windowStart = 0;
            var windowEnd = paragraph.Length;
            if (!whole)
            {
                // The window reaches up to Window characters on each side. Example: with a
                // 1000-character paragraph and evidence at 500–520, the window is 240–780 before
                // the snapping below.
                windowStart = Math.Max(0, evStart - Window);
                windowEnd = Math.Min(paragraph.Length, evEnd + Window);
                // The window's left edge moves forward to just after the next space, so the
                // excerpt does not open mid-word. If no space follows before the evidence, the raw
                // edge stays.
                if (windowStart > 0) { var space = paragraph.IndexOf(' ', windowStart); windowStart = space >= 0 && space < evStart ? space + 1 : windowStart; }
                // The right edge is pulled back to the last space at or before it, but only when
                // that space lies after the evidence. Example: with edge 780 and last space 775,
                // after ends at 775.
                if (windowEnd < paragraph.Length) { var space = paragraph.LastIndexOf(' ', windowEnd); windowEnd = space > evEnd ? space : windowEnd; }
            }
            // An ellipsis is added only on a side that was actually cut, so whole = true never
            // adds one. before, evidence and after together are the text from windowStart to
            // windowEnd.
            var obj = new JsonObject
            {
                ["speechId"] = row.SpeechId, ["leaderId"] = row.LeaderId, ["source"] = row.Source, ["title"] = row.Title,
                ["category"] = row.Category, ["dateJalali"] = SiteData.JalaliOf(row.DateJalali, row.DateGregorian),
                ["dateGregorian"] = row.DateGregorian, ["paragraph"] = row.Paragraph,
                ["before"] = (windowStart > 0 ? "… " : "") + paragraph[windowStart..evStart],
                ["evidence"] = paragraph[evStart..evEnd],
                ["after"] = paragraph[evEnd..windowEnd] + (windowEnd < paragraph.Length ? " …" : ""),
                ["evStart"] = evStart, ["evEnd"] = evEnd,
            };
            // Optional fields are written only when present, so citation rows, whose salience and
            // isDef are null, carry neither.
            if (row.Sublabel is not null) obj["sublabel"] = row.Sublabel;
            if (row.Salience is not null) obj["salience"] = row.Salience;
            if (row.IsDef is not null) obj["isDef"] = row.IsDef;
            array.Add(obj);
        }
        return array;
    }

    private static Dictionary<string, string> Bodies(SqliteConnection connection, IReadOnlyList<string> ids)
    {
        // Keyed ordinally by speech id. Ids with no speeches row are simply absent from the
        // result.
        var bodies = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ids are queried in batches of 400, each batch becoming its own IN list.
        foreach (var chunk in ids.Chunk(400))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id, body_compressed FROM speeches WHERE id IN " + Sql.In(command, "i", chunk);
            using var reader = command.ExecuteReader();
            while (reader.Read()) bodies[reader.GetString(0)] = BodyCompression.Decompress((byte[])reader.GetValue(1));
        }
        return bodies;
    }

    /// <summary>All of a term's instances in scope, filtered and paginated (a counted path).</summary>
    public static (int Total, JsonArray Rows) TermRecords(SqliteConnection connection, string id, Scope scope, int? year, string sort, int page, int size)
    {
        // The same year fragment is used by both the count query and the page query, and each
        // binds $year only when a year is given.
        var filter = year is null ? "" : "AND l.year = $year";
        int total;
        using (var counter = connection.CreateCommand())
        {
            var sources = Sql.In(counter, "s", scope.Sources);
            counter.CommandText = $"SELECT COUNT(*) FROM index_links_live l WHERE l.term_id = $id AND l.leader_id = $leader AND l.source IN {sources} {filter}";
            counter.Parameters.AddWithValue("$id", id);
            counter.Parameters.AddWithValue("$leader", scope.LeaderId);
            if (year is not null) counter.Parameters.AddWithValue("$year", year.Value);
            // total counts matching links in scope, which is the figure for paging.
            total = Convert.ToInt32(counter.ExecuteScalar());
        }

        // "old" and "new" sort by Gregorian date. IS NULL sorts false before true, so undated
        // links come last. Any other value sorts by relevance: salience, then definitions first,
        // then newest. speech_id and paragraph break ties so pages keep a stable order.
        var order = sort switch
        {
            "old" => "l.date_gregorian IS NULL, l.date_gregorian ASC, l.speech_id, l.paragraph",
            "new" => "l.date_gregorian IS NULL, l.date_gregorian DESC, l.speech_id, l.paragraph",
            _ => "l.salience DESC, l.is_def DESC, l.date_gregorian IS NULL, l.date_gregorian DESC, l.speech_id, l.paragraph",
        };
        // A page below 1 is treated as page 1. Example: page 3 with size 20 gives LIMIT 20 OFFSET
        // 40.
        var rows = Links(connection, filter, scope, id, $"ORDER BY {order} LIMIT {size} OFFSET {(Math.Max(1, page) - 1) * size}", command => { if (year is not null) command.Parameters.AddWithValue("$year", year.Value); });
        return (total, WithText(connection, rows));
    }

    public static JsonArray Definitions(SqliteConnection connection, string id, Scope scope)
    {
        // Up to three definition links, earliest dated first with undated ones last, each given
        // the whole paragraph instead of a window.
        return WithText(connection, Links(connection, "AND l.is_def = 1", scope, id, "ORDER BY l.date_gregorian IS NULL, l.date_gregorian ASC, l.speech_id, l.paragraph LIMIT 3"), whole: true);
    }

    public static JsonNode? FirstUse(SqliteConnection connection, string id, Scope scope)
    {
        // The earliest dated link. Undated links are excluded, and the result is null when none
        // exists or when WithText skips that one row.
        var rows = WithText(connection, Links(connection, "AND l.date_gregorian IS NOT NULL", scope, id, "ORDER BY l.date_gregorian ASC, l.speech_id, l.paragraph LIMIT 1"));
        // Cloned because rows[0] already belongs to the rows array.
        return rows.Count > 0 ? rows[0]!.DeepClone() : null;
    }

    /// <summary>One term's occurrences bucketed by leader (the comparison tab), top N per leader.</summary>
    public static JsonObject Comparison(SqliteConnection connection, string id, int perLeader = 5)
    {
        // best keeps one link per speech: the one with the highest salience, then a definition,
        // then the earliest paragraph. ranked numbers those per leader by salience, definition,
        // then newest date, and only ranks up to $per are kept. This read has no scope. The
        // Replace calls move LinkColumns onto alias r, then point title, category and date_jalali
        // back at speeches.
        var rows = Sql.Rows(connection, $"""
WITH best AS (
  SELECT l.*, ROW_NUMBER() OVER (PARTITION BY l.speech_id ORDER BY l.salience DESC, l.is_def DESC, l.paragraph) AS in_text
  FROM index_links_live l WHERE l.term_id = $id
), ranked AS (
  SELECT b.*, ROW_NUMBER() OVER (PARTITION BY b.leader_id ORDER BY b.salience DESC, b.is_def DESC, b.date_gregorian IS NULL, b.date_gregorian DESC) AS rank
  FROM best b WHERE b.in_text = 1
)
SELECT {LinkColumns.Replace("l.", "r.")} FROM ranked r JOIN speeches s ON s.id = r.speech_id
WHERE r.rank <= $per ORDER BY r.leader_id, r.rank
""".Replace("r.title", "s.title").Replace("r.category", "s.category").Replace("r.date_jalali", "s.date_jalali"),
            new { id, per = perLeader }, ReadLink);
        // Rows arrive ordered by leader and then rank, and the buckets below keep that order.
        var array = WithText(connection, rows);
        var result = new JsonObject();
        foreach (var node in array)
        {
            var leader = node!["leaderId"]!.GetValue<string>();
            // A leader's bucket is created with its first row, so leaders without rows have no
            // key. Nodes are cloned because each already belongs to array.
            if (result[leader] is not JsonArray bucket) result[leader] = bucket = [];
            bucket.Add(node.DeepClone());
        }
        return result;
    }

    /// <summary>Per-speech panels: profile + index terms + citations + related — or null when none exist.</summary>
    public static JsonObject? SpeechIndex(SqliteConnection connection, string speechId, string body)
    {
        // With an empty index, none of the other panels is queried.
        if (!HasIndex(connection)) return null;

        // outline, audiences and occasions are stored as JSON text and parsed here, with NULL
        // becoming an empty array.
        var profile = Sql.One(connection, "SELECT summary, outline, audiences, occasions FROM profiles_live WHERE speech_id = $id", new { id = speechId },
            reader => new JsonObject
            {
                ["summary"] = Sql.Str(reader, 0),
                ["outline"] = JsonNode.Parse(Sql.Str(reader, 1) ?? "[]"),
                ["audiences"] = JsonNode.Parse(Sql.Str(reader, 2) ?? "[]"),
                ["occasions"] = JsonNode.Parse(Sql.Str(reader, 3) ?? "[]"),
            });

        // One entry per term linked in this speech, where paragraphs is its link count. A term is
        // kept only if at least one of its links has salience of 2 or more. Terms are ordered by
        // total salience and capped at 18.
        var terms = Sql.Rows(connection, """
SELECT t.id, t.label, t.kind, COUNT(*) FROM index_links_live l JOIN index_terms t ON t.id = l.term_id
WHERE l.speech_id = $id GROUP BY t.id, t.label, t.kind HAVING MAX(l.salience) >= 2
ORDER BY SUM(l.salience) DESC, t.label LIMIT 18
""", new { id = speechId },
            reader => new JsonObject { ["id"] = reader.GetString(0), ["label"] = reader.GetString(1), ["kind"] = reader.GetString(2), ["paragraphs"] = reader.GetInt32(3) });

        // Citations: the evidence window + the attribution label.
        var paragraphs = ReaderParagraphs(body);
        var citations = Sql.Rows(connection, """
SELECT c.kind, c.paragraph, c.surah, c.ayah_from, c.ayah_to, q.name, c.speaker, c.origin, c.poet, c.ev_start, c.ev_end
FROM citations_live c LEFT JOIN quran_surahs q ON q.n = c.surah
WHERE c.speech_id = $id ORDER BY c.paragraph, c.ev_start
""", new { id = speechId },
            reader =>
            {
                var paragraph = reader.GetInt32(1);
                // The body passed in must be the text the citation offsets were computed on. A
                // paragraph past the end gives empty text and so an empty quote.
                var text = paragraph < paragraphs.Count ? paragraphs[paragraph] : "";
                // The offsets are clamped like WithText's: start within 0 to the length, and end
                // within start to the length.
                var start = Math.Clamp(reader.GetInt32(9), 0, text.Length);
                var end = Math.Clamp(reader.GetInt32(10), start, text.Length);
                return new JsonObject
                {
                    ["kind"] = reader.GetString(0), ["paragraph"] = paragraph, ["surah"] = Sql.Int(reader, 2),
                    ["ayahFrom"] = Sql.Int(reader, 3), ["ayahTo"] = Sql.Int(reader, 4), ["surahName"] = Sql.Str(reader, 5),
                    ["speaker"] = Sql.Str(reader, 6), ["origin"] = Sql.Str(reader, 7), ["poet"] = Sql.Str(reader, 8),
                    ["quote"] = text[start..end],
                };
            });

        // Related speeches are returned only when this speech has a live profile, because of the
        // join on profiles_live. They are ordered by score, and shared is a JSON list of term ids.
        var relatedRows = Sql.Rows(connection, """
SELECT s.id, s.title, s.leader_id, s.category, s.date_jalali, r.shared, s.date_gregorian
FROM text_related r JOIN speeches s ON s.id = r.related_id
JOIN profiles_live p ON p.speech_id = r.speech_id
WHERE r.speech_id = $id ORDER BY r.score DESC
""", new { id = speechId },
            reader => (
                Id: reader.GetString(0), Title: reader.GetString(1), Leader: reader.GetString(2),
                Category: Sql.Str(reader, 3), Date: SiteData.JalaliOf(Sql.Str(reader, 4), Sql.Str(reader, 6)),
                Shared: Sql.JsonList(reader, 5)));
        var labels = new Dictionary<string, string>();
        // Every shared term id across all related speeches is collected so labels come from a
        // single query, and that query is skipped when there are none.
        var needed = relatedRows.SelectMany(row => row.Shared).Distinct().ToList();
        if (needed.Count > 0)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id, label FROM index_terms WHERE id IN " + Sql.In(command, "t", needed);
            using var reader = command.ExecuteReader();
            while (reader.Read()) labels[reader.GetString(0)] = reader.GetString(1);
        }
        var related = relatedRows.Select(row => new JsonObject
        {
            ["id"] = row.Id, ["title"] = row.Title, ["leaderId"] = row.Leader, ["category"] = row.Category, ["dateJalali"] = row.Date,
            ["shared"] = new JsonArray([.. row.Shared.Where(labels.ContainsKey).Select(id => (JsonNode?)new JsonObject { ["id"] = id, ["label"] = labels[id] })]),
        }).ToArray();

        // The result is null only when all four panels are empty.
        if (profile is null && terms.Count == 0 && citations.Count == 0 && related.Length == 0) return null;
        return new JsonObject { ["profile"] = profile, ["terms"] = new JsonArray([.. terms]), ["citations"] = new JsonArray([.. citations]), ["related"] = new JsonArray(related) };
    }

    // ---- guide / citation / controlled-vocabulary reads -----------------------------------------------

    // One scope fragment: leader + live sources on the given alias.
    private static string ScopeWhere(SqliteCommand command, Scope scope, string alias = "c")
    {
        // Binds $leader and the source parameters on the command passed in and returns the
        // matching predicate. It has to be called on the command that will execute the SQL.
        command.Parameters.AddWithValue("$leader", scope.LeaderId);
        return $"{alias}.leader_id = $leader AND {alias}.source IN {Sql.In(command, "s", scope.Sources)}";
    }

    public static JsonArray CitedSurahs(SqliteConnection connection, Scope scope)
    {
        using var command = connection.CreateCommand();
        // Only Qur'an citations in scope are read, grouped by surah and starting ayah. The inner
        // join leaves out surahs missing from quran_surahs. Rows come sorted by surah, so the loop
        // below groups them without a lookup.
        command.CommandText = $"""
SELECT c.surah, q.name, c.ayah_from, COUNT(*) FROM citations_live c JOIN quran_surahs q ON q.n = c.surah
WHERE c.kind = 'Q' AND {ScopeWhere(command, scope)}
GROUP BY c.surah, q.name, c.ayah_from ORDER BY c.surah, c.ayah_from
""";
        var surahs = new JsonArray();
        JsonObject? current = null;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var surah = reader.GetInt32(0);
            // A new surah object starts whenever the surah number changes. Example: rows (2, 255,
            // 3), (2, 286, 1), (3, 18, 2) give surah 2 with 4 citations and two ayah entries, then
            // surah 3 with 2.
            if (current is null || current["surah"]!.GetValue<int>() != surah)
                surahs.Add(current = new JsonObject { ["surah"] = surah, ["name"] = reader.GetString(1), ["citations"] = 0, ["ayahs"] = new JsonArray() });
            var count = reader.GetInt32(3);
            current["citations"] = current["citations"]!.GetValue<int>() + count;
            ((JsonArray)current["ayahs"]!).Add(new JsonObject { ["surah"] = surah, ["ayah"] = reader.GetInt32(2), ["citations"] = count });
        }
        return surahs;
    }

    // Per-leader counts of all three citation kinds.
    public static JsonObject CitationCounts(SqliteConnection connection)
    {
        // Not scoped. Each leader's entry starts with all three keys at 0, so kinds with no
        // citations still show 0.
        var map = new JsonObject();
        foreach (var (leader, kind, count) in Sql.Rows(connection, "SELECT leader_id, kind, COUNT(*) FROM citations_live GROUP BY leader_id, kind", null,
            reader => (Leader: reader.GetString(0), Kind: reader.GetString(1), Count: reader.GetInt32(2))))
        {
            if (map[leader] is not JsonObject entry) map[leader] = entry = new JsonObject { ["quran"] = 0, ["hadith"] = 0, ["poetry"] = 0 };
            // Q goes to quran, H to hadith, and any other kind is written to poetry.
            entry[kind == "Q" ? "quran" : kind == "H" ? "hadith" : "poetry"] = count;
        }
        return map;
    }

    /// <summary>
    /// Attribution label placed in the translator field of every Ayah result.
    /// </summary>
    public const string Makarem = "آیت\u200Cالله مکارم شیرازی (Tanzil.net)";

    /// <summary>
    /// Returns null when the surah and ayah pair is not in quran_ayahs. translation may be null.
    /// </summary>
    public static JsonObject? Ayah(SqliteConnection connection, int surah, int ayah)
    {
        return Sql.One(connection, "SELECT a.surah, a.ayah, s.name, s.ayahs, a.text, a.translation FROM quran_ayahs a JOIN quran_surahs s ON s.n = a.surah\r\nWHERE a.surah = $surah AND a.ayah = $ayah", new { surah, ayah },
            reader => new JsonObject
            {
                ["surah"] = reader.GetInt32(0), ["ayah"] = reader.GetInt32(1), ["surahName"] = reader.GetString(2), ["ayahs"] = reader.GetInt32(3),
                ["text"] = reader.GetString(4), ["translation"] = Sql.Str(reader, 5), ["translator"] = Makarem,
            });
    }

    /// <summary>
    /// Kind picks the fields used. Q uses Surah and AyahNumber. H uses Origin when it is set and
    /// Speaker otherwise. Any other kind is treated as poetry and uses Poet.
    /// </summary>
    public sealed record CitationFilter(string Kind, int? Surah = null, int? AyahNumber = null, string? Speaker = null, string? Origin = null, string? Poet = null);

    /// <summary>
    /// This is the origin's grouping key. Latin commas are turned into Arabic commas, and the text
    /// before the first one is kept, trimmed. For example, "A, B" gives "A", and a null origin
    /// gives "". The H-by-origin filter in CitationRecords matches on this same key, so a group
    /// from CitationGroups finds its own records.
    /// </summary>
    private const string OriginKey = "TRIM(CASE WHEN INSTR(REPLACE(COALESCE(c.origin, ''), ',', '،'), '،') > 0 THEN SUBSTR(REPLACE(COALESCE(c.origin, ''), ',', '،'), 1, INSTR(REPLACE(COALESCE(c.origin, ''), ',', '،'), '،') - 1) ELSE REPLACE(COALESCE(c.origin, ''), ',', '،') END)";

    /// <summary>The citing speeches of one citation entry (a Qur'anic ayah / a hadith speaker → origin / a poet), paginated.</summary>
    public static (int Total, JsonArray Rows) CitationRecords(SqliteConnection connection, CitationFilter filter, Scope scope, int page, int size)
    {
        // Binds its own parameters on the given command and returns the predicate, so the count
        // and page queries each call it once on their own command.
        string Match(SqliteCommand command)
        {
            switch (filter.Kind)
            {
                case "Q":
                    // A missing surah or ayah is bound as 0. An ayah matches a citation whose
                    // range covers it: ayah 5 matches a citation of ayahs 3–7.
                    command.Parameters.AddWithValue("$surah", filter.Surah.GetValueOrDefault());
                    command.Parameters.AddWithValue("$ayah", filter.AyahNumber.GetValueOrDefault());
                    return "c.kind = 'Q' AND c.surah = $surah AND $ayah BETWEEN c.ayah_from AND c.ayah_to";
                case "H" when filter.Origin is not null:
                    command.Parameters.AddWithValue("$origin", filter.Origin);
                    return $"c.kind = 'H' AND {OriginKey} = $origin";
                case "H":
                    // A null speaker is bound as "", which matches citations whose speaker is NULL
                    // or empty. That is the same "" key CitationGroups reports.
                    command.Parameters.AddWithValue("$speaker", filter.Speaker ?? "");
                    return "c.kind = 'H' AND COALESCE(c.speaker, '') = $speaker";
                default:
                    command.Parameters.AddWithValue("$poet", filter.Poet ?? "");
                    return "c.kind = 'P' AND COALESCE(c.poet, '') = $poet";
            }
        }
        int total;
        using (var counter = connection.CreateCommand())
        {
            // The total uses the same Match and scope as the page query.
            counter.CommandText = "SELECT COUNT(*) FROM citations_live c WHERE " + Match(counter) + " AND " + ScopeWhere(counter, scope);
            total = Convert.ToInt32(counter.ExecuteScalar());
        }
        using var rowsCommand = connection.CreateCommand();
        // Citation rows are shaped to LinkRow's layout. Title, category and dates come from
        // citations_live itself. The label column holds "speaker — origin" for hadith, with the
        // dash only when both are non-empty and NULL when both are empty, or the poet for poetry.
        // Salience and isDef are NULL literals.
        rowsCommand.CommandText = $"""
SELECT c.speech_id, c.leader_id, c.source, c.title, c.category, c.date_jalali, c.date_gregorian, c.paragraph, c.ev_start, c.ev_end,
       CASE WHEN c.kind = 'H' THEN NULLIF(TRIM(COALESCE(NULLIF(c.speaker, ''), '') ||
              CASE WHEN COALESCE(c.speaker, '') <> '' AND COALESCE(c.origin, '') <> '' THEN ' — ' ELSE '' END ||
              COALESCE(NULLIF(c.origin, ''), '')), '')
            WHEN c.kind = 'P' THEN NULLIF(c.poet, '') END,
       NULL, NULL
FROM citations_live c
WHERE {Match(rowsCommand)} AND {ScopeWhere(rowsCommand, scope)}
ORDER BY c.date_gregorian IS NULL, c.date_gregorian ASC, c.speech_id, c.paragraph
LIMIT {size} OFFSET {(Math.Max(1, page) - 1) * size}
""";
        var links = new List<LinkRow>();
        // Built directly instead of through ReadLink, so the Gregorian date is taken as stored
        // without DateOrNull. The label goes into Sublabel.
        using (var reader = rowsCommand.ExecuteReader())
            while (reader.Read())
                links.Add(new LinkRow(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), Sql.Str(reader, 4),
                    Sql.Str(reader, 5), Sql.Str(reader, 6), reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9),
                    Sql.Str(reader, 10), null, null));
        // WithText cuts the same bounded window around the citation as it does for term links.
        return (total, WithText(connection, links));
    }

    /// <summary>The speaker / origin / poet buckets in scope, largest first.</summary>
    public static JsonObject CitationGroups(SqliteConnection connection, Scope scope)
    {
        // Groups scoped citations of one kind by the key expression, ordered by count descending
        // and then by key. NULL or empty values group under "", the same form CitationRecords
        // filters on.
        JsonArray Group(string key, string kind)
        {
            using var command = connection.CreateCommand();
            // key and kind are spliced into the SQL as text, while the scope values are bound
            // through ScopeWhere on this same command.
            command.CommandText = $"SELECT {key} AS key, COUNT(*) FROM citations_live c WHERE c.kind = '{kind}' AND {ScopeWhere(command, scope)}\r\nGROUP BY 1 ORDER BY 2 DESC, 1";
            var array = new JsonArray();
            using var reader = command.ExecuteReader();
            while (reader.Read()) array.Add(new JsonObject { ["key"] = reader.GetString(0), ["count"] = reader.GetInt32(1) });
            return array;
        }
        // speakers and origins both come from hadith citations, and poets from poetry citations.
        return new JsonObject { ["speakers"] = Group("COALESCE(c.speaker, '')", "H"), ["origins"] = Group(OriginKey, "H"), ["poets"] = Group("COALESCE(c.poet, '')", "P") };
    }

    private const int QuoteLimit = 500;
    /// <summary>
    /// Matches an optional whitespace character and then one to three ASCII or Persian digits in
    /// square brackets, such as " [12]". CitationsCompact removes these from quotes.
    /// </summary>
    [GeneratedRegex(@"\s?\[[0-9۰-۹]{1,3}\]")]
    private static partial Regex FootnoteMark();

    /// <summary>The entries of one citation kind in scope: ayahs grouped with counts, other kinds as records with capped quotes.</summary>
    public static JsonObject CitationsCompact(SqliteConnection connection, Scope scope, string kind)
    {
        // Both keys are always present. Q fills only ayahs, and every other kind fills only
        // records.
        var result = new JsonObject { ["ayahs"] = new JsonArray(), ["records"] = new JsonArray() };
        using var command = connection.CreateCommand();
        command.Parameters.AddWithValue("$kind", kind);
        // $kind is bound once, and the fragment is reused by whichever query runs.
        var scoped = "c.kind = $kind AND " + ScopeWhere(command, scope);
        if (kind == "Q")
        {
            // The text and translation are joined on the starting ayah only. The inner joins leave
            // out citations whose surah or ayah is missing from the Qur'an tables. Each entry is
            // surah, ayah, name, text, translation or "", then count.
            command.CommandText = $"""
SELECT c.surah, c.ayah_from, q.name, a.text, a.translation, COUNT(*)
FROM citations_live c JOIN quran_surahs q ON q.n = c.surah JOIN quran_ayahs a ON a.surah = c.surah AND a.ayah = c.ayah_from
WHERE {scoped} GROUP BY c.surah, c.ayah_from, q.name, a.text, a.translation ORDER BY c.surah, c.ayah_from
""";
            var ayahs = (JsonArray)result["ayahs"]!;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                ayahs.Add(new JsonArray(reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3), Sql.Str(reader, 4) ?? "", reader.GetInt32(5)));
            return result;
        }
        command.CommandText = $"""
SELECT c.quote, c.speaker, c.origin, c.poet, c.speech_id, c.paragraph, c.ev_start, c.ev_end, c.source, c.title, c.date_jalali, c.date_gregorian
FROM citations_live c WHERE {scoped}
ORDER BY c.date_gregorian IS NULL, c.date_gregorian ASC, c.speech_id, c.paragraph
""";
        var records = (JsonArray)result["records"]!;
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                // Footnote marks are removed, then the quote is trimmed and cut to QuoteLimit
                // characters.
                var quote = FootnoteMark().Replace(Sql.Str(reader, 0) ?? "", "").Trim();
                if (quote.Length > QuoteLimit) quote = quote[..QuoteLimit];
                // For poetry the key is the poet, and for every other kind it is the speaker. The
                // origin follows as its own field.
                var key = (kind == "P" ? Sql.Str(reader, 3) : Sql.Str(reader, 1)) ?? "";
                // Positions: quote, key, origin, speechId, paragraph, evStart, evEnd, source,
                // title, Jalali date or "", then a trailing empty string.
                records.Add(new JsonArray(
                    quote, key, Sql.Str(reader, 2) ?? "", reader.GetString(4), reader.GetInt32(5), reader.GetInt32(6), reader.GetInt32(7),
                    reader.GetString(8), reader.GetString(9), SiteData.JalaliOf(Sql.Str(reader, 10), Sql.Str(reader, 11)) ?? "", ""));
            }
        return result;
    }

    /// <summary>Speech counts per label code per leader, for audiences and occasions.</summary>
    public static JsonObject LabelCounts(SqliteConnection connection)
    {
        // For one label kind, builds code → leader → count. Only labels of speeches with a live
        // profile are counted.
        JsonObject Count(string kind)
        {
            var map = new JsonObject();
            foreach (var (code, leader, count) in Sql.Rows(connection, """
SELECT l.code, s.leader_id, COUNT(*) FROM text_labels l JOIN profiles_live p ON p.speech_id = l.speech_id
JOIN speeches s ON s.id = l.speech_id WHERE l.kind = $kind GROUP BY 1, 2
""", new { kind }, reader => (Code: reader.GetString(0), Leader: reader.GetString(1), Count: reader.GetInt32(2))))
            {
                // A code's object is created with its first leader count.
                if (map[code] is not JsonObject entry) map[code] = entry = new JsonObject();
                entry[leader] = count;
            }
            return map;
        }
        return new JsonObject { ["audiences"] = Count("audience"), ["occasions"] = Count("occasion") };
    }

    /// <summary>The published controlled vocabulary: the ordered closed list per kind.</summary>
    public static JsonObject Lists(SqliteConnection connection)
    {
        // Entries are filled in ord order. Any kind other than "audience" goes into occasions, and
        // a repeated code overwrites the earlier label.
        var audiences = new JsonObject();
        var occasions = new JsonObject();
        foreach (var (kind, code, label) in Sql.Rows(connection, "SELECT kind, code, label FROM index_lists ORDER BY ord", null,
            reader => (Kind: reader.GetString(0), Code: reader.GetString(1), Label: reader.GetString(2))))
            (kind == "audience" ? audiences : occasions)[code] = label;
        return new JsonObject { ["audiences"] = audiences, ["occasions"] = occasions };
    }

    /// <summary>One comparison form: unified letters and digits, diacritics removed, spaces collapsed, lower case.</summary>
    public static string Fold(string value)
    {
        // Digits become English digits. Arabic forms of yeh and kaf become their Persian forms,
        // and teh marbuta and heh with hamza become heh. Hamza and madda alef variants become
        // plain alef, and hamza-seated waw and yeh become waw and yeh. The zero-width non-joiner
        // and the direction marks become spaces.
        var folded = PersianNormalizer.ToEnglishDigits(value)
            .Replace('ي', 'ی').Replace('ى', 'ی').Replace('ك', 'ک').Replace('ۀ', 'ه').Replace('ة', 'ه')
            .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ؤ', 'و').Replace('ئ', 'ی')
            .Replace('\u200C', ' ').Replace('\u200F', ' ').Replace('\u200E', ' ');
        folded = Diacritics().Replace(folded, "");
        return Spaces().Replace(folded, " ").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Arabic vowel and tanween marks through the superscript alef, Qur'anic annotation marks, and
    /// the tatweel.
    /// </summary>
    [GeneratedRegex("[\\u064B-\\u0670\\u065F\\u06D6-\\u06ED\\u0640]")]
    private static partial Regex Diacritics();
    /// <summary>
    /// Any run of whitespace, which Fold collapses to one space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
