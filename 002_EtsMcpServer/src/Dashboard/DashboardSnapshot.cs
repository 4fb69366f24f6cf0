/*
 * Immutable records carry dashboard data: a snapshot of the endpoint, projects, client
 * observations and active request count; a view state that adds lifecycle, status text and stop
 * flags; and a process to force-stop. Connection details hold an endpoint and key, and only the
 * endpoint is serialized or printed.
 */
using EtsMcp.BridgeContract;

namespace EtsMcp.Server.Dashboard;

public sealed record DashboardSnapshot(
    string EndpointMcp,
    IReadOnlyList<ProjectDescriptor> Projects,
    IReadOnlyList<ClientObservation> ClientObservations,
    int ActiveRequests,
    string? BrokerInstanceId = null);

/// <summary>
/// CanForceStop defaults to false when a caller leaves it out.
/// </summary>
public sealed record DashboardViewState(
    DashboardLifecycle Lifecycle,
    string Status,
    string EndpointMcp,
    IReadOnlyList<ProjectDescriptor> Projects,
    IReadOnlyList<ClientObservation> ClientObservations,
    int ActiveRequests,
    bool CanStop,
    bool CanForceStop = false);

public sealed record DashboardForceStopTarget(
    int ProcessId,
    string ExecutablePath,
    string? BrokerInstanceId,
    bool IsCurrentProcess);

public sealed class DashboardConnectionDetails
{
    public DashboardConnectionDetails(string endpointMcp, string apiKey)
    {
        EndpointMcp = endpointMcp;
        ApiKey = apiKey;
    }

    public string EndpointMcp { get; }

    /// <summary>
    /// JsonIgnore keeps the key out of JSON output, so only EndpointMcp is serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ApiKey { get; }

    /// <summary>
    /// Returning only the endpoint keeps the key out of string formatting and interpolation.
    /// </summary>
    public override string ToString() => EndpointMcp;
}
