/*
 * Builds the JSON answer for a batch of speech ids. The "ids" array from the request body is
 * narrowed to distinct strings, and the matching rows are read from the speeches table. Each row
 * becomes an object with its decompressed paragraphs, footnotes, source link, Sahifeh location and
 * book page breaks. The helpers each read one part of the row's metadata JSON, and all of them
 * rely on Number to read values.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Dorvitix.Core.Data;
using Microsoft.Data.Sqlite;

namespace Dorvitix.Core.Api;

public static class ShareApi
{
    public static ApiResponse Speeches(SqliteConnection connection, string body)
    {
        // Non-string entries are dropped, duplicates are removed by ordinal comparison, and at
        // most 25 ids are kept; a body with no "ids" array gives an empty list.
        var ids = (JsonNode.Parse(body)?["ids"] as JsonArray)?
            .Select(id => id is JsonValue value && value.TryGetValue<string>(out var text) ? text : null)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Take(25)
            .ToList() ?? [];
        if (ids.Count == 0) return ApiResponse.Json(new JsonObject { ["code"] = "INVALID_REQUEST" }, 400);
        var output = new JsonObject();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"SELECT id, body_compressed, source_url, metadata_json, category FROM speeches WHERE id IN {Sql.In(cmd, "i", ids)}";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var metadataNode = SiteData.ParseObject(Sql.Str(reader, 3));
            var source = Sql.Str(reader, 2);
            // Results are keyed by row id, so requested ids with no row are simply absent from the
            // output.
            output[reader.GetString(0)] = new JsonObject
            {
                ["paragraphs"] = new JsonArray(IndexData.ReaderParagraphs(BodyCompression.Decompress((byte[])reader.GetValue(1))).Select(p => (JsonNode)p).ToArray()),
                ["footnotes"] = Footnotes(metadataNode),
                ["sourceUrl"] = source != null && (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ? source : null,
                ["sahifeh"] = Sahifeh(metadataNode),
                ["book"] = Book(metadataNode, Sql.Str(reader, 4))
            };
        }
        return ApiResponse.Json(new JsonObject { ["speeches"] = output }, 200);
    }

    private static JsonArray Footnotes(JsonObject metadata)
    {
        var values = new List<(int Number, string Text)>();
        if (metadata["footnotes"] is JsonArray footnotes)
        {
            foreach (var item in footnotes.OfType<JsonObject>())
            {
                var number = Number(item["number"]);
                var text = item["text"] is JsonValue value && value.TryGetValue<string>(out var raw) ? raw.Trim() : "";
                // Only positive whole numbers with non-empty trimmed text survive: 2.0 becomes 2,
                // while 0 or 2.5 is dropped; the survivors are sorted by number.
                if (number > 0 && number == Math.Floor(number.Value) && text.Length > 0) values.Add(((int)number.Value, text));
            }
        }
        return new JsonArray(values.OrderBy(item => item.Number)
            .Select(item => (JsonNode)new JsonObject { ["number"] = item.Number, ["text"] = item.Text })
            .ToArray());
    }

    private static JsonObject? Sahifeh(JsonObject metadata)
    {
        var volume = Number(metadata["sahifehVolume"] ?? metadata["sahifeh_volume"]);
        // Both camelCase and snake_case keys are read; each page bound may be null on its own
        // while the volume is present.
        if (volume is not > 0 || volume != Math.Floor(volume.Value)) return null;
        return new JsonObject
        {
            ["volume"] = (int)volume.Value,
            ["pageStart"] = ToWholeNumber(metadata["pageStart"] ?? metadata["page_start"]),
            ["pageEnd"] = ToWholeNumber(metadata["pageEnd"] ?? metadata["page_end"])
        };
    }

    private static JsonObject? Book(JsonObject metadata, string? category)
    {
        // The book id must be a string and its order numeric, yet neither is copied out; the title
        // comes from the category column, with "" when that is null.
        if (metadata["book"] is not JsonObject book || book["id"] is not JsonValue id || !id.TryGetValue<string>(out _) || Number(book["order"]) == null) return null;
        var pageBreaks = new JsonArray();
        if (metadata["pageBreaks"] is JsonArray breaks)
        {
            // Each break needs a positive whole p and a non-negative whole offset, and breaks are
            // ordered by p then offset; DeepClone is needed because a JsonNode can have only one
            // parent.
            foreach (var entry in breaks.OfType<JsonObject>()
                .Where(item => Number(item["p"]) is > 0 && Number(item["p"]) == Math.Floor(Number(item["p"])!.Value) && Number(item["offset"]) is >= 0 && Number(item["offset"]) == Math.Floor(Number(item["offset"])!.Value))
                .OrderBy(item => Number(item["p"])).ThenBy(item => Number(item["offset"]))) pageBreaks.Add(entry.DeepClone());
        }
        return new JsonObject { ["title"] = category ?? "", ["pageBreaks"] = pageBreaks };
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed with the invariant culture, so "3" gives 3.0
    /// and "abc" gives null.
    /// </summary>
    private static double? Number(JsonNode? node) => node is JsonValue value
        ? value.TryGetValue<double>(out var number) ? number
        : value.TryGetValue<string>(out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : null
        : null;

    internal static int? ToWholeNumber(JsonNode? node)
    {
        var number = Number(node);
        // "4" gives 4, while 0, -1 or 4.5 give null.
        return number is > 0 && number == Math.Floor(number.Value) ? (int)number.Value : null;
    }
}
