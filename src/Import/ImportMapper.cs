/*
 * Turns one loosely shaped JSON record into a SpeechRecord preview plus Persian warnings, without
 * storing anything. Each field is looked up through an ordered list of English and Persian key
 * aliases, and the first usable value wins. Values are coerced and validated, and an invalid value
 * becomes null with a warning, while the whole input is kept in MetadataJson. When the input has
 * no external id, a hash of leader, title, date and the start of the body gives a stable one. The
 * record id is the leader id and the external id joined by a colon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;

namespace Dorvitix.Core.Import;

public static class ImportMapper
{
    /// <summary>
    /// Aliases are tried in array order, so a record carrying both "id" and "slug" uses "id".
    /// </summary>
    private static readonly string[] ExternalIdKeys = ["external_id", "externalId", "id", "_id", "uid", "slug", "شناسه"];
    private static readonly string[] TitleKeys = ["title", "name", "subject", "headline", "عنوان", "تیتر"];
    private static readonly string[] BodyKeys = ["body", "text", "content", "full_text", "fullText", "transcript", "description", "متن"];
    private static readonly string[] CategoryKeys = ["category", "type", "section", "label", "دسته", "دسته‌بندی", "نوع"];
    private static readonly string[] YearKeys = ["year", "source_year", "publication_year", "سال"];
    /// <summary>
    /// The generic "date" key may hold Jalali or Gregorian text, and ParseDates decides which from
    /// its shape.
    /// </summary>
    private static readonly string[] DateKeys = ["date_jalali", "dateJalali", "jalali_date", "publish_date", "published_at", "date", "تاریخ"];
    private static readonly string[] DateGregorianKeys = ["date_gregorian", "dateGregorian", "gregorian_date", "published_at_gregorian"];
    private static readonly string[] SourceUrlKeys = ["source_url", "sourceUrl", "original_url", "canonical_url", "url", "link", "source", "لینک", "منبع"];
    private static readonly string[] SummaryKeys = ["summary", "excerpt", "lead", "چکیده", "خلاصه"];
    private static readonly string[] LocationKeys = ["location", "place", "city", "مکان", "محل"];
    private static readonly string[] OccasionKeys = ["occasion", "event", "مناسبت", "رویداد"];
    private static readonly string[] AudienceKeys = ["audience", "مخاطب", "مخاطبان"];
    private static readonly string[] LanguageKeys = ["language", "lang", "زبان"];
    private static readonly string[] AudioKeys = ["audio_url", "audioUrl", "audio", "صوت"];
    private static readonly string[] VideoKeys = ["video_url", "videoUrl", "video", "ویدیو"];
    private static readonly string[] KeywordKeys = ["keywords", "tags", "topics", "کلیدواژه", "برچسب‌ها"];
    private static readonly string[] WordCountKeys = ["wordCount", "word_count", "words_count", "تعداد_کلمات", "تعداد کلمات"];
    private static readonly string[] FetchedAtKeys = ["fetchedAt", "fetched_at", "retrieved_at", "scraped_at", "زمان_دریافت", "زمان دریافت"];
    /// <summary>
    /// Maps English category codes, ignoring case, to Persian labels; any other category is kept as
    /// given.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["speech"] = "بیانات",
        ["message"] = "پیام‌ها و نامه‌ها",
        ["edict"] = "ابلاغیه‌ها"
    };

    public static ImportPreview Map(JsonElement input, string leaderId)
    {
        var warnings = new List<string>();
        var title = ReadText(input, TitleKeys);
        // An empty title is replaced by a Persian placeholder, so Title is never empty, and the
        // placeholder also feeds the hashed id.
        if (string.IsNullOrEmpty(title)) title = "بدون عنوان";
        var body = ReadBody(input);
        // An empty body still produces a record; the warning only tells the user it won't be
        // indexed.
        if (string.IsNullOrEmpty(body)) warnings.Add("متن رکورد خالی است و ایندکس نخواهد شد.");
        var rawDate = ReadText(input, DateKeys);
        var rawGregorianDate = ReadText(input, DateGregorianKeys);
        var dates = ParseDates(rawDate, rawGregorianDate);
        // The date warning appears only when some date text was supplied but no Gregorian date
        // came out of it. A record with no date at all gets no warning.
        if (!string.IsNullOrEmpty(rawDate) || !string.IsNullOrEmpty(rawGregorianDate))
            if (dates.DateGregorian == null) warnings.Add("تاریخ قابل تشخیص نیست؛ قالب پیشنهادی ۱۴۰۳/۰۱/۰۱ است.");
        var sourceValue = ReadValue(input, SourceUrlKeys);
        var sourceUrl = PersianNormalizer.SafeHttpUrl(ToPlainString(sourceValue));
        // Any non-string source value always triggers this warning, because ToPlainString returns
        // null for it.
        if (sourceValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && sourceUrl == null)
            warnings.Add("نشانی منبع معتبر نیست و خالی ذخیره می‌شود.");
        var yearValue = ReadValue(input, YearKeys);
        // Years outside 1–9999, fractional years or unparsable text become null, and a warning is
        // added.
        var year = ReadInteger(yearValue, 1, 9999);
        if (yearValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && year == null)
            warnings.Add("سال معتبر نیست و خالی ذخیره می‌شود.");
        var wordCountValue = ReadValue(input, WordCountKeys);
        var wordCount = ReadInteger(wordCountValue, 0, int.MaxValue);
        if (wordCountValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && wordCount == null)
            warnings.Add("تعداد کلمات معتبر نیست و خالی ذخیره می‌شود.");
        var fetchedAtValue = ReadValue(input, FetchedAtKeys);
        var fetchedAt = ReadTimestamp(fetchedAtValue);
        if (fetchedAtValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) && fetchedAt == null)
            warnings.Add("زمان دریافت معتبر نیست و خالی ذخیره می‌شود.");
        var externalId = ReadText(input, ExternalIdKeys);
        // The hash uses the parsed Gregorian date rather than the raw text, so two spellings of
        // the same date give the same id.
        if (string.IsNullOrEmpty(externalId)) externalId = DeterministicExternalId(leaderId, title, dates.DateGregorian, body);
        var keywords = ReadList(input, KeywordKeys);
        // Prefixing the leader id keeps equal external ids from different leaders distinct.
        var id = leaderId + ":" + externalId;

        // MetadataJson keeps the raw input so fields that aren't mapped survive. UpdatedAt is the
        // mapping time in UTC, round-trip format.
        var record = new SpeechRecord
        {
            Id = id,
            LeaderId = leaderId,
            ExternalId = externalId,
            Title = title,
            Body = body,
            Category = NormalizeCategory(ReadText(input, CategoryKeys)),
            Year = year,
            DateJalali = dates.DateJalali,
            DateGregorian = dates.DateGregorian,
            SourceUrl = sourceUrl,
            WordCount = wordCount,
            FetchedAt = fetchedAt,
            Summary = Nullable(ReadText(input, SummaryKeys)),
            Location = Nullable(ReadText(input, LocationKeys)),
            Occasion = Nullable(ReadText(input, OccasionKeys)),
            Audience = Nullable(ReadText(input, AudienceKeys)),
            Language = Nullable(ReadText(input, LanguageKeys)) ?? "fa",
            AudioUrl = PersianNormalizer.SafeHttpUrl(ReadMediaUrl(input, AudioKeys, "audio")),
            VideoUrl = PersianNormalizer.SafeHttpUrl(ReadMediaUrl(input, VideoKeys, "video")),
            Keywords = keywords,
            MetadataJson = input.GetRawText(),
            UpdatedAt = DateTime.UtcNow.ToString("O")
        };
        return new ImportPreview
        {
            Record = record,
            SourceFields = input.ValueKind == JsonValueKind.Object ? input.EnumerateObject().Select(p => p.Name).ToList() : new List<string>(),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Joins leader id, title, date (empty when null) and at most the first 2000 body characters
    /// with the unit separator, so fields can't run together. It then hashes the UTF-8 bytes with
    /// SHA-256 and keeps the first 24 lowercase hex characters, which is 96 bits. Bodies that
    /// differ only after character 2000 get the same id.
    /// </summary>
    public static string DeterministicExternalId(string leaderId, string title, string? date, string body)
    {
        var key = string.Join('\u001f', leaderId, title, date ?? "", body.Length > 2000 ? body[..2000] : body);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..24];
    }

    /// <summary>
    /// Accepts a string, an object, or an array of strings and objects. For example, ["a", {"text":
    /// "b"}, 5] becomes "a" and "b" separated by a blank line, and the number is dropped. From an
    /// object, the first usable string or number under text, rendered, content, body or value is
    /// taken.
    /// </summary>
    private static string ReadBody(JsonElement input)
    {
        var value = ReadValue(input, BodyKeys);
        if (value.ValueKind == JsonValueKind.Array)
        {
            var parts = value.EnumerateArray()
                .Select(part => part.ValueKind == JsonValueKind.String ? part.GetString() ?? "" : part.ValueKind == JsonValueKind.Object ? ReadText(part, ["text", "content", "body"]) : "")
                .Where(part => part.Length > 0);
            return string.Join("\n\n", parts).Trim();
        }
        if (value.ValueKind == JsonValueKind.Object) return ReadText(value, ["text", "rendered", "content", "body", "value"]);
        return value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "").Trim() : "";
    }

    /// <summary>
    /// Checks the direct aliases first, as a string or an object with a string "url". It then
    /// checks media.audio or media.video in the same two shapes, and returns null when none match.
    /// </summary>
    private static string? ReadMediaUrl(JsonElement input, IReadOnlyList<string> aliases, string mediaKey)
    {
        var direct = ReadValue(input, aliases);
        if (direct.ValueKind == JsonValueKind.String) return direct.GetString();
        if (direct.ValueKind == JsonValueKind.Object && direct.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String) return url.GetString();
        if (input.ValueKind == JsonValueKind.Object && input.TryGetProperty("media", out var media)
            && media.ValueKind == JsonValueKind.Object && media.TryGetProperty(mediaKey, out var mediaValue))
        {
            if (mediaValue.ValueKind == JsonValueKind.String) return mediaValue.GetString();
            if (mediaValue.ValueKind == JsonValueKind.Object && mediaValue.TryGetProperty("url", out var mediaUrl) && mediaUrl.ValueKind == JsonValueKind.String) return mediaUrl.GetString();
        }
        return ToPlainString(direct);
    }

    /// <summary>
    /// Returns the default element (Undefined) for non-object input, or when every alias is
    /// missing, null or an empty string. A whitespace-only string is not skipped, so "  " under
    /// "title" ends the search and later trims to empty.
    /// </summary>
    private static JsonElement ReadValue(JsonElement input, IReadOnlyList<string> keys)
    {
        if (input.ValueKind != JsonValueKind.Object) return default;
        foreach (var key in keys)
        {
            if (!input.TryGetProperty(key, out var value)) continue;
            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) continue;
            if (value.ValueKind == JsonValueKind.String && value.GetString() == "") continue;
            return value;
        }
        return default;
    }

    private static string ReadText(JsonElement input, IReadOnlyList<string> keys)
    {
        var value = ReadValue(input, keys);
        // Numbers come back as their JSON text, so an id of 42 becomes "42"; booleans, arrays and
        // objects give "".
        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? "").Trim(),
            JsonValueKind.Number => value.ToString(),
            _ => ""
        };
    }

    private static List<string> ReadList(JsonElement input, IReadOnlyList<string> keys)
    {
        var value = ReadValue(input, keys);
        // Array items are normalized, empty results are dropped, and duplicates are removed after
        // normalization.
        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().Select(item => PersianNormalizer.Normalize(item.ToString())).Where(item => item.Length > 0).Distinct().ToList();
        if (value.ValueKind != JsonValueKind.String) return new List<string>();
        // A single string is split on commas, Arabic commas and pipes, with the same normalization
        // and de-duplication.
        return (value.GetString() ?? "").Split(new[] { ',', '،', '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(PersianNormalizer.Normalize).Where(item => item.Length > 0).Distinct().ToList();
    }

    private static int? ReadInteger(JsonElement value, int minimum, int maximum)
    {
        double number;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var direct)) number = direct;
        else if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
        {
            // Persian digits are converted and commas removed, so "1,403" gives 1403.
            // NumberStyles.Integer rejects a decimal point, so "12.5" gives null.
            if (!double.TryParse(PersianNormalizer.ToEnglishDigits(value.GetString() ?? "").Replace(",", "", StringComparison.Ordinal).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return null;
        }
        else return null;
        // A JSON number such as 12.5 is rejected here by the fraction check before the range test.
        if (double.IsNaN(number) || number % 1 != 0) return null;
        var integer = (int)number;
        return integer < minimum || integer > maximum ? null : integer;
    }

    private static string? ReadTimestamp(JsonElement value)
    {
        // Only strings are read, so a numeric epoch timestamp gives null and a warning in Map.
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString())) return null;
        // Offsets in the input are kept, a time without one is read as UTC, and the result is
        // converted to UTC in round-trip format.
        return DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToString("O")
            : null;
    }

    private static string? NormalizeCategory(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // For example, "Speech" becomes "بیانات", while an unknown value such as "interview" is
        // returned unchanged.
        return CategoryLabels.TryGetValue(value.ToLower(CultureInfo.GetCultureInfo("en-US")), out var label) ? label : value;
    }

    private static (string? DateJalali, string? DateGregorian) ParseDates(string? rawDate, string? rawGregorianDate)
    {
        // A Gregorian source is preferred: the explicit Gregorian field, otherwise the raw date if
        // it starts with four digits and a hyphen.
        var gregorian = !string.IsNullOrEmpty(rawGregorianDate) ? rawGregorianDate : System.Text.RegularExpressions.Regex.IsMatch(rawDate, @"^\d{4}-") ? rawDate : "";
        if (!string.IsNullOrEmpty(gregorian))
        {
            // Only the leading YYYY-MM-DD is used, so "2024-03-20T10:00" yields "2024-03-20" and
            // its Jalali form. If the Jalali conversion fails, the raw date is tried as Jalali
            // instead.
            var match = System.Text.RegularExpressions.Regex.Match(gregorian, @"^(\d{4})-(\d{2})-(\d{2})");
            if (match.Success)
            {
                var date = $"{match.Groups[1].Value}-{match.Groups[2].Value}-{match.Groups[3].Value}";
                var jalali = JalaliCalendarHelper.IsoToJalali(date);
                if (jalali != null) return (jalali, date);
            }
        }
        var parsed = JalaliCalendarHelper.JalaliToIso(rawDate);
        if (parsed == null) return (null, null);
        // Separators are unified to "/", and every part after the year is padded to two digits.
        // For example, "1403-1-5" becomes "۱۴۰۳/۰۱/۰۵" in Persian digits, paired with the
        // Gregorian date from JalaliToIso.
        var jalaliParts = rawDate!.Replace('-', '/').Split('/');
        return (string.Join("/", jalaliParts.Select((part, index) => index == 0 ? part : part.PadLeft(2, '0'))).ToPersianDigits(), parsed);
    }

    /// <summary>
    /// Keeps optional fields null rather than "" when the input had nothing usable.
    /// </summary>
    private static string? Nullable(string value) => string.IsNullOrEmpty(value) ? null : value;
    private static string? ToPlainString(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
