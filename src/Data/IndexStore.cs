/*
 * Imports a gzipped JSON semantic-index bundle and a gzipped JSON Quran bundle into SQLite tables,
 * each inside one batch that either commits whole or rolls back, replacing what those tables held
 * before. It then derives a live link table and per-term statistics, keeping only links whose
 * speech text still matches the profiled body hash. The active index version and the import counts
 * are kept in the settings repository, and counts are stored as JSON. Bundle entries are
 * positional arrays, and links and related entries point at terms by position, so terms must be
 * read before them.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Dorvitix.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Data;

/// <summary>
/// نگهداری نمایهٔ معنایی در پایگاه دادهٔ محتوا.
/// </summary>
public sealed class IndexStore
{
    public const string IndexVersionKey = "index_version";
    public const string IndexCountsKey = "index_counts";

    private readonly ContentDatabase _db;
    private readonly SettingsRepository _settings;

    public IndexStore(ContentDatabase db, SettingsRepository settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>شناسهٔ نمایهٔ فعال.</summary>
    public string? Version
    {
        // A blank or whitespace setting reads as null. The setter stores "" for null, so a cleared
        // version also reads back as null.
        get => string.IsNullOrWhiteSpace(_settings.Get(IndexVersionKey)) ? null : _settings.Get(IndexVersionKey);
        private set => _settings.Set(IndexVersionKey, value ?? "");
    }

    public IndexCounts Counts
    {
        get
        {
            // A missing, blank or malformed value yields a zeroed IndexCounts instead of throwing.
            // A JSON literal null is handled the same way.
            var json = _settings.Get(IndexCountsKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new IndexCounts();
            }

            try
            {
                return JsonSerializer.Deserialize<IndexCounts>(json) ?? new IndexCounts();
            }
            catch (JsonException)
            {
                return new IndexCounts();
            }
        }
        private set => _settings.Set(IndexCountsKey, JsonSerializer.Serialize(value));
    }

    public bool HasIndex
    {
        get
        {
            using var command = _db.Connection.CreateCommand();
            // This checks the live table, not raw index_links, so it is false when no imported
            // link survived the body-hash match in RebuildLive.
            command.CommandText = "SELECT 1 FROM index_links_live LIMIT 1";
            return command.ExecuteScalar() is not null;
        }
    }

    public bool HasQuran
    {
        get
        {
            using var command = _db.Connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM quran_ayahs";
            // This is true only when there are more than 6000 rows, so exactly 6000 returns false.
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 6000;
        }
    }

    /// <summary>
    /// بستهٔ نمایه را وارد می‌کند. پیوندهایی که به واژهٔ ناشناخته اشاره کنند نادیده گرفته می‌شوند.
    /// </summary>
    public IndexCounts LoadBundle(byte[] gzipped)
    {
        // The whole bundle is decompressed and parsed before any write, so a corrupt stream throws
        // before the batch starts and no table is cleared.
        using var stream = new GZipStream(new MemoryStream(gzipped), CompressionMode.Decompress);
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // A missing format property, or a format other than 1, throws here, before any table is
        // touched.
        if (!root.TryGetProperty("format", out var format) || format.GetInt32() != 1)
        {
            throw new InvalidDataException("قالب بستهٔ نمایه را این نسخهٔ برنامه نمی‌شناسد؛ نسخهٔ تازهٔ برنامه را نصب کنید.");
        }

        // A null version string becomes "", which the Version getter later reports as null.
        var version = root.GetProperty("version").GetString() ?? "";

        _db.BeginBatch();
        try
        {
            // This clears the raw index and profile tables. index_links_live and index_term_stats
            // are cleared later by RebuildLive in the same batch. The Quran tables are left alone.
            _db.Execute("DELETE FROM index_themes; DELETE FROM index_terms; DELETE FROM index_rels; DELETE FROM index_links;\n" +
                        "DELETE FROM text_profiles; DELETE FROM text_labels; DELETE FROM text_citations; DELETE FROM text_related;\n" +
                        "DELETE FROM index_lists;");

            // One counter runs across both lists, so occasions continue after audiences. For
            // example, three audiences get ord 0, 1 and 2, and the first occasion gets 3.
            var order = 0;
            using (var insert = Prepare("INSERT INTO index_lists (kind, code, label, ord) VALUES ($a, $b, $c, $d)", 4))
            foreach (var (kind, key) in new[] { ("audience", "audiences"), ("occasion", "occasions") })
            {
                // Each object property name becomes the code and its string value becomes the
                // label.
                foreach (var item in root.GetProperty("lists").GetProperty(key).EnumerateObject())
                {
                    Run(insert, kind, item.Name, item.Value.GetString(), order++);
                }
            }

            using (var insert = Prepare("INSERT INTO index_themes (id, label, note, ord) VALUES ($a, $b, $c, $d)", 4))
            foreach (var theme in root.GetProperty("themes").EnumerateArray())
            {
                // The positions are id, label, note and ord. A non-string note is stored as null.
                Run(insert, theme[0].GetString(), theme[1].GetString(), Str(theme[2]), theme[3].GetInt32());
            }

            // A term's position in this list is the index that links and related entries use to
            // refer to it.
            var termIds = new List<string>();
            using (var insert = Prepare("INSERT INTO index_terms (id, label, kind, scope_note, themes, aliases) VALUES ($a, $b, $c, $d, $e, $f)", 6))
            foreach (var term in root.GetProperty("terms").EnumerateArray())
            {
                var id = term[0].GetString()!;
                termIds.Add(id);
                // Themes and aliases are stored as their raw JSON text, not split into rows.
                Run(insert, id, term[1].GetString(), term[2].GetString(), Str(term[3]), term[4].GetRawText(), term[5].GetRawText());
            }

            using (var insert = Prepare("INSERT OR IGNORE INTO index_rels (a, b, rel) VALUES ($a, $b, $c)", 3))
            foreach (var rel in root.GetProperty("rels").EnumerateArray())
            {
                // The code "b" maps to broader, and any other code maps to related. Rows that
                // conflict with a table constraint are skipped.
                Run(insert, rel[0].GetString(), rel[1].GetString(), rel[2].GetString() == "b" ? "broader" : "related");
            }

            using (var profileInsert = Prepare("INSERT INTO text_profiles (speech_id, body_hash, summary, outline, audiences, occasions) VALUES ($a, $b, $c, $d, $e, $f)", 6))
            using (var labelInsert = Prepare("INSERT OR IGNORE INTO text_labels (speech_id, kind, code) VALUES ($a, $b, $c)", 3))
            foreach (var profile in root.GetProperty("profiles").EnumerateArray())
            {
                var speechId = profile[0].GetString()!;
                // Audiences and occasions are kept twice: as raw JSON on the profile, and as one
                // text_labels row per entry below.
                Run(profileInsert, speechId, profile[1].GetString(), Str(profile[2]), profile[3].GetRawText(), profile[4].GetRawText(), profile[5].GetRawText());

                foreach (var audience in profile[4].EnumerateArray())
                {
                    Run(labelInsert, speechId, "audience", audience.GetString());
                }

                foreach (var occasion in profile[5].EnumerateArray())
                {
                    Run(labelInsert, speechId, "occasion", occasion.GetString());
                }
            }

            // This counts rows actually inserted, because Run returns the affected-row count. For
            // example, 10 entries with 2 out-of-range term indexes and 1 constraint conflict give
            // 7.
            var links = 0;
            using (var insert = Prepare("INSERT OR IGNORE INTO index_links (term_id, speech_id, paragraph, ev_start, ev_end, sublabel, salience, is_def) VALUES ($a, $b, $c, $d, $e, $f, $g, $h)", 8))
            foreach (var link in root.GetProperty("links").EnumerateArray())
            {
                var termIndex = link[0].GetInt32();
                // A term index outside termIds is skipped without error.
                if (termIndex < 0 || termIndex >= termIds.Count)
                {
                    continue;
                }

                links += Run(insert, termIds[termIndex], link[1].GetString(), link[2].GetInt32(), link[3].GetInt32(), link[4].GetInt32(), link[5].GetString(), link[6].GetInt32(), link[7].GetInt32());
            }

            using (var insert = Prepare("INSERT INTO text_citations (speech_id, paragraph, kind, surah, ayah_from, ayah_to, speaker, origin, poet, ev_start, ev_end, quote)\n" +
                                        "VALUES ($a, $b, $c, $d, $e, $f, $g, $h, $i, $j, $k, $l)", 12))
            foreach (var cite in root.GetProperty("cites").EnumerateArray())
            {
                // Surah and ayah bounds, speaker, origin, poet and quote may be absent. Non-number
                // or non-string values are stored as null.
                Run(insert, cite[0].GetString(), cite[1].GetInt32(), cite[2].GetString(), Int(cite[3]), Int(cite[4]), Int(cite[5]), Str(cite[6]), Str(cite[7]), Str(cite[8]), cite[9].GetInt32(), cite[10].GetInt32(), Str(cite[11]));
            }

            using (var insert = Prepare("INSERT OR IGNORE INTO text_related (speech_id, related_id, score, shared) VALUES ($a, $b, $c, $d)", 4))
            foreach (var related in root.GetProperty("related").EnumerateArray())
            {
                // Shared term indexes become term ids, and out-of-range ones are dropped. For
                // example, [0, 5] with three terms becomes ["id of term 0"], stored as a JSON
                // array.
                var shared = related[3].EnumerateArray()
                    .Select(n => n.GetInt32())
                    .Where(n => n >= 0 && n < termIds.Count)
                    .Select(n => termIds[n])
                    .ToList();
                Run(insert, related[0].GetString(), related[1].GetString(), related[2].GetDouble(), JsonSerializer.Serialize(shared));
            }

            // The rebuild runs inside the same batch, so live links and stats commit together with
            // the raw tables.
            RebuildLive();

            // Terms counts entries read, and Links counts inserted rows. Texts and Citations are
            // the bundle's array lengths, not inserted rows.
            var counts = new IndexCounts
            {
                Terms = termIds.Count,
                Links = links,
                Texts = root.GetProperty("profiles").GetArrayLength(),
                Citations = root.GetProperty("cites").GetArrayLength(),
            };

            // Counts and version are set only after every insert and the rebuild succeeded.
            Counts = counts;
            Version = version;
            _db.CommitBatch();
            return counts;
        }
        catch
        {
            // The rollback undoes all deletes and inserts, and the original exception is rethrown.
            _db.RollbackBatch();
            throw;
        }
    }

    /// <summary>بستهٔ قرآن را وارد می‌کند و تعداد آیات واردشده را برمی‌گرداند.</summary>
    public int LoadQuran(byte[] gzipped)
    {
        // There is no format check here. Both Quran tables are replaced inside one batch.
        using var stream = new GZipStream(new MemoryStream(gzipped), CompressionMode.Decompress);
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        _db.BeginBatch();
        try
        {
            _db.Execute("DELETE FROM quran_surahs; DELETE FROM quran_ayahs;");

            using (var insert = Prepare("INSERT INTO quran_surahs (n, name, ayahs) VALUES ($a, $b, $c)", 3))
            foreach (var surah in root.GetProperty("surahs").EnumerateArray())
            {
                Run(insert, surah[0].GetInt32(), surah[1].GetString(), surah[2].GetInt32());
            }

            var total = 0;
            using (var insert = Prepare("INSERT INTO quran_ayahs (surah, ayah, text, translation) VALUES ($a, $b, $c, $d)", 4))
            foreach (var ayah in root.GetProperty("ayahs").EnumerateArray())
            {
                Run(insert, ayah[0].GetInt32(), ayah[1].GetInt32(), ayah[2].GetString(), Str(ayah[3]));
                // This counts bundle entries read, not affected rows.
                total++;
            }

            _db.CommitBatch();
            return total;
        }
        catch
        {
            _db.RollbackBatch();
            throw;
        }
    }

    /// <summary>
    /// نمای زندهٔ نمایه را از روی پیوندهای خام می‌سازد.
    /// پیوند سخنی که متنش با نمایه هم‌خوان نیست کنار گذاشته می‌شود.
    /// </summary>
    public void RebuildLive()
    {
        // Only links whose speech exists in both text_profiles and speeches with an equal
        // body_hash survive. A null book_id becomes the source 'speeches', and an empty date
        // becomes NULL so MIN/MAX skip it. Stats are then grouped per term, leader and source:
        // link count, distinct speeches, is_def sum and date range. No batch is opened here.
        _db.Execute(
            "DELETE FROM index_links_live;\n" +
            "INSERT INTO index_links_live (term_id, speech_id, leader_id, source, paragraph, ev_start, ev_end, sublabel, salience, is_def, year, date_gregorian)\n" +
            "SELECT l.term_id, l.speech_id, s.leader_id, COALESCE(s.book_id, 'speeches'), l.paragraph, l.ev_start, l.ev_end,\n" +
            "       l.sublabel, l.salience, l.is_def, s.year, NULLIF(s.date_gregorian, '')\n" +
            "FROM index_links l\n" +
            "JOIN text_profiles p ON p.speech_id = l.speech_id\n" +
            "JOIN speeches s ON s.id = l.speech_id AND s.body_hash = p.body_hash;\n" +
            "DELETE FROM index_term_stats;\n" +
            "INSERT INTO index_term_stats (term_id, leader_id, source, links, texts, defs, first_date, last_date)\n" +
            "SELECT term_id, leader_id, source, COUNT(*), COUNT(DISTINCT speech_id), SUM(is_def), MIN(date_gregorian), MAX(date_gregorian)\n" +
            "FROM index_links_live GROUP BY term_id, leader_id, source;");
    }

    /// <summary>
    /// Parameters are named $a, $b and so on in order, so the SQL must use the same letters in the
    /// same order as the values passed to Run. The caller disposes the returned command.
    /// </summary>
    private SqliteCommand Prepare(string sql, int parameters)
    {
        var command = _db.Connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < parameters; i++)
        {
            command.Parameters.Add(new SqliteParameter("$" + (char)('a' + i), null));
        }
        command.Prepare();
        return command;
    }

    /// <summary>
    /// Values bind by position, and null becomes DBNull. Passing fewer values than parameters
    /// leaves the later parameters at their previous values. The return value is the affected-row
    /// count.
    /// </summary>
    private static int Run(SqliteCommand command, params object?[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            command.Parameters[i].Value = values[i] ?? DBNull.Value;
        }

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Any non-string kind, including null or a missing-value number, yields null.
    /// </summary>
    private static string? Str(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Any non-number kind yields null. A number outside the int range throws.
    /// </summary>
    private static int? Int(JsonElement value) => value.ValueKind == JsonValueKind.Number ? value.GetInt32() : null;
}

/// <summary>
/// Totals from the last LoadBundle, persisted in settings and read back through IndexStore.Counts.
/// </summary>
public sealed class IndexCounts
{
    public int Terms { get; set; }
    public int Links { get; set; }
    public int Texts { get; set; }
    public int Citations { get; set; }
}
