/*
 * Stores and queries speech records in the SQLite `speeches` table through the connection held by
 * a ContentDatabase. Writes go through Bind, which compresses the body, joins keywords with '|',
 * and derives a body hash plus book id and order from the record. Reads go back through SelectSql
 * and Read, which decompress the body and split the keywords. BackfillDerived fills those derived
 * columns for rows that lack a body hash. The static overloads run the same body, book and
 * full-scan reads on any SqliteConnection the caller supplies.
 */
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Dorvitix.Core.Search;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Data;

/// <summary>Speech CRUD + list queries against SQLite.</summary>
public sealed class SpeechRepository
{
    /// <summary>
    /// Every instance method creates its commands on this database's Connection, and no method here
    /// opens or disposes that connection.
    /// </summary>
    private readonly ContentDatabase _db;

    public SpeechRepository(ContentDatabase db) => _db = db;

    public void Upsert(SpeechRecord record)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Upsert keyed on id: a new id inserts a row, and an existing id has every listed column
        // overwritten with the new values, including fetched_at and the derived body_hash, book_id
        // and book_order.
        cmd.CommandText = """
            INSERT INTO speeches (
              id, leader_id, external_id, title, body_compressed, category, year,
              date_jalali, date_gregorian, source_url, word_count, summary, location,
              occasion, audience, language, audio_url, video_url, keywords, metadata_json,
              fetched_at, updated_at, body_hash, book_id, book_order
            ) VALUES (
              $id, $leader, $ext, $title, $body, $cat, $year, $dj, $dg, $src, $wc,
              $sum, $loc, $occ, $aud, $lang, $audio, $video, $kw, $meta, $fetched, $updated,
              $hash, $book, $bookOrder
            )
            ON CONFLICT(id) DO UPDATE SET
              leader_id = excluded.leader_id,
              external_id = excluded.external_id,
              title = excluded.title,
              body_compressed = excluded.body_compressed,
              category = excluded.category,
              year = excluded.year,
              date_jalali = excluded.date_jalali,
              date_gregorian = excluded.date_gregorian,
              source_url = excluded.source_url,
              word_count = excluded.word_count,
              summary = excluded.summary,
              location = excluded.location,
              occasion = excluded.occasion,
              audience = excluded.audience,
              language = excluded.language,
              audio_url = excluded.audio_url,
              video_url = excluded.video_url,
              keywords = excluded.keywords,
              metadata_json = excluded.metadata_json,
              fetched_at = excluded.fetched_at,
              updated_at = excluded.updated_at,
              body_hash = excluded.body_hash,
              book_id = excluded.book_id,
              book_order = excluded.book_order
            """;
        // Bind must supply every $ placeholder named in the statement above, so adding a column
        // means editing both places.
        Bind(cmd, record);
        cmd.ExecuteNonQuery();
    }

    public void UpdateMedia(string id, string? audioUrl, string? videoUrl, string updatedAt)
    {
        using var cmd = _db.Connection.CreateCommand();
        // COALESCE keeps the stored URL when the argument is null, so null means "leave unchanged"
        // and cannot clear a URL, while an empty string does overwrite it. An unknown id updates
        // nothing and raises no error.
        cmd.CommandText = """
            UPDATE speeches SET
              audio_url = COALESCE($audio, audio_url),
              video_url = COALESCE($video, video_url),
              updated_at = $updated
            WHERE id = $id
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$audio", (object?)audioUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$video", (object?)videoUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updated", updatedAt);
        cmd.ExecuteNonQuery();
    }

    public void Delete(string id)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Deleting an id that does not exist affects no rows and is not an error.
        cmd.CommandText = "DELETE FROM speeches WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public SpeechRecord? Get(string id)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Read runs with its default includeBody, so the returned record carries the decompressed
        // body. A missing id yields null.
        cmd.CommandText = SelectSql + " WHERE id = $id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Read(reader) : null;
    }

    /// <summary>Batch-fetch + decompress bodies.</summary>
    public Dictionary<string, string> GetBodies(IEnumerable<string> ids) => ReadBodies(_db.Connection, ids);

    /// <summary>Connection-level bulk body read.</summary>
    public static Dictionary<string, string> ReadBodies(SqliteConnection connection, IEnumerable<string> ids)
    {
        // Duplicate ids are removed first, and the ids are queried in groups of 500 to keep the
        // parameter count of each statement bounded. For example, 1,200 distinct ids run three
        // queries of 500, 500 and 200. Ids with no row are simply absent from the map, and an
        // empty input runs no query and returns an empty map.
        var idList = ids.Distinct().ToArray();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var chunk in idList.Chunk(500))
        {
            using var cmd = connection.CreateCommand();
            // Placeholder names restart in each chunk ($id0, $id1, ...) because every chunk uses
            // its own command.
            var placeholders = chunk.Select((_, i) => $"$id{i}").ToArray();
            cmd.CommandText = $"SELECT id, body_compressed FROM speeches WHERE id IN ({string.Join(",", placeholders)})";
            for (var i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue(placeholders[i], chunk[i]);
            // Keys are the stored ids, compared ordinally.
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) map[reader.GetString(0)] = BodyCompression.Decompress((byte[])reader.GetValue(1));
        }

        return map;
    }

    public List<BookInfo> Books() => ReadBooks(_db.Connection);

    /// <summary>Distinct books (book id, leader, category) found among the stored speeches.</summary>
    public static List<BookInfo> ReadBooks(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        // DISTINCT applies to all three columns, so one book id seen with two categories or
        // leaders yields two entries. Rows with a null book id or a null or empty category are
        // skipped.
        cmd.CommandText = """
            SELECT DISTINCT book_id, leader_id, category FROM speeches
            WHERE book_id IS NOT NULL AND COALESCE(category, '') <> ''
            ORDER BY book_id, category
            """;
        using var reader = cmd.ExecuteReader();
        var list = new List<BookInfo>();
        while (reader.Read()) list.Add(new BookInfo(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return list;
    }

    public PagedResult<SpeechListItem> List(SpeechListRequest request)
    {
        // The always-true seed lets each optional filter be appended as " AND ...". Values go into
        // the parameters list so the count and page queries can bind the same set.
        var where = "WHERE 1=1";
        var parameters = new List<(string Name, object? Value)>();
        if (!string.IsNullOrWhiteSpace(request.LeaderId))
        {
            where += " AND s.leader_id = $leader";
            parameters.Add(("$leader", request.LeaderId));
        }
        if (!string.IsNullOrWhiteSpace(request.DateFrom))
        {
            where += " AND s.date_gregorian >= $from";
            parameters.Add(("$from", request.DateFrom));
        }
        if (!string.IsNullOrWhiteSpace(request.DateTo))
        {
            where += " AND s.date_gregorian <= $to";
            parameters.Add(("$to", request.DateTo));
        }
        if (request.MediaOnly)
            where += " AND (s.audio_url IS NOT NULL AND s.audio_url != '' OR s.video_url IS NOT NULL AND s.video_url != '')";

        // The leading boolean term sorts 0 (has a date) before 1 (no date), so undated speeches
        // come last in both date orders. Title sort puts newer speeches first among equal titles,
        // and any other sort value means newest first.
        var orderBy = request.Sort switch
        {
            SearchSort.DateAsc => "(s.date_gregorian IS NULL OR s.date_gregorian = '') ASC, s.date_gregorian ASC, s.title ASC",
            SearchSort.Title => "s.title ASC, s.date_gregorian DESC",
            _ => "(s.date_gregorian IS NULL OR s.date_gregorian = '') ASC, s.date_gregorian DESC, s.title ASC",
        };

        // Pages are 1-based: Page 3 with PageSize 20 gives offset 40. Page 0 or a negative page
        // clamps to offset 0.
        var offset = Math.Max(0, (request.Page - 1) * request.PageSize);
        using var countCommand = _db.Connection.CreateCommand();
        // The count reuses the same WHERE clause without LIMIT, so Total is the number of matching
        // rows across all pages. It needs no leader join because every filter uses only s columns.
        countCommand.CommandText = $"SELECT COUNT(*) FROM speeches s {where}";
        // Each command needs its own copy of the filter parameters.
        foreach (var (name, value) in parameters) countCommand.Parameters.AddWithValue(name, value);
        var total = Convert.ToInt32(countCommand.ExecuteScalar());

        using var command = _db.Connection.CreateCommand();
        // The LEFT JOIN with COALESCE to '' keeps speeches whose leader row is missing, giving
        // them empty leader fields rather than dropping them.
        command.CommandText = $"""
            SELECT s.id, s.leader_id, s.title, s.category, s.date_jalali, s.date_gregorian,
                   s.source_url, s.summary, s.audio_url, s.video_url,
                   COALESCE(l.name, ''), COALESCE(l.slug, ''), COALESCE(l.menu_name, ''),
                   s.year
            FROM speeches s
            LEFT JOIN leaders l ON l.id = s.leader_id
            {where}
            ORDER BY {orderBy}
            LIMIT $limit OFFSET $offset
            """;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.Parameters.AddWithValue("$limit", request.PageSize);
        command.Parameters.AddWithValue("$offset", offset);

        var items = new List<SpeechListItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // When date_jalali is null, the Jalali date is computed from the Gregorian date with
            // JalaliCalendarHelper.IsoToJalali, which is passed null if that date is also missing.
            items.Add(new SpeechListItem
            {
                Id = reader.GetString(0),
                LeaderId = reader.GetString(1),
                Title = reader.GetString(2),
                Category = reader.IsDBNull(3) ? null : reader.GetString(3),
                DateJalali = reader.IsDBNull(4) ? JalaliCalendarHelper.IsoToJalali(reader.IsDBNull(5) ? null : reader.GetString(5)) : reader.GetString(4),
                DateGregorian = reader.IsDBNull(5) ? null : reader.GetString(5),
                SourceUrl = reader.IsDBNull(6) ? null : reader.GetString(6),
                Summary = reader.IsDBNull(7) ? null : reader.GetString(7),
                AudioUrl = reader.IsDBNull(8) ? null : reader.GetString(8),
                VideoUrl = reader.IsDBNull(9) ? null : reader.GetString(9),
                LeaderName = reader.GetString(10),
                LeaderSlug = reader.GetString(11),
                LeaderMenuName = reader.GetString(12),
                Year = reader.IsDBNull(13) ? null : reader.GetInt32(13),
            });
        }

        return new PagedResult<SpeechListItem> { Items = items, Total = total };
    }

    /// <summary>
    /// This counts every row in the table, ignoring any list filters.
    /// </summary>
    public int Count()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM speeches";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Full scan of all speeches, bodies included.</summary>
    public IEnumerable<SpeechRecord> EnumerateAll() => EnumerateAll(_db.Connection);

    /// <summary>Connection-level variant of the full scan.</summary>
    public static IEnumerable<SpeechRecord> EnumerateAll(SqliteConnection connection)
    {
        // Because this is an iterator, the query runs only when enumeration starts. The reader
        // stays open on the connection until the loop finishes or the enumerator is disposed.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = SelectSql;
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) yield return Read(reader);
    }

    public bool Exists(string id)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM speeches WHERE id = $id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", id);
        // ExecuteScalar returns null when no row matches, so a non-null result means the id
        // exists.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Read depends on this exact column order by ordinal. body_hash, book_id and book_order are
    /// not selected, so they are never loaded into a SpeechRecord.
    /// </summary>
    private const string SelectSql = """
        SELECT id, leader_id, external_id, title, body_compressed, category, year,
               date_jalali, date_gregorian, source_url, word_count, summary, location,
               occasion, audience, language, audio_url, video_url, keywords, metadata_json,
               fetched_at, updated_at
        FROM speeches
        """;

    /// <summary>
    /// Null optional fields become DBNull. Keywords are stored as one '|'-joined string, which Read
    /// splits again while dropping empty entries.
    /// </summary>
    private static void Bind(SqliteCommand command, SpeechRecord record)
    {
        command.Parameters.AddWithValue("$id", record.Id);
        command.Parameters.AddWithValue("$leader", record.LeaderId);
        command.Parameters.AddWithValue("$ext", (object?)record.ExternalId ?? DBNull.Value);
        command.Parameters.AddWithValue("$title", record.Title);
        command.Parameters.AddWithValue("$body", BodyCompression.Compress(record.Body));
        command.Parameters.AddWithValue("$cat", (object?)record.Category ?? DBNull.Value);
        command.Parameters.AddWithValue("$year", (object?)record.Year ?? DBNull.Value);
        command.Parameters.AddWithValue("$dj", (object?)record.DateJalali ?? DBNull.Value);
        command.Parameters.AddWithValue("$dg", (object?)record.DateGregorian ?? DBNull.Value);
        command.Parameters.AddWithValue("$src", (object?)record.SourceUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("$wc", (object?)record.WordCount ?? DBNull.Value);
        command.Parameters.AddWithValue("$sum", (object?)record.Summary ?? DBNull.Value);
        command.Parameters.AddWithValue("$loc", (object?)record.Location ?? DBNull.Value);
        command.Parameters.AddWithValue("$occ", (object?)record.Occasion ?? DBNull.Value);
        command.Parameters.AddWithValue("$aud", (object?)record.Audience ?? DBNull.Value);
        command.Parameters.AddWithValue("$lang", (object?)record.Language ?? DBNull.Value);
        command.Parameters.AddWithValue("$audio", (object?)record.AudioUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("$video", (object?)record.VideoUrl ?? DBNull.Value);
        command.Parameters.AddWithValue("$kw", string.Join("|", record.Keywords));
        command.Parameters.AddWithValue("$meta", record.MetadataJson);
        command.Parameters.AddWithValue("$fetched", (object?)record.FetchedAt ?? DBNull.Value);
        // A record without UpdatedAt is stamped with the current UTC time in round-trip ("O")
        // format.
        command.Parameters.AddWithValue("$updated", record.UpdatedAt ?? DateTime.UtcNow.ToString("O"));
        // Book id and order are derived from the metadata JSON, and the hash is taken from the
        // uncompressed body, the same way BackfillDerived computes them.
        var (bookId, bookOrder) = TextHash.Book(record.MetadataJson);
        command.Parameters.AddWithValue("$hash", TextHash.BodyHash(record.Body));
        command.Parameters.AddWithValue("$book", (object?)bookId ?? DBNull.Value);
        command.Parameters.AddWithValue("$bookOrder", (object?)bookOrder ?? DBNull.Value);
    }

    /// <summary>Fill body_hash/book_id/book_order for rows whose body_hash is missing.</summary>
    public int BackfillDerived()
    {
        // All pending rows are read and hashed inside this block, so the reader is disposed before
        // any update runs on the same connection.
        var rows = new List<(string Id, string Hash, string? BookId, int? BookOrder)>();
        using (var select = _db.Connection.CreateCommand())
        {
            select.CommandText = "SELECT id, body_compressed, metadata_json FROM speeches WHERE body_hash IS NULL";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var body = BodyCompression.Decompress((byte[])reader.GetValue(1));
                // Null metadata is treated as an empty JSON object, matching how Read defaults
                // MetadataJson.
                var (bookId, order) = TextHash.Book(reader.IsDBNull(2) ? "{}" : reader.GetString(2));
                rows.Add((reader.GetString(0), TextHash.BodyHash(body), bookId, order));
            }
        }

        // When nothing is missing, it returns early without starting a batch.
        if (rows.Count == 0) return 0;
        // All updates run inside one batch. If any update throws, RollbackBatch is called and the
        // exception is rethrown.
        _db.BeginBatch();
        try
        {
            foreach (var row in rows)
            {
                using var update = _db.Connection.CreateCommand();
                update.CommandText = "UPDATE speeches SET body_hash = $hash, book_id = $book, book_order = $order WHERE id = $id";
                update.Parameters.AddWithValue("$id", row.Id);
                update.Parameters.AddWithValue("$hash", row.Hash);
                update.Parameters.AddWithValue("$book", (object?)row.BookId ?? DBNull.Value);
                update.Parameters.AddWithValue("$order", (object?)row.BookOrder ?? DBNull.Value);
                update.ExecuteNonQuery();
            }

            _db.CommitBatch();
        }
        catch
        {
            _db.RollbackBatch();
            throw;
        }

        // The result is the number of rows selected for backfill, and each of them received one
        // update.
        return rows.Count;
    }

    /// <summary>
    /// Ordinals follow SelectSql. With includeBody false the body is returned as "" without
    /// decompression. A null or empty keywords column becomes an empty list, and null metadata
    /// becomes "{}".
    /// </summary>
    private static SpeechRecord Read(SqliteDataReader reader, bool includeBody = true) => new()
    {
        Id = reader.GetString(0),
        LeaderId = reader.GetString(1),
        ExternalId = reader.IsDBNull(2) ? null : reader.GetString(2),
        Title = reader.GetString(3),
        Body = includeBody ? BodyCompression.Decompress((byte[])reader.GetValue(4)) : "",
        Category = reader.IsDBNull(5) ? null : reader.GetString(5),
        Year = reader.IsDBNull(6) ? null : reader.GetInt32(6),
        DateJalali = reader.IsDBNull(7) ? null : reader.GetString(7),
        DateGregorian = reader.IsDBNull(8) ? null : reader.GetString(8),
        SourceUrl = reader.IsDBNull(9) ? null : reader.GetString(9),
        WordCount = reader.IsDBNull(10) ? null : reader.GetInt32(10),
        Summary = reader.IsDBNull(11) ? null : reader.GetString(11),
        Location = reader.IsDBNull(12) ? null : reader.GetString(12),
        Occasion = reader.IsDBNull(13) ? null : reader.GetString(13),
        Audience = reader.IsDBNull(14) ? null : reader.GetString(14),
        Language = reader.IsDBNull(15) ? null : reader.GetString(15),
        AudioUrl = reader.IsDBNull(16) ? null : reader.GetString(16),
        VideoUrl = reader.IsDBNull(17) ? null : reader.GetString(17),
        Keywords = reader.IsDBNull(18) || string.IsNullOrEmpty(reader.GetString(18))
            ? new List<string>()
            : reader.GetString(18).Split('|', StringSplitOptions.RemoveEmptyEntries).ToList(),
        MetadataJson = reader.IsDBNull(19) ? "{}" : reader.GetString(19),
        FetchedAt = reader.IsDBNull(20) ? null : reader.GetString(20),
        UpdatedAt = reader.IsDBNull(21) ? null : reader.GetString(21),
    };
}
