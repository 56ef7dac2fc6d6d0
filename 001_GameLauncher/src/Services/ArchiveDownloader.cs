using System.Net.Http;

namespace GameLauncher.Services;

/// <summary>
/// Full-archive downloads over HTTP.
/// </summary>
public sealed class ArchiveDownloader
{
    private readonly HttpClient httpClient;

    public ArchiveDownloader(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>HEAD of the archive: its size, ETag and last change.</summary>
    public async Task<RemoteArchiveInfo> FetchRemoteArchiveInfoAsync(string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var response = await httpClient.SendAsync(request, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return new RemoteArchiveInfo
        {
            ContentLength = response.Content.Headers.ContentLength ?? 0,
            ETag = response.Headers.ETag?.ToString() ?? string.Empty,
            LastModified = response.Content.Headers.LastModified?.UtcDateTime
        };
    }
}
