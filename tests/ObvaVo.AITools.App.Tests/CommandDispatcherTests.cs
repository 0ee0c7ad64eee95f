/*
 * Checks how the command dispatcher turns command-line arguments into exit codes and dialogs when
 * the licence gate refuses. The dispatcher is built over a stub HTTP server, an in-memory
 * credential store and a recording UI. Each test instance starts its own server in InitializeAsync
 * and stops it in DisposeAsync. Every dialog callback appends a short tag to _dialogs, so a test
 * can assert exactly which dialogs appeared and in what order. The shared _runState lets a test
 * mark an AI tool as already running before it dispatches.
 */
using Activations.SDK.Services;
using BelveRia.SDK.Clients;
using FileService.SDK.Services;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.API.Implementation;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Services;
using ObvaVo.AITools.App.Services.Analytics;
using ObvaVo.AITools.App.Services.Commands;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Tests;

/// <summary>
/// Joins the collection defined with DisableParallelization, because ActivationStateTest repoints
/// the static ActivationStateStore.Folder and parallel tests would overwrite each other's folder.
/// </summary>
[Collection("activation state")]
public class CommandDispatcherTests : ActivationStateTest, IAsyncLifetime
{
    /// <summary>
    /// The credential key StoredSession plants the token under; logout and downgrade tests then
    /// expect the store to be empty.
    /// </summary>
    private const string Target = "ObvaVo.AITools:BoostToken";
    private readonly MemoryCredentialStore _store = new();
    private readonly RecordingUi _ui = new();
    /// <summary>
    /// Holds one tag per dialog shown, such as "upgrade", "unreachable" or "busy: AI Takeoff / Auto
    /// Bookmark", so assertions compare whole sequences.
    /// </summary>
    private readonly List<string> _dialogs = [];
    /// <summary>
    /// The same instance is passed to the dispatcher, so a tool entered here by the test counts as
    /// already running.
    /// </summary>
    private readonly AIToolRunState _runState = new();
    private Microsoft.AspNetCore.Builder.WebApplication _server = null!;
    private string _baseUrl = null!;

    public async Task InitializeAsync()
    {
        // xUnit creates a new class instance per test, so each test gets its own server and base
        // URL.
        _server = await StubServices.StubServer.StartAsync();
        _baseUrl = StubServices.StubServer.BaseUrl(_server);
    }

    public async Task DisposeAsync() => await _server.StopAsync();

    /// <summary>
    /// The dispatcher with the commands ServiceConfiguration registers over the given host, every
    /// dialog recorded. No test gets past the licence gate: it always refuses.
    /// </summary>
    private CommandDispatcher Dispatcher(IObvaVoService obvaVo)
    {
        // Auth talks to the stub server through the real REST client, and its error callback
        // writes "error: " tags into the same dialog list.
        var auth = new ActivationAuthService(_store, new ActivationsRestClient(_baseUrl), obvaVo,
            NullLogger<ActivationAuthService>.Instance, (message, _) => _dialogs.Add("error: " + message));
        var analytics = new PendoAnalyticsService(_baseUrl);
        var transactions = new ObvaVoTransactions(obvaVo, _ui, _ui);
        var takeoff = new AITakeoffService(new BoostClient(_baseUrl), new SseEventService(_baseUrl));
        IPluginCommand[] commands =
        [
            new AITakeoffCommand(obvaVo, transactions, takeoff, _ui, analytics),
            new AITakeoffAreaCommand(obvaVo, transactions, takeoff, _ui, analytics),
            new AITakeoffLinearCommand(obvaVo, transactions, takeoff, _ui, analytics),
            new AIAutoBookmarkCommand(obvaVo, transactions, new FileServiceClient(_baseUrl), takeoff, _ui, _ui, analytics),
            new AIAutoScaleCommand(obvaVo, takeoff, _ui, analytics),
            new AIAutoCountCommand(obvaVo, transactions, new FileServiceClient(_baseUrl), new CountAnythingClient(_baseUrl),
                new SseEventService(_baseUrl), _ui, analytics),
            new ChangeTakeoffCommand(obvaVo, _ui, analytics, (cls, ct) => TemplateLoader.LoadTemplatesAsync(obvaVo, cls, ct),
                new ChangeTakeoffOrchestrator(obvaVo, transactions), new TypeIconRegistry(obvaVo)),
            new UpdateCommand(new UpdateManager(_baseUrl + "updates/appcast.xml"), obvaVo, _ui, analytics),
            new LogoutCommand(auth, _ui, analytics),
            new ShutdownCommand(auth),
        ];
        // Each dialog callback becomes a tag; the busy callback records both the running and the
        // requested tool name.
        return new CommandDispatcher(auth, commands, obvaVo, _runState, _ui,
            showError: (message, _) => _dialogs.Add("error: " + message),
            showUpgradeDialog: _ => _dialogs.Add("upgrade"),
            showUnreachableDialog: _ => _dialogs.Add("unreachable"),
            showBoostLicenseDialog: _ => _dialogs.Add("licence"),
            showActivationFailureDialog: (_, reason) => _dialogs.Add("activation failed: " + reason),
            showBusyDialog: (running, requested, _) => _dialogs.Add($"busy: {running} / {requested}"));
    }

    /// <summary>What an earlier session left stored; the plain string is no token the licence check accepts.</summary>
    private void StoredSession()
    {
        // Plants all three parts of a session (token, unlock code and edition) so a test can check
        // that each one is cleared.
        _store.Tokens[Target] = "stored-token";
        ActivationStateStore.SaveUnlockCode("UNLOCK-1");
        ActivationStateStore.SaveEdition("Pro");
    }

    [Theory]
    [InlineData("", 1)]
    [InlineData("no-such-command", 2)]
    public async Task Missing_or_unknown_command(string args, int expected)
    {
        // An empty string split with RemoveEmptyEntries gives an empty array, which returns 1; an
        // unrecognised name returns 2. Neither case shows any dialog.
        Assert.Equal(expected, await Dispatcher(Host()).DispatchAsync(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        Assert.Empty(_dialogs);
    }

    [Fact]
    public async Task Second_AI_tool_while_one_runs_is_busy()
    {
        // Claims the run state as "AI Takeoff". Dispatching "ai-autolink" then returns 9, and the
        // busy dialog reports the requested tool by its display name, "Auto Bookmark".
        Assert.True(_runState.TryEnter("AI Takeoff"));

        Assert.Equal(9, await Dispatcher(Host()).DispatchAsync(["ai-autolink"]));
        Assert.Equal(["busy: AI Takeoff / Auto Bookmark"], _dialogs);
    }

    [Fact]
    public async Task Unreachable_host_blocks_with_the_unreachable_dialog()
    {
        // A host object that answers nothing, like a COM proxy whose server has gone.
        var gone = new ObvaVoService(new ObvaVoApplication(new object()));

        // Returns 7, and the unreachable dialog is the only one shown.
        Assert.Equal(7, await Dispatcher(gone).DispatchAsync(["ai-takeoff"]));
        Assert.Equal(["unreachable"], _dialogs);
    }

    [Theory]
    [InlineData("Standard", "11.2.0")]
    [InlineData("Professional", "10.4")]
    public async Task Host_that_is_not_Professional_11_blocks_and_logs_out(string edition, string version)
    {
        StoredSession();

        // Standard 11.2.0 fails on edition and Professional 10.4 fails on version. Both return 7,
        // show only the upgrade dialog, and wipe the stored token and unlock code.
        Assert.Equal(7, await Dispatcher(Host(edition, version)).DispatchAsync(["ai-takeoff"]));
        Assert.Equal(["upgrade"], _dialogs);
        Assert.Empty(_store.Tokens);
        Assert.False(ActivationStateStore.HasUnlockCode());
    }

    [Fact]
    public async Task Licence_refused_by_the_licence_server_shows_the_failure_for_its_reason()
    {
        // Host() defaults to Professional 11.0.3 and is unlocked, so the host check passes and the
        // stub licence server's refusal reason reaches the failure dialog; no token is stored.
        Assert.Equal(7, await Dispatcher(Host()).DispatchAsync(["ai-takeoff"]));
        Assert.Equal(["activation failed: NoLicensesAvailable"], _dialogs);
        Assert.Empty(_store.Tokens);
    }

    [Fact]
    public async Task Logout_runs_without_the_gate_and_clears_the_stored_session()
    {
        StoredSession();

        // Logout returns Success even though the gate always refuses. It clears the token, unlock
        // code and edition, and reports through the notification service rather than a dialog.
        Assert.Equal((int)ExitCode.Success, await Dispatcher(Host()).DispatchAsync(["logout"]));
        Assert.Empty(_store.Tokens);
        Assert.Null(ActivationStateStore.GetUnlockCode());
        Assert.Null(ActivationStateStore.GetEdition());
        Assert.Contains("info: You have been logged out.", _ui.Events);
        Assert.Empty(_dialogs);
    }
}
