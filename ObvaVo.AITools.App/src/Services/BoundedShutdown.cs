namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Shuts the app down without ever hanging: the pre-shutdown work (licence release) runs in the
/// background, then the WPF application shuts down with the exit code, and a watchdog ends the
/// process at the hard deadline if either step stalls.
/// </summary>
public static class BoundedShutdown
{
    /// <summary>Returns at once; the work and the shutdown happen in the background.</summary>
    public static void Initiate(
        int exitCode,
        TimeSpan hardDeadline,
        Func<Task>? preShutdownAction = null,
        Func<Task>? teardown = null)
    {
        // A background thread, so the watchdog itself never keeps the process alive.
        var watchdog = new Thread(() =>
        {
            Thread.Sleep(hardDeadline);
            Environment.Exit(exitCode);
        })
        { IsBackground = true, Name = "BoundedShutdown watchdog" };
        watchdog.Start();

        _ = Task.Run(async () =>
        {
            // Both run before the application shuts down: OnExit clears the local licence state
            // that a licence release still needs.
            await RunQuietlyAsync(preShutdownAction).ConfigureAwait(false);
            await RunQuietlyAsync(teardown).ConfigureAwait(false);

            var app = System.Windows.Application.Current;
            if (app is null)
            {
                Environment.Exit(exitCode);
                return;
            }

            await app.Dispatcher.InvokeAsync(() => app.Shutdown(exitCode));
        });
    }

    private static async Task RunQuietlyAsync(Func<Task>? action)
    {
        if (action is null) return;
        try
        {
            await action().ConfigureAwait(false);
        }
        catch
        {
            // Shutdown goes ahead whatever the step did; the callers log their own failures.
        }
    }
}
