using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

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

    /// <summary>
    /// Downloads the archive into <paramref name="destinationPath"/>, resuming the bytes already
    /// there when the saved record and the server's ETag allow it; a complete file is not fetched
    /// again. The record is saved as it goes, and with isPaused when cancelled.
    /// </summary>
    public async Task DownloadAsync(
        string url,
        string destinationPath,
        RemoteArchiveInfo remote,
        DownloadProgressStore progressStore,
        bool isUpdate,
        Action<DownloadProgressReport>? onProgress,
        CancellationToken token)
    {
        var saved = progressStore.Load();
        var total = DownloadResumeResolver.ResolveStartByte(
            destinationPath, saved.TotalRead, remote.ContentLength, saved.PendingRemoteEtag, remote.ETag);
        if (remote.ContentLength > 0 && total >= remote.ContentLength)
        {
            return;
        }

        progressStore.Save(total, isPaused: false, remote.ETag, isUpdate);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (total > 0)
            {
                request.Headers.Range = new RangeHeaderValue(total, null);
            }

            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (DownloadExceptionHelper.IsRangeNotSatisfiable(response))
            {
                throw new HttpRequestException($"Failed to resume {url}: 416 Range Not Satisfiable.");
            }

            response.EnsureSuccessStatusCode();
            // A server that answers a range with the whole file starts the file over.
            if (response.StatusCode != HttpStatusCode.PartialContent)
            {
                total = 0;
            }

            var sampler = new DownloadSpeedSampler();
            sampler.Reset(total);
            var lastReport = 0L;
            using var output = new FileStream(destinationPath, total > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
            using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None).ConfigureAwait(false);
                total += read;
                // Saved and reported at most ten times a second.
                if (Stopwatch.GetTimestamp() - lastReport >= Stopwatch.Frequency / 10)
                {
                    lastReport = Stopwatch.GetTimestamp();
                    progressStore.Save(total, isPaused: false, remote.ETag, isUpdate);
                    onProgress?.Invoke(FileSizeFormatter.CreateDownloadReport(
                        remote.ContentLength > 0 ? total * 100.0 / remote.ContentLength : 0, total, remote.ContentLength, sampler.Sample(total)));
                }
            }
        }
        catch (OperationCanceledException)
        {
            progressStore.Save(total, isPaused: true, remote.ETag, isUpdate);
            throw;
        }

        progressStore.Save(total, isPaused: false, remote.ETag, isUpdate);
    }
}
