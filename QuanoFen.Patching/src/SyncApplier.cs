namespace QuanoFen.Patching;

/// <summary>
/// Carries out a <see cref="SyncPlan"/>: rebuilds every changed file from its chunks, removes the
/// orphans and records the manifest that now describes the folder.
/// </summary>
public static class SyncApplier
{
    public static void Apply(
        SyncPlan plan,
        PatchManifest next,
        string installRoot,
        ChunkStore cache,
        string manifestFileName = PatchPaths.CurrentManifestFileName)
    {
        Directory.CreateDirectory(installRoot);
        var built = new List<(string Target, string Temp)>();
        try
        {
            // Every file is built before any is replaced, so chunks read from install files still
            // see the bytes the plan indexed.
            foreach (var planned in plan.Files)
            {
                if (!planned.Unchanged)
                {
                    var target = PatchPaths.CombineInstall(installRoot, planned.File.Path);
                    built.Add((target, target + ".tmp"));
                    Build(planned, installRoot, cache, target + ".tmp");
                }
            }
        }
        catch
        {
            foreach (var (_, temp) in built)
            {
                File.Delete(temp);
            }

            throw;
        }

        foreach (var (target, temp) in built)
        {
            Replace(target, temp);
        }

        OrphanCleaner.Delete(plan.OrphansToDelete, installRoot);
        PatchPaths.SaveCurrentManifest(installRoot, next, manifestFileName);
    }

    private static void Build(PlannedFile planned, string installRoot, ChunkStore cache, string temp)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
        using (var output = File.Create(temp))
        {
            foreach (var chunk in planned.Chunks)
            {
                output.Write(ReadChunk(chunk, installRoot, cache));
            }
        }

        // A wrong chunk anywhere shows in the whole file's length or hash; the old file stays.
        var file = planned.File;
        if (new FileInfo(temp).Length != file.Length ||
            !string.Equals(ContentHasher.Sha256File(temp), file.Hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Rebuilt file '{file.Path}' does not match the manifest.");
        }
    }

    private static byte[] ReadChunk(PlannedChunk chunk, string installRoot, ChunkStore cache)
    {
        if (chunk.Source == ChunkSourceKind.LocalFile && chunk.Local is not null)
        {
            var buffer = new byte[chunk.Local.Length];
            using var input = File.OpenRead(PatchPaths.CombineInstall(installRoot, chunk.Local.RelativePath));
            input.Position = chunk.Local.Offset;
            input.ReadExactly(buffer);
            return buffer;
        }

        var stored = cache.Read(chunk.Hash);
        return chunk.Compressed ? ChunkCodec.Decompress(stored, chunk.UncompressedLength) : stored;
    }

    /// <summary>
    /// The old file is moved aside first (name.old) because Windows lets a file that a running
    /// program holds open be renamed but not overwritten; the moved copy is deleted when it can be.
    /// </summary>
    public static void Replace(string target, string temp)
    {
        if (File.Exists(target))
        {
            var aside = target + ".old";
            File.Move(target, aside, overwrite: true);
            File.Move(temp, target);
            try
            {
                File.Delete(aside);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still in use; the next update overwrites it.
            }

            return;
        }

        File.Move(temp, target);
    }
}
