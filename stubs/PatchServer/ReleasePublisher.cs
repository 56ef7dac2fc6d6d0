// Stand-in for the release publishing that the real patch backend does: writes a folder's files as
// chunks, a gzip manifest and a pointer under a folder that PatchFileServer then serves.
using System.IO.Compression;
using System.Text;
using QuanoFen.Patching;

namespace PatchServer;

public static class ReleasePublisher
{
    public const int DefaultChunkSize = 1 << 20;
    public const string GameArchiveKey = "client/archive/game.zip";
    public const string LauncherArchiveKey = "launcher/archive/launcher.zip";

    /// <summary>
    /// Publishes <paramref name="sourceFolder"/> as a zip at <paramref name="key"/>, inside a
    /// wrapper folder of the source folder's name, as real archives often have.
    /// </summary>
    public static void PublishArchive(string sourceFolder, string outputRoot, string key = GameArchiveKey)
    {
        var path = PatchPaths.CombineInstall(outputRoot, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
        ZipFile.CreateFromDirectory(sourceFolder, path, CompressionLevel.Optimal, includeBaseDirectory: true);
    }

    /// <summary>
    /// Publishes <paramref name="sourceFolder"/> (laid out as an install root) as the latest client
    /// release, or as the launcher release, and returns its pointer.
    /// </summary>
    public static LatestPointer Publish(
        string sourceFolder,
        string outputRoot,
        string commit,
        int chunkSize = DefaultChunkSize,
        bool launcher = false)
    {
        var manifest = new PatchManifest { Commit = commit, PublishedUtc = DateTime.UtcNow.ToString("O") };
        var chunkIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var data = File.ReadAllBytes(path);
            var entry = new FileEntry
            {
                Path = Path.GetRelativePath(sourceFolder, path).Replace('\\', '/'),
                Length = data.Length,
                Hash = ContentHasher.Sha256Hex(data)
            };
            for (var offset = 0; offset < data.Length; offset += chunkSize)
            {
                var piece = data[offset..Math.Min(data.Length, offset + chunkSize)];
                var hash = ContentHasher.Sha256Hex(piece);
                if (!chunkIndexes.TryGetValue(hash, out var index))
                {
                    index = manifest.Chunks.Count;
                    chunkIndexes[hash] = index;
                    manifest.Chunks.Add(WriteChunk(outputRoot, hash, piece));
                }

                entry.ChunkIndexes.Add(index);
            }

            manifest.Files.Add(entry);
        }

        var manifestSha = ContentHasher.Sha256Hex(Encoding.UTF8.GetBytes(ManifestCodec.SerializeJson(manifest)));
        var pointer = new LatestPointer
        {
            Commit = commit,
            ManifestKey = launcher
                ? ManifestCodec.LauncherManifestObjectKey(commit, manifestSha)
                : ManifestCodec.ManifestObjectKey(commit, manifestSha),
            ManifestSha256 = manifestSha,
            PublishedUtc = manifest.PublishedUtc
        };
        Write(outputRoot, pointer.ManifestKey, ManifestCodec.SerializeGzip(manifest));
        Write(outputRoot, launcher ? ManifestCodec.LauncherLatestPointerKey : ManifestCodec.LatestPointerKey,
            Encoding.UTF8.GetBytes(ManifestCodec.SerializePointer(pointer)));
        return pointer;
    }

    /// <summary>Stored Brotli-compressed when that is smaller, which the manifest marks with "z".</summary>
    private static ChunkEntry WriteChunk(string outputRoot, string hash, byte[] piece)
    {
        using var packed = new MemoryStream();
        using (var brotli = new BrotliStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            brotli.Write(piece);
        }

        var compressed = packed.Length < piece.Length;
        Write(outputRoot, ChunkKey.ObjectKey(hash), compressed ? packed.ToArray() : piece);
        return new ChunkEntry
        {
            Hash = hash,
            UncompressedLength = piece.Length,
            StoredLength = compressed ? (int)packed.Length : null
        };
    }

    private static void Write(string outputRoot, string key, byte[] bytes)
    {
        var path = PatchPaths.CombineInstall(outputRoot, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
