// Stand-in for the EvvoBex Windows service behind the pipe, a device the project cannot rebuild.
// It answers every command of the pipe protocol and keeps the VPN state, but brings up no tunnel
// and touches no route or firewall: the kill switch and bypass routes are recorded and printed.
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using EvvoBex.Shared;

namespace EvvoBex.Stubs.Service;

public class ServiceStub
{
    private static readonly string[] TransportNames = { "auto", "stealth", "speed", "reality" };

    private VpnStatus _status = VpnStatus.Disconnected;
    private string _transport = "";
    private long _rxAtConnect, _txAtConnect;

    public static Task Main() => new ServiceStub().RunAsync(CancellationToken.None);

    /// <summary>Serves one client at a time, and the next one after it leaves.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        Console.WriteLine($"Serving pipe '{PipeConstants.PipeName}'");
        while (!ct.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(PipeConstants.PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(ct);
            Console.WriteLine("Client connected");
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            try
            {
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    foreach (var evt in Handle(line))
                        await writer.WriteLineAsync(IpcSerializer.SerializeEvent(evt));
                }
            }
            catch (IOException) { }
            Console.WriteLine("Client left");
        }
    }

    private IEnumerable<IpcEvent> Handle(string line)
    {
        IpcCommand? cmd;
        try { cmd = IpcSerializer.DeserializeCommand(line); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException) { cmd = null; }
        switch (cmd)
        {
            case null:
                yield return new ErrorEvent { Message = "Unknown command: " + line };
                break;
            case ConnectCommand c when c.Server == "" || c.Token == "":
                _status = VpnStatus.Error;
                yield return new ErrorEvent { Message = "Server and token are required" };
                yield return Status();
                break;
            case ConnectCommand c:
                _status = VpnStatus.Connecting;
                yield return Status();
                _transport = TransportNames.ElementAtOrDefault(c.TransportMode) ?? "auto";
                (_rxAtConnect, _txAtConnect) = Counters();
                _status = VpnStatus.Connected;
                Console.WriteLine($"Connected to {c.Server} (sni {c.Sni}, transport {_transport})");
                yield return Status();
                break;
            case DisconnectCommand:
                _status = VpnStatus.Disconnecting;
                yield return Status();
                yield return new DisconnectReasonEvent { Reason = 0 };
                _status = VpnStatus.Disconnected;
                Console.WriteLine("Disconnected");
                yield return Status();
                break;
            case GetStatusCommand:
                yield return Status();
                break;
            case GetStatsCommand when _status == VpnStatus.Connected:
                var (rx, tx) = Counters();
                yield return new StatsEvent
                {
                    Json = JsonSerializer.Serialize(new { rxBytes = rx - _rxAtConnect, txBytes = tx - _txAtConnect }),
                    Transport = _transport,
                };
                break;
            case GetStatsCommand:
                break;
            case ActivateKillSwitchCommand k when !IsIpv4(k.ServerIp) || !IsIpv4(k.Gateway):
            case DeactivateKillSwitchCommand d when !IsIpv4(d.OriginalGateway) || !IsIpv4(d.ServerIp):
            case ApplyBypassRoutesCommand b when !IsIpv4(b.Gateway):
                yield return new ErrorEvent { Message = $"{cmd.Cmd}: not an IPv4 address" };
                break;
            default:
                Console.WriteLine("Recorded: " + line);
                break;
        }
    }

    private StatusEvent Status() => new() { Status = (int)_status };

    private static bool IsIpv4(string s) =>
        IPAddress.TryParse(s, out var address) && address.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>This machine's bytes received and sent over all its interfaces.</summary>
    private static (long Rx, long Tx) Counters()
    {
        long rx = 0, tx = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var stats = nic.GetIPStatistics();
            rx += stats.BytesReceived;
            tx += stats.BytesSent;
        }
        return (rx, tx);
    }
}
