/*
 * Keeps one running instance per user and lets a later instance wake the first one.
 * CheckIsFirstInstance creates or opens a named mutex once, and the instance that created it keeps
 * it until Dispose releases it. The first instance calls StartIpcServer, whose background loop
 * serves one pipe client at a time and hands the callback to the captured synchronization context
 * when the SHOW_DOCK line arrives. A later instance calls NotifyFirstInstanceToShowAsync to send
 * that line. By default both names carry the current user's SID, or the user name, so each user
 * gets their own mutex and pipe, and _sync guards the mutex, server start and disposal.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Interfaces;

namespace QuickDock.Infrastructure.Services;

public sealed class SingleInstanceService : ISingleInstanceService, IDisposable
{
    /// <summary>
    /// The server trims the received line and compares it ordinally, so case must match exactly.
    /// </summary>
    public const string ShowDockCommand = "SHOW_DOCK";
    /// <summary>
    /// A client waits at most this long for a listening server; on timeout the notify call simply
    /// returns.
    /// </summary>
    private const int ConnectTimeoutMs = 1000;

    private readonly string _mutexName;
    private readonly string _pipeName;
    private readonly object _sync = new();

    /// <summary>
    /// Stays null until the first CheckIsFirstInstance, so a non-null value also marks that the
    /// check has been done.
    /// </summary>
    private Mutex? _mutex;
    private CancellationTokenSource? _serverCts;
    private Task? _serverTask;
    private bool _disposed;

    public SingleInstanceService()
        : this(BuildDefaultMutexName(), BuildDefaultPipeName())
    {
    }

    public SingleInstanceService(string mutexName, string pipeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mutexName);
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);

        _mutexName = mutexName;
        _pipeName = pipeName;
    }

    /// <summary>
    /// Reads false until CheckIsFirstInstance has run.
    /// </summary>
    public bool IsFirstInstance { get; private set; }

    public bool CheckIsFirstInstance()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_sync)
        {
            // Later calls return the cached answer instead of opening a second handle on the same
            // mutex.
            if (_mutex is not null)
            {
                return IsFirstInstance;
            }

            // If another process already created the mutex, created comes back false and this
            // thread does not gain ownership, so this instance is not the first.
            _mutex = new Mutex(true, _mutexName, out var created);
            IsFirstInstance = created;
            return created;
        }
    }

    public void StartIpcServer(Action onShowDockRequested)
    {
        ArgumentNullException.ThrowIfNull(onShowDockRequested);
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_sync)
        {
            // A second call is ignored, so at most one server loop ever runs.
            if (_serverTask is not null)
            {
                return;
            }

            // Captured on the caller's thread, for example the UI thread, so the callback later
            // runs there; if it is null, the callback runs on the loop's pool thread.
            var context = SynchronizationContext.Current;
            _serverCts = new CancellationTokenSource();
            var token = _serverCts.Token;
            // CancellationToken.None makes Task.Run always start the loop; stopping is handled
            // inside through the token.
            _serverTask = Task.Run(() => RunServerLoopAsync(context, onShowDockRequested, token), CancellationToken.None);
        }
    }

    public async Task NotifyFirstInstanceToShowAsync(CancellationToken cancellationToken = default)
    {
        // Every failure is swallowed, including no server, a connect timeout and cancellation, so
        // the caller never learns whether the message arrived.
        try
        {
            await using var client = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            await client.ConnectAsync(ConnectTimeoutMs, cancellationToken).ConfigureAwait(false);

            // The writer is declared after the client, so it is disposed first, and AutoFlush
            // sends the line before the pipe closes.
            await using var writer = new StreamWriter(client) { AutoFlush = true };
            await writer.WriteLineAsync(ShowDockCommand.AsMemory(), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each pass creates a fresh one-instance server, waits for one client, reads one line and
    /// disposes the pipe, so clients are served one after another. A null line, from a client that
    /// closed without writing, and any other text are ignored.
    /// </summary>
    private async Task RunServerLoopAsync(SynchronizationContext? context, Action callback, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                // Dispose cancels this wait through the token, which ends the loop by way of the
                // OperationCanceledException handler.
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                using var reader = new StreamReader(server);
                var message = await reader.ReadLineAsync(token).ConfigureAwait(false);

                if (string.Equals(message?.Trim(), ShowDockCommand, StringComparison.Ordinal))
                {
                    Dispatch(context, callback);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                try
                {
                    // Unexpected errors, such as failing to create the pipe, wait 250 ms before
                    // retrying, so a repeating failure retries at most four times a second; an
                    // IOException retries at once.
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Post queues the callback and returns at once. Exceptions from the callback are swallowed in
    /// both paths, so a failing handler cannot stop the server loop.
    /// </summary>
    private static void Dispatch(SynchronizationContext? context, Action callback)
    {
        if (context is not null)
        {
            context.Post(static state =>
            {
                try
                {
                    ((Action)state!).Invoke();
                }
                catch
                {
                }
            }, callback);
            return;
        }

        try
        {
            callback();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the server and releases the mutex only when this instance created it. ReleaseMutex
    /// throws ApplicationException when the calling thread does not own the mutex, for example if
    /// Dispose runs on another thread than the check did.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _serverCts?.Cancel();

            if (_mutex is not null)
            {
                if (IsFirstInstance)
                {
                    try
                    {
                        _mutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                }

                _mutex.Dispose();
                _mutex = null;
            }
        }

        try
        {
            // Runs outside the lock and waits at most one second for the loop to finish before
            // going on.
            _serverTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
        }

        _serverCts?.Dispose();
    }

    /// <summary>
    /// Prefers the Windows SID and falls back to the user name when the SID is empty or reading it
    /// throws.
    /// </summary>
    private static string GetUserKey()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value;
            if (!string.IsNullOrWhiteSpace(sid))
            {
                return sid;
            }
        }
        catch
        {
        }

        return Environment.UserName;
    }

    /// <summary>
    /// The Local\ prefix keeps the mutex within the current session.
    /// </summary>
    private static string BuildDefaultMutexName() => $@"Local\QuickDock_SingleInstance_{GetUserKey()}";

    private static string BuildDefaultPipeName() => $"QuickDock_IPC_{GetUserKey()}";
}
