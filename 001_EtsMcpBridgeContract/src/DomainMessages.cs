/*
 * Defines the payload shapes sent across the bridge: small argument types for requests and larger
 * data types for replies, all plain settable properties that System.Text.Json can read and write.
 * Devices, group addresses and com-object references share surface base classes, so list, detail
 * and connector views carry the same fields and add only what differs. Strings and lists start
 * non-null, and nullable members marked WhenWritingNull vanish from the JSON when unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

/// <summary>
/// A missing puid field leaves the empty-string default rather than null.
/// </summary>
public sealed class PuidArgs
{
    public string Puid { get; set; } = string.Empty;
}

/// <summary>
/// Members without an ignore attribute are always written, so an unset DateTime goes out as
/// DateTime.MinValue and an unset count as 0, which a reader cannot tell from a real zero.
/// </summary>
public sealed class ProjectInfoData
{
    public string ProjectName { get; set; } = string.Empty;
    public string ProjectGuid { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string CompletionStatus { get; set; } = string.Empty;
    public string ContractNumber { get; set; } = string.Empty;
    public string ProjectType { get; set; } = string.Empty;
    public string ProjectNumber { get; set; } = string.Empty;
    public string GroupAddressStyle { get; set; } = string.Empty;
    public string CodePage { get; set; } = string.Empty;
    public string ProjectTracingLevel { get; set; } = string.Empty;
    public string Parent { get; set; } = string.Empty;
    public int DeviceCount { get; set; }
    public int GroupAddressCount { get; set; }
    public bool IsPasswordProtected { get; set; }
    public bool CanUndo { get; set; }
    public bool CanRedo { get; set; }
    public int UndoMarkersCount { get; set; }
    public int RedoMarkersCount { get; set; }
    public DateTime ProjectStart { get; set; }
    public DateTime ProjectEnd { get; set; }
    public int ProjectId { get; set; }
    public bool Hide16BitGroupsFromLegacyPlugins { get; set; }
    /// <summary>
    /// Both marker lists start empty, so a missing JSON array reads as an empty list; an explicit
    /// JSON null still sets null.
    /// </summary>
    public List<UndoMarkerData> UndoMarkers { get; set; } = new();
    public List<UndoMarkerData> RedoMarkers { get; set; } = new();
    public DateTime ImportDate { get; set; }
    public DateTime LastModified { get; set; }
    public uint MaxNameLength { get; set; }
    /// <summary>
    /// Omitted when null, so an absent metadata field reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }
    /// <summary>
    /// Starts as a fresh InstallationInfoData, so it is written as a nested object even when never
    /// filled.
    /// </summary>
    public InstallationInfoData DefaultInstallation { get; set; } = new();
    public int ParentCollectionProjectCount { get; set; }
    public int InstallationsCount { get; set; }
    public int AddinDataCount { get; set; }
    public int DeviceCertificatesCount { get; set; }
    public int ProjectHistoriesCount { get; set; }
    public int ProjectTracesCount { get; set; }
    public int ToDoItemsCount { get; set; }
    public int TagsCount { get; set; }
    public int UserFilesCount { get; set; }
}

/// <summary>
/// IoTInstallationId is a ulong written as a JSON number; values above 2^53 lose precision in
/// readers that parse numbers as doubles.
/// </summary>
public sealed class InstallationInfoData
{
    public int InstallationId { get; set; }
    public ulong IoTInstallationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string BcuKey { get; set; } = string.Empty;
    public string FallbackConnection { get; set; } = string.Empty;
    public string RoutingMulticastAddress { get; set; } = string.Empty;
    public string IpRoutingBackboneSecurity { get; set; } = string.Empty;
    public string IpRoutingBackboneKey { get; set; } = string.Empty;
    public int MulticastTtl { get; set; }
    public int IpRoutingLatencyTolerance { get; set; }
    public string CompletionStatus { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    public string Parent { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }
    public int ParentCollectionInstallationCount { get; set; }
    public int AllDevicesCount { get; set; }
    public int AllGroupAddressesCount { get; set; }
    public int AllGroupRangesCount { get; set; }
    public int AreasCount { get; set; }
    public int GroupRangesCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaximumAreas { get; set; }
    public int BuildingsCount { get; set; }
    public int TradesCount { get; set; }
    public int UnassignedDevicesCount { get; set; }
    public int SplitInfosCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SplitInfoData>? SplitInfos { get; set; }
}

/// <summary>
/// Timestamp is written as ISO 8601 text by System.Text.Json.
/// </summary>
public sealed class UndoMarkerData
{
    public DateTime Timestamp { get; set; }
    public string Description { get; set; } = string.Empty;
}

public sealed class ExportSemanticDataArgs
{
    public string FileName { get; set; } = string.Empty;
}

/// <summary>
/// The reply carries its own FileName plus a Format string whose values this shape does not
/// constrain.
/// </summary>
public sealed class ExportSemanticDataData
{
    public string FileName { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
}

public sealed class ExportProjectArgs
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable here, so a request can leave the choice unset and it is written as JSON null; the
    /// reply's IncludeCatalog is a plain bool that is always present.
    /// </summary>
    public bool? IncludeCatalog { get; set; }
}

public sealed class ExportProjectData
{
    public string FileName { get; set; } = string.Empty;
    public bool IncludeCatalog { get; set; }
    public bool Exported { get; set; }
}

public sealed class ReadHostFileArgs
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Null when no limit is given; written as JSON null because no ignore attribute applies.
    /// </summary>
    public int? MaxLength { get; set; }
}

/// <summary>
/// TotalBytes is a long but BytesRead an int, so only TotalBytes can hold a count above
/// int.MaxValue.
/// </summary>
public sealed class ReadHostFileData
{
    public string Content { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public int BytesRead { get; set; }
    public bool Truncated { get; set; }
}

/// <summary>
/// Shared device fields for DeviceInfo and DeviceDetailsData, which differ only in how
/// IndividualAddress is typed. Many values, including DownloadCounter, LastDownload and
/// LastModified, travel as preformatted strings rather than numbers or DateTime.
/// </summary>
public class DeviceSurfaceData
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string Line { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string DownloadCounter { get; set; } = string.Empty;
    public string LastDownload { get; set; } = string.Empty;
    public string LastModified { get; set; } = string.Empty;
    public bool ApplicationProgramLoaded { get; set; }
    public bool CommunicationPartLoaded { get; set; }
    public bool IndividualAddressLoaded { get; set; }
    public bool ParametersLoaded { get; set; }
    public bool MediumConfigLoaded { get; set; }
    public bool IsToolKeyLoaded { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }
    public string Address { get; set; } = string.Empty;
    public string CompletionStatus { get; set; } = string.Empty;
    public bool Broken { get; set; }
    public bool IsBrokenForEditing { get; set; }
    public bool LockedForEditing { get; set; }
    public bool IsLockedForEditing { get; set; }
    public bool IsCoupler { get; set; }
    public bool IsPlRepeater { get; set; }
    public bool IsRfRuntimeUnidirectional { get; set; }
    public bool IsRFRetransmitter { get; set; }
    public bool IsReadySlowResender { get; set; }
    public string RfTxCapabilities { get; set; } = string.Empty;
    public string RfRxCapabilities { get; set; } = string.Empty;
    public string UnicastBroadcastBlocking { get; set; } = string.Empty;
    /// <summary>
    /// A bool on devices, while GroupAddressSurfaceData and GroupRangeInfo carry SecurityMode as a
    /// string.
    /// </summary>
    public bool DeviceSecurityMode { get; set; }
    public bool IsSecureEnabled { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
    public string DeviceAuthenticationCode { get; set; } = string.Empty;
    public string DeviceAuthenticationCodeHash { get; set; } = string.Empty;
    public string LoadedDeviceAuthenticationCodeHash { get; set; } = string.Empty;
    public string DeviceManagementPassword { get; set; } = string.Empty;
    public string DeviceManagementPasswordHash { get; set; } = string.Empty;
    public string LoadedDeviceManagementPasswordHash { get; set; } = string.Empty;
    public string ToolKey { get; set; } = string.Empty;
    public string LoadedToolKey { get; set; } = string.Empty;
    /// <summary>
    /// A flat string on devices; group addresses carry a structured IoTOscoreInformationInfo under
    /// the same name.
    /// </summary>
    public string IoTOscoreInformation { get; set; } = string.Empty;
    public string SequenceNumber { get; set; } = string.Empty;
    public string SequenceNumberTimestamp { get; set; } = string.Empty;
    public string MaxAddresses { get; set; } = string.Empty;
    public string MaxAssociations { get; set; } = string.Empty;
    public string MaxRoutingApduLength { get; set; } = string.Empty;
    public string LastUsedApduLength { get; set; } = string.Empty;
    public string ReadMaxApduLength { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    public string InstallationHints { get; set; } = string.Empty;
    public string PersistedUniqueIdentifier { get; set; } = string.Empty;
    public bool HasEtsLegacyPlugins { get; set; }
    public bool HasPropertyPages { get; set; }
    public bool HasContextMenuItems { get; set; }
    public bool HasParameterDialog { get; set; }
    public bool HasTransferParametersImplementation { get; set; }
    public int ComObjectCount { get; set; }
    public int ParameterCount { get; set; }
    public int ModuleInstanceCount { get; set; }
    public int ModuleComObjectCount { get; set; }
    public int ModuleParameterCount { get; set; }
    public int ActiveComObjectInstanceRefCount { get; set; }
    public int ActiveParameterInstanceRefCount { get; set; }
    public int ChannelInstanceCount { get; set; }
    public int ActiveChannelInstanceCount { get; set; }
    public int ActiveChannelIndependentComObjectInstanceCount { get; set; }
    public bool HasIndividualAddress { get; set; }
    public bool HasActiveCommunicationObjects { get; set; }
    public string Hardware2Program { get; set; } = string.Empty;
    public string CatalogItem { get; set; } = string.Empty;
    public string Installation { get; set; } = string.Empty;
    public string Parent { get; set; } = string.Empty;
    public string Segment { get; set; } = string.Empty;
    public string Building { get; set; } = string.Empty;
    public string Trade { get; set; } = string.Empty;
    public string BusInterface { get; set; } = string.Empty;
    public int BusInterfaceCount { get; set; }
    public int AdditionalAddressInfoCount { get; set; }
    public int BinaryDataCount { get; set; }
    public string IpConfig { get; set; } = string.Empty;
    public int RfFastAckSlotCount { get; set; }
    public int ParentCollectionDeviceCount { get; set; }
    public int AdditionalAddressCount { get; set; }
    public bool IsSecurityUsed { get; set; }
}

/// <summary>
/// IndividualAddress is nullable with no ignore attribute, so an unset value is written as null,
/// unlike DeviceDetailsData.
/// </summary>
public sealed class DeviceInfo : DeviceSurfaceData
{
    public string? IndividualAddress { get; set; }
}

/// <summary>
/// Wraps the devices in an object property rather than sending a bare JSON array.
/// </summary>
public sealed class DeviceListData
{
    public List<DeviceInfo> Devices { get; set; } = new();
}

/// <summary>
/// Adds the item's own Puid, which the base class lacks; it has only ParentPuid and
/// ParentRangePuid.
/// </summary>
public sealed class GroupAddressInfo : GroupAddressSurfaceData
{
    public string Puid { get; set; } = string.Empty;
}

/// <summary>
/// Each algorithm appears both as a numeric code and as a name string.
/// </summary>
public sealed class IoTOscoreInformationInfo
{
    public string KeyDerivationFunctionName { get; set; } = string.Empty;
    public int KeyDerivationFunction { get; set; }
    public string AeadAlgorithmName { get; set; } = string.Empty;
    public int AeadAlgorithm { get; set; }
    public string KeyIdentifier { get; set; } = string.Empty;
    public string MasterSalt { get; set; } = string.Empty;
    public int ContextIdsCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<ushort, byte[]>? ContextIds { get; set; }
    public string ContextId { get; set; } = string.Empty;
}

/// <summary>
/// Address carries the text form and RawAddress the int form as separate fields, so whichever side
/// fills them must keep them consistent.
/// </summary>
public class GroupAddressSurfaceData
{
    public string Address { get; set; } = string.Empty;
    public int RawAddress { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AddressValueNumeric { get; set; } = string.Empty;
    public int SubGroupAddress { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string DatapointType { get; set; } = string.Empty;
    public bool Central { get; set; }
    public bool Global { get; set; }
    public bool IsConnected { get; set; }
    public string SecurityMode { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }
    public int ParentCollectionGroupAddressCount { get; set; }
    public string ObjectSize { get; set; } = string.Empty;
    public int ConnectorCount { get; set; }
    public int BusInterfaceCount { get; set; }
    public uint MaxNameLength { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IoTOscoreInformationInfo? IoTOscoreInformation { get; set; }
    public string ParentRangePuid { get; set; } = string.Empty;
    public string ParentPuid { get; set; } = string.Empty;
    public string DatapointTypeRefs { get; set; } = string.Empty;
}

/// <summary>
/// Addresses and ranges travel as two separate lists; ranges nest further through
/// GroupRangeInfo.Ranges while addresses stay flat.
/// </summary>
public sealed class GroupAddressListData
{
    public List<GroupAddressInfo> GroupAddresses { get; set; } = new();
    public List<GroupRangeInfo> Ranges { get; set; } = new();
}

/// <summary>
/// Ranges holds child ranges of the same type, so the JSON can nest. Each level adds an object and
/// an array to the depth, and System.Text.Json's default limit of 64 caps how deep the tree can be
/// read or written.
/// </summary>
public sealed class GroupRangeInfo
{
    public string Puid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int RangeStart { get; set; }
    public int RangeEnd { get; set; }
    public string Type { get; set; } = string.Empty;
    public string SecurityMode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string ParentRangePuid { get; set; } = string.Empty;
    public string ParentPuid { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }
    public int ParentCollectionGroupRangeCount { get; set; }
    public int GroupAddressCount { get; set; }
    public int AllGroupAddressesInRangeCount { get; set; }
    public int MaxMainGroups { get; set; }
    public int MaxMiddleGroupsInMainGroup { get; set; }
    public uint MaxNameLength { get; set; }
    public List<GroupRangeInfo> Ranges { get; set; } = new();
}

/// <summary>
/// IndividualAddress defaults to an empty string, so an unset value is written as "" rather than
/// null.
/// </summary>
public sealed class DeviceDetailsData : DeviceSurfaceData
{
    public string IndividualAddress { get; set; } = string.Empty;
}

/// <summary>
/// Value, DefaultValue, MinValue and MaxValue are JsonElement?, so one property can hold a number,
/// string, boolean or other JSON kind as sent. They have no ignore attribute, so null goes out as
/// JSON null and a JSON null reads back as null.
/// </summary>
public sealed class DeviceParameterInfo
{
    public string Id { get; set; } = string.Empty;
    public string InternalName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public JsonElement? Value { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public string ParentModuleInstanceId { get; set; } = string.Empty;
    public string ParameterRef { get; set; } = string.Empty;
    public string UniqueId { get; set; } = string.Empty;
    public string DevicePuid { get; set; } = string.Empty;
    public JsonElement? DefaultValue { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    /// <summary>
    /// Optional and dropped from the JSON when null, unlike the JsonElement bounds below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParameterTypeKind { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? RawMaxSize { get; set; }
    public JsonElement? MinValue { get; set; }
    public JsonElement? MaxValue { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ParameterValueOption>? ValidValues { get; set; }
}

/// <summary>
/// Value is a long. BinaryValue is written as base64 when set, and both DisplayOrder and
/// BinaryValue disappear from the JSON when null.
/// </summary>
public sealed class ParameterValueOption
{
    public string Text { get; set; } = string.Empty;
    public long Value { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DisplayOrder { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[]? BinaryValue { get; set; }
}

/// <summary>
/// Parameters and module instances come as two flat lists, tagged with the Puid they were listed
/// for.
/// </summary>
public sealed class DeviceParameterListData
{
    public string Puid { get; set; } = string.Empty;
    public List<DeviceParameterInfo> Parameters { get; set; } = new();
    public List<DeviceModuleInstanceInfo> Modules { get; set; } = new();
}

/// <summary>
/// Each optional filter is nullable with no ignore attribute, so an unset filter is written as JSON
/// null and a missing field reads back as null.
/// </summary>
public sealed class ListDeviceParametersArgs
{
    public string Puid { get; set; } = string.Empty;
    public string? NameContains { get; set; }
    public string? ParentModuleInstanceId { get; set; }
    public bool? ActiveOnly { get; set; }
    public bool? IncludeValidValues { get; set; }
}

/// <summary>
/// Send and Acknowledge are plain bools that are always written, false when unset.
/// </summary>
public sealed class GroupObjectLinkInfo
{
    public string Id { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Send { get; set; }
    public bool Acknowledge { get; set; }
    public int ParentCollectionConnectorCount { get; set; }
}

/// <summary>
/// Shared com-object fields for DeviceGroupObjectInfo and GroupAddressConnectorInfo. Number is a
/// long, the six flags are separate bools rather than one packed value, and ObjectSize and
/// DatapointTypes are strings.
/// </summary>
public class ComObjectRefSurfaceData
{
    public string Name { get; set; } = string.Empty;
    public string FunctionText { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public long Number { get; set; }
    public string Priority { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool CommunicationFlag { get; set; }
    public bool ReadFlag { get; set; }
    public bool WriteFlag { get; set; }
    public bool TransmitFlag { get; set; }
    public bool UpdateFlag { get; set; }
    public bool ReadOnInitFlag { get; set; }
    public string ObjectSize { get; set; } = string.Empty;
    public string DatapointTypes { get; set; } = string.Empty;
    public string ComObjectSecurity { get; set; } = string.Empty;
    public string ComObjectRef { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    public string SendingConnector { get; set; } = string.Empty;
    public string ParentTreeElement { get; set; } = string.Empty;
    public int ChildGroupTreeElementCount { get; set; }
    public string ChannelId { get; set; } = string.Empty;
    public string ParentModuleInstanceId { get; set; } = string.Empty;
    public string DevicePuid { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }
}

/// <summary>
/// A device-side view of one com object: its Id plus each linked group address as a
/// GroupObjectLinkInfo.
/// </summary>
public sealed class DeviceGroupObjectInfo : ComObjectRefSurfaceData
{
    public string Id { get; set; } = string.Empty;
    public List<GroupObjectLinkInfo> LinkedGroupAddresses { get; set; } = new();
}

/// <summary>
/// A group-address-side view of one com object. It adds the device name and individual address,
/// plus the same Send, Acknowledge and count fields as GroupObjectLinkInfo.
/// </summary>
public sealed class GroupAddressConnectorInfo : ComObjectRefSurfaceData
{
    public string ComObjectInstanceRefId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceIndividualAddress { get; set; } = string.Empty;
    public bool Send { get; set; }
    public bool Acknowledge { get; set; }
    public int ParentCollectionConnectorCount { get; set; }
}

/// <summary>
/// Holds one group address's surface fields, its own Puid and its connectors.
/// </summary>
public sealed class GroupAddressConnectorListData : GroupAddressSurfaceData
{
    public string Puid { get; set; } = string.Empty;
    public List<GroupAddressConnectorInfo> Connectors { get; set; } = new();
}
