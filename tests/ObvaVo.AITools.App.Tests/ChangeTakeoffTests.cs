/*
 * Runs ChangeTakeoffCommand end to end over an in-memory host job, with a scripted picker in place
 * of the dialog. The constructor builds Level 1 holding Walls (sections a and b plus a Note) and
 * Floors (section c), adds a Site folder with a Linear item, selects section a, and writes three
 * template records into a storage folder. Run builds the command, and its showPicker callback
 * calls Pick. Pick waits for both trees to load, records how they look, expands the storage, sets
 * the options and presses OK. Job then sums up the items under Level 1 as one string that each
 * case compares.
 */
using ObvaVo.API.Implementation;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Commands;
using ObvaVo.AITools.App.ViewModels;
using ObvaVoHost;

namespace ObvaVo.AITools.App.Tests;

/// <summary>
/// change-takeoff past the licence gate (called directly with a plain bearer string) over the host stand-in: the
/// picker sees the job's items and the storages' templates of the selected class, and the swap
/// leaves the job as the command's message says.
/// </summary>
public sealed class ChangeTakeoffTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("changetakeoff").FullName;
    private readonly ObvaVoHostApplication _host = new();
    private readonly RecordingUi _ui = new();
    private readonly ObvaVoService _obvaVo;
    private readonly HostItem _level1, _walls, _floors;
    private string _existingTree = "", _templatesBeforeExpand = "", _templatesAfterExpand = "";

    public ChangeTakeoffTests()
    {
        _host.CreateJob(Path.Combine(_folder, "Job"));
        _level1 = _host.AddItem(@"Job\Takeoff", "Folder", "Level 1");
        _walls = _host.AddItem(_level1, "Area", "Walls");
        var s1 = Section(_walls, "a");
        Section(_walls, "b");
        _host.AddItem(_walls, "Note", "Note");
        _floors = _host.AddItem(_level1, "Area", "Floors");
        Section(_floors, "c");
        // This Linear item sits in another folder, and the picker has to leave it out, because the
        // selected item is an Area.
        _host.AddItem(_host.AddItem(@"Job\Takeoff", "Folder", "Site"), "Linear", "Curbs");
        // The selected section stands for its item; with Only Selected Sections it is what moves.
        _host.Select(s1);

        var storage = Path.Combine(_folder, "Storage");
        // Two templates are Linear and one is Area. The picker is expected to show only Brick
        // Wall, under Masonry, and to drop the Paving folder because it has no Area template.
        Record(Path.Combine(storage, "Masonry", "Brick"), "Area", "Brick Wall");
        Record(Path.Combine(storage, "Masonry", "Curb"), "Linear", "Curb");
        Record(Path.Combine(storage, "Paving", "Kerb"), "Linear", "Kerb");
        _host.AddStorage("Company", storage);

        _obvaVo = new ObvaVoService(new ObvaVoApplication(_host));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each case pairs the options with the expected message and Job() summary. With Only Selected
    /// Sections, only section a moves. Delete Original merges into an existing item or replaces the
    /// item with a template. With neither option, the target gets copies of a and b while Walls
    /// keeps its own.
    /// </summary>
    [Theory]
    [InlineData("Floors", false, true, "Moved 1 selected section(s) to 'Floors'.", "Floors:a,c|Walls:b,Note")]
    [InlineData("Floors", true, false, "Merged into 'Floors'.", "Floors:a,b,c")]
    [InlineData("Floors", false, false, "Copied sections to 'Floors'.", "Floors:a,b,c|Walls:a,b,Note")]
    [InlineData("Brick Wall", true, false, "Replaced with 'Brick Wall'.", "Brick Wall:a,b,Note|Floors:c")]
    [InlineData("Brick Wall", false, false, "Added 'Brick Wall' alongside the original.", "Brick Wall:a,b|Floors:c|Walls:a,b,Note")]
    public async Task Swap_LeavesTheJobAsTheMessageSays(string target, bool deleteOriginal, bool onlySelected, string message, string job)
    {
        var exit = await Run(target, deleteOriginal, onlySelected);

        Assert.Equal((int)ExitCode.Success, exit);
        Assert.Contains("success: " + message, _ui.Events);
        Assert.Equal(job, Job());
        // A template item takes the template's class; one change group covers the whole swap.
        Assert.All(Children(_level1), i => Assert.Equal("Area", i.GetClassName()));
        Assert.Equal(["Change Takeoff"], _host.PostedChangeGroups);
        Assert.Equal(0, _host.UpdateDepth);
    }

    [Theory]
    [InlineData("Floors", true, "'Floors' no longer exists in this job.", "Walls:a,b,Note")]
    [InlineData("Walls", false, "'Walls' is the item being changed; choose another item.", "Floors:c|Walls:a,b,Note")]
    public async Task TargetGoneWhileThePickerWasOpen_OrTheItemItself_FailsWithItsError_AndChangesNothing_PickerListsOnlyTheClass(
        string target, bool deleteWhileOpen, string error, string job)
    {
        // The callback runs after the target is picked and before OK, so deleting the target there
        // checks that the command looks for it again. The Walls case instead picks the very item
        // being changed.
        var exit = await Run(target, true, false, chosen => { if (deleteWhileOpen) _host.GetItem(chosen.ItemGuid!)!.Delete(); });

        Assert.Equal((int)ExitCode.RequestFailed, exit);
        Assert.Contains("error: " + error, _ui.Events);
        Assert.Equal(job, Job());
        Assert.Empty(_host.PostedChangeGroups);
        // Other classes and the folders left empty without them are not offered; a storage is
        // read only when expanded.
        Assert.Equal("Level 1(Floors,Walls)", _existingTree);
        Assert.Equal("Company()", _templatesBeforeExpand);
        Assert.Equal("Company(Masonry(Brick Wall))", _templatesAfterExpand);
    }

    private Task<int> Run(string target, bool deleteOriginal, bool onlySelected, Action<TakeoffNode>? whileOpen = null)
    {
        // The picker callback ignores its second argument and returns true, as if the dialog had
        // closed with OK.
        var command = new ChangeTakeoffCommand(_obvaVo, _ui, new NoAnalytics(),
            (itemClass, ct) => TemplateLoader.LoadTemplatesAsync(_obvaVo, itemClass, ct),
            new ChangeTakeoffOrchestrator(_obvaVo, new ObvaVoTransactions(_obvaVo, _ui, _ui)),
            new TypeIconRegistry(_obvaVo),
            showPicker: (vm, _) => Pick(vm, target, deleteOriginal, onlySelected, whileOpen));
        // The command hands its load results to the caller's context, as on the UI thread.
        return Task.Run(() =>
        {
            // The base SynchronizationContext posts callbacks to the thread pool, so work the
            // command posts to this context still runs while Pick blocks this thread.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return command.ExecuteAsync("test-token", []);
        });
    }

    /// <summary>What the dialog does: wait for both trees, expand the storage, tick, pick, OK.</summary>
    private bool? Pick(ChangeTakeoffViewModel vm, string target, bool deleteOriginal, bool onlySelected, Action<TakeoffNode>? whileOpen)
    {
        // The test fails if either tree is still loading after 10 seconds.
        Assert.True(SpinWait.SpinUntil(() => !vm.IsLoadingExisting && !vm.IsLoadingTemplates, TimeSpan.FromSeconds(10)));
        _existingTree = Describe(vm.ExistingItemRoots);
        _templatesBeforeExpand = Describe(vm.TemplateRoots);
        // Expanding the storage is what fills its children, so the description before this reads
        // Company() and the one after shows Masonry(Brick Wall).
        vm.EnsureStorageLoadedAsync(vm.TemplateRoots.Single()).GetAwaiter().GetResult();
        _templatesAfterExpand = Describe(vm.TemplateRoots);

        vm.DeleteOriginalItem = deleteOriginal;
        vm.OnlySelectedSections = onlySelected;
        // Single throws unless exactly one item node across both trees has the target name, so the
        // names of job items and templates must not collide.
        vm.SelectedNode = Flatten(vm.ExistingItemRoots.Concat(vm.TemplateRoots)).Single(n => n.Name == target && n.Kind == NodeKind.Item);
        whileOpen?.Invoke(vm.SelectedNode);
        vm.OkCommand.Execute(null);
        return true;
    }

    /// <summary>Items under Level 1 by name: their sections (by geometry) and other children.</summary>
    private string Job() => string.Join("|", Children(_level1).OrderBy(i => i.GetPropertyResultAsString("Name")).Select(i =>
        i.GetPropertyResultAsString("Name") + ":" + string.Join(",", Children(i)
            .Select(c => c.GetClassName().Contains("Section") ? c.GetPropertyResultAsString("DigitizerData") : c.GetPropertyResultAsString("Name"))
            .Order(StringComparer.OrdinalIgnoreCase))));

    private static IEnumerable<HostItem> Children(HostItem item) => Enumerable.Range(0, item.ChildCount()).Select(i => item.ChildItem(i)!);

    /// <summary>
    /// Walks depth first and yields each node before its children.
    /// </summary>
    private static IEnumerable<TakeoffNode> Flatten(IEnumerable<TakeoffNode> nodes) => nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    /// <summary>
    /// An item prints as its name, and any other node prints as name(children), as in Level
    /// 1(Floors,Walls); a storage with no children prints as Company().
    /// </summary>
    private static string Describe(IEnumerable<TakeoffNode> nodes) =>
        string.Join(",", nodes.Select(n => n.Kind == NodeKind.Item ? n.Name : $"{n.Name}({Describe(n.Children)})"));

    private HostItem Section(HostItem item, string geometry)
    {
        // The geometry string is what Job() prints for a section, so sections a, b and c can be
        // told apart after they are moved or copied.
        var section = _host.AddItem(item, "Area Section", "");
        section.SetPropertyFormula("DigitizerData", geometry);
        return section;
    }

    private static void Record(string folder, string itemClass, string name)
    {
        Directory.CreateDirectory(folder);
        // Each record folder holds one Data.xml with a single Item element that gives its class,
        // name and a new braced GUID. The picker shows the parent folder (Masonry) and the Name,
        // not the record folder's own name (Brick).
        File.WriteAllText(Path.Combine(folder, "Data.xml"), $"""<Item Class="{itemClass}" Name="{name}" GUID="{Guid.NewGuid():B}" />""");
    }

    /// <summary>
    /// Every analytics call does nothing, so the command runs without sending any events.
    /// </summary>
    private sealed class NoAnalytics : IPendoAnalyticsService
    {
        public void SetVisitorContext(string visitorId, string? accountId = null) { }
        public void TrackEvent(string eventName, Dictionary<string, object>? properties = null, string? syntheticUrl = null) { }
    }
}
