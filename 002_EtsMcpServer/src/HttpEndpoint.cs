using EtsMcp.BridgeContract;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EtsMcp.Server;

/// <summary>
/// The HTTP listener of the Http mode and of an owning Gui process: Streamable HTTP MCP at /mcp
/// and the dashboard routes, all behind the API-key gate.
/// </summary>
internal static class HttpEndpoint
{
    public static WebApplication Build(BrokerHost broker, string urls, string apiKey, Func<Task> stopBroker)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders().AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace)
            .AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.UseUrls(urls);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton(broker);
        builder.Services.AddSingleton<IBridgeClient, BridgeClient>();
        builder.Services
            .AddMcpServer(o => o.ServerInfo = new() { Name = ServerIdentity.Name, Version = ServerIdentity.Version })
#pragma warning disable MCPEXP002 // RunSessionHandler is experimental; it is the one place a session's end is seen.
            .WithHttpTransport(o =>
            {
                // Sessions let the dashboard show each MCP client from its initialize to its end.
                o.Stateless = false;
                o.RunSessionHandler = async (_, server, cancellationToken) =>
                {
                    try
                    {
                        await server.RunAsync(cancellationToken);
                    }
                    finally
                    {
                        broker.LeaveMcp(server.SessionId ?? string.Empty);
                    }
                };
            })
#pragma warning restore MCPEXP002
            .WithTools<EtsProjectWriteTools>()
            .WithBrokerTarget();

        var app = builder.Build();
        // The gate comes first, so no endpoint answers before the key and locality checks.
        app.UseApiKeyAuth(apiKey);
        app.MapMcp("/mcp");
        app.MapGet("/dashboard/snapshot", (CancellationToken cancellationToken) => broker.SnapshotAsync(cancellationToken));
        app.MapPost("/dashboard/stop", () =>
        {
            // Answered first; the stop then takes the listener down with the broker.
            _ = Task.Run(stopBroker);
            return Results.Accepted();
        });
        broker.Endpoint = urls.Split(';')[0].TrimEnd('/');
        broker.ApiKey = apiKey;
        return app;
    }
}
