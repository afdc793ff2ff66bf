/*
 * Drives the update flow end to end. Each test starts a TestHost and points its updateServerUrl
 * setting at either an UpdateServer serving a temporary folder or a bare TcpListener. It then
 * calls the update endpoints or UpdateService directly and checks the host's bootstrap, search,
 * media, files and stores. Site owns the served folder, the server and the host, and must be
 * started before use. Tests write content.json, index.json, quran.json or app.json into that
 * folder before a check. Apply and install run in the background, so Until polls the status until
 * a final state is reached.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Dorvitix.Core.Data;
using Microsoft.AspNetCore.Builder;

namespace Dorvitix.Core.Tests;

/// <summary>Check, apply, dismiss and install through UpdateService against the update-server stand-in.</summary>
public class UpdateTests
{
    /// <summary>
    /// Leader id shared by every served speech, the served leader entry and the search filter.
    /// </summary>
    private const string Khamenei = "ali-khamenei";

    /// <summary>
    /// Builds one served speech row for the shared leader. The id's characters after the first fill
    /// the day of a fixed updatedAt, so "s1" gives day 01. Ids must therefore be one letter and one
    /// digit to form a valid timestamp.
    /// </summary>
    private static JsonObject Speech(string id, string body) => new()
    {
        ["id"] = id, ["leaderId"] = Khamenei, ["title"] = "بیانات " + id, ["body"] = body,
        ["dateGregorian"] = "2020-05-01", ["year"] = 2020, ["updatedAt"] = "2024-01-0" + id[1..] + "T10:00:00Z",
    };

    /// <summary>A stand-in on a free loopback port serving a new folder, and a host pointed at it.</summary>
    private sealed class Site : IAsyncDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's served folder apart from others running at the
        /// same time or left behind.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dorvitix-tests", "site-" + Guid.NewGuid().ToString("N"));
        public TestHost Test { get; } = new();
        private WebApplication? _server;

        public async Task<Site> Start()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the operating system choose a free port; the bound address is read back
            // from Urls below.
            _server = UpdateServer.Build(Folder, 0);
            await _server.StartAsync();
            // The address can only be saved after StartAsync, since the chosen port is known only
            // then. Single throws unless the server bound exactly one address.
            await Test.Post("/api/app/settings", new JsonObject { ["updateServerUrl"] = _server.Urls.Single() }.ToJsonString());
            return this;
        }

        public void Write(string name, JsonNode json) => File.WriteAllText(Path.Combine(Folder, name), json.ToJsonString());

        public async ValueTask DisposeAsync()
        {
            // Stops the server before the host, then deletes the served folder and every file the
            // test wrote into it.
            if (_server is not null) await _server.DisposeAsync();
            Test.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Polls GET /api/app/update until it reaches one of the states with no installer download running.</summary>
    private static async Task<JsonNode> Until(TestHost test, params string[] states)
    {
        // 400 tries with a 50 ms pause bound the wait at about 20 seconds plus request time.
        for (var i = 0; i < 400; i++)
        {
            var status = await test.Get("/api/app/update");
            // A matching state alone is not enough, because an installer download can still be
            // running after the state settles. appDownloading must also be false.
            if (states.Contains(status["state"]!.GetValue<string>()) && !status["appDownloading"]!.GetValue<bool>()) return status;
            await Task.Delay(50);
        }
        // The exception carries one fresh status, so a failure shows the state the update stayed
        // in.
        throw new TimeoutException("update state stayed " + (await test.Get("/api/app/update")).ToJsonString());
    }

    [Fact]
    public async Task CheckApplyAndDismissBringTextsDeletesLeadersIndexAndQuran()
    {
        await using var site = await new Site().Start();
        var test = site.Test;
        var s1 = "سخن درباره عدالت اجتماعی و کارآفرینی";
        // Arbitrary bytes served as the leader image; the media endpoint must later return them
        // unchanged.
        var portrait = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        File.WriteAllBytes(Path.Combine(site.Folder, "ali.png"), portrait);
        // The changes array lives outside Content so later steps can append to it and serve the
        // whole grown list again.
        var changes = new JsonArray(Speech("s1", s1), Speech("s2", "سخن درباره فرهنگ و هنر انقلابی"));
        // Rebuilds the whole content document on each call. changes is deep-cloned because a
        // System.Text.Json node can have only one parent, so attaching the same array twice would
        // throw.
        JsonObject Content() => new()
        {
            ["leaders"] = new JsonArray(new JsonObject
            {
                ["id"] = Khamenei, ["slug"] = "seyed-ali-khamenei", ["name"] = "رهبر", ["menuName"] = "رهبر",
                ["pageTitle"] = "بیانات", ["description"] = "شرح تازه", ["imageUrl"] = "/ali.png", ["sortOrder"] = 1,
            }),
            ["settings"] = new JsonObject
            {
                ["site"] = new JsonObject { ["heroTitle"] = "عنوان تازه", ["heroTagline"] = "شعار" },
                ["donation"] = new JsonObject { ["cardNumber"] = "6037", ["cardHolder"] = "کسی" },
            },
            ["changes"] = changes.DeepClone(),
        };
        site.Write("content.json", Content());
        // The profile's hash is computed from s1's body, so it matches the speech the apply
        // stores. The single link ties term t1 to s1, which the term page later counts as one
        // link.
        site.Write("index.json", JsonNode.Parse($$"""
            {"format": 1, "version": "v1", "lists": {"audiences": {"students": "دانشجویان"}, "occasions": {} },
             "themes": [], "terms": [["t1", "عدالت", "concept", null, [], []]], "rels": [],
             "profiles": [["s1", "{{TextHash.BodyHash(s1)}}", "خلاصه", [], ["students"], []]],
             "links": [[0, "s1", 0, 0, 5, "", 2, 1]], "cites": [["s1", 0, "Q", 1, 1, 1, null, null, null, 0, 5, null]],
             "related": []}
            """)!);
        // IndexStore counts the Qur'an as loaded past 6000 ayahs.
        site.Write("quran.json", new JsonObject
        {
            ["surahs"] = new JsonArray(new JsonArray(1, "الفاتحة", 6001)),
            ["ayahs"] = new JsonArray([.. Enumerable.Range(1, 6001).Select(n => (JsonNode)new JsonArray(1, n, "آیه " + n, null))]),
        });

        // No app.json is served, so the check reports no app version.
        var check = await test.Post("/api/app/update/check", "");
        Assert.Equal("available", check["state"]!.GetValue<string>());
        Assert.Equal(2, check["pendingTexts"]!.GetValue<int>());
        Assert.True(check["indexAvailable"]!.GetValue<bool>());
        Assert.Null(check["appVersion"]);

        // Apply runs in the background; Until waits for it to end in done or error.
        await test.Post("/api/app/update/apply", "");
        var done = await Until(test, "done", "error");
        Assert.Equal("۲ متن تازه، پژوهش‌یار تازه دریافت شد.", done["message"]?.GetValue<string>());
        var boot = await test.Get("/api/app/bootstrap");
        Assert.True(boot["hasIndex"]!.GetValue<bool>());
        // Two changes were applied, so the stored content sequence is 2.
        Assert.Equal(2, boot["app"]!["contentSeq"]!.GetValue<long>());
        Assert.Equal("v1", boot["app"]!["indexVersion"]!.GetValue<string>());
        Assert.Equal("عنوان تازه", boot["site"]!["heroTitle"]!.GetValue<string>());
        Assert.Equal("6037", boot["donation"]!["cardNumber"]!.GetValue<string>());
        Assert.Contains(boot["leaders"]!.AsArray(), leader => leader!["name"]!.GetValue<string>() == "رهبر");
        Assert.Equal(portrait, (await test.Send("GET", "/api/media/leader/" + Khamenei)).Body);
        Assert.True(test.Host.Index.HasQuran);
        Assert.Equal(1, (await test.Get("/api/page/term?id=t1"))["term"]!["stats"]![0]!["links"]!.GetValue<int>());
        Assert.Equal("02000000000002", File.ReadAllText(Path.Combine(test.DataDirectory, "data-level.txt")));
        var marker = JsonNode.Parse(File.ReadAllText(Path.Combine(test.DataDirectory, DataMarker.FileName)))!;
        Assert.Equal(2, marker["content"]!.GetValue<long>());
        Assert.Equal("v1", marker["index"]!.GetValue<string>());
        // A finished apply leaves no sync journal file behind.
        Assert.False(File.Exists(test.Host.Paths.SyncJournalPath));

        // A later change and a delete arrive from the stored seq; dismissing an available update keeps it.
        changes.Add(Speech("s3", "سخن سوم درباره اقتصاد مقاومتی"));
        // The delete entry names s2, so the next apply must remove that speech and its search
        // hits.
        changes.Add(new JsonObject { ["deleted"] = "s2" });
        // The rewritten content.json still holds s1 and s2, but the check counts only the rows
        // past the stored sequence 2.
        site.Write("content.json", Content());
        check = await test.Post("/api/app/update/check", "");
        // index.json still says v1, the version already installed, so no index is offered.
        Assert.Equal((1, 1, false), (check["pendingTexts"]!.GetValue<int>(), check["pendingDeletes"]!.GetValue<int>(), check["indexAvailable"]!.GetValue<bool>()));
        var dismissed = await test.Post("/api/app/update/dismiss", "");
        Assert.Equal(("available", true), (dismissed["state"]!.GetValue<string>(), dismissed["dismissed"]!.GetValue<bool>()));
        await test.Post("/api/app/update/apply", "");
        Assert.Equal("۱ متن تازه، ۱ حذف دریافت شد.", (await Until(test, "done", "error"))["message"]?.GetValue<string>());
        Assert.Null(test.Host.Speeches.Get("s2"));
        // Four changes have now been seen in all (s1, s2, s3 and the delete), so the sequence
        // reaches 4.
        Assert.Equal(4, test.Host.ContentSettings.ContentSeq);
        // Returns the total of the first result group for a search limited to the shared leader.
        async Task<int> Found(string query) => (await test.Post("/api/search",
            new JsonObject { ["query"] = query, ["leaderIds"] = new JsonArray(Khamenei) }.ToJsonString()))["groups"]![0]!["total"]!.GetValue<int>();
        // s1 matches the first word and s3 the second, while the deleted s2 no longer matches the
        // third.
        Assert.Equal((1, 1, 0), (await Found("عدالت"), await Found("اقتصاد"), await Found("فرهنگ")));
        // After a finished apply, both a dismiss and a fresh check with nothing new give idle.
        Assert.Equal("idle", (await test.Post("/api/app/update/dismiss", ""))["state"]!.GetValue<string>());
        Assert.Equal("idle", (await test.Post("/api/app/update/check", ""))["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task InstallChecksTheInstallerHashAndHandsOnItsPath()
    {
        await using var site = await new Site().Start();
        var test = site.Test;
        var installer = Path.Combine(site.Folder, "setup.bin");
        // Four known bytes that the installer handed on must match exactly.
        File.WriteAllBytes(installer, [1, 2, 3, 4]);
        site.Write("app.json", new JsonObject { ["latestVersion"] = "9.1.0", ["releaseNotesFa"] = "تازه‌ها", ["installer"] = "setup.bin" });
        var ready = new TaskCompletionSource<string>();
        // TrySetResult ignores any later raise of the event, so a second handoff cannot throw.
        test.Host.Updates.InstallerReady += path => ready.TrySetResult(path);

        var check = await test.Post("/api/app/update/check", "");
        Assert.Equal(("9.1.0", "تازه‌ها"), (check["appVersion"]!.GetValue<string>(), check["appNotes"]!.GetValue<string>()));
        await test.Post("/api/app/update/install", "");
        // The 20-second limit keeps a lost event from hanging the test.
        var path = await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(path));
        // The handed-on file belongs to the test once received, so the test deletes it.
        File.Delete(path);

        // The file changes after the manifest named its hash: the download no longer matches.
        await Until(test, "idle");
        // No new check runs before the install below, so the download is compared against what the
        // earlier check named.
        File.WriteAllBytes(installer, [9, 9]);
        await test.Post("/api/app/update/install", "");
        // The install ends in error, and its message carries a fixed prefix followed by the
        // reason.
        Assert.StartsWith("دریافت نسخهٔ تازهٔ برنامه انجام نشد", (await Until(test, "error"))["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task AServerThatIsDownEndsCheckAndApplyInError()
    {
        using var test = new TestHost();
        // Binding port 0 and stopping at once yields a port that was free a moment ago and now has
        // no listener, so connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await test.Post("/api/app/settings", $$"""{"updateServerUrl": "http://127.0.0.1:{{port}}"}""");

        // The check fails at once and returns the connection error with state error.
        var check = await test.Post("/api/app/update/check", "");
        Assert.Equal("error", check["state"]!.GetValue<string>());
        Assert.StartsWith("اتصال به سایت برقرار نشد: ", check["error"]!.GetValue<string>());
        await test.Post("/api/app/update/apply", "");
        // Until also accepts done, so an unexpected success fails on the message assert instead of
        // timing out.
        Assert.StartsWith("اتصال به سایت قطع شد", (await Until(test, "error", "done"))["error"]?.GetValue<string>());
        // Dismiss clears an error back to idle.
        Assert.Equal("idle", (await test.Post("/api/app/update/dismiss", ""))["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task ACheckEndingDuringAnApplyLeavesItRunningAndClosingWaitsForIt()
    {
        using var test = new TestHost();
        // This listener stays open but accepts nothing by itself. Connections queue until the test
        // accepts them, so each request waits for a hand-written reply.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await test.Post("/api/app/settings", $$"""{"updateServerUrl": "http://127.0.0.1:{{((IPEndPoint)listener.LocalEndpoint).Port}}"}""");
        var updates = test.Host.Updates;

        // The server holds every request; the check's is answered with a failure once the apply runs.
        var check = updates.CheckAsync();
        // The first connection accepted is the check's, since no other request has been sent yet.
        using (var connection = await listener.AcceptTcpClientAsync())
        {
            // Apply can start while the check is still waiting, and it reports applying at once.
            Assert.Equal("applying", updates.Apply().State);
            await connection.GetStream().WriteAsync("HTTP/1.1 500 Error\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            // The check ends with the 500, yet the state stays applying below: a failed check does
            // not replace a running apply.
            await check;
        }
        Assert.Equal("applying", updates.Current.State);

        // The apply gets a page of texts; closing while it writes them waits until the apply has
        // ended, and the written page is kept.
        var page = new JsonObject
        {
            ["upserts"] = new JsonArray([.. Enumerable.Range(0, 100).Select(n => (JsonNode)new JsonObject
            {
                // Thirty repeats make each body long, so storing the page takes time and gives
                // Dispose a running apply to wait for.
                ["id"] = "p" + n, ["leaderId"] = Khamenei, ["title"] = "متن " + n, ["body"] = string.Concat(Enumerable.Repeat("سخن درباره عدالت و آزادی " + n + " ", 30)),
            })]),
            ["nextCursor"] = "1",
        }.ToJsonString();
        // The second connection is the apply's first page request.
        using (var connection = await listener.AcceptTcpClientAsync())
        {
            var stream = connection.GetStream();
            // Answered once the apply's request has arrived.
            _ = await stream.ReadAsync(new byte[4096]);
            // nextCursor tells the apply that another page follows, so the apply is still running
            // when Dispose is called.
            await stream.WriteAsync(Encoding.UTF8.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {Encoding.UTF8.GetByteCount(page)}\r\n\r\n{page}"));
            // Gives the apply time to start writing the page.
            await Task.Delay(100);
            // DesktopHost.Dispose stops the updates first, before the databases close.
            updates.Dispose();
            // Disposing mid-apply ends the apply in error rather than done.
            Assert.Equal("error", updates.Current.State);
        }
        // Restarting reopens the data folder, so finding p99, the page's last text, shows that the
        // whole written page was kept.
        test.Restart();
        Assert.NotNull(test.Host.Speeches.Get("p99"));
        listener.Stop();
    }
}
