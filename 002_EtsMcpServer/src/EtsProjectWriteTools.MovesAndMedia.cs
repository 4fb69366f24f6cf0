/*
 * Every tool follows the same path: it checks its arguments locally and, on a bad value, returns
 * an `invalid_args` error envelope as an already completed task without calling the bridge.
 * Otherwise it copies the arguments into a typed args object and forwards it through
 * `_bridge.CallDetailedAsync` under a verb string equal to the tool name. The call is deferred in
 * a lambda that `ToolJson.WrapAsync` runs to produce the tool's JSON string. The static helpers at
 * the end are self-contained validators. `TryReadIpProperty` checks an optional IP field of a JSON
 * object and reports a bad value through its out parameters instead of throwing.
 */
using System.ComponentModel;
using System.Text.Json;
using EtsMcp.BridgeContract;
using ModelContextProtocol.Server;

namespace EtsMcp.Server;

/// <summary>
/// The project WRITE tool family — moves (segments, trades, building parts,
/// building functions, group ranges), line/segment medium changes and the
/// write-nothing link-security audit. Each tool validates its arguments and
/// forwards one bridge verb of the same name.
/// </summary>
public sealed partial class EtsProjectWriteTools
{
    /// <summary>
    /// Tool — Line.Move (move_segments).
    /// </summary>
    [McpServerTool(Name = "move_segments")]
    [Description(
        "Moves segments (sourceSegmentPuids from list_topology) into a line (targetLinePuid) — Line.Move: "
        + "\"Moves the specified source Segment into this line.\" (the SDK documents no address-allocation "
        + "form for segments — none exists). The target line re-numbers its segments. The Move returns "
        + "void, so the result echoes the post-state per segment (puid, name, its number after the move, "
        + "its new parent line) beside the target line's puid/name and its segment count after the move.")]
    public Task<string> MoveSegments(string targetLinePuid, string[] sourceSegmentPuids,
        CancellationToken cancellationToken = default)
    {
        // `IsNullOrWhiteSpace` also rejects a puid made only of spaces, so `"   "` never reaches
        // the bridge. `Task.FromResult` keeps the `Task<string>` signature without any await.
        if (string.IsNullOrWhiteSpace(targetLinePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'targetLinePuid' argument."));
        }

        // The null test must come before `.Length`, because a missing JSON array binds as null. An
        // empty array is refused as well, since it would ask the bridge to move nothing.
        if (sourceSegmentPuids == null || sourceSegmentPuids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "At least one segment puid is required — pass an array of puids as 'sourceSegmentPuids'."));
        }

        // `ToList` converts the array into the list the args contract holds. The bridge call sits
        // inside a lambda, so it runs only when `WrapAsync` invokes it and its outcome is shaped
        // there.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<MoveSegmentsData>(
            "move_segments",
            Args(new MoveSegmentsArgs { TargetLinePuid = targetLinePuid, SourceSegmentPuids = sourceSegmentPuids.ToList() }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — Line.ChangeMediumType (change_line_medium_type).
    /// </summary>
    [McpServerTool(Name = "change_line_medium_type")]
    [Description(
        "BLAST RADIUS — changes the medium type of the ENTIRE line: every device placed on it may "
        + "become medium-incompatible, and ETS may restructure dependent topology. Prefer on empty or "
        + "newly created lines; verify device fit after. Wrong-medium-type fixes are the intended use. "
        + "— Line.ChangeMediumType: \"Changes the MediumType of the main Segment of the line.\" Takes "
        + "linePuid (list_topology) and newMediumType (the official medium name, e.g. 'TP1' or 'PL110' — "
        + "required, no default). Devices no longer compatible make the SDK reject with "
        + "validation_failed; the change may regenerate the line's domain address. The change returns "
        + "void, so the result echoes the post-state: the line's medium read back, its domain address "
        + "and its segment count.")]
    public Task<string> ChangeLineMediumType(string linePuid, string newMediumType,
        CancellationToken cancellationToken = default)
    {
        // A line puid is checked only for being blank here; whether it names an existing line is
        // left to the bridge.
        if (string.IsNullOrWhiteSpace(linePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'linePuid' argument."));
        }

        // Any non-blank medium name passes. A name the SDK does not know, such as `"XY9"`, is
        // forwarded unchanged and is rejected or accepted on the bridge side.
        if (string.IsNullOrWhiteSpace(newMediumType))
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "Missing 'newMediumType' argument — pass the official medium name (e.g. 'TP1'); the SDK's "
                + "ChangeMediumType takes no null default."));
        }

        // The tool name and the bridge verb are the same literal string; renaming one without the
        // other breaks the call.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<ChangeLineMediumTypeData>(
            "change_line_medium_type",
            Args(new ChangeLineMediumTypeArgs { LinePuid = linePuid, NewMediumType = newMediumType }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — Segment.ChangeMediumType (change_segment_medium_type).
    /// </summary>
    [McpServerTool(Name = "change_segment_medium_type")]
    [Description(
        "BLAST RADIUS — changes the medium type of the ENTIRE segment: every device placed on it may "
        + "become medium-incompatible, and ETS may restructure dependent topology. Prefer on empty or "
        + "newly created segments; verify device fit after. Wrong-medium-type fixes are the intended "
        + "use. — Segment.ChangeMediumType: \"Changes the MediumType of the segment.\" Takes segmentPuid "
        + "(list_topology) and newMediumType (the official medium name, e.g. 'TP1' or 'PL110' — required, "
        + "no default). Devices no longer compatible make the SDK reject with validation_failed; the "
        + "change may regenerate the segment's domain address. The change returns void, so the result "
        + "echoes the post-state: the segment's medium read back, its domain address and its parent line.")]
    public Task<string> ChangeSegmentMediumType(string segmentPuid, string newMediumType,
        CancellationToken cancellationToken = default)
    {
        // This check mirrors the line variant, applied to the segment puid.
        if (string.IsNullOrWhiteSpace(segmentPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'segmentPuid' argument."));
        }

        // A blank medium name is refused here rather than forwarded, so the SDK member is never
        // asked for a default.
        if (string.IsNullOrWhiteSpace(newMediumType))
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "Missing 'newMediumType' argument — pass the official medium name (e.g. 'TP1'); the SDK's "
                + "ChangeMediumType takes no null default."));
        }

        // The segment args carry only the puid and the medium name; everything echoed in the
        // result comes back from the bridge.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<ChangeSegmentMediumTypeData>(
            "change_segment_medium_type",
            Args(new ChangeSegmentMediumTypeArgs { SegmentPuid = segmentPuid, NewMediumType = newMediumType }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — Installation.Move (move_group_ranges_to_installation).
    /// </summary>
    [McpServerTool(Name = "move_group_ranges_to_installation")]
    [Description(
        "Moves free group ranges (sourceGroupRangePuids from the range tree) into the installation's "
        + "top-level group ranges collection — Installation.Move: \"Moves the specified source free "
        + "group range(s) into the group ranges collection of the installation (top-level).\" The move "
        + "re-parents the ranges to the top level (their parent range reads back empty) and may renumber "
        + "their addresses; pass addressAllocation (required: FirstFree, Append, StartWith or LastFree) "
        + "and optionally startAddressOrOffset (0…65535). One range uses the single-object Move "
        + "overload, several the batch one. The Move members return void, so the result echoes the "
        + "post-state per range beside the installation's top-level group-range count after the move.")]
    public Task<string> MoveGroupRangesToInstallation(string[] sourceGroupRangePuids,
        string addressAllocation, int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default)
    {
        // There is no target puid to check, since the installation's top-level collection is the
        // target; the list of ranges is the only required identity.
        if (sourceGroupRangePuids == null || sourceGroupRangePuids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "At least one group range puid is required — pass an array of puids as 'sourceGroupRangePuids'."));
        }

        // `Validate` returns null when the allocation arguments are acceptable, or the message to
        // show otherwise. Because it returns first, its message wins over the range check below.
        var allocationError = AddressAllocationRules.Validate(addressAllocation, startAddressOrOffset, true);

        // A non-null message is passed through unchanged as the `invalid_args` text.
        if (allocationError != null)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", allocationError));
        }

        // The bounds are the `UInt16` range. For example, 65536 and -1 are both refused, while the
        // default of 0 and the maximum of 65535 pass.
        if (startAddressOrOffset < 0 || startAddressOrOffset > 65535)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "The startAddressOrOffset must be between 0 and 65535 (the SDK's move members take a UInt16)."));
        }

        // The offset travels as an `int`. The range check above ensures that narrowing it to
        // `UInt16` on the far side cannot overflow.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<MoveGroupRangesToInstallationData>(
            "move_group_ranges_to_installation",
            Args(new MoveGroupRangesToInstallationArgs
            {
                SourceGroupRangePuids = sourceGroupRangePuids.ToList(),
                AddressAllocation = addressAllocation,
                StartAddressOrOffset = startAddressOrOffset
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — Trade.Move (move_trades).
    /// </summary>
    [McpServerTool(Name = "move_trades")]
    [Description(
        "Moves trades (sourceTradePuids from list_trades) into a trade's child-trades collection "
        + "(targetTradePuid) — Trade.Move: \"Moves the specified source trade(s) into the collection of "
        + "child trades.\" (the SDK documents no address-allocation form for trades — none exists). The "
        + "target's child collection renumbers its children. One trade uses the single-object Move "
        + "overload, several the batch one. The Move members return void, so the result echoes the "
        + "post-state per trade (puid, name, number, its new parent trade) beside the target trade's "
        + "puid/name and its child-trade count after the move.")]
    public Task<string> MoveTrades(string targetTradePuid, string[] sourceTradePuids,
        CancellationToken cancellationToken = default)
    {
        // A trade target needs only its puid; no allocation mode applies to trades.
        if (string.IsNullOrWhiteSpace(targetTradePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'targetTradePuid' argument."));
        }

        // The single-object versus batch choice depends on the count, so at least one puid is
        // required here.
        if (sourceTradePuids == null || sourceTradePuids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "At least one trade puid is required — pass an array of puids as 'sourceTradePuids'."));
        }

        // The args type mirrors the tool parameters one to one, with the array copied into a list.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<MoveTradesData>(
            "move_trades",
            Args(new MoveTradesArgs { TargetTradePuid = targetTradePuid, SourceTradePuids = sourceTradePuids.ToList() }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — BuildingPart.Move [parts] (move_building_parts).
    /// </summary>
    [McpServerTool(Name = "move_building_parts")]
    [Description(
        "Moves building parts (sourceBuildingPartPuids from list_building_parts) into a building part "
        + "(targetBuildingPartPuid) — BuildingPart.Move: \"Moves the specified source building parts into "
        + "the collection of child trades.\" (the SDK's own summary copy-paste; the param doc reads "
        + "\"to be moved into this building part\"). The SDK constrains which building-part types may "
        + "nest under which parents (its remarks table) — violations answer validation_failed. The Move "
        + "members return void, so the result echoes the post-state per part (puid, name, number, its "
        + "new parent part, its own child count) beside the target part's puid/name and its "
        + "child-part count after the move.")]
    public Task<string> MoveBuildingParts(string targetBuildingPartPuid, string[] sourceBuildingPartPuids,
        CancellationToken cancellationToken = default)
    {
        // Nesting rules between building-part types are not checked here; a disallowed pairing
        // comes back from the bridge as its own error.
        if (string.IsNullOrWhiteSpace(targetBuildingPartPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'targetBuildingPartPuid' argument."));
        }

        // Null and empty source arrays are both refused with the same message.
        if (sourceBuildingPartPuids == null || sourceBuildingPartPuids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "At least one building part puid is required — pass an array of puids as 'sourceBuildingPartPuids'."));
        }

        // Target and sources are sent together in one args object, so the whole move is a single
        // bridge call.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<MoveBuildingPartsData>(
            "move_building_parts",
            Args(new MoveBuildingPartsArgs
            {
                TargetBuildingPartPuid = targetBuildingPartPuid,
                SourceBuildingPartPuids = sourceBuildingPartPuids.ToList()
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — BuildingPart.Move [functions] (move_building_functions).
    /// </summary>
    [McpServerTool(Name = "move_building_functions")]
    [Description(
        "Moves building functions (sourceBuildingFunctionPuids from list_building_functions) into a "
        + "building part (targetBuildingPartPuid from list_building_parts) — BuildingPart.Move: \"Moves "
        + "the specified source building functions into this building part.\" (the SDK documents no "
        + "address-allocation form for building functions — none exists). The Move returns void, so the "
        + "result echoes the post-state per function (puid, name, number, its new parent part) beside "
        + "the target part's puid/name and its building-function count after the move.")]
    public Task<string> MoveBuildingFunctions(string targetBuildingPartPuid,
        string[] sourceBuildingFunctionPuids, CancellationToken cancellationToken = default)
    {
        // The target here is a building part, not a function, even though functions are what move.
        if (string.IsNullOrWhiteSpace(targetBuildingPartPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'targetBuildingPartPuid' argument."));
        }

        // The message is split across two literals only for line length; it reads as one sentence.
        if (sourceBuildingFunctionPuids == null || sourceBuildingFunctionPuids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "At least one building function puid is required — pass an array of puids as "
                + "'sourceBuildingFunctionPuids'."));
        }

        // This uses the same verb-per-tool pattern with a functions-specific args and data type.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<MoveBuildingFunctionsData>(
            "move_building_functions",
            Args(new MoveBuildingFunctionsArgs
            {
                TargetBuildingPartPuid = targetBuildingPartPuid,
                SourceBuildingFunctionPuids = sourceBuildingFunctionPuids.ToList()
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Tool — ComObjectInstanceRef.DetermineLinkSecurityImpacts
    /// (the family's audit tool, write-nothing).
    /// </summary>
    [McpServerTool(Name = "determine_link_security_impacts")]
    [Description(
        "Determines the security impacts of linking group addresses to a com object instance ref BEFORE "
        + "any link is made — ComObjectInstanceRef.DetermineLinkSecurityImpacts: \"Returns a list of "
        + "security implications as XML document, or null if there are no security implications.\" Takes "
        + "comObjectInstanceRefId (from list_device_group_objects) and groupAddressPuids (from "
        + "list_group_addresses), one or more. The result carries the implications as the XmlDocument's "
        + "XML string (securityImpactsXml — empty with hasSecurityImpacts=false when the SDK returns its "
        + "documented null: no implications; the SDK documents no size cap — nothing is truncated). This "
        + "audit WRITES nothing — it reads what a prospective link would imply; the actual link is "
        + "link_group_address's job.")]
    public Task<string> DetermineLinkSecurityImpacts(string comObjectInstanceRefId,
        string[] groupAddressPuids, CancellationToken cancellationToken = default)
    {
        // The com object instance ref is identified by an id argument rather than a puid, and it
        // is checked only for being blank.
        if (string.IsNullOrWhiteSpace(comObjectInstanceRefId))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'comObjectInstanceRefId' argument."));
        }

        // At least one group address is required, because the audit asks what linking these
        // addresses would imply.
        if (groupAddressPuids == null || groupAddressPuids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope(
                "invalid_args",
                "At least one group address puid is required — pass an array of puids as 'groupAddressPuids'."));
        }

        // The call goes through the same `CallDetailedAsync` path as the write tools; nothing on
        // this side marks it as read-only.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<DetermineLinkSecurityImpactsData>(
            "determine_link_security_impacts",
            Args(new DetermineLinkSecurityImpactsArgs
            {
                ComObjectInstanceRefId = comObjectInstanceRefId,
                GroupAddressPuids = groupAddressPuids.ToList()
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The tag-color contract: 6 hex digits, optionally prefixed with "#".
    /// </summary>
    private static bool IsValidTagColor(string value)
    {
        // An explicit null test makes a null input answer false instead of throwing on
        // `StartsWith`.
        if (value == null)
        {
            return false;
        }

        // Only one leading `#` is removed. `"#1A2b3C"` becomes `"1A2b3C"`, six hex digits, so it
        // returns true. `"##1A2b3C"` leaves `"#1A2b3C"`, seven characters, so it returns false.
        var hex = value.StartsWith("#", StringComparison.Ordinal) ? value[1..] : value;
        // The length is checked before the digit scan, so `"12345"` or `"1234567"` fails without
        // inspecting characters. `Uri.IsHexDigit` accepts both letter cases.
        return hex.Length == 6 && hex.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// The neutral status contract ("open" or "accomplished", case-insensitive, trimmed).
    /// </summary>
    private static bool IsValidToDoItemStatus(string? value)
    {
        // A null input makes `normalized` null, which matches neither pattern. `" Open "` trims
        // and lowercases to `"open"` and passes.
        var normalized = value?.Trim().ToLowerInvariant();
        // Only the two literals match; `"done"` or an empty string answers false.
        return normalized is "open" or "accomplished";
    }

    /// <summary>Pre-bridge validation errors, already wrapped as the standard MCP tool envelope.</summary>
    private static string ToolJsonEnvelope(string code, string message) =>
        BridgeJson.Serialize(new ToolJson.ToolErrorEnvelope { Error = code, Message = message });

    /// <summary>
    /// Reads an optional address property of the connection's ipConfig object as a
    /// string; returns false with a front-facing message when the value is present
    /// but not an IP address.
    /// </summary>
    internal static bool TryReadIpProperty(
        JsonElement raw, string property, out string? address, out string? error)
    {
        // Both out values are cleared first, so every return path leaves them assigned, including
        // the early success below.
        address = null;
        error = null;

        // A missing property, or one whose value is not a JSON string (such as a number or null),
        // counts as success with `address` left null. The field is optional, not wrong.
        if (!raw.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return true;
        }

        // `GetString` is safe here because the kind was just confirmed to be `String`.
        address = value.GetString();

        if (address != null && !System.Net.IPAddress.TryParse(address, out _))
        {
            // The message names the property and echoes the offending value, so the caller can
            // tell which ipConfig field failed.
            error = $"The ipConfig.{property} '{address}' is not a valid IP address.";
            return false;
        }

        // Reaching this line means the value was absent or parsed as an address, and `error` stays
        // null.
        return true;
    }
}
