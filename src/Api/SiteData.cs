/*
 * Reads leaders, speeches and book chapters from a SQLite database and shapes each row into
 * JsonObject or JsonArray nodes for the API. Queries go through the Sql helpers, which map rows
 * with lambdas. Nullable text goes through Str, and blank media URLs become null through
 * NullIfEmpty. The two speech listings build one WHERE string and its parameters on a single
 * command. They run a COUNT with it, then reuse the same command and parameters for the paged
 * SELECT. Dates are cut to ten characters, and the Jalali date comes from the stored column or is
 * converted from the Gregorian one.
 */
using System.Text.Json.Nodes;
using Dorvitix.Core.Persian;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

public static class SiteData
{
    /// <summary>
    /// Column 8 is the boolean "image IS NOT NULL", so the image bytes are never read here;
    /// imageUrl is set only when an image exists, with the id escaped for the URL. menuName and
    /// pageTitle fall back to name when their columns are NULL.
    /// </summary>
    public static List<JsonObject> Leaders(SqliteConnection connection, bool includeDisabled = false)
    {
        var rows = Sql.Rows(connection, """
            SELECT id, slug, name, menu_name, page_title, description, sort_order, enabled, image IS NOT NULL
            FROM leaders ORDER BY sort_order, name
            """, null, map: reader => new JsonObject
            {
                ["id"]          = reader.GetString(0),
                ["slug"]        = reader.GetString(1),
                ["name"]        = reader.GetString(2),
                ["menuName"]    = Sql.Str(reader, 3) ?? reader.GetString(2),
                ["pageTitle"]   = Sql.Str(reader, 4) ?? reader.GetString(2),
                ["imageUrl"]    = reader.GetBoolean(8) ? "/api/media/leader/" + Uri.EscapeDataString(reader.GetString(0)) : null,
                ["description"] = Sql.Str(reader, 5),
                ["sortOrder"]   = reader.GetInt32(6),
                ["enabled"]     = reader.GetInt32(7) != 0,
            });
        // The enabled filter runs in memory on the mapped objects, so the query always reads every
        // leader whatever includeDisabled is.
        return includeDisabled ? rows : rows.Where(row => row["enabled"]!.GetValue<bool>()).ToList();
    }

    /// <summary>
    /// Gives null both for an unknown id and for a leader whose image is NULL, because One returns
    /// default when no row matches.
    /// </summary>
    public static byte[]? LeaderImage(SqliteConnection connection, string id) => Sql.One(connection,
        "SELECT image FROM leaders WHERE id = $id AND image IS NOT NULL",
        new { id }, reader => (byte[])reader.GetValue(0));

    /// <summary>
    /// Keeps only the first ten characters: "2019-03-21T10:00:00" becomes "2019-03-21". Shorter
    /// text passes unchanged, and null or whitespace gives null.
    /// </summary>
    public static string? DateOrNull(string? iso) => string.IsNullOrWhiteSpace(iso) ? null
        : iso.Length >= 10 ? iso[..10] : iso;

    /// <summary>
    /// The Jalali date for display. Prefers the archive's own value, otherwise
    /// converts from the Gregorian date.
    /// </summary>
    public static string? JalaliOf(string? jalali, string? iso)
    {
        if (!string.IsNullOrWhiteSpace(jalali)) return jalali;
        // Reached only when the stored Jalali text is null or whitespace; the Gregorian value is
        // trimmed to its date part before conversion.
        return JalaliCalendarHelper.IsoToJalali(DateOrNull(iso));
    }

    /// <summary>
    /// SQL expression that is 1 for a speech with no Gregorian date and 0 otherwise. Sorting it
    /// ascending puts undated speeches after dated ones.
    /// </summary>
    const string UndatedLast = "(s.date_gregorian IS NULL OR s.date_gregorian = '')";

    /// <summary>
    /// Only these fixed strings go into the ORDER BY, never the caller's text. "title" sorts by
    /// title, then dated rows newest first. "date_asc" sorts oldest first. Any other value, null
    /// included, sorts newest first with title as tiebreak.
    /// </summary>
    static string Order(string? sort) => sort switch
    {
        "title"    => $"s.title ASC, {UndatedLast} ASC, s.date_gregorian DESC",
        "date_asc" => $"{UndatedLast} ASC, s.date_gregorian ASC, s.title ASC",
        _          => $"{UndatedLast} ASC, s.date_gregorian DESC, s.title ASC",
    };

    /// <summary>
    /// Lists one leader's speeches that are not book chapters (book_id IS NULL). Total counts every
    /// matching row, not just the returned page.
    /// </summary>
    public static JsonObject ListSpeeches(SqliteConnection connection, string leaderId, int page, int pageSize,
        string? sort, string? dateFrom, string? dateTo, string? audience, string? occasion)
    {
        using var command = connection.CreateCommand();
        var where = "s.leader_id = $leader AND s.book_id IS NULL";
        command.Parameters.AddWithValue("$leader", leaderId);
        AddDates(command, ref where, dateFrom, dateTo);
        // An audience or occasion filter needs a text_labels row with that kind and code. It also
        // needs a profiles_live row for the same speech, so a label alone does not match.
        if (!string.IsNullOrWhiteSpace(audience))
        {
            where += " AND s.id IN (SELECT l.speech_id FROM text_labels l JOIN profiles_live p ON p.speech_id = l.speech_id WHERE l.kind = 'audience' AND l.code = $audience)";
            command.Parameters.AddWithValue("$audience", audience);
        }
        if (!string.IsNullOrWhiteSpace(occasion))
        {
            where += " AND s.id IN (SELECT l.speech_id FROM text_labels l JOIN profiles_live p ON p.speech_id = l.speech_id WHERE l.kind = 'occasion' AND l.code = $occasion)";
            command.Parameters.AddWithValue("$occasion", occasion);
        }
        // Runs before the limit and offset parameters are added. The filter parameters stay on the
        // command and serve the SELECT that follows.
        command.CommandText = $"SELECT COUNT(*) FROM speeches s WHERE {where}";
        var total = Convert.ToInt32(command.ExecuteScalar());
        command.CommandText = $"""
            SELECT s.id, s.title, s.category, s.date_jalali, s.date_gregorian, s.source_url, s.summary, s.audio_url, s.video_url
            FROM speeches s WHERE {where} ORDER BY {Order(sort)} LIMIT $limit OFFSET $offset
            """;
        command.Parameters.AddWithValue("$limit", pageSize);
        // Page 3 with pageSize 20 gives offset 40. Page 0 or a negative page is clamped to offset
        // 0, so it returns the first page.
        command.Parameters.AddWithValue("$offset", Math.Max(0, (page - 1) * pageSize));
        var items = new JsonArray();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            items.Add(new JsonObject
            {
                ["id"]            = reader.GetString(0),
                ["title"]         = reader.GetString(1),
                ["category"]      = Sql.Str(reader, 2),
                ["dateJalali"]    = JalaliOf(Sql.Str(reader, 3), Sql.Str(reader, 4)),
                ["dateGregorian"] = DateOrNull(Sql.Str(reader, 4)),
                ["sourceUrl"]     = Sql.Str(reader, 5),
                ["summary"]       = Sql.Str(reader, 6),
                ["audioUrl"]      = NullIfEmpty(Sql.Str(reader, 7)),
                ["videoUrl"]      = NullIfEmpty(Sql.Str(reader, 8)),
            });
        return new JsonObject { ["items"] = items, ["total"] = total };
    }

    /// <summary>All audio/video speeches across every leader, newest first.</summary>
    public static JsonObject ListMultimedia(SqliteConnection connection, int page, int pageSize,
        string? sort, string? dateFrom, string? dateTo, string? mediaKind, string? leaderId)
    {
        using var command = connection.CreateCommand();
        // Speeches of disabled leaders are left out, which is why the COUNT also needs the leaders
        // join. A URL counts as present only when it is non-null and non-empty. Any mediaKind
        // other than audio, video or both asks for at least one of the two.
        var where = "l.enabled = 1";
        where += mediaKind switch
        {
            "audio" => " AND COALESCE(s.audio_url, '') <> ''",
            "video" => " AND COALESCE(s.video_url, '') <> ''",
            "both"  => " AND COALESCE(s.audio_url, '') <> '' AND COALESCE(s.video_url, '') <> ''",
            _       => " AND (COALESCE(s.audio_url, '') <> '' OR COALESCE(s.video_url, '') <> '')",
        };
        // Both a blank leaderId and "all" mean every leader.
        if (!string.IsNullOrWhiteSpace(leaderId) && leaderId != "all")
        {
            where += " AND s.leader_id = $leader";
            command.Parameters.AddWithValue("$leader", leaderId);
        }
        AddDates(command, ref where, dateFrom, dateTo);
        command.CommandText = $"SELECT COUNT(*) FROM speeches s JOIN leaders l ON l.id = s.leader_id WHERE {where}";
        var total = Convert.ToInt32(command.ExecuteScalar());
        // leaderMenuName falls back to the leader's name in SQL through COALESCE, so the mapping
        // can use GetString.
        command.CommandText = $"""
            SELECT s.id, s.title, s.category, s.date_jalali, s.date_gregorian, s.source_url, s.summary, s.audio_url, s.video_url,
                   s.leader_id, l.name, l.slug, COALESCE(l.menu_name, l.name)
            FROM speeches s JOIN leaders l ON l.id = s.leader_id
            WHERE {where} ORDER BY {Order(sort)} LIMIT $limit OFFSET $offset
            """;
        command.Parameters.AddWithValue("$limit", pageSize);
        command.Parameters.AddWithValue("$offset", Math.Max(0, (page - 1) * pageSize));
        var items = new JsonArray();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            items.Add(new JsonObject
            {
                ["id"]            = reader.GetString(0),
                ["title"]         = reader.GetString(1),
                ["category"]      = Sql.Str(reader, 2),
                ["dateJalali"]    = JalaliOf(Sql.Str(reader, 3), Sql.Str(reader, 4)),
                ["dateGregorian"] = DateOrNull(Sql.Str(reader, 4)),
                ["sourceUrl"]     = Sql.Str(reader, 5),
                ["summary"]       = Sql.Str(reader, 6),
                ["audioUrl"]      = NullIfEmpty(Sql.Str(reader, 7)),
                ["videoUrl"]      = NullIfEmpty(Sql.Str(reader, 8)),
                ["leaderId"]      = reader.GetString(9),
                ["leaderName"]    = reader.GetString(10),
                ["leaderSlug"]    = reader.GetString(11),
                ["leaderMenuName"]= reader.GetString(12),
            });
        // Unlike ListSpeeches, echoes page and pageSize as given, without clamping.
        return new JsonObject { ["page"] = page, ["pageSize"] = pageSize, ["items"] = items, ["total"] = total };
    }

    /// <summary>
    /// Returns null for an unknown id. The body is stored compressed and is decompressed here.
    /// Keywords are split on '|' with empty entries dropped, so "a||b" gives ["a","b"] and NULL
    /// gives []. Metadata is an empty object when missing or not a JSON object.
    /// </summary>
    public static JsonObject? Speech(SqliteConnection connection, string id) => Sql.One(connection, """
        SELECT id, leader_id, external_id, title, body_compressed, category, year, date_jalali, date_gregorian, source_url,
               word_count, fetched_at, summary, location, occasion, audience, language, audio_url, video_url, keywords, metadata_json
        FROM speeches WHERE id = $id
        """, new { id }, reader => new JsonObject
        {
            ["id"]            = reader.GetString(0),
            ["leaderId"]      = reader.GetString(1),
            ["externalId"]    = Sql.Str(reader, 2),
            ["title"]         = reader.GetString(3),
            ["body"]          = Data.BodyCompression.Decompress((byte[])reader.GetValue(4)),
            ["category"]      = Sql.Str(reader, 5),
            ["year"]          = Sql.Int(reader, 6),
            ["dateJalali"]    = Sql.Str(reader, 7),
            ["dateGregorian"] = DateOrNull(Sql.Str(reader, 8)),
            ["sourceUrl"]     = Sql.Str(reader, 9),
            ["wordCount"]     = Sql.Int(reader, 10),
            ["fetchedAt"]     = Sql.Str(reader, 11),
            ["summary"]       = Sql.Str(reader, 12),
            ["location"]      = Sql.Str(reader, 13),
            ["occasion"]      = Sql.Str(reader, 14),
            ["audience"]      = Sql.Str(reader, 15),
            ["language"]      = Sql.Str(reader, 16),
            ["audioUrl"]      = NullIfEmpty(Sql.Str(reader, 17)),
            ["videoUrl"]      = NullIfEmpty(Sql.Str(reader, 18)),
            ["keywords"]      = new JsonArray((Sql.Str(reader, 19) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)
                                .Select(k => (JsonNode?)k).ToArray()),
            ["metadata"]      = ParseObject(Sql.Str(reader, 20)),
        });

    /// <summary>Book chapters in reading order. Comes from each chapter's metadata_json.</summary>
    public static JsonArray BookChapters(SqliteConnection connection, string bookId)
    {
        // "book_order IS NULL" sorts as 0 or 1, so chapters without an order come last; id breaks
        // ties.
        var rows = Sql.Rows(connection,
            "SELECT id, title, metadata_json FROM speeches WHERE book_id = $book ORDER BY book_order IS NULL, book_order, id",
            new { book = bookId },
            reader => (Id: reader.GetString(0), Title: reader.GetString(1), Metadata: Sql.Str(reader, 2)));
        var chapters = new JsonArray();
        for (int i = 0; i < rows.Count; i++)
        {
            // If the metadata has no "book" object, meta is null and every field below takes its
            // fallback.
            var meta = ParseObject(rows[i].Metadata)["book"] as JsonObject;
            // A missing or non-numeric order falls back to i, the zero-based position in the query
            // order, so the third row gets 2. Pages fall back to 0, and part is kept only when it
            // is a JSON string.
            chapters.Add(new JsonObject
            {
                ["speechId"]  = rows[i].Id,
                ["order"]     = Number(meta?["order"]) ?? i,
                ["title"]     = rows[i].Title,
                ["part"]      = meta?["part"] as JsonValue is { } part && part.TryGetValue<string>(out var partText) ? partText : null,
                ["startPage"] = Number(meta?["startPage"]) ?? 0,
                ["endPage"]   = Number(meta?["endPage"]) ?? 0,
            });
        }
        return chapters;
    }

    /// <summary>
    /// Gives null both when the speech does not exist and when its book_id is NULL.
    /// </summary>
    public static string? BookOf(SqliteConnection connection, string speechId) => Sql.One(connection,
        "SELECT book_id FROM speeches WHERE id = $id", new { id = speechId }, reader => Sql.Str(reader, 0));

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture, so "12.5" gives
    /// 12.5. Objects, arrays, null and other text give null.
    /// </summary>
    static double? Number(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<double>(out var number)) return number;
        if (value.TryGetValue<string>(out var text) && double.TryParse(text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        return null;
    }

    /// <summary>
    /// Never throws on bad input. Null, whitespace, invalid JSON and valid JSON that is not an
    /// object, such as an array, all yield an empty object, so callers can index the result
    /// directly.
    /// </summary>
    public static JsonObject ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        try { return JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (System.Text.Json.JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Whitespace-only text also becomes null.
    /// </summary>
    public static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Adds inclusive bounds, compared as text, so inputs must use the same sortable form as the
    /// stored dates, such as yyyy-MM-dd. Either bound also excludes speeches with an empty date.
    /// </summary>
    static void AddDates(SqliteCommand command, ref string where, string? dateFrom, string? dateTo)
    {
        if (!string.IsNullOrWhiteSpace(dateFrom))
        {
            where += " AND s.date_gregorian >= $from AND s.date_gregorian <> ''";
            command.Parameters.AddWithValue("$from", dateFrom);
        }
        if (!string.IsNullOrWhiteSpace(dateTo))
        {
            where += " AND s.date_gregorian <= $to AND s.date_gregorian <> ''";
            command.Parameters.AddWithValue("$to", dateTo);
        }
    }
}
