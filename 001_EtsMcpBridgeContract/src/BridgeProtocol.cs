/*
 * Shared bridge constants: the protocol version, the setup pipe name (also the default), a 16 MiB
 * per-line cap, and per-project pipe names built from a GUID.
 */
using System;
namespace EtsMcp.BridgeContract
{
    public static class BridgeProtocol
    {
        public const int ProtocolVersion = 4;
        public const string SetupPipeName = "ets-mcp.setup.v1";
        public const string DefaultPipeName = SetupPipeName;
        public const int MaxLineBytes = 16 * 1024 * 1024;

        public static string PipeNameForProject(Guid projectGuid)
        {
            return $"ets-mcp.bridge.{projectGuid:N}";
        }
    }
}
