// Part of the stand-in for the BelveRia AI API: reads the size of the images it is sent and
// derives its detections from that size and the request, so every answer follows the input.
// No recognition happens; the shapes are laid out over the page in a fixed pattern.
using System.Buffers.Binary;

namespace StubServices;

public static class BelveRiaImages
{
    /// <summary>
    /// An image a request names by file service id, read from the file service stand-in's store,
    /// as the real API fetches it from the file service. Unknown ids give null.
    /// </summary>
    public static byte[]? FileContent(string id) => FileServiceEndpoints.Content(id);

    /// <summary>
    /// Pixel size of a PNG (IHDR) or JPEG (first SOF marker); null for anything else, which the
    /// stand-in then reports as a page it cannot read.
    /// </summary>
    public static (int Width, int Height)? Size(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return Positive(BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)));

        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (var i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xFF) return null;
            var marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
            // SOF0..SOF15 carry the frame size; C4 (DHT), C8 (JPG) and CC (DAC) share the range.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return Positive(BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
            i += 2 + length;
        }
        return null;
    }

    private static (int, int)? Positive(int w, int h) => w > 0 && h > 0 ? (w, h) : null;

    /// <summary>What the counting pass names its detections, cycled through in layout order.</summary>
    private static readonly string[] CountLabels =
        ["Door", "Sink", "Toilet", "Double Door", "Bathtub", "Shower", "Urinal", "Elevator", "Floor Sink", "Double Sink", "Opposing Door", "Uneven Door"];

    private static object P(double x, double y) => new { x = Math.Round(x, 6), y = Math.Round(y, 6) };

    private static object[] Rect(double x0, double y0, double x1, double y1) => [P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1)];

    private static object Prediction(string processType, object[] points, object[][]? backouts = null, double? rotation = null, string? label = null)
        => new { process_type = processType, points, backouts = backouts ?? [], rotation, label };

    /// <summary>
    /// The predictions for each kind the options ask for, laid out on a W×H page: an outline
    /// inset by a tenth of the shorter side, split into two rooms; walls along it, windows on its
    /// top and left walls (one per 500 px), count symbols on its diagonal (one per 400 px of
    /// width plus height).
    /// </summary>
    public static List<object> Predictions(int w, int h, Func<string, bool> asked)
    {
        var min = (double)Math.Min(w, h);
        double x0 = 0.1 * min / w, y0 = 0.1 * min / h, x1 = 1 - x0, y1 = 1 - y0;
        double tx = 0.02 * min / w, ty = 0.02 * min / h;
        var outline = Rect(x0, y0, x1, y1);
        object[] Closed(object[] r) => [.. r, r[0]];
        var rooms = new[] { (x0 + tx, 0.5 - tx / 2), (0.5 + tx / 2, x1 - tx) };

        var list = new List<object>();
        if (asked("linear"))
        {
            list.Add(Prediction("Linear", Closed(outline)));
            list.Add(Prediction("Linear", [P(0.5, y0), P(0.5, y1)]));
        }
        if (asked("double_wall"))
        {
            list.Add(Prediction("DoubleWall", Closed(outline)));
            list.Add(Prediction("DoubleWall", Closed(Rect(x0 + tx, y0 + ty, x1 - tx, y1 - ty))));
        }
        if (asked("footprint"))
            list.Add(Prediction("AreaFootprint", outline));
        foreach (var (a, b) in rooms)
        {
            if (asked("net_area"))
            {
                double cx = (a + b) / 2, cy = 0.5, sx = 0.02 * min / w, sy = 0.02 * min / h;
                list.Add(Prediction("AreaNetArea", Rect(a, y0 + ty, b, y1 - ty), [Rect(cx - sx, cy - sy, cx + sx, cy + sy)]));
            }
            if (asked("ceiling"))
                list.Add(Prediction("Ceiling", Rect(a, y0 + ty, b, y1 - ty)));
        }
        if (asked("window"))
        {
            double half = 0.04 * min;
            int across = Math.Max(1, w / 500), down = Math.Max(1, h / 500);
            for (var k = 1; k <= across; k++)
            {
                var cx = x0 + (x1 - x0) * k / (across + 1);
                list.Add(Prediction("Window", Rect(cx - half / w, y0 - ty, cx + half / w, y0 + ty), rotation: 0));
            }
            for (var k = 1; k <= down; k++)
            {
                var cy = y0 + (y1 - y0) * k / (down + 1);
                list.Add(Prediction("Window", Rect(x0 - tx, cy - half / h, x0 + tx, cy + half / h), rotation: 90));
            }
        }
        if (asked("count"))
        {
            var n = Math.Max(1, (w + h) / 400);
            for (var k = 0; k < n; k++)
            {
                var f = (k + 1.0) / (n + 1);
                list.Add(Prediction("Count", [P(x0 + (x1 - x0) * f, y0 + (y1 - y0) * f)], rotation: k % 4 * 90, label: CountLabels[k % CountLabels.Length]));
            }
        }
        return list;
    }

    /// <summary>
    /// The scale read off the page: landscape sheets come back as the imperial 1/4" = 1'-0",
    /// portrait ones as metric 1:100.
    /// </summary>
    public static object Scale(int w, int h) => w >= h
        ? new { floatValue = 48.0, isMetric = false, scale = "1/4\" = 1'-0\"" }
        : new { floatValue = 100.0, isMetric = true, scale = "1:100" };

    /// <summary>
    /// Matches of the reference symbol on a plan: boxes of the symbol's size (the box within the
    /// reference image, in pixels, taken onto this plan; the box as it is when the reference image
    /// is unreadable) repeated along the reference box's row every two box widths, wherever they
    /// fit on the page.
    /// </summary>
    public static List<object> Matches(int w, int h, (int Width, int Height)? reference, double[] box, bool includeText)
    {
        double bw = reference is { } c ? Math.Min(1, box[2] * c.Width / w) : box[2];
        double bh = reference is { } d ? Math.Min(1, box[3] * d.Height / h) : box[3];
        var list = new List<object>();
        var step = 2 * bw;
        if (step <= 0) return list;
        var k0 = (int)Math.Ceiling((bw / 2 - box[0]) / step);
        for (var k = k0; box[0] + k * step + bw / 2 <= 1 + 1e-9; k++)
        {
            var cx = box[0] + k * step;
            list.Add(new
            {
                bbox = new[] { Math.Round(cx, 6), box[1], Math.Round(bw, 6), Math.Round(bh, 6) },
                score = Math.Round(1 - 0.01 * Math.Abs(k), 2),
                text = includeText ? $"#{list.Count + 1}" : null
            });
        }
        return list;
    }
}
