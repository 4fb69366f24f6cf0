/*
 * Exposes MCP tools that edit objects in the open project: copying group ranges, renaming,
 * changing addresses, flags, datapoint types and descriptive details. Each tool is a thin front
 * end to one named bridge operation. Every tool checks its arguments locally first and, on a bad
 * value, returns an invalid_args JSON envelope through Task.FromResult without calling the bridge.
 * Valid input is packed into a per-operation args object and sent via _bridge.CallDetailedAsync,
 * and ToolJson.WrapAsync turns the outcome into the returned JSON string. Shared cores hold the
 * common checks for the copy, delete and details families, while small static predicates do the
 * name and format matching.
 */
using System.ComponentModel;
using System.Text.Json;
using EtsMcp.BridgeContract;
using ModelContextProtocol.Server;

namespace EtsMcp.Server;

public sealed partial class EtsProjectWriteTools
{
    /// <summary>
    /// Passes null for every strategy argument and false for requireStrategy, so only the shared
    /// puid, copyCount and strategy-number checks in CopyObjectsCore apply, and addressAllocation
    /// is forwarded unvalidated. With only one puid given, this asks for one copy with
    /// addressAllocation null and startAddressOrOffset 0.
    /// </summary>
    [McpServerTool(Name = "copy_group_range"), Description(
        "Copies group ranges by puid (list_group_addresses ranges) within their containing collection " +
        "(top-level installation ranges or one parent's ranges) — GroupRangeCollection.Copy (\"Copies the specified group " +
        "ranges to this GroupRangeCollection.\"); all sources must share one containing collection (mixed containers are rejected with " +
        "invalid_args). Optional copyCount (default 1) and addressAllocation+startAddressOrOffset.")]
    public Task<string> CopyGroupRange(
        string[] groupRangePuids,
        int copyCount = 1,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default) =>
        CopyObjectsCore("copy_group_range", "groupRangePuids", groupRangePuids, copyCount, addressAllocation,
            startAddressOrOffset, null, null, null, null, false, cancellationToken);

    /// <summary>
    /// Deletes the given objects in one bridge call under the caller's operation name. argName only
    /// shapes the error text, so each caller's own parameter name appears in the message. The puid
    /// array is copied into a list for DeleteObjectsArgs, and entries are not checked for blanks or
    /// duplicates here.
    /// </summary>
    private Task<string> DeleteObjectsCore(
        string[] puids, string argName, string op, CancellationToken cancellationToken)
    {
        // Null and an empty array are both rejected before any bridge call, and the returned task
        // is already complete.
        if (puids == null || puids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"At least one puid is required — pass an array of puids as '{argName}'."));
        }

        // The bridge call is handed to ToolJson.WrapAsync as a delegate rather than started here,
        // and the DeleteObjectsData result is shaped into the returned JSON string.
        return ToolJson.WrapAsync<DeleteObjectsData>(() => _bridge.CallDetailedAsync<DeleteObjectsData>(
            op,
            Args(new DeleteObjectsArgs { Puids = puids.ToList() }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Copy-family core: every copy tool shares this shape — the source puids, a copyCount (1..65535) and an
    /// optional addressAllocation with its startAddressOrOffset. The group-address variant also carries the
    /// strategy (groupAddressStrategy, optional strategy range puid and start address/offset) — gated by
    /// requireStrategy so the other copy siblings stay unchanged.
    /// </summary>
    private Task<string> CopyObjectsCore(
        string op, string argName, string[] puids, int copyCount,
        string? addressAllocation,
        int startAddressOrOffset, string? groupAddressStrategy = null,
        string? strategyRangePuid = null,
        int? strategyStartAddressOrOffset = null, int? strategyOffset = null,
        bool requireStrategy = false,
        CancellationToken cancellationToken = default)
    {
        // Checks run in a fixed order (puids, copyCount, required strategy, strategy numbers), and
        // only the first failure is reported.
        if (puids == null || puids.Length == 0)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"At least one puid is required — pass an array of puids as '{argName}'."));
        }

        // A copyCount of 0 or 65536 fails here, while 1 and 65535 pass, matching the bounds stated
        // in the message.
        if (copyCount is < 1 or > 65_535)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The copyCount must be between 1 and 65535."));
        }

        // Only a caller that sets requireStrategy gets this check. An empty string counts as
        // missing, but the strategy name itself is not matched against Keep, DontCopy or
        // CreateNewThisRange here.
        if (requireStrategy && string.IsNullOrEmpty(groupAddressStrategy))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The groupAddressStrategy is required (the SDK's only documented Copy overload for this type takes a " +
                "strategy); pass Keep, DontCopy or CreateNewThisRange."));
        }

        // Runs for every copy tool whether or not requireStrategy is set; copy_group_range passes
        // null for both numbers. A non-null string from GroupAddressStrategyRules.Validate is
        // returned verbatim as the invalid_args message.
        var strategyError = GroupAddressStrategyRules.Validate(strategyStartAddressOrOffset, strategyOffset);
        if (strategyError != null)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", strategyError));
        }

        // All eight fields are forwarded as given, including the nulls from tools that carry no
        // strategy, so the whole copy family sends one args shape.
        return ToolJson.WrapAsync<CopyObjectsData>(() => _bridge.CallDetailedAsync<CopyObjectsData>(
            op,
            Args(new CopyObjectsArgs
            {
                Puids                        = puids.ToList(),
                CopyCount                    = copyCount,
                AddressAllocation            = addressAllocation,
                StartAddressOrOffset         = startAddressOrOffset,
                GroupAddressStrategy         = groupAddressStrategy,
                StrategyRangePuid            = strategyRangePuid,
                StrategyStartAddressOrOffset = strategyStartAddressOrOffset,
                StrategyOffset               = strategyOffset
            }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// As in the other rename tools, the puid and name go into RenameArgs without local checks. The
    /// bridge operation has the same name as the tool, and the result is wrapped as RenameData.
    /// </summary>
    [McpServerTool(Name = "rename_device"), Description(
        "Renames one device in the open project — Device.Name: \"Gets or sets the device name.\" (devicePuid from list_devices).")]
    public Task<string> RenameDevice(
        string            devicePuid,
        string            name,
        CancellationToken cancellationToken = default) =>
        ToolJson.WrapAsync<RenameData>(() => _bridge.CallDetailedAsync<RenameData>(
            "rename_device", Args(new RenameArgs { Puid = devicePuid, Name = name }),
            cancellationToken: cancellationToken));

    /// <summary>
    /// Uses the same RenameArgs shape and wrapping as rename_device; only the operation name tells
    /// these calls apart.
    /// </summary>
    [McpServerTool(Name = "rename_line"), Description(
        "Renames one line in the open project — Line.Name: \"Gets or sets the name.\" (linePuid from list_topology).")]
    public Task<string> RenameLine(
        string            linePuid,
        string            name,
        CancellationToken cancellationToken = default) =>
        ToolJson.WrapAsync<RenameData>(() => _bridge.CallDetailedAsync<RenameData>(
            "rename_line", Args(new RenameArgs { Puid = linePuid, Name = name }),
            cancellationToken: cancellationToken));

    /// <summary>
    /// Area counterpart of rename_line, sharing RenameArgs and the RenameData result shape.
    /// </summary>
    [McpServerTool(Name = "rename_area"), Description(
        "Renames one area in the open project — Area.Name: \"Gets or sets the name.\" (areaPuid from list_topology).")]
    public Task<string> RenameArea(
        string            areaPuid,
        string            name,
        CancellationToken cancellationToken = default) =>
        ToolJson.WrapAsync<RenameData>(() => _bridge.CallDetailedAsync<RenameData>(
            "rename_area", Args(new RenameArgs { Puid = areaPuid, Name = name }),
            cancellationToken: cancellationToken));

    /// <summary>
    /// Group-address counterpart, with the puid taken from list_group_addresses and the result read
    /// back as RenameData like the other renames.
    /// </summary>
    [McpServerTool(Name = "rename_group_address"), Description(
        "Renames one group address in the open project — GroupAddress.Name: \"Gets or sets the name of the group address.\" " +
        "(groupAddressPuid from list_group_addresses).")]
    public Task<string> RenameGroupAddress(
        string            groupAddressPuid,
        string            name,
        CancellationToken cancellationToken = default) =>
        ToolJson.WrapAsync<RenameData>(() => _bridge.CallDetailedAsync<RenameData>(
            "rename_group_address", Args(new RenameArgs { Puid = groupAddressPuid, Name = name }),
            cancellationToken: cancellationToken));

    /// <summary>
    /// Address 0 is rejected, so calling without an address fails. As a worked value, 2/2/4 is
    /// 2&lt;&lt;11 (4096) plus 2&lt;&lt;8 (512) plus 4, which gives 4612, and 31/7/255 is the top
    /// value 65535.
    /// </summary>
    [McpServerTool(Name = "set_group_address"), Description(
        "Changes one group address's raw address value in place, by puid — links, DPT and object identity are preserved " +
        "(delete+re-add breaks all three). The address is the raw 16-bit value, 1–65535 (what AddressString renders as " +
        "\"main/middle/sub\"); three-level raw encoding: main<<11 | middle<<8 | sub — e.g. 2/2/4 = 4612. The new address " +
        "must be unique and inside the target's parent group range: out-of-span values are rejected with " +
        "value_out_of_range, the message naming the decoded address and the parent span.")]
    public Task<string> SetGroupAddress(
        string? groupAddressPuid = null,
        int     address          = 0,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only puids count as missing. The puid check comes before the range check, so
        // a call missing both reports the puid.
        if (string.IsNullOrWhiteSpace(groupAddressPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupAddressPuid' argument."));
        }

        // Only the raw 16-bit span is checked here; uniqueness and the parent-range span are not
        // checked in this method.
        if (address is < 1 or > 65_535)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The address must be between 1 and 65535."));
        }

        // The checked int goes unchanged into SetGroupAddressArgs under the same operation name as
        // the tool.
        return ToolJson.WrapAsync<SetGroupAddressData>(() => _bridge.CallDetailedAsync<SetGroupAddressData>(
            "set_group_address", Args(new SetGroupAddressArgs { Puid = groupAddressPuid, Address = address }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Segment rename, otherwise identical in shape to the other rename tools.
    /// </summary>
    [McpServerTool(Name = "rename_segment"), Description(
        "Renames one segment in the open project — Segment.Name: \"Gets or sets the name.\" For a MAIN segment the SDK " +
        "\"will redirect access to the Name property to the corresponding property of the parent\" line — renaming a main " +
        "segment effectively renames its parent (segmentPuid from list_topology).")]
    public Task<string> RenameSegment(
        string            segmentPuid,
        string            name,
        CancellationToken cancellationToken = default) =>
        ToolJson.WrapAsync<RenameData>(() => _bridge.CallDetailedAsync<RenameData>(
            "rename_segment", Args(new RenameArgs { Puid = segmentPuid, Name = name }),
            cancellationToken: cancellationToken));

    /// <summary>
    /// Group-range rename, sharing RenameArgs and RenameData with the other renames.
    /// </summary>
    [McpServerTool(Name = "rename_group_range"), Description(
        "Renames one group range in the open project — GroupRange.Name: \"Gets or sets the name of the group range.\" " +
        "(groupRangePuid from list_group_addresses).")]
    public Task<string> RenameGroupRange(
        string            groupRangePuid,
        string            name,
        CancellationToken cancellationToken = default) =>
        ToolJson.WrapAsync<RenameData>(() => _bridge.CallDetailedAsync<RenameData>(
            "rename_group_range", Args(new RenameArgs { Puid = groupRangePuid, Name = name }),
            cancellationToken: cancellationToken));

    /// <summary>
    /// Unlike set_group_address, 0 is a valid device address here, so a call that omits address
    /// sets it to 0.
    /// </summary>
    [McpServerTool(Name = "set_device_address"), Description(
        "Sets one device's device address (puid from list_devices) — Device.Address: \"the device address [0…255]\", " +
        "the third octet of the individual address, assigned in place so links and identity are preserved. A device " +
        "without an individual address fails with not_implemented per the SDK.")]
    public Task<string> SetDeviceAddress(
        string? devicePuid          = null,
        int     address             = 0,
        CancellationToken cancellationToken = default)
    {
        // Nothing else about the device is checked here; the puid is sent as given.
        if (string.IsNullOrWhiteSpace(devicePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'devicePuid' argument."));
        }

        // 255 passes and 256 fails, and negative values fail as well.
        if (address is < 0 or > 255)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The device address must be between 0 and 255."));
        }

        return ToolJson.WrapAsync<SetAddressData>(() => _bridge.CallDetailedAsync<SetAddressData>(
            "set_device_address", Args(new SetAddressArgs { Puid = devicePuid, Address = address }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Line counterpart of set_device_address, with the same SetAddressArgs and SetAddressData. The
    /// bound narrows to 0..15, and 0 is again the default.
    /// </summary>
    [McpServerTool(Name = "set_line_address"), Description(
        "Sets one line's line address (linePuid from list_topology) — Line.Address, documented 0...15 (the middle part of " +
        "the individual addresses on the line); uniqueness inside the area is validated by the SDK.")]
    public Task<string> SetLineAddress(
        string? linePuid            = null,
        int     address             = 0,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(linePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'linePuid' argument."));
        }

        // For example, 15 passes and 16 fails; uniqueness inside the area is not checked in this
        // method.
        if (address is < 0 or > 15)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The line address must be between 0 and 15."));
        }

        return ToolJson.WrapAsync<SetAddressData>(() => _bridge.CallDetailedAsync<SetAddressData>(
            "set_line_address", Args(new SetAddressArgs { Puid = linePuid, Address = address }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Area counterpart, with the same 0..15 bound and default of 0 as set_line_address.
    /// </summary>
    [McpServerTool(Name = "set_area_address"), Description(
        "Sets one area's address (areaPuid from list_topology) — Area.Address, \"the address [0...15] of the " +
        "area\"; uniqueness is validated by the SDK.")]
    public Task<string> SetAreaAddress(
        string? areaPuid            = null,
        int     address             = 0,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(areaPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'areaPuid' argument."));
        }

        // Same bounds check as the line tool, so 16 is rejected before any bridge call.
        if (address is < 0 or > 15)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The area address must be between 0 and 15."));
        }

        return ToolJson.WrapAsync<SetAddressData>(() => _bridge.CallDetailedAsync<SetAddressData>(
            "set_area_address", Args(new SetAddressArgs { Puid = areaPuid, Address = address }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// The default 0 is accepted here too, so omitting address sets the group number to 0.
    /// </summary>
    [McpServerTool(Name = "set_group_range_address"), Description(
        "Sets one group range's main/middle group number (groupRangePuid from list_group_addresses) — GroupRange.Address: " +
        "\"Gets or sets the address of the main group or middle group.\" The value must fit the SDK's UInt16 domain, 0..65535; " +
        "further constraints are left to the SDK setter.")]
    public Task<string> SetGroupRangeAddress(
        string? groupRangePuid      = null,
        int     address             = 0,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupRangePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupRangePuid' argument."));
        }

        // The range test is delegated to GroupRangeAddressRules.IsInSdkRange, while the message
        // states the 0..65535 range in its own text, separately from that helper.
        if (!GroupRangeAddressRules.IsInSdkRange(address))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "The address must be between 0 and 65535 (the SDK GroupRange.Address UInt16 range)."));
        }

        return ToolJson.WrapAsync<SetAddressData>(() => _bridge.CallDetailedAsync<SetAddressData>(
            "set_group_range_address", Args(new SetAddressArgs { Puid = groupRangePuid, Address = address }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// A null central or global, or a null or empty securityMode, leaves that flag alone. The
    /// nullable bools are forwarded exactly as received.
    /// </summary>
    [McpServerTool(Name = "set_group_address_flags"), Description(
        "Sets the flags of one group address (groupAddressPuid from list_group_addresses) — GroupAddress.Central " +
        "(\"whether this group address is central\"), .Global (\"whether this group address is global\") and .SecurityMode " +
        "(\"the security mode of the group address\", On/Off/Auto). Only the provided flags are assigned.")]
    public Task<string> SetGroupAddressFlags(
        string? groupAddressPuid      = null,
        bool?   central               = null,
        bool?   global                = null,
        string? securityMode          = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupAddressPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupAddressPuid' argument."));
        }

        // An empty securityMode counts as absent here, so a call whose only value is securityMode
        // "" is rejected. When central or global is also given, an empty securityMode passes both
        // checks and reaches the bridge as the empty string.
        if (central == null && global == null && string.IsNullOrEmpty(securityMode))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'central', 'global' or 'securityMode' must be provided."));
        }

        // Matching ignores case and surrounding spaces, so " auto " passes, but the untrimmed
        // original string is what gets forwarded.
        if (!string.IsNullOrEmpty(securityMode) && !IsValidSecurityMode(securityMode))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"Unknown securityMode '{securityMode}'; the value can be On, Off or Auto."));
        }

        // Central, Global and SecurityMode travel together in one SetGroupAddressFlagsArgs, so all
        // provided flags go out in a single bridge call.
        return ToolJson.WrapAsync<SetGroupAddressFlagsData>(() => _bridge.CallDetailedAsync<SetGroupAddressFlagsData>(
            "set_group_address_flags",
            Args(new SetGroupAddressFlagsArgs { Puid = groupAddressPuid, Central = central, Global = global, SecurityMode = securityMode }),
            cancellationToken: cancellationToken));
    }

    [McpServerTool(Name = "set_group_address_dpt"), Description(
        "Sets one group address's datapoint type by puid (groupAddressPuid from list_group_addresses), passed as the " +
        "ETS-style dpt id the read side renders (the datapointType field): main.sub (\"5.001\", a DatapointSubtype) or " +
        "main alone (\"5\", a DatapointType); an EMPTY dpt CLEARS it (assigns null, the documented form — a null DPT is " +
        "inferred from the linked com objects per the SDK remark \"If this is null, you might try to infer the datapoint " +
        "type from the connected group objects\"). The id is resolved against the project's master data; unknown ids answer " +
        "not_found naming the id, malformed ids invalid_args. The assignment goes through the modern GroupAddress.DatapointTypeObject " +
        "setter — its property is documented (\"Optional datapoint type specification. null or a references to " +
        "DatapointType or DatapointSubtype.\") while the setter itself is undocumented in the 6.4.8658 XML docs (the " +
        "obsolete GroupAddress.DatapointType member redirects to it); using it over the obsolete member's collection is " +
        "owner-ruled (2026-09-27) and the undocumented-setter behavior assumptions are codified as live test probes. " +
        "Assignment is in place — puid, name, address and links are preserved (delete+re-add breaks them). The response " +
        "echoes the group address's name, address and DPT read-back (datapointType + datapointTypeRefs).")]
    public Task<string> SetGroupAddressDpt(
        string? groupAddressPuid      = null,
        string? dpt                   = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupAddressPuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupAddressPuid' argument."));
        }

        // DatapointTypeIdRules.ValidateForm both checks the form and splits the id. A non-null
        // result becomes the invalid_args message, and main, sub and clear are used only when it
        // is null. No master-data lookup happens here, so a well-formed but unknown id still goes
        // to the bridge.
        var formError = DatapointTypeIdRules.ValidateForm(dpt, out var main, out var sub, out var clear);
        if (formError != null)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", formError));
        }

        // The raw dpt string is not forwarded; the bridge receives only the split main and sub
        // parts and the clear flag.
        return ToolJson.WrapAsync<SetGroupAddressDptData>(() => _bridge.CallDetailedAsync<SetGroupAddressDptData>(
            "set_group_address_dpt",
            Args(new SetGroupAddressDptArgs { Puid = groupAddressPuid, Main = main, Sub = sub, Clear = clear }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Unlike set_group_address_flags, securityMode is mandatory here, since it is the only value
    /// this tool sets.
    /// </summary>
    [McpServerTool(Name = "set_group_range_security_mode"), Description(
        "Sets the security mode of one group range (groupRangePuid from list_group_addresses) — GroupRange.SecurityMode: " +
        "\"Gets or sets the security mode of the group range. The value can be On, Off or Auto.\")")]
    public Task<string> SetGroupRangeSecurityMode(
        string? groupRangePuid        = null,
        string? securityMode          = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(groupRangePuid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "Missing 'groupRangePuid' argument."));
        }

        // Null, empty and unknown values all get the same message, which echoes the received
        // value. A value like " off " passes and is forwarded untrimmed.
        if (string.IsNullOrEmpty(securityMode) || !IsValidSecurityMode(securityMode))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"The securityMode must be one of On, Off or Auto (got '{securityMode}')."));
        }

        return ToolJson.WrapAsync<SetGroupRangeSecurityModeData>(() => _bridge.CallDetailedAsync<SetGroupRangeSecurityModeData>(
            "set_group_range_security_mode",
            Args(new SetGroupRangeSecurityModeArgs { Puid = groupRangePuid, SecurityMode = securityMode }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Trims and lowercases before matching, so "ON", " Off" and "auto" all pass. For null the
    /// pattern fails, so the method returns false instead of throwing.
    /// </summary>
    private static bool IsValidSecurityMode(string? value) =>
        value?.Trim().ToLowerInvariant() is "on" or "off" or "auto";

    /// <summary>
    /// True only for exactly count*2 hexadecimal characters of either case. For count 2, "beef" and
    /// "BEEF" pass, "bee" fails on length and "beeg" fails on the digit test; null is false.
    /// </summary>
    private static bool IsHexBytes(string? value, int count) =>
        value != null && value.Length == count * 2 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The seven completion states, matched like the security modes: trimmed and ignoring case.
    /// </summary>
    private static bool IsValidCompletionStatus(string? value) =>
        value?.Trim().ToLowerInvariant() is "undefined" or "editing" or "finisheddesign" or "finishedcommissioning"
            or "tested" or "accepted" or "locked";

    /// <summary>
    /// The seventeen project types, matched trimmed and ignoring case.
    /// </summary>
    private static bool IsValidProjectType(string? value) =>
        value?.Trim().ToLowerInvariant() is "apartment" or "familyhouse" or "villa" or "otherresidential" or "hotel"
            or "airport" or "officebuilding" or "educational" or "leisure" or "entertainment" or "publicbuilding"
            or "healthcare" or "othercommercial" or "manufacturer" or "cityproject" or "transportation" or "otherother";

    /// <summary>
    /// Exactly four dot-separated decimal octets, the first one 224..239; shortened forms such as
    /// "224.1" are not dotted quads and fail.
    /// </summary>
    private static bool IsValidMulticastAddress(string? value) =>
        value?.Split('.') is { Length: 4 } octets
        && octets.All(o => o.Length is > 0 and <= 3 && o.All(char.IsAsciiDigit) && int.Parse(o) <= 255)
        && int.Parse(octets[0]) is >= 224 and <= 239;

    /// <summary>
    /// Accepts an ISO-8601 date or date-time; a value without a zone is taken as UTC, and the
    /// result is always UTC. Null is false.
    /// </summary>
    private static bool TryParseIsoDate(string? value, out DateTime parsed)
    {
        // Needed because the short-circuit on null skips TryParseExact, which would otherwise be
        // the only thing assigning the out parameter.
        parsed = default;
        // The formats must match exactly, in invariant culture: a bare date, or a date with 'T'
        // and minutes, seconds, or up to seven fractional digits. K allows a Z, an offset or no
        // zone. With AdjustToUniversal, 10:00 with +02:00 comes back as 08:00 UTC, and a bare date
        // comes back as midnight UTC.
        return value != null && DateTime.TryParseExact(value.Trim(),
            ["yyyy-MM-dd", "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out parsed);
    }

    /// <summary>
    /// Shared by the set_*_details tools that carry a completion status. The puid is reported under
    /// the caller's argument name; null fields are left untouched.
    /// </summary>
    private Task<string> SetDetailsCore(
        string? puid, string argName, string? comment, string? description, string? completionStatus,
        string op, CancellationToken cancellationToken)
    {
        // argName only names the missing argument in the message; the later messages read the same
        // for every caller.
        if (string.IsNullOrWhiteSpace(puid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", $"Missing '{argName}' argument."));
        }

        // Only null counts as not provided, so an empty comment or description passes this check
        // and is forwarded, which the tool descriptions treat as clearing the field.
        if (comment == null && description == null && completionStatus == null)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'comment', 'description' or 'completionStatus' must be provided."));
        }

        // As in the other setters, an empty completionStatus is forwarded as given.
        if (!string.IsNullOrEmpty(completionStatus) && !IsValidCompletionStatus(completionStatus))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                $"Unknown completionStatus '{completionStatus}'; the value can be Undefined, Editing, FinishedDesign, FinishedCommissioning, Tested, Accepted or Locked."));
        }

        // All four fields go out in one SetDescriptiveDetailsArgs. A null field is forwarded as
        // null, and completionStatus keeps its original casing and spacing.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetDescriptiveDetailsData>(
            op,
            Args(new SetDescriptiveDetailsArgs { Puid = puid, Comment = comment, Description = description, CompletionStatus = completionStatus }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Text-only sibling of SetDetailsCore, for objects that document no completion status.
    /// </summary>
    private Task<string> SetTextDetailsCore(
        string? puid, string argName, string? comment, string? description, string op,
        CancellationToken cancellationToken)
    {
        // Same puid check as SetDetailsCore, with argName used only in the message.
        if (string.IsNullOrWhiteSpace(puid))
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args", $"Missing '{argName}' argument."));
        }

        // As in SetDetailsCore, only null counts as absent, so an empty string passes and is
        // forwarded.
        if (comment == null && description == null)
        {
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "At least one of 'comment' or 'description' must be provided."));
        }

        // Sends SetTextDetailsArgs, which has no completion-status field, so the tools built on
        // this core cannot set one.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<SetTextDetailsData>(
            op,
            Args(new SetTextDetailsArgs { Puid = puid, Comment = comment, Description = description }),
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Thin wrapper that passes its own argument name and operation name to SetDetailsCore, which
    /// does all the checking.
    /// </summary>
    [McpServerTool(Name = "set_device_details"), Description(
        "Sets one device's descriptive metadata by puid (list_devices) — comment, description and/or completionStatus " +
        "(Device.Comment/Description/CompletionStatus, each \"Gets or sets the ...\"). Only provided fields are assigned; the " +
        "setters document no empty-value exception, so an empty string clears the field.")]
    public Task<string> SetDeviceDetails(
        string? devicePuid            = null, string? comment = null, string? description = null,
        string? completionStatus      = null,
        CancellationToken cancellationToken = default) =>
        SetDetailsCore(devicePuid, "devicePuid", comment, description, completionStatus, "set_device_details", cancellationToken);

    /// <summary>
    /// Same delegation as set_device_details, with areaPuid reported under its own name.
    /// </summary>
    [McpServerTool(Name = "set_area_details"), Description(
        "Sets one area's descriptive metadata by puid (list_topology) — comment, description and/or completionStatus " +
        "(Area.Comment/Description/CompletionStatus, each \"Gets or sets the ...\"). Only provided fields are assigned; an " +
        "empty string clears (the setters document no empty-value exception).")]
    public Task<string> SetAreaDetails(
        string? areaPuid              = null, string? comment = null, string? description = null,
        string? completionStatus      = null,
        CancellationToken cancellationToken = default) =>
        SetDetailsCore(areaPuid, "areaPuid", comment, description, completionStatus, "set_area_details", cancellationToken);

    /// <summary>
    /// Line variant of the same delegation to SetDetailsCore.
    /// </summary>
    [McpServerTool(Name = "set_line_details"), Description(
        "Sets one line's descriptive metadata by puid (list_topology) — comment, description and/or completionStatus " +
        "(Line.Comment/Description/CompletionStatus, each \"Gets or sets the ...\"). Only provided fields are assigned; an " +
        "empty string clears (the setters document no empty-value exception).")]
    public Task<string> SetLineDetails(
        string? linePuid              = null, string? comment = null, string? description = null,
        string? completionStatus      = null,
        CancellationToken cancellationToken = default) =>
        SetDetailsCore(linePuid, "linePuid", comment, description, completionStatus, "set_line_details", cancellationToken);

    /// <summary>
    /// Segment variant, which SetDetailsCore handles exactly like the device, area and line
    /// variants.
    /// </summary>
    [McpServerTool(Name = "set_segment_details"), Description(
        "Sets one segment's descriptive metadata by puid (list_topology) — comment, description and/or completionStatus; " +
        "for a MAIN segment each access redirects to the parent line (or area) per the SDK. Only provided fields are " +
        "assigned; an empty string clears (the setters document no empty-value exception).")]
    public Task<string> SetSegmentDetails(
        string? segmentPuid           = null, string? comment = null, string? description = null,
        string? completionStatus      = null,
        CancellationToken cancellationToken = default) =>
        SetDetailsCore(segmentPuid, "segmentPuid", comment, description, completionStatus, "set_segment_details", cancellationToken);

    /// <summary>
    /// Routes through SetTextDetailsCore instead, so no completionStatus reaches the bridge.
    /// </summary>
    [McpServerTool(Name = "set_group_address_details"), Description(
        "Sets one group address's descriptive metadata by puid (list_group_addresses) — comment and/or description only " +
        "(GroupAddress.Comment/Description, each \"Gets or sets the ...\"); the SDK documents NO CompletionStatus on group " +
        "addresses, so the tool takes none. Only provided fields are assigned; an empty string clears.")]
    public Task<string> SetGroupAddressDetails(
        string? groupAddressPuid      = null, string? comment = null, string? description = null,
        CancellationToken cancellationToken = default) =>
        SetTextDetailsCore(groupAddressPuid, "groupAddressPuid", comment, description, "set_group_address_details", cancellationToken);

    /// <summary>
    /// Group-range counterpart of set_group_address_details, also routed through
    /// SetTextDetailsCore.
    /// </summary>
    [McpServerTool(Name = "set_group_range_details"), Description(
        "Sets one group range's descriptive metadata by puid (list_group_addresses) — comment and/or description only " +
        "(GroupRange.Comment/Description, each \"Gets or sets the ...\"); the SDK documents NO CompletionStatus on group " +
        "ranges, so the tool takes none. Only provided fields are assigned; an empty string clears.")]
    public Task<string> SetGroupRangeDetails(
        string? groupRangePuid        = null, string? comment = null, string? description = null,
        CancellationToken cancellationToken = default) =>
        SetTextDetailsCore(groupRangePuid, "groupRangePuid", comment, description, "set_group_range_details", cancellationToken);
}
