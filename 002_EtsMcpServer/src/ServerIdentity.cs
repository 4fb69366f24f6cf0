/*
 * Fixed server name and version strings, held as compile-time constants.
 */
namespace EtsMcp.Server;

internal static class ServerIdentity
{
    public const string Name = "MCP Server";
    public const string Version = "1.1.0";
}
