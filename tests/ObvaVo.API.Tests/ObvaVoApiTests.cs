using ObvaVo.API.Cache;
using ObvaVo.API.Implementation;
using ObvaVoHost;

namespace ObvaVo.API.Tests;

/// <summary>ObvaVo.API's wrappers and JobCache run against the host stand-in and its job folder.</summary>
public sealed class ObvaVoApiTests : IDisposable
{
    private readonly string _jobFolder = Path.Combine(Path.GetTempPath(), "obvavo-api-" + Guid.NewGuid().ToString("N"));
    private readonly ObvaVoHostApplication _host = new() { CurrentVersion = "11.2.0", Edition = "Professional" };
    private readonly ObvaVoApplication _app;
    private readonly HostItem _page;

    public ObvaVoApiTests()
    {
        // The job is created before wrapping, so IsJobOpen is already true.
        _host.CreateJob(_jobFolder);
        // 2000 and 1000 later read back as the PageWidth and PageHeight properties.
        _page = _host.AddPage("A1.01", 2000, 1000);
        _app = new ObvaVoApplication(_host);
    }

    public void Dispose() => Directory.Delete(_jobFolder, recursive: true);

    [Fact]
    public void Application_ReadsVersionEditionAndUnlockFromHost()
    {
        Assert.Equal("11.2.0", _app.CurrentVersion);
        Assert.Equal("Professional", _app.Edition);
        Assert.True(_app.IsJobOpen);
        // Unlock state is read live from the host: false before Unlock and true after it.
        Assert.False(_app.IsUnlocked("Professional", 11, 0, false));

        _host.Unlock("Professional", 11, 0);

        Assert.True(_app.IsUnlocked("Professional", 11, 0, false));
    }

    [Fact]
    public void GetItem_ResolvesPathsAndGuids()
    {
        // Paths run from Job with backslash separators, ending in the item's name.
        var byPath = _app.GetItem(@"Job\Pages\A1.01")!;

        Assert.Equal(_page.GUID(), byPath.GUID());
        Assert.Equal("Page", byPath.ItemClass);
        Assert.Equal(@"Job\Pages\A1.01", _app.GetItem(_page.GUID())!.FullPath());
        Assert.Equal(byPath.Guid, _app.GetItem(byPath.FullPath())!.Guid);
        Assert.Null(_app.GetItem(@"Job\Pages\A9.99"));
        // The "B" format gives a braced GUID; an unknown path or GUID returns null rather than
        // throwing.
        Assert.Null(_app.GetItem(Guid.NewGuid().ToString("B")));
    }

    [Fact]
    public void ItemWrapper_WalksChildrenCreatesAndDeletesItems()
    {
        var takeoff = _app.GetItem(@"Job\Takeoff")!;
        var area = takeoff.NewItem("Area", "Walls")!;
        var section = area.NewItem("Area Section")!;

        // ChildCount counts only direct children, so the section under the area is not included.
        Assert.Equal(1, takeoff.ChildCount());
        Assert.Equal(area.Guid, takeoff.ChildItem(0)!.Guid);
        Assert.Equal(area.Guid, section.ParentItem()!.Guid);
        Assert.Equal(("Walls", "Area"), (area.Name, area.ItemType));
        Assert.Equal(area.Guid, takeoff.GetItem("Walls")!.Guid);
        Assert.Equal(section.Guid, _app.GetItem(section.Guid)!.Guid);

        // Deleting the area also removes its section, whose GUID no longer resolves.
        area.Delete();

        Assert.Equal(0, takeoff.ChildCount());
        Assert.Null(_app.GetItem(area.Guid));
        Assert.Null(_app.GetItem(section.Guid));
    }

    [Fact]
    public void ItemWrapper_SetsFormulasAndEditsProperties()
    {
        var page = _app.GetItem(_page.GUID())!;

        // For plain text, the formula and its string result are the same value.
        Assert.True(page.SetPropertyFormula("Shape", "Circle"));
        Assert.Equal(("Circle", "Circle"), (page.GetPropertyFormula("Shape"), page.GetPropertyResultAsString("Shape")));

        // A ptBoolean formula of "True" reads back as true.
        page.NewProperty("Locked", "True", PropertyTypes.ptBoolean);
        Assert.True(page.GetPropertyResultAsBoolean("Locked"));
        Assert.Equal(1000, page.GetPropertyResultAsInteger("PageHeight"));

        // The count is taken first so the delete can be checked as exactly one fewer property.
        var count = page.PropertyCount();
        page.DeleteProperty("Locked");
        Assert.Null(page.GetProperty("Locked"));
        Assert.Equal(count - 1, page.PropertyCount());
    }

    [Fact]
    public void PropertyObjectWrapper_ReadsAndWritesValues()
    {
        var page = _app.GetItem(_page.GUID())!;
        var width = page.GetProperty("PageWidth")!;

        // One property read as string, integer and float: 2000 in each form.
        Assert.Equal(("PageWidth", "2000", 2000, 2000d), (width.Name, width.ResultAsString, width.ResultAsInteger, width.ResultAsFloat));
        Assert.Equal(_page.GetProperty("Image")!.GUID, page.GetProperty("Image")!.Guid);

        width.Formula = "2400";
        // A ptString property reports its type as "Text", and its group can be set after creation.
        var fileId = page.NewProperty("fileId", "f-1", PropertyTypes.ptString)!;
        fileId.Group = "Boost";

        Assert.Equal(2400, page.GetPropertyResultAsInteger("PageWidth"));
        Assert.Equal(("Boost", "Text"), (page.GetProperty("fileId")!.Group, page.GetProperty("fileId")!.PropertyType));
    }

    [Fact]
    public void JobCache_IndexesJobFolderByGuidAndPath()
    {
        // The area is added before the cache is built, so Initialize picks it up from the host.
        var area = _host.AddItem(@"Job\Takeoff", "Area", "Walls");
        using var cache = new JobCache(_app);

        // Starting from the Job root, the cache learns the job folder, each item's parent GUID and
        // each item's properties, including an ImagePath that exists on disk.
        cache.Initialize(_app.GetItem("Job")!);

        Assert.Equal(_jobFolder, cache.JobFolderPath);
        var page = cache.GetItem(_page.GUID())!;
        Assert.Equal(("Page", "A1.01"), (page.ItemClass, page.Name));
        Assert.True(File.Exists(page.Properties["ImagePath"]));
        Assert.Equal(_host.GetItem(@"Job\Pages")!.GUID(), page.ParentGuid);
        // Lookup by data XML path returns the same object instance as lookup by GUID.
        Assert.Same(page, cache.GetItemByPath(page.DataXMLPath));
        Assert.Equal("Area", cache.GetItem(area.GUID())!.ItemClass);

        // UpdateProperty writes to both the cached item and the host item; an unknown GUID returns
        // false.
        Assert.True(cache.UpdateProperty(area.GUID(), "Color", "255"));
        Assert.Equal("255", cache.Items[area.GUID()].Properties["Color"]);
        Assert.Equal("255", area.GetPropertyResultAsString("Color"));
        Assert.False(cache.UpdateProperty(Guid.NewGuid().ToString("B"), "Color", "1"));
    }

    [Fact]
    public void Application_FromHostObject_RaisesHostEventsUntilDisposed()
    {
        var created = new List<string>();
        _app.OnNewItem += (_, e) => created.Add(e.ItemPath);

        // Only "Walls" is recorded, because Dispose stops host events reaching the handler before
        // "Floors" is added.
        _host.AddItem(@"Job\Takeoff", "Area", "Walls");
        _app.Dispose();
        _host.AddItem(@"Job\Takeoff", "Area", "Floors");

        Assert.Equal([@"Job\Takeoff\Walls"], created);
    }

    [Fact]
    public void JobCache_FollowsHostChangesAndDeletesOfFileLoadedItems()
    {
        var area = _host.AddItem(@"Job\Takeoff", "Area", "Walls");
        using var cache = new JobCache(_app);
        cache.Initialize(_app.GetItem("Job")!);
        var page = cache.GetItem(_page.GUID())!;
        var imagePath = page.Properties["ImagePath"];
        var removed = new List<string>();
        cache.ItemRemoved += (_, e) => removed.Add(e.Guid);

        // Both changes are made on the host after the cache is built. The cache picks up the new
        // Scale while keeping ImagePath, and stores the image GUID under "Image@GUID". The delete
        // raises ItemRemoved once and drops the item from lookup.
        _page.SetPropertyFormula("Scale", "1/8");
        area.Delete();

        Assert.Equal(("1/8", imagePath), (page.Properties["Scale"], page.Properties["ImagePath"]));
        Assert.Equal(_page.GetProperty("Image")!.GUID, page.Properties["Image@GUID"]);
        Assert.Equal([area.GUID()], removed);
        Assert.Null(cache.GetItem(area.GUID()));
    }
}
