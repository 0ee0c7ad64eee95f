// Stand-in for the ObvaVo desktop host's COM automation application object, the object that
// ObvaVo.API's ObvaVoApplication and ObvaVoService call late-bound (dynamic, InvokeMember, and
// reflection into ObvaVoApplication._comObject). The host cannot run here; hand this object to
// `new ObvaVoApplication(object)`. Only the members those callers reach are here, under the names
// and shapes they use, over an in-memory item tree and a job folder on disk (Data.xml records and
// page images, see JobFolder.cs).
//
// Stand-in setup (not host members; for tests and local runs):
//   var host = new ObvaVoHostApplication { CurrentVersion = "11.0.3", Edition = "Professional" };
//   host.Unlock("Professional", 11, 0);                       // nothing is unlocked until set
//   host.SetActivationCredentials("enc-customer", "enc-pin");  // none until set
//   var job = host.CreateJob(Path.Combine(tempDir, "Job 1")); // opens an empty job folder
//   var page = host.AddPage("A1.01", 2000, 1000);             // page record and blank PNG image
//   var area = host.AddItem(@"Job\Takeoff", "Area", "Walls"); // any item under a path, GUID or item
//   host.AddStorage("Company", storageFolder);
//   host.MakePageActive(page.GUID()); host.Select(section);   // current page and selection
//   host.QueuePick(100, 100, 300, 200);                       // next GetPoint/GetLine/GetRect answer
//   IObvaVo app = new ObvaVoApplication(host);

using System.Globalization;

namespace ObvaVoHost;

/// <summary>
/// The host's application object: version and licence answers, the open job's item tree,
/// the active page, the selection, user picks, update brackets and change groups.
/// </summary>
public class ObvaVoHostApplication
{
    private readonly HostItem _root;
    private readonly HostItem _storages;
    private readonly List<HostItem> _selection = [];
    private readonly Queue<HostPoint[]> _picks = new();
    private readonly List<(string Product, int Major, int Minor)> _unlocked = [];
    private readonly List<string> _postedChangeGroups = [];
    private HostItem? _job;
    private HostItem? _selectedPage;
    private string? _openChangeGroup;
    private string? _encryptedCustomer;
    private string? _encryptedPin;

    public ObvaVoHostApplication()
    {
        _root = new HostItem(this, null, "Root", "Root", null, null);
        _root.CreateChild("Settings", "Settings");
        _storages = _root.CreateChild("Storages", "Storages");
    }

    #region Host members

    public event Action<string>? OnItemChange;
    public event Action<string>? OnNewItem;
    public event Action<string>? OnItemDelete;
    public event Action? OnJobOpen;
    public event Action? OnJobClose;

    public string CurrentVersion { get; set; } = string.Empty;

    public string Edition { get; set; } = string.Empty;

    public bool IsBeta { get; }

    /// <summary>Window handle of the host; the stand-in has no window.</summary>
    public long Handle { get; }

    public string About => $"ObvaVo {Edition} {CurrentVersion}".Trim();

    /// <summary>
    /// True only for a product unlocked at this version or later through <see cref="Unlock"/>.
    /// The stand-in shows no activation prompt, so allowUnlock changes nothing.
    /// </summary>
    public bool IsUnlocked(string product, int majorVer, int minorVer, bool allowUnlock) =>
        _unlocked.Any(u => string.Equals(u.Product, product, StringComparison.OrdinalIgnoreCase)
                           && (u.Major > majorVer || (u.Major == majorVer && u.Minor >= minorVer)));

    public bool IsJobOpen => _job != null;

    public HostItem Root => _root;

    /// <summary>Creates and opens an empty job in <see cref="JobsFolder"/>; templates are not applied.</summary>
    public bool NewJobEx(string jobName, string templatePath)
    {
        CreateJob(Path.Combine(JobsFolder, jobName));
        return true;
    }

    /// <summary>Opens the job whose Data.xml records lie under the folder <paramref name="filePath"/>.</summary>
    public bool OpenJobEx(string filePath, bool readOnly)
    {
        CloseJob();
        _job = JobFolder.Load(_root, filePath);
        if (_job == null) return false;
        OnJobOpen?.Invoke();
        return true;
    }

    public void CloseJob()
    {
        if (_job == null) return;
        _root.Detach(_job);
        _job = null;
        _selectedPage = null;
        _selection.Clear();
        OnJobClose?.Invoke();
    }

    /// <summary>
    /// Finds an item by GUID (braces and case optional) or by a backslash path of names from the
    /// top ("Job\Pages\A1.01"), the form <see cref="HostItem.FullPath"/> gives.
    /// </summary>
    public HostItem? GetItem(string itemPath) =>
        Guid.TryParse(itemPath, out _) ? _root.FindByGuid(itemPath) : _root.GetItem(itemPath);

    public HostItem? NewItem(object parentItem, string itemType, string itemName = "") =>
        Resolve(parentItem)?.NewItem(itemType, itemName);

    /// <summary>Parent as an item or its GUID/path; the template is not applied.</summary>
    public HostItem? NewItemEx(object parentItem, string itemType, string itemName, object? templatePath) =>
        Resolve(parentItem)?.NewItemEx(itemType, itemName, templatePath);

    public bool DeleteItem(object item)
    {
        var found = Resolve(item);
        if (found?.Parent == null) return false;
        found.Delete();
        return true;
    }

    /// <summary>
    /// Copies the source (item, GUID or path) under the target with a new GUID and the source's
    /// properties; <paramref name="withChildren"/> copies its subtree too.
    /// </summary>
    public HostItem? CopyItem(object sourceItem, object targetParent, bool withChildren = false)
    {
        var source = Resolve(sourceItem);
        var target = Resolve(targetParent);
        return source == null || target == null ? null : source.CopyTo(target, withChildren);
    }

    public HostProperty? GetProperty(object item, string propertyName) => Resolve(item)?.GetProperty(propertyName);

    public string? GetPropertyResultAsString(object item, string propertyName) =>
        Resolve(item)?.GetPropertyResultAsString(propertyName);

    public double GetPropertyResultAsFloat(object item, string propertyName) =>
        Resolve(item)?.GetPropertyResultAsFloat(propertyName) ?? 0;

    public int GetPropertyResultAsInteger(object item, string propertyName) =>
        Resolve(item)?.GetPropertyResultAsInteger(propertyName) ?? 0;

    public bool GetPropertyResultAsBoolean(object item, string propertyName) =>
        Resolve(item)?.GetPropertyResultAsBoolean(propertyName) ?? false;

    public bool SetPropertyFormula(object item, string propertyName, string formula) =>
        Resolve(item)?.SetPropertyFormula(propertyName, formula) ?? false;

    public string? GetPropertyFormula(object item, string propertyName) => Resolve(item)?.GetPropertyFormula(propertyName);

    public bool DeleteProperty(object item, string propertyName) => Resolve(item)?.DeleteProperty(propertyName) ?? false;

    public HostItem? SelectedPage() => _selectedPage;

    public void MakePageActive(string pageGuid) => _selectedPage = GetItem(pageGuid) ?? _selectedPage;

    public bool SaveScreenShot(string fileName, bool prompt) => SaveScreenShotEx(fileName, prompt, 0);

    /// <summary>
    /// The stand-in's view is the active page's image as stored, so the shot is that file;
    /// false with no active page or image. The size cap is not applied.
    /// </summary>
    public bool SaveScreenShotEx(string fileName, bool prompt, int maxPixelDim)
    {
        var image = _selectedPage?.ImageFile();
        if (image == null || !File.Exists(image)) return false;
        File.Copy(image, fileName, overwrite: true);
        return true;
    }

    public HostItem? SelectedItem() => _selection.FirstOrDefault();

    public HostSelectionList SelectionList() => new([.. _selection]);

    /// <summary>The next queued pick's first point; null (a cancelled pick) when none is queued.</summary>
    public HostPoint? GetPoint(string toolHint) => _picks.TryDequeue(out var pick) ? pick[0] : null;

    public HostLine? GetLine(string toolHint) => _picks.TryDequeue(out var pick) ? new HostLine(pick[0], pick[^1]) : null;

    public HostLine? GetRect(string toolHint) => GetLine(toolHint);

    public void BeginUpdate() => UpdateDepth++;

    public void EndUpdate() => UpdateDepth--;

    /// <summary>No formulas are evaluated here, so the bracket has nothing to hold back.</summary>
    public void BeginFormulaUpdate() { }

    public void EndFormulaUpdate() { }

    public string? GetEncryptedCustomerForActivation() => _encryptedCustomer;

    public string? GetEncryptedPinForActivation() => _encryptedPin;

    public void NewChangeGroup(string groupName) => _openChangeGroup = groupName;

    public void PostChanges()
    {
        _postedChangeGroups.Add(_openChangeGroup ?? string.Empty);
        _openChangeGroup = null;
    }

    #endregion

    #region Stand-in setup

    /// <summary>Folder NewJobEx creates jobs in.</summary>
    public string JobsFolder { get; } = Path.Combine(Path.GetTempPath(), "ObvaVoHost", "Jobs");

    /// <summary>Open BeginUpdate brackets; 0 when every BeginUpdate was matched.</summary>
    public int UpdateDepth { get; private set; }

    /// <summary>Names of the change groups posted so far, in order ("" for a post with no group).</summary>
    public IReadOnlyList<string> PostedChangeGroups => _postedChangeGroups;

    /// <summary>Records a licence so IsUnlocked answers true for this product at or below this version.</summary>
    public void Unlock(string product, int major, int minor) => _unlocked.Add((product, major, minor));

    /// <summary>What GetEncryptedCustomerForActivation / GetEncryptedPinForActivation answer.</summary>
    public void SetActivationCredentials(string? encryptedCustomer, string? encryptedPin)
    {
        _encryptedCustomer = encryptedCustomer;
        _encryptedPin = encryptedPin;
    }

    /// <summary>
    /// Closes any open job and opens a new empty one in <paramref name="folder"/>: the Job item
    /// (FolderLocation) with its Pages, Takeoff and Bookmarks folders, each written to disk.
    /// </summary>
    public HostItem CreateJob(string folder)
    {
        CloseJob();
        folder = Path.GetFullPath(folder);
        _job = _root.CreateChild("Job", "Job", folder: folder);
        _job.SetPropertyFormula("FolderLocation", "[!FolderLocation]");
        foreach (var name in new[] { "Pages", "Takeoff", "Bookmarks" })
        {
            _job.CreateChild("Folder", name);
        }

        OnJobOpen?.Invoke();
        return _job;
    }

    /// <summary>
    /// Adds a page under Job\Pages: PageWidth, PageHeight, Rotate, OrderIndex, Type and an Image
    /// property whose GUID names the image file beside the page's Data.xml. Without
    /// <paramref name="image"/> the image is a blank PNG of the page's size.
    /// </summary>
    public HostItem AddPage(string name, int width = 1700, int height = 1100, byte[]? image = null, string type = "PNG", int rotate = 0)
    {
        var pages = RequireJob().GetItem("Pages")!;
        var page = pages.CreateChild("Page", name);
        SetPageSize(page, width, height, rotate, pages.ChildCount() - 1);
        AttachImage(page, image ?? JobFolder.BlankPng(width, height), type);
        return page;
    }

    /// <summary>
    /// Adds an item under a parent given as an item, GUID or path, with an optional fixed GUID and
    /// class (the class is the type unless given, e.g. "Area" for a "Wall Area").
    /// </summary>
    public HostItem AddItem(object parent, string type, string name, string? guid = null, string? itemClass = null) =>
        (Resolve(parent) ?? throw new ArgumentException($"No item '{parent}'.", nameof(parent)))
        .CreateChild(type, name, itemClass, guid);

    /// <summary>Adds a storage under Storages with its Name and Folder.</summary>
    public HostItem AddStorage(string name, string folder)
    {
        var storage = _storages.CreateChild("Storage", name);
        storage.SetPropertyFormula("Folder", folder);
        return storage;
    }

    /// <summary>Replaces the selection; the first item is what SelectedItem answers.</summary>
    public void Select(params HostItem[] items)
    {
        _selection.Clear();
        _selection.AddRange(items);
    }

    /// <summary>Queues the user's next rectangle or line pick (page units).</summary>
    public void QueuePick(double x1, double y1, double x2, double y2) =>
        _picks.Enqueue([new HostPoint(x1, y1), new HostPoint(x2, y2)]);

    /// <summary>Queues the user's next point pick (page units).</summary>
    public void QueuePick(double x, double y) => _picks.Enqueue([new HostPoint(x, y)]);

    #endregion

    internal void RaiseNewItem(HostItem item) => OnNewItem?.Invoke(item.FullPath());

    internal void RaiseItemChange(HostItem item) => OnItemChange?.Invoke(item.FullPath());

    /// <summary>Drops a deleted item from the selection and the active page, then tells listeners.</summary>
    internal void ItemDeleted(HostItem item, string fullPath)
    {
        _selection.RemoveAll(s => s.IsWithin(item));
        if (_selectedPage?.IsWithin(item) == true) _selectedPage = null;
        OnItemDelete?.Invoke(fullPath);
    }

    private HostItem RequireJob() => _job ?? throw new InvalidOperationException("No job is open; call CreateJob first.");

    private HostItem? Resolve(object? item) => item as HostItem ?? (item is string key ? GetItem(key) : null);

    private static void SetPageSize(HostItem page, int width, int height, int rotate, int order)
    {
        page.NewProperty("PageWidth", width.ToString(CultureInfo.InvariantCulture), HostProperty.Number);
        page.NewProperty("PageHeight", height.ToString(CultureInfo.InvariantCulture), HostProperty.Number);
        page.NewProperty("Rotate", rotate.ToString(CultureInfo.InvariantCulture), HostProperty.Number);
        page.NewProperty("OrderIndex", order.ToString(CultureInfo.InvariantCulture), HostProperty.Number);
    }

    private static void AttachImage(HostItem owner, byte[] bytes, string type)
    {
        owner.NewProperty("Type", type, HostProperty.Text);
        var image = owner.NewProperty("Image", string.Empty, HostProperty.Image);
        File.WriteAllBytes(owner.ImageFile()!, bytes);
        image.Formula = Path.GetFileName(owner.ImageFile()!);
    }
}
