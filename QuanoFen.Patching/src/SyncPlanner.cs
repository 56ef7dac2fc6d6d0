/*
 * Compares the next manifest with what is installed and decides, per file and per chunk, what work
 * an update needs. Plan first indexes chunks found in local files and the previous manifest's
 * files by path. It then marks each file in the next manifest unchanged or resolves every one of
 * its chunks to a local file, the chunk cache or a download. Downloads are deduplicated by hash,
 * and the plan also carries orphan paths from OrphanCleaner and byte totals for fetching and
 * assembly.
 */
namespace QuanoFen.Patching;

/// <summary>
/// Listed in the order PlanChunk prefers them: a chunk in an installed file, then the cache, then a
/// download.
/// </summary>
public enum ChunkSourceKind
{
    LocalFile,
    Cache,
    Fetch
}

public sealed class PlannedChunk
{
    public int ChunkIndex { get; init; }
    public string Hash { get; init; } = string.Empty;
    public int UncompressedLength { get; init; }
    /// <summary>
    /// Bytes to download: the compressed size when Compressed is set, otherwise the uncompressed
    /// length.
    /// </summary>
    public int StoredLength { get; init; }
    public bool Compressed { get; init; }
    public ChunkSourceKind Source { get; init; }
    /// <summary>
    /// Set only when Source is LocalFile.
    /// </summary>
    public LocalChunkLocation? Local { get; init; }
}

public sealed class PlannedFile
{
    public FileEntry File { get; init; } = new();
    /// <summary>
    /// Files skipped by CanSkipFile have no Chunks; files found already in place by
    /// CanSkipAssembledFile keep theirs.
    /// </summary>
    public bool Unchanged { get; init; }
    public IReadOnlyList<PlannedChunk> Chunks { get; init; } = Array.Empty<PlannedChunk>();
}

public sealed class SyncPlan
{
    public IReadOnlyList<PlannedFile> Files { get; init; } = Array.Empty<PlannedFile>();
    public IReadOnlyList<PlannedChunk> ChunksToFetch { get; init; } = Array.Empty<PlannedChunk>();
    public IReadOnlyList<string> OrphansToDelete { get; init; } = Array.Empty<string>();
    public long BytesToFetch { get; init; }
    public long BytesToAssemble { get; init; }
    public long LargestChangedFileBytes { get; init; }
}

public static class SyncPlanner
{
    public static SyncPlan Plan(
        PatchManifest? previous,
        PatchManifest next,
        string installRoot,
        ChunkStore cache,
        bool forceVerify = false)
    {
        var localIndex = LocalChunkIndex.Build(previous, next, installRoot);
        var previousByPath = IndexFiles(previous);

        var plannedFiles = new List<PlannedFile>(next.Files.Count);
        var fetch = new Dictionary<string, PlannedChunk>(StringComparer.OrdinalIgnoreCase);
        var bytesToAssemble = 0L;
        var largestFile = 0L;

        foreach (var file in next.Files)
        {
            if (CanSkipFile(file, previousByPath, installRoot, forceVerify))
            {
                plannedFiles.Add(new PlannedFile { File = file, Unchanged = true });
                continue;
            }

            var plannedChunks = new List<PlannedChunk>(file.ChunkIndexes.Count);
            foreach (var index in file.ChunkIndexes)
            {
                // ChunkIndexes index straight into next.Chunks; an index outside the list throws
                // from the List indexer.
                var entry = next.Chunks[index];
                var planned = PlanChunk(index, entry, localIndex, cache);
                plannedChunks.Add(planned);
                // Only the first planned chunk for a hash is kept, compared ignoring case, so a
                // chunk used by two files, or twice in one file, is fetched and counted once.
                if (planned.Source == ChunkSourceKind.Fetch && !fetch.ContainsKey(planned.Hash))
                {
                    fetch[planned.Hash] = planned;
                }
            }

            plannedFiles.Add(new PlannedFile { File = file, Unchanged = false, Chunks = plannedChunks });
            // A file can still be skipped when each chunk would be copied from its own current
            // position, meaning its bytes are already in place; only files needing assembly add to
            // BytesToAssemble and LargestChangedFileBytes.
            if (CanSkipAssembledFile(file, plannedChunks, installRoot))
            {
                plannedFiles[^1] = new PlannedFile { File = file, Unchanged = true, Chunks = plannedChunks };
            }
            else
            {
                bytesToAssemble += file.Length;
                if (file.Length > largestFile)
                {
                    largestFile = file.Length;
                }
            }
        }

        var chunksToFetch = new List<PlannedChunk>(fetch.Values);
        var bytesToFetch = 0L;
        foreach (var chunk in chunksToFetch)
        {
            // Sums stored sizes, so two distinct chunks of 400 compressed and 1000 uncompressed
            // bytes give 1400.
            bytesToFetch += chunk.StoredLength;
        }

        return new SyncPlan
        {
            Files = plannedFiles,
            ChunksToFetch = chunksToFetch,
            OrphansToDelete = OrphanCleaner.FindOrphans(previous, next),
            BytesToFetch = bytesToFetch,
            BytesToAssemble = bytesToAssemble,
            LargestChangedFileBytes = largestFile
        };
    }

    private static Dictionary<string, FileEntry> IndexFiles(PatchManifest? manifest)
    {
        var map = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        if (manifest is null)
        {
            return map;
        }

        foreach (var file in manifest.Files)
        {
            // A later entry with the same normalized path overwrites an earlier one.
            map[PatchPaths.NormalizeRelative(file.Path)] = file;
        }

        return map;
    }

    private static bool CanSkipFile(
        FileEntry file,
        Dictionary<string, FileEntry> previousByPath,
        string installRoot,
        bool forceVerify)
    {
        var fullPath = PatchPaths.CombineInstall(installRoot, file.Path);
        // A missing file or a length mismatch makes this return false whatever the manifests say.
        if (!File.Exists(fullPath) || new FileInfo(fullPath).Length != file.Length)
        {
            return false;
        }

        // forceVerify replaces trust in the previous manifest with a full hash of the file on
        // disk.
        if (forceVerify)
        {
            return string.Equals(ContentHasher.Sha256File(fullPath), file.Hash, StringComparison.OrdinalIgnoreCase);
        }

        var key = PatchPaths.NormalizeRelative(file.Path);
        // Otherwise the file is skipped without being read when the previous manifest recorded the
        // same hash and length for this path; a path new to the manifest is never skipped here.
        if (previousByPath.TryGetValue(key, out var previous) &&
            string.Equals(previous.Hash, file.Hash, StringComparison.OrdinalIgnoreCase) &&
            previous.Length == file.Length)
        {
            return true;
        }

        return false;
    }

    private static PlannedChunk PlanChunk(
        int index,
        ChunkEntry entry,
        Dictionary<string, LocalChunkLocation> localIndex,
        ChunkStore cache)
    {
        ChunkSourceKind source;
        LocalChunkLocation? local = null;

        if (localIndex.TryGetValue(entry.Hash, out var found))
        {
            source = ChunkSourceKind.LocalFile;
            local = found;
        }
        else if (cache.Contains(entry.Hash))
        {
            source = ChunkSourceKind.Cache;
        }
        else
        {
            source = ChunkSourceKind.Fetch;
        }

        return new PlannedChunk
        {
            ChunkIndex = index,
            Hash = entry.Hash,
            UncompressedLength = entry.UncompressedLength,
            StoredLength = entry.EffectiveStoredLength,
            Compressed = entry.IsCompressed,
            Source = source,
            Local = local
        };
    }

    private static bool CanSkipAssembledFile(FileEntry file, List<PlannedChunk> plannedChunks, string installRoot)
    {
        var fullPath = PatchPaths.CombineInstall(installRoot, file.Path);
        if (!File.Exists(fullPath) || new FileInfo(fullPath).Length != file.Length)
        {
            return false;
        }

        // An existing empty file matching a zero length needs nothing; a non-empty file with no
        // chunks cannot be confirmed in place.
        if (file.Length == 0)
        {
            return true;
        }

        if (plannedChunks.Count == 0)
        {
            return false;
        }

        var normalized = PatchPaths.NormalizeRelative(file.Path);
        var offset = 0L;
        foreach (var chunk in plannedChunks)
        {
            // Every chunk must come from this same path at the offset it takes in the file; a
            // chunk taken from another file or place means the bytes here differ.
            if (chunk.Source != ChunkSourceKind.LocalFile ||
                chunk.Local is null ||
                chunk.Local.Offset != offset ||
                !string.Equals(
                    PatchPaths.NormalizeRelative(chunk.Local.RelativePath),
                    normalized,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Offsets advance by uncompressed length, so chunks of 1000 and 500 bytes must sit at
            // local offsets 0 and 1000 of this same path.
            offset += chunk.UncompressedLength;
        }

        return true;
    }
}
