using System.Text.Json;

namespace Dorvitix.Core.Data;

/// <summary>نشانگر نسل داده که همراه هر نسخهٔ توزیع می‌آید.</summary>
public sealed class DataMarker
{
    public const string FileName = "data-version.json";

    /// <summary>نسخهٔ قرارداد.</summary>
    public int Schema { get; set; } = 2;

    public long ContentSeq { get; set; }

    public string? IndexVersion { get; set; }
    public string? WrittenAt { get; set; }

    /// <summary>نشانگر را همراه با پروندهٔ دسترس سبک در ریشهٔ داده می‌نویسد.</summary>
    public static void Write(string dataDirectory, long? contentSeq, string? indexVersion)
    {
        // A missing sequence is written as 0.
        var marker = new DataMarker { ContentSeq = contentSeq ?? 0, IndexVersion = indexVersion, WrittenAt = DateTime.UtcNow.ToString("O") };
        // The file uses the short names schema, content, index and writtenAt, not the property
        // names.
        var json = JsonSerializer.Serialize(new { schema = marker.Schema, content = marker.ContentSeq, index = marker.IndexVersion, writtenAt = marker.WrittenAt }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(dataDirectory, FileName), json);

        // The level file is the two-digit schema followed by the twelve-digit content sequence, so
        // schema 2 and sequence 37 give "02000000000037"; fixed widths make the strings compare in
        // the same order as the numbers.
        File.WriteAllText(Path.Combine(dataDirectory, "data-level.txt"), marker.Schema.ToString("D2") + marker.ContentSeq.ToString("D12"));
    }
}
