/*
 * Keeps a named-pipe link to the local service and turns it into typed .NET events and async
 * command methods. Start runs a background loop that connects, reads one event per line, and after
 * each disconnect or failure waits ReconnectDelayMs and tries again until cancelled. The loop and
 * the senders share the pipe, reader and writer under _lock, and _writeLock lets only one command
 * line be written at a time. Events are raised from the loop's thread-pool context, not from the
 * caller's thread. Dispose cancels the loop, waits briefly for it to end, then closes the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using EvvoBex.Shared;

namespace EvvoBex.App;

/// <summary>
/// Client that connects to the EvvoBex Windows service via named pipe and sends/receives IPC messages.
/// </summary>
public sealed class ServiceClient : IDisposable
{
    /// <summary>
    /// Replaced on every reconnect and nulled by CleanupPipe. These three are read or written only
    /// under _lock.
    /// </summary>
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Guards only the swap of _pipe, _reader and _writer, never the I/O itself, so a slow read or
    /// write never blocks a swap.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// An async mutex (count 1) that serializes WriteLineAsync calls from concurrent senders,
    /// because StreamWriter does not support overlapping writes.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Created in Start and cancelled in Dispose; its token stops the connect, read and delay
    /// awaits.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _readLoopTask;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    public event Action<StatusEvent>? StatusChanged;
    public event Action<StatsEvent>? StatsReceived;
    public event Action<ErrorEvent>? ErrorReceived;
    public event Action<DisconnectReasonEvent>? DisconnectReasonReceived;
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>
    /// Set true after the reader and writer are published, and back to false in the loop's finally
    /// block.
    /// </summary>
    public bool IsConnectedToPipe { get; private set; }

    public void Start()
    {
        Log.Info("ServiceClient: starting pipe connection loop");
        _cts = new CancellationTokenSource();
        // Runs the loop on the thread pool so Start returns at once; the task is kept so Dispose
        // can wait for it.
        _readLoopTask = Task.Run(() => ConnectionLoopAsync(_cts.Token));
    }

    private async Task ConnectionLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Log.Info($"ServiceClient: connecting to pipe '{PipeConstants.PipeName}' (timeout={PipeConstants.ConnectTimeoutMs}ms)...");
                // The server name "." means the local machine. Asynchronous mode lets the awaits
                // below run as true overlapped I/O.
                var pipe = new NamedPipeClientStream(".", PipeConstants.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Throws TimeoutException after ConnectTimeoutMs when no server is listening; the
                // catch below logs it and the loop retries.
                await pipe.ConnectAsync(PipeConstants.ConnectTimeoutMs, ct);
                Log.Info("ServiceClient: pipe connected successfully");

                // Publishes the pipe, reader and writer together, so a sender never sees a writer
                // for a pipe other than the current one.
                lock (_lock)
                {
                    _pipe = pipe;
                    // Both use leaveOpen, so disposing them does not close the pipe; CleanupPipe
                    // disposes the pipe separately.
                    _reader = new StreamReader(pipe, leaveOpen: true);
                    _writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                }

                IsConnectedToPipe = true;
                ConnectionStateChanged?.Invoke(true);

                // Returns when the service closes its end or the token is cancelled. Either way
                // the finally block tears the connection down.
                await ReadEventsAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (TimeoutException)
            {
                Log.Warn("ServiceClient: pipe connect timed out (service may not be running)");
            }
            catch (IOException ex)
            {
                Log.Warn("ServiceClient: pipe IO error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("ServiceClient: unexpected pipe error", ex);
            }
            finally
            {
                CleanupPipe();
                // Reports false only if a connection had been reported, so repeated failed connect
                // attempts do not raise ConnectionStateChanged.
                if (IsConnectedToPipe)
                {
                    Log.Info("ServiceClient: pipe disconnected");
                    IsConnectedToPipe = false;
                    ConnectionStateChanged?.Invoke(false);
                }
            }

            if (!ct.IsCancellationRequested)
                await Task.Delay(PipeConstants.ReconnectDelayMs, ct).ConfigureAwait(false);
        }
    }

    private async Task ReadEventsAsync(CancellationToken ct)
    {
        StreamReader? reader;
        // Takes a snapshot under the lock so the loop reads from the reader published for this
        // connection.
        lock (_lock) { reader = _reader; }
        if (reader == null) return;

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            // A null line means end of stream, that is, the service closed the pipe.
            if (line == null) break;

            var evt = IpcSerializer.DeserializeEvent(line);
            // Unparseable lines are logged and skipped, so a single bad line does not drop the
            // connection.
            if (evt == null)
            {
                Log.Warn("ServiceClient: failed to deserialize event: " + line);
                continue;
            }

            // Event types not matched below are ignored.
            switch (evt)
            {
                case StatusEvent s:
                    Log.Info($"ServiceClient: received StatusEvent status={s.Status}");
                    StatusChanged?.Invoke(s);
                    break;
                case StatsEvent st:
                    StatsReceived?.Invoke(st);
                    break;
                case ErrorEvent e:
                    Log.Error("ServiceClient: received ErrorEvent: " + e.Message);
                    ErrorReceived?.Invoke(e);
                    break;
                case DisconnectReasonEvent d:
                    Log.Info($"ServiceClient: received DisconnectReasonEvent reason={d.Reason}");
                    DisconnectReasonReceived?.Invoke(d);
                    break;
            }
        }
    }

    public async Task SendConnectAsync(string server, string sni, string token,
        string tunAddr, string tunMask, ushort mtu, int insecure,
        int transportMode, string? realitySni, string? realitySecret)
    {
        // The log line includes the server, SNI and tunnel settings but leaves out the token and
        // realitySecret.
        Log.Info($"ServiceClient: sending ConnectCommand server={server}, sni={sni}, " +
            $"tunAddr={tunAddr}, mtu={mtu}, insecure={insecure}, transportMode={transportMode}, " +
            $"realitySni={realitySni ?? "<none>"}");
        var cmd = new ConnectCommand
        {
            Server = server,
            Sni = sni,
            Token = token,
            TunAddr = tunAddr,
            TunMask = tunMask,
            Mtu = mtu,
            Insecure = insecure,
            TransportMode = transportMode,
            RealitySni = realitySni,
            RealitySecret = realitySecret,
        };
        await SendCommandAsync(cmd);
    }

    public Task SendDisconnectAsync()
    {
        Log.Info("ServiceClient: sending DisconnectCommand");
        return SendCommandAsync(new DisconnectCommand());
    }

    public Task SendGetStatusAsync() => SendCommandAsync(new GetStatusCommand());
    public Task SendGetStatsAsync() => SendCommandAsync(new GetStatsCommand());

    public Task SendApplyBypassRoutesAsync(string gateway)
    {
        Log.Info($"ServiceClient: sending ApplyBypassRoutesCommand gateway={gateway}");
        return SendCommandAsync(new ApplyBypassRoutesCommand { Gateway = gateway });
    }

    public Task SendRemoveBypassRoutesAsync()
    {
        Log.Info("ServiceClient: sending RemoveBypassRoutesCommand");
        return SendCommandAsync(new RemoveBypassRoutesCommand());
    }

    public Task SendActivateKillSwitchAsync(string serverIp, string gateway)
    {
        Log.Info($"ServiceClient: sending ActivateKillSwitchCommand serverIp={serverIp}, gateway={gateway}");
        return SendCommandAsync(new ActivateKillSwitchCommand { ServerIp = serverIp, Gateway = gateway });
    }

    public Task SendDeactivateKillSwitchAsync(string originalGateway, string serverIp)
    {
        Log.Info($"ServiceClient: sending DeactivateKillSwitchCommand originalGw={originalGateway}, serverIp={serverIp}");
        return SendCommandAsync(new DeactivateKillSwitchCommand { OriginalGateway = originalGateway, ServerIp = serverIp });
    }

    /// <summary>
    /// Throws InvalidOperationException when there is no pipe. A write that fails on a broken pipe
    /// surfaces as an IOException to the caller. Writes from several threads go one at a time.
    /// </summary>
    private async Task SendCommandAsync(IpcCommand cmd)
    {
        StreamWriter? writer;
        // A snapshot taken under the lock; a null writer means no connection is currently
        // established.
        lock (_lock) { writer = _writer; }
        if (writer == null)
        {
            Log.Error("ServiceClient: cannot send command — not connected to service");
            throw new InvalidOperationException("Not connected to EvvoBex service");
        }
        // Serialized before waiting on the write lock, so only the write itself is serialized.
        var line = IpcSerializer.SerializeCommand(cmd);
        await _writeLock.WaitAsync();
        try { await writer.WriteLineAsync(line); }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Disposes the reader and writer before the pipe, and nulls each field, so later sends throw
    /// InvalidOperationException until the next connect.
    /// </summary>
    private void CleanupPipe()
    {
        lock (_lock)
        {
            _reader?.Dispose(); _reader = null;
            _writer?.Dispose(); _writer = null;
            _pipe?.Dispose(); _pipe = null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts?.Cancel();
        // Waits up to 3000 ms for the loop to end; exceptions from the wait, such as those of a
        // cancelled task, are swallowed.
        try { _readLoopTask?.Wait(3000); } catch { }
        CleanupPipe();
        _cts?.Dispose();
    }
}
