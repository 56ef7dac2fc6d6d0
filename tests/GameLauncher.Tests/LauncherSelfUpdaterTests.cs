/*
 * Tests LauncherSelfUpdater in its two update modes. With a launcher pointer it applies that
 * release's manifest and chunks into the launcher folder. Without one it downloads the launcher
 * archive and compares its ETag with the stored one. Each test publishes with ReleasePublisher,
 * serves the folder through PatchFileServer, then checks the launcher folder's files and
 * LauncherInstallStateStore.
 */
using GameLauncher.Services;
using PatchServer;
using QuanoFen.Patching;

namespace GameLauncher.Tests;

public class LauncherSelfUpdaterTests
{
    /// <summary>Wired as MainWindow wires it.</summary>
    private static LauncherSelfUpdater NewUpdater(string baseUrl, string launcherFolder)
    {
        // No RecordingHandler is used here, so requests go straight to the server.
        var httpClient = new HttpClient();
        var patchClient = new PatchClient(httpClient, baseUrl, null);
        return new LauncherSelfUpdater(patchClient, new ArchiveDownloader(httpClient), new ChunkDownloader(patchClient, 1),
            baseUrl + "/" + ReleasePublisher.LauncherArchiveKey, launcherFolder, "GameLauncher.exe");
    }

    [Fact]
    public async Task ALauncherOneReleaseBehindIsBroughtToThePublishedRelease()
    {
        var release = TestRelease.NewFolder();
        TestRelease.WriteFiles(release, ("GameLauncher.exe", "launcher v1"), ("Library.dll", "library"));
        var served = TestRelease.NewFolder();
        var first = ReleasePublisher.Publish(release, served, "v1", launcher: true);
        await using var server = await PatchFileServer.StartAsync(served);
        var launcherFolder = TestRelease.NewFolder();
        // This file is in the launcher folder before any apply and is listed by no release.
        TestRelease.WriteFiles(launcherFolder, ("userNotes.txt", "kept"));
        var updater = NewUpdater(PatchFileServer.BaseUrl(server), launcherFolder);
        // Applying v1 first leaves the folder exactly one release behind once v2 is published.
        await updater.ApplyReleaseAsync(first, null, CancellationToken.None);
        TestRelease.WriteFiles(release, ("GameLauncher.exe", "launcher v2"));
        // Republishing into the same served folder overwrites the launcher pointer. Library.dll's
        // bytes are unchanged, so its chunk keeps the same hash key.
        ReleasePublisher.Publish(release, served, "v2", launcher: true);
        var store = new LauncherInstallStateStore(launcherFolder);

        var latest = await updater.TryFetchLatestPointerAsync(CancellationToken.None);
        Assert.True(updater.NeedsUpdate(store.Load(), latest!));
        await updater.ApplyReleaseAsync(latest!, null, CancellationToken.None);

        Assert.Equal("launcher v2", File.ReadAllText(Path.Combine(launcherFolder, "GameLauncher.exe")));
        Assert.Equal("library", File.ReadAllText(Path.Combine(launcherFolder, "Library.dll")));
        // The user file survives because no manifest ever listed it.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(launcherFolder, "userNotes.txt")));
        Assert.Equal("v2", PatchPaths.TryLoadCurrentManifest(launcherFolder, PatchPaths.LauncherManifestFileName)!.Commit);
        Assert.Equal("v2", store.Load().Commit);
        // Fetching the pointer again after the apply finds nothing newer.
        Assert.False(updater.NeedsUpdate(store.Load(), (await updater.TryFetchLatestPointerAsync(CancellationToken.None))!));
    }

    [Fact]
    public async Task WithoutAPointerTheLauncherArchiveIsAppliedWhenItsETagChanges()
    {
        var release = TestRelease.NewFolder();
        TestRelease.WriteFiles(release, ("GameLauncher.exe", "launcher v2"), ("runtimes/native.so", "native"));
        var served = TestRelease.NewFolder();
        ReleasePublisher.PublishArchive(release, served, ReleasePublisher.LauncherArchiveKey);
        await using var server = await PatchFileServer.StartAsync(served);
        var launcherFolder = TestRelease.NewFolder();
        TestRelease.WriteFiles(launcherFolder, ("GameLauncher.exe", "launcher v1"));
        var updater = NewUpdater(PatchFileServer.BaseUrl(server), launcherFolder);
        var store = new LauncherInstallStateStore(launcherFolder);

        // Only the archive was published, so there is no pointer to find.
        Assert.Null(await updater.TryFetchLatestPointerAsync(CancellationToken.None));
        var remote = await updater.FetchRemoteArchiveInfoAsync();
        // On a fresh launcher folder the remote archive counts as an update.
        Assert.True(updater.NeedsUpdate(store.Load(), remote));
        await updater.ApplyArchiveAsync(remote, null, CancellationToken.None);

        Assert.Equal("launcher v2", File.ReadAllText(Path.Combine(launcherFolder, "GameLauncher.exe")));
        // A nested path comes out at the same relative place, with the zip's wrapper folder
        // removed.
        Assert.Equal("native", File.ReadAllText(Path.Combine(launcherFolder, "runtimes/native.so")));
        Assert.False(updater.NeedsUpdate(store.Load(), remote));
        // A remote info with no ETag asks for no update, even against a stored ETag.
        Assert.False(updater.NeedsUpdate(new InstallState { RemoteEtag = "\"old\"" }, new RemoteArchiveInfo()));
    }
}
