/*
 * Data shapes for a search round trip. A SearchRequest carries the query, leader filter, mode,
 * scope, optional keyword clauses or advanced field groups, paging, and date, audience, occasion
 * and book filters. A SearchResponse returns per-leader groups of scored speech summaries with
 * highlighted HTML snippets and match reasons. These types contain no logic, so defaults such as
 * page 1, page size 20 and semantic threshold 90 apply only when a caller leaves them unset.
 */
namespace Dorvitix.Core.Models;

public sealed class SearchClause
{
    public string? Id { get; set; }
    public SearchOperator Operator { get; set; }
    public string Term { get; set; } = "";
}

public sealed class SearchFlexibility
{
    public bool PrefixSuffix { get; set; }
    /// <summary>
    /// The four flexibility flags are independent switches, and all of them default to false.
    /// </summary>
    public bool YehKaf { get; set; }
    public bool HamzaAlef { get; set; }
    public bool HehTaa { get; set; }
}

public sealed class AdvancedRow
{
    public AdvancedRowType Type { get; set; }
    public string Text { get; set; } = "";
    public string? Translated { get; set; }
}

public sealed class AdvancedGroup
{
    public BooleanOperator Operator { get; set; }
    /// <summary>
    /// Rows starts as an empty list rather than null.
    /// </summary>
    public List<AdvancedRow> Rows { get; set; } = [];
}

public sealed class AdvancedSearchFields
{
    public string ExactPhrase { get; set; } = "";
    public string AllWords { get; set; } = "";
    public string AnyWords { get; set; } = "";
    public string ExcludedWords { get; set; } = "";
    public SearchFlexibility Flexibility { get; set; } = new();
    /// <summary>
    /// Groups and GroupOperator are nullable, so null means no grouped rows were given, unlike the
    /// string fields, which default to empty.
    /// </summary>
    public List<AdvancedGroup>? Groups { get; set; }
    public BooleanOperator? GroupOperator { get; set; }
}

public sealed class AdvancedTranslatedFields
{
    public string ExactPhrase { get; set; } = "";
    public string AllWords { get; set; } = "";
    public string AnyWords { get; set; } = "";
    public string ExcludedWords { get; set; } = "";
}

public sealed class SearchRequest
{
    public string Query { get; set; } = "";
    public List<string> LeaderIds { get; set; } = [];
    public SearchMode Mode { get; set; }
    public SearchScope Scope { get; set; }
    public List<SearchClause> Clauses { get; set; } = [];
    public AdvancedSearchFields? Advanced { get; set; }
    /// <summary>
    /// Mirrors only the four text fields of AdvancedSearchFields; it has no flexibility flags and
    /// no groups.
    /// </summary>
    public AdvancedTranslatedFields? AdvancedTranslated { get; set; }
    public SearchSort Sort { get; set; }
    /// <summary>
    /// Defaults to 90; no range is enforced here.
    /// </summary>
    public int SemanticThreshold { get; set; } = 90;
    public List<string> ExcludedSemanticTerms { get; set; } = [];
    /// <summary>
    /// Page defaults to 1 and PageSize to 20, but nothing here rejects zero or negative values.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// Dates are kept as free strings; no format is checked at this level.
    /// </summary>
    public string? DateFrom { get; set; }
    public string? DateTo { get; set; }
    public string? Audience { get; set; }
    public string? Occasion { get; set; }
    public List<string> ExcludedBooks { get; set; } = [];
    public List<string> BooksOnly { get; set; } = [];
    public string? SearchDisplayQuery { get; set; }
    /// <summary>
    /// Null means no restriction by speech id; an empty collection is a separate value that this
    /// type does not collapse to null.
    /// </summary>
    public IReadOnlyCollection<string>? OnlySpeechIds { get; set; }
    public string? SearchLocale { get; set; }
}

public sealed class SearchReason
{
    /// <summary>
    /// Defaults to "query" when a reason does not set its kind.
    /// </summary>
    public string Kind { get; set; } = "query";
    public string Term { get; set; } = "";
    public double? Score { get; set; }
}

public sealed class SearchSnippet
{
    /// <summary>
    /// Holds markup, not plain text: as built by PersianHighlighter.MakeSnippets it is escaped text
    /// with mark tags and optional ellipses.
    /// </summary>
    public string Html { get; set; } = "";
    public List<string> Terms { get; set; } = [];
}

public sealed class SpeechSummary
{
    public string Id { get; set; } = "";
    public string LeaderId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Category { get; set; }
    public string? DateJalali { get; set; }
    public string? DateGregorian { get; set; }
    public string? SourceUrl { get; set; }
    public string? AudioUrl { get; set; }
    public string? VideoUrl { get; set; }
    public double Score { get; set; }
    /// <summary>
    /// Holds markup alongside the plain Title, so it must be rendered as HTML and never escaped
    /// again.
    /// </summary>
    public string TitleHtml { get; set; } = "";
    public string RowLabel { get; set; } = "";
    public List<SearchSnippet> Snippets { get; set; } = [];
    public List<SearchReason> Reasons { get; set; } = [];
    public List<string> MatchedTerms { get; set; } = [];
    public bool ExactPhrase { get; set; }
    public int? Paragraph { get; set; }
}

public sealed class LeaderSearchResults
{
    public Leader Leader { get; set; } = new();
    public int Total { get; set; }
    public List<SpeechSummary> Items { get; set; } = [];
    /// <summary>
    /// Timing is kept per leader group here and separately for the whole response in
    /// SearchResponse.TookMs.
    /// </summary>
    public long TookMs { get; set; }
    public bool ExactMatchFound { get; set; }
}

public sealed class SearchResponse
{
    public List<LeaderSearchResults> Groups { get; set; } = [];
    public string? Suggestion { get; set; }
    public long TookMs { get; set; }
    public string RequestId { get; set; } = "";
    public string? EffectiveQuery { get; set; }
    public bool Cached { get; set; }
}
