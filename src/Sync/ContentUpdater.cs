/*
 * Pulls content changes from an update client and folds them into the local stores. CheckAsync
 * reads the server manifest and compares its sequence or timestamp, index version and app version
 * with local state, and writes nothing itself. ApplyAsync pages through deltas. For each page it
 * writes leaders and settings directly, writes speeches inside one database transaction, updates
 * the search index, then saves a journal file, so a restarted run resumes from the last saved
 * cursor. After paging it stores the sequence, deletes the journal, rebuilds the live index and
 * calls ApplyIndexAsync for the index bundle and verse corpus; Describe turns the counters into
 * the completion message.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dorvitix.Core.Data;
using Dorvitix.Core.Models;
using Dorvitix.Core.Persian;
using Dorvitix.Core.Search;

namespace Dorvitix.Core.Sync;

/// <summary>
/// Applies server deltas to the live local database, idempotently (INSERT OR REPLACE / exist-then-delete),
/// in batches of up to the server limit of 200. The replication cursor is the server's opaque string seq and
/// is advanced only after a batch is committed, so an interrupted run resumes and never duplicates. The local
/// database is never dropped to apply a delta (it carries the bookmarks, notes, pins and downloads).
/// </summary>
public sealed class ContentUpdater
{
    /// <summary>
    /// Used only for the resume journal file, so field names round-trip as camelCase and are read
    /// back regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Keys the desktop reader already shows from the dedicated speech hero/meta block, so duplicating them into
    // the metadata viewer is pure noise. Anything else from later server contracts stays visible and copyable.
    private static readonly HashSet<string> RedundantMetadata = new(StringComparer.Ordinal)
    {
        "body", "text", "content", "full_text", "fullText", "transcript", "title",
    };

    private static readonly JsonSerializerOptions MetadataOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly ContentDatabase _db;
    private readonly SpeechRepository _speeches;
    private readonly LeaderRepository _leaders;
    private readonly SettingsRepository _settings;
    /// <summary>
    /// Per-speech search entries, updated page by page; _index below holds the downloaded research
    /// bundle and the verse corpus and is rebuilt once at the end.
    /// </summary>
    private readonly SearchService _search;
    private readonly IndexStore _index;
    /// <summary>
    /// File holding the in-progress SyncJournal; it exists only while an ApplyAsync run is
    /// unfinished.
    /// </summary>
    private readonly string _journalPath;

    public ContentUpdater(
        ContentDatabase db, SpeechRepository speeches, LeaderRepository leaders, SettingsRepository settings,
        SearchService search, IndexStore index, string journalPath)
    {
        _index = index;
        _db = db;
        _speeches = speeches;
        _leaders = leaders;
        _settings = settings;
        _search = search;
        _journalPath = journalPath;
    }

    /// <summary>
    /// Only network, cancellation or timeout, and JSON failures become an Error result; any other
    /// exception reaches the caller.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(UpdateClient client, string currentAppVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            var manifest = await client.GetManifestAsync(_settings.ContentSeq, cancellationToken);
            if (manifest is null)
            {
                return new UpdateCheckResult { Error = "پاسخ سرور خالی است." };
            }

            return new UpdateCheckResult
            {
                Manifest = manifest,
                ContentAvailable = HasNewContent(manifest.Content),
                IndexAvailable = HasNewIndex(manifest),
                AppAvailable = IsNewer(manifest.App.LatestVersion, currentAppVersion),
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new UpdateCheckResult { Error = exception.Message };
        }
    }

    public async Task<ContentUpdateProgress> ApplyAsync(
        UpdateClient client, IProgress<ContentUpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        // A leftover journal means an earlier run stopped mid-way, so its cursor and counters are
        // reused; otherwise the cursor starts from the stored sequence written in invariant
        // digits, or null when none has been stored.
        var journal = LoadJournal() ?? new SyncJournal
        {
            Cursor = _settings.ContentSeq?.ToString(CultureInfo.InvariantCulture),
            SinceTime = _settings.LastSyncAt,
        };

        // True for the first request when the journal has recorded no applied changes; it is
        // cleared after that request and is never set again.
        var first = journal.Applied == 0;
        var result = new ContentUpdateProgress();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var requestedCursor = journal.Cursor;
            // A null response is treated as an empty page, whose missing NextCursor leaves the
            // cursor unchanged, so the stuck-cursor check below ends the loop.
            var delta = await client.GetContentAsync(requestedCursor, journal.SinceTime, 200, first, cancellationToken)
                ?? new ContentDelta();
            first = false;

            // Leaders and settings are written outside the batch transaction, so a later rollback
            // of the speeches does not undo them.
            if (delta.Leaders.Count > 0)
            {
                foreach (var remoteLeader in delta.Leaders)
                {
                    var leader = DefaultLeaders.ApplyDesktopNaming(new Leader
                    {
                        Id = remoteLeader.Id,
                        Slug = remoteLeader.Slug,
                        Name = remoteLeader.Name,
                        MenuName = remoteLeader.MenuName,
                        PageTitle = remoteLeader.PageTitle,
                        Description = remoteLeader.Description,
                        SortOrder = remoteLeader.SortOrder,
                        Enabled = remoteLeader.Enabled,
                    });
                    _leaders.Upsert(leader);

                    await FetchPhotoAsync(client, remoteLeader, cancellationToken);
                }
            }

            var site = delta.Settings?.Site;
            if (site is not null)
            {
                _settings.SaveSiteSettings(new SiteSettings { HeroTitle = site.HeroTitle, HeroTagline = site.HeroTagline });
            }

            var donation = delta.Settings?.Donation;
            if (donation is not null)
            {
                _settings.SaveDonationSettings(new DonationSettings
                {
                    CardNumber = donation.CardNumber, CardHolder = donation.CardHolder,
                    UsdtTrc20 = donation.UsdtTrc20, UsdtBep20 = donation.UsdtBep20, Bitcoin = donation.Bitcoin,
                });
            }

            // Records are built before the transaction opens, so a conversion failure throws
            // without a batch having begun.
            var upserts = delta.Upserts.Select(ToRecord).ToList();
            // One transaction for the whole batch; on failure it is rolled back and the cursor is not advanced.
            _db.BeginBatch();
            try
            {
                foreach (var deletedId in delta.Deletes)
                {
                    // Only ids that still exist are counted, so a delete sent again after a resume
                    // does not inflate the counter; Delete itself runs either way.
                    if (_speeches.Exists(deletedId))
                    {
                        journal.Deleted++;
                    }

                    _speeches.Delete(deletedId);
                }

                // Deletes run before upserts, so an id listed in both ends the page present.
                // Whether a row already exists decides whether it counts as updated or inserted.
                foreach (var record in upserts)
                {
                    if (_speeches.Exists(record.Id))
                    {
                        journal.Updated++;
                    }
                    else
                    {
                        journal.Inserted++;
                    }

                    _speeches.Upsert(record);
                }

                _db.CommitBatch();
            }
            catch
            {
                _db.RollbackBatch();
                // The journal is not saved on this path, so the next run requests the same cursor
                // and reapplies the page.
                throw;
            }

            // The search index changes only after the database commit. If this step throws, the
            // journal is not saved, and a rerun repeats the page against rows that already exist.
            foreach (var deletedId in delta.Deletes)
            {
                _search.DeleteSpeech(deletedId);
            }

            foreach (var record in upserts)
            {
                _search.IndexSpeech(record);
            }

            _search.Commit();

            // Counts every item the server sent, including deletes of ids that were not present
            // locally.
            journal.Applied += delta.Upserts.Count + delta.Deletes.Count;
            // A page without NextCursor keeps the previous cursor.
            journal.Cursor = delta.NextCursor ?? journal.Cursor;
            SaveJournal(journal);

            // Total is an estimate: with 400 applied and more pages pending it shows 600; once a
            // last page brings Applied to 450 it shows 450.
            result = new ContentUpdateProgress
            {
                Done = journal.Applied,
                Total = Math.Max(journal.Applied, journal.Applied + (delta.HasMore ? 200 : 0)),
                Inserted = journal.Inserted,
                Updated = journal.Updated,
                Deleted = journal.Deleted,
                Message = PersianNormalizer.ToPersianDigits(journal.Applied) + " متن دریافت شد",
            };
            progress?.Report(result);

            // A cursor that refuses to move while the server still has more pages would loop forever.
            if (!delta.HasMore || journal.Cursor == requestedCursor)
            {
                break;
            }
        }

        // The cursor is an opaque string; it becomes the stored sequence only when it parses as a
        // long, otherwise the previous value stays.
        if (long.TryParse(journal.Cursor, out var seq))
        {
            _settings.ContentSeq = seq;
        }

        DeleteJournal();

        // BackfillDerived is evaluated first, so it runs on every call; the live index is rebuilt
        // inside a transaction when it changed rows or any delta item was applied.
        if (_speeches.BackfillDerived() > 0 || journal.Applied > 0)
        {
            _db.BeginBatch();
            try
            {
                _index.RebuildLive();
                _db.CommitBatch();
            }
            catch
            {
                _db.RollbackBatch();
                throw;
            }
        }

        result.Inserted = journal.Inserted;
        result.Updated = journal.Updated;
        result.Deleted = journal.Deleted;
        // Fetches the manifest again with the updated sequence and may set the index gain fields
        // on result before the final message is built.
        await ApplyIndexAsync(client, progress, result, cancellationToken);
        result.Message = Describe(result);
        return result;
    }

    /// <summary>
    /// Downloads the index bundle when the server's index version differs from the local one, and the verse
    /// corpus when it is missing locally.
    /// </summary>
    private async Task ApplyIndexAsync(
        UpdateClient client, IProgress<ContentUpdateProgress>? progress, ContentUpdateProgress result, CancellationToken cancellationToken)
    {
        var manifest = await client.GetManifestAsync(_settings.ContentSeq, cancellationToken);
        var index = manifest?.Index;
        if (index is null || string.IsNullOrEmpty(index.Version))
        {
            return;
        }

        // Any difference in version, including an older server version, triggers a full bundle
        // download.
        if (index.Version != _index.Version)
        {
            // Load the bundle off the UI thread. The before/after part counts are published as the gain.
            var before = _index.Counts;
            progress?.Report(Step(result, "در حال دریافت پژوهش‌یار…"));
            // Progress<long> posts each byte count to the synchronization context current when it
            // is created, so a UI caller receives the size updates on its own thread.
            var bundle = await client.GetBundleAsync("api/desktop/index",
                new Progress<long>(bytes => progress?.Report(Step(result, "در حال دریافت پژوهش‌یار… " + Megabytes(bytes)))),
                cancellationToken);
            progress?.Report(Step(result, "در حال نوشتن پژوهش‌یار…"));
            var after = await Task.Run(() => _index.LoadBundle(bundle), cancellationToken);
            result.IndexUpdated = true;
            // A first install reports no gains, since every term would otherwise count as new;
            // gains are clamped so a smaller bundle shows zero rather than a negative number.
            result.HadIndex = before.Terms > 0;
            if (result.HadIndex)
            {
                result.NewTerms = Math.Max(0, after.Terms - before.Terms);
                result.NewCitations = Math.Max(0, after.Citations - before.Citations);
                result.NewIndexedTexts = Math.Max(0, after.Texts - before.Texts);
            }
        }

        // The verse corpus is fetched whenever it is missing locally.
        if (!_index.HasQuran)
        {
            progress?.Report(Step(result, "در حال دریافت آیات قرآن…"));
            // No byte progress is reported for this download.
            var bundle = await client.GetBundleAsync("api/desktop/quran", null, cancellationToken);
            await Task.Run(() => _index.LoadQuran(bundle), cancellationToken);
        }
    }

    /// <summary>
    /// Each intermediate report is a fresh copy carrying a new message, so the shared result object
    /// is not changed by progress updates.
    /// </summary>
    private static ContentUpdateProgress Step(ContentUpdateProgress result, string message) => new()
    {
        Done = result.Done, Total = result.Total, Inserted = result.Inserted, Updated = result.Updated,
        Deleted = result.Deleted, Message = message,
    };

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal: 5,767,168 bytes gives 5.5, which is then
    /// converted to Persian digits.
    /// </summary>
    private static string Megabytes(long bytes) =>
        PersianNormalizer.ToPersianDigits((bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture)) + " مگابایت";

    /// <summary>Warm, celebratory completion copy — names what arrived rather than a bare "added N texts".</summary>
    public static string Describe(ContentUpdateProgress result)
    {
        static string N(int value) => PersianNormalizer.ToPersianDigits(value);

        // For example, 3 inserted, 0 updated and 1 deleted with no index change gives two parts
        // joined by the Persian comma, followed by the received suffix. With no parts at all, a
        // fixed all-current message is returned.
        var parts = new List<string>();
        if (result.Inserted > 0)
        {
            parts.Add(N(result.Inserted) + " متن تازه");
        }

        if (result.Updated > 0)
        {
            parts.Add(N(result.Updated) + " متن ویرایش‌شده");
        }

        if (result.Deleted > 0)
        {
            parts.Add(N(result.Deleted) + " حذف");
        }

        if (result.IndexUpdated)
        {
            var extras = new List<string>();
            if (result.NewTerms > 0)
            {
                extras.Add(N(result.NewTerms) + " نمایهٔ تازه");
            }

            if (result.NewCitations > 0)
            {
                extras.Add(N(result.NewCitations) + " ارجاع تازه به آیات، روایات و اشعار");
            }

            // Only a replaced bundle carries the enriched per-text fields, so they are named with the index.
            if (result.NewIndexedTexts > 0)
            {
                extras.Add(N(result.NewIndexedTexts) + " متن تازه با سرفصل، مخاطب و مناسبت");
            }

            parts.Add(extras.Count > 0
                ? "پژوهش‌یار تازه (" + string.Join("، ", extras) + ")"
                : "پژوهش‌یار تازه");
        }

        return parts.Count == 0
            ? "همه‌چیز به‌روز است."
            : string.Join("، ", parts) + " دریافت شد.";
    }

    private async Task FetchPhotoAsync(UpdateClient client, LeaderDelta leader, CancellationToken cancellationToken)
    {
        // Skips the download when there is no URL or the stored URL already matches, so an
        // unchanged portrait is never fetched again.
        if (string.IsNullOrWhiteSpace(leader.ImageUrl) || _leaders.ImageUrlOf(leader.Id) == leader.ImageUrl)
        {
            return;
        }

        try
        {
            // The leading slash is removed so the path is passed to GetBundleAsync as a relative
            // path.
            var photo = await client.GetBundleAsync(leader.ImageUrl.TrimStart('/'), null, cancellationToken);
            // An empty or oversized image (5,000,000 bytes or more) is ignored, and its URL is not
            // recorded, so the next sync tries it again.
            if (photo.Length > 0 && photo.Length < 5_000_000)
            {
                _leaders.SetImage(leader.Id, photo, leader.ImageUrl);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            // No network or a bad address. The cached local portrait is kept.
        }
    }

    private bool HasNewIndex(UpdateManifest manifest)
    {
        // Requires a manifest index with a non-empty version. Its two conditions match the two
        // downloads in ApplyIndexAsync.
        if (manifest.Index is not { Version.Length: > 0 } index)
        {
            return false;
        }

        return index.Version != _index.Version || !_index.HasQuran;
    }

    private bool HasNewContent(ContentInfo content)
    {
        // Compare event sequences when both sides have one; otherwise fall back to timestamps.
        if (_settings.ContentSeq is { } current && long.TryParse(content.LatestSeq, out var latestSeq))
        {
            return latestSeq > current;
        }

        return IsContentNewer(content.LatestUpdatedAt, _settings.LastSyncAt);
    }

    /// <summary>
    /// An unreadable remote time never reports new content; an unreadable or absent local time, as
    /// before any sync, always does.
    /// </summary>
    public static bool IsContentNewer(string? remote, string? local)
    {
        if (!TryParseInstant(remote, out var remoteTime))
        {
            return false;
        }

        if (!TryParseInstant(local, out var localTime))
        {
            return true;
        }

        return remoteTime > localTime;
    }

    private static bool TryParseInstant(string? value, out DateTimeOffset instant)
    {
        instant = default;
        // Times without an offset are taken as UTC, and every parsed value is converted to UTC
        // before comparison.
        return !string.IsNullOrWhiteSpace(value) && DateTimeOffset.TryParse(
            value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out instant);
    }

    /// <summary>
    /// An empty or unparseable remote version is never newer; an unparseable local version makes
    /// any valid remote one newer. For example, "2.1-beta" becomes 2.1.0, which beats local
    /// "2.0.9".
    /// </summary>
    public static bool IsNewer(string? remote, string? local)
    {
        if (string.IsNullOrWhiteSpace(remote))
        {
            return false;
        }

        if (!Version.TryParse(NormalizeVersion(remote), out var remoteVersion))
        {
            return false;
        }

        return !Version.TryParse(NormalizeVersion(local), out var localVersion) || remoteVersion > localVersion;
    }

    private static string NormalizeVersion(string? value)
    {
        // Text after the first hyphen is dropped. Null or empty input yields ".0.0", which fails
        // to parse, so a missing local version counts as older.
        var core = (value ?? "").Split('-', 2)[0].Split('.').ToList();

        // Version.TryParse needs at least major.minor; and "2.1" vs "2.1.5" compares fine this way.
        while (core.Count < 3)
        {
            core.Add("0");
        }

        return string.Join('.', core.Take(4));
    }

    private static SpeechRecord ToRecord(SpeechDelta item) => new()
    {
        Id = item.Id,
        LeaderId = item.LeaderId,
        ExternalId = item.ExternalId,
        Title = item.Title,
        Body = item.Body,
        Category = item.Category,
        Year = item.Year,
        DateJalali = item.DateJalali,
        DateGregorian = item.DateGregorian,
        SourceUrl = item.SourceUrl,
        WordCount = item.WordCount,
        Summary = item.Summary,
        Location = item.Location,
        Occasion = item.Occasion,
        Audience = item.Audience,
        Language = item.Language,
        AudioUrl = item.AudioUrl,
        VideoUrl = item.VideoUrl,
        Keywords = item.Keywords,
        // Other fields of a future contract must not be lost; the body is stored in its own column.
        MetadataJson = CompactMetadata(item.Metadata),
        // Fallback for a row that arrives without a timestamp.
        UpdatedAt = item.UpdatedAt ?? DateTime.UtcNow.ToString("O"),
    };

    /// <summary>
    /// Serializes the speech metadata for the metadata viewer, dropping the keys the reader already shows
    /// elsewhere and keeping every other field.
    /// </summary>
    public static string CompactMetadata(object? metadata)
    {
        // Values that are not a JsonElement are serialized unfiltered, and null is stored as an
        // empty object.
        if (metadata is not JsonElement element)
        {
            return metadata is null ? "{}" : JsonSerializer.Serialize(metadata, MetadataOptions);
        }

        // Arrays and scalars have no keys to drop, so they are stored as they are.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return JsonSerializer.Serialize(element, MetadataOptions);
        }

        var source = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // The match is case-sensitive, so "Body" is kept while "body" is dropped. A repeated
            // property name keeps its last value.
            if (!RedundantMetadata.Contains(property.Name))
            {
                source[property.Name] = property.Value;
            }
        }

        return JsonSerializer.Serialize(source, MetadataOptions);
    }

    private SyncJournal? LoadJournal()
    {
        // With no journal file, ApplyAsync starts from the stored settings.
        if (!File.Exists(_journalPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<SyncJournal>(File.ReadAllText(_journalPath), JsonOptions);
        }
        catch (JsonException)
        {
            // A corrupt journal is discarded and the run starts again from the stored sequence.
            // File read errors are not caught.
            return null;
        }
    }

    private void SaveJournal(SyncJournal journal)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)!);
        // The whole journal is rewritten after every page, so the file always reflects the last
        // completed page.
        File.WriteAllText(_journalPath, JsonSerializer.Serialize(journal, JsonOptions));
    }

    private void DeleteJournal()
    {
        if (File.Exists(_journalPath))
        {
            File.Delete(_journalPath);
        }
    }
}
