/*
 * Declares immutable JSON messages for setting up sessions with a broker, attaching to them,
 * listing projects and acquiring or releasing a target. Every type takes its values through a
 * [JsonConstructor] constructor and exposes get-only properties, so System.Text.Json builds them
 * by matching constructor parameters to properties rather than setting properties. Optional fields
 * are mostly left out of the JSON when null. SetupResponse returns sessionId and attachToken
 * fields whose JSON names match those in SessionAttachRequest, and BridgeCapabilities mirrors the
 * fields of HelloData under fixed camelCase names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

public sealed class SetupRequest
{
    /// <summary>
    /// Parameter names must match the property names for the serializer to bind them, so renaming
    /// one without the other breaks deserialization. Under default options a missing role or
    /// clientId arrives as null despite the non-nullable type, and a missing protocolVersion
    /// arrives as 0.
    /// </summary>
    [JsonConstructor]
    public SetupRequest(string role, string clientId, int protocolVersion, string? projectGuid = null, string? projectName = null)
    {
        Role = role;
        ClientId = clientId;
        ProtocolVersion = protocolVersion;
        ProjectGuid = projectGuid;
        ProjectName = projectName;
    }

    [JsonPropertyName("role")] public string Role { get; }
    [JsonPropertyName("clientId")] public string ClientId { get; }
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; }
    /// <summary>
    /// Project guid and name are optional and are left out of the JSON when null.
    /// </summary>
    [JsonPropertyName("projectGuid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProjectGuid { get; }
    [JsonPropertyName("projectName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProjectName { get; }
}

public sealed class SetupResponse
{
    /// <summary>
    /// Only ok is required and every other parameter defaults to null, so new SetupResponse(false,
    /// error: e) serializes to just ok and error.
    /// </summary>
    [JsonConstructor]
    public SetupResponse(bool ok, string? sessionPipe = null, string? sessionId = null, string? brokerInstanceId = null,
        string? attachToken = null, string? endpoint = null, string? apiKey = null, BridgeError? error = null,
        string? controlToken = null, string? controlLeasePath = null)
    {
        Ok = ok;
        SessionPipe = sessionPipe;
        SessionId = sessionId;
        BrokerInstanceId = brokerInstanceId;
        AttachToken = attachToken;
        Endpoint = endpoint;
        ApiKey = apiKey;
        Error = error;
        ControlToken = controlToken;
        ControlLeasePath = controlLeasePath;
    }

    [JsonPropertyName("ok")] public bool Ok { get; }
    [JsonPropertyName("sessionPipe"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SessionPipe { get; }
    [JsonPropertyName("sessionId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SessionId { get; }
    [JsonPropertyName("brokerInstanceId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? BrokerInstanceId { get; }
    [JsonPropertyName("attachToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AttachToken { get; }
    [JsonPropertyName("endpoint"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Endpoint { get; }
    [JsonPropertyName("apiKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ApiKey { get; }
    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public BridgeError? Error { get; }
    [JsonPropertyName("controlToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ControlToken { get; }
    [JsonPropertyName("controlLeasePath"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ControlLeasePath { get; }
}

public sealed class SessionAttachRequest
{
    [JsonConstructor]
    public SessionAttachRequest(string sessionId, string role, string attachToken, int protocolVersion)
    {
        SessionId = sessionId;
        Role = role;
        AttachToken = attachToken;
        ProtocolVersion = protocolVersion;
    }

    [JsonPropertyName("sessionId")] public string SessionId { get; }
    [JsonPropertyName("role")] public string Role { get; }
    [JsonPropertyName("attachToken")] public string AttachToken { get; }
    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; }
}

public sealed class SessionAttachResponse
{
    /// <summary>
    /// Project is a nested ProjectDescriptor built through its own constructor, and is omitted when
    /// null.
    /// </summary>
    [JsonConstructor]
    public SessionAttachResponse(bool ok, string? sessionId = null, string? role = null,
        ProjectDescriptor? project = null, BridgeError? error = null)
    {
        Ok = ok;
        SessionId = sessionId;
        Role = role;
        Project = project;
        Error = error;
    }

    [JsonPropertyName("ok")] public bool Ok { get; }
    [JsonPropertyName("sessionId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SessionId { get; }
    [JsonPropertyName("role"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Role { get; }
    [JsonPropertyName("project"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ProjectDescriptor? Project { get; }
    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public BridgeError? Error { get; }
}

public sealed class BrokerConnectionInfo
{
    /// <summary>
    /// Three required strings with no omission attributes, so all three fields are always written.
    /// </summary>
    [JsonConstructor]
    public BrokerConnectionInfo(string brokerInstanceId, string endpoint, string setupPipe)
    {
        BrokerInstanceId = brokerInstanceId;
        Endpoint = endpoint;
        SetupPipe = setupPipe;
    }

    [JsonPropertyName("brokerInstanceId")] public string BrokerInstanceId { get; }
    [JsonPropertyName("endpoint")] public string Endpoint { get; }
    [JsonPropertyName("setupPipe")] public string SetupPipe { get; }
}

public sealed class ProjectDescriptor
{
    /// <summary>
    /// Ready and Ambiguous are plain bools, so a field missing from the JSON reads as false.
    /// </summary>
    [JsonConstructor]
    public ProjectDescriptor(string projectGuid, string projectName, string panelSessionId, bool ready, bool ambiguous)
    {
        ProjectGuid = projectGuid;
        ProjectName = projectName;
        PanelSessionId = panelSessionId;
        Ready = ready;
        Ambiguous = ambiguous;
    }

    [JsonPropertyName("projectGuid")] public string ProjectGuid { get; }
    [JsonPropertyName("projectName")] public string ProjectName { get; }
    [JsonPropertyName("panelSessionId")] public string PanelSessionId { get; }
    [JsonPropertyName("ready")] public bool Ready { get; }
    [JsonPropertyName("ambiguous")] public bool Ambiguous { get; }
}

public sealed class BridgeCapabilities
{
    /// <summary>
    /// Unlike most nullable fields in this file, ProjectGuid and ProjectName have no
    /// WhenWritingNull, so they are written as explicit nulls.
    /// </summary>
    [JsonConstructor]
    public BridgeCapabilities(int protocolVersion, string bridgeVersion, string? projectGuid,
        string? projectName, bool busAccessEnabled, bool keyMaterialEnabled,
        bool fileAccessEnabled, bool supportsProjectBinding)
    {
        ProtocolVersion = protocolVersion;
        BridgeVersion = bridgeVersion;
        ProjectGuid = projectGuid;
        ProjectName = projectName;
        BusAccessEnabled = busAccessEnabled;
        KeyMaterialEnabled = keyMaterialEnabled;
        FileAccessEnabled = fileAccessEnabled;
        SupportsProjectBinding = supportsProjectBinding;
    }

    [JsonPropertyName("protocolVersion")] public int ProtocolVersion { get; }
    [JsonPropertyName("bridgeVersion")] public string BridgeVersion { get; }
    [JsonPropertyName("projectGuid")] public string? ProjectGuid { get; }
    [JsonPropertyName("projectName")] public string? ProjectName { get; }
    [JsonPropertyName("busAccessEnabled")] public bool BusAccessEnabled { get; }
    [JsonPropertyName("keyMaterialEnabled")] public bool KeyMaterialEnabled { get; }
    [JsonPropertyName("fileAccessEnabled")] public bool FileAccessEnabled { get; }
    [JsonPropertyName("supportsProjectBinding")] public bool SupportsProjectBinding { get; }
}

public sealed class ProjectListData
{
    [JsonConstructor]
    public ProjectListData(IReadOnlyList<ProjectDescriptor> projects)
    {
        // Copies the incoming list before wrapping it read-only, so later changes to the caller's
        // list do not show through Projects. A null list, as when the JSON lacks projects under
        // default options, makes the List constructor throw ArgumentNullException.
        Projects = new List<ProjectDescriptor>(projects).AsReadOnly();
    }

    [JsonPropertyName("projects")] public IReadOnlyList<ProjectDescriptor> Projects { get; }
}

public sealed class AcquireTargetArgs
{
    /// <summary>
    /// The guid defaults to null and is then omitted, so new AcquireTargetArgs() serializes to an
    /// empty object.
    /// </summary>
    [JsonConstructor]
    public AcquireTargetArgs(string? expectedProjectGuid = null)
    {
        ExpectedProjectGuid = expectedProjectGuid;
    }

    [JsonPropertyName("expectedProjectGuid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedProjectGuid { get; }
}

public sealed class TargetLease
{
    /// <summary>
    /// Capabilities are nested whole, so a lease carries the same set of fields that a hello reply
    /// reports.
    /// </summary>
    [JsonConstructor]
    public TargetLease(string panelSessionId, string projectGuid, BridgeCapabilities capabilities)
    {
        PanelSessionId = panelSessionId;
        ProjectGuid = projectGuid;
        Capabilities = capabilities;
    }

    [JsonPropertyName("panelSessionId")] public string PanelSessionId { get; }
    [JsonPropertyName("projectGuid")] public string ProjectGuid { get; }
    [JsonPropertyName("capabilities")] public BridgeCapabilities Capabilities { get; }
}

public sealed class ReleaseTargetArgs
{
    [JsonConstructor]
    public ReleaseTargetArgs(string targetSessionId)
    {
        TargetSessionId = targetSessionId;
    }

    /// <summary>
    /// Same JSON name as BridgeRequest.TargetSessionId, but here it has no omission attribute, so
    /// it is written even when null.
    /// </summary>
    [JsonPropertyName("targetSessionId")] public string TargetSessionId { get; }
}

public sealed class ReleaseTargetData
{
    [JsonConstructor]
    public ReleaseTargetData(bool released)
    {
        Released = released;
    }

    /// <summary>
    /// A plain bool, so a missing field reads as false.
    /// </summary>
    [JsonPropertyName("released")] public bool Released { get; }
}
