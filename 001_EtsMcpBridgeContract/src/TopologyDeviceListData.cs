/*
 * Reply shape for listing a device's group objects, together with its channels, module instances
 * and, optionally, folders. The request can narrow the listing by channel, by parent module
 * instance or to active items. Nullable members tagged WhenWritingNull drop out of the JSON when
 * unset, so compact replies omit metadata and reference lists while the main lists start empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

/// <summary>
/// One channel of a device. Its string identity fields start empty, while the metadata, context,
/// length limit and reference lists are optional and omitted when null.
/// </summary>
public sealed class DeviceChannelInfo
{
    public string ApplicationProgramChannelId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string ParentModuleInstanceId { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Context { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaxNameLength { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DevicePuid { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentCollectionChannelInstanceCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SdkObjectReferenceData>? ActiveComObjectInstances { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkObjectReferenceData? ParentTreeElement { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SdkObjectReferenceData>? ChildGroupTreeElements { get; set; }

    /// <summary>
    /// Plain bool, so it defaults to false when not set.
    /// </summary>
    public bool IsActive { get; set; }
}

/// <summary>
/// One module instance of a device. The counts below are plain ints that default to 0, so a zero
/// cannot be told apart from a count that was never filled.
/// </summary>
public sealed class DeviceModuleInstanceInfo
{
    public string Puid { get; set; } = string.Empty;
    public string ModuleDefId { get; set; } = string.Empty;
    public string SubModuleDefId { get; set; } = string.Empty;
    public string ModuleId { get; set; } = string.Empty;
    public string SubModuleId { get; set; } = string.Empty;
    public string ModuleDef { get; set; } = string.Empty;
    public string DevicePuid { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    public int ParentCollectionModuleInstanceCount { get; set; }
    public int ModuleArgumentCount { get; set; }
    public int ComObjectInstanceRefCount { get; set; }
    public int ParameterInstanceRefCount { get; set; }
    public int ChannelInstanceCount { get; set; }
    public int ActiveComObjectInstanceRefCount { get; set; }
    public int ActiveParameterInstanceRefCount { get; set; }
    public int ActiveChannelInstanceCount { get; set; }
    public int ActiveChannelIndependentComObjectInstanceCount { get; set; }

    /// <summary>
    /// The only list here that may be null; it is left out of the output when null, while the
    /// counts are still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ModuleArgumentData>? ModuleArguments { get; set; }
}

/// <summary>
/// Argument of a module instance, as sent over the bridge.
/// </summary>
public sealed class ModuleArgumentData
{
}

public sealed class DeviceGroupObjectListData
{
    public string Puid { get; set; } = string.Empty;
    public List<DeviceGroupObjectInfo> GroupObjects { get; set; } = new();
    public List<DeviceChannelInfo> Channels { get; set; } = new();
    public List<DeviceModuleInstanceInfo> Modules { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FolderData>? Folders { get; set; }
}

/// <summary>
/// The three filters are nullable, so each can be omitted, and ActiveOnly as a bool? separates an
/// unset filter from an explicit false.
/// </summary>
public sealed class ListDeviceGroupObjectsArgs
{
    public string Puid { get; set; } = string.Empty;
    public string? ChannelId { get; set; }
    public string? ParentModuleInstanceId { get; set; }
    public bool? ActiveOnly { get; set; }
}
