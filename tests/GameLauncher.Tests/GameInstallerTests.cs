/*
 * Tests the chunked install, update, repair and pause paths of GameInstaller against releases that
 * ReleasePublisher writes and PatchFileServer serves. It also tests PatchClient's mirror fallback
 * and manifest hash check, UpdateChecker.NeedsUpdate and PlayLaunchGate.GetPrimaryAction. Most
 * tests publish with a 16-byte chunk size, so Body splits into one chunk per part and chunk
 * requests can be counted exactly. RecordingHandler sits between the launcher's HttpClient and the
 * server: it records request paths and Range headers, calls back on each chunk request and can
 * fake HEAD lengths. NewInstaller is shared with ArchiveInstallTests.
 */
using System.Net.Http;
using GameLauncher.Services;
using PatchServer;
using QuanoFen.Patching;

namespace GameLauncher.Tests;

public class GameInstallerTests
{
    /// <summary>
    /// Eight parts of 16 characters each, such as "part 00 of data.", for 128 in all. With
    /// chunkSize 16 each part is its own distinct chunk, so editing one part changes exactly one
    /// chunk.
    /// </summary>
    private static readonly string Body = string.Concat(Enumerable.Range(0, 8).Select(i => $"part {i:D2} of data."));

    /// <summary>Records the paths the launcher asks the patch server for.</summary>
    internal sealed class RecordingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        public List<string> Paths { get; } = new();

        public Action<int>? OnChunkRequest { get; set; }

        public string? LastRange { get; private set; }

        /// <summary>When set, HEAD answers claim this length.</summary>
        public long? HeadLength { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The lock keeps the list add, the LastRange write and the count handed to the
            // callback together when requests overlap.
            lock (Paths)
            {
                Paths.Add(request.RequestUri!.AbsolutePath);
                // This is overwritten on every request, so it is null after any request that has
                // no Range header.
                LastRange = request.Headers.Range?.ToString();
                // The count includes the current request, so a callback that checks for 4 fires as
                // the fourth chunk is asked for.
                OnChunkRequest?.Invoke(Paths.Count(p => p.StartsWith("/chunks/")));
            }

            var response = await base.SendAsync(request, token);
            // Only HEAD responses are altered; GET responses come from the server unchanged.
            if (HeadLength is not null && request.Method == HttpMethod.Head)
            {
                response.Content.Headers.ContentLength = HeadLength;
            }

            return response;
        }
    }

    /// <summary>Wired as MainWindow wires it.</summary>
    internal static GameInstaller NewInstaller(string baseUrl, string root, HttpMessageHandler handler)
    {
        // One HttpClient serves both the patch client and the archive downloader, so the handler
        // sees chunk, manifest and archive requests alike. The null third PatchClient argument is
        // the mirror slot, so there is no mirror here.
        var httpClient = new HttpClient(handler);
        var patchClient = new PatchClient(httpClient, baseUrl, null);
        // The archive URL points at the key that PublishArchive writes, which ArchiveInstallTests
        // relies on.
        var settings = new LauncherSettings { DiskSafetyMarginBytes = 0, GameArchiveUrl = baseUrl + "/" + ReleasePublisher.GameArchiveKey };
        return new GameInstaller(new UpdateChecker(patchClient), patchClient, new ChunkDownloader(patchClient, 1),
            new ArchiveDownloader(httpClient), root, settings);
    }

    [Fact]
    public async Task InstallsThenUpdatesAGamePublishedByTheStandIn()
    {
        var source = TestRelease.NewFolder();
        TestRelease.WriteFiles(source, ("Client/Game.exe", Body), ("Client/old.txt", "removed later"));
        var served = TestRelease.NewFolder();
        // Game.exe's 128 bytes make eight chunks, and old.txt's 13 bytes make one.
        ReleasePublisher.Publish(source, served, "c1", chunkSize: 16);
        await using var server = await PatchFileServer.StartAsync(served);
        var games = TestRelease.NewFolder();
        // Resolved as MainWindow resolves it from AppContext.BaseDirectory, which ends in a separator.
        var root = new InstallPathResolver(Path.Combine(games, InstallPathResolver.DefaultLauncherFolderName) + Path.DirectorySeparatorChar).InstallRoot;
        // The install root resolves to the folder that holds the launcher folder.
        Assert.Equal(games, root);
        var handler = new RecordingHandler();
        var installer = NewInstaller(PatchFileServer.BaseUrl(server), root, handler);

        await installer.InstallAsync(false, false, _ => { }, null, CancellationToken.None);

        Assert.Equal(Body, File.ReadAllText(Path.Combine(root, "Client/Game.exe")));
        Assert.True(File.Exists(Path.Combine(root, PatchPaths.CurrentManifestFileName)));
        Assert.Equal("c1", installer.StateStore.Load().Commit);

        // Only part 03 changes, so only one of Game.exe's eight chunks is new.
        TestRelease.WriteFiles(source, ("Client/Game.exe", Body.Replace("part 03", "PART 03")));
        File.Delete(Path.Combine(source, "Client/old.txt"));
        var pointer = ReleasePublisher.Publish(source, served, "c2", chunkSize: 16);
        // Clearing the list makes the asserts below count only the update's requests.
        handler.Paths.Clear();
        var statuses = new List<LauncherStatus>();

        await installer.InstallAsync(true, false, statuses.Add, null, CancellationToken.None);

        Assert.Equal(Body.Replace("part 03", "PART 03"), File.ReadAllText(Path.Combine(root, "Client/Game.exe")));
        Assert.False(File.Exists(Path.Combine(root, "Client/old.txt")));
        // There is exactly one chunk request, for the new part 03; the seven unchanged chunks are
        // not fetched again.
        Assert.Single(handler.Paths, p => p.StartsWith("/chunks/"));
        // An update reports DownloadingUpdate and then Updating, and no other status.
        Assert.Equal(new[] { LauncherStatus.DownloadingUpdate, LauncherStatus.Updating }, statuses);
        // The saved state takes the new manifest hash carried by the pointer that Publish
        // returned.
        Assert.Equal(pointer.ManifestSha256, installer.StateStore.Load().ManifestSha256);
        // The chunk store folder is gone once the update has completed.
        Assert.False(Directory.Exists(Path.Combine(root, GameInstaller.ChunkStoreFolderName)));
    }

    [Fact]
    public async Task ValidateFindsDamagedAndMissingFilesAndRepairRestoresThem()
    {
        var source = TestRelease.NewFolder();
        TestRelease.WriteFiles(source, ("Client/Game.exe", Body), ("Client/data.txt", "level data"));
        var served = TestRelease.NewFolder();
        ReleasePublisher.Publish(source, served, "c1", chunkSize: 16);
        await using var server = await PatchFileServer.StartAsync(served);
        var root = TestRelease.NewFolder();
        var installer = NewInstaller(PatchFileServer.BaseUrl(server), root, new RecordingHandler());
        await installer.InstallAsync(false, false, _ => { }, null, CancellationToken.None);
        TestRelease.WriteFiles(root, ("Client/Game.exe", Body.Replace("part 05", "PART 05")));
        File.Delete(Path.Combine(root, "Client/data.txt"));

        var damaged = new FileValidator().Validate(root, "Client", "Game.exe");

        Assert.False(damaged.IsValid);
        // Both lists are sorted before comparing, so the order in which Validate reports problems
        // doesn't matter.
        Assert.Equal(new[] { "Hash mismatch: Client/Game.exe", "Missing: Client/data.txt" }, damaged.Problems.Order());

        // forceVerify makes the installer check the files on disk, which restores both files even
        // though the commit is unchanged.
        await installer.InstallAsync(isUpdate: true, forceVerify: true, _ => { }, null, CancellationToken.None);

        Assert.True(new FileValidator().Validate(root, "Client", "Game.exe").IsValid);
        Assert.Equal(Body, File.ReadAllText(Path.Combine(root, "Client/Game.exe")));
        Assert.Equal("level data", File.ReadAllText(Path.Combine(root, "Client/data.txt")));
    }

    [Fact]
    public async Task PatchClientFallsBackToTheMirrorAndRefusesAManifestOfAnotherHash()
    {
        var source = TestRelease.NewFolder();
        TestRelease.WriteFiles(source, ("Client/Game.exe", Body));
        var served = TestRelease.NewFolder();
        ReleasePublisher.Publish(source, served, "c1");
        await using var server = await PatchFileServer.StartAsync(served);
        var mirror = PatchFileServer.BaseUrl(server);
        // The primary URL points at a path that serves nothing, so the pointer request has to fall
        // back to the mirror given as the third argument.
        var client = new PatchClient(new HttpClient(), mirror + "/missing", mirror);

        var pointer = await client.FetchLatestAsync(CancellationToken.None);

        Assert.Equal("c1", pointer.Commit);
        Assert.Equal(mirror, client.ActiveBaseUrl);
        // A hash that doesn't match the served manifest makes FetchManifestAsync refuse it.
        pointer.ManifestSha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.FetchManifestAsync(pointer, CancellationToken.None));
    }

    [Fact]
    public void NeedsUpdateComparesManifestHashesThenCommits()
    {
        var checker = new UpdateChecker(new PatchClient(new HttpClient(), "http://localhost", null));
        var remote = new LatestPointer { Commit = "c2", ManifestSha256 = "AB" };

        // Hashes equal apart from case still need an update when the game isn't installed.
        Assert.True(checker.NeedsUpdate(new InstallState { ManifestSha256 = "ab" }, remote, gameInstalled: false));
        // With the game installed, hashes that differ only in case mean no update.
        Assert.False(checker.NeedsUpdate(new InstallState { ManifestSha256 = "ab", Commit = "c1" }, remote, true));
        // Different hashes need an update even when the commits match.
        Assert.True(checker.NeedsUpdate(new InstallState { ManifestSha256 = "cd", Commit = "c2" }, remote, true));
        // With no remote hash, the decision falls back to comparing commits, as the next three
        // asserts show.
        remote.ManifestSha256 = string.Empty;
        Assert.True(checker.NeedsUpdate(new InstallState { ManifestSha256 = "ab" }, remote, true));
        Assert.False(checker.NeedsUpdate(new InstallState { Commit = "c2" }, remote, true));
        Assert.True(checker.NeedsUpdate(new InstallState { Commit = "c1" }, remote, true));
    }

    [Fact]
    public void PrimaryButtonFollowsTheLauncherStatus()
    {
        // Paused maps to Resume and Failed to Retry. UpdateAvailable and Ready map to Install
        // while the game is missing; UpdateAvailable maps to Update once it is installed.
        Assert.Equal(PrimaryAction.Resume, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Paused, true, false));
        Assert.Equal(PrimaryAction.Retry, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Failed, true, false));
        Assert.Equal(PrimaryAction.Install, PlayLaunchGate.GetPrimaryAction(LauncherStatus.UpdateAvailable, false, false));
        Assert.Equal(PrimaryAction.Update, PlayLaunchGate.GetPrimaryAction(LauncherStatus.UpdateAvailable, true, false));
        Assert.Equal(PrimaryAction.Play, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Started, true, false));
        Assert.Equal(PrimaryAction.Install, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Ready, false, false));
        Assert.Equal(PrimaryAction.None, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Disabled, false, false));
        // Every busy status leaves no primary action.
        foreach (var busy in new[] { LauncherStatus.DownloadingGame, LauncherStatus.Installing, LauncherStatus.Updating,
                     LauncherStatus.Extracting, LauncherStatus.Launching, LauncherStatus.UpdatingLauncher })
        {
            Assert.Equal(PrimaryAction.None, PlayLaunchGate.GetPrimaryAction(busy, true, false));
        }
    }

    [Fact]
    public async Task APausedDownloadResumesFetchingOnlyWhatWasMissing()
    {
        var source = TestRelease.NewFolder();
        TestRelease.WriteFiles(source, ("Client/Game.exe", Body));
        var served = TestRelease.NewFolder();
        ReleasePublisher.Publish(source, served, "c1", chunkSize: 16);
        await using var server = await PatchFileServer.StartAsync(served);
        var root = TestRelease.NewFolder();
        var pause = new CancellationTokenSource();
        // Cancelling on the fourth chunk request stands for the user pressing pause partway
        // through the eight chunks.
        var handler = new RecordingHandler { OnChunkRequest = count => { if (count == 4) pause.Cancel(); } };
        var installer = NewInstaller(PatchFileServer.BaseUrl(server), root, handler);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.InstallAsync(false, false, _ => { }, null, pause.Token));

        var record = installer.ProgressStore.Load();
        Assert.True(record.IsPaused);
        Assert.Equal(DownloadResumeKind.Chunk, DownloadPauseResume.GetResumeKind(record));
        var stored = Directory.GetFiles(Path.Combine(root, GameInstaller.ChunkStoreFolderName)).Length;
        // Between 1 and 7 chunk files sit in the store, since cancellation comes at the fourth
        // request and how many chunks finished before it may vary.
        Assert.InRange(stored, 1, 7);
        handler.OnChunkRequest = null;
        handler.Paths.Clear();

        await installer.InstallAsync(record.IsUpdate, false, _ => { }, null, CancellationToken.None);

        // Only the missing chunks are fetched: with 3 stored, for example, there are 5 chunk
        // requests.
        Assert.Equal(8 - stored, handler.Paths.Count(p => p.StartsWith("/chunks/")));
        Assert.Equal(Body, File.ReadAllText(Path.Combine(root, "Client/Game.exe")));
        Assert.False(DownloadPauseResume.HasResumableWork(installer.ProgressStore.Load()));
        // A saved byte count with an ETag marks a zip download rather than a chunk download.
        installer.ProgressStore.Save(totalRead: 100, isPaused: true, pendingRemoteEtag: "\"etag\"");
        Assert.Equal(DownloadResumeKind.Zip, DownloadPauseResume.GetResumeKind(installer.ProgressStore.Load()));
    }
}
