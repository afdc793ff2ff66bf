using Lucene.Net.Search;

namespace Dorvitix.Core.Search;

// Everything one compiled query becomes, ready to run against the index.
public sealed class BuiltQuery
{
    /// <summary>
    /// Combined wraps Filter as a non-scoring filter, so only Scored contributes to ranking.
    /// </summary>
    public required Query Scored { get; init; }
    public required Query Filter { get; init; }
    public Query? ExactAnywhere { get; init; }
    /// <summary>
    /// Required but may be empty; never null.
    /// </summary>
    public required IReadOnlyList<Query> ExactPhrase { get; init; }
    public required HighlightSpec Highlight { get; init; }

    // The scored query restricted to the documents the filter query matches.
    public Query Combined => new FilteredQuery(Scored, new QueryWrapperFilter(Filter));
}
