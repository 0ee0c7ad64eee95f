/*
 * Tests UpdateManager against the stub server's update feed. UpdateFeedFixture is shared by the
 * whole class: it writes four installers to a temp folder, starts the server, and points
 * UpdateFeed:Folder at that folder. Each test instance gets its own storage folder. Manager()
 * builds a fresh UpdateManager over that storage on every call, so a test can show that downloads,
 * pending updates and skip markers persist across instances.
 */
using Microsoft.AspNetCore.Builder;
using ObvaVo.AITools.App.Configuration;
using ObvaVo.AITools.App.Services;

namespace ObvaVo.AITools.App.Tests;

/// <summary>The update feed stand-in serving a folder with four installers.</summary>
public sealed class UpdateFeedFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string Folder { get; } = Directory.CreateTempSubdirectory("feed").FullName;
    public string FeedUrl => StubServices.StubServer.BaseUrl(App) + "updates/appcast.xml";

    public async Task InitializeAsync()
    {
        // Bytes are i*7 truncated to a byte, so contents are deterministic. The 1.5.0 installer is
        // 300,000 bytes, large enough to produce more than one progress report. 1.5.0-beta.1 sits
        // between 1.4.0 and 1.5.0.
        foreach (var (version, size) in new[] { ("1.2.0", 500), ("1.4.0", 700), ("1.5.0-beta.1", 900), ("1.5.0", 300_000) })
            File.WriteAllBytes(Path.Combine(Folder, $"ObvaVoAITools-{version}.exe"), Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        App = await StubServices.StubServer.StartAsync();
        App.Configuration["UpdateFeed:Folder"] = Folder;
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        Directory.Delete(Folder, recursive: true);
    }
}

public sealed class UpdateManagerTests(UpdateFeedFixture feed) : IClassFixture<UpdateFeedFixture>, IDisposable
{
    private readonly string _storage = Directory.CreateTempSubdirectory("updates").FullName;

    public void Dispose() => Directory.Delete(_storage, recursive: true);

    /// <summary>
    /// With 1.3.0 installed, the feed has 1.4.0 and 1.5.0 newer, and 1.5.0 is the one offered.
    /// </summary>
    private UpdateManager Manager(string installed = "1.3.0") => new(feed.FeedUrl, installed, _storage);

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    /// <summary>
    /// Parts compare numerically (10 &gt; 9), "1.2" equals "1.2.0", a release beats its own
    /// pre-release, beta.10 beats beta.2, and an unparseable candidate is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.5.0", "1.5.0-beta.1", true)]
    [InlineData("1.5.0-beta.1", "1.5.0", false)]
    [InlineData("1.5.0-beta.10", "1.5.0-beta.2", true)]
    [InlineData("garbage", "1.0.0", false)]
    public void IsNewerVersion_NumericPartsAndPreReleaseBelowRelease(string candidate, string installed, bool newer) =>
        Assert.Equal(newer, UpdateManager.IsNewerVersion(candidate, installed));

    /// <summary>
    /// Only the newest newer version is offered: 1.3.0 skips 1.4.0 for 1.5.0. When nothing is
    /// newer, CheckForUpdatesAsync returns VersionMismatch and nothing is pending.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", "1.5.0")]
    [InlineData("1.5.0-beta.1", "1.5.0")]
    [InlineData("1.5.0", null)]
    [InlineData("2.0.0", null)]
    public async Task Feed_OffersNewestNewerVersionAndDownloadsIt(string installed, string? expected)
    {
        var manager = Manager(installed);
        Assert.Equal(expected, (await manager.CheckForUpdateAsync())?.Version);
        Assert.Equal(expected != null, await manager.IsUpdateAvailableAsync());
        Assert.Equal(expected != null ? ExitCode.PluginUpdateAvailable : ExitCode.VersionMismatch, await manager.CheckForUpdatesAsync());
        Assert.Equal(expected, manager.GetPendingUpdate()?.Version);
    }

    [Fact]
    public async Task Feed_Unreachable_NoUpdateInsteadOfThrowing()
    {
        // Nothing listens on port 1 on loopback, so the connection fails and the check yields null
        // instead of an exception.
        var manager = new UpdateManager("http://127.0.0.1:1/updates/appcast.xml", "1.0.0", _storage);
        Assert.Null(await manager.CheckForUpdateAsync());
    }

    [Fact]
    public async Task Download_ReportsProgressAndIsKeptAsPendingAcrossRuns()
    {
        // Three separate managers check, download and read back the update, so the pending record
        // must live in _storage.
        var item = (await Manager().CheckForUpdateAsync())!;
        var progress = new Recorder();

        var pending = await Manager().DownloadAndAwaitAsync(item, progress);

        Assert.NotNull(pending);
        Assert.True(progress.Values.Count > 1);
        // Progress never decreases and ends at exactly 1.0.
        Assert.Equal(progress.Values.OrderBy(v => v), progress.Values);
        Assert.Equal(1.0, progress.Values[^1]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(feed.Folder, "ObvaVoAITools-1.5.0.exe")), File.ReadAllBytes(pending.InstallerPath));
        var kept = Manager().GetPendingUpdate();
        Assert.Equal(("1.5.0", pending.InstallerPath, 300_000L, pending.Sha256), (kept?.Version, kept?.InstallerPath, kept?.ExpectedSize, kept?.Sha256));
        // Once 1.5.0 is the installed version, the pending 1.5.0 is no longer newer and is not
        // returned.
        Assert.Null(Manager("1.5.0").GetPendingUpdate());
    }

    [Fact]
    public async Task PendingUpdate_InstallerChangedAfterDownload_IsDropped()
    {
        var pending = (await Manager().DownloadAndAwaitAsync((await Manager().CheckForUpdateAsync())!, new Recorder()))!;
        var bytes = File.ReadAllBytes(pending.InstallerPath);
        // Flipping the first byte keeps the size but changes the content, so the stored hash no
        // longer matches and the pending update is dropped.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(pending.InstallerPath, bytes);

        Assert.Null(Manager().GetPendingUpdate());
    }

    [Fact]
    public void SkippedVersion_StaysSkippedUntilCleared()
    {
        // The marker is kept in storage and matches only the exact version written.
        Manager().WriteSkippedUpdateMarker("1.5.0");
        Assert.True(Manager().IsVersionSkipped("1.5.0"));
        Assert.False(Manager().IsVersionSkipped("1.6.0"));
        Manager().ClearSkippedUpdate();
        Assert.False(Manager().IsVersionSkipped("1.5.0"));
    }

    [Fact]
    public async Task FetchUpgradeUrl_HandsTheServicesAddressToLicenseConfig()
    {
        // AIToolsLicenseConfig is static, so the fetched URL stays visible to later code in the
        // process.
        await Manager().FetchUpgradeUrlAsync(default);
        Assert.Equal(StubServices.StubServer.BaseUrl(feed.App) + "updates/upgrade", AIToolsLicenseConfig.GetContentUrl());
    }
}
