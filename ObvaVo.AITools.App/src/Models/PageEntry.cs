namespace ObvaVo.AITools.App.Models;

/// <summary>One page of the open job: its GUID, display name and source image (null when unresolved).</summary>
public sealed record PageEntry(string Guid, string Name, string? ImagePath);

public static class PageEntryExtensions
{
    /// <summary>
    /// Maps page GUID to source image path. Keys ignore case because the host writes page GUIDs in
    /// either case; pages without an image are left out so callers can treat a miss as "no image".
    /// </summary>
    public static Dictionary<string, string> ToImageMap(this IEnumerable<PageEntry> pages)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var page in pages)
        {
            if (!string.IsNullOrEmpty(page.ImagePath))
            {
                map[page.Guid] = page.ImagePath;
            }
        }

        return map;
    }
}
