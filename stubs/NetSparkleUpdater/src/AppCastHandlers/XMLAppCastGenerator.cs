// Stand-in for NetSparkleUpdater.AppCastHandlers.XMLAppCastGenerator (the NetSparkleUpdater package is not
// served here): only the reading of a Sparkle RSS appcast.
using System.Xml.Linq;

namespace NetSparkleUpdater.AppCastHandlers;

/// <summary>Reads a Sparkle RSS appcast into <see cref="AppCastItem"/>s.</summary>
public class XMLAppCastGenerator
{
    private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

    /// <summary>
    /// Each &lt;item&gt; becomes one AppCastItem. The version is the item's sparkle:version element or,
    /// failing that, its enclosure's sparkle:version attribute; a length that is missing or not a number
    /// counts as 0 (unknown).
    /// </summary>
    public AppCast DeserializeAppCast(string appCastString)
    {
        var appCast = new AppCast();
        if (string.IsNullOrWhiteSpace(appCastString))
            return appCast;

        foreach (var item in XDocument.Parse(appCastString).Descendants("item"))
        {
            var enclosure = item.Element("enclosure") ?? item.Element(SparkleNamespace + "enclosure");
            var version = item.Element(SparkleNamespace + "version")?.Value;
            if (string.IsNullOrWhiteSpace(version))
                version = enclosure?.Attribute(SparkleNamespace + "version")?.Value;

            appCast.Items.Add(new AppCastItem
            {
                Version = version?.Trim() ?? string.Empty,
                DownloadLink = enclosure?.Attribute("url")?.Value ?? string.Empty,
                UpdateSize = long.TryParse(enclosure?.Attribute("length")?.Value, out var size) ? size : 0,
            });
        }
        return appCast;
    }
}
