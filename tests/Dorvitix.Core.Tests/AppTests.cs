using Dorvitix.Core.Models;

namespace Dorvitix.Core.Tests;

public class AppTests
{
    [Fact]
    public async Task SettingsAreClampedSavedReadBackAndZoomIsHandedOn()
    {
        using var test = new TestHost();
        var zooms = new List<double>();
        test.Host.Api.ZoomChanged += zooms.Add;
        Assert.Equal(1.0, (await test.Get("/api/app/settings"))["zoom"]!.GetValue<double>());

        await test.Post("/api/app/settings", """{"zoom": 3, "autoCheck": false, "updateServerUrl": "http://127.0.0.1:5081/feed/x?y=1"}""");
        await test.Post("/api/app/settings", """{"updateServerUrl": "not a url"}""");
        Assert.Equal([2.0, 2.0], zooms);
        Assert.Contains("\"zoom\": 2", File.ReadAllText(Path.Combine(test.UserDirectory, "settings.json")));

        test.Restart();
        var settings = await test.Get("/api/app/settings");
        Assert.Equal(2.0, settings["zoom"]!.GetValue<double>());
        Assert.False(settings["autoCheck"]!.GetValue<bool>());
        Assert.Equal("http://127.0.0.1:5081", settings["updateServerUrl"]!.GetValue<string>());
    }

    [Fact]
    public async Task BookmarksAreAddedListedWithTheirSpeechAndRemoved()
    {
        using var test = new TestHost();
        test.Host.Speeches.Upsert(new SpeechRecord
            { Id = "s1", LeaderId = "imam-khomeini", Title = "دیدار با دانشجویان", Body = "متن", DateGregorian = "1979-02-11" });
        var id = (await test.Post("/api/app/bookmarks",
            """{"speechId": "s1", "excerpt": "متن", "note": "  یادداشت ", "paragraphFrom": 2, "paragraphTo": 3}"""))["id"]!.GetValue<long>();

        var bookmark = Assert.Single((await test.Get("/api/app/bookmarks")).AsArray())!;
        Assert.Equal(id, bookmark["id"]!.GetValue<long>());
        Assert.Equal("دیدار با دانشجویان", bookmark["title"]!.GetValue<string>());
        Assert.Equal("امام خمینی", bookmark["leaderName"]!.GetValue<string>());
        Assert.Equal("۱۳۵۷/۱۱/۲۲", bookmark["dateJalali"]!.GetValue<string>());
        Assert.Equal("یادداشت", bookmark["note"]!.GetValue<string>());
        Assert.Equal(3, bookmark["paragraphTo"]!.GetValue<int>());

        await test.Json("DELETE", $"/api/app/bookmarks/{id}");
        Assert.Empty((await test.Get("/api/app/bookmarks")).AsArray());
        await test.Post("/api/app/bookmarks", """{"speechId": " "}""", 400);
    }

    [Fact]
    public async Task UnknownRoutesAnswer404AndOtherMethods405()
    {
        using var test = new TestHost();
        await test.Get("/api/app/nothing", 404);
        await test.Post("/api/app/nothing", "{}", 404);
        await test.Get("/index.html", 404);
        await test.Json("PUT", "/api/app/settings", "{}", 405);
        await test.Json("DELETE", "/api/app/bookmarks/abc", "", 405);
    }
}
