/*
 * Dashboard lifecycle states, written to JSON as their member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace EtsMcp.Server.Dashboard;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DashboardLifecycle
{
    Stopped,
    Starting,
    RunningOwned,
    RunningExternal,
    Stopping,
    Faulted,
}
