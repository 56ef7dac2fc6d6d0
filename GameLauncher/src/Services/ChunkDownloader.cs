/*
 * Downloads the patch chunks that are missing from the local chunk store, checks each one, and
 * saves it to the store. DownloadAsync first scans the plan on a background task and keeps only
 * chunks whose hash the store lacks. It sums their StoredLength as the progress total, then starts
 * one DownloadOneAsync per missing chunk, with a shared semaphore limiting how many fetches run at
 * once. Each attempt reports received bytes through a callback that updates an atomic counter and
 * sends throttled progress reports. A failed attempt subtracts the bytes it added before retrying.
 */
using System.Diagnostics;
using System.IO;

namespace GameLauncher.Services;

public sealed class ChunkDownloader
{
    private readonly PatchClient patchClient;
    private readonly int maxParallel;

    public ChunkDownloader(PatchClient patchClient, int maxParallel)
    {
        this.patchClient = patchClient ?? throw new ArgumentNullException(nameof(patchClient));
        // Values below one become one, so the semaphore always admits at least one fetch.
        this.maxParallel = Math.Max(1, maxParallel);
    }

    public async Task DownloadAsync(
        IReadOnlyList<QuanoFen.Patching.PlannedChunk> chunks,
        QuanoFen.Patching.ChunkStore store,
        Action<DownloadProgressReport>? onProgress,
        CancellationToken token)
    {
        // The scan checks for cancellation before testing each chunk, so a long plan can be
        // abandoned midway.
        var missingChunks = await Task.Run(() =>
        {
            var list = new List<QuanoFen.Patching.PlannedChunk>(chunks.Count);
            foreach (var chunk in chunks)
            {
                token.ThrowIfCancellationRequested();
                if (!store.Contains(chunk.Hash))
                {
                    list.Add(chunk);
                }
            }

            return list;
        }, token).ConfigureAwait(false);

        var totalBytes = 0L;
        foreach (var chunk in missingChunks)
        {
            totalBytes += chunk.StoredLength;
        }

        // When nothing is missing, one 100 percent report is sent and no semaphore or task is
        // created.
        if (missingChunks.Count == 0)
        {
            onProgress?.Invoke(new DownloadProgressReport
            {
                Percentage = 100,
                DownloadedBytes = 0,
                TotalBytes = 0,
                StatusText = "All chunks already cached.",
                DetailText = string.Empty
            });
            return;
        }

        var downloaded = 0L;
        var lastUiTicks = 0L;
        var speedSampler = new DownloadSpeedSampler();
        speedSampler.Reset(0);

        // Unforced calls are dropped if the last report was under a tenth of a second ago
        // (Stopwatch.Frequency / 10 ticks). The very first call always goes through because
        // lastUiTicks starts at zero.
        void ReportProgress(bool force)
        {
            var d = Interlocked.Read(ref downloaded);
            var now = Stopwatch.GetTimestamp();
            if (!force && lastUiTicks != 0 &&
                now - lastUiTicks < Stopwatch.Frequency / 10)
            {
                return;
            }

            lastUiTicks = now;
            // For example, 30 of 120 bytes gives 25 percent.
            var pct = totalBytes > 0 ? (double)d / totalBytes * 100.0 : 100.0;
            var speed = speedSampler.Sample(d);
            onProgress?.Invoke(FileSizeFormatter.CreateDownloadReport(pct, d, totalBytes, speed));
        }

        void AddDownloaded(long delta)
        {
            Interlocked.Add(ref downloaded, delta);
            ReportProgress(false);
        }

        // All tasks are created at once, but each must take a gate slot before fetching, so at
        // most maxParallel GetChunkAsync calls are in flight.
        using var gate = new SemaphoreSlim(maxParallel);
        var tasks = new Task[missingChunks.Count];
        for (var i = 0; i < missingChunks.Count; i++)
        {
            var chunk = missingChunks[i];
            tasks[i] = DownloadOneAsync(chunk, store, gate, AddDownloaded, token);
        }

        await Task.WhenAll(tasks);
        // A forced report bypasses the throttle, so the final byte count is always shown.
        ReportProgress(true);
    }

    private async Task DownloadOneAsync(
        QuanoFen.Patching.PlannedChunk chunk,
        QuanoFen.Patching.ChunkStore store,
        SemaphoreSlim gate,
        Action<long> onBytesDelta,
        CancellationToken token)
    {
        // The gate is taken again on every attempt, so a retry queues behind other chunks.
        const int maxAttempts = 3;
        Exception? lastError = null;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            // Counts only this attempt's bytes, so a failure can roll back exactly what it
            // reported.
            var attemptBytes = 0L;

            try
            {
                await gate.WaitAsync(token);
                byte[] storedBytes;
                try
                {
                    storedBytes = await patchClient.GetChunkAsync(
                        chunk.Hash,
                        token,
                        n =>
                        {
                            Interlocked.Add(ref attemptBytes, n);
                            onBytesDelta(n);
                        }).ConfigureAwait(false);
                }
                finally
                {
                    // The slot is freed right after the fetch, so decoding and hashing do not
                    // block other downloads.
                    gate.Release();
                }

                // The hash is checked against the decoded content, but the bytes as fetched, which
                // may still be compressed, are what the store receives.
                byte[] decoded = chunk.Compressed
                    ? QuanoFen.Patching.ChunkCodec.Decompress(storedBytes, chunk.UncompressedLength)
                    : storedBytes;

                if (decoded.Length != chunk.UncompressedLength)
                {
                    throw new InvalidDataException($"Chunk {chunk.Hash} decoded to {decoded.Length} bytes, expected {chunk.UncompressedLength}.");
                }

                if (!QuanoFen.Patching.ContentHasher.Sha256Hex(decoded).Equals(chunk.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Chunk {chunk.Hash} failed hash verification.");
                }

                store.Put(chunk.Hash, storedBytes);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the download at once, with no retry.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // For example, if 40 bytes arrived before a hash mismatch, -40 is reported and the
                // next attempt counts again from zero.
                if (attemptBytes > 0)
                {
                    onBytesDelta(-attemptBytes);
                }
            }
        }

        throw lastError ?? new InvalidOperationException($"Failed to download chunk {chunk.Hash}.");
    }
}
