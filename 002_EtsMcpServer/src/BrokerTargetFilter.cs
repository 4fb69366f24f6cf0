using EtsMcp.BridgeContract;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;

namespace EtsMcp.Server;

/// <summary>
/// Picks the project target of every tool call: acquires a lease for the expected project guid
/// (from the call's _meta or the HTTP header), holds it in BrokerTargetContext while the tool
/// runs and releases it after. Also records each MCP session for the dashboard.
/// </summary>
internal static class BrokerTargetFilter
{
    public const string MetaKey = "ets-mcp/expectedProjectGuid";
    public const string HeaderName = "X-Ets-Project-Guid";

    public static IMcpServerBuilder WithBrokerTarget(this IMcpServerBuilder builder) => builder
        .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, cancellationToken) =>
        {
            var broker = context.Services!.GetRequiredService<BrokerHost>();
            var expected = context.Params?.Meta?[MetaKey]?.GetValue<string>()
                ?? context.Services!.GetService<IHttpContextAccessor>()?.HttpContext?.Request.Headers[HeaderName].FirstOrDefault();
            TargetLease lease;
            try
            {
                lease = await broker.AcquireTargetAsync(expected, cancellationToken);
            }
            catch (BridgeException e)
            {
                // A call without a usable target answers like any refused tool call.
                return new CallToolResult
                {
                    Content = [new TextContentBlock
                    {
                        Text = BridgeJson.Serialize(new ToolJson.ToolErrorEnvelope { Error = e.Code, Message = e.Message }),
                    }],
                };
            }

            BrokerTargetContext.Current = lease;
            try
            {
                return await next(context, cancellationToken);
            }
            finally
            {
                BrokerTargetContext.Current = null;
                try
                {
                    await broker.ReleaseTargetAsync(lease.PanelSessionId, CancellationToken.None);
                }
                catch (BridgeException)
                {
                    // The owner or panel is gone, and its leases with it.
                }
            }
        }))
        .WithMessageFilters(filters => filters.AddIncomingFilter(next => async (context, cancellationToken) =>
        {
            await next(context, cancellationToken);
            // Observed after the handler, so the initialize request already shows its client.
            if (context.JsonRpcMessage is JsonRpcRequest)
            {
                context.Services!.GetRequiredService<BrokerHost>()
                    .ObserveMcp(context.Server.SessionId ?? "stdio", context.Server.ClientInfo);
            }
        }));
}
