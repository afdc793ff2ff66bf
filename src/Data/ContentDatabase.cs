using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Data;

public sealed class ContentDatabase : IDisposable
{
    private readonly SqliteConnection _connection;
    public const int SchemaVersion = 2;

    public string Path { get; private set; } = "";

    public ContentDatabase(string path)
    {
        Path = path;
        // The Path property hides the System.IO.Path type inside this class, so the full type name
        // is needed here. A bare file name has no directory part and gets an empty result, so
        // nothing is created for it.
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // ReadWriteCreate creates the file if it is missing. Shared cache lets connections to the
        // same file in this process share one page cache.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();
        using var pragma = _connection.CreateCommand();
        // WAL lets readers keep reading while this connection writes. synchronous=NORMAL is the
        // usual pairing with WAL. foreign_keys and busy_timeout apply only to this connection, and
        // the timeout makes a locked database wait up to 5000 ms before failing.
        pragma.CommandText =
            """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;
            PRAGMA foreign_keys=ON;
            PRAGMA busy_timeout=5000;
            """;
        pragma.ExecuteNonQuery();
        EnsureSchema();
    }

    public SqliteConnection Connection => _connection;

    // خواندن از اتصالِ جداگانهٔ فقط‌خواندنی؛ با WAL، نویسنده مسدود نمی‌شود.
    public SqliteConnection OpenReader()
    {
        // Private cache keeps this reader out of the writer's shared cache. With pooling on,
        // disposing the connection returns it to the pool instead of closing the file.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = true
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // busy_timeout is a per-connection setting, so each reader needs its own.
        command.CommandText = "PRAGMA busy_timeout=5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running it again on an existing file leaves both the
    /// tables and their rows as they are.
    /// </summary>
    public void EnsureSchema()
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS leaders (
              id TEXT PRIMARY KEY,
              slug TEXT NOT NULL UNIQUE,
              name TEXT NOT NULL,
              menu_name TEXT,
              page_title TEXT,
              image BLOB,
              description TEXT,
              sort_order INTEGER NOT NULL DEFAULT 0,
              enabled INTEGER NOT NULL DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS speeches (
              id TEXT PRIMARY KEY,
              leader_id TEXT NOT NULL,
              external_id TEXT,
              title TEXT NOT NULL,
              body_compressed BLOB NOT NULL,
              category TEXT,
              year INTEGER,
              date_jalali TEXT,
              date_gregorian TEXT,
              source_url TEXT,
              word_count INTEGER,
              summary TEXT,
              location TEXT,
              occasion TEXT,
              audience TEXT,
              language TEXT,
              audio_url TEXT,
              video_url TEXT,
              keywords TEXT,
              metadata_json TEXT,
              fetched_at TEXT,
              updated_at TEXT
            );

            CREATE INDEX IF NOT EXISTS ix_speeches_leader_date
              ON speeches(leader_id, date_gregorian DESC);
            CREATE INDEX IF NOT EXISTS ix_speeches_media
              ON speeches(leader_id, audio_url, video_url);
            CREATE INDEX IF NOT EXISTS ix_speeches_title
              ON speeches(leader_id, title);

            CREATE TABLE IF NOT EXISTS app_settings (
              key TEXT PRIMARY KEY,
              value_json TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
        // Must run after the base tables exist, because the columns it adds go into speeches and
        // leaders.
        EnsureSchemaV2();
    }

    /// <summary>
    /// Columns go through AddColumn because SQLite's ALTER TABLE ADD COLUMN cannot skip a column
    /// that already exists. The two views join on body_hash, so a profile or citation built for an
    /// earlier body stops showing once the speech text changes. citations_live reports a null
    /// book_id as source 'speeches' and an empty date as NULL. ix_citations_quran is a partial
    /// index that covers only rows of kind 'Q'.
    /// </summary>
    private void EnsureSchemaV2()
    {
        AddColumn("speeches", "body_hash", "TEXT");
        AddColumn("speeches", "book_id", "TEXT");
        AddColumn("speeches", "book_order", "INTEGER");
        AddColumn("leaders", "image_url", "TEXT");
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            CREATE INDEX IF NOT EXISTS ix_speeches_book ON speeches(book_id, book_order);

            CREATE TABLE IF NOT EXISTS index_themes (
              id TEXT PRIMARY KEY, label TEXT NOT NULL, note TEXT, ord INTEGER NOT NULL DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS index_terms (
              id TEXT PRIMARY KEY, label TEXT NOT NULL, kind TEXT NOT NULL DEFAULT 'concept', scope_note TEXT,
              themes TEXT NOT NULL DEFAULT '[]', aliases TEXT NOT NULL DEFAULT '[]'
            );
            CREATE TABLE IF NOT EXISTS index_rels (
              a TEXT NOT NULL, b TEXT NOT NULL, rel TEXT NOT NULL, PRIMARY KEY (a, b, rel)
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS ix_index_rels_b ON index_rels(b, rel);
            CREATE TABLE IF NOT EXISTS index_links (
              term_id TEXT NOT NULL, speech_id TEXT NOT NULL, paragraph INTEGER NOT NULL,
              ev_start INTEGER NOT NULL, ev_end INTEGER NOT NULL, sublabel TEXT NOT NULL,
              salience INTEGER NOT NULL, is_def INTEGER NOT NULL DEFAULT 0,
              PRIMARY KEY (term_id, speech_id, paragraph)
            ) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS index_links_live (
              term_id TEXT NOT NULL, speech_id TEXT NOT NULL, leader_id TEXT NOT NULL, source TEXT NOT NULL,
              paragraph INTEGER NOT NULL, ev_start INTEGER NOT NULL, ev_end INTEGER NOT NULL, sublabel TEXT NOT NULL,
              salience INTEGER NOT NULL, is_def INTEGER NOT NULL, year INTEGER, date_gregorian TEXT,
              PRIMARY KEY (term_id, speech_id, paragraph)
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS ix_links_live_term ON index_links_live(term_id, leader_id, source, date_gregorian);
            CREATE INDEX IF NOT EXISTS ix_links_live_speech ON index_links_live(speech_id, paragraph);
            CREATE TABLE IF NOT EXISTS index_term_stats (
              term_id TEXT NOT NULL, leader_id TEXT NOT NULL, source TEXT NOT NULL, links INTEGER NOT NULL,
              texts INTEGER NOT NULL, defs INTEGER NOT NULL DEFAULT 0, first_date TEXT, last_date TEXT,
              PRIMARY KEY (term_id, leader_id, source)
            ) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS text_profiles (
              speech_id TEXT PRIMARY KEY, body_hash TEXT NOT NULL, summary TEXT,
              outline TEXT NOT NULL DEFAULT '[]', audiences TEXT NOT NULL DEFAULT '[]', occasions TEXT NOT NULL DEFAULT '[]'
            );
            CREATE TABLE IF NOT EXISTS text_labels (
              speech_id TEXT NOT NULL, kind TEXT NOT NULL, code TEXT NOT NULL, PRIMARY KEY (kind, code, speech_id)
            ) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS text_citations (
              id INTEGER PRIMARY KEY, speech_id TEXT NOT NULL, paragraph INTEGER NOT NULL, kind TEXT NOT NULL,
              surah INTEGER, ayah_from INTEGER, ayah_to INTEGER, speaker TEXT, origin TEXT, poet TEXT,
              ev_start INTEGER NOT NULL, ev_end INTEGER NOT NULL, quote TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_citations_speech ON text_citations(speech_id, paragraph);
            CREATE INDEX IF NOT EXISTS ix_citations_quran ON text_citations(surah, ayah_from) WHERE kind = 'Q';
            CREATE TABLE IF NOT EXISTS text_related (
              speech_id TEXT NOT NULL, related_id TEXT NOT NULL, score REAL NOT NULL, shared TEXT NOT NULL DEFAULT '[]',
              PRIMARY KEY (speech_id, related_id)
            ) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS index_lists (
              kind TEXT NOT NULL, code TEXT NOT NULL, label TEXT NOT NULL, ord INTEGER NOT NULL, PRIMARY KEY (kind, code)
            ) WITHOUT ROWID;
            CREATE VIEW IF NOT EXISTS profiles_live AS
              SELECT p.* FROM text_profiles p JOIN speeches s ON s.id = p.speech_id AND s.body_hash = p.body_hash;
            CREATE VIEW IF NOT EXISTS citations_live AS
              SELECT c.*, s.leader_id, COALESCE(s.book_id, 'speeches') AS source, NULLIF(s.date_gregorian, '') AS date_gregorian,
                     s.title, s.category, s.date_jalali
              FROM text_citations c
              JOIN text_profiles p ON p.speech_id = c.speech_id
              JOIN speeches s ON s.id = c.speech_id AND s.body_hash = p.body_hash;
            CREATE TABLE IF NOT EXISTS quran_surahs (n INTEGER PRIMARY KEY, name TEXT NOT NULL, ayahs INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS quran_ayahs (
              surah INTEGER NOT NULL, ayah INTEGER NOT NULL, text TEXT NOT NULL, translation TEXT, PRIMARY KEY (surah, ayah)
            ) WITHOUT ROWID;
            """;
        command.ExecuteNonQuery();
    }

    private void AddColumn(string table, string column, string type)
    {
        using var probe = _connection.CreateCommand();
        probe.CommandText = $"SELECT 1 FROM pragma_table_info('{table}') WHERE name = '{column}'";
        if (probe.ExecuteScalar() is not null)
            return;
        using var alter = _connection.CreateCommand();
        // The new column has no default, so rows that already exist get NULL in it.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// IMMEDIATE takes the write lock at the start. A competing writer therefore makes the busy
    /// wait happen here, before any statement in the batch runs.
    /// </summary>
    public void BeginBatch() => Execute("BEGIN IMMEDIATE");
    public void CommitBatch() => Execute("COMMIT");
    public void RollbackBatch()
    {
        // SQLite raises an error when no transaction is open. Swallowing it lets cleanup code call
        // this whatever state the transaction is in.
        try { Execute("ROLLBACK"); } catch (SqliteException) { }
    }

    /// <summary>
    /// Runs on the shared write connection with no parameters and no result.
    /// </summary>
    public void Execute(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Closes only the shared connection. Readers from OpenReader must be disposed by their
    /// callers.
    /// </summary>
    public void Dispose()
    {
        _connection.Dispose();
    }
}
