/*
 * Data carriers for speeches: full records, list rows, list query parameters, paged results and
 * footnotes. DateLabel is the only member with logic.
 */
using System.Collections.Generic;
using Dorvitix.Core.Persian;

namespace Dorvitix.Core.Models;

public sealed class SpeechRecord
{
    /// <summary>
    /// For records built by ImportMapper this is LeaderId and ExternalId joined by a colon.
    /// </summary>
    public string Id { get; set; } = "";
    public string LeaderId { get; set; } = "";
    public string? ExternalId { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Category { get; set; }
    public int? Year { get; set; }
    public string? DateJalali { get; set; }
    public string? DateGregorian { get; set; }
    public string? SourceUrl { get; set; }
    public int? WordCount { get; set; }
    public string? FetchedAt { get; set; }
    public string? Summary { get; set; }
    public string? Location { get; set; }
    public string? Occasion { get; set; }
    public string? Audience { get; set; }
    public string? Language { get; set; }
    public string? AudioUrl { get; set; }
    public string? VideoUrl { get; set; }
    public List<string> Keywords { get; set; } = new();
    /// <summary>
    /// Defaults to an empty JSON object; ImportMapper stores the raw imported record here.
    /// </summary>
    public string MetadataJson { get; set; } = "{}";
    public string? UpdatedAt { get; set; }
}

public sealed class SpeechListItem
{
    public string Id { get; set; } = "";
    public string LeaderId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Category { get; set; }
    public string? DateJalali { get; set; }
    public int? Year { get; set; }
    /// <summary>
    /// Prefers a non-blank Jalali date, then a positive year in Persian digits (1403 gives "۱۴۰۳"),
    /// and otherwise the Persian "no date" text.
    /// </summary>
    public string DateLabel => !string.IsNullOrWhiteSpace(DateJalali) ? DateJalali! : Year is > 0 ? Year.Value.ToPersianDigits() : "بدون تاریخ";
    public string? DateGregorian { get; set; }
    public string? SourceUrl { get; set; }
    public string? Summary { get; set; }
    public string? AudioUrl { get; set; }
    public string? VideoUrl { get; set; }
    public string LeaderName { get; set; } = "";
    public string LeaderSlug { get; set; } = "";
    public string LeaderMenuName { get; set; } = "";
}

public sealed class SpeechListRequest
{
    public string LeaderId { get; set; } = "";
    /// <summary>
    /// Pages start at 1, with 20 items each and SearchSort.DateDesc order unless set.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public SearchSort Sort { get; set; } = SearchSort.DateDesc;
    public string? DateFrom { get; set; }
    public string? DateTo { get; set; }
    public bool MediaOnly { get; set; }
}

public sealed class PagedResult<T>
{
    public int Total { get; set; }
    public List<T> Items { get; set; } = new();
}

public sealed class Footnote
{
    public int Number { get; set; }
    public string Text { get; set; } = "";
}
