/*
 * Tests the install path that uses the game archive instead of chunks. Each test publishes only a
 * zip through ReleasePublisher.PublishArchive, serves it with PatchFileServer and drives a
 * GameInstaller wired by GameInstallerTests.NewInstaller. The first test checks a full install
 * when no pointer exists. The second checks when a saved partial download is resumed with a Range
 * request, restarted from zero, or failed. RecordingHandler exposes the Range header of the last
 * request and can fake HEAD lengths.
 */
using GameLauncher.Services;
using PatchServer;

namespace GameLauncher.Tests;

public class ArchiveInstallTests
{
    /// <summary>
    /// Builds a 20000-character body: 4000 values, each below 10007, so each one is written as
    /// exactly five hex digits.
    /// </summary>
    private static readonly string Body = string.Concat(Enumerable.Range(0, 4000).Select(i => $"{i * 7919 % 10007:X5}"));

    /// <summary>
    /// Only the zip is published, with no pointer or manifest, so the installer has nothing to go
    /// on but the archive. The second value is the zip's path on disk, which the resume test cuts
    /// into partial copies.
    /// </summary>
    private static async Task<(Microsoft.AspNetCore.Builder.WebApplication Server, string Archive)> ServeArchiveAsync()
    {
        var source = TestRelease.NewFolder();
        TestRelease.WriteFiles(source, ("Client/Game.exe", Body), ("Client/Data/level.txt", "level"));
        var served = TestRelease.NewFolder();
        ReleasePublisher.PublishArchive(source, served);
        return (await PatchFileServer.StartAsync(served), Path.Combine(served, ReleasePublisher.GameArchiveKey));
    }

    [Fact]
    public async Task WithoutAPointerTheGameIsInstalledFromTheArchive()
    {
        var (server, _) = await ServeArchiveAsync();
        // Binding the server to an await using stops it when the test ends.
        await using var _server = server;
        var root = TestRelease.NewFolder();
        var installer = GameInstallerTests.NewInstaller(PatchFileServer.BaseUrl(server), root, new GameInstallerTests.RecordingHandler());

        var state = await installer.InstallAsync(false, false, _ => { }, null, CancellationToken.None);

        Assert.Equal(Body, File.ReadAllText(Path.Combine(root, "Client/Game.exe")));
        Assert.Equal("level", File.ReadAllText(Path.Combine(root, "Client/Data/level.txt")));
        Assert.NotEmpty(state.RemoteEtag);
        Assert.Equal(state.RemoteEtag, installer.StateStore.Load().RemoteEtag);
        // The zip holds a wrapper folder named after the source folder, yet Client sits directly
        // in root, so the installer drops that wrapper. The downloaded zip is not left behind
        // either: only the progress and state files remain beside Client.
        Assert.Equal(new[] { "Client", GameInstaller.DownloadProgressFileName, GameInstaller.InstallStateFileName },
            Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());
        // The stored ETag equals the server's, so no archive update is reported.
        Assert.False(await installer.NeedsArchiveUpdateAsync(gameInstalled: true, CancellationToken.None));
    }

    [Fact]
    public async Task AnInterruptedArchiveResumesOnlyWhileItsETagHolds()
    {
        var (server, archive) = await ServeArchiveAsync();
        await using var _server = server;
        var root = TestRelease.NewFolder();
        var handler = new GameInstallerTests.RecordingHandler();
        var installer = GameInstallerTests.NewInstaller(PatchFileServer.BaseUrl(server), root, handler);
        // A separate HttpClient reads the ETag, so this request never passes through the handler
        // or lands in its records.
        var etag = (await new ArchiveDownloader(new HttpClient()).FetchRemoteArchiveInfoAsync(
            PatchFileServer.BaseUrl(server) + "/" + ReleasePublisher.GameArchiveKey, CancellationToken.None)).ETag;
        var bytes = File.ReadAllBytes(archive);
        var partial = Path.Combine(root, GameInstaller.ArchiveFileName);

        // A 1000-byte partial file plus a paused record of 1000 bytes under the current ETag makes
        // the installer ask only for the rest, as the Range check shows.
        File.WriteAllBytes(partial, bytes[..1000]);
        installer.ProgressStore.Save(1000, isPaused: true, etag);
        await installer.InstallFromArchiveAsync(false, _ => { }, null, CancellationToken.None);
        Assert.Equal("bytes=1000-", handler.LastRange);
        Assert.Equal(Body, File.ReadAllText(Path.Combine(root, "Client/Game.exe")));

        // The partial file is the same, but the saved ETag is not one the server gives, so the
        // whole archive is fetched again with no Range header.
        File.WriteAllBytes(partial, bytes[..1000]);
        installer.ProgressStore.Save(1000, isPaused: true, "\"changed\"");
        await installer.InstallFromArchiveAsync(false, _ => { }, null, CancellationToken.None);
        Assert.Null(handler.LastRange);

        // A saved count with no partial file left starts the download over.
        installer.ProgressStore.Save(1000, isPaused: true, etag);
        await installer.InstallFromArchiveAsync(false, _ => { }, null, CancellationToken.None);
        Assert.Null(handler.LastRange);
        Assert.Equal(Body, File.ReadAllText(Path.Combine(root, "Client/Game.exe")));

        // The server's file is shorter than HEAD claims, so the ranged request gets 416.
        handler.HeadLength = bytes.Length + 1000;
        // HEAD claims bytes.Length + 1000, while the partial file and the saved count are
        // bytes.Length + 10. The ranged request therefore starts at bytes.Length + 10, past the
        // real end of the file.
        File.WriteAllBytes(partial, [.. bytes, .. new byte[10]]);
        installer.ProgressStore.Save(bytes.Length + 10, isPaused: true, etag);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => installer.InstallFromArchiveAsync(false, _ => { }, null, CancellationToken.None));
        // The user message starts with the resume failure text, and the partial file is deleted so
        // the next attempt starts over.
        Assert.StartsWith("Download resume failed", DownloadExceptionHelper.GetUserMessage(error, installer.CompleteArchiveKept));
        Assert.False(File.Exists(partial));
    }
}
