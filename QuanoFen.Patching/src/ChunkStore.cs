namespace QuanoFen.Patching;

/// <summary>
/// A folder of chunk blobs named by hash, holding the stored bytes exactly as downloaded
/// (compressed when the manifest marks them so).
/// </summary>
public sealed class ChunkStore
{
    private readonly string folder;

    public ChunkStore(string folder)
    {
        this.folder = folder;
    }

    public bool Contains(string hash) => File.Exists(BlobPath(hash));

    /// <summary>
    /// Written to a temporary name first, so an interrupted write never leaves a blob that
    /// Contains would report as present.
    /// </summary>
    public void Put(string hash, byte[] bytes)
    {
        Directory.CreateDirectory(folder);
        var path = BlobPath(hash);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    public byte[] Read(string hash) => File.ReadAllBytes(BlobPath(hash));

    // CombineInstall keeps a hash from naming a path outside the folder.
    private string BlobPath(string hash) =>
        PatchPaths.CombineInstall(folder, hash.Trim().ToLowerInvariant());
}
