// Stand-in for the launcher's servers, which can't be had here: the launcher update host, the
// news feeds, the client download host, the CDN and the patch service. It serves the files of a
// folder on 127.0.0.1 and answers the patch service's POST from the manifests found there.
//
//   dotnet run --project stubs/LauncherServers -- [folder] [url]
//
// The folder defaults to the www folder shipped beside this file, the url to http://127.0.0.1:5180,
// the address that src/appsettings.json names.
using System.Xml.Linq;
using Microsoft.Extensions.FileProviders;

var root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "www"));
var url = args.Length > 1 ? args[1] : "http://127.0.0.1:5180";

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(url);
var app = builder.Build();

// GET with Range requests, HEAD with Content-Length and 404 for a missing file, for files of any
// type (manifests, client files, zips).
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});

// The patch service. The request's WoW record names the locale as its component; the answer is a
// record for that program and component whose value is "{config address};;{config id};{release
// channel}", from the first manifest wow-{channel}-{configId}.mfil in the folder. The config
// document is the config.xml beside that manifest. With no manifest there is no record.
app.MapPost("/patch", async (HttpRequest request) =>
{
    var patchRequest = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
    var wowRecord = patchRequest.Descendants("record").First(r => r.Attribute("program")?.Value == "WoW");
    var answer = new XElement("patch");

    var manifest = Directory.EnumerateFiles(root, "wow-*-*.mfil", SearchOption.AllDirectories).Order().FirstOrDefault();
    if (manifest != null)
    {
        // "wow-{channel}-{configId}" splits into "wow", the channel and the config id.
        var nameParts = Path.GetFileNameWithoutExtension(manifest).Split('-', 3);
        var configPath = Path.Combine(Path.GetDirectoryName(manifest)!, "config.xml");
        var configUrl = $"{request.Scheme}://{request.Host}/{Path.GetRelativePath(root, configPath).Replace('\\', '/')}";
        answer.Add(new XElement("record",
            new XAttribute("program", wowRecord.Attribute("program")!.Value),
            new XAttribute("component", wowRecord.Attribute("component")?.Value ?? ""),
            $"{configUrl};;{nameParts[2]};{nameParts[1]}"));
    }

    return Results.Content(answer.ToString(), "text/xml");
});

app.Run();
