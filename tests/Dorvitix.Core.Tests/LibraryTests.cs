using System.Text.Json;
using Dorvitix.Core.Import;
using Dorvitix.Core.Models;

namespace Dorvitix.Core.Tests;

public class LibraryTests(TestHost test) : IClassFixture<TestHost>
{
    static ImportPreview Map(string json, string leader = "L") => ImportMapper.Map(JsonDocument.Parse(json).RootElement, leader);

    [Fact]
    public void ImportMapperReadsAliasesAndJalaliDates()
    {
        var preview = Map("""
            {"عنوان":" سخن ","text":["بند یک",{"content":"بند دو"},3],"type":"Speech","تاریخ":"۱۴۰۳/۱/۵","tags":"الف، ب|الف",
             "audio":{"url":"https://example.org/a.mp3"},"media":{"video":"https://example.org/v.mp4"},"url":"https://example.org/s",
             "سال":"۱,۴۰۳","slug":"abc"}
            """);
        var record = preview.Record;
        Assert.Empty(preview.Warnings);
        Assert.Equal(("L:abc", "abc", "سخن", "بند یک\n\nبند دو", "بیانات"), (record.Id, record.ExternalId, record.Title, record.Body, record.Category));
        Assert.Equal(("۱۴۰۳/۰۱/۰۵", "2024-03-24", 1403), (record.DateJalali, record.DateGregorian, record.Year));
        Assert.Equal(["الف", "ب"], record.Keywords);
        Assert.Equal(("https://example.org/a.mp3", "https://example.org/v.mp4", "https://example.org/s", "fa"),
            (record.AudioUrl, record.VideoUrl, record.SourceUrl, record.Language));
        Assert.Equal("عنوان", preview.SourceFields[0]);
    }

    [Fact]
    public void ImportMapperWarnsOnBadValuesAndDerivesADeterministicId()
    {
        const string json = """{"title":"t","date":"2024-03-20T08:00:00Z","url":"ftp://example.org","year":12.5,"word_count":"-1","fetched_at":"soon"}""";
        var preview = Map(json);
        Assert.Equal(("۱۴۰۳/۰۱/۰۱", "2024-03-20"), (preview.Record.DateJalali, preview.Record.DateGregorian));
        Assert.Equal(5, preview.Warnings.Count);
        Assert.Null(preview.Record.SourceUrl);
        Assert.Null(preview.Record.Year);
        Assert.Equal("L:" + ImportMapper.DeterministicExternalId("L", "t", "2024-03-20", ""), preview.Record.Id);
        Assert.Equal(preview.Record.Id, Map(json).Record.Id);
        Assert.NotEqual(preview.Record.ExternalId, Map(json, "M").Record.ExternalId);

        var badDate = Map("""{"title":"t","body":"متن","date":"1403/13/01"}""");
        Assert.Null(badDate.Record.DateJalali ?? badDate.Record.DateGregorian);
        Assert.Single(badDate.Warnings);
        Assert.Equal("بدون عنوان", Map("""{"body":"متن"}""").Record.Title);
        var media = Map("""{"title":"t","audio":{"url":5},"media":{"audio":"https://example.org/a.mp3","video":{"url":{}}}}""").Record;
        Assert.Equal(("https://example.org/a.mp3", null), (media.AudioUrl, media.VideoUrl));
    }

    [Fact]
    public void UserListsKeepHistoryRecentSpeechesAndBookmarkNotes()
    {
        var users = test.Host.Users;
        users.ClearHistory();
        users.AddHistory(" عدالت ", "keyword", null);
        users.AddHistory("  ", "keyword", null);
        users.AddHistory("آزادی", "advanced", "{\"a\":1}");
        var history = users.ListHistory();
        Assert.Equal(["آزادی", "عدالت"], history.Select(entry => entry.Query));
        Assert.Equal(("advanced", "{\"a\":1}"), (history[0].Mode, history[0].FiltersJson));
        Assert.Single(users.ListHistory(1));
        users.ClearHistory();
        Assert.Empty(users.ListHistory());

        users.TouchRecent("r1");
        users.TouchRecent("r2");
        users.TouchRecent("r1");
        Assert.Equal(["r1", "r2"], users.ListRecent());
        Assert.Equal(["r1"], users.ListRecent(1));

        var id = users.AddBookmark("note-speech", "بند", null);
        users.UpdateNote(id, "یادداشت");
        Assert.Equal("یادداشت", users.ListBookmarks("note-speech").Single().Note);
        users.UpdateNote(id, null);
        Assert.Null(users.ListBookmarks("note-speech").Single().Note);
    }

    [Fact]
    public void SpeechRepositoryListPagesSortsAndKeepsMediaOnly()
    {
        const string leader = "imam-khomeini";
        void Add(string id, string title, string? date, string? audio = null, string? video = null, string who = leader) =>
            test.Host.Speeches.Upsert(new SpeechRecord { Id = id, LeaderId = who, Title = title, Body = "متن", DateGregorian = date, AudioUrl = audio, VideoUrl = video });
        Add("m1", "ب", "2020-01-01", audio: "https://example.org/1.mp3");
        Add("m2", "آ", "2021-01-01", audio: "");
        Add("m3", "الف", null, video: "https://example.org/3.mp4");
        Add("m4", "ج", "2022-01-01", audio: "https://example.org/4.mp3", who: "ali-khamenei");
        string[] Ids(SpeechListRequest request) => test.Host.Speeches.List(request).Items.Select(item => item.Id).ToArray();

        var page = test.Host.Speeches.List(new SpeechListRequest { LeaderId = leader, Page = 2, PageSize = 1, Sort = SearchSort.DateAsc });
        Assert.Equal(3, page.Total);
        Assert.Equal("m2", page.Items.Single().Id);
        Assert.Equal(("امام خمینی", "۱۳۹۹/۱۰/۱۲"), (page.Items[0].LeaderName, page.Items[0].DateJalali));
        Assert.Equal(["m2", "m1", "m3"], Ids(new SpeechListRequest { LeaderId = leader }));
        Assert.Equal(["m2", "m3", "m1"], Ids(new SpeechListRequest { LeaderId = leader, Sort = SearchSort.Title }));
        Assert.Equal(["m1", "m3"], Ids(new SpeechListRequest { LeaderId = leader, MediaOnly = true }));
        Assert.Equal(["m4", "m1", "m3"], Ids(new SpeechListRequest { LeaderId = "", MediaOnly = true }));
        Assert.Equal(["m1"], Ids(new SpeechListRequest { LeaderId = leader, DateFrom = "2019-06-01", DateTo = "2020-06-01" }));
    }
}
