using PatchServer;
using QuanoFen.Patching;

namespace GameLauncher.Tests;

/// <summary>Test data: folders of files, published through the patch server stand-in.</summary>
internal static class TestRelease
{
    /// <summary>Publishes the files in chunks of the given size; returns the manifest and the published folder.</summary>
    public static (PatchManifest Manifest, string Published) Make(int chunkSize, params (string Path, string Text)[] files)
    {
        var source = NewFolder();
        WriteFiles(source, files);
        var published = NewFolder();
        var pointer = ReleasePublisher.Publish(source, published, "test", chunkSize);
        return (ManifestCodec.DeserializeGzip(File.ReadAllBytes(Path.Combine(published, pointer.ManifestKey))), published);
    }

    public static byte[] Blob(string published, string hash) =>
        File.ReadAllBytes(Path.Combine(published, ChunkKey.ObjectKey(hash)));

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
