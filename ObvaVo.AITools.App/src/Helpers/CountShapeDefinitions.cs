/*
 * Builds outline point lists for count shapes and highlighter shapes and serializes them into a
 * <Points> XML string; it also supplies shape display names, a helper that adds a name to a
 * newline-separated list, and a lookup from item names to folders. Each shape method picks a
 * generator (Rect, Ellipse, RegularPolygon, Star, PlusCross) or a literal vertex list and passes
 * it to ToXml, which formats every coordinate through Fmt. The class holds only static readonly
 * lookups, so its methods can be called in any order.
 */
using System.Globalization;
using System.Text;
using ObvaVo.AITools.App.ViewModels;
using BelveRia.SDK.Models.Common;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Geometry and metadata for AutoCount's shape candidates (ObvaVo counts
/// these as counting shapes with a normalized 0..1 point list).
/// </summary>
internal static class CountShapeDefinitions
{
    /// <summary>
    /// Built once when the class initializes and reused by GetShapeXml, the Square case and the
    /// highlighter fallback, so all three return identical text.
    /// </summary>
    private static readonly string UnitSquareXml = ToXml(Rect(1, 1));

    // The default count shape: a unit square.
    public static string GetShapeXml() => UnitSquareXml;

    // The outline for the counted type, so AutoCount renders circles as
    // circles and squares as squares. Falls back to a circle for shapes
    // without an explicit outline.
    public static string GetShapeXmlForType(ShapeTypes shapeType) => shapeType switch
    {
        ShapeTypes.Square => UnitSquareXml,
        ShapeTypes.Rectangle => ToXml(Rect(1.5, 1)),
        ShapeTypes.Diamond => ToXml(new List<(double X, double Y)>
        {
            (0.5, 0), (1, 0.5), (0.5, 1), (0, 0.5)
        }),
        ShapeTypes.Triangle => ToXml(new List<(double X, double Y)>
        {
            (0.5, 0), (1, 1), (0, 1)
        }),
        ShapeTypes.Pentagon => ToXml(RegularPolygon(5)),
        ShapeTypes.Hexagon => ToXml(RegularPolygon(6)),
        ShapeTypes.Octagon => ToXml(RegularPolygon(8)),
        ShapeTypes.Oval => ToXml(Ellipse(0.5, 0.5, 0.5, 0.35)),
        _ => ToXml(Ellipse(0.5, 0.5, 0.5, 0.5))
    };

    // Display label for a shape.
    public static string GetShapeName(ShapeTypes shapeType) => shapeType switch
    {
        ShapeTypes.Square => "Square",
        ShapeTypes.Rectangle => "Rectangle",
        ShapeTypes.Diamond => "Diamond",
        ShapeTypes.Triangle => "Triangle",
        ShapeTypes.Pentagon => "Pentagon",
        ShapeTypes.Hexagon => "Hexagon",
        ShapeTypes.Octagon => "Octagon",
        ShapeTypes.Oval => "Oval",
        _ => "Circle"
    };

    /// <summary>
    /// Ensures <paramref name="shapeName"/> is a member of the simple list
    /// (newline-separated, compared case-insensitively), appending it when
    /// missing. Returns the simple list to save and whether it was changed.
    /// </summary>
    public static (string SimpleList, bool Changed) EnsureNameInSimpleList(
        string? simpleList, string shapeName)
    {
        // A null list is treated as empty, so it returns just shapeName with Changed set to true.
        string list = simpleList ?? string.Empty;
        // Both "\r\n" and bare "\n" separate names, so lists with either line ending are read
        // correctly.
        foreach (string line in list.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            // Surrounding spaces are ignored when matching, and a match returns the input
            // unchanged, trailing newlines included.
            if (string.Equals(line.Trim(), shapeName, StringComparison.OrdinalIgnoreCase))
                return (list, false);
        }

        // Trailing line breaks are stripped before appending so no blank line appears. For
        // example, "Door\r\n" plus "Sink" gives "Door\r\nSink", and an empty list gives "Sink".
        string trimmed = list.TrimEnd('\r', '\n');
        return (trimmed.Length == 0 ? shapeName : trimmed + "\r\n" + shapeName, true);
    }

    private static readonly Dictionary<string, string> CategoryFolders =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Door"] = "Doors",
            ["Double Door"] = "Doors",
            ["Opposing Door"] = "Doors",
            ["Uneven Door"] = "Doors",
            ["Bathtub"] = "Plumbing Fixtures",
            ["Double Sink"] = "Plumbing Fixtures",
            ["Floor Sink"] = "Plumbing Fixtures",
            ["Shower"] = "Plumbing Fixtures",
            ["Sink"] = "Plumbing Fixtures",
            ["Toilet"] = "Plumbing Fixtures",
            ["Urinal"] = "Plumbing Fixtures",
            ["Elevator"] = "Other"
        };

    // Folder an item is grouped under; unknown items keep their own name.
    public static string GetCategoryFolder(string itemName)
    {
        // The dictionary's comparer makes this lookup case-insensitive, so "double door" maps to
        // "Doors", while an unlisted "Window" returns "Window".
        if (!CategoryFolders.TryGetValue(itemName, out string? folder))
            return itemName;

        return folder;
    }

    // Shape outlines for the highlighter registration's shape dropdown,
    // normalized 0..1 like the count shapes above.
    public static string GetShapeXmlForHighlighterShape(HighlighterShape shape) => shape switch
    {
        HighlighterShape.Arrow => ToXml(new List<(double X, double Y)>
        {
            (0.5, 1), (0, 0.5), (0.333, 0.5), (0.333, 0), (0.667, 0), (0.667, 0.5), (1, 0.5)
        }),
        HighlighterShape.Circle => ToXml(Ellipse(0.5, 0.5, 0.5, 0.5)),
        HighlighterShape.Triangle => ToXml(new List<(double X, double Y)>
        {
            (0.5, 0), (1, 1), (0, 1)
        }),
        HighlighterShape.Star => ToXml(Star(0.5, 0.5, 0.5, 0.19)),
        HighlighterShape.Diamond => ToXml(new List<(double X, double Y)>
        {
            (0.5, 0), (1, 0.5), (0.5, 1), (0, 0.5)
        }),
        HighlighterShape.Shield => ToXml(new List<(double X, double Y)>
        {
            (0, 0), (1, 0), (1, 0.6), (0.5, 1), (0, 0.6)
        }),
        HighlighterShape.Plus => ToXml(PlusCross(0.5, 0.5, 0.5, 0.175)),
        HighlighterShape.Tag => ToXml(new List<(double X, double Y)>
        {
            (0, 0.2), (0.7, 0.2), (1, 0.5), (0.7, 0.8), (0, 0.8)
        }),
        HighlighterShape.Flag => ToXml(new List<(double X, double Y)>
        {
            (0, 1), (0, 0), (1, 0), (1, 0.5), (0.2, 0.5), (0.2, 1)
        }),
        HighlighterShape.TrafficCone => ToXml(new List<(double X, double Y)>
        {
            (0.375, 0), (0.625, 0), (1, 1), (0, 1)
        }),
        _ => UnitSquareXml
    };

    private static List<(double X, double Y)> Ellipse(double cx, double cy, double rx, double ry, int segments = 16)
    {
        var points = new List<(double X, double Y)>(segments);
        for (int s = 0; s < segments; s++)
        {
            // Points start at angle 0, the rightmost point, and step by 2π/segments, which is
            // 22.5° for the default 16 segments. For Ellipse(0.5, 0.5, 0.5, 0.35), s=0 gives (1,
            // 0.5) and s=4 gives (0.5, 0.85).
            double angle = 2 * Math.PI * s / segments;
            points.Add((cx + rx * Math.Cos(angle), cy + ry * Math.Sin(angle)));
        }
        return points;
    }

    private static List<(double X, double Y)> Rect(double w, double h)
    {
        // The corners run from the origin across the width and then down the height, so Rect(1.5,
        // 1) spans x from 0 to 1.5.
        return new List<(double X, double Y)>
        {
            (0, 0), (w, 0), (w, h), (0, h)
        };
    }

    // Regular n-gon inscribed in a unit box, first point up.
    private static List<(double X, double Y)> RegularPolygon(int sides)
    {
        var points = new List<(double X, double Y)>(sides);
        for (int s = 0; s < sides; s++)
        {
            // Subtracting π/2 puts the first vertex at (0.5, 0), the top of the box when y grows
            // downward. For a pentagon, s=1 lands at -18°, giving about (0.976, 0.345).
            double angle = 2 * Math.PI * s / sides - Math.PI / 2;
            points.Add((0.5 + 0.5 * Math.Cos(angle), 0.5 + 0.5 * Math.Sin(angle)));
        }
        return points;
    }

    private static List<(double X, double Y)> Star(double cx, double cy, double outerR, double innerR)
    {
        var points = new List<(double X, double Y)>(10);
        for (int s = 0; s < 10; s++)
        {
            // The ten points are 36° apart and start at the top. Even indices use the outer radius
            // and odd ones the inner. With Star(0.5, 0.5, 0.5, 0.19), s=1 at -54° gives about
            // (0.612, 0.346).
            double angle = -Math.PI / 2 + s * Math.PI / 5;
            double r = s % 2 == 0 ? outerR : innerR;
            points.Add((cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)));
        }
        return points;
    }

    // 12-point plus/cross outline on a unit box, arm half-width w, reach h.
    private static List<(double X, double Y)> PlusCross(double cx, double cy, double h, double w)
    {
        // With cx = cy = 0.5, h = 0.5 and w = 0.175, the outline starts at (0.325, 0) on the top
        // arm and walks clockwise around all four arms.
        return new List<(double X, double Y)>
        {
            (cx - w, cy - h), (cx + w, cy - h), (cx + w, cy - w), (cx + h, cy - w),
            (cx + h, cy + w), (cx + w, cy + w), (cx + w, cy + h),
            (cx - w, cy + h), (cx - w, cy + w), (cx - h, cy + w),
            (cx - h, cy - w), (cx - w, cy - w)
        };
    }

    private static string ToXml(List<(double X, double Y)> points)
    {
        var sb = new StringBuilder();
        // AppendLine ends the opening tag and each point with Environment.NewLine, while the
        // closing tag gets no trailing newline.
        sb.AppendLine("<Points>");
        foreach (var p in points)
        {
            sb.AppendLine($"<Point X=\"{Fmt(p.X)}\" Y=\"{Fmt(p.Y)}\"/>");
        }
        sb.Append("</Points>");
        return sb.ToString();
    }

    /// <summary>
    /// The "F6" format with the invariant culture writes six fixed decimals with a period
    /// regardless of machine locale, so 0.5 becomes "0.500000". Each period is then replaced with
    /// the "[sep]" text.
    /// </summary>
    private static string Fmt(double value) =>
        value.ToString("F6", CultureInfo.InvariantCulture).Replace(".", "[sep]");
}
