/*
 * Runs AIAutoScaleCommand against a stub AI server and an in-memory host job with three pages: a
 * landscape page, a portrait page and one whose image is text. DetectScalesAsync submits the pages
 * through the delegate it is given and returns per-page results together with the raw outcomes.
 * ApplyScales then writes only the results passed to it, using those outcomes. Each test gets its
 * own server, job folder and host, all set up in InitializeAsync and torn down by DisposeAsync and
 * Dispose.
 */
using BelveRia.SDK.Clients;
using ObvaVo.API.Implementation;
using ObvaVo.AITools.App.Services;
using ObvaVo.AITools.App.Services.Commands;
using ObvaVoHost;

namespace ObvaVo.AITools.App.Tests;

/// <summary>
/// ai-autoscale past the licence gate (called directly with a plain bearer string) on the AI API and host stand-ins:
/// a landscape, a portrait and an unreadable page.
/// </summary>
public sealed class AutoScaleTests : IAsyncLifetime, IDisposable
{
    private readonly string _jobFolder = Directory.CreateTempSubdirectory("autoscale").FullName;
    private readonly ObvaVoHostApplication _host = new();
    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;
    private ObvaVoService _obvaVo = null!;
    private AITakeoffService _takeoff = null!;
    private AIAutoScaleCommand _command = null!;
    private string _landscape = "", _portrait = "", _broken = "";

    public async Task InitializeAsync()
    {
        _server = await StubServices.StubServer.StartAsync();
        _host.CreateJob(Path.Combine(_jobFolder, "Job"));
        _landscape = _host.AddPage("A1.01", 2000, 1000).GUID();
        _portrait = _host.AddPage("A1.02", 1000, 2000).GUID();
        _broken = _host.AddPage("A1.03", image: "not an image"u8.ToArray()).GUID();
        _obvaVo = new ObvaVoService(new ObvaVoApplication(_host));
        var url = StubServices.StubServer.BaseUrl(_server);
        _takeoff = new AITakeoffService(new BoostClient(url), new SseEventService(url));
        _command = new AIAutoScaleCommand(_obvaVo, _takeoff, null!, null!);
    }

    [Fact]
    public async Task EachPageGetsItsScaleOrError_AndOnlyKeptPagesAreWritten()
    {
        // The submit step is passed in as a delegate, so the command's submissions go straight to
        // AITakeoffService with the test token.
        var (results, outcomes) = await _command.DetectScalesAsync("test-token", _obvaVo.LoadJobPages(),
            submissions => _takeoff.SubmitPagesAsync("test-token", submissions));

        Assert.Equal([_landscape, _portrait, _broken], results.Select(r => r.PageGuid));
        // Results keep page order, so the 2000×1000 page reads 48 and the 1000×2000 page reads
        // 100.
        Assert.Equal([48.0, 100.0], results.Take(2).Select(r => r.Scale!.FloatValue!.Value));
        var broken = results[2];
        Assert.False(broken.HasScale);
        Assert.Null(broken.Scale);
        Assert.Contains("not a PNG or JPEG", broken.ErrorMessage);

        // The user unticks the portrait page; the failed page is never offered.
        Assert.Equal(1, _command.ApplyScales([results[0]], outcomes));

        // Only the one result passed in is written, so the portrait page stays without a scale
        // even though one was detected, and the broken page never had one.
        Assert.Equal("48", _obvaVo.GetPageProperty(_landscape, AITakeoffService.ScaleGroup, AITakeoffService.ScaleProperty));
        Assert.Null(_obvaVo.GetPageProperty(_portrait, AITakeoffService.ScaleGroup, AITakeoffService.ScaleProperty));
        Assert.Null(_obvaVo.GetPageProperty(_broken, AITakeoffService.ScaleGroup, AITakeoffService.ScaleProperty));
    }

    public async Task DisposeAsync() => await _server.StopAsync();

    public void Dispose() => Directory.Delete(_jobFolder, recursive: true);
}
