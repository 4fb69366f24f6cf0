using System.Text.Json;
using EtsMcp.BridgeContract;
using ModelContextProtocol;

namespace EtsMcp.Server;

/// <summary>
/// The project target of the current tool call. AsyncLocal keeps it per async flow, so parallel
/// calls each see their own lease.
/// </summary>
public static class BrokerTargetContext
{
    private static readonly AsyncLocal<TargetLease?> CurrentLease = new();

    public static TargetLease? Current
    {
        get => CurrentLease.Value;
        set => CurrentLease.Value = value;
    }
}

/// <summary>
/// Protocol details shared by the bridge client and the broker: the hello arguments, interim lines
/// as MCP progress, and a final answer as data or a BridgeException.
/// </summary>
internal static class BrokerRuntime
{
    /// <summary>The broker always asks for interim lines.</summary>
    public static readonly JsonElement HelloArgs =
        JsonSerializer.SerializeToElement(new HelloArgs { SupportsInterim = true }, BridgeJson.Options);

    /// <summary>
    /// Null when nobody listens for progress, so the broker skips the interim lines.
    /// </summary>
    public static Action<BridgeResponse>? ProgressSink(IProgress<ProgressNotificationValue>? progress)
    {
        if (progress == null)
        {
            return null;
        }

        return interim =>
        {
            var notice = interim.Data?.Deserialize<InterimNoticeData>(BridgeJson.Options);
            progress.Report(new ProgressNotificationValue { Progress = notice?.RunningMs ?? 0, Message = notice?.Message });
        };
    }

    public static BridgeCallResult<T?> Result<T>(BridgeResponse response, string op)
    {
        if (!response.Ok)
        {
            throw new BridgeException(
                response.Error?.Code ?? BridgeErrorCodes.InternalError,
                response.Error?.Message ?? $"The bridge op '{op}' failed without an error.",
                response.DurationMs,
                response.ProbablyWaitedForUserInput);
        }

        return new BridgeCallResult<T?>
        {
            Data = response.Data is { } data ? data.Deserialize<T>(BridgeJson.Options) : default,
            DurationMs = response.DurationMs,
            ProbablyWaitedForUserInput = response.ProbablyWaitedForUserInput,
        };
    }
}
