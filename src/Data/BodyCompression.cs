/*
 * Stores text bodies as Brotli-compressed UTF-8 at the smallest-size level, and turns those bytes
 * back into a string. A null input to Compress is treated as empty text.
 */
using System.IO.Compression;
using System.Text;

namespace Dorvitix.Core.Data;

public static class BodyCompression
{
    public static byte[] Compress(string text)
    {
        var raw = Encoding.UTF8.GetBytes(text ?? "");
        using var stream = new MemoryStream();
        // The inner using block must close the Brotli stream before ToArray so its final block is
        // flushed. leaveOpen keeps the MemoryStream usable after that.
        using (var brotli = new BrotliStream(stream, CompressionLevel.SmallestSize, leaveOpen: true))
            brotli.Write(raw);
        return stream.ToArray();
    }

    public static string Decompress(byte[] data)
    {
        // Null or zero-length data gives an empty string without starting a decoder.
        if (data is null || data.Length == 0)
            return "";
        using var input = new MemoryStream(data);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        using var reader = new StreamReader(brotli, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
