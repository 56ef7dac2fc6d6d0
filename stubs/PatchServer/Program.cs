// Stand-in for the launcher's patch server, to run on localhost:
//   dotnet run --project stubs/PatchServer -- --root <served folder> [--publish <install-root folder> --commit <id>]
// publishes the folder as the latest client release into the served folder, then serves it at
// --url (default http://127.0.0.1:5080), the address appsettings.json names.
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
    Console.WriteLine($"Published {source} as client release {pointer.Commit}.");
}

var app = await PatchFileServer.StartAsync(root, options.GetValueOrDefault("url", "http://127.0.0.1:5080"));
Console.WriteLine($"Serving {Path.GetFullPath(root)} at {PatchFileServer.BaseUrl(app)}");
await app.WaitForShutdownAsync();
