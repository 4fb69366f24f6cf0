using System.Text.Json;

using EtsMcp.BridgeContract;

namespace EtsMcp.Server;

/// <summary>
/// Tool-side surface for talking to the ETS2 bridge: cached capabilities, a
/// basic typed call, and a detailed call with optional MCP progress
/// forwarding.
/// </summary>
public interface IBridgeClient
{
    /// <summary>
    /// Cached snapshot of the most recently observed bridge hello.
    /// </summary>
    HelloData Capabilities { get; }

    /// <summary>
    /// True once the bridge has been heard from.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Sends a bridge request for operation <paramref name="op"/> and returns
    /// the parsed result typed as <typeparamref name="T"/>.
    /// </summary>
    Task<T> CallAsync<T>(
        string op,
        JsonElement? args = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Like <see cref="CallAsync{T}"/> but returns the full reply envelope, and
    /// optionally raises MCP progress while the call runs.
    /// </summary>
    Task<BridgeCallResult<T>> CallDetailedAsync<T>(
        string op,
        JsonElement? args = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        IProgress<ModelContextProtocol.ProgressNotificationValue>? progress = null);

    /// <summary>
    /// Refreshes the cached hello on demand.
    /// </summary>
    Task<HelloData> RefreshCapabilitiesAsync(CancellationToken cancellationToken = default);
}
