// Stands in for the site's update server, which is not in this repository: it serves, from a folder, the
// desktop-update routes UpdateClient calls, every answer computed from the folder's files.
//   content.json  {"leaders": [LeaderDelta], "settings": {"site": {...}, "donation": {...}},
//                  "changes": [SpeechDelta or {"deleted": "id"}, ...]}  (change N is the Nth entry)
//   index.json    the index bundle, as IndexStore.LoadBundle reads it (optional)
//   quran.json    the Qur'an bundle, as IndexStore.LoadQuran reads it (optional)
//   app.json      {"latestVersion", "minSupportedVersion", "releaseNotesFa", "installer": file} (optional)
//   other files   served as they are (leader portraits named by imageUrl, the installer)
// Usage: dotnet run --project stubs/UpdateServer -- FOLDER PORT   (listens on 127.0.0.1 only)
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

UpdateServer.Build(args[0], int.Parse(args[1])).Run();

public static class UpdateServer
{
    public static WebApplication Build(string folder, int port)
    {
        folder = Path.GetFullPath(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        JsonObject? Read(string name) =>
            File.Exists(Path.Combine(folder, name)) ? JsonNode.Parse(File.ReadAllText(Path.Combine(folder, name)))!.AsObject() : null;
        List<(int Seq, JsonNode Change)> Changes(JsonObject? content) =>
            (content?["changes"]?.AsArray() ?? []).Select((change, i) => (i + 1, change!)).ToList();

        app.MapGet("/api/desktop/manifest", (long? cursor) =>
        {
            var changes = Changes(Read("content.json"));
            var (texts, deletes) = Collapse(changes.Where(c => c.Seq > (cursor ?? 0)));
            var index = Read("index.json");
            var manifest = new JsonObject
            {
                ["content"] = new JsonObject
                {
                    ["latestSeq"] = changes.Count > 0 ? changes.Count.ToString() : null,
                    ["latestUpdatedAt"] = changes.Select(c => (string?)c.Change["updatedAt"]).Max(),
                    ["totalSpeeches"] = Collapse(changes).Upserts.Count,
                    ["pendingTexts"] = texts.Count,
                    ["pendingDeletes"] = deletes.Count,
                },
                ["index"] = index is null ? null : new JsonObject
                {
                    ["version"] = (string?)index["version"], ["release"] = (string?)index["release"],
                    ["terms"] = index["terms"]!.AsArray().Count, ["links"] = index["links"]!.AsArray().Count,
                    ["texts"] = index["profiles"]!.AsArray().Count, ["citations"] = index["cites"]!.AsArray().Count,
                },
            };
            if (Read("app.json") is { } release)
            {
                var installer = Path.Combine(folder, (string)release["installer"]!);
                release.Remove("installer");
                release["downloadUrl"] = "/" + Path.GetFileName(installer);
                release["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer)));
                release["sizeBytes"] = new FileInfo(installer).Length;
                manifest["app"] = release;
            }
            return manifest;
        });

        app.MapGet("/api/desktop/content", (int? limit, long? cursor, string? sinceTime, string? includeMeta) =>
        {
            var content = Read("content.json");
            var changes = Changes(content);
            // Without a cursor, sinceTime keeps the changes stamped later than it (deletes carry no stamp).
            var after = changes.Where(c => cursor is null
                ? sinceTime is null || c.Change["updatedAt"] is null || DateTimeOffset.Parse((string)c.Change["updatedAt"]!) > DateTimeOffset.Parse(sinceTime)
                : c.Seq > cursor).ToList();
            var page = after.Take(Math.Clamp(limit ?? 200, 1, 200)).ToList();
            var (upserts, deletes) = Collapse(page);
            var next = page.Count > 0 ? page[^1].Seq : Math.Max(cursor ?? 0, changes.Count);
            return new JsonObject
            {
                ["leaders"] = includeMeta == "1" ? content?["leaders"]?.DeepClone() ?? new JsonArray() : new JsonArray(),
                ["settings"] = includeMeta == "1" ? content?["settings"]?.DeepClone() : null,
                ["upserts"] = new JsonArray([.. upserts.Select(u => u.DeepClone())]),
                ["deletes"] = new JsonArray([.. deletes.Select(id => (JsonNode)id)]),
                ["nextCursor"] = next > 0 ? next.ToString() : null,
                ["hasMore"] = after.Count > page.Count,
            };
        });

        // The bundles go out as gzip bodies (no Content-Encoding), which IndexStore unpacks itself.
        IResult Bundle(string name)
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path)) return Results.Json(new { error = name + " is not in the folder" }, statusCode: 404);
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(File.ReadAllBytes(path));
            return Results.File(output.ToArray(), "application/gzip");
        }
        app.MapGet("/api/desktop/index", () => Bundle("index.json"));
        app.MapGet("/api/desktop/quran", () => Bundle("quran.json"));
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });
        return app;
    }

    /// <summary>The latest change of each speech among these: upserted texts and deleted ids, in change order.</summary>
    static (List<JsonNode> Upserts, List<string> Deletes) Collapse(IEnumerable<(int Seq, JsonNode Change)> changes)
    {
        var seen = new HashSet<string>();
        var latest = changes.Reverse().Where(c => seen.Add((string)(c.Change["deleted"] ?? c.Change["id"])!)).Reverse().ToList();
        return (latest.Where(c => c.Change["deleted"] is null).Select(c => c.Change).ToList(),
            latest.Where(c => c.Change["deleted"] is not null).Select(c => (string)c.Change["deleted"]!).ToList());
    }
}
