/*
 * Checks what a host started on a new, empty data folder reports in its bootstrap: the three
 * default leaders in a fixed order, its own data folder, no index yet and a non-empty hero title.
 */
namespace Dorvitix.Core.Tests;

public class StartTests
{
    [Fact]
    public async Task NewDataFolderSeedsTheDefaultLeadersIntoBootstrap()
    {
        using var test = new TestHost();
        var bootstrap = await test.Get("/api/app/bootstrap");
        var ids = bootstrap["leaders"]!.AsArray().Select(leader => leader!["id"]!.GetValue<string>()).ToArray();
        Assert.Equal(["imam-khomeini", "ali-khamenei", "mojtaba-khamenei"], ids);
        Assert.Equal(test.DataDirectory, bootstrap["app"]!["dataDirectory"]!.GetValue<string>());
        // No index has been downloaded into the new folder, so hasIndex starts false.
        Assert.False(bootstrap["hasIndex"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(bootstrap["site"]!["heroTitle"]!.GetValue<string>()));
    }
}
