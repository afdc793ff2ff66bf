namespace Dorvitix.Core.Search;

// Which books a query may touch: either a whitelist of titles, or no whitelist and a
// list of titles to drop. None places no restriction on the corpus.
public sealed record BookFilter(
    IReadOnlyList<string>? Only,                      // restrict to these exact titles (whitelist)
    IReadOnlyList<string> Exclude)                    // ...and drop these
{
    // No restriction at all — the whole corpus.
    public static readonly BookFilter None = new(null, Array.Empty<string>());

    // The filter for one leader. A leader named in `booksOnly` gets a whitelist of its own
    // books minus the excluded ones; any other leader gets no whitelist and its excluded
    // books as the exclusion list.
    public static BookFilter For(IEnumerable<BookInfo> books, string leaderId,
        IReadOnlyCollection<string> excludedBooks, IReadOnlyCollection<string> booksOnly)
    {
        // Only books whose LeaderId equals leaderId are considered, so excluded ids belonging to
        // other leaders have no effect here, and an unknown leader yields an empty list.
        var own = books.Where(book => book.LeaderId == leaderId).ToList();
        // For a whitelisted leader with every book excluded, Only is an empty list rather than
        // null, which is a whitelist matching nothing, not no restriction.
        return booksOnly.Contains(leaderId)
            ? new BookFilter(own.Where(book => !excludedBooks.Contains(book.Id)).Select(book => book.Title).ToList(), Array.Empty<string>())
            : new BookFilter(null, own.Where(book => excludedBooks.Contains(book.Id)).Select(book => book.Title).ToList());
    }
}
