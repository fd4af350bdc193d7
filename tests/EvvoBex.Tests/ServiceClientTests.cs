/*
 * Drives a ServiceClient against an in-process ServiceStub over the pipe. Every client event is
 * written to one unbounded channel in arrival order, and Next reads them one at a time, so each
 * assertion checks the next event in sequence. A second test checks that a command sent before
 * Start throws.
 */
using System.Text.Json;
using System.Threading.Channels;
using EvvoBex.App;
using EvvoBex.Shared;
using EvvoBex.Stubs.Service;
using Xunit;

namespace EvvoBex.Tests;

public class ServiceClientTests
{
    [Fact]
    public async Task CommandsThroughThePipeBringTheirEvents()
    {
        using var cts = new CancellationTokenSource();
        // The stub task is kept rather than awaited, so it runs until cts is cancelled at the end.
        var service = new ServiceStub().RunAsync(cts.Token);
        using var client = new ServiceClient();
        var events = Channel.CreateUnbounded<object>();
        client.ConnectionStateChanged += up => events.Writer.TryWrite(up);
        // Casting to VpnStatus lets the assertions below compare against enum values.
        client.StatusChanged += e => events.Writer.TryWrite((VpnStatus)e.Status);
        client.StatsReceived += e => events.Writer.TryWrite(e);
        client.ErrorReceived += e => events.Writer.TryWrite(e);
        client.DisconnectReasonReceived += e => events.Writer.TryWrite(e);
        async Task<object> Next()
        {
            // The timeout makes a missing event fail the test instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await events.Reader.ReadAsync(timeout.Token);
        }

        client.Start();
        Assert.Equal(true, await Next());

        await client.SendConnectAsync("localhost:8443", "cdn.example", "t0k", "10.8.0.2", "255.255.255.0",
            1400, 0, 1, null, null);
        Assert.Equal(VpnStatus.Connecting, await Next());
        Assert.Equal(VpnStatus.Connected, await Next());

        // A stats poll on another thread can overlap a user's command: each line arrives whole.
        await Task.WhenAll(Enumerable.Range(0, 1000).Select(_ => Task.Run(client.SendGetStatusAsync)));
        // Each of the 1000 overlapping requests must yield exactly one Connected status.
        for (var i = 0; i < 1000; i++) Assert.Equal(VpnStatus.Connected, await Next());

        await client.SendGetStatsAsync();
        var stats = Assert.IsType<StatsEvent>(await Next());
        Assert.Equal("stealth", stats.Transport);
        using (var json = JsonDocument.Parse(stats.Json))
        {
            Assert.True(json.RootElement.GetProperty("rxBytes").GetInt64() >= 0);
            Assert.True(json.RootElement.GetProperty("txBytes").GetInt64() >= 0);
        }

        await client.SendActivateKillSwitchAsync("vpn.example", "192.168.1.1");
        // The stub answers this command with an error, not a status.
        Assert.IsType<ErrorEvent>(await Next());

        await client.SendDisconnectAsync();
        // Disconnect yields three events in this order: Disconnecting, the reason, then
        // Disconnected.
        Assert.Equal(VpnStatus.Disconnecting, await Next());
        Assert.IsType<DisconnectReasonEvent>(await Next());
        Assert.Equal(VpnStatus.Disconnected, await Next());

        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service);
    }

    [Fact]
    public async Task ACommandBeforeThePipeIsUpThrows()
    {
        using var client = new ServiceClient();
        // Start was never called, so there is no pipe to write to.
        await Assert.ThrowsAsync<InvalidOperationException>(client.SendGetStatusAsync);
    }
}
