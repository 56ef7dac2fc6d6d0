// Stand-in for the launcher's patch server, to run on localhost:
//   dotnet run --project stubs/PatchServer -- --root <served folder> [--publish <install-root folder>
//     --commit <id>] [--no-pointer true] [--launcher <launcher folder> --launcher-commit <id>]
//     [--query-port 27016 --region EU --players 12 --server-version <version, none by default>]
// publishes the folder into the served folder as the latest client release (chunks, manifest,
// pointer) and as the game archive; with --no-pointer the pointer is withdrawn, so the launcher
// installs from the archive. --launcher publishes a launcher folder as the launcher release and
// as the launcher archive. Then serves the folder at --url (default http://127.0.0.1:5080), the
// address appsettings.json names, and answers the game servers' UDP status request on the query
// port that serverList.json names.
using PatchServer;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

var root = options.GetValueOrDefault("root", "patchroot");
if (options.TryGetValue("publish", out var source))
{
    var pointer = ReleasePublisher.Publish(source, root, options.GetValueOrDefault("commit", DateTime.UtcNow.ToString("yyyyMMddHHmmss")));
    ReleasePublisher.PublishArchive(source, root);
    Console.WriteLine($"Published {source} as client release {pointer.Commit} and as {ReleasePublisher.GameArchiveKey}.");
}

if (options.TryGetValue("launcher", out var launcher))
{
    var pointer = ReleasePublisher.Publish(launcher, root, options.GetValueOrDefault("launcher-commit", "1"), launcher: true);
    ReleasePublisher.PublishArchive(launcher, root, ReleasePublisher.LauncherArchiveKey);
    Console.WriteLine($"Published {launcher} as launcher release {pointer.Commit} and as {ReleasePublisher.LauncherArchiveKey}.");
}

if (options.ContainsKey("no-pointer"))
{
    File.Delete(Path.Combine(root, QuanoFen.Patching.ManifestCodec.LatestPointerKey));
}

using var status = new StatusResponder(
    int.Parse(options.GetValueOrDefault("query-port", "27016")),
    options.GetValueOrDefault("region", "EU"),
    int.Parse(options.GetValueOrDefault("players", "12")),
    options.GetValueOrDefault("server-version", string.Empty));
Console.WriteLine($"Answering status requests on UDP 127.0.0.1:{status.Port}");
var app = await PatchFileServer.StartAsync(root, options.GetValueOrDefault("url", "http://127.0.0.1:5080"));
Console.WriteLine($"Serving {Path.GetFullPath(root)} at {PatchFileServer.BaseUrl(app)}");
await app.WaitForShutdownAsync();
