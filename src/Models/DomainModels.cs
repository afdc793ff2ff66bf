/*
 * Plain settings and record classes with defaults for the site hero text, donation payment fields,
 * per-user preferences, saved bookmarks and past search entries. Their only behavior is two
 * computed bookmark properties, so whatever loads or stores them must supply every other value.
 */
namespace Dorvitix.Core.Models;

public sealed class SiteSettings
{
    public string HeroTitle { get; set; } = "پایگاه جستجو و ترویج";
    public string HeroTagline { get; set; } = "جستجوی سریع و پیشرفته در متن سخنرانی\u200cها، پیام\u200cها و ابلاغیه\u200cها";
}

public sealed class DonationSettings
{
    public string CardNumber { get; set; } = "";
    public string CardHolder { get; set; } = "";
    public string UsdtTrc20 { get; set; } = "";
    public string UsdtBep20 { get; set; } = "";
    public string Bitcoin { get; set; } = "";
}

public sealed class UserSettings
{
    public string? DataDirectory { get; set; }
    public string Theme { get; set; } = "system";
    public double BodyFontSize { get; set; } = 15;
    public double Zoom { get; set; } = 1.0;
    public string UpdateServerUrl { get; set; } = "https://updates.example";
    public bool AutoCheckUpdates { get; set; } = true;
}

public sealed class Bookmark
{
    public long Id { get; set; }
    public string SpeechId { get; set; } = "";
    public string? Note { get; set; }
    public string Excerpt { get; set; } = "";
    public int? ParagraphFrom { get; set; }
    public int? ParagraphTo { get; set; }
    public string CreatedAt { get; set; } = "";
    public string Title { get; set; } = "";
    public string LeaderName { get; set; } = "";
    public string? DateJalali { get; set; }
    /// <summary>
    /// True for any non-empty excerpt, including one made only of whitespace.
    /// </summary>
    public bool HasExcerpt => Excerpt.Length > 0;
    /// <summary>
    /// Excerpts over 220 characters are cut to the first 220 and get " …" appended; for example, a
    /// 300-character excerpt becomes 220 characters plus the ellipsis, while one of exactly 220 is
    /// returned unchanged.
    /// </summary>
    public string ExcerptPreview => Excerpt.Length > 220 ? Excerpt[..220] + " …" : Excerpt;
}

public sealed class SearchHistoryEntry
{
    public long Id { get; set; }
    public string Query { get; set; } = "";
    public string? FiltersJson { get; set; }
    public string Mode { get; set; } = "keyword";
    public string CreatedAt { get; set; } = "";
}
