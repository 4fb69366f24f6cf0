namespace EtsMcp.BridgeContract
{
    /// <summary>
    /// Raw metadata exposed by an MCP <c>initialize</c> result: the negotiated protocol version and
    /// the server identity the caller chose to print verbatim.
    /// </summary>
    public sealed class McpInitializeResult
    {
        /// <summary>
        /// Filled by InitializeAsync, which rejects a missing or empty protocolVersion, so a
        /// returned instance never keeps the empty default.
        /// </summary>
        public string ProtocolVersion { get; set; } = string.Empty;
        public McpServerInfo ServerInfo { get; set; } = new McpServerInfo();
        /// <summary>The raw <c>capabilities</c> object of the initialize result, or null when absent.</summary>
        public string CapabilitiesJson { get; set; }
    }

    /// <summary>
    /// Name and Version are both required non-empty by InitializeAsync.
    /// </summary>
    public sealed class McpServerInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }

    /// <summary>
    /// One entry of an MCP <c>tools/list</c> result: its registered name, its raw human-readable
    /// <c>description</c> and the raw JSON Schema object text of its <c>inputSchema</c>.
    /// </summary>
    public sealed class McpTool
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// "{}" stands for a tool that declared no inputSchema.
        /// </summary>
        public string InputSchemaJson { get; set; } = "{}";
    }
}
