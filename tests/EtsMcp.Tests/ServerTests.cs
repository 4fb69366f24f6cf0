/*
 * Tests the MCP server and its broker from several sides. These are the built EtsMcpServer run
 * over stdio, panel attach and the capabilities it brings, and the target selection rules by guid
 * and number of ready projects. They also cover the argument checks in EtsProjectWriteTools that
 * answer before any bridge call, and how the broker forwards errors, timeouts, cancellation and
 * interim lines using FakePanel. Tool results are JSON text, so the helpers parse them and read
 * the "error" code. A call picks its project either through the MCP request's _meta entry under
 * BrokerTargetFilter.MetaKey or, in process, through a lease set in BrokerTargetContext.Current.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EtsMcp.BridgeContract;
using EtsMcp.Server;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace EtsMcp.Tests;

public sealed class ServerTests
{
    private const string GuidA = "aaaaaaaa-0000-0000-0000-000000000001";
    private const string GuidB = "bbbbbbbb-0000-0000-0000-000000000002";

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed JsonDocument.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Returns null when the JSON has no "error" property.
    /// </summary>
    private static string? Code(string text) => Json(text).TryGetProperty("error", out var e) ? e.GetString() : null;

    /// <summary>
    /// With a null guid the call carries no options at all. Otherwise the guid is put in the
    /// request _meta, which is how the server picks the target project. The first content block is
    /// read as the tool's JSON text.
    /// </summary>
    private static async Task<JsonElement> CallAsync(McpClient client, string tool, Dictionary<string, object?> args, string? guid = null)
    {
        var result = await client.CallToolAsync(tool, args, options: guid == null ? null
            : new RequestOptions { Meta = new JsonObject { [BrokerTargetFilter.MetaKey] = guid } });
        return Json(((TextContentBlock)result.Content[0]).Text);
    }

    [Fact]
    public async Task StdioServer_ListsTheToolsAndRunsThemThroughTheStandIn()
    {
        var pipe = TestHost.NewPipe();
        // The server DLL is built beside the tests and started with --pipe, so its broker listens
        // on this test's setup pipe.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [TestHost.Built("002_EtsMcpServer", "EtsMcpServer.dll"), "--pipe", pipe],
        }));
        var tools = await client.ListToolsAsync();
        Assert.Equal(68, tools.Count);
        // Every listed tool must carry a non-blank description.
        Assert.All(tools, t => Assert.False(string.IsNullOrWhiteSpace(t.Description)));
        // No panel is attached yet, so even a call without a guid gets project_unavailable.
        Assert.Equal("project_unavailable", (await CallAsync(client, "add_area", new())).GetProperty("error").GetString());

        var first = TestHost.StartStandIn(pipe, GuidA, "First");
        var second = TestHost.StartStandIn(pipe, GuidB, "Second");
        try
        {
            // A proxy of the server's broker sees when both panels are ready.
            await using (var observer = new BrokerHost(pipe))
            {
                await observer.StartAsync();
                // The observer is disposed as soon as both panels are ready; later calls go
                // through the stdio server.
                await TestHost.WaitReadyAsync(observer, 2);
            }

            // With two ready projects and no guid in _meta, the server refuses with
            // project_required.
            Assert.Equal("project_required", (await CallAsync(client, "add_area", new())).GetProperty("error").GetString());
            // Adding "North" twice to the same project gives "North" and then "North 1", each with
            // its own address.
            var areas = new[] { await CallAsync(client, "add_area", new() { ["name"] = "North" }, GuidA), await CallAsync(client, "add_area", new() { ["name"] = "North" }, GuidA) }
                .Select(a => a.GetProperty("areas")[0]).ToList();
            Assert.Equal(["North", "North 1"], areas.Select(a => a.GetProperty("name").GetString()));
            Assert.NotEqual(areas[0].GetProperty("address").GetString(), areas[1].GetProperty("address").GetString());
            var line = (await CallAsync(client, "add_line", new() { ["areaPuid"] = areas[0].GetProperty("puid").GetString() }, GuidA)).GetProperty("lines")[0];
            var device = (await CallAsync(client, "add_device", new()
            {
                ["manufacturer"] = "Stand-in Manufacturer", ["catalogItem"] = "Switch actuator 4-fold", ["linePuid"] = line.GetProperty("puid").GetString(),
            }, GuidA)).GetProperty("devices")[0];
            // The first device added on a line gets the line's address followed by ".1".
            Assert.Equal(line.GetProperty("address").GetString() + ".1", device.GetProperty("individualAddress").GetString());
            var devicePuid = device.GetProperty("puid").GetString();
            Assert.Equal("Kitchen", (await CallAsync(client, "rename_device", new() { ["devicePuid"] = devicePuid, ["name"] = "Kitchen" }, GuidA)).GetProperty("name").GetString());
            // Setting address 20 moves the device, so its address string ends in ".20".
            var moved = await CallAsync(client, "set_device_address", new() { ["devicePuid"] = devicePuid, ["address"] = 20 }, GuidA);
            Assert.EndsWith(".20", moved.GetProperty("addressString").GetString());
            Assert.True((await CallAsync(client, "undo_project_change", new(), GuidA)).GetProperty("undone").GetBoolean());
            // count 0 fails the local checks, and the unknown puid "9999" is reported by the panel
            // as not_found.
            Assert.Equal("invalid_args", (await CallAsync(client, "add_device", new() { ["manufacturer"] = "m", ["catalogItem"] = "c", ["count"] = 0 }, GuidA)).GetProperty("error").GetString());
            Assert.Equal("not_found", (await CallAsync(client, "rename_area", new() { ["areaPuid"] = "9999", ["name"] = "x" }, GuidA)).GetProperty("error").GetString());

            // The same seed puid names a different project's area, picked by the guid alone.
            Assert.Equal("B side", (await CallAsync(client, "rename_area", new() { ["areaPuid"] = "1", ["name"] = "B side" }, GuidB)).GetProperty("name").GetString());
            Assert.Equal("A side", (await CallAsync(client, "rename_area", new() { ["areaPuid"] = "1", ["name"] = "A side" }, GuidA)).GetProperty("name").GetString());
        }
        finally
        {
            TestHost.Stop(first, second);
        }
    }

    [Fact]
    public async Task PanelAttach_HelloCapabilitiesReachTheBridgeClient()
    {
        var pipe = TestHost.NewPipe();
        await using var broker = new BrokerHost(pipe);
        await broker.StartAsync();
        Assert.True(broker.IsOwner);
        // fileAccess adds --allow-file-access, which shows up as FileAccessEnabled in the
        // capabilities.
        var panel = TestHost.StartStandIn(pipe, GuidA, "Attached", fileAccess: true);
        try
        {
            await TestHost.WaitReadyAsync(broker, 1);
            var project = Assert.Single((await broker.ListProjectsAsync(CancellationToken.None)).Projects);
            Assert.Equal(("Attached", GuidA, false), (project.ProjectName, project.ProjectGuid, project.Ambiguous));

            var client = new BridgeClient(broker);
            // The client reports a connection only once a lease is set in
            // BrokerTargetContext.Current.
            Assert.False(client.IsConnected);
            BrokerTargetContext.Current = await broker.AcquireTargetAsync(null, CancellationToken.None);
            Assert.True(client.IsConnected);
            Assert.Equal(("Attached", true, BridgeProtocol.ProtocolVersion),
                (client.Capabilities!.ProjectName, client.Capabilities.FileAccessEnabled, client.Capabilities.ProtocolVersion));
            // RefreshCapabilitiesAsync asks the panel again and returns capabilities carrying its
            // guid.
            Assert.Equal(GuidA, (await client.RefreshCapabilitiesAsync())!.ProjectGuid);
        }
        finally
        {
            TestHost.Stop(panel);
        }
    }

    [Fact]
    public async Task TargetSelection_FollowsTheGuidAndTheNumberOfReadyProjects()
    {
        var pipe = TestHost.NewPipe();
        await using var broker = new BrokerHost(pipe);
        await broker.StartAsync();
        // Returns the Code of the BridgeException that AcquireTargetAsync throws for the given
        // guid.
        async Task<string> RefusedAsync(string? guid) =>
            (await Assert.ThrowsAsync<BridgeException>(() => broker.AcquireTargetAsync(guid, CancellationToken.None))).Code;

        // Nothing is attached yet, so a null guid gives ProjectUnavailable.
        Assert.Equal(BrokerErrorCodes.ProjectUnavailable, await RefusedAsync(null));
        // A panel with no project open is listed, but never chosen as a target.
        await using var projectless = await FakePanel.AttachAsync(pipe, null);
        var panels = new[] { TestHost.StartStandIn(pipe, GuidA, "A") };
        try
        {
            await TestHost.WaitReadyAsync(broker, 1);
            // The projectless panel is not counted, so with one ready project a null guid picks
            // GuidA.
            Assert.Equal(GuidA, (await broker.AcquireTargetAsync(null, CancellationToken.None)).ProjectGuid);
            panels = [.. panels, TestHost.StartStandIn(pipe, GuidB, "B")];
            await TestHost.WaitReadyAsync(broker, 2);
            Assert.Equal(BrokerErrorCodes.ProjectRequired, await RefusedAsync(null));
            // A well-formed guid that no panel has gives ProjectUnavailable.
            Assert.Equal(BrokerErrorCodes.ProjectUnavailable, await RefusedAsync("cccccccc-0000-0000-0000-000000000003"));
            // The guid is sent in upper case but the lease reports GuidB as written, so the match
            // ignores case.
            var lease = await broker.AcquireTargetAsync(GuidB.ToUpperInvariant(), CancellationToken.None);
            Assert.Equal(GuidB, lease.ProjectGuid);
            Assert.Equal("B", lease.Capabilities.ProjectName);
            // Releasing the same session twice gives true and then false.
            Assert.True((await broker.ReleaseTargetAsync(lease.PanelSessionId, CancellationToken.None)).Released);
            Assert.False((await broker.ReleaseTargetAsync(lease.PanelSessionId, CancellationToken.None)).Released);

            panels = [.. panels, TestHost.StartStandIn(pipe, GuidA, "A again")];
            await TestHost.WaitReadyAsync(broker, 3);
            // A second panel with GuidA makes that guid ProjectAmbiguous. The listing marks
            // exactly the GuidA entries as ambiguous and leaves B unmarked.
            Assert.Equal(BrokerErrorCodes.ProjectAmbiguous, await RefusedAsync(GuidA));
            Assert.All((await broker.ListProjectsAsync(CancellationToken.None)).Projects, p => Assert.Equal(p.ProjectGuid == GuidA, p.Ambiguous));
        }
        finally
        {
            TestHost.Stop(panels);
        }
    }

    [Fact]
    public async Task LocalChecks_AnswerInvalidArgsBeforeTheBridge()
    {
        // No target is set, so a call that passes its checks is refused by the bridge client
        // with project_required, never with invalid_args.
        var tools = new EtsProjectWriteTools(new BridgeClient(new BrokerHost(TestHost.NewPipe())));
        // Each call breaks one local rule. The cases are a zero count, both line and segment
        // puids, a zero group address, a month out of range, an unknown project type or completion
        // status, a malformed or too high multicast address, details calls with only a puid, a
        // ten-hex-digit serial, a 999 IP octet, and names given together with a count.
        foreach (var refused in new[]
        {
            await tools.AddDevice("m", "c", count: 0),
            await tools.AddDevice("m", "c", linePuid: "1", segmentPuid: "2"),
            await tools.SetGroupAddress("1", 0),
            await tools.SetProjectInfo(projectStart: "2026-13-01"),
            await tools.SetProjectInfo(projectType: "Castle"),
            await tools.SetProjectInfo(completionStatus: "Done"),
            await tools.SetLineRouting("1", routingMulticastAddress: "224.1"),
            await tools.SetLineRouting("1", routingMulticastAddress: "240.0.0.1"),
            await tools.SetAreaDetails("1"),
            await tools.SetDeviceDetails("1", completionStatus: "Finished"),
            await tools.SetGroupRangeDetails("1"),
            await tools.SetDeviceConfiguration("1", serialNumber: "0A0B0C0D0E"),
            await tools.SetDeviceConfiguration("1", ipConfig: Json("""{"assign":"Fixed","ipAddress":"999.1.1.1"}""")),
            await tools.AddBuildingFunctions("1", names: ["one"], count: 2),
        })
        {
            Assert.Equal("invalid_args", Code(refused));
        }

        // A missing puid is reported by argument name.
        Assert.Equal("Missing 'devicePuid' argument.", Json(await tools.SetDeviceDetails(comment: "x")).GetProperty("message").GetString());
        // The message names the nested field path of the bad IP address.
        Assert.Contains("ipConfig.ipAddress", Json(await tools.SetDeviceConfiguration("1", ipConfig: Json("""{"assign":"Fixed","ipAddress":"x"}"""))).GetProperty("message").GetString());
        foreach (var passed in new[]
        {
            await tools.SetProjectInfo(projectStart: "2026-12-14T10:00:00", projectEnd: "2026-12-31", projectType: " officeBuilding "),
            await tools.SetLineRouting("1", routingMulticastAddress: "239.255.255.255"),
            await tools.SetLineDetails("1", completionStatus: "FinishedDesign"),
            await tools.SetGroupAddressDetails("1", comment: ""),
            await tools.SetDeviceConfiguration("1", serialNumber: "0A0B0C0D0E0F"),
        })
        {
            Assert.Equal("project_required", Code(passed));
        }
    }

    [Fact]
    public async Task BridgeAnswers_ErrorsTimeoutsAndInterimLines()
    {
        var pipe = TestHost.NewPipe();
        await using var broker = new BrokerHost(pipe);
        await broker.StartAsync();
        // The FakePanel announces GuidA, and its scripted ops drive every case below.
        await using var panel = await FakePanel.AttachAsync(pipe, GuidA);
        await TestHost.WaitReadyAsync(broker, 1);
        var lease = await broker.AcquireTargetAsync(null, CancellationToken.None);
        BrokerTargetContext.Current = lease;
        var client = new BridgeClient(broker);

        // ToolJson.WrapAsync turns the panel's error into JSON carrying the code, the message,
        // FakePanel's fixed 7 ms duration and probablyWaitedForUserInput.
        var failed = Json(await ToolJson.WrapAsync(() => client.CallDetailedAsync<RenameData>("fail")));
        Assert.Equal(("validation_failed", "refused", 7, true), (failed.GetProperty("error").GetString(), failed.GetProperty("message").GetString(),
            failed.GetProperty("durationMs").GetInt32(), failed.GetProperty("probablyWaitedForUserInput").GetBoolean()));

        // "slow" gets no answer. After 200 ms the call reports "timeout", and the broker sends a
        // Cancel whose request id reaches the panel's Cancelled.
        var timedOut = Json(await ToolJson.WrapAsync(() => client.CallDetailedAsync<RenameData>("slow", timeout: TimeSpan.FromMilliseconds(200))));
        Assert.Equal("timeout", timedOut.GetProperty("error").GetString());
        Assert.True(await panel.Cancelled.Task.WaitAsync(TimeSpan.FromSeconds(5)) > 0);
        using (var caller = new CancellationTokenSource(200))
        {
            // Cancelling through the caller's token throws instead of returning a timeout result.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.CallDetailedAsync<RenameData>("slow", cancellationToken: caller.Token));
        }

        var reports = new List<ProgressNotificationValue>();
        // The interim line becomes exactly one progress report, and the final answer still arrives
        // with its data and duration.
        var done = await client.CallDetailedAsync<RenameData>("interim", progress: new ListProgress(reports.Add));
        Assert.Equal(("done", 7L), (done.Data!.Name, done.DurationMs));
        Assert.Equal("half way", Assert.Single(reports).Message);
        // After the answered, timed-out and cancelled calls, the broker holds no active requests.
        Assert.Equal(0, broker.ActiveRequests);

        // ForwardAsync is called directly. An expected guid that differs from the panel's comes
        // back as ProjectMismatch in the response's Error rather than as an exception.
        var mismatch = await broker.ForwardAsync(new BridgeRequest { Op = "fail", TargetSessionId = lease.PanelSessionId, ExpectedProjectGuid = GuidB },
            TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.Equal(BrokerErrorCodes.ProjectMismatch, mismatch.Error!.Code);
        // A session id that matches no attached panel gives BridgeOffline.
        var offline = await broker.ForwardAsync(new BridgeRequest { Op = "fail", TargetSessionId = "gone" }, TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.Equal(BridgeErrorCodes.BridgeOffline, offline.Error!.Code);
    }

    /// <summary>Reports at once, unlike Progress, which posts to a thread-pool callback.</summary>
    private sealed class ListProgress(Action<ProgressNotificationValue> report) : IProgress<ProgressNotificationValue>
    {
        public void Report(ProgressNotificationValue value) => report(value);
    }
}
