/*
 * Defines the JSON messages exchanged with the bridge: a request names an operation by string and
 * can carry arguments, and a response carries an Id, an Ok flag, Data or an Error, and its
 * duration. HelloArgs and HelloData carry the handshake, where a client can opt into interim
 * progress responses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

public sealed class BridgeRequest
{
    public int Id { get; set; }
    public string Op { get; set; } = string.Empty;
    /// <summary>
    /// Left null when the JSON has no args field; as a JsonElement it holds raw JSON whose shape
    /// depends on Op.
    /// </summary>
    public JsonElement? Args { get; set; }

    /// <summary>
    /// Omitted from the JSON when null, so requests without a project binding carry no extra field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedProjectGuid { get; set; }

    /// <summary>
    /// Serialized under the fixed name targetSessionId, and omitted when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("targetSessionId")]
    public string? TargetSessionId { get; set; }
}

public sealed class BridgeResponse
{
    public int Id { get; set; }
    public bool Ok { get; set; }
    public JsonElement? Data { get; set; }
    public BridgeError? Error { get; set; }
    public long DurationMs { get; set; }

    /// <summary>True when the call appears to have waited on a visible dialog in this program (not just slow work).</summary>
    public bool ProbablyWaitedForUserInput { get; set; }

    /// <summary>True for interim progress lines before the final response (opt-in via hello args).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Interim { get; set; }
}

public sealed class BridgeError
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsBusAccessException { get; set; }
}

public sealed class HelloData
{
    public int ProtocolVersion { get; set; }
    public string BridgeVersion { get; set; } = string.Empty;
    public string? ProjectName { get; set; }
    [JsonPropertyName("projectGuid")]
    public string? ProjectGuid { get; set; }
    public bool BusAccessEnabled { get; set; }
    public bool KeyMaterialEnabled { get; set; }
    public bool FileAccessEnabled { get; set; }
    public bool SupportsProjectBinding { get; set; }
}

public sealed class HelloArgs
{
    public bool SupportsInterim { get; set; }
}

public sealed class InterimNoticeData
{
    public string Op { get; set; } = string.Empty;
    public long RunningMs { get; set; }
    public string Message { get; set; } = string.Empty;
}
