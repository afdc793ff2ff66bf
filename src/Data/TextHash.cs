using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dorvitix.Core.Data;

/// <summary>
/// Stable identifiers for a speech that survive a text migration: the content hash that underlies
/// its chunk ids, and the book/sequence id carried in its metadata (metadata is kept verbatim, so
/// both travel with the text and are obtainable without detokenising the chunks again).
/// </summary>
public static class TextHash
{
    /// <summary>The same 16-hex-character digest that chunk ids are built from.</summary>
    public static string BodyHash(string body) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(body)), 0, 8).ToLowerInvariant();

    /// <summary>
    /// The book (sequence) id and the speech's place in it, or <c>nulls</c> when the metadata has
    /// no <c>book.id</c>. Must agree with the fingerprint builder, which uses the same pair.
    /// </summary>
    public static (string? Id, int? Order) Book(string? metadataJson)
    {
        // Null, empty or whitespace-only metadata yields (null, null) without parsing.
        if (string.IsNullOrWhiteSpace(metadataJson)) return (null, null);
        // Speeches with no book — the common case — carry no metadata at all, so don't pay for a
        // parse on the assumption that there is one.
        if (!metadataJson.Contains("\"book\"", StringComparison.Ordinal)) return (null, null);

        // Only a "book" key that is a property of the root object counts. The substring test above
        // merely rules out the cheap negatives.
        try
        {
            using var doc = JsonDocument.Parse(metadataJson);
            // Any shape other than an object root, an object "book" and a string "id" gives (null,
            // null). For example, {"book":{"id":7}} yields no id.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("book", out var book) || book.ValueKind != JsonValueKind.Object
                || !book.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
                return (null, null);

            // The id is returned even when "order" is missing, is not a number, or does not fit in
            // an int. In those cases only Order is null, so {"book":{"id":"a","order":2.5}} gives
            // ("a", null).
            return (id.GetString(), book.TryGetProperty("order", out var order)
                                    && order.ValueKind == JsonValueKind.Number
                                    && order.TryGetInt32(out var n)
                   ? n : null);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as having no book, so callers never see the
            // exception.
            return (null, null); // metadata is verbatim from the corpus; a bad blob is theirs, not ours
        }
    }
}
