/*
 * Tests the QuanoFen.Patching pieces directly, with no server. SyncPlanner and SyncApplier bring a
 * folder from one manifest to another, and LocalChunkIndex accepts only local bytes that match.
 * SyncApplier rejects a chunk whose bytes hash wrong, and PatchPaths, OrphanCleaner and
 * ManifestCodec guard against bad input. TestRelease.Make builds a manifest and its published
 * chunk blobs from in-memory files, and TestRelease.Blob reads a chunk back out of them.
 */
using QuanoFen.Patching;

namespace GameLauncher.Tests;

public class PatchingTests
{
    /// <summary>
    /// Each constant is exactly one chunk at the 16-byte chunk size these tests use.
    /// </summary>
    private const string Aaaa = "aaaaaaaaaaaaaaaa";
    private const string Bbbb = "bbbbbbbbbbbbbbbb";
    private const string Xxxx = "xxxxxxxxxxxxxxxx";

    [Fact]
    public void PlanAndApplyBringAFolderToTheRelease()
    {
        var root = TestRelease.NewFolder();
        (string, string)[] before = [("Client/a.bin", Aaaa + Bbbb), ("Client/b.bin", "unchanged file.."), ("Client/gone.bin", "removed")];
        (string, string)[] after = [("Client/a.bin", Aaaa + Xxxx), ("Client/b.bin", "unchanged file.."), ("Client/sub/c.bin", Xxxx + "tail")];
        TestRelease.WriteFiles(root, before);
        // The before release is saved as the current manifest, as an earlier install would leave
        // it.
        PatchPaths.SaveCurrentManifest(root, TestRelease.Make(16, before).Manifest);
        var (next, published) = TestRelease.Make(16, after);
        var store = new ChunkStore(Path.Combine(TestRelease.NewFolder(), "chunks"));

        // The plan weighs the saved manifest, the next one, the files on disk and the chunk store
        // together.
        var plan = SyncPlanner.Plan(PatchPaths.TryLoadCurrentManifest(root), next, root, store);
        foreach (var chunk in plan.ChunksToFetch)
        {
            // Each chunk the plan asks for is put into the store from the published blobs before
            // Apply runs.
            store.Put(chunk.Hash, TestRelease.Blob(published, chunk.Hash));
        }

        SyncApplier.Apply(plan, next, root, store);

        // Only the chunks that no install file holds are fetched, the shared one once.
        Assert.Equal(new[] { Xxxx, "tail" }.Select(t => ContentHasher.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(t))).Order(),
            plan.ChunksToFetch.Select(c => c.Hash).Order());
        // b.bin's content is identical in both releases, so it is marked unchanged.
        Assert.True(plan.Files.Single(f => f.File.Path == "Client/b.bin").Unchanged);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'));
        // gone.bin is removed and the new sub folder is created. Nothing remains but the release
        // files and the current manifest.
        Assert.Equal(new[] { "Client/a.bin", "Client/b.bin", "Client/sub/c.bin", PatchPaths.CurrentManifestFileName }, files.Order());
        foreach (var (path, text) in after)
        {
            Assert.Equal(text, File.ReadAllText(Path.Combine(root, path)));
        }

        Assert.Equal(next.Files.Count, PatchPaths.TryLoadCurrentManifest(root)!.Files.Count);
    }

    [Fact]
    public void LocalChunksAreTrustedOnlyWhereTheirBytesMatch()
    {
        var root = TestRelease.NewFolder();
        var (manifest, _) = TestRelease.Make(16, ("a.bin", Aaaa + Bbbb));
        // Only the last byte of the second chunk differs on disk.
        TestRelease.WriteFiles(root, ("a.bin", Aaaa + "bbbbbbbbbbbbbbbB"));

        var index = LocalChunkIndex.Build(manifest, manifest, root);

        Assert.True(index.ContainsKey(manifest.Chunks[0].Hash));
        // The second chunk's hash is not indexed, because its bytes on disk no longer match it.
        Assert.False(index.ContainsKey(manifest.Chunks[1].Hash));

        // A file whose chunks all sit in it, but at other offsets, is rebuilt, not kept.
        TestRelease.WriteFiles(root, ("a.bin", Aaaa + Bbbb));
        var swapped = TestRelease.Make(16, ("a.bin", Bbbb + Aaaa)).Manifest;
        var plan = SyncPlanner.Plan(manifest, swapped, root, new ChunkStore(TestRelease.NewFolder()));
        // The two chunks are swapped, so the file is rebuilt, yet nothing is fetched, because both
        // chunks are found locally.
        Assert.False(plan.Files[0].Unchanged);
        Assert.Empty(plan.ChunksToFetch);
    }

    [Fact]
    public void ApplyRefusesAChunkThatDoesNotHashToItsId()
    {
        var root = TestRelease.NewFolder();
        TestRelease.WriteFiles(root, ("a.bin", "old"));
        var (next, _) = TestRelease.Make(16, ("a.bin", Xxxx));
        var store = new ChunkStore(TestRelease.NewFolder());
        // Bytes that don't match the hash are stored under Xxxx's hash.
        store.Put(next.Chunks[0].Hash, System.Text.Encoding.UTF8.GetBytes("yyyyyyyyyyyyyyyy"));
        // A null StoredLength is how WriteChunk marks an uncompressed chunk, so the wrong bytes
        // are read as they are and reach the hash check.
        next.Chunks[0].StoredLength = null;
        var plan = SyncPlanner.Plan(null, next, root, store);

        Assert.Throws<InvalidDataException>(() => SyncApplier.Apply(plan, next, root, store));
        // The failed apply leaves the old file untouched and adds no other file to root.
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.bin")));
        Assert.Single(Directory.GetFiles(root));
    }

    [Fact]
    public void PathsLogsAndPointersAreGuarded()
    {
        // A key that climbs out of the root is rejected.
        Assert.Throws<InvalidDataException>(() => PatchPaths.CombineInstall("/games/root", "../escape.txt"));

        var previous = TestRelease.Make(16, ("Client/crash.dmp", "d"), ("Client/player.log", "l"), ("Client/old.bin", "o")).Manifest;
        // Against an empty manifest only old.bin counts as an orphan; the dump and the log are
        // left alone.
        Assert.Equal(new[] { "Client/old.bin" }, OrphanCleaner.FindOrphans(previous, new PatchManifest()));

        // A pointer that holds only a manifest key is refused.
        Assert.Throws<InvalidDataException>(() => ManifestCodec.DeserializePointer("{\"manifestKey\":\"k\"}"));
    }
}
