#:project ../001_EtsMcpBridgeContract/EtsMcpBridgeContract.csproj
#:property PublishAot=false
// Example: the contract library's McpHttp against a server started with --http.
// dotnet run examples/McpHttpExample.cs -- URL API_KEY [TOOL ARGS_JSON [PROJECT_GUID]]
using EtsMcp.BridgeContract;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: McpHttpExample URL API_KEY [TOOL ARGS_JSON [PROJECT_GUID]]");
    return 2;
}

using var mcp = new McpHttp(args[0], args[1]) { ExpectedProjectGuid = args.Length > 4 ? args[4] : null! };
try
{
    var init = await mcp.InitializeAsync(CancellationToken.None);
    Console.WriteLine($"server: {init.ServerInfo.Name} {init.ServerInfo.Version} (protocol {init.ProtocolVersion})");
    var tools = await mcp.ListToolsAsync(CancellationToken.None);
    Console.WriteLine($"{tools.Count} tools: {string.Join(", ", tools.Select(t => t.Name))}");
    if (args.Length > 2)
    {
        Console.WriteLine($"{args[2]}: {await mcp.CallToolAsync(args[2], args.Length > 3 ? args[3] : "{}", CancellationToken.None)}");
    }

    return 0;
}
catch (McpHttpException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
