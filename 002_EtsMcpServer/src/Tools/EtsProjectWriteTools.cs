/*
 * Exposes write operations on the open project as MCP tools that each run locally, check what can
 * be checked without the project, and then forward everything else to a named bridge operation. A
 * tool that fails a local check returns an invalid_args envelope at once through Task.FromResult,
 * and the bridge is not contacted. Otherwise the tool fills a bridge-contract args object, turns
 * it into a detached JsonElement with Args, and calls _bridge.CallDetailedAsync inside
 * ToolJson.WrapAsync with the operation name and the expected reply type. Most delete tools and
 * all copy tools shown here pass their arguments, the operation name and, through nameof, the
 * parameter name to DeleteObjectsCore or CopyObjectsCore. The only field declared here is the
 * injected bridge client; no tool depends on another having run first.
 */
using System.ComponentModel;
using System.Text.Json;
using EtsMcp.BridgeContract;
using ModelContextProtocol.Server;

namespace EtsMcp.Server;

/// <summary>
/// Open-project WRITE tools. Each tool forwards to the bridge and wraps the result via
/// ToolJson.WrapAsync; local argument checks answer with an invalid_args envelope.
/// </summary>
public sealed partial class EtsProjectWriteTools
{
    /// <summary>
    /// Assigned once by the constructor and read by every tool when WrapAsync runs its delegate.
    /// </summary>
    private readonly IBridgeClient _bridge;
    public EtsProjectWriteTools(IBridgeClient bridge) { _bridge = bridge; }

    // Anonymous request objects serialized once and parsed back into a detached element.
    private static JsonElement Args(object args)
    {
        // Serializing through BridgeJson.Serialize rather than the default serializer keeps the
        // payload in the bridge's own JSON format; the using declaration disposes the parsed
        // document when the method returns.
        using var document = JsonDocument.Parse(BridgeJson.Serialize(args));
        // Clone gives an element that owns its data; without it the returned element would still
        // point into the disposed document and throw ObjectDisposedException once the bridge call
        // reads it.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Runs two local checks in order, count range and then the target combination, and only if
    /// both pass forwards every argument unchanged to add_device; addressAllocation,
    /// startAddressOrOffset, source, manufacturer, catalogItem and applicationVersion are not
    /// checked here, and addressAllocation defaults to "Append" where the other add tools default
    /// it to null.
    /// </summary>
    [McpServerTool(Name = "add_device"), Description(
        "Adds devices from a catalog item (manufacturer + catalogItem, resolved via list_catalog_devices) to a target: " +
        "linePuid (the line's main segment), segmentPuid, buildingPartPuid (the building part's current line's main segment — " +
        "falls back to the parent's current line per the SDK), tradePuid (the installation's current line's main segment), or NO target " +
        "(the project's unassigned-devices list). At most one target. " +
        "The optional applicationVersion disambiguates identically-named catalog items that differ only in application version " +
        "(e.g. the GIRA 5028 'Switching actuator, 16-gang / blind actuator, 8-gang Standard' exists as application versions 2.2 and 2.6, " +
        "byte-identical in name/number/description/product — pass the applicationVersion list_catalog_devices reports); " +
        "a version no name-matched item carries answers not_found listing the available versions. " +
        "useProductHardware2Program=true (line/segment targets only) adds via the SDK's Product+Hardware2Program identity overload, " +
        "resolving both off the catalog item (same hardware by construction — the SDK's \"must be from the same Hardware!\" constraint); " +
        "selecting a different hardware-variant program is not discoverable via the read tools. Items only in ETS's online catalog answer " +
        "product_data_unavailable with one-time ETS-UI import instructions.")]
    public Task<string> AddDevice(
        string manufacturer,
        string catalogItem,
        string? linePuid = null,
        int count = 1,
        string addressAllocation = "Append",
        int startAddressOrOffset = 0,
        string? source = null,
        string? segmentPuid = null,
        string? buildingPartPuid = null,
        string? tradePuid = null,
        bool useProductHardware2Program = false,
        string? applicationVersion = null,
        CancellationToken cancellationToken = default)
    {
        // Bounds are inclusive: 1 and 65535 pass, while 0 or 65536 answer invalid_args before the
        // targets are looked at, so a caller with both a bad count and bad targets sees only the
        // count message.
        if (count < 1 || count > 65535)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "The count must be between 1 and 65535."));
        // The validator receives all four target puids and the hardware-program flag; a null
        // result means the combination is accepted, and any non-null string becomes the
        // invalid_args message exactly as returned.
        var targets = TargetRules.ValidateDeviceAdd(
            linePuid, segmentPuid, buildingPartPuid, tradePuid, useProductHardware2Program);
        if (targets is not null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", targets));
        // Args and the bridge call sit inside the lambda, so nothing is serialized or sent until
        // WrapAsync invokes it; the generic argument names the reply type expected from
        // add_device.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddDeviceData>("add_device", Args(new AddDeviceArgs
        {
            Manufacturer = manufacturer,
            CatalogItem = catalogItem,
            LinePuid = linePuid,
            SegmentPuid = segmentPuid,
            BuildingPartPuid = buildingPartPuid,
            TradePuid = tradePuid,
            UseProductHardware2Program = useProductHardware2Program,
            Count = count,
            AddressAllocation = addressAllocation,
            StartAddressOrOffset = startAddressOrOffset,
            Source = source,
            ApplicationVersion = applicationVersion,
        }), cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Only the shape of fileNames is checked locally; whether the paths exist or can be read is
    /// not examined in this method.
    /// </summary>
    [McpServerTool(Name = "import_product_data"), Description(
        "Imports product data file(s) into ETS — the programmatic equivalent of the ETS UI's 'Import product data' (knxprod or vd files). " +
        "Each fileName is the full path to a file on the machine running ETS (a host-file read, gated: while the panel's 'Allow file access' toggle is off " +
        "the tool answers file_access_disabled — turn it on in the MCP Server add-in panel, then retry; when on the path is used AS GIVEN and the ETS " +
        "process user's natural filesystem permissions apply; absolute paths recommended). " +
        "May show UI, per the SDK docs: ETS can open a dialog requiring the user to select products and languages — if that happens the tool call " +
        "can exceed the UI wait and answer with the marshal-timeout error (check the ETS window and answer the dialog, then retry); the op-metadata fields on the result/error carry the honest wait hint. " +
        "Returns imported=false if the import could not be performed.")]
    public Task<string> ImportProductData(
        string[] fileNames,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null array, an empty array, or any entry that is null, empty or whitespace
        // only: for example ["a.knxprod", " "] fails on the second entry and nothing is sent, even
        // though the first path is usable.
        if (fileNames is null || fileNames.Length == 0 || fileNames.Any(string.IsNullOrWhiteSpace))
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "Missing or empty 'fileNames' argument — pass one or more non-empty file paths."));
        // ToList builds a new list for the contract type from the checked array; the paths go out
        // exactly as given, with no trimming or normalisation.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<ImportProductDataData>("import_product_data", Args(new ImportProductDataArgs
        {
            FileNames = fileNames.ToList(),
        }), cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Has no local checks: manufacturer and catalogItem, whatever their value, go straight into
    /// InternalizeProductDataArgs and on to internalize_product_data.
    /// </summary>
    [McpServerTool(Name = "internalize_product_data"), Description(
        "Imports one unified-catalog item's product data into the open project (manufacturer + catalogItem, resolved against the unified catalog that list_catalog_devices tags as source \"unified\") — the SDK member the add_device path uses internally. " +
        "LIVE-CRASH CAVEAT: Root.InternalizeProductData hard-crashes ETS 6.4.0 build 8658 for at least one unified item (the Weinzierl 752 secure), reproduced 2/2, process death without dispose; a KNX support case is open. No guard can catch a hard crash — use deliberately. " +
        "The response echoes the resolved item's id and availableLocally.")]
    public Task<string> InternalizeProductData(
        string manufacturer,
        string catalogItem,
        CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<InternalizeProductDataData>("internalize_product_data", Args(new InternalizeProductDataArgs
        {
            Manufacturer = manufacturer,
            CatalogItem = catalogItem,
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// No local validation here, unlike copy_devices: the puid array becomes a list and is sent as
    /// one batch to delete_device, so an empty array reaches the bridge instead of being rejected.
    /// </summary>
    [McpServerTool(Name = "delete_device"), Description(
        "Deletes devices by puid (list_devices) — DeviceCollection.Delete, batch form: \"Deletes the specified collection of devices.\" (a one-item list covers the single-Device form); the deleted devices are reported from before the call (the SDK members return void). Removes the project model only — the physical device is untouched until an unload.")]
    public Task<string> DeleteDevice(
        string[] devicePuids,
        CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<DeleteDevicesData>("delete_device", Args(new DeleteDevicesArgs
        {
            DevicePuids = devicePuids.ToList(),
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// Validates in a fixed order, device list, then target exclusivity, then the strategy numbers,
    /// and reports only the first failure; copyCount, addressAllocation, groupAddressStrategy and
    /// strategyRangePuid are not checked here and pass to copy_devices unchanged.
    /// </summary>
    [McpServerTool(Name = "copy_devices"), Description(
        "Copies devices by puid, optionally to ONE target — targetLinePuid, targetSegmentPuid, targetBuildingPartPuid or targetTradePuid (at most one; omit all for a target-less copy) — with an optional copyCount, addressAllocation+startAddressOrOffset, and groupAddressStrategy (Keep, DontCopy, or CreateNewThisRange with strategyRangePuid plus either strategyStartAddressOrOffset (\"The starting address value.\") or strategyOffset (\"The offset to its original address value.\") — never both). Per the SDK docs a copy keeps the original name and the associations are not copied.")]
    public Task<string> CopyDevices(
        string[] devicePuids,
        int copyCount = 1,
        string? targetLinePuid = null,
        string? targetSegmentPuid = null,
        string? targetBuildingPartPuid = null,
        string? targetTradePuid = null,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        string? groupAddressStrategy = null,
        string? strategyRangePuid = null,
        int? strategyStartAddressOrOffset = null,
        int? strategyOffset = null,
        CancellationToken cancellationToken = default)
    {
        // Catches only a null or empty array; individual puids are not inspected, so a blank entry
        // still goes to the bridge.
        if (devicePuids is null || devicePuids.Length == 0)
            return Task.FromResult(ToolJsonEnvelope("invalid_args", "At least one device puid is required."));
        // The four target puids go to ValidateExclusive; a null result accepts the combination and
        // a string is returned as the invalid_args message.
        var targetError = TargetRules.ValidateExclusive(
            targetLinePuid, targetSegmentPuid, targetBuildingPartPuid, targetTradePuid);
        if (targetError is not null) return Task.FromResult(ToolJsonEnvelope("invalid_args", targetError));
        // The validator is handed only the two optional strategy numbers, so whatever it checks
        // can concern only them; the strategy name and range puid take no part in this check.
        var strategyError = GroupAddressStrategyRules.Validate(
            strategyStartAddressOrOffset, strategyOffset);
        if (strategyError is not null) return Task.FromResult(ToolJsonEnvelope("invalid_args", strategyError));
        // Every nullable option is copied as is, so an omitted strategy field reaches the bridge
        // as null rather than a default value.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<CopyDevicesData>("copy_devices", Args(new CopyDevicesArgs
        {
            DevicePuids = devicePuids.ToList(),
            CopyCount = copyCount,
            TargetLinePuid = targetLinePuid,
            TargetSegmentPuid = targetSegmentPuid,
            TargetBuildingPartPuid = targetBuildingPartPuid,
            TargetTradePuid = targetTradePuid,
            AddressAllocation = addressAllocation,
            StartAddressOrOffset = startAddressOrOffset,
            GroupAddressStrategy = groupAddressStrategy,
            StrategyRangePuid = strategyRangePuid,
            StrategyStartAddressOrOffset = strategyStartAddressOrOffset,
            StrategyOffset = strategyOffset,
        }), cancellationToken: cancellationToken));
    }

    /// <summary>
    /// A pure pass-through to add_area: name and count are not checked, and with addressAllocation
    /// left at null and startAddressOrOffset at 0 the allocation choice is left entirely to the
    /// bridge.
    /// </summary>
    [McpServerTool(Name = "add_area"), Description(
        "Adds areas to the installation's topology: optional name and count (default 1, multi-area names made unique with a trailing number per the SDK convention); optional addressAllocation + startAddressOrOffset steers the area address [0...15] allocation (the AddressAllocation rules), omitted = the SDK default. The response echoes each added area (puid, name, address).")]
    public Task<string> AddArea(
        string? name = null,
        int count = 1,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddAreaData>("add_area", Args(new AddAreaArgs
        {
            Name = name,
            Count = count,
            AddressAllocation = addressAllocation,
            StartAddressOrOffset = startAddressOrOffset,
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// Hands the puid array, the parameter's own name through nameof and the operation name to
    /// DeleteObjectsCore, the same path as delete_line, delete_group_address and
    /// delete_group_range; renaming the parameter changes the name string the helper receives.
    /// </summary>
    [McpServerTool(Name = "delete_area"), Description(
        "Deletes one or more areas by puid (list_topology) — one puid uses the SDK's single-area Delete, several use the batch Delete(IEnumerable<Area>) (\"Deletes the specified collection of areas.\"); every puid is resolved before anything is deleted, so an unknown puid removes nothing.")]
    public Task<string> DeleteArea(string[] areaPuids, CancellationToken cancellationToken = default)
        => DeleteObjectsCore(areaPuids, nameof(areaPuids), "delete_area", cancellationToken);

    /// <summary>
    /// areaPuid is required by the signature but not checked for null or emptiness here; it,
    /// mediumType and the allocation values are forwarded to add_line as given.
    /// </summary>
    [McpServerTool(Name = "add_line"), Description(
        "Adds lines to one area (areaPuid from list_topology): optional name and count (default 1), optional mediumType, and optional addressAllocation + startAddressOrOffset for the line address 0...15 (unique within the area, validated by the SDK). The response echoes each added line (puid, name, address).")]
    public Task<string> AddLine(
        string areaPuid,
        string? name = null,
        int count = 1,
        string? mediumType = null,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddLineData>("add_line", Args(new AddLineArgs
        {
            AreaPuid = areaPuid,
            Name = name,
            Count = count,
            MediumType = mediumType,
            AddressAllocation = addressAllocation,
            StartAddressOrOffset = startAddressOrOffset,
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// Same DeleteObjectsCore path as delete_area; only the parameter name and operation name
    /// differ.
    /// </summary>
    [McpServerTool(Name = "delete_line"), Description(
        "Deletes one or more lines by puid (list_topology) — one puid uses the SDK's single-line Delete, several the batch Delete(IEnumerable<Line>) (\"Deletes the specified collection of lines.\"); lines in different areas go through their own area's collection. Every puid is resolved before anything is deleted. Deleting a line is also the documented way to delete its main segment.")]
    public Task<string> DeleteLine(string[] linePuids, CancellationToken cancellationToken = default)
        => DeleteObjectsCore(linePuids, nameof(linePuids), "delete_line", cancellationToken);

    /// <summary>
    /// Checks are structural and run in order: name versus names, then the length of names against
    /// count, then empty entries; count and domainAddress themselves are not range-checked.
    /// </summary>
    [McpServerTool(Name = "add_segment"), Description(
        "Adds segments to a line (linePuid from list_topology). Either name (one name for the whole count batch, made unique with a trailing number per the SDK) or names (the SDK's per-segment name list — exactly count entries, a null entry creates the default name); neither passes null for the SDK default names. Optional count (default 1), domainAddress, mediumType.")]
    public Task<string> AddSegment(
        string linePuid,
        string? name = null,
        int count = 1,
        long domainAddress = 0,
        string? mediumType = null,
        string?[]? names = null,
        CancellationToken cancellationToken = default)
    {
        // Both given is rejected even when they agree, e.g. name "S" with names ["S"]; passing
        // neither is allowed and sends both as null.
        if (name is not null && names is not null)
            return Task.FromResult(ToolJsonEnvelope("invalid_args",
                "Pass either name (one name for the whole batch) or names (the per-segment list), not both."));
        if (names is not null)
        {
            // The length must equal count exactly: count 3 with two names gives "must hold exactly
            // 3 entries ... got 2", and count 1 switches the message to the singular "entry".
            if (names.Length != count)
                return Task.FromResult(ToolJsonEnvelope("invalid_args",
                    $"The names list must hold exactly {count} entr{(count == 1 ? "y" : "ies")} (one per created segment; the SDK's Add takes the names list and the count separately, and a mismatched list has no documented meaning); got {names.Length}."));
            // Null entries are allowed and mean a default name, but an empty string is rejected; a
            // whitespace-only entry such as " " has length 1 and passes.
            if (names.Any(n => n is not null && n.Length == 0))
                return Task.FromResult(ToolJsonEnvelope("invalid_args",
                    "The names entries must be non-empty strings — pass null for an entry to create the SDK default name."));
        }
        // names?.ToList() keeps Names null when no list was given, so an absent list stays
        // distinct from an empty one; an empty list gets here only when count is 0, since its
        // length matched count.
        return ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddSegmentData>("add_segment", Args(new AddSegmentArgs
        {
            LinePuid = linePuid,
            Name = name,
            Count = count,
            DomainAddress = domainAddress,
            MediumType = mediumType,
            Names = names?.ToList(),
        }), cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Unlike the other delete tools this takes one puid, sends it in a PuidArgs straight to
    /// delete_segment without DeleteObjectsCore, and reads the reply as DeleteObjectData.
    /// </summary>
    [McpServerTool(Name = "delete_segment"), Description(
        "Deletes one or more segments by puid (list_topology) — SegmentCollection.Delete. MAIN segments cannot be deleted (ETS keeps the main line's structure; the SDK rejects it) — delete the line instead, which removes its main segment. Every puid is resolved before anything is deleted.")]
    public Task<string> DeleteSegment(string segmentPuid, CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<DeleteObjectData>("delete_segment", Args(new PuidArgs
        {
            Puid = segmentPuid,
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// No local checks: startAddressOrOffset is neither interpreted nor range-checked here and is
    /// forwarded as the raw integer together with the range puid and allocation name.
    /// </summary>
    [McpServerTool(Name = "add_group_address"), Description(
        "Adds group addresses into a group range (rangePuid from list_group_addresses) — GroupAddressCollection.Add (\"Add group addresses to this collection.\"), with optional name (null = the default name), count (default 1, multi-address names made unique with a trailing number) and addressAllocation (FirstFree, Append, StartWith or LastFree; WithOffset is SDK-unsupported and rejected). Under StartWith the startAddressOrOffset is a RANGE-RELATIVE offset within the target range, NOT the raw group address (live-verified: StartWith 2305 in the range 1/1 placed the address at 1/1/255, the range's last address, not at raw 2305 = 1/1/1 — the SDK clamps a beyond-range target to the range's last address, doc: \"If the start address is greater than allowed, the largest allowed address is used\"); a beyond-range offset is rejected with value_out_of_range stating the valid 0..(rangeEnd-rangeStart) interval. To place a specific address pass its offset from the range start (e.g. 1 for the range's first sub after 0), or fix it afterwards with set_group_address (which takes the raw address). A created group address carries NO datapoint type (no dpt argument exists) — this is usually NOT a problem the model needs to solve: the DPT is assigned automatically when a group object with a DPT is linked (the ETS UI does this at link time; the SDK remark: \"If this is null, you might try to infer the datapoint type from the connected group objects\"). Use set_group_address_dpt only when that automatic assignment is absent or too generic. The response echoes every added address — verify it.")]
    public Task<string> AddGroupAddress(
        string rangePuid,
        string? name = null,
        int count = 1,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddGroupAddressData>("add_group_address", Args(new AddGroupAddressArgs
        {
            RangePuid = rangePuid,
            Name = name,
            Count = count,
            AddressAllocation = addressAllocation,
            StartAddressOrOffset = startAddressOrOffset,
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// Routed through DeleteObjectsCore like the area, line and range deletes, with the array's
    /// parameter name passed alongside.
    /// </summary>
    [McpServerTool(Name = "delete_group_address"), Description(
        "Deletes one or more group addresses by puid (list_group_addresses) — one puid uses the SDK's single-address Delete, several the batch Delete(IEnumerable<GroupAddress>) (\"Deletes the specified collection of group addresses.\"); the delete always goes through each address's owning range's writable collection (addresses in different ranges via their own range), and a free-style address with no owning range answers not_implemented. Every puid is resolved before anything is deleted.")]
    public Task<string> DeleteGroupAddress(
        string[] groupAddressPuids,
        CancellationToken cancellationToken = default)
        => DeleteObjectsCore(groupAddressPuids, nameof(groupAddressPuids),
            "delete_group_address", cancellationToken);

    /// <summary>
    /// rangeWidth is nullable, so an omitted width is sent as null rather than 0; parentRangePuid
    /// null is forwarded as null, and nothing else is validated in this method.
    /// </summary>
    [McpServerTool(Name = "add_group_range"), Description(
        "Adds group ranges (top-level with parentRangePuid null, sub-ranges with a range's Puid from list_group_addresses) — GroupRangeCollection.Add, with optional name (null = the default name), count (default 1), rangeWidth (free-style projects only) and addressAllocation (FirstFree, Append, StartWith or LastFree; WithOffset is SDK-unsupported and rejected). In two/three-level projects the StartWith startAddressOrOffset is the main-group (top-level) or middle-group (sub-range) NUMBER, not a raw group address; a value above the allowed maximum is clamped to it (SDK: \"If the start address is greater than allowed, the largest allowed address is used (Example: A three level project contains not more than 7 middle groups. If 8 is passed as start address, a middle group is created with the address 7).\"). The response echoes each added range's Address — verify it against the requested placement.")]
    public Task<string> AddGroupRange(
        string? parentRangePuid = null,
        string? name = null,
        int count = 1,
        int? rangeWidth = null,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default)
        => ToolJson.WrapAsync(() => _bridge.CallDetailedAsync<AddGroupRangeData>("add_group_range", Args(new AddGroupRangeArgs
        {
            ParentRangePuid = parentRangePuid,
            Name = name,
            Count = count,
            RangeWidth = rangeWidth,
            AddressAllocation = addressAllocation,
            StartAddressOrOffset = startAddressOrOffset,
        }), cancellationToken: cancellationToken));

    /// <summary>
    /// Same DeleteObjectsCore path as the other batch deletes, differing only in the parameter and
    /// operation names.
    /// </summary>
    [McpServerTool(Name = "delete_group_range"), Description(
        "Deletes one or more group ranges by puid (list_group_addresses ranges) — one puid uses the SDK's single-range Delete, several the batch Delete(IEnumerable<GroupRange>) (\"Deletes the specified collection of group ranges.\"); ranges with different parents go through their own containing collection. Every puid is resolved before anything is deleted.")]
    public Task<string> DeleteGroupRange(
        string[] groupRangePuids,
        CancellationToken cancellationToken = default)
        => DeleteObjectsCore(groupRangePuids, nameof(groupRangePuids),
            "delete_group_range", cancellationToken);

    /// <summary>
    /// Delegates to CopyObjectsCore with the operation name, the parameter name and every option;
    /// the final flag is false here, in copy_line and in copy_group_address, and true only in
    /// copy_segment.
    /// </summary>
    [McpServerTool(Name = "copy_area"), Description(
        "Copies areas by puid (list_topology) within the installation's area collection — AreaCollection.Copy (\"Copies the specified areas to this AreaCollection.\"). Optional copyCount (default 1), addressAllocation+startAddressOrOffset, and groupAddressStrategy (Keep, DontCopy, or CreateNewThisRange with strategyRangePuid plus either strategyStartAddressOrOffset or strategyOffset — never both). Per the SDK docs the copy keeps the original name.")]
    public Task<string> CopyArea(
        string[] areaPuids,
        int copyCount = 1,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        string? groupAddressStrategy = null,
        string? strategyRangePuid = null,
        int? strategyStartAddressOrOffset = null,
        int? strategyOffset = null,
        CancellationToken cancellationToken = default)
        => CopyObjectsCore("copy_area", nameof(areaPuids), areaPuids, copyCount, addressAllocation, startAddressOrOffset,
            groupAddressStrategy, strategyRangePuid, strategyStartAddressOrOffset, strategyOffset, false, cancellationToken);

    /// <summary>
    /// Same argument set as copy_area apart from the operation and parameter names; no check that
    /// the lines share an area happens in this method.
    /// </summary>
    [McpServerTool(Name = "copy_line"), Description(
        "Copies lines by puid (list_topology) within their area's line collection — LineCollection.Copy (\"Copies the specified lines to this LineCollection.\"); all source lines must belong to the SAME area (the SDK member copies into one owning collection — mixed areas are rejected with invalid_args). Optional copyCount (default 1), addressAllocation+startAddressOrOffset, and groupAddressStrategy (Keep, DontCopy, or CreateNewThisRange with strategyRangePuid plus either strategyStartAddressOrOffset or strategyOffset — never both).")]
    public Task<string> CopyLine(
        string[] linePuids,
        int copyCount = 1,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        string? groupAddressStrategy = null,
        string? strategyRangePuid = null,
        int? strategyStartAddressOrOffset = null,
        int? strategyOffset = null,
        CancellationToken cancellationToken = default)
        => CopyObjectsCore("copy_line", nameof(linePuids), linePuids, copyCount, addressAllocation, startAddressOrOffset,
            groupAddressStrategy, strategyRangePuid, strategyStartAddressOrOffset, strategyOffset, false, cancellationToken);

    /// <summary>
    /// Segment copies take no address allocation, so addressAllocation and startAddressOrOffset are
    /// passed as null and 0, and the final flag is true, the only copy tool here that sets it.
    /// </summary>
    [McpServerTool(Name = "copy_segment"), Description(
        "Copies segments by puid (list_topology) within their line's segment collection — SegmentCollection.Copy (\"Copies the specified segment to this SegmentCollection with specified GroupAddressStrategy.\"); the strategy is REQUIRED (the only documented overload): Keep, DontCopy, or CreateNewThisRange (with strategyRangePuid plus either strategyStartAddressOrOffset or strategyOffset — never both). All source segments must belong to the SAME line (the SDK member copies into one owning collection — mixed lines are rejected with invalid_args).")]
    public Task<string> CopySegment(
        string[] segmentPuids,
        int copyCount = 1,
        string? groupAddressStrategy = null,
        string? strategyRangePuid = null,
        int? strategyStartAddressOrOffset = null,
        int? strategyOffset = null,
        CancellationToken cancellationToken = default)
        => CopyObjectsCore("copy_segment", nameof(segmentPuids), segmentPuids, copyCount, null, 0,
            groupAddressStrategy, strategyRangePuid, strategyStartAddressOrOffset, strategyOffset, true, cancellationToken);

    /// <summary>
    /// Group address copies carry no group-address strategy, so all four strategy arguments are
    /// passed as null and the final flag as false.
    /// </summary>
    [McpServerTool(Name = "copy_group_address"), Description(
        "Copies group addresses by puid (list_group_addresses) within their range's collection — GroupAddressCollection.Copy (\"Copies the specified group addresses to this GroupAddressCollection.\"). All source addresses must belong to the SAME owning range (free-style addresses with no range answer invalid_args — no writable collection to copy into). Optional copyCount (default 1) and addressAllocation+startAddressOrOffset. Per the SDK docs the copy keeps the original name.")]
    public Task<string> CopyGroupAddress(
        string[] groupAddressPuids,
        int copyCount = 1,
        string? addressAllocation = null,
        int startAddressOrOffset = 0,
        CancellationToken cancellationToken = default)
        => CopyObjectsCore("copy_group_address", nameof(groupAddressPuids), groupAddressPuids, copyCount, addressAllocation, startAddressOrOffset,
            null, null, null, null, false, cancellationToken);
}
