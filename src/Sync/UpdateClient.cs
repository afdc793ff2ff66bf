/*
 * Fetches update data over HTTP from one base address. The manifest and content delta pages are
 * read as JSON through a shared retry loop, while bundles and other downloads are streamed into a
 * byte array and report cumulative byte progress. A 429 Too Many Requests response is retried
 * after a delay taken from Retry-After, clamped between one second and two minutes. Any other
 * non-success response becomes an HttpRequestException that carries the server's "error" text when
 * the body has one. The one HttpClient is created in the constructor and released by Dispose.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Json;

namespace Dorvitix.Core.Sync;

/// <summary>
/// Thin HTTP client for the desktop-update endpoints: light manifest, bundle (index)
/// download, and the incremental content delta pages. All paths are relative, so the
/// app works both behind a site that proxies /api and directly against the API
/// origin if you ever serve it separately.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    /// <summary>
    /// Shared by every request. Disposing it also disposes the decompression handler, because the
    /// constructor passes the handler without opting out of handler disposal.
    /// </summary>
    private readonly HttpClient _http;

    public UpdateClient(string baseUrl, TimeSpan? timeout = null, string appVersion = "2.0")
    {
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = timeout ?? TimeSpan.FromSeconds(5)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"DorvitixDesktop/{appVersion}");
    }

    public Task<UpdateManifest> GetManifestAsync(long? cursor = null, CancellationToken cancellationToken = default)
        => GetAsync<UpdateManifest>(cursor is null ? "api/desktop/manifest" : $"api/desktop/manifest?cursor={cursor.Value}", cancellationToken);

    public async Task<byte[]> GetBundleAsync(string path, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // Attempts 0, 1 and 2 may retry on 429. At attempt 3 a 429 falls through to the error
        // branch, so there are at most four requests.
        for (var attempt = 0;; attempt++)
        {
            // Reading only headers first lets the body stream in chunks for progress. The using
            // disposes each retried response before the next request.
            using var response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < 3)
            {
                await Task.Delay(RetryDelay(response), cancellationToken).ConfigureAwait(false);
                continue;
            }
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false));
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            long readTotal = 0;
            int bytesRead;
            // Progress gets a running byte total, such as 81920 and then 163840, not a percentage.
            // The whole body stays in memory until ToArray copies it out.
            while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
                readTotal += bytesRead;
                progress?.Report(readTotal);
            }
            return output.ToArray();
        }
    }

    public Task<ContentDelta> GetContentAsync(string? cursor, string? sinceTime, int limit = 200, bool includeMeta = false, CancellationToken cancellationToken = default)
    {
        var url = $"api/desktop/content?limit={limit}";
        // A cursor takes precedence over sinceTime, and blank or whitespace values count as
        // absent. Both values are URL-escaped, so "a b" is sent as "a%20b".
        if (!string.IsNullOrWhiteSpace(cursor)) url += "&cursor=" + Uri.EscapeDataString(cursor);
        else if (!string.IsNullOrWhiteSpace(sinceTime)) url += "&sinceTime=" + Uri.EscapeDataString(sinceTime);
        if (includeMeta) url += "&includeMeta=1";
        return GetAsync<ContentDelta>(url, cancellationToken);
    }

    private async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken)
    {
        for (var attempt = 0;; attempt++)
        {
            using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt < 3)
            {
                await Task.Delay(RetryDelay(response), cancellationToken).ConfigureAwait(false);
                continue;
            }
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false));
            return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false))!;
        }
    }

    private static TimeSpan RetryDelay(HttpResponseMessage response)
    {
        // Precedence is a relative Retry-After, then an absolute date minus now, then five seconds
        // when the header is missing.
        var delay = response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : (TimeSpan?)null)
            ?? TimeSpan.FromSeconds(5);
        // A past date or "0" becomes one second. A value of 600 seconds is cut to two minutes.
        if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
        return delay > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : delay;
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // Only a non-empty string "error" property is used. A non-object root or a non-string
            // value throws InvalidOperationException, which the catch below absorbs.
            if (document.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or InvalidOperationException) { }
        // This is the fallback when the body is empty, is not JSON or has no usable message; it
        // embeds the numeric status code.
        return $"پاسخ سرور: {(int)response.StatusCode}";
    }

    /// <summary>
    /// Unlike GetBundleAsync, this has no 429 retry and throws without the server's message. An
    /// absolute url ignores BaseAddress.
    /// </summary>
    public async Task<byte[]> DownloadAsync(string url, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        long readTotal = 0;
        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            output.Write(buffer, 0, bytesRead);
            readTotal += bytesRead;
            progress?.Report(readTotal);
        }
        return output.ToArray();
    }

    /// <summary>
    /// JSON is matched to properties case-insensitively, with camelCase as the naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public void Dispose() => _http.Dispose();
}
