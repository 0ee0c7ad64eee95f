/*
 * Drives AITakeoffService end to end against a stub AI server and an in-memory host that holds one
 * job. A test adds pages to the host, looks up their image paths through ObvaVoService, submits
 * the images, turns the returned predictions into takeoff items and then reads those items back
 * from the host's item tree. AIApiFixture starts the server once for the test class and builds a
 * new service from its URL. Each test instance gets its own job folder, host and service. The job
 * is created on the first added page, and ObvaVoService is built on first use, which in every test
 * comes after the pages have been added.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using BelveRia.SDK.Clients;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.Project;
using Microsoft.AspNetCore.Builder;
using ObvaVo.API.Implementation;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services;
using ObvaVoHost;

namespace ObvaVo.AITools.App.Tests;

/// <summary>The AI API stand-in, shared by the takeoff tests.</summary>
public sealed class AIApiFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// This is read from the running app, so it is valid only after InitializeAsync has started the
    /// server.
    /// </summary>
    public string BaseUrl => StubServices.StubServer.BaseUrl(App);

    /// <summary>
    /// The tests start behind the licence gate: the service is called directly with a plain bearer
    /// string, which the AI stand-in takes.
    /// </summary>
    public const string Token = "test-token";

    /// <summary>
    /// Each call makes a new service whose two clients are aimed at the same server; the test class
    /// takes one of these per test instance.
    /// </summary>
    public AITakeoffService Service() => new(new BoostClient(BaseUrl), new SseEventService(BaseUrl));

    public async Task InitializeAsync() => App = await StubServices.StubServer.StartAsync();

    public async Task DisposeAsync() => await App.StopAsync();

    /// <summary>The head of a PNG of the given size: all the stand-in reads of a page image.</summary>
    public static byte[] Png(int width, int height)
    {
        // The buffer is 33 bytes: the 16 fixed bytes at offset 0, then width and height as
        // big-endian 32-bit integers at offsets 16 and 20, then two set bytes at 24 and 25, with
        // the rest left zero. For example, Png(2000, 1000) writes 00 00 07 D0 and then 00 00 03
        // E8.
        var b = new byte[33];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(20), height);
        b[24] = 8; b[25] = 2;
        return b;
    }
}

/// <summary>AITakeoffService against the AI API stand-in and the host stand-in with one open job.</summary>
public sealed class AITakeoffServiceTests(AIApiFixture api) : IClassFixture<AIApiFixture>, IDisposable
{
    private readonly string _jobFolder = Directory.CreateTempSubdirectory("ai-takeoff").FullName;
    private readonly ObvaVoHostApplication _host = new() { CurrentVersion = "11.2.0", Edition = "Professional" };
    private readonly AITakeoffService _service = api.Service();
    private ObvaVoService? _obvaVo;

    /// <summary>
    /// This is built on first use, and every test adds its pages before touching it, so it wraps a
    /// host whose job is already open.
    /// </summary>
    private ObvaVoService ObvaVo => _obvaVo ??= new ObvaVoService(new ObvaVoApplication(_host));

    public void Dispose() => Directory.Delete(_jobFolder, recursive: true);

    /// <summary>A page of the given size whose image is half that size, so page and image scale differ.</summary>
    private string AddPage(string name, int width = 4000, int height = 2000, byte[]? image = null)
    {
        // The first page creates the job in this instance's temporary folder, and later pages are
        // added to that job.
        if (!_host.IsJobOpen) _host.CreateJob(_jobFolder);
        // With the defaults, a 4000×2000 page gets a 2000×1000 image. An image that is passed in
        // is stored as given, such as text bytes the AI server rejects. The method returns the new
        // page's GUID.
        return _host.AddPage(name, width, height, image ?? AIApiFixture.Png(width / 2, height / 2)).GUID();
    }

    /// <summary>
    /// The job's pages are reloaded on every call and mapped from page GUID to image path.
    /// </summary>
    private string ImagePath(string pageGuid) => ObvaVo.LoadJobPages().ToImageMap()[pageGuid];

    private PageSubmission Submission(string pageGuid, ProjectOptions options) => new(pageGuid, ImagePath(pageGuid), options, -1, 0);

    private HostItem[] Children(string path, string? type = null)
    {
        var item = _host.GetItem(path);
        Assert.NotNull(item);
        // The item must exist, or the test fails. Its direct children are listed in index order,
        // and when a type is given only children of that ItemType are kept.
        return Enumerable.Range(0, item.ChildCount()).Select(i => item.ChildItem(i)!)
            .Where(c => type == null || c.ItemType == type).ToArray();
    }

    /// <summary>
    /// Reads the section's DigitizerData XML and returns each Point element's X and Y in document
    /// order. The invariant culture makes a decimal point parse the same way under any locale.
    /// </summary>
    private static (double X, double Y)[] Points(HostItem section) =>
        XDocument.Parse(section.GetPropertyFormula("DigitizerData")!).Root!.Elements("Point")
            .Select(p => (double.Parse(p.Attribute("X")!.Value, CultureInfo.InvariantCulture), double.Parse(p.Attribute("Y")!.Value, CultureInfo.InvariantCulture)))
            .ToArray();

    private static string? Name(HostItem item) => item.GetPropertyResultAsString("Name");

    /// <summary>
    /// Lets GUIDs compare regardless of braces and case: "{AB-12}" and "ab-12" both become "ab-12",
    /// and null becomes an empty string.
    /// </summary>
    private static string Bare(string? guid) => (guid ?? string.Empty).Trim('{', '}').ToLowerInvariant();

    /// <summary>
    /// The lock guards the list against concurrent Report calls, and tests sort the values before
    /// comparing them, so only which numbers were reported matters, not the order they came in.
    /// </summary>
    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task AreaTakeoff_OfPageImage_CreatesNetAreaSectionsScaledToThePage()
    {
        var page = AddPage("A1.01");

        var project = await _service.SubmitAndAwaitAsync(AIApiFixture.Token, ImagePath(page), new ProjectOptions { NetArea = true },
            -1, 0, skipApiResponseLogging: true);
        // The mapper returns a folder and item pair only for net-area predictions, so every other
        // process type is skipped and only Area\Net Area is created.
        _service.CreateTakeoffItems(ObvaVo, project, ObvaVo.CurrentJobId!, page,
            pt => pt == ProcessType.AreaNetArea ? ("Area", "Net Area") : null, pageRotation: 0);

        // The predictions must line up with the created sections, because the loop below pairs the
        // two lists by position with Zip.
        var expected = project.Predictions.Where(p => p.ProcessType == ProcessType.AreaNetArea).ToList();
        var sections = Children(@"Job\Takeoff\Area\Net Area", "Area Section");
        Assert.NotEmpty(expected);
        Assert.Equal(expected.Count, sections.Length);
        Assert.Equal(["Net Area"], Children(@"Job\Takeoff\Area").Select(Name));
        foreach (var (prediction, section) in expected.Zip(sections))
        {
            Assert.All(prediction.Points.Zip(Points(section)), p =>
            {
                // Prediction points are fractions of the page and are scaled to the 4000×2000
                // page, not the 2000×1000 image. An X of 0.25 becomes 1000 and a Y of 0.5 becomes
                // 1000, each within 0.01.
                Assert.Equal(p.First.X * 4000, p.Second.X, 0.01);
                Assert.Equal(p.First.Y * 2000, p.Second.Y, 0.01);
            });
            // Zip stops at the shorter list, so the point counts are compared separately to catch
            // points that are extra or missing.
            Assert.Equal(prediction.Points.Count, Points(section).Length);
            Assert.Equal(Bare(page), Bare(section.GetPropertyResultAsString("PageGuid")));
            Assert.Equal("True", section.GetPropertyResultAsString("Visible"));
            // Each net-area section must hold exactly one child, and that child must be a visible
            // Area Subtract Section.
            var backout = Assert.Single(Enumerable.Range(0, section.ChildCount()).Select(i => section.ChildItem(i)!));
            Assert.Equal("Area Subtract Section", backout.ItemType);
            Assert.Equal("True", backout.GetPropertyResultAsString("Visible"));
        }
    }

    [Fact]
    public async Task LinearTakeoff_CreatesLinearItemsInWalls()
    {
        var page = AddPage("A1.01");
        const string itemName = "Linear";

        var project = await _service.SubmitAndAwaitAsync(AIApiFixture.Token, ImagePath(page), new ProjectOptions { Linear = true }, -1, 0);
        // The mapper names both Linear and Double Walls items, yet the test expects only a Linear
        // item under Walls, with one Linear Section for every prediction in the project.
        _service.CreateLinearTakeoffItems(ObvaVo, project, ObvaVo.CurrentJobId!, page, pt => pt switch
        {
            ProcessType.Linear => "Linear",
            ProcessType.DoubleWall => "Double Walls",
            _ => null
        }, false, "Walls", 0);

        Assert.Equal([itemName], Children(@"Job\Takeoff\Walls").Select(Name));
        // This holds only if every prediction the project returns is one the mapper places under
        // Linear.
        Assert.Equal(project.Predictions.Count, Children($@"Job\Takeoff\Walls\{itemName}", "Linear Section").Length);
    }

    [Fact]
    public async Task TakeoffPlan_OverTwoPages_CreatesEachItemOnceWithBothPagesAndOnlyChosenCounts()
    {
        // The two pages differ in size, 4000×2000 and 3000×2400, and each gets an image half its
        // size.
        string[] pages = [AddPage("A1.01"), AddPage("A1.02", 3000, 2400)];
        var progress = new Recorder();

        // Both submissions ask for area, linear and count predictions over SSE, and progress is
        // expected to receive 1 and 2, one report per page.
        var outcomes = await _service.SubmitPagesAsync(AIApiFixture.Token, pages.Select(p => Submission(p,
            new ProjectOptions { NetArea = true, Linear = true, Count = true, UseSseService = true })).ToList(), progress);

        // Planning is kept apart from execution: every page's predictions go into one builder, and
        // ExecuteTakeoffPlan writes them in one pass. That is how an item found on both pages ends
        // up created once, with sections from each page.
        var plan = new TakeoffPlanBuilder();
        // The set ignores case, so the lowercase door still selects the Door label, while Elevator
        // is chosen but never found on these pages.
        var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "door", "Sink", "Elevator" };
        foreach (var outcome in outcomes)
        {
            Assert.NotNull(outcome.Project);
            _service.PlanAreaItems(plan, outcome.Project, outcome.Page.PageGuid, pt => pt == ProcessType.AreaNetArea ? ("Area", "Net Area") : null, pageRotation: 0);
            // The height of 9.5 is stored on the Walls\Linear item, and the test reads it back
            // below as the string "9.5".
            _service.PlanLinearItems(plan, outcome.Project, outcome.Page.PageGuid, pt => pt == ProcessType.Linear ? "Linear" : null, false, "Walls", height: 9.5, pageRotation: 0);
            _service.PlanCountItems(ObvaVo, plan, outcome.Project, outcome.Page.PageGuid, chosen, 0);
        }
        _service.ExecuteTakeoffPlan(ObvaVo, ObvaVo.CurrentJobId!, plan.Build());

        // The values are sorted because the two pages may finish in either order.
        Assert.Equal([1, 2], progress.Values.Order());
        // Builds the distinct, normalised page GUIDs of an item's sections, sorted and joined with
        // commas, so the result compares with bothPages whatever the section order or the GUID
        // braces and case.
        string PagesOf(string path, string type) => string.Join(",", Children(path, type).Select(s => Bare(s.GetPropertyResultAsString("PageGuid"))).Distinct().Order());
        var bothPages = string.Join(",", pages.Select(Bare).Order());
        Assert.Equal(["Net Area"], Children(@"Job\Takeoff\Area").Select(Name));
        Assert.Equal(bothPages, PagesOf(@"Job\Takeoff\Area\Net Area", "Area Section"));
        Assert.Equal(bothPages, PagesOf(@"Job\Takeoff\Walls\Linear", "Linear Section"));
        Assert.Equal("9.5", _host.GetItem(@"Job\Takeoff\Walls\Linear")!.GetPropertyResultAsString(AITakeoffService.HeightProperty));

        // The stand-in labels its symbols Door, Sink, Toilet, ... in turn; Elevator is too far down
        // the list for these pages, so only the chosen labels it found become items, each in its category folder.
        Assert.Null(_host.GetItem(@"Job\Takeoff\Other"));
        foreach (var (folder, label) in new[] { ("Doors", "Door"), ("Plumbing Fixtures", "Sink") })
        {
            Assert.Equal([label], Children($@"Job\Takeoff\{folder}").Select(Name));
            var sections = Children($@"Job\Takeoff\{folder}\{label}", "Count Section");
            Assert.Equal(bothPages, PagesOf($@"Job\Takeoff\{folder}\{label}", "Count Section"));
            // The points across all of an item's sections must equal the number of predictions
            // with that label on both pages, so no chosen detection is dropped or doubled.
            Assert.Equal(outcomes.Sum(o => o.Project!.Predictions.Count(p => p.Label == label)), sections.Sum(s => Points(s).Length));
        }
    }

    [Fact]
    public async Task DetectedScale_IsWrittenToAnUnscaledPage_AndAScaledPageKeepsAutoScaleOff()
    {
        var unscaled = AddPage("A1.01");
        var scaled = AddPage("A1.02");
        // The second page is given a scale of 96 before either page is checked, so only the first
        // page counts as unscaled.
        ObvaVo.SetPageProperty(scaled, AITakeoffService.ScaleGroup, AITakeoffService.ScaleProperty, "96");
        ProjectOptions unscaledOptions = new() { Linear = true }, scaledOptions = new() { Linear = true };

        // Both pages are checked before submitting, and AutoScale is expected to be switched on
        // only in the options of the page that has no scale.
        _service.EnableAutoScaleIfNeeded(ObvaVo, unscaled, unscaledOptions);
        _service.EnableAutoScaleIfNeeded(ObvaVo, scaled, scaledOptions);
        var project = await _service.SubmitAndAwaitAsync(AIApiFixture.Token, ImagePath(unscaled), unscaledOptions, -1, 0);
        // The scale found in the project is written to the unscaled page and is expected to read
        // back as 48, while the scaled page keeps its 96.
        _service.ApplyDetectedScale(ObvaVo, unscaled, ImagePath(unscaled), project);

        Assert.True(unscaledOptions.AutoScale);
        Assert.False(scaledOptions.AutoScale);
        Assert.Equal("48", ObvaVo.GetPageProperty(unscaled, AITakeoffService.ScaleGroup, AITakeoffService.ScaleProperty));
        Assert.Equal("96", ObvaVo.GetPageProperty(scaled, AITakeoffService.ScaleGroup, AITakeoffService.ScaleProperty));
    }

    [Fact]
    public async Task SubmitPages_APageTheApiFails_GetsItsErrorWhileTheOtherSucceeds()
    {
        var good = AddPage("A1.01");
        // Text bytes stand in place of an image, and the AI server rejects them with a "not a PNG
        // or JPEG" error.
        var bad = AddPage("A1.02", image: Encoding.UTF8.GetBytes("not an image"));
        var progress = new Recorder();

        var outcomes = await _service.SubmitPagesAsync(AIApiFixture.Token,
            [Submission(good, new ProjectOptions { Footprint = true, UseSseService = true }), Submission(bad, new ProjectOptions { Footprint = true })], progress);

        // Outcomes come back in submission order, one per page. A failing page yields an Error and
        // no Project instead of throwing, so the good page still gets its predictions, and
        // progress still counts both pages.
        Assert.Equal([good, bad], outcomes.Select(o => o.Page.PageGuid));
        Assert.Null(outcomes[0].Error);
        Assert.Contains(outcomes[0].Project!.Predictions, p => p.ProcessType == ProcessType.AreaFootprint);
        Assert.Null(outcomes[1].Project);
        Assert.Contains("not a PNG or JPEG", outcomes[1].Error!.Message);
        Assert.Equal([1, 2], progress.Values.Order());
    }

    [Fact]
    public async Task SubmitPages_Cancelled_ThrowsOperationCanceled()
    {
        var page = AddPage("A1.01");
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call. ThrowsAnyAsync also accepts
        // TaskCanceledException, which derives from OperationCanceledException.
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.SubmitPagesAsync(AIApiFixture.Token,
            [Submission(page, new ProjectOptions { NetArea = true, UseSseService = true })], null, cts.Token));
    }
}
