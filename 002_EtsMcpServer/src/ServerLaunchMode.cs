namespace EtsMcp.Server;

/// <summary>
/// Declares which server transport this process was launched with.
/// </summary>
internal enum ServerLaunchMode
{
    /// <summary>stdio transport — the MCP client speaks MCP over stdin/stdout.</summary>
    Stdio,

    /// <summary>stdio transport plus the Dashboard UI.</summary>
    Gui,

    /// <summary>
    /// Streamable HTTP transport — clients connect to the server's HTTP listener.
    /// </summary>
    Http,
}
