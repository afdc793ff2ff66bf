/*
 * Describes a leader entry and holds a fixed built-in list of three leaders with SortOrder 0 to 2.
 * ApplyDesktopNaming matches an incoming leader to that list by Id and, on a match, copies only
 * the Enabled flag onto it, leaving names, titles, image and description as supplied.
 */
namespace Dorvitix.Core.Models;

public sealed class Leader
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string MenuName { get; set; } = "";
    public string PageTitle { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public byte[]? Image { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
}

public static class DefaultLeaders
{
    public static IReadOnlyList<Leader> All { get; } = new[]
    {
        new Leader { Id = "imam-khomeini", Slug = "emam-khomeini", Name = "امام خمینی", MenuName = "امام خمینی", PageTitle = "صحیفهٔ امام خمینی", Description = "مجموعهٔ ۲۱ جلدی صحیفهٔ امام خمینی (ره)", SortOrder = 0 },
        new Leader { Id = "ali-khamenei", Slug = "seyed-ali-khamenei", Name = "امام سید علی خامنه\u200Cای", MenuName = "امام سید علی خامنه\u200Cای", PageTitle = "متن بیانات و پیام\u200Cهای امام سید علی خامنه\u200Cای", SortOrder = 1 },
        new Leader { Id = "mojtaba-khamenei", Slug = "seyed-mojtaba-khamenei", Name = "امام سید مجتبی خامنه\u200Cای", MenuName = "امام سید مجتبی خامنه\u200Cای", PageTitle = "متن سخنرانی\u200Cها و پیام\u200Cهای امام سید مجتبی خامنه\u200Cای", SortOrder = 2 }
    };

    public static Leader ApplyDesktopNaming(Leader leader)
    {
        // Lookup is by Id, not Slug; an unknown Id returns the input untouched.
        var official = All.FirstOrDefault(item => item.Id == leader.Id);
        if (official == null) return leader;

        // The argument is changed in place and the same instance is returned. Because no built-in
        // entry overrides the default Enabled of true, a matched leader always ends up enabled.
        leader.Enabled = official.Enabled;
        return leader;
    }
}
