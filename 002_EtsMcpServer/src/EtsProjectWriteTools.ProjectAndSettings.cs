/*
 * Exposes MCP tools that edit the open ETS project's metadata, default installation, line and
 * segment routing, group object and connector flags and channel names, and that step its undo
 * stack. Each tool checks its arguments in a fixed order and, at the first failure, returns an
 * invalid_args envelope through Task.FromResult without touching the bridge. Arguments that pass
 * are packed into a request object through Args and sent by command name through
 * _bridge.CallDetailedAsync, inside a lambda handed to ToolJson.WrapAsync. Most parameters are
 * nullable and are forwarded as null when omitted, and several tools refuse a call in which every
 * such field is null.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using EtsMcp.BridgeContract;
using ModelContextProtocol.Server;

namespace EtsMcp.Server;

public sealed partial class EtsProjectWriteTools
{
    /// <summary>
    /// Validation runs in this order: name, completionStatus, projectType, the dates, then
    /// projectId. A call with several bad fields therefore reports only the first one. A null name
    /// skips both name checks.
    /// </summary>
    [McpServerTool(Name = "set_project_info"), Description("Sets the OPEN project's own metadata — no puid, the open project is the target: name (empty rejected like the SDK's MissingRequiredValueException), comment, completionStatus, contractNumber, projectType, projectStart/projectEnd (ISO-8601 date or date-time strings, parsed locally), projectId (the KNXnet/IP project id [0...4095]), projectNumber and hide16BitGroupsFromLegacyPlugins. Only provided fields are assigned.")]
    public Task<string> SetProjectInfo(string? name = null, string? comment = null, string? completionStatus = null, string? contractNumber = null, string? projectType = null, string? projectStart = null, string? projectEnd = null, int? projectId = null, string? projectNumber = null, bool? hide16BitGroupsFromLegacyPlugins = null, CancellationToken cancellationToken = default)
    {
        // Rejects a call that would change nothing; any single non-null field, even an empty
        // string or false, lets it through.
        if (name == null && comment == null && completionStatus == null && contractNumber == null && projectType == null && projectStart == null && projectEnd == null && projectId == null && projectNumber == null && hide16BitGroupsFromLegacyPlugins == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one of 'name', 'comment', 'completionStatus', 'contractNumber', 'projectType', 'projectStart', 'projectEnd', 'projectId', 'projectNumber' or 'hide16BitGroupsFromLegacyPlugins' must be provided."));
        // Only the empty string is caught here; a whitespace-only name such as "  " has length 2
        // and passes on to the bridge.
        if (name is { Length: 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The name must not be empty; the SDK rejects null or empty project names."));
        // A 50-character name passes and a 51-character one is rejected here.
        if (name is { Length: > 50 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The name exceeds the maximum length of 50 characters."));
        // Because of IsNullOrEmpty, an empty completionStatus skips this check and is forwarded as
        // given; only non-empty values must match a known status.
        if (!string.IsNullOrEmpty(completionStatus) && !IsValidCompletionStatus(completionStatus))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", $"Unknown completionStatus '{completionStatus}'; the value can be Undefined, Editing, FinishedDesign, FinishedCommissioning, Tested, Accepted or Locked."));
        // Same rule as completionStatus: an empty projectType bypasses the known-value check and
        // is forwarded unchanged.
        if (!string.IsNullOrEmpty(projectType) && !IsValidProjectType(projectType))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", $"Unknown projectType '{projectType}'; the value can be Apartment, FamilyHouse, Villa, OtherResidential, Hotel, Airport, OfficeBuilding, Educational, Leisure, Entertainment, PublicBuilding, HealthCare, OtherCommercial, Manufacturer, CityProject, Transportation or OtherOther."));
        // Only null bypasses the parse check, so an empty date string is tested and rejected if it
        // does not parse; the parsed value is discarded and recomputed at the bridge call.
        if (projectStart != null && !TryParseIsoDate(projectStart, out _))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The projectStart must be an ISO-8601 date or date-time; omitted zones mean UTC."));
        if (projectEnd != null && !TryParseIsoDate(projectEnd, out _))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The projectEnd must be an ISO-8601 date or date-time; omitted zones mean UTC."));
        // The documented projectId range 0..4095 (the KNXnet/IP project id); validated locally.
        if (projectId is < 0 or > 4095)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The projectId must be in the range 0...4095 (the KNXnet/IP project id)."));
        // The dates are parsed again here to obtain their values, and any parse that fails sends
        // null for that field. The ushort cast cannot wrap because projectId was limited to
        // 0...4095 above, so 4095 is sent as 4095.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetProjectInfoData>(
            "set_project_info",
            Args(new SetProjectInfoArgs
            {
                Name = name,
                Comment = comment,
                CompletionStatus = completionStatus,
                ContractNumber = contractNumber,
                ProjectType = projectType,
                ProjectStart = TryParseIsoDate(projectStart, out var parsedStart) ? parsedStart : null,
                ProjectEnd = TryParseIsoDate(projectEnd, out var parsedEnd) ? parsedEnd : null,
                ProjectId = projectId == null ? null : (ushort)projectId.Value,
                ProjectNumber = projectNumber,
                Hide16BitGroupsFromLegacyPlugins = hide16BitGroupsFromLegacyPlugins
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Takes no project arguments and does no local validation, so all outcomes, including an empty
    /// stack or a pending undo marker, come from the bridge response.
    /// </summary>
    [McpServerTool(Name = "undo_project_change"), Description("Undoes the last change on the open project's undo stack — ETS's own undo, one step (UndoManager.Undo: \"Undoes the last undo marker. If there is no undo marker this method simply does nothing without causing an error.\"). No arguments: the manager is project-scoped, the open project is the target. Returns undone (false when the stack was empty — get_project_info's canUndo says beforehand) plus the post-call canUndo/canRedo; see get_project_info for the stack (its undoMarkers/redoMarkers rows list every marker, newest-first). Answers undo_marker_pending if a top-level undo marker (an open undo transaction) is still pending.")]
    public Task<string> UndoProjectChange(CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<UndoProjectChangeData>("undo_project_change", cancellationToken: cancellationToken));

    /// <summary>
    /// Mirrors UndoProjectChange with its own command name and result type; nothing is checked
    /// locally.
    /// </summary>
    [McpServerTool(Name = "redo_project_change"), Description("Redoes the last undone change on the open project's undo stack — ETS's own redo, one step (UndoManager.Redo: \"Redoes the last redo marker. If there is no redo marker this method simply does nothing without causing an error.\"). No arguments: the manager is project-scoped, the open project is the target. Returns redone (false when the redo stack was empty — get_project_info's canRedo says beforehand) plus the post-call canUndo/canRedo; see get_project_info for the stack (its undoMarkers/redoMarkers rows list every marker, newest-first). Answers undo_marker_pending if a top-level undo marker (an open undo transaction) is still pending.")]
    public Task<string> RedoProjectChange(CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<RedoProjectChangeData>("redo_project_change", cancellationToken: cancellationToken));

    /// <summary>
    /// Unlike set_project_info, an empty name is accepted here because only the length limit is
    /// checked; linePuid and fallbackConnection are forwarded without any local check.
    /// </summary>
    [McpServerTool(Name = "set_installation"), Description("Sets the default installation's fields — the SDK exposes only the default installation for editing: name (empty is legal there — \"The name of the default installation is String.Empty.\"), multicastTtl (16-bit — the number of routers a multicast telegram may pass), fallbackConnection (the default/fallback bus access — a Falcon connection string passed through as given; its syntax lives in the Falcon6 SDK docs) and currentLine via linePuid (the getter is deprecated, so the response echoes the puid assigned by this call only). Only provided fields are assigned.")]
    public Task<string> SetInstallation(string? name = null, int? multicastTtl = null, string? fallbackConnection = null, string? linePuid = null, CancellationToken cancellationToken = default)
    {
        // An all-null call is refused; supplying only multicastTtl = 0 counts as a change.
        if (name == null && multicastTtl == null && fallbackConnection == null && linePuid == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one of 'name', 'multicastTtl', 'fallbackConnection' or 'linePuid' must be provided."));
        if (name is { Length: > 50 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The name exceeds the maximum length of 50 characters."));
        // The bounds match ushort, so the cast below never wraps: 65535 is sent as is, while 65536
        // or -1 is rejected here.
        if (multicastTtl is < 0 or > 65535)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The multicastTtl must be between 0 and 65535 (a 16-bit value; the SDK documents no other bounds)."));
        // CurrentLinePuid carries linePuid unchanged, including an empty or blank string, since
        // only null was tested.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetInstallationData>(
            "set_installation",
            Args(new SetInstallationArgs
            {
                Name = name,
                MulticastTtl = multicastTtl == null ? null : (ushort)multicastTtl.Value,
                FallbackConnection = fallbackConnection,
                CurrentLinePuid = linePuid
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Requires linePuid plus at least one routing field; the checks then run domainAddress,
    /// multicastTtl and the multicast address in that order.
    /// </summary>
    [McpServerTool(Name = "set_line_routing"), Description("Sets one line's routing fields (linePuid from list_topology): domainAddress (numeric, for open media PL/RF — the SDK enforces the medium's bit-length and support), multicastTtl (16-bit, default 16) and routingMulticastAddress (dotted-quad IPv4 multicast 224.0.0.0...239.255.255.255, validated locally; the SDK requires the line's medium type to be IP). Only provided fields are assigned.")]
    public Task<string> SetLineRouting(string? linePuid = null, long? domainAddress = null, int? multicastTtl = null, string? routingMulticastAddress = null, CancellationToken cancellationToken = default)
    {
        // Whitespace-only puids such as " " count as missing and never reach the bridge.
        if (string.IsNullOrWhiteSpace(linePuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'linePuid' argument."));
        if (domainAddress == null && multicastTtl == null && routingMulticastAddress == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one of 'domainAddress', 'multicastTtl' or 'routingMulticastAddress' must be provided."));
        // A null domainAddress does not match the pattern and falls through. Only negative values
        // are refused, and any upper limit is left to the bridge.
        if (domainAddress is < 0)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The domainAddress must not be negative."));
        if (multicastTtl is < 0 or > 65535)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The multicastTtl must be between 0 and 65535 (a 16-bit value; the SDK documents no other bounds)."));
        // Only a non-null address goes through IsValidMulticastAddress; null leaves the routing
        // address out of the request.
        if (routingMulticastAddress != null && !IsValidMulticastAddress(routingMulticastAddress))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", $"The routingMulticastAddress '{routingMulticastAddress}' is not an IPv4 multicast address in the range 224.0.0.0...239.255.255.255."));
        // Puid in SetLineRoutingArgs carries the line puid, and the ushort cast cannot wrap after
        // the 0...65535 check.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetLineRoutingData>(
            "set_line_routing",
            Args(new SetLineRoutingArgs
            {
                Puid = linePuid,
                DomainAddress = domainAddress,
                MulticastTtl = multicastTtl == null ? null : (ushort)multicastTtl.Value,
                RoutingMulticastAddress = routingMulticastAddress
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// domainAddress is not nullable, so omitting it sends 0 rather than leaving the segment
    /// unchanged; there is no all-null check because a value is always present.
    /// </summary>
    [McpServerTool(Name = "set_segment_domain"), Description("Sets one segment's domain address (segmentPuid from list_topology) — Segment.DomainAddress, numeric, for open media (PL/RF); the SDK enforces the medium's bit-length and support.")]
    public Task<string> SetSegmentDomain(string? segmentPuid = null, long domainAddress = 0, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(segmentPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'segmentPuid' argument."));
        // Negative values stop here, while zero, the default, passes.
        if (domainAddress < 0)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The domainAddress must not be negative."));
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetSegmentDomainData>(
            "set_segment_domain",
            Args(new SetSegmentDomainArgs { Puid = segmentPuid, DomainAddress = domainAddress }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Priority is checked after trimming and lowercasing, but the raw string, surrounding spaces
    /// included, is what gets forwarded.
    /// </summary>
    [McpServerTool(Name = "set_group_object_settings"), Description("Sets one group object's dialog fields by comObjectInstanceRefId (from list_device_group_objects — module-instance refs included): priority (Low/High/Alert), text/functionText/description (per the SDK \"not guarded by the device lock that protects modification during download\") and the six communication/read/write/transmit/update/readOnInit flags. Only provided fields are assigned.")]
    public Task<string> SetGroupObjectSettings(string? comObjectInstanceRefId = null, string? priority = null, string? text = null, string? functionText = null, string? description = null, bool? communicationFlag = null, bool? readFlag = null, bool? writeFlag = null, bool? transmitFlag = null, bool? updateFlag = null, bool? readOnInitFlag = null, CancellationToken cancellationToken = default)
    {
        // The reference id only has to be non-blank; its format is not checked locally.
        if (string.IsNullOrWhiteSpace(comObjectInstanceRefId))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'comObjectInstanceRefId' argument."));
        // Any one non-null field, including a false flag or an empty text, is enough to proceed.
        if (priority == null && text == null && functionText == null && description == null && communicationFlag == null && readFlag == null && writeFlag == null && transmitFlag == null && updateFlag == null && readOnInitFlag == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one of 'priority', 'text', 'functionText', 'description', 'communicationFlag', 'readFlag', 'writeFlag', 'transmitFlag', 'updateFlag' or 'readOnInitFlag' must be provided."));
        // The symbolic priority is validated locally: Low, High or Alert.
        if (!string.IsNullOrEmpty(priority) && !IsValidPriority(priority))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", $"Unknown priority '{priority}'; the value can be Low, High or Alert."));
        // Each nullable field maps one-to-one onto SetGroupObjectSettingsArgs, so omitted flags
        // stay null in the request.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetGroupObjectSettingsData>(
            "set_group_object_settings",
            Args(new SetGroupObjectSettingsArgs
            {
                ComObjectInstanceRefId = comObjectInstanceRefId,
                Priority = priority,
                Text = text,
                FunctionText = functionText,
                Description = description,
                CommunicationFlag = communicationFlag,
                ReadFlag = readFlag,
                WriteFlag = writeFlag,
                TransmitFlag = transmitFlag,
                UpdateFlag = updateFlag,
                ReadOnInitFlag = readOnInitFlag
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Null maps to an empty string, which matches no name and returns false. For example, " HIGH "
    /// trims and lowercases to "high" and returns true, while "Medium" returns false.
    /// </summary>
    private static bool IsValidPriority(string? value)
    {
        string s = value?.Trim().ToLowerInvariant() ?? "";
        return s == "low" || s == "high" || s == "alert";
    }

    /// <summary>
    /// The connector is addressed by both keys together, so both are required, plus at least one of
    /// the two flags.
    /// </summary>
    [McpServerTool(Name = "set_connector_settings"), Description("Sets one link row's send/acknowledge flags — Connector.Send (\"whether this is a sending Connector\") and Connector.Acknowledge — addressed by its natural key: comObjectInstanceRefId (from list_device_group_objects) plus the linked groupAddressId puid (from list_group_addresses), the same pair link_group_address/unlink_group_address take. Only the provided flags are assigned.")]
    public Task<string> SetConnectorSettings(string? comObjectInstanceRefId = null, string? groupAddressId = null, bool? send = null, bool? acknowledge = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(comObjectInstanceRefId))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'comObjectInstanceRefId' argument."));
        if (string.IsNullOrWhiteSpace(groupAddressId))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupAddressId' argument."));
        // send = false on its own is a valid request, because only null counts as absent.
        if (send == null && acknowledge == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one of 'send' or 'acknowledge' must be provided."));
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetConnectorSettingsData>(
            "set_connector_settings",
            Args(new SetConnectorSettingsArgs
            {
                ComObjectInstanceRefId = comObjectInstanceRefId,
                GroupAddressId = groupAddressId,
                Send = send,
                Acknowledge = acknowledge
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The checks run puid, channel key, selection rules, then name or description. A call with a
    /// bad selection and no name therefore reports the selection error.
    /// </summary>
    [McpServerTool(Name = "set_channel_details"), Description("Sets one channel instance's name and/or description by device puid and channelId, optionally qualified by parentModuleInstanceId. channelSource filters device, module or both collections in both RefId and index modes; omitted means both for RefId lookup. User-defined channels have an empty channelId; select them using the documented zero-based channelCollectionIndex with an explicit source. Source module with an index requires parentModuleInstanceId; source device cannot have a module qualifier. Source both may match multiple collections and remains subject to ambiguity rejection. Indices refer to each SDK-owned source collection, not the combined response list. Ambiguous or missing matches never select the first channel. Only provided fields are assigned.")]
    public Task<string> SetChannelDetails(
        string? puid = null,
        string? channelId = null,
        string? parentModuleInstanceId = null,
        string? name = null,
        string? description = null,
        CancellationToken cancellationToken = default,
        [Description("Zero-based index in the SDK-owned channel collection; requires channelSource and, for module channels, parentModuleInstanceId. Useful for user-defined channels whose channelId is empty.")] int? channelCollectionIndex = null,
        [Description("Channel collection source in both RefId and index modes: device, module or both. Omitted means both for RefId lookup; index lookup requires an explicit source. Device cannot be combined with a module qualifier.")] string? channelSource = null)
    {
        if (string.IsNullOrWhiteSpace(puid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'puid' argument."));
        // A channelCollectionIndex alone satisfies this check, so channelId may still be null in
        // the request; an empty channelId is accepted.
        if (channelId == null && channelCollectionIndex == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'channelId' argument."));

        // ChannelSelectionRules.Validate returns a message for a rejected combination of index,
        // source and module qualifier, or null to continue. It receives parentModuleInstanceId
        // before empty values are turned into null.
        string? channelSelectionError = ChannelSelectionRules.Validate(channelCollectionIndex, channelSource, parentModuleInstanceId);
        if (channelSelectionError != null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", channelSelectionError));
        // Checked only after the selection rules, so a valid selection with nothing to assign
        // still fails here.
        if (name == null && description == null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one of 'name' or 'description' must be provided."));
        // An anonymous object is sent instead of a typed args class, so its property names come
        // from the local variable names, and renaming a parameter changes the key the bridge
        // receives. An empty parentModuleInstanceId is sent as null.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetChannelDetailsData>(
            "set_channel_details",
            Args(new
            {
                puid,
                channelId,
                parentModuleInstanceId = string.IsNullOrEmpty(parentModuleInstanceId)
                    ? null
                    : parentModuleInstanceId,
                name,
                description,
                channelCollectionIndex,
                channelSource
            }),
            cancellationToken: cancellationToken));
    }
}
