// STAND-IN: the in-memory project of the host stand-in (see Program.cs). It is not the desktop
// tool's project model; it keeps just enough of one (topology, group addresses, trades, building
// parts and functions, project info, installation) for every write op to compute its answer.
using System.Globalization;
using System.Text.Json;
using EtsMcp.BridgeContract;

namespace HostPanel;

/// <summary>An op the stand-in refuses, answered with its bridge error code.</summary>
public sealed class OpError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>One project object; what a kind needs beyond name and address sits in Props.</summary>
public sealed class Node
{
    public string Puid { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Parent { get; set; }
    /// <summary>Area, line or device address, segment number, range main/middle number, or a group address's offset in its range.</summary>
    public int Address { get; set; }
    public Dictionary<string, string> Props { get; set; } = new();

    public string P(string key) => Props.GetValueOrDefault(key) ?? string.Empty;
    public bool Flag(string key) => P(key) == "true";
}

/// <summary>Everything undo and redo restore.</summary>
public sealed class ModelState
{
    public int NextPuid { get; set; } = 1000;
    public List<Node> Nodes { get; set; } = new();
    public Dictionary<string, string> Info { get; set; } = new();
    public Dictionary<string, string> Installation { get; set; } = new();
}

public sealed class CatalogItem
{
    public string Manufacturer { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string ApplicationVersion { get; set; } = string.Empty;
    public string MediumType { get; set; } = "TP1";
    public List<string> Channels { get; set; } = new();
    public List<string> GroupObjects { get; set; } = new();
}

/// <summary>The seed file: the starting project, the catalog and the master data the ops resolve against.</summary>
public sealed class Seed
{
    public ModelState Project { get; set; } = new();
    public List<CatalogItem> Catalog { get; set; } = new();
    public List<string> DatapointTypes { get; set; } = new();
    public List<string> SpaceUsages { get; set; } = new();
    public List<string> FunctionTypes { get; set; } = new();
}

public sealed class ProjectModel
{
    private static readonly string[] Media = ["TP1", "PL110", "RF", "IP"];
    private readonly Seed _seed;
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    private ModelState _state;

    private ProjectModel(Seed seed)
    {
        _seed = seed;
        _state = seed.Project;
    }

    public string Name => _state.Info.GetValueOrDefault("name") ?? string.Empty;

    public static ProjectModel Load(string path, string name)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), BridgeJson.Options)!;
        seed.Project.Info["name"] = name;
        return new ProjectModel(seed);
    }

    /// <summary>
    /// Runs one op. A refused op leaves the model as it was; a change is one undo step.
    /// </summary>
    public object Apply(string op, JsonElement? args)
    {
        if (op is "undo_project_change" or "redo_project_change")
        {
            var (from, to) = op == "undo_project_change" ? (_undo, _redo) : (_redo, _undo);
            var done = from.Count > 0;
            if (done)
            {
                to.Push(Snapshot());
                _state = JsonSerializer.Deserialize<ModelState>(from.Pop(), BridgeJson.Options)!;
            }

            return op == "undo_project_change"
                ? new UndoProjectChangeData { Undone = done, CanUndo = _undo.Count > 0, CanRedo = _redo.Count > 0 }
                : new RedoProjectChangeData { Redone = done, CanUndo = _undo.Count > 0, CanRedo = _redo.Count > 0 };
        }

        var before = Snapshot();
        try
        {
            var data = Run(op, args ?? default);
            if (Snapshot() != before)
            {
                _undo.Push(before);
                _redo.Clear();
            }

            return data;
        }
        catch
        {
            _state = JsonSerializer.Deserialize<ModelState>(before, BridgeJson.Options)!;
            throw;
        }
    }

    private string Snapshot() => JsonSerializer.Serialize(_state, BridgeJson.Options);

    private static T A<T>(JsonElement args) where T : new() =>
        args.ValueKind == JsonValueKind.Object ? args.Deserialize<T>(BridgeJson.Options) ?? new T() : new T();

    private object Run(string op, JsonElement a) => op switch
    {
        "add_area" => AddAreas(A<AddAreaArgs>(a)),
        "add_line" => AddLines(A<AddLineArgs>(a)),
        "add_segment" => AddSegments(A<AddSegmentArgs>(a)),
        "add_device" => AddDevices(A<AddDeviceArgs>(a)),
        "import_product_data" => ImportProductData(A<ImportProductDataArgs>(a)),
        "internalize_product_data" => Internalize(A<InternalizeProductDataArgs>(a)),
        "delete_device" => new DeleteDevicesData { Devices = Delete(A<DeleteDevicesArgs>(a).DevicePuids, "device") },
        "copy_devices" => CopyDevices(A<CopyDevicesArgs>(a)),
        "delete_area" => new DeleteObjectsData { Objects = Delete(A<DeleteObjectsArgs>(a).Puids, "area") },
        "delete_line" => new DeleteObjectsData { Objects = Delete(A<DeleteObjectsArgs>(a).Puids, "line") },
        "delete_group_address" => new DeleteObjectsData { Objects = Delete(A<DeleteObjectsArgs>(a).Puids, "groupAddress") },
        "delete_group_range" => new DeleteObjectsData { Objects = Delete(A<DeleteObjectsArgs>(a).Puids, "groupRange") },
        "delete_trade" => new DeleteObjectsData { Objects = Delete(A<DeleteObjectsArgs>(a).Puids, "trade") },
        "delete_building_functions" => new DeleteObjectsData { Objects = Delete(A<DeleteObjectsArgs>(a).Puids, "buildingFunction") },
        "delete_segment" => DeleteSegment(A<PuidArgs>(a)),
        "add_group_address" => AddGroupAddresses(A<AddGroupAddressArgs>(a)),
        "add_group_range" => AddGroupRanges(A<AddGroupRangeArgs>(a)),
        "copy_area" => Copy(A<CopyObjectsArgs>(a), "area"),
        "copy_line" => Copy(A<CopyObjectsArgs>(a), "line"),
        "copy_segment" => Copy(A<CopyObjectsArgs>(a), "segment"),
        "copy_group_address" => Copy(A<CopyObjectsArgs>(a), "groupAddress"),
        "copy_group_range" => Copy(A<CopyObjectsArgs>(a), "groupRange"),
        "rename_device" => Rename(A<RenameArgs>(a), "device"),
        "rename_line" => Rename(A<RenameArgs>(a), "line"),
        "rename_area" => Rename(A<RenameArgs>(a), "area"),
        "rename_group_address" => Rename(A<RenameArgs>(a), "groupAddress"),
        "rename_segment" => Rename(A<RenameArgs>(a), "segment"),
        "rename_group_range" => Rename(A<RenameArgs>(a), "groupRange"),
        "set_group_address" => SetGroupAddress(A<SetGroupAddressArgs>(a)),
        "set_device_address" => SetAddress(A<SetAddressArgs>(a), "device"),
        "set_line_address" => SetAddress(A<SetAddressArgs>(a), "line"),
        "set_area_address" => SetAddress(A<SetAddressArgs>(a), "area"),
        "set_group_range_address" => SetAddress(A<SetAddressArgs>(a), "groupRange"),
        "set_group_address_flags" => SetFlags(A<SetGroupAddressFlagsArgs>(a)),
        "set_group_address_dpt" => SetDpt(A<SetGroupAddressDptArgs>(a)),
        "set_group_range_security_mode" => SetRangeSecurity(A<SetGroupRangeSecurityModeArgs>(a)),
        "set_device_details" => SetDetails(A<SetDescriptiveDetailsArgs>(a), "device"),
        "set_area_details" => SetDetails(A<SetDescriptiveDetailsArgs>(a), "area"),
        "set_line_details" => SetDetails(A<SetDescriptiveDetailsArgs>(a), "line"),
        "set_segment_details" => SetDetails(A<SetDescriptiveDetailsArgs>(a), "segment"),
        "set_group_address_details" => SetTextDetails(A<SetTextDetailsArgs>(a), "groupAddress"),
        "set_group_range_details" => SetTextDetails(A<SetTextDetailsArgs>(a), "groupRange"),
        "set_device_configuration" => SetDeviceConfiguration(A<SetDeviceConfigurationArgs>(a)),
        "set_building_part_details" => SetBuildingPart(A<SetBuildingPartDetailsArgs>(a)),
        "set_trade_details" => SetTrade(A<SetTradeDetailsArgs>(a)),
        "add_building_functions" => AddBuildingFunctions(A<AddBuildingFunctionsArgs>(a)),
        "set_building_function" => SetBuildingFunction(A<SetBuildingFunctionArgs>(a)),
        "link_building_function_ga" => LinkFunction(A<LinkBuildingFunctionGaArgs>(a)),
        "unlink_building_function_ga" => UnlinkFunction(A<UnlinkBuildingFunctionGaArgs>(a)),
        "set_group_address_ref" => SetGroupAddressRef(A<SetGroupAddressRefArgs>(a)),
        "add_trade" => AddTrades(A<AddTradesArgs>(a)),
        "move_segments" => MoveSegments(A<MoveSegmentsArgs>(a)),
        "change_line_medium_type" => ChangeLineMedium(A<ChangeLineMediumTypeArgs>(a)),
        "change_segment_medium_type" => ChangeSegmentMedium(A<ChangeSegmentMediumTypeArgs>(a)),
        "move_group_ranges_to_installation" => MoveRangesToInstallation(A<MoveGroupRangesToInstallationArgs>(a)),
        "move_trades" => MoveTrades(A<MoveTradesArgs>(a)),
        "move_building_parts" => MoveBuildingParts(A<MoveBuildingPartsArgs>(a)),
        "move_building_functions" => MoveBuildingFunctions(A<MoveBuildingFunctionsArgs>(a)),
        "determine_link_security_impacts" => SecurityImpacts(A<DetermineLinkSecurityImpactsArgs>(a)),
        "set_project_info" => SetProjectInfo(A<SetProjectInfoArgs>(a)),
        "set_installation" => SetInstallation(A<SetInstallationArgs>(a)),
        "set_line_routing" => SetLineRouting(A<SetLineRoutingArgs>(a)),
        "set_segment_domain" => SetSegmentDomain(A<SetSegmentDomainArgs>(a)),
        "set_group_object_settings" => SetGroupObject(A<SetGroupObjectSettingsArgs>(a)),
        "set_connector_settings" => SetConnector(A<SetConnectorSettingsArgs>(a)),
        "set_channel_details" => SetChannel(a),
        _ => throw new OpError(BridgeErrorCodes.UnknownOp, $"The stand-in knows no op '{op}'."),
    };

    // ---- model helpers ----

    private IEnumerable<Node> Kids(string? parent, string kind) => _state.Nodes.Where(n => n.Parent == parent && n.Kind == kind);

    private Node Get(string? puid, string kind) =>
        _state.Nodes.FirstOrDefault(n => n.Puid == puid && n.Kind == kind)
        ?? throw new OpError(BridgeErrorCodes.NotFound, $"No {kind} has the puid '{puid}'.");

    private List<Node> GetAll(IEnumerable<string> puids, string kind) => puids.Select(p => Get(p, kind)).ToList();

    private Node New(string kind, string? parent, string name, int address = 0)
    {
        var node = new Node { Puid = (++_state.NextPuid).ToString(CultureInfo.InvariantCulture), Kind = kind, Name = name, Parent = parent, Address = address };
        _state.Nodes.Add(node);
        return node;
    }

    private void Remove(Node node)
    {
        foreach (var child in _state.Nodes.Where(n => n.Parent == node.Puid).ToList())
        {
            Remove(child);
        }

        // Links to a deleted group address go with it.
        _state.Nodes.RemoveAll(n => n.Kind == "connector" && n.P("groupAddressPuid") == node.Puid);
        _state.Nodes.Remove(node);
    }

    private static string Unique(string name, IEnumerable<Node> siblings)
    {
        var taken = siblings.Select(s => s.Name).ToHashSet();
        if (!taken.Contains(name))
        {
            return name;
        }

        var i = 1;
        while (taken.Contains($"{name} {i}"))
        {
            i++;
        }

        return $"{name} {i}";
    }

    private static int Count(int count) => count is >= 1 and <= 65535
        ? count
        : throw new OpError(BridgeErrorCodes.InvalidArgs, "The count must be between 1 and 65535.");

    /// <summary>Picks an address in min..max by the allocation mode; StartWith is clamped to max like the SDK does.</summary>
    private static int Allocate(IEnumerable<int> taken, int min, int max, string? mode, int start)
    {
        var used = taken.ToHashSet();
        var free = Enumerable.Range(min, max - min + 1).Where(a => !used.Contains(a)).ToList();
        var next = used.Where(a => a >= min).DefaultIfEmpty(min - 1).Max() + 1;
        int? found = mode?.ToLowerInvariant() switch
        {
            "append" => next <= max ? next : null,
            "lastfree" => free.Count > 0 ? free[^1] : null,
            "startwith" => free.Where(a => a >= Math.Min(start, max)).Select(a => (int?)a).FirstOrDefault(),
            _ => free.Count > 0 ? free[0] : null,
        };
        return found ?? throw new OpError(BridgeErrorCodes.ValueOutOfRange, $"No free address is left in {min}...{max}.");
    }

    private Node LineOf(Node segment) => Get(segment.Parent, "line");

    private Node MainSegment(Node line) => Kids(line.Puid, "segment").First(s => s.Address == 0);

    /// <summary>A main segment reads and writes its name and details through its line.</summary>
    private Node Owner(Node node) => node.Kind == "segment" && node.Address == 0 ? LineOf(node) : node;

    private IEnumerable<Node> DevicesOnLine(Node line) =>
        Kids(line.Puid, "segment").SelectMany(s => Kids(s.Puid, "device"));

    private bool IsTopRange(Node range) => range.Parent == null;

    /// <summary>Raw span of a range: a main group holds 2048 addresses, a middle group 256.</summary>
    private (int Start, int End) Span(Node range) => IsTopRange(range)
        ? (range.Address << 11, (range.Address << 11) | 2047)
        : ((Get(range.Parent, "groupRange").Address << 11) | (range.Address << 8), (Get(range.Parent, "groupRange").Address << 11) | (range.Address << 8) | 255);

    private int Raw(Node groupAddress) => Span(Get(groupAddress.Parent, "groupRange")).Start + groupAddress.Address;

    private static string GaText(int raw) => $"{raw >> 11}/{(raw >> 8) & 7}/{raw & 255}";

    private string AddressText(Node node) => node.Kind switch
    {
        "area" => $"{node.Address}",
        "line" => $"{Get(node.Parent, "area").Address}.{node.Address}",
        "segment" => $"{AddressText(LineOf(node))}/{node.Address}",
        "device" => node.Parent == null ? string.Empty : $"{AddressText(LineOf(Get(node.Parent, "segment")))}.{node.Address}",
        "groupRange" => IsTopRange(node) ? $"{node.Address}" : $"{Get(node.Parent, "groupRange").Address}/{node.Address}",
        "groupAddress" => GaText(Raw(node)),
        _ => node.P("number"),
    };

    private AddedObjectInfo Added(Node node) => new() { Puid = node.Puid, Name = Owner(node).Name, Address = AddressText(node) };

    /// <summary>Assigns the next free address of a node among its siblings, by kind.</summary>
    private int Place(Node node, string? mode, int start)
    {
        var siblings = Kids(node.Parent, node.Kind).Where(n => n != node).Select(n => n.Address);
        return node.Kind switch
        {
            "area" or "line" => Allocate(siblings, 1, 15, mode, start),
            "segment" => siblings.DefaultIfEmpty(0).Max() + 1,
            "groupRange" => IsTopRange(node) ? Allocate(siblings, 0, 31, mode, start) : Allocate(siblings, 0, 7, mode, start),
            "groupAddress" => Allocate(siblings, 0, 255 + (IsTopRange(Get(node.Parent, "groupRange")) ? 1792 : 0), mode, start),
            _ => node.Address,
        };
    }

    private Node? DeviceSegment(string? linePuid, string? segmentPuid, string? buildingPartPuid, string? tradePuid)
    {
        // A building part falls back to its parents' current line, a trade to the installation's.
        string? line = linePuid;
        if (buildingPartPuid != null)
        {
            for (var part = Get(buildingPartPuid, "buildingPart"); line == null || line.Length == 0;)
            {
                line = part.P("currentLinePuid");
                if (part.Parent == null)
                {
                    break;
                }

                part = Get(part.Parent, "buildingPart");
            }
        }
        else if (tradePuid != null)
        {
            Get(tradePuid, "trade");
            line = _state.Installation.GetValueOrDefault("currentLinePuid");
        }

        return segmentPuid != null ? Get(segmentPuid, "segment")
            : string.IsNullOrEmpty(line) ? null
            : MainSegment(Get(line, "line"));
    }

    // ---- topology ----

    private AddAreaData AddAreas(AddAreaArgs a)
    {
        var data = new AddAreaData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            var area = New("area", null, Unique(a.Name ?? "New area", Kids(null, "area")));
            area.Address = Place(area, a.AddressAllocation, a.StartAddressOrOffset);
            data.Areas.Add(Added(area));
        }

        return data;
    }

    private AddLineData AddLines(AddLineArgs a)
    {
        var area = Get(a.AreaPuid, "area");
        var medium = Medium(a.MediumType ?? "TP1");
        var data = new AddLineData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            var line = New("line", area.Puid, Unique(a.Name ?? "New line", Kids(area.Puid, "line")));
            line.Address = Place(line, a.AddressAllocation, a.StartAddressOrOffset);
            New("segment", line.Puid, string.Empty).Props["mediumType"] = medium;
            data.Lines.Add(Added(line));
        }

        return data;
    }

    private static string Medium(string medium) => Media.FirstOrDefault(m => m.Equals(medium, StringComparison.OrdinalIgnoreCase))
        ?? throw new OpError(BridgeErrorCodes.InvalidArgs, $"Unknown medium type '{medium}'; the stand-in knows {string.Join(", ", Media)}.");

    private AddSegmentData AddSegments(AddSegmentArgs a)
    {
        var line = Get(a.LinePuid, "line");
        var medium = Medium(a.MediumType ?? MainSegment(line).P("mediumType"));
        var data = new AddSegmentData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            var segment = New("segment", line.Puid, Unique(a.Names?[i] ?? a.Name ?? "New segment", Kids(line.Puid, "segment")));
            segment.Address = Place(segment, null, 0);
            segment.Props["mediumType"] = medium;
            segment.Props["domainAddress"] = a.DomainAddress.ToString(CultureInfo.InvariantCulture);
            data.Segments.Add(Added(segment));
        }

        return data;
    }

    private DeleteObjectData DeleteSegment(PuidArgs a)
    {
        var segment = Get(a.Puid, "segment");
        if (segment.Address == 0)
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, "A main segment cannot be deleted; delete its line instead.");
        }

        Remove(segment);
        return new DeleteObjectData { Puid = segment.Puid, Name = segment.Name };
    }

    private List<DeletedObjectInfo> Delete(List<string> puids, string kind)
    {
        // Every puid is resolved before anything is deleted, so an unknown one removes nothing.
        var nodes = GetAll(puids, kind);
        nodes.ForEach(Remove);
        return nodes.Select(n => new DeletedObjectInfo { Puid = n.Puid, Name = n.Name }).ToList();
    }

    private CatalogItem Catalog(string manufacturer, string catalogItem, string? applicationVersion = null)
    {
        var items = _seed.Catalog.Where(c => c.Manufacturer.Equals(manufacturer, StringComparison.OrdinalIgnoreCase)
            && c.Name.Equals(catalogItem, StringComparison.OrdinalIgnoreCase)).ToList();
        if (items.Count == 0)
        {
            throw new OpError(BridgeErrorCodes.NotFound, $"No catalog item '{catalogItem}' of '{manufacturer}' is in the project catalog.");
        }

        return applicationVersion == null ? items[0]
            : items.FirstOrDefault(c => c.ApplicationVersion == applicationVersion)
              ?? throw new OpError(BridgeErrorCodes.NotFound, $"No '{catalogItem}' has application version {applicationVersion}; available: {string.Join(", ", items.Select(c => c.ApplicationVersion))}.");
    }

    private AddDeviceData AddDevices(AddDeviceArgs a)
    {
        var item = Catalog(a.Manufacturer, a.CatalogItem, a.ApplicationVersion);
        var segment = DeviceSegment(a.LinePuid, a.SegmentPuid, a.BuildingPartPuid, a.TradePuid);
        if (segment != null && segment.P("mediumType") != item.MediumType)
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, $"'{item.Name}' is a {item.MediumType} device; the segment is {segment.P("mediumType")}.");
        }

        var data = new AddDeviceData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            var device = New("device", segment?.Puid, item.Name);
            device.Address = segment == null ? 0 : Allocate(DevicesOnLine(LineOf(segment)).Where(d => d != device).Select(d => d.Address),
                1, 255, a.AddressAllocation, a.StartAddressOrOffset);
            device.Props["catalogItemId"] = item.Id;
            device.Props["mediumType"] = item.MediumType;
            device.Props["tradePuid"] = a.TradePuid ?? string.Empty;
            device.Props["buildingPartPuid"] = a.BuildingPartPuid ?? string.Empty;
            for (var n = 0; n < item.Channels.Count; n++)
            {
                New("channel", device.Puid, item.Channels[n]).Props["channelId"] = $"CH-{n + 1}";
            }

            for (var n = 0; n < item.GroupObjects.Count; n++)
            {
                New("groupObject", device.Puid, item.GroupObjects[n]).Puid = $"{device.Puid}_O-{n + 1}";
            }
            data.Devices.Add(new AddedDeviceInfo { Puid = device.Puid, Name = device.Name, IndividualAddress = segment == null ? null : AddressText(device) });
        }

        return data;
    }

    private ImportProductDataData ImportProductData(ImportProductDataArgs a)
    {
        var missing = a.FileNames.FirstOrDefault(f => !File.Exists(f));
        if (missing != null)
        {
            throw new OpError(BridgeErrorCodes.NotFound, $"The file '{missing}' does not exist.");
        }

        return new ImportProductDataData { Imported = a.FileNames.Count > 0, FileCount = a.FileNames.Count };
    }

    private InternalizeProductDataData Internalize(InternalizeProductDataArgs a)
    {
        var item = Catalog(a.Manufacturer, a.CatalogItem);
        return new InternalizeProductDataData { Manufacturer = item.Manufacturer, CatalogItem = item.Name, CatalogItemId = item.Id, AvailableLocally = true };
    }

    /// <summary>Copies a subtree. Keep carries the copied group objects' links along; any other strategy drops them.</summary>
    private Node CopyTree(Node source, string? parent, string? strategy)
    {
        var copy = New(source.Kind, parent, source.Name, source.Address);
        copy.Props = new Dictionary<string, string>(source.Props);
        if (source.Kind == "groupObject")
        {
            copy.Puid = $"{parent}_{source.Puid.Split('_')[^1]}";
        }

        foreach (var child in _state.Nodes.Where(n => n.Parent == source.Puid).ToList())
        {
            if (child.Kind != "connector" || string.Equals(strategy, "Keep", StringComparison.OrdinalIgnoreCase))
            {
                CopyTree(child, copy.Puid, strategy);
            }
        }

        return copy;
    }

    private CopyDevicesData CopyDevices(CopyDevicesArgs a)
    {
        var sources = GetAll(a.DevicePuids, "device");
        var target = DeviceSegment(a.TargetLinePuid, a.TargetSegmentPuid, a.TargetBuildingPartPuid, a.TargetTradePuid);
        var data = new CopyDevicesData();
        for (var round = 0; round < Count(a.CopyCount); round++)
        {
            foreach (var source in sources)
            {
                var segment = target ?? (source.Parent == null ? null : Get(source.Parent, "segment"));
                var copy = CopyTree(source, segment?.Puid, a.GroupAddressStrategy);
                copy.Address = segment == null ? 0 : Allocate(DevicesOnLine(LineOf(segment)).Where(d => d != copy).Select(d => d.Address),
                    1, 255, a.AddressAllocation, a.StartAddressOrOffset);
                data.Devices.Add(new AddedDeviceInfo { Puid = copy.Puid, Name = copy.Name, IndividualAddress = segment == null ? null : AddressText(copy) });
            }
        }

        return data;
    }

    private CopyObjectsData Copy(CopyObjectsArgs a, string kind)
    {
        var sources = GetAll(a.Puids, kind);
        if (sources.Select(s => s.Parent).Distinct().Count() > 1)
        {
            throw new OpError(BridgeErrorCodes.InvalidArgs, $"All source {kind}s must share one containing collection.");
        }

        if (a.GroupAddressStrategy != null && a.GroupAddressStrategy.ToLowerInvariant() is not ("keep" or "dontcopy" or "createnewthisrange"))
        {
            throw new OpError(BridgeErrorCodes.InvalidArgs, $"Unknown groupAddressStrategy '{a.GroupAddressStrategy}'.");
        }

        var data = new CopyObjectsData();
        for (var round = 0; round < Count(a.CopyCount); round++)
        {
            foreach (var source in sources)
            {
                var copy = CopyTree(source, source.Parent, a.GroupAddressStrategy);
                if (source.Kind == "segment")
                {
                    copy.Name = Owner(source).Name;
                }

                copy.Address = Place(copy, a.AddressAllocation, a.StartAddressOrOffset);
                data.Objects.Add(Added(copy));
            }
        }

        return data;
    }

    private RenameData Rename(RenameArgs a, string kind)
    {
        var node = Get(a.Puid, kind);
        if (string.IsNullOrEmpty(a.Name))
        {
            throw new OpError(BridgeErrorCodes.InvalidArgs, "The name must not be empty.");
        }

        Owner(node).Name = a.Name;
        return new RenameData { Puid = node.Puid, Name = Owner(node).Name };
    }

    private SetAddressData SetAddress(SetAddressArgs a, string kind)
    {
        var node = Get(a.Puid, kind);
        var max = kind switch
        {
            "device" => 255,
            "groupRange" => IsTopRange(node) ? 31 : 7,
            _ => 15,
        };
        if (a.Address < 0 || a.Address > max)
        {
            throw new OpError(BridgeErrorCodes.ValueOutOfRange, $"The {kind} address must be between 0 and {max}.");
        }

        if (kind == "device" && node.Parent == null)
        {
            throw new OpError(BridgeErrorCodes.NotImplemented, "The device has no individual address; place it on a line first.");
        }

        var siblings = kind == "device" ? DevicesOnLine(LineOf(Get(node.Parent, "segment"))) : Kids(node.Parent, kind);
        if (siblings.Any(s => s != node && s.Address == a.Address))
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, $"The address {a.Address} is already taken.");
        }

        node.Address = a.Address;
        return new SetAddressData { Puid = node.Puid, Address = node.Address.ToString(CultureInfo.InvariantCulture), AddressString = AddressText(node) };
    }

    private MoveSegmentsData MoveSegments(MoveSegmentsArgs a)
    {
        var line = Get(a.TargetLinePuid, "line");
        var segments = GetAll(a.SourceSegmentPuids, "segment");
        if (segments.Any(s => s.Address == 0))
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, "A main segment cannot be moved.");
        }

        segments.ForEach(s => s.Parent = line.Puid);
        // The target line numbers its segments anew, in their order.
        var number = 1;
        foreach (var segment in Kids(line.Puid, "segment").Where(s => s.Address != 0))
        {
            segment.Address = number++;
        }

        return new MoveSegmentsData
        {
            Moved = true, TargetLinePuid = line.Puid, TargetLineName = line.Name, TargetLineSegmentsCount = Kids(line.Puid, "segment").Count(),
            Segments = segments.Select(s => new MovedSegmentData { Puid = s.Puid, Name = s.Name, Number = s.Address, ParentLinePuid = line.Puid, ParentLineName = line.Name }).ToList(),
        };
    }

    private void ChangeMedium(IEnumerable<Node> segments, string medium)
    {
        var clash = segments.SelectMany(s => Kids(s.Puid, "device")).FirstOrDefault(d => d.P("mediumType") != medium);
        if (clash != null)
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, $"The device '{clash.Name}' ({clash.P("mediumType")}) does not fit {medium}.");
        }

        foreach (var segment in segments)
        {
            segment.Props["mediumType"] = medium;
            // Open media get a domain address of their own; closed ones have none.
            segment.Props["domainAddress"] = medium is "PL110" or "RF" ? (int.Parse(segment.Puid, CultureInfo.InvariantCulture) & 0xFFFF).ToString(CultureInfo.InvariantCulture) : "0";
        }
    }

    private ChangeLineMediumTypeData ChangeLineMedium(ChangeLineMediumTypeArgs a)
    {
        var line = Get(a.LinePuid, "line");
        var main = MainSegment(line);
        ChangeMedium([main], Medium(a.NewMediumType));
        return new ChangeLineMediumTypeData
        {
            Changed = true, Puid = line.Puid, Name = line.Name, MediumType = main.P("mediumType"),
            DomainAddress = ulong.Parse(main.P("domainAddress"), CultureInfo.InvariantCulture), SegmentsCount = Kids(line.Puid, "segment").Count(),
        };
    }

    private ChangeSegmentMediumTypeData ChangeSegmentMedium(ChangeSegmentMediumTypeArgs a)
    {
        var segment = Get(a.SegmentPuid, "segment");
        ChangeMedium([segment], Medium(a.NewMediumType));
        var line = LineOf(segment);
        return new ChangeSegmentMediumTypeData
        {
            Changed = true, Puid = segment.Puid, Name = Owner(segment).Name, MediumType = segment.P("mediumType"),
            ParentLinePuid = line.Puid, ParentLineName = line.Name, DomainAddress = ulong.Parse(segment.P("domainAddress"), CultureInfo.InvariantCulture),
        };
    }

    private Node OpenMediumSegment(Node segment, string field)
    {
        if (segment.P("mediumType") is not ("PL110" or "RF"))
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, $"The {field} is only used on PL110 and RF media, not on {segment.P("mediumType")}.");
        }

        return segment;
    }

    private SetLineRoutingData SetLineRouting(SetLineRoutingArgs a)
    {
        var line = Get(a.Puid, "line");
        var main = MainSegment(line);
        if (a.DomainAddress != null)
        {
            OpenMediumSegment(main, "domainAddress").Props["domainAddress"] = a.DomainAddress.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (a.MulticastTtl != null)
        {
            line.Props["multicastTtl"] = a.MulticastTtl.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (a.RoutingMulticastAddress != null)
        {
            if (main.P("mediumType") != "IP")
            {
                throw new OpError(BridgeErrorCodes.ValidationFailed, "A routing multicast address needs the line's medium type to be IP.");
            }

            line.Props["routingMulticastAddress"] = a.RoutingMulticastAddress;
        }

        return new SetLineRoutingData
        {
            Puid = line.Puid, DomainAddress = ulong.Parse(main.P("domainAddress") is { Length: > 0 } d ? d : "0", CultureInfo.InvariantCulture),
            MulticastTtl = int.Parse(line.P("multicastTtl") is { Length: > 0 } t ? t : "16", CultureInfo.InvariantCulture),
            RoutingMulticastAddress = line.P("routingMulticastAddress"),
        };
    }

    private SetSegmentDomainData SetSegmentDomain(SetSegmentDomainArgs a)
    {
        var segment = OpenMediumSegment(Get(a.Puid, "segment"), "domainAddress");
        segment.Props["domainAddress"] = a.DomainAddress.ToString(CultureInfo.InvariantCulture);
        return new SetSegmentDomainData { Puid = segment.Puid, DomainAddress = (ulong)a.DomainAddress };
    }

    private object SetDetails(SetDescriptiveDetailsArgs a, string kind)
    {
        var node = Owner(Get(a.Puid, kind));
        Set(node, "comment", a.Comment);
        Set(node, "description", a.Description);
        Set(node, "completionStatus", a.CompletionStatus);
        return new SetDescriptiveDetailsData { Puid = a.Puid, Comment = node.P("comment"), Description = node.P("description"), CompletionStatus = node.P("completionStatus") };
    }

    private object SetTextDetails(SetTextDetailsArgs a, string kind)
    {
        var node = Get(a.Puid, kind);
        Set(node, "comment", a.Comment);
        Set(node, "description", a.Description);
        return new SetTextDetailsData { Puid = node.Puid, Comment = node.P("comment"), Description = node.P("description") };
    }

    /// <summary>Null leaves a field as it is; any other value, the empty string too, is assigned.</summary>
    private static void Set(Node node, string key, object? value)
    {
        if (value != null)
        {
            node.Props[key] = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
    }

    private SetDeviceConfigurationData SetDeviceConfiguration(SetDeviceConfigurationArgs a)
    {
        var device = Get(a.Puid, "device");
        if (a.LoadedToolKeyBase64 != null || a.DeviceManagementPassword != null)
        {
            throw new OpError(BridgeErrorCodes.KeyMaterialDisabled, "Key material is off in the panel.");
        }

        if (a.SerialNumber != null && _state.Nodes.Any(n => n.Kind == "device" && n != device && n.P("serialNumber").Equals(a.SerialNumber, StringComparison.OrdinalIgnoreCase)))
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, $"The serial number {a.SerialNumber} is already used by another device.");
        }

        foreach (var (key, value) in new (string, object?)[]
        {
            ("deviceAuthenticationCode", a.DeviceAuthenticationCode), ("installationHints", a.InstallationHints),
            ("isLockedForEditing", a.IsLockedForEditing), ("unicastBroadcastBlocking", a.UnicastBroadcastBlocking),
            ("isReadySlowResender", a.IsReadySlowResender), ("isRFRetransmitter", a.IsRFRetransmitter),
            ("downloadCounter", a.DownloadCounter), ("parametersLoaded", a.ParametersLoaded),
            ("applicationProgramLoaded", a.ApplicationProgramLoaded), ("communicationPartLoaded", a.CommunicationPartLoaded),
            ("individualAddressLoaded", a.IndividualAddressLoaded), ("mediumConfigLoaded", a.MediumConfigLoaded),
            ("serialNumber", a.SerialNumber), ("ipAssign", a.IpConfig?.Assign), ("ipAddress", a.IpConfig?.IpAddress),
            ("subnetMask", a.IpConfig?.SubnetMask), ("defaultGateway", a.IpConfig?.DefaultGateway), ("macAddress", a.IpConfig?.MacAddress),
        })
        {
            Set(device, key, value);
        }

        return new SetDeviceConfigurationData
        {
            Puid = device.Puid,
            IpConfig = new DeviceIpConfigData
            {
                Assign = device.P("ipAssign"), IpAddress = device.P("ipAddress"), SubnetMask = device.P("subnetMask"),
                DefaultGateway = device.P("defaultGateway"), MacAddress = device.P("macAddress"),
            },
            IsLockedForEditing = device.Flag("isLockedForEditing"), UnicastBroadcastBlocking = device.P("unicastBroadcastBlocking"),
            IsReadySlowResender = device.Flag("isReadySlowResender"), IsRFRetransmitter = device.Flag("isRFRetransmitter"),
            DownloadCounter = long.Parse(device.P("downloadCounter") is { Length: > 0 } c ? c : "0", CultureInfo.InvariantCulture),
            ParametersLoaded = device.Flag("parametersLoaded"), ApplicationProgramLoaded = device.Flag("applicationProgramLoaded"),
            CommunicationPartLoaded = device.Flag("communicationPartLoaded"), IndividualAddressLoaded = device.Flag("individualAddressLoaded"),
            MediumConfigLoaded = device.Flag("mediumConfigLoaded"), DeviceAuthenticationCode = device.P("deviceAuthenticationCode"),
            InstallationHints = device.P("installationHints"), SerialNumber = device.P("serialNumber"),
        };
    }

    // ---- group addresses ----

    private AddGroupAddressData AddGroupAddresses(AddGroupAddressArgs a)
    {
        var range = Get(a.RangePuid, "groupRange");
        var (start, end) = Span(range);
        if (string.Equals(a.AddressAllocation, "StartWith", StringComparison.OrdinalIgnoreCase)
            && GroupAddressRangeRules.ValidateStartOffsetInRange(a.StartAddressOrOffset, start, end) is { } beyond)
        {
            throw new OpError(BridgeErrorCodes.ValueOutOfRange, beyond);
        }

        var data = new AddGroupAddressData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            var groupAddress = New("groupAddress", range.Puid, Unique(a.Name ?? "New group address", Kids(range.Puid, "groupAddress")));
            // Raw address 0 (0/0/0) is no group address.
            var taken = Kids(range.Puid, "groupAddress").Where(g => g != groupAddress).Select(g => g.Address).Append(start == 0 ? 0 : -1);
            groupAddress.Address = Allocate(taken, 0, end - start, a.AddressAllocation, a.StartAddressOrOffset);
            data.GroupAddresses.Add(Added(groupAddress));
        }

        return data;
    }

    private AddGroupRangeData AddGroupRanges(AddGroupRangeArgs a)
    {
        if (a.RangeWidth != null)
        {
            throw new OpError(BridgeErrorCodes.InvalidArgs, "The rangeWidth applies to free-style projects only; this project uses three-level addresses.");
        }

        if (a.ParentRangePuid != null && !IsTopRange(Get(a.ParentRangePuid, "groupRange")))
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, "A three-level project nests no ranges below middle groups.");
        }

        var data = new AddGroupRangeData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            var range = New("groupRange", a.ParentRangePuid, Unique(a.Name ?? "New range", Kids(a.ParentRangePuid, "groupRange")));
            range.Address = Place(range, a.AddressAllocation, a.StartAddressOrOffset);
            data.GroupRanges.Add(Added(range));
        }

        return data;
    }

    private SetGroupAddressData SetGroupAddress(SetGroupAddressArgs a)
    {
        var groupAddress = Get(a.Puid, "groupAddress");
        var (start, end) = Span(Get(groupAddress.Parent, "groupRange"));
        if (GroupAddressRangeRules.ValidateInRange(a.Address, start, end) is { } outside)
        {
            throw new OpError(BridgeErrorCodes.ValueOutOfRange, outside);
        }

        if (_state.Nodes.Any(n => n.Kind == "groupAddress" && n != groupAddress && Raw(n) == a.Address))
        {
            throw new OpError(BridgeErrorCodes.ValidationFailed, $"The group address {GaText(a.Address)} already exists.");
        }

        groupAddress.Address = a.Address - start;
        return new SetGroupAddressData { Puid = groupAddress.Puid, Address = a.Address, AddressString = GaText(a.Address) };
    }

    private SetGroupAddressFlagsData SetFlags(SetGroupAddressFlagsArgs a)
    {
        var groupAddress = Get(a.Puid, "groupAddress");
        Set(groupAddress, "central", a.Central);
        Set(groupAddress, "global", a.Global);
        Set(groupAddress, "securityMode", a.SecurityMode?.Trim());
        return new SetGroupAddressFlagsData
        {
            Puid = groupAddress.Puid, Central = groupAddress.Flag("central"), Global = groupAddress.Flag("global"),
            SecurityMode = groupAddress.P("securityMode") is { Length: > 0 } mode ? mode : "Auto",
        };
    }

    private SetGroupAddressDptData SetDpt(SetGroupAddressDptArgs a)
    {
        var groupAddress = Get(a.Puid, "groupAddress");
        var id = a.Clear ? string.Empty : DatapointTypeIdRules.RenderId(a.Main, a.Sub);
        if (!a.Clear && !_seed.DatapointTypes.Contains(id))
        {
            throw new OpError(BridgeErrorCodes.NotFound, $"The datapoint type {id} is not in the project's master data.");
        }

        groupAddress.Props["datapointType"] = id;
        groupAddress.Props["datapointTypeRefs"] = a.Clear ? string.Empty : a.Sub == null ? $"DPT-{a.Main}" : $"DPST-{a.Main}-{a.Sub}";
        return new SetGroupAddressDptData
        {
            Puid = groupAddress.Puid, Name = groupAddress.Name, Address = AddressText(groupAddress),
            DatapointType = id, DatapointTypeRefs = groupAddress.P("datapointTypeRefs"),
        };
    }

    private SetGroupRangeSecurityModeData SetRangeSecurity(SetGroupRangeSecurityModeArgs a)
    {
        var range = Get(a.Puid, "groupRange");
        range.Props["securityMode"] = a.SecurityMode.Trim();
        return new SetGroupRangeSecurityModeData { Puid = range.Puid, SecurityMode = range.P("securityMode") };
    }

    private MoveGroupRangesToInstallationData MoveRangesToInstallation(MoveGroupRangesToInstallationArgs a)
    {
        var ranges = GetAll(a.SourceGroupRangePuids, "groupRange");
        foreach (var range in ranges)
        {
            range.Parent = null;
            range.Address = Place(range, a.AddressAllocation, a.StartAddressOrOffset);
        }

        return new MoveGroupRangesToInstallationData
        {
            Moved = true, InstallationGroupRangesCount = Kids(null, "groupRange").Count(),
            GroupRanges = ranges.Select(r => new MovedGroupRangeData { Puid = r.Puid, Name = r.Name, Address = AddressText(r) }).ToList(),
        };
    }

    // ---- group objects, connectors, channels ----

    private Node GroupObject(string refId) =>
        _state.Nodes.FirstOrDefault(n => n.Kind == "groupObject" && n.Puid == refId)
        ?? throw new OpError(BridgeErrorCodes.NotFound, $"No group object has the ComObjectInstanceRefId '{refId}'.");

    private DetermineLinkSecurityImpactsData SecurityImpacts(DetermineLinkSecurityImpactsArgs a)
    {
        GroupObject(a.ComObjectInstanceRefId);
        var secured = GetAll(a.GroupAddressPuids, "groupAddress").Where(g => g.P("securityMode").Equals("On", StringComparison.OrdinalIgnoreCase)).ToList();
        return new DetermineLinkSecurityImpactsData
        {
            ComObjectInstanceRefId = a.ComObjectInstanceRefId,
            GroupAddressPuids = a.GroupAddressPuids,
            HasSecurityImpacts = secured.Count > 0,
            SecurityImpactsXml = secured.Count == 0 ? string.Empty
                : "<SecurityImpacts>" + string.Concat(secured.Select(g => $"<Impact GroupAddress=\"{AddressText(g)}\" SecurityMode=\"On\" />")) + "</SecurityImpacts>",
        };
    }

    private SetGroupObjectSettingsData SetGroupObject(SetGroupObjectSettingsArgs a)
    {
        var groupObject = GroupObject(a.ComObjectInstanceRefId);
        if (a.Text != null)
        {
            groupObject.Name = a.Text;
        }

        foreach (var (key, value) in new (string, object?)[]
        {
            ("priority", a.Priority?.Trim()), ("functionText", a.FunctionText), ("description", a.Description),
            ("communicationFlag", a.CommunicationFlag), ("readFlag", a.ReadFlag), ("writeFlag", a.WriteFlag),
            ("transmitFlag", a.TransmitFlag), ("updateFlag", a.UpdateFlag), ("readOnInitFlag", a.ReadOnInitFlag),
        })
        {
            Set(groupObject, key, value);
        }

        return new SetGroupObjectSettingsData
        {
            ComObjectInstanceRefId = groupObject.Puid, Priority = groupObject.P("priority") is { Length: > 0 } p ? p : "Low",
            Text = groupObject.Name, FunctionText = groupObject.P("functionText"), Description = groupObject.P("description"),
            CommunicationFlag = groupObject.Flag("communicationFlag"), ReadFlag = groupObject.Flag("readFlag"), WriteFlag = groupObject.Flag("writeFlag"),
            TransmitFlag = groupObject.Flag("transmitFlag"), UpdateFlag = groupObject.Flag("updateFlag"), ReadOnInitFlag = groupObject.Flag("readOnInitFlag"),
        };
    }

    private SetConnectorSettingsData SetConnector(SetConnectorSettingsArgs a)
    {
        var connectors = Kids(GroupObject(a.ComObjectInstanceRefId).Puid, "connector").ToList();
        var connector = connectors.FirstOrDefault(c => c.P("groupAddressPuid") == a.GroupAddressId)
            ?? throw new OpError(BridgeErrorCodes.NotFound, $"The group object is not linked to the group address '{a.GroupAddressId}'.");
        Set(connector, "send", a.Send);
        Set(connector, "acknowledge", a.Acknowledge);
        return new SetConnectorSettingsData
        {
            Send = connector.Flag("send"), Acknowledge = connector.Flag("acknowledge"), ParentCollectionConnectorCount = connectors.Count,
            ComObjectInstanceRefId = a.ComObjectInstanceRefId, GroupAddressId = a.GroupAddressId,
        };
    }

    private SetChannelDetailsData SetChannel(JsonElement a)
    {
        string? Text(string name) => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int? index = a.TryGetProperty("channelCollectionIndex", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : null;
        var device = Get(Text("puid"), "device");
        var module = Text("parentModuleInstanceId");
        // Each collection (the device's, each module's) counts its own ordinals.
        var matches = Kids(device.Puid, "channel")
            .GroupBy(c => c.P("module"))
            .SelectMany(g => g.Select((c, ordinal) => (Channel: c, Ordinal: ordinal)))
            .Where(c => (module == null || c.Channel.P("module") == module)
                && ChannelSelectionRules.Matches(c.Channel.P("module").Length > 0, c.Ordinal, c.Channel.P("channelId"), index, Text("channelId") ?? string.Empty, Text("channelSource") ?? "both"))
            .Select(c => c.Channel)
            .ToList();
        if (matches.Count != 1)
        {
            throw new OpError(matches.Count == 0 ? BridgeErrorCodes.NotFound : BridgeErrorCodes.InvalidArgs,
                matches.Count == 0 ? "No channel matches the selection." : $"{matches.Count} channels match; qualify the selection.");
        }

        var channel = matches[0];
        channel.Name = Text("name") ?? channel.Name;
        Set(channel, "description", Text("description"));
        return new SetChannelDetailsData
        {
            Puid = device.Puid, ChannelId = channel.P("channelId"), ParentModuleInstanceId = channel.P("module"),
            Name = channel.Name, Description = channel.P("description"),
        };
    }

    // ---- trades, building parts, building functions ----

    private AddTradesData AddTrades(AddTradesArgs a)
    {
        if (a.ParentTradePuid != null)
        {
            Get(a.ParentTradePuid, "trade");
        }

        var data = new AddTradesData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            data.Trades.Add(Added(New("trade", a.ParentTradePuid, Unique(a.Name ?? "New trade", Kids(a.ParentTradePuid, "trade")))));
        }

        return data;
    }

    private SetTradeDetailsData SetTrade(SetTradeDetailsArgs a)
    {
        var trade = Get(a.Puid, "trade");
        trade.Name = a.Name ?? trade.Name;
        Set(trade, "number", a.Number);
        Set(trade, "description", a.Description);
        Set(trade, "comment", a.Comment);
        Set(trade, "completionStatus", a.CompletionStatus);
        return new SetTradeDetailsData
        {
            Puid = trade.Puid, Name = trade.Name, Number = trade.P("number"), Description = trade.P("description"),
            Comment = trade.P("comment"), CompletionStatus = trade.P("completionStatus"),
        };
    }

    /// <summary>Master data is matched by its text or by its 1-based number.</summary>
    private static string Resolve(List<string> masterData, string value, string what) =>
        masterData.FirstOrDefault(m => m.Equals(value, StringComparison.OrdinalIgnoreCase))
        ?? (int.TryParse(value, out var number) && number >= 1 && number <= masterData.Count ? masterData[number - 1] : null)
        ?? throw new OpError(BridgeErrorCodes.NotFound, $"No {what} '{value}' is in the master data.");

    private SetBuildingPartDetailsData SetBuildingPart(SetBuildingPartDetailsArgs a)
    {
        var part = Get(a.Puid, "buildingPart");
        part.Name = a.Name ?? part.Name;
        Set(part, "number", a.Number);
        Set(part, "usage", string.IsNullOrEmpty(a.Usage) ? a.Usage : Resolve(_seed.SpaceUsages, a.Usage, "space usage"));
        Set(part, "description", a.Description);
        Set(part, "comment", a.Comment);
        Set(part, "completionStatus", a.CompletionStatus);
        Set(part, "currentLinePuid", string.IsNullOrEmpty(a.CurrentLinePuid) ? a.CurrentLinePuid : Get(a.CurrentLinePuid, "line").Puid);
        return new SetBuildingPartDetailsData
        {
            Puid = part.Puid, Name = part.Name, Number = part.P("number"), Usage = part.P("usage"), Description = part.P("description"),
            Comment = part.P("comment"), CompletionStatus = part.P("completionStatus"), CurrentLinePuid = part.P("currentLinePuid"),
        };
    }

    private AddBuildingFunctionsData AddBuildingFunctions(AddBuildingFunctionsArgs a)
    {
        var part = Get(a.BuildingPartPuid, "buildingPart");
        var data = new AddBuildingFunctionsData();
        for (var i = 0; i < Count(a.Count); i++)
        {
            data.BuildingFunctions.Add(Added(New("buildingFunction", part.Puid,
                Unique(a.Names?[i] ?? "New building function", Kids(part.Puid, "buildingFunction")))));
        }

        return data;
    }

    private SetBuildingFunctionData SetBuildingFunction(SetBuildingFunctionArgs a)
    {
        var function = Get(a.Puid, "buildingFunction");
        function.Name = a.Name ?? function.Name;
        Set(function, "number", a.Number);
        Set(function, "description", a.Description);
        Set(function, "comment", a.Comment);
        Set(function, "completionStatus", a.CompletionStatus);
        Set(function, "functionType", a.FunctionType == null ? null : Resolve(_seed.FunctionTypes, a.FunctionType, "function type"));
        Set(function, "defaultGroupRangePuid", string.IsNullOrEmpty(a.DefaultGroupRangePuid) ? a.DefaultGroupRangePuid : Get(a.DefaultGroupRangePuid, "groupRange").Puid);
        return new SetBuildingFunctionData
        {
            Puid = function.Puid, Name = function.Name, Number = function.P("number"), Description = function.P("description"),
            Comment = function.P("comment"), CompletionStatus = function.P("completionStatus"), FunctionType = function.P("functionType"),
            DefaultGroupRangePuid = function.P("defaultGroupRangePuid"),
        };
    }

    private GroupAddressRefInfo RefInfo(Node reference)
    {
        var target = _state.Nodes.FirstOrDefault(n => n.Kind == "groupAddress" && n.Puid == reference.P("groupAddressPuid"));
        return new GroupAddressRefInfo
        {
            Puid = reference.Puid, Role = reference.P("role"), Name = reference.Name, GroupAddressPuid = target?.Puid ?? string.Empty,
            GroupAddressName = target?.Name ?? string.Empty, GroupAddressAddress = target == null ? string.Empty : AddressText(target),
            ParentBuildingFunctionPuid = reference.Parent ?? string.Empty,
            ParentCollectionGroupAddressRefCount = Kids(reference.Parent, "groupAddressRef").Count(), MaxRoleLength = 255, MaxNameLength = 255,
        };
    }

    private LinkBuildingFunctionGaData LinkFunction(LinkBuildingFunctionGaArgs a)
    {
        var function = Get(a.BuildingFunctionPuid, "buildingFunction");
        var created = GetAll(a.GroupAddressPuids, "groupAddress").Select(g =>
        {
            var reference = New("groupAddressRef", function.Puid, g.Name);
            reference.Props["groupAddressPuid"] = g.Puid;
            return reference;
        }).ToList();
        return new LinkBuildingFunctionGaData
        {
            Linked = true, BuildingFunctionPuid = function.Puid, GroupAddressPuids = a.GroupAddressPuids, CreatedRefs = created.Select(RefInfo).ToList(),
        };
    }

    private UnlinkBuildingFunctionGaData UnlinkFunction(UnlinkBuildingFunctionGaArgs a)
    {
        var function = Get(a.BuildingFunctionPuid, "buildingFunction");
        var references = GetAll(a.GroupAddressRefPuids, "groupAddressRef");
        if (references.FirstOrDefault(r => r.Parent != function.Puid) is { } foreign)
        {
            throw new OpError(BridgeErrorCodes.NotFound, $"The ref '{foreign.Puid}' does not belong to the building function.");
        }

        references.ForEach(Remove);
        return new UnlinkBuildingFunctionGaData { Unlinked = true, BuildingFunctionPuid = function.Puid, GroupAddressRefPuids = a.GroupAddressRefPuids };
    }

    private SetGroupAddressRefData SetGroupAddressRef(SetGroupAddressRefArgs a)
    {
        var reference = Get(a.Puid, "groupAddressRef");
        reference.Name = a.Name ?? reference.Name;
        Set(reference, "role", a.Role);
        Set(reference, "groupAddressPuid", string.IsNullOrEmpty(a.GroupAddressPuid) ? a.GroupAddressPuid : Get(a.GroupAddressPuid, "groupAddress").Puid);
        return new SetGroupAddressRefData { Puid = reference.Puid, Role = reference.P("role"), Name = reference.Name, GroupAddressPuid = reference.P("groupAddressPuid") };
    }

    /// <summary>Re-parents nodes; a node never moves below itself.</summary>
    private List<Node> MoveUnder(IEnumerable<string> puids, string kind, Node target)
    {
        var nodes = GetAll(puids, kind);
        for (var up = target; ; up = _state.Nodes.First(n => n.Puid == up.Parent))
        {
            if (nodes.Contains(up))
            {
                throw new OpError(BridgeErrorCodes.ValidationFailed, $"The {kind} '{up.Name}' cannot move below itself.");
            }

            if (up.Parent == null)
            {
                break;
            }
        }

        nodes.ForEach(n => n.Parent = target.Puid);
        return nodes;
    }

    private MoveTradesData MoveTrades(MoveTradesArgs a)
    {
        var target = Get(a.TargetTradePuid, "trade");
        var trades = MoveUnder(a.SourceTradePuids, "trade", target);
        return new MoveTradesData
        {
            Moved = true, TargetTradePuid = target.Puid, TargetTradeName = target.Name, TargetTradeTradesCount = Kids(target.Puid, "trade").Count(),
            Trades = trades.Select(t => new MovedTradeData { Puid = t.Puid, Name = t.Name, Number = t.P("number"), ParentTradePuid = target.Puid, ParentTradeName = target.Name }).ToList(),
        };
    }

    private MoveBuildingPartsData MoveBuildingParts(MoveBuildingPartsArgs a)
    {
        var target = Get(a.TargetBuildingPartPuid, "buildingPart");
        var parts = MoveUnder(a.SourceBuildingPartPuids, "buildingPart", target);
        return new MoveBuildingPartsData
        {
            Moved = true, TargetBuildingPartPuid = target.Puid, TargetBuildingPartName = target.Name,
            TargetBuildingPartBuildingPartsCount = Kids(target.Puid, "buildingPart").Count(),
            BuildingParts = parts.Select(p => new MovedBuildingPartData
            {
                Puid = p.Puid, Name = p.Name, Number = p.P("number"), ParentBuildingPartPuid = target.Puid,
                ParentBuildingPartName = target.Name, BuildingPartsCount = Kids(p.Puid, "buildingPart").Count(),
            }).ToList(),
        };
    }

    private MoveBuildingFunctionsData MoveBuildingFunctions(MoveBuildingFunctionsArgs a)
    {
        var target = Get(a.TargetBuildingPartPuid, "buildingPart");
        var functions = MoveUnder(a.SourceBuildingFunctionPuids, "buildingFunction", target);
        return new MoveBuildingFunctionsData
        {
            Moved = true, TargetBuildingPartPuid = target.Puid, TargetBuildingPartName = target.Name,
            TargetBuildingPartBuildingFunctionsCount = Kids(target.Puid, "buildingFunction").Count(),
            BuildingFunctions = functions.Select(f => new MovedBuildingFunctionData { Puid = f.Puid, Name = f.Name, Number = f.P("number"), ParentBuildingPartPuid = target.Puid, ParentBuildingPartName = target.Name }).ToList(),
        };
    }

    // ---- project and installation ----

    private SetProjectInfoData SetProjectInfo(SetProjectInfoArgs a)
    {
        var info = _state.Info;
        foreach (var (key, value) in new (string, object?)[]
        {
            ("name", a.Name), ("comment", a.Comment), ("completionStatus", a.CompletionStatus), ("contractNumber", a.ContractNumber),
            ("projectType", a.ProjectType), ("projectStart", a.ProjectStart?.ToString("O")), ("projectEnd", a.ProjectEnd?.ToString("O")),
            ("projectId", a.ProjectId), ("projectNumber", a.ProjectNumber), ("hide16BitGroupsFromLegacyPlugins", a.Hide16BitGroupsFromLegacyPlugins),
        })
        {
            if (value != null)
            {
                info[key] = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
            }
        }

        string I(string key) => info.GetValueOrDefault(key) ?? string.Empty;
        DateTime When(string key) => I(key).Length > 0 ? DateTime.Parse(I(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : default;
        return new SetProjectInfoData
        {
            Name = I("name"), Comment = I("comment"), CompletionStatus = I("completionStatus"), ContractNumber = I("contractNumber"),
            ProjectType = I("projectType"), ProjectStart = When("projectStart"), ProjectEnd = When("projectEnd"),
            ProjectId = int.TryParse(I("projectId"), out var id) ? id : 0, ProjectNumber = I("projectNumber"),
            Hide16BitGroupsFromLegacyPlugins = I("hide16BitGroupsFromLegacyPlugins") == "true",
        };
    }

    private SetInstallationData SetInstallation(SetInstallationArgs a)
    {
        var installation = _state.Installation;
        if (a.Name != null)
        {
            installation["name"] = a.Name;
        }

        if (a.MulticastTtl != null)
        {
            installation["multicastTtl"] = a.MulticastTtl.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (a.FallbackConnection != null)
        {
            installation["fallbackConnection"] = a.FallbackConnection;
        }

        if (a.CurrentLinePuid != null)
        {
            installation["currentLinePuid"] = Get(a.CurrentLinePuid, "line").Puid;
        }

        return new SetInstallationData
        {
            Name = installation.GetValueOrDefault("name") ?? string.Empty,
            MulticastTtl = int.Parse(installation.GetValueOrDefault("multicastTtl") ?? "16", CultureInfo.InvariantCulture),
            FallbackConnection = installation.GetValueOrDefault("fallbackConnection"),
            // The current-line getter is deprecated, so only this call's assignment is echoed.
            CurrentLinePuid = a.CurrentLinePuid,
        };
    }
}
