namespace QuanoFen.Patching;

/// <summary>
/// Where a chunk's bytes already sit in an install file.
/// </summary>
public sealed class LocalChunkLocation
{
    /// <summary>As written in the manifest that placed the chunk there.</summary>
    public string RelativePath { get; init; } = string.Empty;

    public long Offset { get; init; }

    public int Length { get; init; }
}

public static class LocalChunkIndex
{
    /// <summary>
    /// Maps chunk hash (ignoring case) to a location in the install, for the chunks that
    /// <paramref name="next"/> uses whose bytes are already on disk. The files of both manifests
    /// are walked at the offsets their chunk lists give, next first, and a range is indexed only
    /// when its bytes hash to the chunk, so a damaged or already replaced file is never trusted.
    /// </summary>
    public static Dictionary<string, LocalChunkLocation> Build(
        PatchManifest? previous,
        PatchManifest next,
        string installRoot)
    {
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in next.Chunks)
        {
            wanted.Add(chunk.Hash);
        }

        var index = new Dictionary<string, LocalChunkLocation>(StringComparer.OrdinalIgnoreCase);
        IndexManifest(next, installRoot, wanted, index);
        if (previous is not null)
        {
            IndexManifest(previous, installRoot, wanted, index);
        }

        return index;
    }

    private static void IndexManifest(
        PatchManifest manifest,
        string installRoot,
        HashSet<string> wanted,
        Dictionary<string, LocalChunkLocation> index)
    {
        foreach (var file in manifest.Files)
        {
            var fullPath = PatchPaths.CombineInstall(installRoot, file.Path);
            // A file of another length than this manifest says was not written by it.
            if (!File.Exists(fullPath) || new FileInfo(fullPath).Length != file.Length)
            {
                continue;
            }

            using var stream = File.OpenRead(fullPath);
            var offset = 0L;
            foreach (var chunkIndex in file.ChunkIndexes)
            {
                var chunk = manifest.Chunks[chunkIndex];
                var length = chunk.UncompressedLength;
                if (wanted.Contains(chunk.Hash) && !index.ContainsKey(chunk.Hash) && offset + length <= file.Length)
                {
                    var buffer = new byte[length];
                    stream.Position = offset;
                    stream.ReadExactly(buffer);
                    if (string.Equals(ContentHasher.Sha256Hex(buffer), chunk.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        index[chunk.Hash] = new LocalChunkLocation { RelativePath = file.Path, Offset = offset, Length = length };
                    }
                }

                offset += length;
            }
        }
    }
}
