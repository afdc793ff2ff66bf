/*
 * Works out where the program keeps its files. Shared content data (the content database and
 * search indexes) goes under one directory, and per-user data (the user database, settings, sync
 * journal and logs) goes under another. The path properties only build strings, so a caller must
 * run EnsureDirectories before writing.
 */
namespace Dorvitix.Core.Data;

public sealed class AppPaths
{
    public const string AppName = "Dorvitix";

    public AppPaths(string? dataDirectory = null, string? userDirectory = null)
    {
        // A null, empty or whitespace-only argument falls back to the platform folder plus
        // AppName. Any other value is used exactly as given.
        DataDirectory = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName, "data")
            : dataDirectory;
        UserDirectory = string.IsNullOrWhiteSpace(userDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName)
            : userDirectory;
    }

    public string DataDirectory { get; }
    public string UserDirectory { get; }
    public string ContentDbPath => Path.Combine(DataDirectory, "content.db");
    public string SpeechesIndexPath => Path.Combine(DataDirectory, "index", "speeches");
    public string UnitsIndexPath => Path.Combine(DataDirectory, "index", "units");
    public string UserDbPath => Path.Combine(UserDirectory, "user.db");
    public string SettingsJsonPath => Path.Combine(UserDirectory, "settings.json");
    public string SyncJournalPath => Path.Combine(UserDirectory, "sync-journal.json");
    public string LogDirectory => Path.Combine(UserDirectory, "logs");

    /// <summary>
    /// Creates the two roots, the index parent and the log folder. The speeches and units folders
    /// under index are not created here.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(Path.Combine(DataDirectory, "index"));
        Directory.CreateDirectory(UserDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
