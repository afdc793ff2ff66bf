/*
 * Builds and owns the desktop application's services. It resolves a per-user directory and a
 * content data directory, opens the content and user databases, repairs derived data, and then
 * opens the search index. Search, content updating, the local API and the update service are wired
 * on top of these. Construction order matters because later objects take earlier ones, and
 * LocalApi and UpdateService receive the host itself. User settings are read from and written to a
 * JSON file in the user directory, and Dispose releases the update service, search and both
 * databases.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dorvitix.Core.Api;
using Dorvitix.Core.Data;
using Dorvitix.Core.Models;
using Dorvitix.Core.Search;
using Dorvitix.Core.Sync;

namespace Dorvitix.Core.Hosting;

public sealed class DesktopHost : IDisposable
{
    private readonly SearchIndexWriter _writer;
    private readonly string _settingsPath;

    public AppPaths Paths { get; }
    public UserSettings Settings { get; private set; }
    public ContentDatabase Content { get; }
    public LeaderRepository Leaders { get; }
    public SpeechRepository Speeches { get; }
    public SettingsRepository ContentSettings { get; }
    public IndexStore Index { get; }
    public UserDatabase Users { get; }
    public SearchService Search { get; }
    public ContentUpdater Updater { get; }
    public UpdateService Updates { get; }
    public LocalApi Api { get; }
    public string AppVersion { get; }

    public DesktopHost(string? dataDirectory, string? userDirectory, string appVersion, bool startUpdates = true)
    {
        AppVersion = appVersion;
        // With no user directory given, a folder named by AppPaths.AppName under the local
        // application data folder is used.
        var userPath = userDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppPaths.AppName);
        Directory.CreateDirectory(userPath);
        _settingsPath = Path.Combine(userPath, "settings.json");
        // Settings are loaded before the data path is chosen because the saved DataDirectory is
        // one of its candidates.
        Settings = LoadSettings(_settingsPath);
        var dataPath = dataDirectory ?? Settings.DataDirectory;
        // A candidate data directory is kept only if it already contains content.db. The explicit
        // argument is tried first, then the saved setting, and otherwise the "data" folder under
        // common application data is used without that check.
        if (string.IsNullOrWhiteSpace(dataPath) || !File.Exists(Path.Combine(dataPath, "content.db")))
            dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppPaths.AppName, "data");

        Paths = new AppPaths(dataPath, userPath);
        Paths.EnsureDirectories();
        Content = new ContentDatabase(Paths.ContentDbPath);
        Leaders = new LeaderRepository(Content);
        Speeches = new SpeechRepository(Content);
        ContentSettings = new SettingsRepository(Content);
        Index = new IndexStore(Content, ContentSettings);
        Users = new UserDatabase(Paths.UserDbPath);
        // Default leaders are seeded only when the leaders table is empty, so existing rows are
        // never overwritten here.
        if (Sql.Scalar(Content.Connection, "SELECT COUNT(*) FROM leaders") == 0) Leaders.SeedDefaults();

        try
        {
            PrepareData();

            _writer = new SearchIndexWriter(Paths.SpeechesIndexPath, Paths.UnitsIndexPath, false);
        }
        catch
        {
            // The databases opened above are released before the failure reaches the caller.
            Users.Dispose();
            Content.Dispose();
            throw;
        }
        // These services are created only after the index writer opened successfully. LocalApi
        // receives this host while Updates is still unassigned.
        Search = new SearchService(_writer, Speeches, Leaders);
        Updater = new ContentUpdater(Content, Speeches, Leaders, ContentSettings, Search, Index, Paths.SyncJournalPath);
        Api = new LocalApi(this);
        Updates = new UpdateService(this, startUpdates);
    }

    /// <summary>
    /// Backfills derived speech fields, then rebuilds the live index links in one batch. The
    /// rebuild runs only if something was backfilled, or if index_links has rows while
    /// index_links_live has none. On failure the batch is rolled back and the exception reaches the
    /// constructor, which disposes the databases.
    /// </summary>
    private void PrepareData()
    {
        var backfilled = Speeches.BackfillDerived();
        using var command = Content.Connection.CreateCommand();

        command.CommandText = "SELECT EXISTS(SELECT 1 FROM index_links) AND NOT EXISTS(SELECT 1 FROM index_links_live)";
        // The query yields 1 only when links exist but no live links do, for example after live
        // links were cleared.
        var liveLinksMissing = Convert.ToInt32(command.ExecuteScalar()) == 1;
        if (backfilled <= 0 && !liveLinksMissing) return;

        Content.BeginBatch();
        try
        {
            Index.RebuildLive();
            Content.CommitBatch();
        }
        catch
        {
            Content.RollbackBatch();
            throw;
        }
    }

    /// <summary>
    /// Writes the current content sequence and index version into the data directory marker, then
    /// invalidates the local API so it stops serving stale results.
    /// </summary>
    public void AfterUpdate()
    {
        DataMarker.Write(Paths.DataDirectory, ContentSettings.ContentSeq, Index.Version);
        Api.Invalidate();
    }

    /// <summary>
    /// The in-memory settings are replaced before the write, so they hold the new values even if
    /// writing fails. The camelCase names are read back by LoadSettings because it matches names
    /// case-insensitively.
    /// </summary>
    public void SaveSettings(UserSettings settings)
    {
        Settings = settings;
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
    }

    /// <summary>
    /// A missing file, malformed JSON or a literal JSON null all give default settings. Other
    /// failures, such as IO errors while reading, propagate to the constructor.
    /// </summary>
    private static UserSettings LoadSettings(string path)
    {
        if (!File.Exists(path)) return new UserSettings();
        try
        {
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new UserSettings();
        }
        catch (JsonException)
        {
            return new UserSettings();
        }
    }

    public void Log(Exception error)
    {
        // Logging must not throw; IO and access failures are swallowed so error reporting cannot
        // cause a new failure.
        try
        {
            Directory.CreateDirectory(Paths.LogDirectory);
            // Each entry is a local timestamp in round-trip format, followed by the exception's
            // full text and a blank line.
            File.AppendAllText(Path.Combine(Paths.LogDirectory, "errors.log"), $"[{DateTime.Now:O}] {error}\n\n");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The update service is disposed first and the databases last, after the services that use
    /// them.
    /// </summary>
    public void Dispose()
    {
        Updates.Dispose();
        Search.Dispose();
        Users.Dispose();
        Content.Dispose();
    }
}
