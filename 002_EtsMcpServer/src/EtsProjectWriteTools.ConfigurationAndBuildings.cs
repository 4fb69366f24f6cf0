/*
 * Exposes MCP write tools that change a device's configuration, building parts, trades, building
 * functions and their group-address refs through the bridge. Each tool method runs its argument
 * checks in a fixed order. On the first failure it returns an invalid_args envelope from an
 * already completed task, without contacting the bridge. Inputs that pass are copied into a typed
 * args object, passed through Args and sent with _bridge.CallDetailedAsync under an op string
 * equal to the tool name, with that call wrapped by ToolJson.WrapAsync. The two delete tools hand
 * their puid arrays to the shared DeleteObjectsCore helper instead, and TryParseIpConfig with its
 * two small predicates is the only local parsing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EtsMcp.BridgeContract;
using ModelContextProtocol.Server;

namespace EtsMcp.Server;

public sealed partial class EtsProjectWriteTools
{
    /// <summary>
    /// Every argument defaults to null, so the puid check and the at-least-one-field check below
    /// are what enforce required input. The first failing check decides the returned message, and
    /// nothing reaches the bridge in that case.
    /// </summary>
    [McpServerTool(Name = "set_device_configuration")]
    [Description("Sets one device's configuration fields by puid (from list_devices): deviceAuthenticationCode, ipConfig (Auto/Fixed plus addresses and MAC), installationHints, isLockedForEditing, unicastBroadcastBlocking (On/Off/Auto), isReadySlowResender, isRfRetransmitter, serialNumber (hex-encoded 6 bytes, unique in the project) and the download bookkeeping: downloadCounter plus the five *Loaded flags. These bookkeeping fields are normally written by download; setting them is a manual override. Optional loadedToolKeyBase64 and deviceManagementPassword write project-model key material only with the existing key-material gate enabled; neither is echoed. LoadedToolKey additionally requires IsToolKeyLoaded=false, security support and a password-protected project. Only provided fields are assigned.")]
    public Task<string> SetDeviceConfiguration(
        string? devicePuid = null,
        string? deviceAuthenticationCode = null,
        JsonElement? ipConfig = null,
        string? installationHints = null,
        bool? isLockedForEditing = null,
        string? unicastBroadcastBlocking = null,
        bool? isReadySlowResender = null,
        bool? isRfRetransmitter = null,
        long? downloadCounter = null,
        bool? parametersLoaded = null,
        bool? applicationProgramLoaded = null,
        bool? communicationPartLoaded = null,
        bool? individualAddressLoaded = null,
        bool? mediumConfigLoaded = null,
        string? serialNumber = null,
        CancellationToken cancellationToken = default,
        [Description("Project-model loaded tool key as base64. Requires the key-material gate, IsToolKeyLoaded=false, security support and a password-protected project. Never echoed.")] string? loadedToolKeyBase64 = null,
        [Description("Explicit project-model device management password assignment. Requires the key-material gate. Never echoed.")] string? deviceManagementPassword = null)
    {
        // IsNullOrWhiteSpace treats null, empty and blank puids such as "  " the same way.
        if (string.IsNullOrWhiteSpace(devicePuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'devicePuid' argument."));
        // Any single non-null argument satisfies this check, including an empty string or false.
        // loadedToolKeyBase64 or deviceManagementPassword alone is also enough, though the message
        // names only the fourteen configuration fields.
        if (deviceAuthenticationCode is null && ipConfig is null && installationHints is null
            && isLockedForEditing is null && unicastBroadcastBlocking is null && isReadySlowResender is null
            && isRfRetransmitter is null && downloadCounter is null && parametersLoaded is null
            && applicationProgramLoaded is null && communicationPartLoaded is null
            && individualAddressLoaded is null && mediumConfigLoaded is null && serialNumber is null
            && loadedToolKeyBase64 is null && deviceManagementPassword is null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'deviceAuthenticationCode', 'ipConfig', 'installationHints', "
                + "'isLockedForEditing', 'unicastBroadcastBlocking', 'isReadySlowResender', "
                + "'isRfRetransmitter', 'downloadCounter', 'parametersLoaded', "
                + "'applicationProgramLoaded', 'communicationPartLoaded', 'individualAddressLoaded', "
                + "'mediumConfigLoaded' or 'serialNumber' must be provided."));
        // The counter arrives as a long, so values outside the 32-bit unsigned range can be caught
        // here: -1 and 4294967296 are rejected, while 0 and 4294967295 pass. A null counter
        // matches neither relational pattern and passes through.
        if (downloadCounter is < 0 or > uint.MaxValue)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The downloadCounter must be between 0 and 4294967295 (a 32-bit unsigned value)."));
        // An empty string skips this check and is forwarded unchanged. Only a non-empty value must
        // pass IsValidSecurityMode, whose accepted values the message gives as On, Off or Auto.
        if (!string.IsNullOrEmpty(unicastBroadcastBlocking)
            && !IsValidSecurityMode(unicastBroadcastBlocking))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"Unknown unicastBroadcastBlocking '{unicastBroadcastBlocking}'; the value can be On, Off or Auto."));
        // Unlike the mode check above, an empty serial number is not skipped. Any non-null string,
        // including "", must satisfy IsHexBytes for six bytes, which the message spells out as 12
        // hex characters.
        if (serialNumber is not null && !IsHexBytes(serialNumber, count: 6))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The serialNumber must be a hex-encoded 6-byte value (12 hex characters, e.g. '0A0B0C0D0E0F')."));
        // TryParseIpConfig returns null both when ipConfig is absent and when it is malformed, so
        // the error out value, not the result, decides whether to reject.
        var ipConfigArgs = TryParseIpConfig(ipConfig, out var ipConfigError);
        if (ipConfigError is not null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", ipConfigError));
        // The decoded bytes are discarded; this only proves the text decodes, and the original
        // base64 string is what goes into the args.
        if (loadedToolKeyBase64 is not null
            && !Base64Wire.TryDecode(loadedToolKeyBase64, out _))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "loadedToolKeyBase64 must contain valid base64."));

        // The bridge call sits inside a lambda given to ToolJson.WrapAsync, so it only starts once
        // every check above has passed. Each field is copied as received, so unset ones stay null;
        // isRfRetransmitter lands in IsRFRetransmitter.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetDeviceConfigurationData>(
            op: "set_device_configuration",
            args: Args(new SetDeviceConfigurationArgs
            {
                Puid = devicePuid,
                DeviceAuthenticationCode = deviceAuthenticationCode,
                IpConfig = ipConfigArgs,
                InstallationHints = installationHints,
                IsLockedForEditing = isLockedForEditing,
                UnicastBroadcastBlocking = unicastBroadcastBlocking,
                IsReadySlowResender = isReadySlowResender,
                IsRFRetransmitter = isRfRetransmitter,
                DownloadCounter = downloadCounter,
                ParametersLoaded = parametersLoaded,
                ApplicationProgramLoaded = applicationProgramLoaded,
                CommunicationPartLoaded = communicationPartLoaded,
                IndividualAddressLoaded = individualAddressLoaded,
                MediumConfigLoaded = mediumConfigLoaded,
                SerialNumber = serialNumber,
                LoadedToolKeyBase64 = loadedToolKeyBase64,
                DeviceManagementPassword = deviceManagementPassword
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Parses and validates the ipConfig object: assign (Auto|Fixed) plus the optional
    /// ipAddress / subnetMask / defaultGateway / macAddress strings.
    /// </summary>
    private static DeviceIpConfigArgs? TryParseIpConfig(JsonElement? element, out string? error)
    {
        // Clearing error first means an absent ipConfig returns null with no error, which the
        // caller treats as not provided.
        error = null;
        if (element is null)
            return null;
        // Any JSON value that is not an object, such as a string or an array, is rejected with a
        // message describing the expected shape.
        if (element.Value.ValueKind != JsonValueKind.Object)
        {
            error = "The ipConfig must be an object with 'assign' (Auto or Fixed) and the optional 'ipAddress', 'subnetMask', 'defaultGateway' and 'macAddress' strings.";
            return null;
        }

        var root = element.Value;
        string? assign = null;
        // A missing assign property and a non-string one, such as a number, both leave assign
        // null, which the next check rejects. The message then shows empty quotes, because a null
        // interpolates as nothing.
        if (root.TryGetProperty("assign", out var assignElement)
            && assignElement.ValueKind == JsonValueKind.String)
            assign = assignElement.GetString();
        // IsValidIpConfigAssignments trims and lower-cases before comparing, so " FIXED " is
        // accepted, but the untrimmed original text is what gets stored in Assign.
        if (string.IsNullOrEmpty(assign) || !IsValidIpConfigAssignments(assign))
        {
            error = $"Unknown ipConfig assign '{assign}'; the value can be Auto or Fixed.";
            return null;
        }

        // assign is the only required property, so {"assign":"Auto"} with no address fields is a
        // complete config.
        var result = new DeviceIpConfigArgs { Assign = assign };
        // Parsing stops at the first property that TryReadIpProperty turns down, and its error is
        // what the caller returns. Later properties are not looked at.
        if (!TryReadIpProperty(root, "ipAddress", out var ipAddress, out error))
            return null;
        result.IpAddress = ipAddress;
        if (!TryReadIpProperty(root, "subnetMask", out var subnetMask, out error))
            return null;
        result.SubnetMask = subnetMask;
        if (!TryReadIpProperty(root, "defaultGateway", out var defaultGateway, out error))
            return null;
        result.DefaultGateway = defaultGateway;
        // macAddress is checked by IsValidMacAddress rather than TryReadIpProperty. A macAddress
        // that is present but not a string, such as a number, is silently ignored and leaves
        // MacAddress unset.
        if (root.TryGetProperty("macAddress", out var macElement)
            && macElement.ValueKind == JsonValueKind.String)
        {
            var macAddress = macElement.GetString();
            if (macAddress is not null && !IsValidMacAddress(macAddress))
            {
                // For example, '0A-AF-12-54-00-F3' fails here because splitting on ':' yields a
                // single part.
                error = $"The ipConfig.macAddress '{macAddress}' is not a MAC address in the colon-separated hexadecimal form (e.g. '0A:AF:12:54:00:F3').";
                return null;
            }
            result.MacAddress = macAddress;
        }
        return result;
    }

    /// <summary>
    /// Trim and ToLowerInvariant make the match insensitive to case and padding: "Auto", "auto" and
    /// " fixed" pass, while "Manual" fails. A null value normalizes to null, which matches neither
    /// literal.
    /// </summary>
    private static bool IsValidIpConfigAssignments(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "auto" or "fixed";
    }

    /// <summary>
    /// The value must split on ':' into exactly six parts of exactly two hex digits each.
    /// Uri.IsHexDigit accepts either case, so 'aa:bb:cc:dd:ee:ff' passes. A trailing colon gives
    /// seven parts, and '0A:AF:12:54:00:F' has a one-character last part, so both fail.
    /// </summary>
    private static bool IsValidMacAddress(string? value) =>
        value is not null
        && value.Split(':') is { Length: 6 } octets
        && octets.All(o => o.Length == 2 && Uri.IsHexDigit(o[0]) && Uri.IsHexDigit(o[1]));

    /// <summary>
    /// Local checks here are a present puid, at least one field, a non-empty name and a known
    /// completion status. usage and linePuid are not examined and are forwarded as received.
    /// </summary>
    [McpServerTool(Name = "set_building_part_details")]
    [Description("Sets one building part's fields by puid (from list_building_parts): name, number, usage (resolved against the master-data space usages by translatable text or by number), description, comment, completionStatus and currentLine via linePuid (this CurrentLine getter is NOT deprecated, so the assigned line reads back). BuildingPart.Type has no setter in the assembly, so no type argument. Only provided fields are assigned.")]
    public Task<string> SetBuildingPartDetails(
        string? buildingPartPuid = null,
        string? name = null,
        string? number = null,
        string? usage = null,
        string? description = null,
        string? comment = null,
        string? completionStatus = null,
        string? linePuid = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(buildingPartPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'buildingPartPuid' argument."));
        // Empty strings count as provided, so description set to "" alone passes this check and is
        // sent on.
        if (name is null && number is null && usage is null && description is null && comment is null
            && completionStatus is null && linePuid is null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'name', 'number', 'usage', 'description', 'comment', "
                + "'completionStatus' or 'linePuid' must be provided."));
        // Only a zero-length name is rejected; a name made of spaces, such as " ", has length one
        // and passes.
        if (name is { Length: 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The name must not be empty; the SDK rejects null or empty building part names."));
        // An empty completionStatus bypasses IsValidCompletionStatus and is forwarded as "", the
        // same skip rule used for unicastBroadcastBlocking.
        if (!string.IsNullOrEmpty(completionStatus) && !IsValidCompletionStatus(completionStatus))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"Unknown completionStatus '{completionStatus}'; the value can be Undefined, Editing, FinishedDesign, FinishedCommissioning, Tested, Accepted or Locked."));

        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetBuildingPartDetailsData>(
            op: "set_building_part_details",
            args: Args(new SetBuildingPartDetailsArgs
            {
                Puid = buildingPartPuid,
                Name = name,
                Number = number,
                Usage = usage,
                Description = description,
                Comment = comment,
                CompletionStatus = completionStatus,
                CurrentLinePuid = linePuid
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Unlike the building-part tool, this one enforces length bounds locally on name, number and
    /// description. comment and completionStatus get no length check here.
    /// </summary>
    [McpServerTool(Name = "set_trade_details")]
    [Description("Sets one trade's fields by puid (from list_trades): name, number, description, comment and/or completionStatus — the SDK documents 255-character bounds on the text fields. Only provided fields are assigned.")]
    public Task<string> SetTradeDetails(
        string? tradePuid = null,
        string? name = null,
        string? number = null,
        string? description = null,
        string? comment = null,
        string? completionStatus = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tradePuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'tradePuid' argument."));
        if (name is null && number is null && description is null && comment is null && completionStatus is null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'name', 'number', 'description', 'comment' or 'completionStatus' must be provided."));
        // The empty check runs before the length check, so "" gets the empty-name message. Both
        // checks run only when name is non-null.
        if (name is { Length: 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The name must not be empty; the SDK rejects null or empty trade names."));
        // string.Length counts UTF-16 code units, so a 255-unit name passes and a 256-unit name is
        // rejected with this field-specific message.
        if (name is not null && name.Length > 255)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The name exceeds the maximum length of 255 characters."));
        if (number is not null && number.Length > 255)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The number exceeds the maximum length of 255 characters."));
        if (description is not null && description.Length > 255)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The description exceeds the maximum length of 255 characters."));
        if (!string.IsNullOrEmpty(completionStatus) && !IsValidCompletionStatus(completionStatus))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"Unknown completionStatus '{completionStatus}'; the value can be Undefined, Editing, FinishedDesign, FinishedCommissioning, Tested, Accepted or Locked."));

        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetTradeDetailsData>(
            op: "set_trade_details",
            args: Args(new SetTradeDetailsArgs
            {
                Puid = tradePuid,
                Name = name,
                Number = number,
                Description = description,
                Comment = comment,
                CompletionStatus = completionStatus
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Only the names list is checked against count here. With names omitted, count is forwarded
    /// without any range check.
    /// </summary>
    [McpServerTool(Name = "add_building_functions")]
    [Description("Adds building functions to a building part (buildingPartPuid from list_building_parts) — BuildingFunctionCollection.Add(names, count). The optional names list gives each created function its own name (exactly count entries; a null entry creates the SDK default name); omitted, the SDK creates default names. Optional count (default 1). Returns the added functions with their puids and names.")]
    public Task<string> AddBuildingFunctions(
        string buildingPartPuid,
        string[]? names = null,
        int count = 1,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(buildingPartPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'buildingPartPuid' argument."));
        if (names is not null)
        {
            // For example, count=2 with names ["Hall"] fails with 'exactly 2 entries ... got 1',
            // and count=1 switches the wording to 'entry'. Because count defaults to 1, a two-name
            // list sent without a count is also rejected.
            if (names.Length != count)
                return Task.FromResult(ToolJsonEnvelope("invalid_args",
                    $"The names list must hold exactly {count} entr{(count == 1 ? "y" : "ies")} (one per created building function; the SDK's Add takes the names list and the count separately, and a mismatched list has no documented meaning); got {names.Length}."));
            // Null entries pass and are kept, standing for a default name at that position; only
            // "" entries are rejected, and whitespace entries pass.
            if (names.Any(n => n is { Length: 0 }))
                return Task.FromResult(ToolJsonEnvelope("invalid_args",
                    "The names entries must be non-empty strings — pass null for an entry to create the SDK default name."));
        }

        // Cast<string?> turns the array into a List<string?> so null entries survive into the
        // args. A missing names array stays null rather than becoming an empty list.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddBuildingFunctionsData>(
            op: "add_building_functions",
            args: Args(new AddBuildingFunctionsArgs
            {
                BuildingPartPuid = buildingPartPuid,
                Names = names?.Cast<string?>().ToList(),
                Count = count
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Only name emptiness and completionStatus are validated locally. functionType and
    /// defaultGroupRangePuid pass through unchecked, and unlike set_trade_details, no 255-character
    /// bound is applied to the text fields.
    /// </summary>
    [McpServerTool(Name = "set_building_function")]
    [Description("Sets one building function's fields by puid (buildingFunctionPuid from list_building_functions): the 7 documented settables — name (empty rejected like the SDK's MissingRequiredValueException), number, description, comment, completionStatus, functionType (master-data text or number; unresolvable answers not_found) and defaultGroupRangePuid (from list_group_addresses). Only the provided fields are assigned.")]
    public Task<string> SetBuildingFunction(
        string? buildingFunctionPuid = null,
        string? name = null,
        string? number = null,
        string? description = null,
        string? comment = null,
        string? completionStatus = null,
        string? functionType = null,
        string? defaultGroupRangePuid = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(buildingFunctionPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'buildingFunctionPuid' argument."));
        if (name is null && number is null && description is null && comment is null
            && completionStatus is null && functionType is null && defaultGroupRangePuid is null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'name', 'number', 'description', 'comment', 'completionStatus', "
                + "'functionType' or 'defaultGroupRangePuid' must be provided."));
        if (name is { Length: 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The name must not be empty; the SDK rejects null or empty building function names."));
        if (!string.IsNullOrEmpty(completionStatus) && !IsValidCompletionStatus(completionStatus))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"Unknown completionStatus '{completionStatus}'; the value can be Undefined, Editing, FinishedDesign, FinishedCommissioning, Tested, Accepted or Locked."));

        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetBuildingFunctionData>(
            op: "set_building_function",
            args: Args(new SetBuildingFunctionArgs
            {
                Puid = buildingFunctionPuid,
                Name = name,
                Number = number,
                Description = description,
                Comment = comment,
                CompletionStatus = completionStatus,
                FunctionType = functionType,
                DefaultGroupRangePuid = defaultGroupRangePuid
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Checking the puid array is left to DeleteObjectsCore, which receives the array, the argument
    /// name from nameof and the op string.
    /// </summary>
    [McpServerTool(Name = "delete_building_functions")]
    [Description("Deletes one or more building functions by puid (list_building_functions). The SDK documents only the batch Delete(IEnumerable<BuildingFunction>) (\"Deletes the specified collection of building functions.\"), so every call goes through it; all puids are resolved before anything is deleted, so an unknown puid removes nothing.")]
    public Task<string> DeleteBuildingFunctions(string[] buildingFunctionPuids, CancellationToken cancellationToken = default) =>
        // Deliberately the batch Delete form even for one item: the SDK documents only
        // Delete(IEnumerable<BuildingFunction>) / DeleteAsync(IEnumerable<BuildingFunction>).
        DeleteObjectsCore(buildingFunctionPuids, nameof(buildingFunctionPuids),
            "delete_building_functions", cancellationToken);

    [McpServerTool(Name = "link_building_function_ga")]
    [Description("Links one or more group addresses (groupAddressPuids from list_group_addresses) to a building function (buildingFunctionPuid from list_building_functions) — BuildingFunction.Link. The result echoes the newly created GroupAddressRef rows (\"Returns the list of newly created GroupAddressRef created by linking the group addresses.\"): each ref's puid, role, name, the referenced group address's puid/name/address, context, the parent members and the role/name limits. The ref puids address set_group_address_ref and unlink_building_function_ga.")]
    public Task<string> LinkBuildingFunctionGa(
        string buildingFunctionPuid,
        string[] groupAddressPuids,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(buildingFunctionPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'buildingFunctionPuid' argument."));
        // The pattern rejects both a null array and an empty one. Individual entries are not
        // checked for null or blank values here.
        if (groupAddressPuids is not { Length: > 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one group address puid is required — pass an array of puids as 'groupAddressPuids'."));

        // ToList copies the array into the list the args type carries, keeping the order given.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<LinkBuildingFunctionGaData>(
            op: "link_building_function_ga",
            args: Args(new LinkBuildingFunctionGaArgs
            {
                BuildingFunctionPuid = buildingFunctionPuid,
                GroupAddressPuids = groupAddressPuids.ToList()
            }),
            cancellationToken: cancellationToken));
    }

    [McpServerTool(Name = "unlink_building_function_ga")]
    [Description("Unlinks one or more group-address refs (groupAddressRefPuids from list_building_functions' sub-rows or link_building_function_ga's echo) from a building function — BuildingFunction.Unlink. The SDK's Unlink returns void, so the result echoes the arguments and the unlinked flag.")]
    public Task<string> UnlinkBuildingFunctionGa(
        string buildingFunctionPuid,
        string[] groupAddressRefPuids,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(buildingFunctionPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'buildingFunctionPuid' argument."));
        // This follows the same null-or-empty rule as the link tool, but the entries are ref puids
        // rather than group address puids.
        if (groupAddressRefPuids is not { Length: > 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one group address ref puid is required — pass an array of puids as 'groupAddressRefPuids'."));

        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<UnlinkBuildingFunctionGaData>(
            op: "unlink_building_function_ga",
            args: Args(new UnlinkBuildingFunctionGaArgs
            {
                BuildingFunctionPuid = buildingFunctionPuid,
                GroupAddressRefPuids = groupAddressRefPuids.ToList()
            }),
            cancellationToken: cancellationToken));
    }

    [McpServerTool(Name = "set_group_address_ref")]
    [Description("Sets one group-address ref's fields by puid (groupAddressRefPuid from list_building_functions' sub-rows or link_building_function_ga's echo): the 3 documented settables — role (optional name, 255-character bound), name (empty rejected like the SDK's MissingRequiredValueException, 255-character bound) and groupAddressPuid (the referenced group address, from list_group_addresses). Only the provided fields are assigned.")]
    public Task<string> SetGroupAddressRef(
        string? groupAddressRefPuid = null,
        string? role = null,
        string? name = null,
        string? groupAddressPuid = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupAddressRefPuid))
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupAddressRefPuid' argument."));
        // Empty strings count as provided: a role of "" passes every check below, while a name of
        // "" is rejected next.
        if (role is null && name is null && groupAddressPuid is null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'role', 'name' or 'groupAddressPuid' must be provided."));
        if (name is { Length: 0 })
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The name must not be empty; the SDK rejects null or empty group address ref names."));
        // Role and name share the 255 bound, but only name has the non-empty rule, so an empty
        // role is allowed.
        if (name is not null && name.Length > 255)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The name exceeds the maximum length of 255 characters."));
        if (role is not null && role.Length > 255)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The role exceeds the maximum length of 255 characters."));

        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetGroupAddressRefData>(
            op: "set_group_address_ref",
            args: Args(new SetGroupAddressRefArgs
            {
                Puid = groupAddressRefPuid,
                Role = role,
                Name = name,
                GroupAddressPuid = groupAddressPuid
            }),
            cancellationToken: cancellationToken));
    }

    [McpServerTool(Name = "add_trade")]
    [Description("Adds trades to the installation's top-level trades, or to a parent trade's children (optional tradePuid from list_trades) — TradeCollection.Add: no name and count=1 creates the default name (Add()); a name with count=1 is Add(name); a name with count>1 is Add(name, count) (names made unique with a trailing number). Returns the added trades with their puids and names.")]
    public Task<string> AddTrade(
        string? name = null,
        int count = 1,
        string? tradePuid = null,
        CancellationToken cancellationToken = default)
    {
        // count is checked first, so count=0 fails even when a name is given, and anything above
        // 65535 fails too.
        if (count is < 1 or > 65535)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The count must be between 1 and 65535."));
        // Worked cases: no name with count 1 passes, a name with count 3 passes, and no name with
        // count 3 is rejected. An empty-string name is not null, so it is allowed with any count
        // in range.
        if (name is null && count > 1)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The SDK documents no name-less Add form for a count above one; pass a name (Add(name, count)) or count=1 (Add() creates the default name)."));

        // tradePuid travels as ParentTradePuid; when it is null, no parent is set in the args.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddTradesData>(
            op: "add_trade",
            args: Args(new AddTradesArgs
            {
                ParentTradePuid = tradePuid,
                Name = name,
                Count = count
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// This shares DeleteObjectsCore with the building-function delete; only the array, its
    /// argument name and the op string differ.
    /// </summary>
    [McpServerTool(Name = "delete_trade")]
    [Description("Deletes one or more trades by puid (list_trades) — one puid uses the SDK's single-trade Delete, several the batch Delete(IEnumerable<Trade>) (\"Deletes the specified collection of trades.\"); every puid is resolved before anything is deleted, so an unknown puid removes nothing.")]
    public Task<string> DeleteTrade(string[] tradePuids, CancellationToken cancellationToken = default) =>
        DeleteObjectsCore(tradePuids, nameof(tradePuids), "delete_trade", cancellationToken);
}
