/*
 * Exercises DesktopController in its two lifecycles. When its broker owns the pipe, it starts its
 * own HTTP listener and can stop it, and the control lease file exists only while that listener
 * runs. When another broker already owns the pipe, the controller attaches to that owner's
 * listener and reports the owner's endpoint and projects. Stopping then becomes a request sent to
 * the owner, and a force stop is refused unless it is confirmed.
 */
using EtsMcp.Server;
using EtsMcp.Server.Dashboard;
using EtsMcp.Server.Desktop;
using Xunit;

namespace EtsMcp.Tests;

public sealed class ControllerTests
{
    private const string Guid = "ffffffff-0000-0000-0000-000000000006";

    [Fact]
    public async Task Owned_StartsTheListenerAndStopsTheBroker()
    {
        // The pipe is fresh, so nothing else holds it, and this broker becomes the owner that the
        // controller reports as RunningOwned.
        var broker = new BrokerHost(TestHost.NewPipe());
        await broker.StartAsync();
        var url = $"http://127.0.0.1:{TestHost.FreePort()}";
        // The endpoint reported at start is this URL plus "/mcp", and GetConnectionDetailsAsync
        // hands back the key given here.
        await using var controller = new DesktopController(broker, url, "key-2");
        var started = await controller.StartOrAttachAsync();
        Assert.Equal((DashboardLifecycle.RunningOwned, true, url + "/mcp"), (started.Lifecycle, started.CanStop, started.EndpointMcp));
        Assert.Equal("key-2", (await controller.GetConnectionDetailsAsync()).ApiKey);
        // The lease file appears when the owned listener starts and is removed by StopOwnedAsync,
        // which the assertion after the stop checks.
        Assert.True(File.Exists(broker.ControlLeasePath));

        var stopped = await controller.StopOwnedAsync();
        Assert.Equal((DashboardLifecycle.Stopped, false), (stopped.Lifecycle, stopped.CanStop));
        Assert.False(File.Exists(broker.ControlLeasePath));
    }

    [Fact]
    public async Task External_AttachesAsDashboardAndAsksTheOwnerToStop()
    {
        var owner = await TestHost.StartListenerAsync();
        await using var _ = owner.Broker;
        await using var __ = owner.App;
        var panel = TestHost.StartStandIn(owner.Broker.PipeName, Guid, "Watched");
        try
        {
            await TestHost.WaitReadyAsync(owner.Broker, 1);
            // A second BrokerHost on the owner's pipe is not the owner. The URL and key given to
            // the controller do not show up in the attached result, which carries the owner's URL
            // instead.
            await using var proxy = new BrokerHost(owner.Broker.PipeName);
            await proxy.StartAsync();
            await using var controller = new DesktopController(proxy, "http://127.0.0.1:1", "unused");
            var attached = await controller.StartOrAttachAsync();
            Assert.Equal(DashboardLifecycle.RunningExternal, attached.Lifecycle);
            Assert.Equal(owner.Url + "/mcp", attached.EndpointMcp);
            Assert.Equal(Guid, Assert.Single(attached.Projects).ProjectGuid);

            Assert.Equal(DashboardLifecycle.Stopped, (await controller.RequestStopAsync()).Lifecycle);
            // RequestStopAsync reports Stopped at once. The owner's Stopped task only completes
            // when its stop callback runs, so this wait shows that the request reached the owner's
            // listener.
            await owner.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            TestHost.Stop(panel);
        }
    }

    [Fact]
    public async Task ForceStop_WithoutConfirmationIsRefused()
    {
        var owner = await TestHost.StartListenerAsync();
        await using var _1 = owner.Broker;
        await using var _2 = owner.App;
        await using var proxy = new BrokerHost(owner.Broker.PipeName);
        await proxy.StartAsync();
        await using var controller = new DesktopController(proxy, "http://127.0.0.1:1", "unused");
        await controller.StartOrAttachAsync();

        var target = await controller.GetForceStopTargetAsync();
        // The owner broker runs inside the test process, so the force-stop target is this
        // process's id together with the owner's instance id.
        Assert.Equal((Environment.ProcessId, owner.Broker.BrokerInstanceId), (target.ProcessId, target.BrokerInstanceId));
        // Without confirmation nothing is stopped: the lifecycle stays RunningExternal and the
        // status text explains that confirmation is needed.
        var refused = await controller.ForceStopAsync(confirmed: false);
        Assert.Equal(DashboardLifecycle.RunningExternal, refused.Lifecycle);
        Assert.Contains("confirmation", refused.Status);
    }
}
