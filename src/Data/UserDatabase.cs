/*
 * Keeps the user's bookmarks, search history and recently opened speeches in a SQLite file,
 * through one connection that the constructor opens and every method shares until Dispose. The
 * constructor creates any missing tables, then upgrades older bookmark tables in two steps whose
 * order matters. Each query is a short parameterised command run on its own, with no explicit
 * transaction. Timestamps are written as UTC round-trip strings, so sorting them as text sorts
 * them by time.
 */
using Dorvitix.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Data;

/// <summary>
/// The user's own tables — bookmarks, search history, recently opened speeches — kept apart from
/// the content database so that rebuilding (or deleting) one never touches the other.
/// </summary>
public sealed class UserDatabase : IDisposable
{
    private readonly SqliteConnection _connection;

    public UserDatabase(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name gives an empty directory, so nothing is created and the file is opened
        // relative to the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var csb = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate };
        _connection = new SqliteConnection(csb.ToString()); _connection.Open();

        using var cmd = _connection.CreateCommand();
        // Every statement is guarded with IF NOT EXISTS, so this runs harmlessly on each open. A
        // fresh bookmarks table gets an excerpt column but no paragraph columns; those come from
        // AddParagraphColumns.
        cmd.CommandText = @"
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS bookmarks (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  speech_id TEXT NOT NULL,
  excerpt TEXT NOT NULL DEFAULT '',
  note TEXT,
  created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_bookmarks_speech ON bookmarks(speech_id);
CREATE TABLE IF NOT EXISTS search_history (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  query TEXT NOT NULL,
  mode TEXT NOT NULL,
  filters_json TEXT,
  created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS recent_speeches (
  speech_id TEXT PRIMARY KEY,
  opened_at TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
        // MigrateBookmarks must run first. It rebuilds the table without paragraph columns, so
        // running it second would drop columns just added.
        MigrateBookmarks();
        AddParagraphColumns();
    }

    /// <summary>Add the paragraph-range columns to an existing bookmarks table, for databases created before them.</summary>
    private void AddParagraphColumns()
    {
        // Each column is checked on its own, so a table that already has one of them gets only the
        // other.
        foreach (var column in new[] { "paragraph_from", "paragraph_to" })
        {
            using var check = _connection.CreateCommand();
            // The column name comes from the fixed array above, never from a caller.
            check.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('bookmarks') WHERE name = '{column}'";
            if (Convert.ToInt32(check.ExecuteScalar()) > 0) continue;
            using var alter = _connection.CreateCommand();
            // The new columns are nullable, so existing rows read back from ListBookmarks with
            // null paragraph bounds.
            alter.CommandText = $"ALTER TABLE bookmarks ADD COLUMN {column} INTEGER";
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The insert and last_insert_rowid run in one command on the shared connection, so the new
    /// row's id comes back with no second lookup. A null excerpt is stored as an empty string
    /// because the column is NOT NULL. Null notes and paragraph bounds become SQL NULL.
    /// </summary>
    public long AddBookmark(string speechId, string? excerpt, string? note, int? paragraphFrom, int? paragraphTo)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO bookmarks (speech_id, excerpt, note, created_at, paragraph_from, paragraph_to)
VALUES ($id, $excerpt, $note, $at, $from, $to);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$id", speechId);
        cmd.Parameters.AddWithValue("$excerpt", excerpt ?? "");
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$from", (object?)paragraphFrom ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$to", (object?)paragraphTo ?? DBNull.Value);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// A bookmarks table with no excerpt column is treated as the old layout and rebuilt. Notes and
    /// times are copied, and excerpts are set to empty. Ids are not copied, so rows get fresh ids.
    /// The index is created again because the one built in the constructor moved with the renamed
    /// table and was dropped with it.
    /// </summary>
    private void MigrateBookmarks()
    {
        using var check = _connection.CreateCommand();
        check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('bookmarks') WHERE name = 'excerpt'";
        if (Convert.ToInt32(check.ExecuteScalar()) > 0) return; // already current
        using var migrate = _connection.CreateCommand();
        migrate.CommandText = @"ALTER TABLE bookmarks RENAME TO bookmarks_old;
CREATE TABLE bookmarks (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  speech_id TEXT NOT NULL,
  excerpt TEXT NOT NULL DEFAULT '',
  note TEXT,
  created_at TEXT NOT NULL
);
INSERT INTO bookmarks (speech_id, excerpt, note, created_at)
  SELECT speech_id, '', note, created_at FROM bookmarks_old;
DROP TABLE bookmarks_old;
CREATE INDEX IF NOT EXISTS ix_bookmarks_speech ON bookmarks(speech_id);";
        migrate.ExecuteNonQuery();
    }

    /// <summary>
    /// Leaves paragraph_from and paragraph_to NULL. Otherwise it matches the overload that takes a
    /// paragraph range.
    /// </summary>
    public long AddBookmark(string speechId, string? excerpt, string? note)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO bookmarks (speech_id, excerpt, note, created_at)
VALUES ($id, $excerpt, $note, $at);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$id", speechId);
        cmd.Parameters.AddWithValue("$excerpt", excerpt ?? "");
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// An id with no matching row deletes nothing and raises no error.
    /// </summary>
    public void RemoveBookmark(long id)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM bookmarks WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Remove every bookmark for a speech.</summary>
    public void RemoveBookmarksForSpeech(string speechId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM bookmarks WHERE speech_id = $id";
        cmd.Parameters.AddWithValue("$id", speechId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Passing null clears the note rather than leaving it unchanged.
    /// </summary>
    public void UpdateNote(long id, string? note)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "UPDATE bookmarks SET note = $note WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The number of bookmarks recorded against a speech.</summary>
    public int CountBookmarks(string speechId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM bookmarks WHERE speech_id = $id";
        cmd.Parameters.AddWithValue("$id", speechId);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// A null speechId lists every bookmark. Newest come first because the ISO timestamps sort
    /// correctly as text.
    /// </summary>
    public List<Bookmark> ListBookmarks(string? speechId = null)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = speechId is null
            ? "SELECT id, speech_id, excerpt, note, created_at, paragraph_from, paragraph_to FROM bookmarks ORDER BY created_at DESC"
            : "SELECT id, speech_id, excerpt, note, created_at, paragraph_from, paragraph_to FROM bookmarks WHERE speech_id = $id ORDER BY created_at DESC";
        if (speechId is not null) cmd.Parameters.AddWithValue("$id", speechId);
        using var r = cmd.ExecuteReader();
        var list = new List<Bookmark>();
        while (r.Read()) list.Add(new Bookmark
        {
            Id = r.GetInt64(0), SpeechId = r.GetString(1), Excerpt = r.GetString(2),
            Note = r.IsDBNull(3) ? null : r.GetString(3), CreatedAt = r.GetString(4),
            ParagraphFrom = r.IsDBNull(5) ? null : r.GetInt32(5),
            ParagraphTo = r.IsDBNull(6) ? null : r.GetInt32(6),
        });
        return list;
    }

    public void AddHistory(string query, string mode, string? filtersJson)
    {
        // Blank queries are not recorded. The others are stored trimmed, and repeated queries each
        // add a row.
        if (string.IsNullOrWhiteSpace(query)) return;
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO search_history (query, mode, filters_json, created_at)
VALUES ($q, $m, $f, $at)";
        cmd.Parameters.AddWithValue("$q", query.Trim());
        cmd.Parameters.AddWithValue("$m", mode);
        cmd.Parameters.AddWithValue("$f", (object?)filtersJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public List<SearchHistoryEntry> ListHistory(int limit = 20)
    {
        using var cmd = _connection.CreateCommand();
        // Sorts by id instead of created_at, since AUTOINCREMENT ids only grow with each insert.
        cmd.CommandText = "SELECT id, query, mode, filters_json, created_at FROM search_history ORDER BY id DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<SearchHistoryEntry>();
        while (r.Read()) list.Add(new SearchHistoryEntry
        {
            Id = r.GetInt64(0), Query = r.GetString(1), Mode = r.GetString(2),
            FiltersJson = r.IsDBNull(3) ? null : r.GetString(3), CreatedAt = r.GetString(4),
        });
        return list;
    }

    public void ClearHistory()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "DELETE FROM search_history";
        cmd.ExecuteNonQuery();
    }

    public void TouchRecent(string speechId)
    {
        using var cmd = _connection.CreateCommand();
        // The speech id is the primary key, so the upsert keeps one row per speech and reopening a
        // speech only moves its opened_at forward.
        cmd.CommandText = @"INSERT INTO recent_speeches (speech_id, opened_at) VALUES ($id, $at)
ON CONFLICT(speech_id) DO UPDATE SET opened_at = excluded.opened_at";
        cmd.Parameters.AddWithValue("$id", speechId);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public List<string> ListRecent(int limit = 10)
    {
        using var cmd = _connection.CreateCommand();
        // Returns at most limit ids, most recently opened first. With the default of 10, an
        // eleventh speech opened earlier than the rest is left out.
        cmd.CommandText = "SELECT speech_id FROM recent_speeches ORDER BY opened_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Closes the shared connection. No method works after this call.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
