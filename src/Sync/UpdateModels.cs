/*
 * Holds the JSON shapes that UpdateClient deserializes. UpdateManifest is the manifest response,
 * and ContentDelta is one page of the content endpoint, with NextCursor and HasMore for reading
 * further pages. Non-nullable members start as empty strings, lists or new objects, so a field
 * missing from the JSON keeps that default rather than becoming null.
 */
namespace Dorvitix.Core.Sync;

public sealed class UpdateManifest
{
    /// <summary>
    /// Nullable so that a manifest without index data leaves this null instead of an empty object.
    /// </summary>
    public IndexInfo? Index { get; set; }
    /// <summary>
    /// Starts as a fresh instance, so an absent "app" section still yields the defaults below
    /// rather than null.
    /// </summary>
    public AppReleaseInfo App { get; set; } = new();
    public ContentInfo Content { get; set; } = new();
}

public sealed class IndexInfo
{
    public string Version { get; set; } = "";
    public string? Release { get; set; }
    public int Terms { get; set; }
    public int Links { get; set; }
    public int Texts { get; set; }
    public int Citations { get; set; }
}

public sealed class AppReleaseInfo
{
    /// <summary>Latest desktop app version the server knows about.</summary>
    public string LatestVersion { get; set; } = "1.0.0";
    /// <summary>If set and the running app is below this, the update is mandatory.</summary>
    public string? MinSupportedVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public long SizeBytes { get; set; }
    public string? ReleaseNotesFa { get; set; }
}

public sealed class ContentInfo
{
    /// <summary>Current sync cursor; the client should start incremental syncs from here.</summary>
    public string? LatestSeq { get; set; }
    public string? LatestUpdatedAt { get; set; }
    public int TotalSpeeches { get; set; }
    /// <summary>
    /// Nullable counts let a missing value be told apart from a real zero.
    /// </summary>
    public int? PendingTexts { get; set; }
    public int? PendingDeletes { get; set; }
}

public sealed class ContentDelta
{
    public List<LeaderDelta> Leaders { get; set; } = new();
    public List<SpeechDelta> Upserts { get; set; } = new();
    /// <summary>
    /// A page may carry only deletions, in which case Upserts and Leaders stay empty lists.
    /// </summary>
    public List<string> Deletes { get; set; } = new();
    public SettingsDelta? Settings { get; set; }
    /// <summary>
    /// It is a string, matching the cursor parameter of UpdateClient.GetContentAsync.
    /// </summary>
    public string? NextCursor { get; set; }
    public bool HasMore { get; set; }
}

public sealed class LeaderDelta
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string MenuName { get; set; } = "";
    public string PageTitle { get; set; } = "";
    public string? Description { get; set; }
    public string? ImageUrl { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// A leader whose JSON lacks this field is treated as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public sealed class SettingsDelta
{
    public SiteDelta? Site { get; set; }
    public DonationDelta? Donation { get; set; }
}

public sealed class SiteDelta
{
    public string HeroTitle { get; set; } = "";
    public string HeroTagline { get; set; } = "";
}

public sealed class DonationDelta
{
    public string CardNumber { get; set; } = "";
    public string CardHolder { get; set; } = "";
    public string UsdtTrc20 { get; set; } = "";
    public string UsdtBep20 { get; set; } = "";
    public string Bitcoin { get; set; } = "";
}

public sealed class SpeechDelta
{
    public string Id { get; set; } = "";
    public string LeaderId { get; set; } = "";
    public string? ExternalId { get; set; }
    public string? Category { get; set; }
    public int? Year { get; set; }
    public string? DateJalali { get; set; }
    public string? DateGregorian { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? SourceUrl { get; set; }
    /// <summary>
    /// Starts empty, so a speech without keywords gives an empty list when the field is missing.
    /// </summary>
    public List<string> Keywords { get; set; } = new();
    public int? WordCount { get; set; }
    public string? Summary { get; set; }
    public string? Location { get; set; }
    public string? Occasion { get; set; }
    public string? Audience { get; set; }
    public string? Language { get; set; }
    public string? AudioUrl { get; set; }
    public string? VideoUrl { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json fills it with a JsonElement holding the raw JSON
    /// instead of a typed model.
    /// </summary>
    public object? Metadata { get; set; }
    public string? UpdatedAt { get; set; }
}
