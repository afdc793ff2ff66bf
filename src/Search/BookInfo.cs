namespace Dorvitix.Core.Search;

// One book of the library: its id, the id of its leader and its title.
public sealed record BookInfo(string Id, string LeaderId, string Title);
