/*
 * Request and reply shapes for adding devices. The argument object carries the catalog selection,
 * optional placement targets and numbering options. The reply wraps a list with one entry per
 * device, each giving a Puid, a name and an optional individual address.
 */
using System.Collections.Generic;

namespace EtsMcp.BridgeContract;

public sealed class AddDeviceArgs
{
    public string Manufacturer { get; set; } = string.Empty;
    public string CatalogItem { get; set; } = string.Empty;
    public string? LinePuid { get; set; }
    public string? SegmentPuid { get; set; }
    public string? BuildingPartPuid { get; set; }
    public string? TradePuid { get; set; }
    /// <summary>
    /// Defaults to one device when the caller leaves it unset.
    /// </summary>
    public int Count { get; set; } = 1;
    public string AddressAllocation { get; set; } = "Append";
    public bool? UseProductHardware2Program { get; set; }
    public string? Source { get; set; }
    public int StartAddressOrOffset { get; set; }
    public string? ApplicationVersion { get; set; }
}

public sealed class AddedDeviceInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? IndividualAddress { get; set; }
}

public sealed class AddDeviceData
{
    public List<AddedDeviceInfo> Devices { get; set; } = new();
}
