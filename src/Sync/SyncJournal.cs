namespace Dorvitix.Core.Sync;

/// <summary>Result of one content sync run.</summary>
public sealed class SyncJournal
{
    /// <summary>
    /// Cursor and SinceTime record where the next run should resume.
    /// </summary>
    public string? Cursor { get; set; }
    public string? SinceTime { get; set; }
    /// <summary>
    /// Applied counts every change taken from the server, while Inserted, Updated and Deleted break
    /// it down.
    /// </summary>
    public int Applied { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
}

public sealed class UpdateCheckResult
{
    public bool ContentAvailable { get; set; }
    public bool IndexAvailable { get; set; }
    public bool AppAvailable { get; set; }
    public UpdateManifest? Manifest { get; set; }
    /// <summary>
    /// Set when the check failed; the availability flags are then not meaningful.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class ContentUpdateProgress
{
    public int Done { get; set; }
    /// <summary>
    /// Total may be zero before the server reports a count, so guard divisions when computing a
    /// percentage.
    /// </summary>
    public int Total { get; set; }
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    /// <summary>True when the index was rebuilt at the end of the run.</summary>
    public bool IndexUpdated { get; set; }
    /// <summary>True when the server index was downloaded as part of this run.</summary>
    public bool HadIndex { get; set; }
    public int NewTerms { get; set; }
    public int NewCitations { get; set; }
    public int NewIndexedTexts { get; set; }
    public string Message { get; set; } = "";
}
