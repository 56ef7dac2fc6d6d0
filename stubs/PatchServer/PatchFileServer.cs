// Stand-in for the patch server's file hosting: serves a folder as static files over HTTP, with
// HEAD, Range and ETag, as ASP.NET's static files give them.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;

namespace PatchServer;

public static class PatchFileServer
{
    /// <summary>Starts serving <paramref name="root"/>; port 0 in the URL takes a free port.</summary>
    public static async Task<WebApplication> StartAsync(string root, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        Directory.CreateDirectory(root);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
            ServeUnknownFileTypes = true
        });
        await app.StartAsync();
        return app;
    }

    public static string BaseUrl(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
}
