using BelveRia.SDK.Clients;
using BelveRia.SDK.Models.Common;
using FileService.SDK.Services;
using ObvaVo.API.Implementation;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services;
using ObvaVo.AITools.App.Services.Commands;
using ObvaVoHost;
using StubServices;

namespace ObvaVo.AITools.App.Tests;

/// <summary>
/// ai-autocount's counting work past the licence gate (called directly with a plain bearer string)
/// on the AI API and file service stand-ins and the host stand-in: a landscape and a portrait plan,
/// and a page whose image the AI cannot read. The pages hold the file ids an earlier run uploaded
/// (turning a PNG or PDF page into a JPEG needs the WPF codecs, which Linux lacks).
/// </summary>
public sealed class AutoCountTests : IAsyncLifetime, IDisposable
{
    // The reference box (cx, cy, w, h), drawn on the first page (2000×1000).
    private static readonly double[] Box = [0.3, 0.4, 0.05, 0.05];

    private readonly string _jobFolder = Directory.CreateTempSubdirectory("autocount").FullName;
    private readonly ObvaVoHostApplication _host = new();
    private readonly RecordingUi _ui = new();
    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;
    private ObvaVoService _obvaVo = null!;
    private AIAutoCountCommand _command = null!;
    private List<PageEntry> _pages = null!;

    public async Task InitializeAsync()
    {
        _server = await StubServer.StartAsync();
        _host.CreateJob(Path.Combine(_jobFolder, "Job"));
        _host.AddPage("A1.01", 2000, 1000);
        _host.AddPage("A1.02", 1200, 1600);
        _host.AddPage("A1.03", image: "not an image"u8.ToArray());
        _obvaVo = new ObvaVoService(new ObvaVoApplication(_host));
        _pages = _obvaVo.LoadJobPages();

        var url = _server.BaseUrl();
        var fileService = new FileServiceClient(url);
        fileService.SetBearerToken("test-token");
        foreach (var page in _pages)
            PageImageConverter.PersistFileId(page.Guid, await fileService.UploadFileAsync(page.ImagePath!), page.ImagePath!, _obvaVo);
        _command = new AIAutoCountCommand(_obvaVo, new ObvaVoTransactions(_obvaVo, _ui, _ui), fileService,
            new CountAnythingClient(url), new SseEventService(url), _ui, null!);
    }

    [Fact]
    public async Task NewItem_GetsOneSectionPerMatchOnItsPage_ShapeAndColour_AndTheUnreadablePageIsReported()
    {
        var result = await _command.CountAsync("test-token", _pages[0], Box, false, _pages, "Outlets", null, ShapeTypes.Oval, 255);

        var item = _host.GetItem(result.ItemGuid!)!;
        Assert.Equal(@"Job\Takeoff\Count\Outlets", item.FullPath());
        var sections = Enumerable.Range(0, item.ChildCount()).Select(i => item.ChildItem(i)!).ToList();
        var byPage = sections.GroupBy(s => s.GetPropertyResultAsString("PageGuid")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        Assert.Equal(new Dictionary<string, int>
        {
            [_pages[0].Guid] = Matches(2000, 1000),
            [_pages[1].Guid] = Matches(1200, 1600),
        }, byPage);
        Assert.Equal(sections.Count, result.Count);
        Assert.All(sections, s => Assert.Equal("True", s.GetPropertyResultAsString("Visible")));
        // The first match on A1.01 is centred at (0.1, 0.4) of the 2000×1000 page.
        Assert.Contains("X=\"200\" Y=\"400\"", sections[0].GetPropertyFormula("DigitizerData"));

        Assert.Equal("Oval", _obvaVo.GetItemProperty(result.ItemGuid!, "Symbol Shape"));
        Assert.StartsWith("<Points>", _obvaVo.GetItemProperty(result.ItemGuid!, "Oval"));
        Assert.Equal("255", _obvaVo.GetItemProperty(result.ItemGuid!, "Color"));
        Assert.Contains("Auto Count", _host.PostedChangeGroups);
        Assert.Equal(0, _host.UpdateDepth);

        Assert.Contains("not an image", Assert.Single(result.FailedPages, f => f.Key == "A1.03").Value);
        Assert.Contains(_ui.Events, e => e.StartsWith("success: Auto Count complete") && e.Contains("A1.03"));
    }

    [Fact]
    public async Task ChosenExistingItem_IsReused()
    {
        var existing = _host.AddItem(@"Job\Takeoff", "Count", "Sprinklers");

        var result = await _command.CountAsync("test-token", _pages[0], Box, true, [_pages[1]], "", existing.GUID(), ShapeTypes.Square, 0);

        Assert.Equal(existing.GUID(), result.ItemGuid);
        Assert.Equal(Matches(1200, 1600), existing.ChildCount());
        Assert.Equal("Square", _obvaVo.GetItemProperty(existing.GUID(), "Shape"));
        Assert.Equal(existing.GUID(), Assert.Single(_obvaVo.GetAllCountItems()).Guid, StringComparer.OrdinalIgnoreCase);
    }

    private static int Matches(int width, int height) => BelveRiaImages.Matches(width, height, (2000, 1000), Box, false).Count;

    public async Task DisposeAsync() => await _server.StopAsync();

    public void Dispose() => Directory.Delete(_jobFolder, recursive: true);
}
