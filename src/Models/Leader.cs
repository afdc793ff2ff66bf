namespace Dorvitix.Core.Models;

public sealed class Leader
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string MenuName { get; set; } = "";
    public string PageTitle { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Raw image bytes, or null when the leader has no picture.
    /// </summary>
    public byte[]? Image { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Lower values come first when leaders are listed.
    /// </summary>
    public int SortOrder { get; set; }
}
