using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using EtsMcp.BridgeContract;

namespace EtsMcp.Server;

/// <summary>
/// Turns a bridge call into the tool's JSON text: the data plus the op-metadata on success, the
/// error envelope for a bridge error or a timeout.
/// </summary>
internal static class ToolJson
{
    /// <summary>
    /// The one error shape every tool answers with, whether a local check or the bridge refused.
    /// The op-metadata is left out when it is not known.
    /// </summary>
    internal sealed class ToolErrorEnvelope
    {
        public string Error { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? DurationMs { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ProbablyWaitedForUserInput { get; set; }
    }

    /// <summary>
    /// Runs the call; cancellation and any other failure pass through to the MCP layer.
    /// </summary>
    public static async Task<string> WrapAsync<T>(Func<Task<BridgeCallResult<T>>> call)
    {
        try
        {
            var result = await call();
            var data = JsonSerializer.SerializeToNode(result.Data, BridgeJson.Options);
            // Object answers get the metadata beside their own fields; anything else is nested
            // under "data" so the metadata still has an object to live in.
            var json = data as JsonObject ?? new JsonObject { ["data"] = data };
            json["durationMs"] = result.DurationMs;
            json["probablyWaitedForUserInput"] = result.ProbablyWaitedForUserInput;
            return json.ToJsonString(BridgeJson.Options);
        }
        catch (BridgeException e)
        {
            return BridgeJson.Serialize(new ToolErrorEnvelope
            {
                Error = e.Code,
                Message = e.Message,
                DurationMs = e.DurationMs,
                ProbablyWaitedForUserInput = e.ProbablyWaitedForUserInput,
            });
        }
        catch (TimeoutException e)
        {
            return BridgeJson.Serialize(new ToolErrorEnvelope { Error = BridgeErrorCodes.Timeout, Message = e.Message });
        }
    }
}
