// Stand-in for an item object of the ObvaVo host's COM automation model (what GetItem, ChildItem
// and NewItem return): the members ObvaVo.API's ItemWrapper and ObvaVoService call on items,
// with GUID() a method and ItemType a property as the callers use them.

using System.Globalization;
using System.Text.RegularExpressions;

namespace ObvaVoHost;

/// <summary>
/// One item of the host's tree. Items inside the open job keep a folder of their own (the Job's
/// direct children by name, deeper items by GUID) holding their Data.xml record, which is
/// rewritten on every change so the job folder always matches the tree.
/// </summary>
public class HostItem
{
    // [!Name] is a system value, [[Name]] and [Name] read another property's result; references
    // that resolve to nothing stay as written.
    private static readonly Regex Reference = new(@"\[!([^\[\]]+)\]|\[\[([^\[\]]+)\]\]|\[([^\[\]]+)\]", RegexOptions.Compiled);

    private readonly ObvaVoHostApplication _host;
    private readonly List<HostItem> _children = [];
    private readonly List<HostProperty> _properties = [];
    private readonly List<HostPoint> _points = [];
    private readonly string _guid;
    private readonly string _itemClass;

    internal HostItem(ObvaVoHostApplication host, HostItem? parent, string itemType, string itemClass, string? guid, string? folder)
    {
        _host = host;
        Parent = parent;
        ItemType = itemType;
        _itemClass = itemClass;
        _guid = guid ?? Guid.NewGuid().ToString("B").ToUpperInvariant();
        Folder = folder;
    }

    internal HostItem? Parent { get; private set; }

    /// <summary>The item's own folder in the job folder; null outside a job (Settings, Storages).</summary>
    internal string? Folder { get; }

    internal string ItemName => GetPropertyResultAsString("Name") ?? string.Empty;

    internal IReadOnlyList<HostProperty> Properties => _properties;

    #region Host members

    public string ItemType { get; }

    public string GUID() => _guid;

    /// <summary>Backslash path of names below the root, e.g. "Job\Bookmarks\Sheet A".</summary>
    public string FullPath() => Parent?.Parent == null ? ItemName : Parent.FullPath() + "\\" + ItemName;

    public string GetClassName() => _itemClass;

    public HostItem? ParentItem() => Parent;

    public int ChildCount() => _children.Count;

    public HostItem? ChildItem(int index) => (uint)index < (uint)_children.Count ? _children[index] : null;

    /// <summary>A child by name, or a deeper item by a backslash path of names.</summary>
    public HostItem? GetItem(string path)
    {
        HostItem? item = this;
        foreach (var name in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            item = item._children.FirstOrDefault(c => string.Equals(c.ItemName, name, StringComparison.OrdinalIgnoreCase));
            if (item == null) return null;
        }

        return item == this ? null : item;
    }

    public HostItem? GetItemByGUID(string guid) => FindByGuid(guid);

    public HostItem NewItem(string itemType, string itemName = "") => CreateChild(itemType, itemName);

    /// <summary>Same as NewItem; the stand-in applies no template.</summary>
    public HostItem NewItemEx(string itemType, string itemName, object? templatePath) => CreateChild(itemType, itemName);

    public void Delete()
    {
        if (Parent == null) return;
        var fullPath = FullPath();
        Parent._children.Remove(this);
        Parent = null;
        if (Folder != null && Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
        _host.ItemDeleted(this, fullPath);
    }

    public bool DeleteItem(object item)
    {
        if (item is not HostItem child || child == this || !child.IsWithin(this)) return false;
        child.Delete();
        return true;
    }

    public int PropertyCount() => _properties.Count;

    public HostProperty? PropertyItem(int index) => (uint)index < (uint)_properties.Count ? _properties[index] : null;

    public HostProperty? GetProperty(string propertyName) =>
        _properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));

    public string? GetPropertyResultAsString(string propertyName) => GetProperty(propertyName)?.ResultAsString;

    public double GetPropertyResultAsFloat(string propertyName) => ToDouble(GetPropertyResultAsString(propertyName));

    public int GetPropertyResultAsInteger(string propertyName) => (int)Math.Round(GetPropertyResultAsFloat(propertyName));

    public bool GetPropertyResultAsBoolean(string propertyName)
    {
        var text = GetPropertyResultAsString(propertyName)?.Trim();
        return bool.TryParse(text, out var flag) ? flag : ToDouble(text) != 0;
    }

    /// <summary>Sets the formula, creating a Text property when the item has none of that name.</summary>
    public bool SetPropertyFormula(string propertyName, string formula)
    {
        var property = GetProperty(propertyName);
        if (property == null)
        {
            NewProperty(propertyName, formula, HostProperty.Text);
        }
        else
        {
            property.Formula = formula;
        }

        return true;
    }

    public string? GetPropertyFormula(string propertyName) => GetProperty(propertyName)?.Formula;

    /// <summary>Adds the property; one that already exists takes the new formula and type.</summary>
    public HostProperty NewProperty(string propertyName, string propertyFormula, int propertyType)
    {
        var property = GetProperty(propertyName);
        if (property == null)
        {
            property = new HostProperty(this, propertyName, propertyFormula, propertyType, null);
            _properties.Add(property);
        }
        else
        {
            property.Load(propertyFormula, propertyType);
        }

        Changed();
        return property;
    }

    public bool DeleteProperty(string propertyName)
    {
        var property = GetProperty(propertyName);
        if (property == null) return false;
        _properties.Remove(property);
        Changed();
        return true;
    }

    /// <summary>The stand-in has no drawing surface, so nothing can be recorded by hand.</summary>
    public bool CanRecord() => false;

    public void DoRecord()
    {
    }

    public void Edit()
    {
    }

    public int PointCount() => _points.Count;

    public HostPoint? GetPoint(int index) => (uint)index < (uint)_points.Count ? _points[index] : null;

    public HostPoint NewPoint(double x, double y)
    {
        var point = new HostPoint(x, y);
        _points.Add(point);
        return point;
    }

    public void SetPoint(int index, double x, double y)
    {
        _points[index].X = x;
        _points[index].Y = y;
    }

    public HostItem NewSection() => CreateChild(ItemType + " Section", string.Empty);

    #endregion

    /// <summary>
    /// Adds a child with a Name property (blank names take the type), writes its record and
    /// tells listeners. Children of the Job get a folder named after them, deeper ones their GUID.
    /// </summary>
    internal HostItem CreateChild(string itemType, string name, string? itemClass = null, string? guid = null, string? folder = null)
    {
        guid ??= Guid.NewGuid().ToString("B").ToUpperInvariant();
        name = string.IsNullOrEmpty(name) ? itemType : name;
        folder ??= Folder == null ? null
            : Path.Combine(Folder, ItemType == "Job" ? string.Concat(name.Split(Path.GetInvalidFileNameChars())) : guid.Trim('{', '}'));
        var child = new HostItem(_host, this, itemType, itemClass ?? itemType, guid, folder);
        child._properties.Add(new HostProperty(child, "Name", name, HostProperty.Text, null));
        _children.Add(child);
        child.Save();
        _host.RaiseNewItem(child);
        return child;
    }

    /// <summary>Copies this item (new GUIDs) under <paramref name="target"/>, its subtree too when asked.</summary>
    internal HostItem CopyTo(HostItem target, bool withChildren)
    {
        var copy = target.CreateChild(ItemType, ItemName, _itemClass);
        foreach (var property in _properties.Where(p => p.Name != "Name"))
        {
            copy.NewProperty(property.Name, property.Formula, property.Kind).Group = property.Group;
        }

        foreach (var point in _points)
        {
            copy.NewPoint(point.X, point.Y);
        }

        if (withChildren)
        {
            foreach (var child in _children.ToList())
            {
                child.CopyTo(copy, true);
            }
        }

        return copy;
    }

    /// <summary>Hangs an item read from disk under this one (see JobFolder.Load).</summary>
    internal HostItem Attach(string itemType, string itemClass, string guid, string folder)
    {
        var child = new HostItem(_host, this, itemType, itemClass, guid, folder);
        _children.Add(child);
        return child;
    }

    internal void AddLoadedProperty(HostProperty property) => _properties.Add(property);

    internal void SortChildren(Comparison<HostItem> comparison) => _children.Sort(comparison);

    internal void Detach(HostItem child)
    {
        _children.Remove(child);
        child.Parent = null;
    }

    internal HostItem? FindByGuid(string guid)
    {
        if (string.Equals(_guid.Trim('{', '}'), guid.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)) return this;
        foreach (var child in _children)
        {
            var found = child.FindByGuid(guid);
            if (found != null) return found;
        }

        return null;
    }

    internal bool IsWithin(HostItem ancestor)
    {
        for (var item = this; item != null; item = item.Parent)
        {
            if (item == ancestor) return true;
        }

        return false;
    }

    /// <summary>
    /// The file an Image property names: its GUID plus the first token of Type as extension,
    /// in this item's folder.
    /// </summary>
    internal string? ImageFile()
    {
        var image = GetProperty("Image");
        var type = GetPropertyResultAsString("Type")?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (image == null || type == null || Folder == null) return null;
        return Path.Combine(Folder, image.GUID + "." + type.TrimStart('.').ToLowerInvariant());
    }

    /// <summary>Writes the record and tells listeners; every property change ends here.</summary>
    internal void Changed()
    {
        Save();
        _host.RaiseItemChange(this);
    }

    /// <summary>
    /// Evaluates a formula in this item's context. The host is a Windows program whose path
    /// formulas join with '\'; a result built on [!FolderLocation] uses this machine's separator.
    /// </summary>
    internal string Evaluate(string formula, int depth = 0)
    {
        if (depth > 16 || !formula.Contains('[')) return formula;
        var isPath = false;
        var result = Reference.Replace(formula, m =>
        {
            if (m.Groups[1].Success)
            {
                var isFolder = string.Equals(m.Groups[1].Value, "FolderLocation", StringComparison.OrdinalIgnoreCase);
                isPath |= isFolder;
                return isFolder ? Folder ?? string.Empty : m.Value;
            }

            var referenced = GetProperty(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            return referenced == null ? m.Value : Evaluate(referenced.Formula, depth + 1);
        });
        return isPath && Path.DirectorySeparatorChar != '\\' ? result.Replace('\\', Path.DirectorySeparatorChar) : result;
    }

    internal static double ToDouble(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private void Save()
    {
        if (Folder != null && Parent != null) JobFolder.Write(this);
    }
}
