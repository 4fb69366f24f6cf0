/*
 * Reply shape for the topology tree, nested from area to line to segment. Each level carries its
 * Puid, name, descriptive text and counts, and may attach metadata. Optional limits and metadata
 * drop out of the JSON when null, while lists start empty, so walking Areas, Lines and Segments
 * needs no null checks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

public sealed class TopologyLineInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string LineAddress { get; set; } = string.Empty;
    public string MediumType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string CompletionStatus { get; set; } = string.Empty;
    public string RoutingMulticastAddress { get; set; } = string.Empty;
    public string AreaPuid { get; set; } = string.Empty;
    public string ParentPuid { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    /// <summary>
    /// A ushort, so a set limit lies between 0 and 65535; null means none was supplied.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaximumAllowedSegments { get; set; }

    /// <summary>
    /// Unsigned 64-bit, unlike the int counts that follow.
    /// </summary>
    public ulong DomainAddress { get; set; }
    public int MulticastTtl { get; set; }
    public int DeviceCount { get; set; }
    public int AllDevicesInLineCount { get; set; }
    public int MaxNameLength { get; set; }
    public int ParentCollectionLineCount { get; set; }
    public int AdditionalGroupAddressesCount { get; set; }

    /// <summary>
    /// A nullable list of 16-bit values kept next to a separate plain count. Nothing here keeps
    /// AdditionalGroupAddressesCount equal to the list length, and the list is omitted when null
    /// while the count is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ushort>? AdditionalGroupAddresses { get; set; }
    public List<TopologySegmentInfo> Segments { get; set; } = new();
}

public sealed class TopologySegmentInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string MediumType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string CompletionStatus { get; set; } = string.Empty;
    public string ParentPuid { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    /// <summary>
    /// Plain int, so it defaults to 0 when not set.
    /// </summary>
    public int Number { get; set; }
    public ulong DomainAddress { get; set; }
    public int DeviceCount { get; set; }
    public int MaxNameLength { get; set; }
    public int ParentCollectionSegmentCount { get; set; }
    public int AdditionalGroupAddressesCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ushort>? AdditionalGroupAddresses { get; set; }
}

public sealed class TopologyAreaInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string CompletionStatus { get; set; } = string.Empty;
    public string Parent { get; set; } = string.Empty;
    /// <summary>
    /// Lines sits among the string members and starts empty; only the metadata and the two line
    /// limits are omitted when null.
    /// </summary>
    public List<TopologyLineInfo> Lines { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaximumAllowedLines { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaximumLines { get; set; }

    public int AllDevicesInAreaCount { get; set; }
    public int MaxNameLength { get; set; }
    public int ParentCollectionAreaCount { get; set; }
}

public sealed class TopologyListData
{
    public List<TopologyAreaInfo> Areas { get; set; } = new();

    /// <summary>
    /// An optional limit on the number of areas, left out of the output when null, while Areas
    /// itself starts as an empty list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaximumAreas { get; set; }
}
