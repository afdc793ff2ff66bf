using System.Globalization;
using System.Text.Json;
using Dorvitix.Core.Models;

namespace Dorvitix.Core.Data;

/// <summary>
/// Key/value settings kept in the content database's app_settings table; the model classes are
/// stored as JSON.
/// </summary>
public sealed class SettingsRepository
{
    private const string ContentSeqKey = "content_seq";
    private const string LastSyncAtKey = "last_sync_at";
    private const string SiteKey = "site_settings";
    private const string DonationKey = "donation_settings";

    private readonly ContentDatabase _db;

    public SettingsRepository(ContentDatabase db) => _db = db;

    /// <summary>The stored string, or null when the key has none.</summary>
    public string? Get(string key)
    {
        using var command = _db.Connection.CreateCommand();
        command.CommandText = "SELECT value_json FROM app_settings WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() as string;
    }

    public void Set(string key, string value)
    {
        using var command = _db.Connection.CreateCommand();
        command.CommandText = "INSERT INTO app_settings (key, value_json) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>The last content sequence applied from the server, or null before the first sync.</summary>
    public long? ContentSeq
    {
        get => long.TryParse(Get(ContentSeqKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq) ? seq : null;
        set => Set(ContentSeqKey, value?.ToString(CultureInfo.InvariantCulture) ?? "");
    }

    public string? LastSyncAt => Get(LastSyncAtKey);

    public SiteSettings GetSiteSettings() => Read<SiteSettings>(SiteKey);

    public void SaveSiteSettings(SiteSettings settings) => Set(SiteKey, JsonSerializer.Serialize(settings));

    public DonationSettings GetDonationSettings() => Read<DonationSettings>(DonationKey);

    public void SaveDonationSettings(DonationSettings settings) => Set(DonationKey, JsonSerializer.Serialize(settings));

    // Nothing stored, or a value that no longer reads, gives the model's defaults.
    private T Read<T>(string key) where T : new()
    {
        var json = Get(key);
        if (string.IsNullOrWhiteSpace(json)) return new T();
        try { return JsonSerializer.Deserialize<T>(json) ?? new T(); }
        catch (JsonException) { return new T(); }
    }
}
