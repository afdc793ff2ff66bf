namespace Dorvitix.Core.Models;

public enum SearchOperator { And, Or }

/// <summary>
/// And comes first: a missing group operator falls back to the enum's default.
/// </summary>
public enum BooleanOperator { And, Or }

public enum AdvancedRowType { Exact, All, Any, None }

public enum SearchMode { Keyword, Advanced, Semantic }

public enum SearchSort { Relevance, DateDesc, DateAsc, Title }

/// <summary>
/// Document searches whole speeches (field "body"); Paragraph and Sentence search units.
/// </summary>
public enum SearchScope { Document, Paragraph, Sentence }
