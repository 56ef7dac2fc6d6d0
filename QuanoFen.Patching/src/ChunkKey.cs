namespace QuanoFen.Patching;

public static class ChunkKey
{
    /// <summary>
    /// The patch server's object key for a chunk: the lower-case hash under a folder of its first
    /// two characters, e.g. "chunks/ab/abcdef…".
    /// </summary>
    public static string ObjectKey(string hash)
    {
        var lower = hash.Trim().ToLowerInvariant();
        return $"chunks/{lower[..2]}/{lower}";
    }
}
