/*
 * Argument and reply shapes for operations that change the project: firmware update, product data
 * import and internalizing, deleting, copying and adding topology items. Operations mostly pair an
 * Args class with a Data class. Copy replies reuse AddedDeviceInfo and AddedObjectInfo, and delete
 * replies reuse DeletedObjectInfo. Lists and non-nullable strings start empty rather than null.
 */
using System.Collections.Generic;

namespace EtsMcp.BridgeContract;

public sealed class StartFirmwareUpdateArgs
{
    public string Puid { get; set; } = string.Empty;
    public string UpdatePackage { get; set; } = string.Empty;
}

public sealed class StartFirmwareUpdateData
{
    public bool Started { get; set; }
    /// <summary>
    /// Nullable, so a reply can omit the cursor; with no ignore condition, a null is still written
    /// under default serializer options.
    /// </summary>
    public string? ObservationCursor { get; set; }
}

public sealed class ImportProductDataArgs
{
    public List<string> FileNames { get; set; } = new();
}

public sealed class ImportProductDataData
{
    public bool Imported { get; set; }
    public int FileCount { get; set; }
}

public sealed class InternalizeProductDataArgs
{
    public string Manufacturer { get; set; } = string.Empty;
    public string CatalogItem { get; set; } = string.Empty;
}

public sealed class InternalizeProductDataData
{
    public string Manufacturer { get; set; } = string.Empty;
    public string CatalogItem { get; set; } = string.Empty;
    public string? CatalogItemId { get; set; }
    /// <summary>
    /// The nullable bool keeps three states: true, false, or unknown when left null.
    /// </summary>
    public bool? AvailableLocally { get; set; }
}

public sealed class DeleteDevicesArgs
{
    public List<string> DevicePuids { get; set; } = new();
}

public sealed class DeletedObjectInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public sealed class DeleteDevicesData
{
    public List<DeletedObjectInfo> Devices { get; set; } = new();
}

public sealed class DeleteObjectData
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public sealed class DeleteObjectsArgs
{
    public List<string> Puids { get; set; } = new();
}

public sealed class DeleteObjectsData
{
    public List<DeletedObjectInfo> Objects { get; set; } = new();
}

public sealed class CopyDevicesArgs
{
    public List<string> DevicePuids { get; set; } = new();
    /// <summary>
    /// Defaults to one copy when not supplied.
    /// </summary>
    public int CopyCount { get; set; } = 1;
    public string? TargetLinePuid { get; set; }
    public string? TargetSegmentPuid { get; set; }
    public string? TargetBuildingPartPuid { get; set; }
    public string? TargetTradePuid { get; set; }
    /// <summary>
    /// Unlike AddDeviceArgs, which defaults its allocation to a value, this is nullable and starts
    /// null, and StartAddressOrOffset defaults to 0.
    /// </summary>
    public string? AddressAllocation { get; set; }
    public int StartAddressOrOffset { get; set; }
    /// <summary>
    /// The strategy members are nullable, so each can be left unset independently of the address
    /// allocation fields above.
    /// </summary>
    public string? GroupAddressStrategy { get; set; }
    public string? StrategyRangePuid { get; set; }
    public int? StrategyStartAddressOrOffset { get; set; }
    public int? StrategyOffset { get; set; }
}

public sealed class CopyDevicesData
{
    public List<AddedDeviceInfo> Devices { get; set; } = new();
}

public sealed class CopyObjectsArgs
{
    public List<string> Puids { get; set; } = new();
    public int CopyCount { get; set; } = 1;
    public string? AddressAllocation { get; set; }
    public int StartAddressOrOffset { get; set; }
    public string? GroupAddressStrategy { get; set; }
    public string? StrategyRangePuid { get; set; }
    public int? StrategyStartAddressOrOffset { get; set; }
    public int? StrategyOffset { get; set; }
}

public sealed class CopyObjectsData
{
    public List<AddedObjectInfo> Objects { get; set; } = new();
}

/// <summary>
/// Count defaults to one, and Name and AddressAllocation may be left null.
/// </summary>
public sealed class AddAreaArgs
{
    public int Count { get; set; } = 1;
    public string? Name { get; set; }
    public string? AddressAllocation { get; set; }
    public int StartAddressOrOffset { get; set; }
}

public sealed class AddedObjectInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
}
