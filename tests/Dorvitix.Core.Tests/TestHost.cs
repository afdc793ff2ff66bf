using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvitix.Core.Api;
using Dorvitix.Core.Data;
using Dorvitix.Core.Hosting;

namespace Dorvitix.Core.Tests;

/// <summary>
/// A DesktopHost on new temporary data and user folders, asked through LocalApi as the start asks it.
/// </summary>
public sealed class TestHost : IDisposable
{
    public string DataDirectory { get; }
    public string UserDirectory { get; }
    public DesktopHost Host { get; private set; }

    public TestHost()
    {
        var root = Path.Combine(Path.GetTempPath(), "dorvitix-tests", Guid.NewGuid().ToString("N"));
        DataDirectory = Path.Combine(root, "data");
        UserDirectory = Path.Combine(root, "user");
        Directory.CreateDirectory(DataDirectory);
        // DesktopHost falls back to the machine-wide folder unless content.db is already here.
        new ContentDatabase(Path.Combine(DataDirectory, "content.db")).Dispose();
        Host = Start();
    }

    public DesktopHost Start() => new(DataDirectory, UserDirectory, "1.0.0", startUpdates: false);

    /// <summary>Disposes the host and opens the same folders again, as a second start does.</summary>
    public void Restart()
    {
        Host.Dispose();
        Host = Start();
    }

    public Task<ApiResponse> Send(string method, string pathAndQuery, string body = "") =>
        Host.Api.HandleAsync(method, new Uri("http://127.0.0.1:5080" + pathAndQuery), () => Task.FromResult(body));

    public async Task<JsonNode> Json(string method, string pathAndQuery, string body = "", int status = 200)
    {
        var response = await Send(method, pathAndQuery, body);
        var text = Encoding.UTF8.GetString(response.Body);
        Assert.True(status == response.Status, $"{method} {pathAndQuery}: {response.Status} {text}");
        return JsonNode.Parse(text)!;
    }

    public Task<JsonNode> Get(string pathAndQuery, int status = 200) => Json("GET", pathAndQuery, "", status);

    public Task<JsonNode> Post(string pathAndQuery, string body, int status = 200) => Json("POST", pathAndQuery, body, status);

    /// <summary>A value as the gzipped JSON bundle IndexStore.LoadBundle and LoadQuran read.</summary>
    public static byte[] Gzip(object value)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(JsonSerializer.SerializeToUtf8Bytes(value));
        return output.ToArray();
    }

    public void Dispose()
    {
        Host.Dispose();
        try { Directory.Delete(Path.GetDirectoryName(DataDirectory)!, true); } catch (IOException) { }
    }
}
