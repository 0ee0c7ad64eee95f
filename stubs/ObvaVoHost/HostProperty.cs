// Stand-in for a property object of the ObvaVo host's COM automation model (what GetProperty and
// NewProperty return): the members ObvaVo.API's PropertyObjectWrapper and ObvaVoService read and
// write, with GUID a property here, unlike the item's GUID() method.

namespace ObvaVoHost;

/// <summary>
/// A named formula on an item; its results are the formula evaluated in the item's context.
/// Every change rewrites the owning item's record.
/// </summary>
public class HostProperty
{
    internal const int Number = 0;
    internal const int Text = 2;
    internal const int Image = 6;

    // Names of the host's property kinds by the int NewProperty receives.
    private static readonly string[] KindNames =
    [
        "Number", "Color", "Text", "Memo", "CheckBox", "Path", "Image", "LargeImage", "Type", "Script",
        "File", "LargeFile", "FileName", "ConnectionString", "Slider", "Dimension",
    ];

    private readonly HostItem _owner;
    private string _name;
    private string _formula;
    private string _group = string.Empty;
    private string _simpleList = string.Empty;

    internal HostProperty(HostItem owner, string name, string formula, int kind, string? guid)
    {
        _owner = owner;
        _name = name;
        _formula = formula ?? string.Empty;
        Kind = kind;
        GUID = guid ?? Guid.NewGuid().ToString("B").ToUpperInvariant();
    }

    internal int Kind { get; private set; }

    /// <summary>Image and file kinds keep a file named by the property's GUID.</summary>
    internal bool KeepsFile => Kind is 6 or 7 or 10 or 11;

    public string GUID { get; }

    public string Name
    {
        get => _name;
        set => Change(() => _name = value);
    }

    public string PropertyType
    {
        get => (uint)Kind < (uint)KindNames.Length ? KindNames[Kind] : Kind.ToString();
        set => Change(() => Kind = KindOf(value));
    }

    public string Formula
    {
        get => _formula;
        set => Change(() => _formula = value ?? string.Empty);
    }

    public object ResultAsVariant => ResultAsString;

    public string ResultAsString => _owner.Evaluate(_formula);

    public double ResultAsFloat => HostItem.ToDouble(ResultAsString);

    public int ResultAsInteger => (int)Math.Round(ResultAsFloat);

    public string Group
    {
        get => _group;
        set => Change(() => _group = value ?? string.Empty);
    }

    /// <summary>The allowed values of a list property, CRLF-separated.</summary>
    public string SimpleList
    {
        get => _simpleList;
        set => Change(() => _simpleList = value ?? string.Empty);
    }

    public int DecimalPlaces { get; set; }

    public string Units { get; set; } = string.Empty;

    public bool IsInput { get; set; }

    public bool IsInherited => false;

    public bool UserHidden { get; set; }

    public bool UserLocked { get; set; }

    public bool SystemHidden { get; set; }

    public bool SystemLocked { get; set; }

    /// <summary>The kind named <paramref name="name"/>; Text for names the host does not know.</summary>
    internal static int KindOf(string? name)
    {
        var kind = Array.IndexOf(KindNames, name);
        return kind < 0 ? Text : kind;
    }

    /// <summary>Sets formula and kind without telling the owner (it saves once itself).</summary>
    internal void Load(string formula, int kind, string? group = null, string? simpleList = null)
    {
        _formula = formula ?? string.Empty;
        Kind = kind;
        _group = group ?? _group;
        _simpleList = simpleList ?? _simpleList;
    }

    private void Change(Action apply)
    {
        apply();
        _owner.Changed();
    }
}
