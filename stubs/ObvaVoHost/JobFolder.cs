// Stand-in for the ObvaVo host's on-disk job folder: one Data.xml record per item in the item's
// own folder (<job>/Data.xml, <job>/Pages/<page>/Data.xml, <job>/Takeoff/<item>/<section>/...),
// in the format ObvaVoService and JobCache read, plus the page images beside their records.

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ObvaVoHost;

/// <summary>
/// Writes and reads item records: root attributes Class, Type, Name and GUID; one Property element
/// per property holding its result, with GUID for image/file kinds and Formula when the formula
/// holds references, so a reopened job evaluates again. Points are not kept on disk.
/// </summary>
internal static class JobFolder
{
    internal static void Write(HostItem item)
    {
        Directory.CreateDirectory(item.Folder!);
        var properties = new XElement("Properties", item.Properties.Select(p => new XElement(
            "Property",
            new XAttribute("Name", p.Name),
            new XAttribute("Kind", p.PropertyType),
            p.KeepsFile ? new XAttribute("GUID", p.GUID) : null,
            p.Formula.Contains('[') ? new XAttribute("Formula", p.Formula) : null,
            p.Group.Length > 0 ? new XAttribute("Group", p.Group) : null,
            p.ResultAsString)));
        new XDocument(new XElement(
            "Item",
            new XAttribute("Class", item.GetClassName()),
            new XAttribute("Type", item.ItemType),
            new XAttribute("Name", item.ItemName),
            new XAttribute("GUID", item.GUID()),
            properties)).Save(Path.Combine(item.Folder!, "Data.xml"));
    }

    /// <summary>Reads the job under <paramref name="folder"/> into the tree; null when it has no record.</summary>
    internal static HostItem? Load(HostItem root, string folder)
    {
        folder = Path.GetFullPath(folder);
        return File.Exists(Path.Combine(folder, "Data.xml")) ? LoadItem(root, folder) : null;
    }

    /// <summary>
    /// Children are the subfolders holding a record, ordered by OrderIndex and then by name.
    /// </summary>
    private static HostItem LoadItem(HostItem parent, string folder)
    {
        var root = XDocument.Load(Path.Combine(folder, "Data.xml")).Root!;
        var itemClass = (string?)root.Attribute("Class") ?? string.Empty;
        var item = parent.Attach((string?)root.Attribute("Type") ?? itemClass, itemClass, (string?)root.Attribute("GUID") ?? string.Empty, folder);
        foreach (var element in root.Element("Properties")?.Elements("Property") ?? [])
        {
            var property = new HostProperty(item, (string?)element.Attribute("Name") ?? string.Empty, string.Empty, HostProperty.Text,
                (string?)element.Attribute("GUID") ?? (string?)element.Attribute("Guid"));
            property.Load((string?)element.Attribute("Formula") ?? element.Value, HostProperty.KindOf((string?)element.Attribute("Kind")), (string?)element.Attribute("Group"));
            item.AddLoadedProperty(property);
        }

        foreach (var sub in Directory.EnumerateDirectories(folder).Where(d => File.Exists(Path.Combine(d, "Data.xml"))))
        {
            LoadItem(item, sub);
        }

        item.SortChildren((a, b) =>
        {
            var order = Order(a).CompareTo(Order(b));
            return order != 0 ? order : string.Compare(a.ItemName, b.ItemName, StringComparison.OrdinalIgnoreCase);
        });
        return item;
    }

    private static int Order(HostItem item) =>
        int.TryParse(item.GetPropertyResultAsString("OrderIndex"), out var order) ? order : int.MaxValue;

    /// <summary>A white 8-bit greyscale PNG of the given size, the blank page image.</summary>
    internal static byte[] BlankPng(int width, int height)
    {
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        WriteChunk(png, "IHDR", header);

        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[width + 1];
            Array.Fill(row, (byte)255);
            row[0] = 0;
            for (var y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }

        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(body);
        var crc = 0xFFFFFFFFu;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }

        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }
}
