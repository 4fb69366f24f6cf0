/*
 * Drives the HTTP listener from TestHost.StartListenerAsync. The first test runs an MCP session
 * through McpHttp against a HostPanel process, calls a tool and rejects a wrong key. It then
 * checks that the dashboard snapshot records the panel's project and that MCP session. The second
 * test probes the request gate: missing and conflicting credentials, a loose bearer header,
 * foreign Origin and Host values, anti-cache headers on both answers and refusals, an unknown
 * path, and the stop endpoint that completes the Stopped task.
 */
using System.Net;
using System.Text.Json;
using EtsMcp.BridgeContract;
using EtsMcp.Server;
using Xunit;

namespace EtsMcp.Tests;

public sealed class HttpTests
{
    private const string Guid = "dddddddd-0000-0000-0000-000000000004";

    [Fact]
    public async Task McpHttp_InitializesListsAndCallsAToolOnTheListener()
    {
        // The fourth tuple element, the Stopped task, is not needed here.
        var (broker, app, url, _) = await TestHost.StartListenerAsync();
        await using var _1 = broker;
        await using var _2 = app;
        var panel = TestHost.StartStandIn(broker.PipeName, Guid, "Http");
        try
        {
            await TestHost.WaitReadyAsync(broker, 1);
            // The key matches the "key-1" that StartListenerAsync gives the listener, and the
            // expected guid is the one the panel was started with.
            using var mcp = new McpHttp(url, "key-1") { ExpectedProjectGuid = Guid };
            var init = await mcp.InitializeAsync(CancellationToken.None);
            Assert.Equal((ServerIdentity.Name, ServerIdentity.Version), (init.ServerInfo.Name, init.ServerInfo.Version));
            // The listener exposes the same 68 tools as the stdio server in ServerTests.
            Assert.Equal(68, (await mcp.ListToolsAsync(CancellationToken.None)).Count);
            // add_area answers with JSON whose "areas" array holds the new area as its first
            // entry.
            var added = JsonDocument.Parse(await mcp.CallToolAsync("add_area", """{"name":"Annex"}""", CancellationToken.None)).RootElement;
            Assert.Equal("Annex", added.GetProperty("areas")[0].GetProperty("name").GetString());

            // A wrong key makes InitializeAsync throw McpHttpException, and its message carries
            // the HTTP 401 status.
            using var wrong = new McpHttp(url, "nope");
            Assert.Contains("HTTP 401", (await Assert.ThrowsAsync<McpHttpException>(() => wrong.InitializeAsync(CancellationToken.None))).Message);

            // The snapshot lists the panel's project and the MCP session with its initialize name.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Add("X-Api-Key", "key-1");
            var snapshot = JsonDocument.Parse(await http.GetStringAsync(url + "/dashboard/snapshot")).RootElement;
            Assert.Equal(url + "/mcp", snapshot.GetProperty("endpointMcp").GetString());
            Assert.Equal(Guid, snapshot.GetProperty("projects")[0].GetProperty("projectGuid").GetString());
            // The observation is matched on three fields, including an id equal to McpHttp's
            // session id, so it is tied to this exact session.
            Assert.Contains(snapshot.GetProperty("clientObservations").EnumerateArray(), o =>
                o.GetProperty("sourceKind").GetString() == "mcp" && o.GetProperty("name").GetString() == "ets-mcp-app"
                && o.GetProperty("id").GetString() == mcp.McpSessionId);
        }
        finally
        {
            TestHost.Stop(panel);
        }
    }

    [Fact]
    public async Task Gate_ChecksTheKeyAndTheDashboardsLocality()
    {
        var (broker, app, url, stopped) = await TestHost.StartListenerAsync();
        await using var _1 = broker;
        await using var _2 = app;
        using var http = new HttpClient();
        // TryAddWithoutValidation sends header values exactly as given, including the trailing
        // space in a bearer value and an overridden Host.
        async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(method, url + path);
            foreach (var (name, value) in headers)
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }

            return await http.SendAsync(request);
        }

        // Checks the three cache-suppressing headers. It is applied to a 200, a 401 and a 403
        // response, so the gate adds them to refusals as well.
        static void AntiCache(HttpResponseMessage response)
        {
            Assert.Equal("no-store", response.Headers.CacheControl!.ToString());
            Assert.Equal("no-cache", response.Headers.Pragma.ToString());
            Assert.Equal("0", response.Content.Headers.GetValues("Expires").Single());
        }

        // With no credentials, the 401 carries two WWW-Authenticate challenges, ApiKey first and
        // then Bearer.
        var missing = await SendAsync(HttpMethod.Post, "/mcp");
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Equal(["ApiKey", "Bearer"], missing.Headers.WwwAuthenticate.Select(h => h.Scheme));
        // X-Api-Key alone decides when it is present, even beside a good bearer token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Post, "/mcp", ("X-Api-Key", "nope"), ("Authorization", "Bearer key-1"))).StatusCode);

        // A lower-case "bearer" scheme and a trailing space are still accepted and give 200.
        var snapshot = await SendAsync(HttpMethod.Get, "/dashboard/snapshot", ("Authorization", "bearer key-1 "));
        Assert.Equal(HttpStatusCode.OK, snapshot.StatusCode);
        AntiCache(snapshot);
        // The snapshot's brokerInstanceId matches the broker behind the listener.
        Assert.Equal(broker.BrokerInstanceId, JsonDocument.Parse(await snapshot.Content.ReadAsStringAsync()).RootElement.GetProperty("brokerInstanceId").GetString());
        var unkeyed = await SendAsync(HttpMethod.Get, "/dashboard/snapshot");
        Assert.Equal(HttpStatusCode.Unauthorized, unkeyed.StatusCode);
        AntiCache(unkeyed);
        // A correct key is not enough for the dashboard: a foreign Origin gives 403, and the next
        // request shows that a foreign Host does too.
        var foreign = await SendAsync(HttpMethod.Get, "/dashboard/snapshot", ("X-Api-Key", "key-1"), ("Origin", "http://example.com"));
        Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);
        AntiCache(foreign);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "/dashboard/snapshot", ("X-Api-Key", "key-1"), ("Host", "example.com"))).StatusCode);
        // An unknown path gives 404 even though no key is sent, not 401.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, "/elsewhere")).StatusCode);

        // The stop request is answered with 202 Accepted. The wait, capped at 5 seconds, shows
        // that the stop callback passed to HttpEndpoint.Build then ran.
        Assert.Equal(HttpStatusCode.Accepted, (await SendAsync(HttpMethod.Post, "/dashboard/stop", ("X-Api-Key", "key-1"))).StatusCode);
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
