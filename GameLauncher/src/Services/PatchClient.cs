/*
 * Downloads release data over HTTP from a primary base URL and retries on an optional fallback
 * base URL after any failure that is not a cancellation. FetchLatestAsync reads a small JSON
 * pointer. FetchManifestAsync uses that pointer's manifest key to download a gzipped manifest,
 * checks the hash of its decompressed JSON when the pointer supplies one, and then decodes it.
 * GetChunkAsync turns a content hash into an object key and downloads it through the same
 * primary-then-fallback path. ActiveBaseUrl is shared by every download and shows whichever base
 * URL the most recent attempt used.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuanoFen.Patching;

namespace GameLauncher.Services;

public sealed class PatchClient
{
    private readonly HttpClient httpClient;
    private readonly string primaryBaseUrl;
    private readonly string? fallbackBaseUrl;

    /// <summary>
    /// Empty until the first download. It is set to the primary before each attempt and to the
    /// fallback when falling back, so after both fail it reads the fallback.
    /// </summary>
    public string ActiveBaseUrl { get; private set; } = string.Empty;

    public PatchClient(HttpClient httpClient, string primaryBaseUrl, string? fallbackBaseUrl)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Trailing slashes are trimmed because GetBytesFromAsync joins with exactly one "/". For
        // example, a base ending in "/patch/" becomes "/patch".
        this.primaryBaseUrl = (primaryBaseUrl ?? throw new ArgumentNullException(nameof(primaryBaseUrl))).TrimEnd('/');
        // A blank or whitespace fallback is stored as null, which turns off every fallback branch
        // below.
        this.fallbackBaseUrl = string.IsNullOrWhiteSpace(fallbackBaseUrl) ? null : fallbackBaseUrl.TrimEnd('/');
    }

    public Task<LatestPointer> FetchLatestAsync(CancellationToken token)
        => FetchLatestAsync(ManifestCodec.LatestPointerKey, token);

    public async Task<LatestPointer> FetchLatestAsync(
        string pointerKey,
        CancellationToken token)
    {
        // Going through GetBytesAsync gives the pointer read the same fallback as chunks. The body
        // is decoded as UTF-8 before JSON parsing.
        var bytes = await GetBytesAsync(pointerKey, token).ConfigureAwait(false);
        var json = Encoding.UTF8.GetString(bytes);
        return ManifestCodec.DeserializePointer(json);
    }

    public async Task<LatestPointer?> TryFetchLatestAsync(
        string pointerKey,
        CancellationToken token)
    {
        // Only HTTP failures that IsPointerUnavailable accepts become null. Cancellation, other
        // HTTP errors and pointer parse errors still propagate.
        try
        {
            return await FetchLatestAsync(pointerKey, token).ConfigureAwait(false);
        }
        catch (HttpRequestException exception) when (IsPointerUnavailable(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// The status is read from the message text, which GetBytesFromAsync builds from the code and
    /// reason phrase. For example, "Failed to download …: 404 Not Found." matches. Any exception
    /// that is not an HttpRequestException gives false.
    /// </summary>
    public static bool IsPointerUnavailable(Exception exception)
    {
        if (exception is not HttpRequestException requestException)
            return false;

        var message = requestException.Message;
        return message.Contains("403", StringComparison.Ordinal)
            || message.Contains("404", StringComparison.Ordinal)
            || message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Not Found", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<PatchManifest> FetchManifestAsync(LatestPointer pointer, CancellationToken token)
    {
        // A null pointer or a blank key is rejected before any request is made.
        if (pointer == null || string.IsNullOrWhiteSpace(pointer.ManifestKey))
            throw new InvalidOperationException("latest.json is missing manifestKey.");

        byte[] gzipped;
        try
        {
            ActiveBaseUrl = primaryBaseUrl;
            // The hash check sits inside the try, so a mismatched manifest from the primary also
            // triggers the fallback, not just a failed download.
            gzipped = await GetBytesFromAsync(primaryBaseUrl, pointer.ManifestKey, token, null).ConfigureAwait(false);
            EnsureManifestHash(pointer, gzipped);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception) when (fallbackBaseUrl is not null)
        {
            ActiveBaseUrl = fallbackBaseUrl;
            gzipped = await GetBytesFromAsync(fallbackBaseUrl, pointer.ManifestKey, token, null).ConfigureAwait(false);
            EnsureManifestHash(pointer, gzipped);
        }

        // Decoding happens outside the try, so a manifest that passes the hash but fails to decode
        // does not trigger the fallback.
        return ManifestCodec.DeserializeGzip(gzipped);
    }

    private static void EnsureManifestHash(LatestPointer pointer, byte[] gzipped)
    {
        // When the pointer carries no hash, verification is skipped entirely.
        if (string.IsNullOrWhiteSpace(pointer.ManifestSha256))
            return;

        // The pointer's hash is of the manifest JSON before gzip.
        using var json = new MemoryStream();
        // The whole manifest is decompressed into memory just to hash it. The gzipped bytes are
        // decoded again by DeserializeGzip.
        using (var gzip = new GZipStream(new MemoryStream(gzipped), CompressionMode.Decompress))
        {
            gzip.CopyTo(json);
        }

        var actualHash = ContentHasher.Sha256Hex(json.ToArray());
        // The hex hashes are compared ignoring case, so upper- and lowercase digests match.
        if (!actualHash.Equals(pointer.ManifestSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Downloaded manifest SHA-256 does not match latest.json.");
    }

    public Task<byte[]> GetChunkAsync(
        string hash,
        CancellationToken token,
        Action<int>? onBytesRead = null)
    {
        // ChunkKey maps the hash to the relative object key that is appended to the base URL.
        var path = ChunkKey.ObjectKey(hash);
        return GetBytesAsync(path, token, onBytesRead);
    }

    private async Task<byte[]> GetBytesAsync(
        string relativeKey,
        CancellationToken token,
        Action<int>? onBytesRead = null)
    {
        // This is a running total of what the primary has reported, kept so it can be taken back
        // if the primary fails partway.
        var primaryBytes = 0;
        try
        {
            ActiveBaseUrl = primaryBaseUrl;
            // The wrapper is built only when a callback is supplied. It adds each read to
            // primaryBytes and then forwards it.
            return await GetBytesFromAsync(primaryBaseUrl, relativeKey, token,
                onBytesRead is null ? null : read => { primaryBytes += read; onBytesRead(read); }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Without a fallback the original exception is rethrown, and any progress already
            // reported stays counted.
            if (fallbackBaseUrl is null)
                throw;

            // The bytes the primary already reported are taken back, so the fallback's full body
            // is not counted on top of them.
            if (primaryBytes > 0)
                onBytesRead?.Invoke(-primaryBytes);
            // Example: the primary reports 65536 then 30000 bytes and fails. The callback receives
            // -95536, and the fallback then reports its body from zero.
            ActiveBaseUrl = fallbackBaseUrl;
            return await GetBytesFromAsync(fallbackBaseUrl, relativeKey, token, onBytesRead).ConfigureAwait(false);
        }
    }

    private async Task<byte[]> GetBytesFromAsync(
        string baseUrl,
        string relativeKey,
        CancellationToken token,
        Action<int>? onBytesRead)
    {
        // Leading slashes on the key are trimmed so that exactly one slash separates base and key.
        var url = $"{baseUrl}/{relativeKey.TrimStart('/')}";
        // ResponseHeadersRead returns once the headers arrive, so the body can be streamed and
        // progress reported per read.
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Failed to download {url}: {(int)response.StatusCode} {response.ReasonPhrase}.");

        using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        // This is a 64 KiB buffer, so each progress callback reports at most 65536 bytes.
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
            if (read <= 0)
                break;

            output.Write(buffer, 0, read);
            onBytesRead?.Invoke(read);
        }

        // ToArray copies the accumulated body into a new array of the exact length.
        return output.ToArray();
    }
}
