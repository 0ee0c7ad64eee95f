// Stand-in for the plugin's update service: a NetSparkle (Sparkle RSS) appcast built from the
// installers in a folder it serves, and the address of the subscription upgrade page.
// Folder: setting UpdateFeed:Folder (e.g. --UpdateFeed:Folder=/path), else update-feed/ under the
// content root; it is read on every request. An installer named <name>-<version>.exe or .msi
// (e.g. ObvaVoAITools-1.4.0.exe, ObvaVoAITools-1.5.0-beta.1.msi) becomes one item whose length is the
// file's. No sparkle:signature is written: in a real feed it holds the publisher's signature, which the
// app does not read (it trusts an installer by its Authenticode signature at install).
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StubServices;

public static class UpdateFeedEndpoints
{
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly Regex InstallerName = new(@"^.+?-(?<version>\d+(\.\d+)*(-[0-9A-Za-z.-]+)?)\.(exe|msi)$", RegexOptions.IgnoreCase);

    public static void MapUpdateFeed(this WebApplication app)
    {
        string Folder() => app.Configuration["UpdateFeed:Folder"] is { Length: > 0 } folder
            ? folder
            : Path.Combine(app.Environment.ContentRootPath, "update-feed");

        app.MapGet("updates/appcast.xml", (HttpRequest request) =>
        {
            var baseUrl = $"{request.Scheme}://{request.Host}/updates/files/";
            var folder = Folder();
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
            var items = files
                .Select(path => (path, match: InstallerName.Match(Path.GetFileName(path))))
                .Where(f => f.match.Success)
                .Select(f => Item(f.path, f.match.Groups["version"].Value, baseUrl));
            var rss = new XDocument(new XElement("rss",
                new XAttribute("version", "2.0"),
                new XAttribute(XNamespace.Xmlns + "sparkle", Sparkle),
                new XElement("channel", new XElement("title", "ObvaVo AI Tools"), items)));
            return Results.Text(rss.ToString(), "application/xml");
        });

        app.MapGet("updates/files/{name}", (string name) =>
        {
            var path = Path.Combine(Folder(), name);
            return Path.GetFileName(name) == name && File.Exists(path)
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: false)
                : Results.NotFound();
        });

        app.MapGet("updates/upgrade-url", (HttpRequest request) =>
            Results.Json(new Dictionary<string, string> { ["upgrade_url"] = $"{request.Scheme}://{request.Host}/updates/upgrade" }));

        app.MapGet("updates/upgrade", () => Results.Content(
            "<!DOCTYPE html><html><body><h1>Upgrade your subscription</h1><p>Update service stand-in: no purchase is possible here.</p></body></html>",
            "text/html"));
    }

    private static XElement Item(string path, string version, string baseUrl)
    {
        return new XElement("item",
            new XElement("title", $"Version {version}"),
            new XElement(Sparkle + "version", version),
            new XElement("enclosure",
                new XAttribute("url", baseUrl + Uri.EscapeDataString(Path.GetFileName(path))),
                new XAttribute("length", new FileInfo(path).Length),
                new XAttribute("type", "application/octet-stream")));
    }
}
