/*
 * Keeps one primary process by means of a named mutex and forwards command-line arguments to it
 * over a named pipe. The primary calls TryAcquire and then StartListening. A second process uses
 * SendCommandAsync or the static TryForwardCommand. Each message is a 4-byte length from
 * BitConverter followed by the UTF-8 arguments joined with newlines. The listener serves one
 * client per pipe instance and rejects lengths outside 1–8192. It runs the callback through the
 * WPF dispatcher. Dispose stops the listener and releases the mutex if this instance owns it.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Implementation of ISingleInstanceService using a named Mutex and Named Pipe
/// to ensure only one instance of the application runs at a time, with support
/// for forwarding and receiving command line arguments.
/// </summary>
public class SingleInstanceService : ISingleInstanceService
{
    public const string MutexId = "ObvaVo.AITools.App.SingleInstance";
    public const string PipeId = "ObvaVo.AITools.App.CommandPipe";
    /// <summary>
    /// Arguments that contain a newline arrive split into several, and empty ones are dropped on
    /// receipt.
    /// </summary>
    private const string ArgDelimiter = "\n";
    /// <summary>
    /// Connect throws TimeoutException once this passes with no listening server.
    /// </summary>
    private const int PipeConnectTimeoutMs = 5000;

    private readonly ILogger<SingleInstanceService> _logger;
    private readonly string _mutexName;
    private readonly string _pipeName;
    /// <summary>
    /// Kept only when this instance created the mutex; otherwise it is disposed and set back to
    /// null.
    /// </summary>
    private System.Threading.Mutex? _mutex;
    private bool _mutexOwned;
    private CancellationTokenSource? _listenerCts;

    public SingleInstanceService(ILogger<SingleInstanceService> logger)
        : this(logger, instanceName: null)
    {
    }

    /// <summary>
    /// When <paramref name="instanceName"/> is set, all IPC artifacts are suffixed with it,
    /// scoping this instance to its own pair of coordination surfaces. Used by tests and by
    /// any caller that needs a self-contained instance tag; production callers should use
    /// the parameterless constructor, which keeps the original default IDs.
    /// </summary>
    internal SingleInstanceService(ILogger<SingleInstanceService> logger, string? instanceName)
    {
        _logger = logger;
        // For example, instance name "t1" gives "ObvaVo.AITools.App.SingleInstance.t1".
        _mutexName = instanceName is null ? MutexId : $"{MutexId}.{instanceName}";
        _pipeName = instanceName is null ? PipeId : $"{PipeId}.{instanceName}";
    }

    public bool IsAlreadyRunning()
    {
        // This only checks whether the mutex exists. It takes no ownership, and the opened handle
        // is released at once.
        if (!System.Threading.Mutex.TryOpenExisting(_mutexName, out var existing))
            return false;
        existing.Dispose();
        return true;
    }

    public bool TryAcquire()
    {
        // initiallyOwned true makes the calling thread the owner when the mutex is newly created;
        // if it already existed, isNewInstance is false and the handle is dropped.
        _mutex = new System.Threading.Mutex(true, _mutexName, out bool isNewInstance);

        _mutexOwned = isNewInstance;
        if (!isNewInstance)
        {
            _mutex.Dispose();
            _mutex = null;
        }

        _logger.LogDebug("Single-instance mutex acquired: {Acquired}", _mutexOwned);
        return _mutexOwned;
    }

    public async Task SendCommandAsync(string[] args)
    {
        string message = string.Join(ArgDelimiter, args);
        byte[] bytes = Encoding.UTF8.GetBytes(message);

        await using NamedPipeClientStream client = new(
            ".", _pipeName, PipeDirection.Out);

        // Unlike TryForwardCommand, a timeout or write failure here propagates to the caller.
        await client.ConnectAsync(PipeConnectTimeoutMs);

        // Both ends run on the same machine and use BitConverter, so byte order matches.
        byte[] lengthBuffer = BitConverter.GetBytes(bytes.Length);
        await client.WriteAsync(lengthBuffer);
        await client.WriteAsync(bytes);
        await client.FlushAsync();

        _logger.LogDebug("Forwarded command to primary instance: {Args}", message);
    }

    public void StartListening(Func<string[], Task> onCommandReceived)
    {
        _listenerCts = new CancellationTokenSource();
        CancellationToken token = _listenerCts.Token;

        // Runs in the background without being awaited; errors inside the loop are caught there,
        // and the token stops the task from starting if it is already cancelled.
        _ = Task.Run(async () => await ListenLoopAsync(onCommandReceived, token), token);
        _logger.LogDebug("Named pipe server started on pipe: {PipeName}", _pipeName);
    }

    private async Task ListenLoopAsync(
        Func<string[], Task> onCommandReceived,
        CancellationToken ct)
    {
        // Each pass creates a new server stream, serves one client and disposes it, including on
        // the continue after a bad length.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using NamedPipeServerStream server = new(
                    _pipeName,
                    PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Cancelling the token ends this wait with OperationCanceledException, which ends
                // the loop.
                await server.WaitForConnectionAsync(ct);

                byte[] lengthBuffer = new byte[4];
                // If the client disconnects before 4 bytes arrive, the read throws; the error is
                // logged and the loop waits for the next client.
                await server.ReadExactlyAsync(lengthBuffer, ct);
                int messageLength = BitConverter.ToInt32(lengthBuffer, 0);

                // An empty argument array joins to "", which gives length 0 and is rejected here
                // with a warning.
                if (messageLength <= 0 || messageLength > 8192)
                {
                    _logger.LogWarning("Invalid message length received: {Length}", messageLength);
                    continue;
                }

                byte[] messageBuffer = new byte[messageLength];
                await server.ReadExactlyAsync(messageBuffer, ct);

                string message = Encoding.UTF8.GetString(messageBuffer);
                string[] args = message.Split(
                    ArgDelimiter,
                    StringSplitOptions.RemoveEmptyEntries);

                _logger.LogDebug("Received forwarded command: {Args}", message);

                // InvokeAsync returns the callback's Task without awaiting it, so the loop resumes
                // once the callback first yields on the UI thread.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    async () => await onCommandReceived(args));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the only way out of the loop.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop keeps going with a new server stream.
                _logger.LogError(ex, "Error in named pipe listener");
            }
        }
    }

    /// <summary>
    /// Fire-and-forget client to send command line args to a running instance.
    /// Used when args are provided and we're skipping startup.
    /// </summary>
    public static bool TryForwardCommand(string[] args)
    {
        return TryForwardCommand(args, instanceName: null);
    }

    internal static bool TryForwardCommand(string[] args, string? instanceName)
    {
        // Repeats the constructor's naming rule, because this static path has no instance fields.
        string mutexName = instanceName is null ? MutexId : $"{MutexId}.{instanceName}";
        string pipeName = instanceName is null ? PipeId : $"{PipeId}.{instanceName}";

        // With no mutex there is no primary, so the method returns false without touching the
        // pipe.
        if (!System.Threading.Mutex.TryOpenExisting(mutexName, out System.Threading.Mutex? _))
        {
            return false;
        }

        try
        {
            using NamedPipeClientStream client = new(".", pipeName, PipeDirection.Out);
            client.Connect(PipeConnectTimeoutMs);

            string message = string.Join(ArgDelimiter, args);
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            byte[] lengthBuffer = BitConverter.GetBytes(bytes.Length);

            client.Write(lengthBuffer);
            client.Write(bytes);
            client.Flush();

            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Cancelling makes a pending WaitForConnectionAsync throw, which ends the listen loop.
        _listenerCts?.Cancel();
        _listenerCts?.Dispose();
        _listenerCts = null;

        if (_mutex is not null)
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex, for example when Dispose runs on a different thread from TryAcquire; that
            // case is ignored.
            if (_mutexOwned)
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }

            // The handle is disposed whether or not it was owned or released.
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
