/*
 * Answers the app's local HTTP-style requests in process by routing on method and path segments
 * under "api" and returning the same JSON shapes as the server. HandleAsync splits and unescapes
 * the path, then hands GET to Get, POST to PostAsync with the already read body, and handles
 * bookmark DELETE itself. Each GET opens its own content reader and disposes it on return. Index
 * responses are kept in a shared cache keyed by leader and sources until Invalidate clears it. Any
 * exception becomes a logged 500 response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dorvitix.Core.Hosting;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

/// <summary>
/// مسیریاب رابط برنامه. همان تماسی که مرورگر با شبکه می‌گرفت اینجا
/// بدون شبکه و بدون مرورگر پاسخ داده می‌شود؛ شکل پاسخ دقیقاً همان JSON سمت سرور است.
/// </summary>
public sealed class LocalApi
{
    /// <summary>
    /// Gives access to the content database, user bookmarks, settings, updates, search, paths and
    /// logging used by every route.
    /// </summary>
    private readonly DesktopHost _host;

    /// <summary>تنها تغییر زووم باید به برنامه گزارش شود؛ بقیه تنظیمات را صفحه خودش می‌خواند.</summary>
    public event Action<double>? ZoomChanged;

    // پاسخ نمایه‌ها تا وقتی بانک عوض نشده همان می‌ماند؛ یک بار می‌سازیم و تا Invalidate همان را برمی‌گردانیم.
    private readonly ConcurrentDictionary<string, ApiResponse> _cache = new();

    /// <summary>پس از هر تغییر در بانک پاسخ کش‌شده دیگر راست نیست؛ بعد از ورود به پشتیبان و بازسازی فراخوانده می‌شود.</summary>
    public void Invalidate() => _cache.Clear();

    public LocalApi(DesktopHost host) => _host = host;

    /// <summary>
    /// The path is trimmed of a trailing slash and split with empty segments dropped, so
    /// "/api/app/bookmarks/" and "/api//app/bookmarks" both become ["api","app","bookmarks"].
    /// </summary>
    public async Task<ApiResponse> HandleAsync(string method, Uri uri, Func<Task<string>> readBody)
    {
        try
        {
            var path = uri.AbsolutePath.TrimEnd('/');
            var query = Query(uri);
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            // Anything outside "/api/..." or with only "/api" gets 404 before the method is looked
            // at.
            if (parts.Length < 2 || parts[0] != "api") return ApiResponse.NotFound();
            if (method == "GET") return Get(parts, query);
            // The body is read before routing, so every POST reads it even when its route ignores
            // it.
            if (method == "POST") return await PostAsync(parts, await readBody());
            // DELETE is accepted only for a bookmark id that parses as a long; every other DELETE,
            // like PUT or any other method, falls through to 405.
            if (method == "DELETE" && parts is ["api", "app", "bookmarks", var delId]
                && long.TryParse(delId, out var bookmarkId))
            {
                _host.Users.RemoveBookmark(bookmarkId);
                return ApiResponse.Json(new JsonObject { ["ok"] = true });
            }
            return ApiResponse.Error("روش درخواست پشتیبانی نمی‌شود.", 405);
        }
        catch (Exception e)
        {
            // Exceptions from routing, handlers and readBody all end here, so the client always
            // gets a JSON error instead of a thrown task.
            _host.Log(e);
            return ApiResponse.Error("خطای برنامه: " + e.Message, 500);
        }
    }

    /// <summary>
    /// Plus signs are turned into spaces before unescaping, so an encoded plus survives:
    /// "q=a+b%2Bc" yields "a b+c".
    /// </summary>
    private static Dictionary<string, string> Query(Uri uri)
    {
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A pair without '=' becomes a key with an empty value, as in "flag" giving flag = "".
            var name = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((name < 0 ? pair : pair[..name]).Replace('+', ' '));
            var value = name < 0 ? "" : Uri.UnescapeDataString(pair[(name + 1)..].Replace('+', ' '));
            // On repeated keys the first occurrence wins, because TryAdd ignores later ones.
            query.TryAdd(key, value);
        }
        return query;
    }

    /// <summary>
    /// Missing or non-numeric text returns the fallback unclamped, while a parsed number is
    /// clamped: pageSize=500 with range 1..100 gives 100, pageSize=0 gives 1, pageSize=abc gives
    /// 20.
    /// </summary>
    private static int Int(Dictionary<string, string> query, string key, int fallback, int min, int max)
        => int.TryParse(query.GetValueOrDefault(key), out var value)
            ? Math.Clamp(value, min, max)
            : fallback;

    /// <summary>پاسخ هر کلید یک بار ساخته و تا Invalidate نگه داشته می‌شود.</summary>
    private ApiResponse Cached(string key, Func<ApiResponse> make)
        => _cache.GetOrAdd(key, _ => make());

    private ApiResponse Get(string[] parts, Dictionary<string, string> query)
    {
        using var db = _host.Content.OpenReader();
        switch (parts)
        {
            // The content type is guessed from the image bytes themselves, since the database
            // returns only raw bytes.
            case ["api", "media", "leader", var leaderId]:
                var bytes = SiteData.LeaderImage(db, leaderId);
                return bytes == null ? ApiResponse.NotFound() : new ApiResponse(200, ImageType(bytes), bytes);

            case ["api", "app", "bootstrap"]:
                return ApiResponse.Json(Bootstrap(db));
            case ["api", "app", "update"]:
                return ApiResponse.Json(_host.Updates.Current);
            case ["api", "app", "settings"]:
                return ApiResponse.Json(SettingsInfo(db));
            case ["api", "app", "bookmarks"]:
                return ApiResponse.Json(Bookmarks(db));

            case ["api", "page", "speech"]:
                return Found(Pages.Speech(db, query.GetValueOrDefault("id") ?? ""));
            case ["api", "page", "leader"]:
                return Found(Pages.Leader(db, query.GetValueOrDefault("slug") ?? "",
                    query.GetValueOrDefault("audience"), query.GetValueOrDefault("occasion")));
            case ["api", "page", "term"]:
                return Found(Pages.Term(db, query.GetValueOrDefault("id") ?? "", Without(query, "id")));
            case ["api", "page", "compare"]:
                return Found(Pages.Compare(db, query.GetValueOrDefault("id") ?? ""));
            case ["api", "page", "sources"]:
                return ApiResponse.Json(Pages.Sources(db, query));
            case ["api", "page", "ayah"]:
                // Both surah and ayah must parse as integers; otherwise null goes to Found and the
                // answer is 404.
                return Found(int.TryParse(query.GetValueOrDefault("surah"), out var surah)
                             && int.TryParse(query.GetValueOrDefault("ayah"), out var ayah)
                    ? Pages.Ayah(db, surah, ayah, Without(query, "surah", "ayah"))
                    : null);
            // Only the first chapter's speechId is returned; DeepClone is needed because a
            // JsonNode can belong to only one parent.
            case ["api", "page", "book"]:
                var entries = SiteData.BookChapters(db, query.GetValueOrDefault("id") ?? "");
                return entries.Count == 0
                    ? ApiResponse.NotFound()
                    : ApiResponse.Json(new JsonObject { ["speechId"] = entries[0]["speechId"]!.DeepClone() });

            // The leader is looked up by slug with a linear scan over all leaders; an unknown slug
            // gives 404 instead of an empty list.
            case ["api", "leaders", var leaderSlug, "speeches"]:
                var leader = SiteData.Leaders(db, false).FirstOrDefault(item => item["slug"]!.GetValue<string>() == leaderSlug);
                return leader == null
                    ? ApiResponse.NotFound()
                    : ApiResponse.Json(SiteData.ListSpeeches(db, leader["id"]!.GetValue<string>(),
                        Int(query, "page", 1, 1, 100000), Int(query, "pageSize", 20, 1, 100),
                        query.GetValueOrDefault("sort"), query.GetValueOrDefault("dateFrom"),
                        query.GetValueOrDefault("dateTo"), query.GetValueOrDefault("audience"),
                        query.GetValueOrDefault("occasion")));
            case ["api", "multimedia"]:
                return ApiResponse.Json(SiteData.ListMultimedia(db, Int(query, "page", 1, 1, 100000),
                    Int(query, "pageSize", 20, 1, 100), query.GetValueOrDefault("sort"),
                    query.GetValueOrDefault("dateFrom"), query.GetValueOrDefault("dateTo"),
                    query.GetValueOrDefault("mediaKind"), query.GetValueOrDefault("leaderId")));

            case ["api", "index", "terms"]:
            {
                // The cache key is built from the resolved scope, not the raw query, so an unknown
                // leader id and no leader at all share the first leader's entry, e.g.
                // "terms|L1|a,b".
                var scope = ScopeOf(db, query);
                return scope == null ? ApiResponse.NotFound()
                    : Cached("terms|" + scope.LeaderId + "|" + string.Join(",", scope.Sources),
                        () => ApiResponse.Json(IndexData.TermsCompact(db, scope)));
            }
            case ["api", "index", "citations"]:
            {
                // An unknown or missing tab is rejected with 400 before any leader lookup or cache
                // access.
                string? kind = query.GetValueOrDefault("tab") switch
                {
                    "quran" => "Q", "hadith" => "H", "poetry" => "P", _ => null
                };
                if (kind == null) return ApiResponse.Error("no such tab", 400);
                var scope = ScopeOf(db, query);
                return scope == null ? ApiResponse.NotFound()
                    : Cached($"cites|{kind}|{scope.LeaderId}|{string.Join(",", scope.Sources)}",
                        () => ApiResponse.Json(IndexData.CitationsCompact(db, scope, kind)));
            }
            // Always answers with no ids and settled = true.
            case ["api", "index", "near"]:
                return ApiResponse.Json(new JsonObject { ["ids"] = new JsonArray(), ["settled"] = true });
        }
        return ApiResponse.NotFound();
    }

    private async Task<ApiResponse> PostAsync(string[] parts, string body)
    {
        switch (parts)
        {
            case ["api", "search"]:
                return SearchApi.Search(_host, body);
            case ["api", "share", "speeches"]:
                // The reader is opened only for this route and disposed as soon as the share
                // response is built.
                using (var db = _host.Content.OpenReader()) return ShareApi.Speeches(db, body);
            case ["api", "translate"]:
                return ApiResponse.Error("ترجمه در نسخهٔ آفلاین نیست.", 404);

            case ["api", "app", "update", "check"]:
                return ApiResponse.Json(await _host.Updates.CheckAsync(false));
            case ["api", "app", "update", "apply"]:
                return ApiResponse.Json(_host.Updates.Apply());
            case ["api", "app", "update", "dismiss"]:
                return ApiResponse.Json(_host.Updates.Dismiss());
            case ["api", "app", "update", "install"]:
                return ApiResponse.Json(_host.Updates.InstallApp());
            case ["api", "app", "bookmarks"]:
            {
                // A literal JSON null body becomes an empty object, which then fails the speechId
                // check with 400; an empty body, invalid JSON or a non-object throws and surfaces
                // as 500 through HandleAsync.
                var node = JsonNode.Parse(body)?.AsObject() ?? new JsonObject();
                var speechId = node["speechId"]?.GetValue<string>() ?? "";
                if (string.IsNullOrWhiteSpace(speechId))
                    return ApiResponse.Error("متن نشانک معلوم نیست.", 400);
                // The excerpt is cut to its first 4,000 characters; a note that is blank becomes
                // null and any other note is trimmed.
                var excerpt = node["excerpt"]?.GetValue<string>() ?? "";
                // Paragraph bounds are kept only when they read as integers; strings or fractions
                // are stored as null rather than rejected.
                var id = _host.Users.AddBookmark(speechId,
                    excerpt.Length > 4_000 ? excerpt[..4_000] : excerpt,
                    string.IsNullOrWhiteSpace(node["note"]?.GetValue<string>()) ? null : node["note"]!.GetValue<string>().Trim(),
                    node["paragraphFrom"] is JsonValue pf && pf.TryGetValue<int>(out var from) ? from : null,
                    node["paragraphTo"] is JsonValue pt && pt.TryGetValue<int>(out var to) ? to : null);
                return ApiResponse.Json(new JsonObject { ["id"] = id });
            }
            case ["api", "app", "settings"]:
            {
                // Fields absent or of the wrong type keep their current values, so a partial body
                // changes only what it names.
                var node = JsonNode.Parse(body)?.AsObject() ?? new JsonObject();
                var cur = _host.Settings;
                // Zoom is clamped to 0.75..2.0, so 3 becomes 2.0; the update server keeps only
                // scheme, host and port from an http or https URL, and any other text leaves the
                // old value.
                var updated = new UserSettings
                {
                    Zoom = node["zoom"] is JsonValue zoomValue && zoomValue.TryGetValue<double>(out var zoom)
                        ? Math.Clamp(zoom, 0.75, 2.0) : cur.Zoom,
                    AutoCheckUpdates = node["autoCheck"] is JsonValue checkValue && checkValue.TryGetValue<bool>(out var check)
                        ? check : cur.AutoCheckUpdates,
                    UpdateServerUrl = node["updateServerUrl"]?.GetValue<string>() is string serverText
                            && Uri.TryCreate(serverText.Trim(), UriKind.Absolute, out var server)
                            && server.Scheme is "https" or "http"
                        ? server.GetLeftPart(UriPartial.Authority) : cur.UpdateServerUrl,
                    Theme = cur.Theme,
                    BodyFontSize = cur.BodyFontSize,
                    DataDirectory = cur.DataDirectory
                };
                // Theme, font size and data directory are copied unchanged from the current
                // settings.
                _host.SaveSettings(updated);
                // تنها دگرگونی ای که بیرون از صفحه جلوه دارد.
                ZoomChanged?.Invoke(updated.Zoom);
                return ApiResponse.Json(new JsonObject { ["ok"] = true });
            }
            case ["api", "app", "rebuild-search"]:
                // The rebuild runs on a thread-pool thread and the request completes only after it
                // finishes.
                await Task.Run(() => _host.Search.RebuildIndex());
                return ApiResponse.Json(new JsonObject { ["ok"] = true });
            case ["api", "app", "open-data-folder"]:
                // The data directory is wrapped in quotes so a path with spaces reaches explorer
                // as one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = "explorer.exe", Arguments = "\"" + _host.Paths.DataDirectory + "\"", UseShellExecute = true });
                return ApiResponse.Json(new JsonObject { ["ok"] = true });
        }
        return ApiResponse.NotFound();
    }

    /// <summary>
    /// A null page result from any page builder maps to 404.
    /// </summary>
    private static ApiResponse Found(JsonObject? node) => node == null ? ApiResponse.NotFound() : ApiResponse.Json(node);

    /// <summary>
    /// Removes the routing keys so the page builder receives only the remaining filters; key
    /// comparison is ordinal.
    /// </summary>
    private static Dictionary<string, string> Without(Dictionary<string, string> query, params string[] keys)
        => query.Where(pair => !keys.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>رهبر از گزینهٔ leader، وگرنه نخستین رهبر؛ منابع از گزینهٔ src.</summary>
    private static IndexData.Scope? ScopeOf(SqliteConnection db, Dictionary<string, string> query)
    {
        // The leader parameter is matched against ids, not slugs; a missing or unknown value falls
        // back to the first leader, and no leaders at all gives null, which the callers turn into
        // 404.
        var leaders = SiteData.Leaders(db, false);
        var id = leaders.FirstOrDefault(item => item["id"]!.GetValue<string>()
                 == query.GetValueOrDefault("leader"))?["id"]?.GetValue<string>()
                  ?? leaders.FirstOrDefault()?["id"]?.GetValue<string>();
        return id == null ? null
            : new IndexData.Scope(id, Pages.ParseSources(db, id, query.GetValueOrDefault("src")));
    }

    /// <summary>
    /// Combines leaders, index presence, site and donation texts and app details; texts is a live
    /// count of speeches rows.
    /// </summary>
    private JsonObject Bootstrap(SqliteConnection db)
    {
        var site = _host.ContentSettings.GetSiteSettings();
        var donation = _host.ContentSettings.GetDonationSettings();
        return new JsonObject
        {
            ["leaders"] = new JsonArray(SiteData.Leaders(db, false).Select(leader => (JsonNode)leader).ToArray()),
            ["hasIndex"] = IndexData.HasIndex(db),
            ["site"] = new JsonObject { ["heroTitle"] = site.HeroTitle, ["heroTagline"] = site.HeroTagline },
            ["donation"] = new JsonObject
            {
                ["cardNumber"] = donation.CardNumber,
                ["cardHolder"] = donation.CardHolder,
                ["usdtTrc20"] = donation.UsdtTrc20,
                ["usdtBep20"] = donation.UsdtBep20,
                ["bitcoin"] = donation.Bitcoin
            },
            ["app"] = new JsonObject
            {
                ["version"] = _host.AppVersion,
                ["dataDirectory"] = _host.Paths.DataDirectory,
                ["contentSeq"] = _host.ContentSettings.ContentSeq,
                ["indexVersion"] = _host.Index.Version,
                ["texts"] = Sql.Scalar(db, "SELECT COUNT(*) FROM speeches")
            }
        };
    }

    private JsonObject SettingsInfo(SqliteConnection db)
    {
        var settings = _host.Settings;
        // Size stays 0 if the directory walk raises an IOException; other exceptions propagate to
        // HandleAsync.
        long dataBytes = 0;
        try
        {
            var info = new DirectoryInfo(_host.Paths.DataDirectory);
            dataBytes = info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }
        catch (IOException) { }
        // dataSize is whole megabytes in Persian digits: 3,145,728 bytes gives 3.0 and the text
        // "3" in Persian digits plus the unit.
        return new JsonObject
        {
            ["updateServerUrl"] = settings.UpdateServerUrl,
            ["autoCheck"] = settings.AutoCheckUpdates,
            ["zoom"] = settings.Zoom,
            ["dataDirectory"] = _host.Paths.DataDirectory,
            ["dataSize"] = PersianNormalizer.ToPersianDigits((dataBytes / 1_048_576.0).ToString("0")) + " مگابایت",
            ["version"] = _host.AppVersion,
            ["texts"] = Sql.Scalar(db, "SELECT COUNT(*) FROM speeches"),
            ["contentSeq"] = _host.ContentSettings.ContentSeq,
            ["indexVersion"] = _host.Index.Version,
            ["indexTerms"] = Sql.Scalar(db, "SELECT COUNT(*) FROM index_terms"),
            ["lastCheck"] = _host.Updates.Current.CheckedAt
        };
    }

    private JsonArray Bookmarks(SqliteConnection db)
    {
        var rows = _host.Users.ListBookmarks();
        // Each speech is looked up once even when it has several bookmarks.
        var speechIds = rows.Select(row => row.SpeechId).Distinct().ToList();
        var info = new Dictionary<string, (string Title, string Leader, string JalaliDate)>();
        // Ids are queried in groups of at most 400 parameters, so 1,000 distinct ids take three
        // queries of 400, 400 and 200.
        foreach (var chunk in speechIds.Chunk(400))
        {
            using var command = db.CreateCommand();
            // The LEFT JOIN with COALESCE keeps speeches without a leader row, giving an empty
            // leader name.
            command.CommandText = "SELECT s.id, s.title, COALESCE(l.name, ''), s.date_jalali, s.date_gregorian FROM speeches s LEFT JOIN leaders l ON l.id = s.leader_id\nWHERE s.id IN " + Sql.In(command, "i", chunk);
            using var reader = command.ExecuteReader();
            while (reader.Read()) info[reader.GetString(0)] = (reader.GetString(1), reader.GetString(2), SiteData.JalaliOf(Sql.Str(reader, 3), Sql.Str(reader, 4)));
        }
        // Output keeps the order returned by ListBookmarks; bookmarks whose speech is no longer in
        // the content get null title, leader and date, and a missing note becomes an empty string.
        return new JsonArray(rows.Select(row =>
        {
            var known = info.TryGetValue(row.SpeechId, out var speech);
            return (JsonNode)new JsonObject
            {
                ["id"] = row.Id,
                ["speechId"] = row.SpeechId,
                ["title"] = known ? speech.Title : null,
                ["leaderName"] = known ? speech.Leader : null,
                ["dateJalali"] = known ? speech.JalaliDate : null,
                ["excerpt"] = row.Excerpt,
                ["note"] = row.Note ?? "",
                ["paragraphFrom"] = row.ParagraphFrom,
                ["paragraphTo"] = row.ParagraphTo,
                ["createdAt"] = row.CreatedAt
            };
        }).ToArray());
    }

    /// <summary>
    /// Needs more than three bytes and compares only the first two against fixed signatures;
    /// anything unmatched, including very short data, is reported as image/jpeg.
    /// </summary>
    private static string ImageType(byte[] bytes)
        => bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50
            ? "image/png"
            : bytes.Length > 3 && bytes[0] == 0x52 && bytes[1] == 0x49
                ? "image/webp"
                : bytes.Length > 3 && bytes[0] == 0x47 && bytes[1] == 0x49 ? "image/gif" : "image/jpeg";
}
