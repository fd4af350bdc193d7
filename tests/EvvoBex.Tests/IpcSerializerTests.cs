using EvvoBex.Shared;
using Xunit;

namespace EvvoBex.Tests;

public class IpcSerializerTests
{
    public static TheoryData<object> Messages => new()
    {
        new ConnectCommand
        {
            Server = "vpn.example:443", Sni = "cdn.example", Token = "t0k", TunAddr = "10.9.0.2",
            TunMask = "255.255.0.0", Mtu = 1280, Insecure = 1, TransportMode = 3,
            RealitySni = "www.example.org", RealitySecret = "s3cret",
        },
        new DisconnectCommand(),
        new GetStatusCommand(),
        new GetStatsCommand(),
        new ApplyBypassRoutesCommand { Gateway = "192.168.1.1" },
        new RemoveBypassRoutesCommand(),
        new ActivateKillSwitchCommand { ServerIp = "203.0.113.5", Gateway = "192.168.1.1" },
        new DeactivateKillSwitchCommand { OriginalGateway = "192.168.1.1", ServerIp = "203.0.113.5" },
        new StatusEvent { Status = (int)VpnStatus.Disconnecting },
        new StatsEvent { Json = "{\"rxBytes\":1,\"txBytes\":2}", Transport = "speed" },
        new ErrorEvent { Message = "tunnel failed" },
        new DisconnectReasonEvent { Reason = 7 },
    };

    /// <summary>Each message comes back from its line as its own type with every value.</summary>
    [Theory]
    [MemberData(nameof(Messages))]
    public void EveryCommandAndEventRoundTrips(object message)
    {
        if (message is IpcCommand cmd)
        {
            var line = IpcSerializer.SerializeCommand(cmd);
            var back = IpcSerializer.DeserializeCommand(line);
            Assert.IsType(cmd.GetType(), back);
            Assert.Equal(line, IpcSerializer.SerializeCommand(back!));
        }
        else
        {
            var evt = (IpcEvent)message;
            var line = IpcSerializer.SerializeEvent(evt);
            var back = IpcSerializer.DeserializeEvent(line);
            Assert.IsType(evt.GetType(), back);
            Assert.Equal(line, IpcSerializer.SerializeEvent(back!));
        }
    }

    [Fact]
    public void BlankOrUnknownLinesGiveNullAndLinesWithoutANameThrow()
    {
        Assert.Null(IpcSerializer.DeserializeCommand("  "));
        Assert.Null(IpcSerializer.DeserializeEvent(""));
        Assert.Null(IpcSerializer.DeserializeCommand("{\"cmd\":\"reboot\"}"));
        Assert.Null(IpcSerializer.DeserializeEvent("{\"evt\":\"reboot\"}"));
        Assert.Throws<KeyNotFoundException>(() => IpcSerializer.DeserializeCommand("{\"evt\":\"status\"}"));
        Assert.Throws<KeyNotFoundException>(() => IpcSerializer.DeserializeEvent("{\"cmd\":\"connect\"}"));
    }
}
