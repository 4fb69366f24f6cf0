/*
 * Checks that a second BrokerHost on an already owned pipe works as a proxy. It shares the owner's
 * instance id and forwards tool calls to a panel attached to the owner. Once the owner is
 * disposed, its calls answer BridgeOffline as JSON. Errors from control operations come back
 * through the proxy as BridgeException codes.
 */
using System.Text.Json;
using EtsMcp.BridgeContract;
using EtsMcp.Server;
using Xunit;

namespace EtsMcp.Tests;

public sealed class ProxyTests
{
    private const string Guid = "eeeeeeee-0000-0000-0000-000000000005";

    [Fact]
    public async Task Proxy_ToolCallsReachTheOwnersPanel()
    {
        var pipe = TestHost.NewPipe();
        // Not declared with await using because it is disposed inside the try. The finally
        // disposes it as well, for when an assertion fails before that point.
        var owner = new BrokerHost(pipe);
        await owner.StartAsync();
        var panel = TestHost.StartStandIn(pipe, Guid, "Shared");
        try
        {
            await TestHost.WaitReadyAsync(owner, 1);
            await using var proxy = new BrokerHost(pipe);
            await proxy.StartAsync();
            Assert.False(proxy.IsOwner);
            Assert.Equal(owner.BrokerInstanceId, proxy.BrokerInstanceId);

            // BridgeClient calls go to the lease held in BrokerTargetContext.Current. A null guid
            // is accepted here because exactly one ready project is attached.
            BrokerTargetContext.Current = await owner.AcquireTargetAsync(null, CancellationToken.None);
            var added = JsonDocument.Parse(await new EtsProjectWriteTools(new BridgeClient(owner)).AddArea("Shared area")).RootElement;
            var puid = added.GetProperty("areas")[0].GetProperty("puid").GetString()!;
            // Switching to a lease taken through the proxy, by guid, makes the rename travel from
            // the proxy to the owner and on to the panel.
            BrokerTargetContext.Current = await proxy.AcquireTargetAsync(Guid, CancellationToken.None);
            var proxyTools = new EtsProjectWriteTools(new BridgeClient(proxy));
            var renamed = JsonDocument.Parse(await proxyTools.RenameArea(puid, "Renamed through the proxy")).RootElement;
            Assert.Equal("Renamed through the proxy", renamed.GetProperty("name").GetString());

            await owner.DisposeAsync();
            // With the owner gone, the proxy's call does not throw; the tool returns JSON whose
            // "error" is BridgeOffline.
            var orphaned = JsonDocument.Parse(await proxyTools.RenameArea(puid, "x")).RootElement;
            Assert.Equal(BridgeErrorCodes.BridgeOffline, orphaned.GetProperty("error").GetString());
        }
        finally
        {
            TestHost.Stop(panel);
            await owner.DisposeAsync();
        }
    }

    [Fact]
    public async Task Proxy_ControlOpErrorsComeBackAsTheirCodes()
    {
        var pipe = TestHost.NewPipe();
        await using var owner = new BrokerHost(pipe);
        await owner.StartAsync();
        await using var proxy = new BrokerHost(pipe);
        await proxy.StartAsync();
        // No panel is attached, so acquiring through the proxy fails with ProjectUnavailable as
        // the exception's Code.
        var refused = await Assert.ThrowsAsync<BridgeException>(() => proxy.AcquireTargetAsync(Guid, CancellationToken.None));
        Assert.Equal(BrokerErrorCodes.ProjectUnavailable, refused.Code);
        // GetInfoAsync through the proxy reports the shared setup pipe name.
        Assert.Equal(pipe, (await proxy.GetInfoAsync(CancellationToken.None)).SetupPipe);
    }
}
