using System;

namespace EtsMcp.BridgeContract
{
    /// <summary>
    /// A recoverable failure of the MCP HTTP transport exchange (unauthorized, failed HTTP status,
    /// malformed or missing JSON-RPC responses). Thrown with a message that is safe to print verbatim;
    /// the caller decides the exit code.
    /// </summary>
    public sealed class McpHttpException : Exception
    {
        /// <summary>
        /// The message is shown to users as given, so no inner exception or stack detail is
        /// attached.
        /// </summary>
        public McpHttpException(string message) : base(message)
        {
        }
    }
}
