using System.IO.Compression;
using System.Text;
using QuanoFen.Patching;

namespace GameLauncher.Tests;

/// <summary>Cuts files into chunks of a fixed size, Brotli-compressing each when that is smaller.</summary>
internal static class TestRelease
{
    public static (PatchManifest Manifest, Dictionary<string, byte[]> Blobs) Make(int chunkSize, params (string Path, string Text)[] files)
    {
        var manifest = new PatchManifest { Commit = "test" };
        var blobs = new Dictionary<string, byte[]>();
        foreach (var (path, text) in files)
        {
            var data = Encoding.UTF8.GetBytes(text);
            var entry = new FileEntry { Path = path, Length = data.Length, Hash = ContentHasher.Sha256Hex(data) };
            for (var offset = 0; offset < data.Length; offset += chunkSize)
            {
                var piece = data[offset..Math.Min(data.Length, offset + chunkSize)];
                var hash = ContentHasher.Sha256Hex(piece);
                var index = manifest.Chunks.FindIndex(c => c.Hash == hash);
                if (index < 0)
                {
                    var packed = new MemoryStream();
                    using (var brotli = new BrotliStream(packed, CompressionLevel.Optimal, leaveOpen: true))
                    {
                        brotli.Write(piece);
                    }

                    var compressed = packed.Length < piece.Length;
                    blobs[hash] = compressed ? packed.ToArray() : piece;
                    manifest.Chunks.Add(new ChunkEntry { Hash = hash, UncompressedLength = piece.Length, StoredLength = compressed ? (int)packed.Length : null });
                    index = manifest.Chunks.Count - 1;
                }

                entry.ChunkIndexes.Add(index);
            }

            manifest.Files.Add(entry);
        }

        return (manifest, blobs);
    }

    public static void WriteFiles(string root, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "gl-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
