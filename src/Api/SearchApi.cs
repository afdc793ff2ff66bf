/*
 * Turns a search request body into a JSON response. Search times the call, parses the body and
 * opens a reader connection. Answer keeps only leader ids found in the site data, always runs a
 * keyword search and applies any audience or occasion label filter. It then searches each leader
 * in request order and wraps all groups with response metadata. Parse failures become 400
 * responses through Invalid.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Dorvitix.Core.Data;
using Dorvitix.Core.Hosting;
using Dorvitix.Core.Models;
using Dorvitix.Core.Search;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

/// <summary>Search endpoint: parses the request body and queries the library per leader.</summary>
public static class SearchApi
{
    public static ApiResponse Search(DesktopHost host, string body)
    {
        // Timing starts before parsing, so the reported tookMs includes parse time.
        var started = Stopwatch.StartNew();
        var (request, issues) = SearchRequestParser.Parse(body);
        if (request == null) return Invalid(issues);
        // The reader connection is disposed once Answer has built its response.
        using var db = host.Content.OpenReader();
        return Answer(host.Search, db, request, started);
    }

    public static ApiResponse Answer(SearchService search, SqliteConnection db, SearchRequest request,
        Stopwatch? started = null)
    {
        // Callers that pass no stopwatch have timing start here instead.
        started ??= Stopwatch.StartNew();
        // Leaders are keyed by their "id" value with ordinal comparison; two leaders with the same
        // id would make ToDictionary throw.
        var leaders = SiteData.Leaders(db, false).ToDictionary(leader => leader["id"]!.GetValue<string>(), StringComparer.Ordinal);
        // Unknown ids are dropped and request order is kept; this changes the caller's request
        // object.
        request.LeaderIds = request.LeaderIds.Where(leaders.ContainsKey).ToList();
        // An empty list, either given empty or emptied by the filter above, gets a 503 instead of
        // a search.
        if (request.LeaderIds.Count == 0)
            return ApiResponse.Json(new JsonObject
            {
                ["code"] = "TEMPORARILY_UNAVAILABLE",
                ["error"] = "هیچ رهبر معتبری برای جستجو انتخاب نشده است."
            }, 503);
        // Semantic requests run as keyword searches, so the response always reports
        // semanticAvailable false and an empty semanticTerms.
        if (request.Mode == SearchMode.Semantic)
            request.Mode = SearchMode.Keyword;
        // Null here means no label restriction.
        request.OnlySpeechIds = LabelledSpeechIds(db, request.Audience, request.Occasion);
        var books = SpeechRepository.ReadBooks(db);
        var groups = new JsonArray();
        foreach (var leaderId in request.LeaderIds)
        {
            // Speech bodies are read on demand through this callback, only for the ids the search
            // service passes in.
            var results = search.SearchLeader(request, leaderId, books,
                ids => SpeechRepository.ReadBodies(db, ids));
            groups.Add(new JsonObject
            {
                ["leader"] = leaders[leaderId].DeepClone(),
                ["items"] = new JsonArray([.. results.Items.Select(Item)]),
                ["total"] = results.Total,
                ["tookMs"] = results.TookMs,
                ["exactMatchFound"] = results.ExactMatchFound
            });
        }
        return ApiResponse.Json(new JsonObject
        {
            ["groups"] = groups,
            ["suggestion"] = search.Suggest(request),
            ["semanticTerms"] = new JsonArray(),
            ["tookMs"] = Math.Max(1, started.ElapsedMilliseconds),
            ["cached"] = false,
            ["requestId"] = Guid.NewGuid().ToString(),
            ["semanticAvailable"] = false,
            ["effectiveQuery"] = request.Query
        }, 200);
    }

    /// <summary>Speech ids restricted by the audience/occasion filters. A filter counts only if
    /// its code is listed in `index_lists`; when both count, the results are intersected.
    /// Returns null when no filter applies.</summary>
    public static IReadOnlyCollection<string>? LabelledSpeechIds(SqliteConnection db, string? audience, string? occasion)
    {
        // A filter only counts if its code is non-empty and listed in index_lists. If only
        // audience counts, its set is returned as is. If both count, the result is the
        // intersection, which may be an empty set rather than null.
        bool audienceKnown = FilterCodeKnown("audience", audience);
        bool occasionKnown = FilterCodeKnown("occasion", occasion);
        if (!audienceKnown && !occasionKnown) return null;
        HashSet<string>? result = null;
        if (audienceKnown)
        {
            result = LabelledIds("audience", audience!);
        }
        if (occasionKnown)
        {
            var ids = LabelledIds("occasion", occasion!);
            if (result == null) result = ids;
            else result.IntersectWith(ids);
        }
        return result;

        bool FilterCodeKnown(string kind, string? code) =>
            !string.IsNullOrEmpty(code) && Sql.Scalar(db,
                "SELECT COUNT(*) FROM index_lists WHERE kind = $kind AND code = $code", new { kind, code }) > 0;

        // The join keeps only labelled speeches that also have a row in profiles_live.
        HashSet<string> LabelledIds(string kind, string code) =>
            Sql.Rows(db,
                "SELECT l.speech_id FROM text_labels l JOIN profiles_live p ON p.speech_id = l.speech_id\r\nWHERE l.kind = $kind AND l.code = $code",
                new { kind, code }, reader => reader.GetString(0)).ToHashSet(StringComparer.Ordinal);
    }

    private static JsonObject Item(SpeechSummary item) => new()
    {
        ["id"] = item.Id,
        ["leaderId"] = item.LeaderId,
        ["title"] = item.Title,
        ["category"] = item.Category,
        ["dateJalali"] = item.DateJalali,
        ["dateGregorian"] = item.DateGregorian,
        ["sourceUrl"] = item.SourceUrl,
        ["audioUrl"] = item.AudioUrl,
        ["videoUrl"] = item.VideoUrl,
        ["snippets"] = new JsonArray([.. item.Snippets.Select(snippet => new JsonObject
        {
            ["html"] = snippet.Html,
            ["terms"] = new JsonArray([.. snippet.Terms.Select(term => (JsonNode?)term)])
        })]),
        ["reasons"] = new JsonArray([.. item.Reasons.Select(reason => new JsonObject
        {
            ["term"] = reason.Term,
            ["kind"] = reason.Kind
        })]),
        ["score"] = Math.Round(item.Score, 5),
        ["paragraph"] = item.Paragraph,
        ["exactPhrase"] = item.ExactPhrase,
        ["matchedTerms"] = new JsonArray([.. item.MatchedTerms.Select(term => (JsonNode?)term)])
    };

    private static ApiResponse Invalid(List<SearchIssue> issues)
    {
        var first = issues.FirstOrDefault() ?? new SearchIssue("", SearchRequestParser.InvalidRequest);
        // The Jalali date error is recognised by the parser's message for it.
        string code = first.Message == SearchRequestParser.InvalidDate
            ? "INVALID_JALALI_DATE" : "INVALID_REQUEST";
        // Each dotted path becomes an array with numeric parts as integers, so "filters.0.date"
        // gives ["filters", 0, "date"].
        var details = new JsonArray([.. issues.Select(issue => new JsonObject
        {
            ["code"] = "custom",
            ["path"] = new JsonArray([.. issue.Path.Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => int.TryParse(part, out var index) ? (JsonNode?)index : part)]),
            ["message"] = issue.Message
        })]);
        var body = new JsonObject { ["code"] = code, ["error"] = first.Message };
        // Details are attached only for INVALID_REQUEST; a Jalali date error returns just the code
        // and message.
        if (code == "INVALID_REQUEST") body["details"] = details;
        return ApiResponse.Json(body, 400);
    }
}

/// <summary>
/// Path is dot-separated; Invalid splits it on dots when building the error details.
/// </summary>
public sealed record SearchIssue(string Path, string Message);
