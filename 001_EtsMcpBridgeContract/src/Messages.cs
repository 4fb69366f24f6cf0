/*
 * Plain property bags for System.Text.Json: no member here holds logic, so all behaviour comes
 * from property initializers, nullability and two kinds of attribute. The types pair up by name,
 * with an Args class for each request input and a Data class for each result. Several small types
 * are shared across results: DevicePlacementInfo, AdditionalDeviceAddressInfoData,
 * BusInterfaceConnectorInfoData, DeviceCertificateInfoData and DownloadEventData, and
 * ResourceLocationData is embedded in requests. When a JSON field is absent on deserialization the
 * initializer value stays, so each default below is also the value a caller gets by leaving that
 * field out.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

/// <summary>
/// The parent puid is nullable, so a request without it deserializes as null rather than as an
/// empty string.
/// </summary>
public sealed class AddTradesArgs
{
    public string? ParentTradePuid { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Because the initializer stays when the field is missing, {"name":"X"} yields Count 1. An
    /// explicit 0 or a negative number is kept as sent, since nothing here checks the range.
    /// </summary>
    public int Count { get; set; } = 1;
}

public sealed class AddTradesData
{
    public List<AddedObjectInfo> Trades { get; set; } = new();
}

public sealed class AddBuildingPartArgs
{
    public string? ParentBuildingPartPuid { get; set; }

    /// <summary>
    /// This is non-nullable with an empty default, so an omitted type arrives as "" and code
    /// reading it has to test for empty, not for null.
    /// </summary>
    public string BuildingPartType { get; set; } = string.Empty;

    public string? Name { get; set; }

    public string? SpaceUsage { get; set; }

    public int Count { get; set; } = 1;
}

public sealed class AddBuildingPartsData
{
    public List<AddedObjectInfo> BuildingParts { get; set; } = new();
}

/// <summary>
/// Used in the device lists of the assign, unassign and move results. All strings start empty, so
/// an entry filled only in part still serializes every field as a string.
/// </summary>
public sealed class DevicePlacementInfo
{
    public string Puid { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Line { get; set; } = string.Empty;

    public string Segment { get; set; } = string.Empty;

    public string TradePuid { get; set; } = string.Empty;

    public string TradeName { get; set; } = string.Empty;

    public string BuildingPartPuid { get; set; } = string.Empty;

    public string BuildingPartName { get; set; } = string.Empty;
}

/// <summary>
/// Both target identifiers are nullable while the device list defaults to empty. A request can
/// therefore name either target alone, and a missing device list reads as [] rather than null.
/// </summary>
public sealed class DevicePlacementArgs
{
    public string? TradePuid { get; set; }

    public string? BuildingPartPuid { get; set; }

    public List<string> DevicePuids { get; set; } = new();
}

public sealed class AssignDevicePlacementData
{
    public bool Linked { get; set; }

    public string TradePuid { get; set; } = string.Empty;

    public string TradeName { get; set; } = string.Empty;

    public string BuildingPartPuid { get; set; } = string.Empty;

    public string BuildingPartName { get; set; } = string.Empty;

    public List<DevicePlacementInfo> Devices { get; set; } = new();
}

/// <summary>
/// Same shape as AssignDevicePlacementData apart from the name of the boolean flag.
/// </summary>
public sealed class UnassignDevicePlacementData
{
    public bool Unlinked { get; set; }

    public string TradePuid { get; set; } = string.Empty;

    public string TradeName { get; set; } = string.Empty;

    public string BuildingPartPuid { get; set; } = string.Empty;

    public string BuildingPartName { get; set; } = string.Empty;

    public List<DevicePlacementInfo> Devices { get; set; } = new();
}

public sealed class MoveDevicesToUnassignedArgs
{
    public List<string> DevicePuids { get; set; } = new();
}

public sealed class MoveDevicesToUnassignedData
{
    public bool Moved { get; set; }

    /// <summary>
    /// A plain int that sits beside the Devices list. Nothing here ties it to Devices.Count.
    /// </summary>
    public int UnassignedDevicesCount { get; set; }

    public List<DevicePlacementInfo> Devices { get; set; } = new();
}

public sealed class AdditionalDeviceAddressListData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public List<AdditionalDeviceAddressInfoData> AdditionalAddressInfos { get; set; } = new();
}

/// <summary>
/// Shared by the list and add results. Address is a string here, while the request types (Addresses
/// at 140, Address at 158) carry ints. Code that round-trips a value has to convert between the two
/// forms.
/// </summary>
public sealed class AdditionalDeviceAddressInfoData
{
    public int Index { get; set; }

    public string Address { get; set; } = string.Empty;

    /// <summary>
    /// Carried on each entry rather than once on the enclosing list.
    /// </summary>
    public int ParentCollectionAdditionalAddressInfoCount { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Comment { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

public sealed class AddDeviceAdditionalAddressesArgs
{
    public string Puid { get; set; } = string.Empty;

    /// <summary>
    /// Each address is a separate JSON number. An empty or omitted list deserializes to [].
    /// </summary>
    public List<int> Addresses { get; set; } = new();
}

public sealed class AddDeviceAdditionalAddressesData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public List<AdditionalDeviceAddressInfoData> AdditionalAddressInfos { get; set; } = new();
}

public sealed class SetAdditionalDeviceAddressArgs
{
    public string Puid { get; set; } = string.Empty;

    /// <summary>
    /// Index and Address default to 0. A request that omits either one cannot be told apart from
    /// one that sends 0 explicitly.
    /// </summary>
    public int Index { get; set; }

    public int Address { get; set; }
}

/// <summary>
/// Repeats the fields of AdditionalDeviceAddressInfoData flat, next to the device identity, instead
/// of nesting that type.
/// </summary>
public sealed class SetAdditionalDeviceAddressData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public int Index { get; set; }

    public string Address { get; set; } = string.Empty;

    public int ParentCollectionAdditionalAddressInfoCount { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Comment { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

public sealed class BusInterfaceConnectorInfoData
{
    public string GroupAddressRefId { get; set; } = string.Empty;

    public string GroupAddressPuid { get; set; } = string.Empty;

    public string GroupAddressName { get; set; } = string.Empty;

    public string GroupAddressAddress { get; set; } = string.Empty;
}

/// <summary>
/// Shared by the device bus-interface listing and by SetBusInterfaceSecurityData. AddressIndex is
/// the int that the security and link requests also carry.
/// </summary>
public sealed class BusInterfaceInfoData
{
    public int AddressIndex { get; set; }

    public string Name { get; set; } = string.Empty;

    public string IndividualAddress { get; set; } = string.Empty;

    public string RefId { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Comment { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public bool IsSecureEnabled { get; set; }

    /// <summary>
    /// Stored separately from the Connectors list below. Nothing here keeps the two equal.
    /// </summary>
    public int ConnectorsCount { get; set; }

    public List<BusInterfaceConnectorInfoData> Connectors { get; set; } = new();
}

public sealed class DeviceBusInterfaceListData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public int BusInterfaceCount { get; set; }

    public List<BusInterfaceInfoData> BusInterfaces { get; set; } = new();
}

public sealed class SetBusInterfaceSecurityArgs
{
    public string Puid { get; set; } = string.Empty;

    public int AddressIndex { get; set; }

    /// <summary>
    /// A missing field reads as false, the same as sending false.
    /// </summary>
    public bool IsSecureEnabled { get; set; }
}

public sealed class SetBusInterfaceSecurityData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Initialized to a fresh instance, so an unset result serializes an object with empty fields
    /// rather than null.
    /// </summary>
    public BusInterfaceInfoData BusInterface { get; set; } = new();
}

public sealed class LinkBusInterfaceGaArgs
{
    public string Puid { get; set; } = string.Empty;

    public int AddressIndex { get; set; }

    /// <summary>
    /// Links by group-address puids. The group-range variant at 271 has the same shape, and both
    /// report CreatedConnectors in the connector entry format.
    /// </summary>
    public List<string> GroupAddressPuids { get; set; } = new();
}

public sealed class LinkBusInterfaceGaData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public List<string> GroupAddressPuids { get; set; } = new();

    public List<BusInterfaceConnectorInfoData> CreatedConnectors { get; set; } = new();
}

public sealed class LinkBusInterfaceGroupRangeArgs
{
    public string Puid { get; set; } = string.Empty;

    public int AddressIndex { get; set; }

    public List<string> GroupRangePuids { get; set; } = new();
}

public sealed class LinkBusInterfaceGroupRangeData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public List<string> GroupRangePuids { get; set; } = new();

    public List<BusInterfaceConnectorInfoData> CreatedConnectors { get; set; } = new();
}

public sealed class UnlinkBusInterfaceArgs
{
    public string Puid { get; set; } = string.Empty;

    public int AddressIndex { get; set; }

    /// <summary>
    /// Unlinking is keyed by RefId strings, the field name matching GroupAddressRefId on connector
    /// entries, not by the puids the link requests take.
    /// </summary>
    public List<string> GroupAddressRefIds { get; set; } = new();
}

public sealed class UnlinkBusInterfaceData
{
    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public List<string> UnlinkedGroupAddressRefIds { get; set; } = new();

    public List<BusInterfaceConnectorInfoData> RemainingConnectors { get; set; } = new();

    /// <summary>
    /// Sent alongside RemainingConnectors as its own value, so a client should not assume the two
    /// agree unless the producer sets them together.
    /// </summary>
    public int ConnectorsCount { get; set; }
}

public sealed class DeviceCertificateInfoData
{
    /// <summary>
    /// Carried on each certificate entry rather than on the list. DeviceCertificateListData also
    /// has its own DeviceCertificatesCount.
    /// </summary>
    public int ParentCollectionDeviceCertificatesCount { get; set; }

    public string SerialNumber { get; set; } = string.Empty;

    public string Fdsk { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string RawData { get; set; } = string.Empty;

    public string DevicePuid { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    public string Parent { get; set; } = string.Empty;
}

public sealed class DeviceCertificateListData
{
    public int DeviceCertificatesCount { get; set; }

    public List<DeviceCertificateInfoData> DeviceCertificates { get; set; } = new();
}

public sealed class AddDeviceCertificateArgs
{
    public string Key { get; set; } = string.Empty;
}

public sealed class AddDeviceCertificateData
{
    public string Key { get; set; } = string.Empty;

    public bool Added { get; set; }

    /// <summary>
    /// Nullable, so a result can report Added and the count with no certificate object. With no
    /// ignore attribute, null is written out as null.
    /// </summary>
    public DeviceCertificateInfoData? Certificate { get; set; }

    public int DeviceCertificatesCount { get; set; }
}

public sealed class DeleteDeviceCertificateArgs
{
    /// <summary>
    /// Deletion is keyed by serial number alone. The result echoes it with the updated count.
    /// </summary>
    public string SerialNumber { get; set; } = string.Empty;
}

public sealed class DeleteDeviceCertificateData
{
    public string SerialNumber { get; set; } = string.Empty;

    public int DeviceCertificatesCount { get; set; }
}

public sealed class BusStatusData
{
    public bool Connected { get; set; }

    public string Detail { get; set; } = string.Empty;
}

public sealed class PingData
{
    public bool Reachable { get; set; }

    public string IndividualAddress { get; set; } = string.Empty;
}

public sealed class ReadGroupValueArgs
{
    /// <summary>
    /// Group addresses are ints in the group-value types, unlike the string address fields on the
    /// project-side types above.
    /// </summary>
    public int GroupAddress { get; set; }
}

public sealed class GroupValueData
{
    public int GroupAddress { get; set; }

    /// <summary>
    /// Each element is a separate JSON number. An unset value serializes as [].
    /// </summary>
    public List<int> Value { get; set; } = new();
}

public sealed class WriteGroupValueArgs
{
    public int GroupAddress { get; set; }

    public List<int> Data { get; set; } = new();

    /// <summary>
    /// Defaults to false when the request leaves it out.
    /// </summary>
    public bool Less7Bits { get; set; }
}

public sealed class GroupValueWriteData
{
    public bool Acknowledged { get; set; }
}

public sealed class SubscribeGroupValuesArgs
{
    /// <summary>
    /// Nullable, unlike most lists here. An absent field gives null, while [] gives an empty list,
    /// and these types keep the two cases apart.
    /// </summary>
    public List<int>? GroupAddresses { get; set; }
}

public sealed class SubscribeGroupValuesData
{
    public bool Subscribed { get; set; }

    /// <summary>
    /// Also nullable, so a result can carry null as distinct from an empty filter.
    /// </summary>
    public List<int>? FilterGroupAddresses { get; set; }
}

public sealed class PollGroupValuesArgs
{
    /// <summary>
    /// Nullable, so an omitted limit (null) is distinct from an explicit 0.
    /// </summary>
    public int? MaxCount { get; set; }
}

public sealed class GroupMessageData
{
    public int SourceAddress { get; set; }

    public int GroupAddress { get; set; }

    public int HopCount { get; set; }

    public string Service { get; set; } = string.Empty;

    public string Priority { get; set; } = string.Empty;

    public bool Less7Bits { get; set; }

    /// <summary>
    /// Nullable here, whereas GroupValueData.Value defaults to an empty list. A message without a
    /// value serializes as null.
    /// </summary>
    public List<int>? Value { get; set; }

    public bool IsSecure { get; set; }
}

public sealed class GroupMessageBatchData
{
    public List<GroupMessageData> Events { get; set; } = new();

    /// <summary>
    /// An int separate from Events. A batch can carry zero events and a non-zero count.
    /// </summary>
    public int DroppedCount { get; set; }
}

public sealed class UnsubscribeGroupValuesData
{
    public bool Unsubscribed { get; set; }

    public int ClearedCount { get; set; }
}

public sealed class SetParameterValueArgs
{
    public string Puid { get; set; } = string.Empty;

    public string ParameterRefId { get; set; } = string.Empty;

    /// <summary>
    /// Holds the value as an unparsed JSON element, so one request shape can carry a number,
    /// string, boolean, object or array. A consumer checks its ValueKind before reading it.
    /// </summary>
    public JsonElement? Value { get; set; }
}

public sealed class SetParameterValueData
{
    public string Puid { get; set; } = string.Empty;

    public string ParameterRefId { get; set; } = string.Empty;

    /// <summary>
    /// Same JsonElement? form as the request, so a value can be echoed back without being converted
    /// to a .NET type.
    /// </summary>
    public JsonElement? Value { get; set; }
}

public sealed class LinkGroupAddressArgs
{
    public string ComObjectInstanceRefId { get; set; } = string.Empty;

    public string GroupAddressId { get; set; } = string.Empty;
}

public sealed class LinkGroupAddressData
{
    public bool Linked { get; set; }

    public bool Send { get; set; }

    public bool Acknowledge { get; set; }

    public int ParentCollectionConnectorCount { get; set; }

    public string ComObjectInstanceRefId { get; set; } = string.Empty;

    public string GroupAddressId { get; set; } = string.Empty;
}

public sealed class UnlinkGroupAddressData
{
    public bool Unlinked { get; set; }

    public string ComObjectInstanceRefId { get; set; } = string.Empty;

    public string GroupAddressId { get; set; } = string.Empty;
}

public sealed class StartDownloadArgs
{
    public string Puid { get; set; } = string.Empty;

    /// <summary>
    /// A free string with an empty default. Nothing in this type limits the accepted values.
    /// </summary>
    public string Mode { get; set; } = string.Empty;
}

public sealed class StartDownloadData
{
    public bool Started { get; set; }

    /// <summary>
    /// Nullable string. SinceCursor in GetDownloadStatusArgs and NextCursor in DownloadStatusData
    /// are also strings.
    /// </summary>
    public string? ObservationCursor { get; set; }

    public string Mode { get; set; } = string.Empty;
}

public sealed class CancelDownloadArgs
{
    public string? Puid { get; set; }
}

public sealed class GetDownloadStatusArgs
{
    /// <summary>
    /// Both filters are optional, and each reads as null when absent.
    /// </summary>
    public string? Puid { get; set; }

    public string? SinceCursor { get; set; }
}

public sealed class CancelDownloadData
{
    public bool Canceled { get; set; }
}

public sealed class DownloadEventData
{
    /// <summary>
    /// With WhenWritingNull the key is left out of the output when null, rather than written as
    /// "busConnectionInfo": null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BusConnectionInfo { get; set; }

    /// <summary>
    /// A long, like OldestAvailableSequence and LastSequence on DownloadStatusData, which give the
    /// range of sequence numbers reported.
    /// </summary>
    public long Sequence { get; set; }

    /// <summary>
    /// Kept as a string rather than DateTime, so its text format is whatever the producer writes.
    /// </summary>
    public string ObservedAtUtc { get; set; } = string.Empty;

    public string DevicePuid { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    public string OperationType { get; set; } = string.Empty;

    public string LoadUnloadType { get; set; } = string.Empty;

    public string State { get; set; } = string.Empty;

    /// <summary>
    /// Nullable with no ignore attribute, so an event without progress serializes the key with a
    /// null value.
    /// </summary>
    public int? ProgressPercent { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;
}

public sealed class DownloadStatusData
{
    /// <summary>
    /// A plain bool, false unless set.
    /// </summary>
    public bool Historical { get; set; }

    public string? DevicePuid { get; set; }

    public string? OperationType { get; set; }

    public string? LoadUnloadType { get; set; }

    public bool PendingObserved { get; set; }

    public bool MatchingTerminalObserved { get; set; }

    /// <summary>
    /// The only non-empty string default on a result type. An instance that never assigns it still
    /// serializes "observation_only".
    /// </summary>
    public string Attribution { get; set; } = "observation_only";

    /// <summary>
    /// Two lists of the same event shape. Both start empty.
    /// </summary>
    public List<DownloadEventData> LastObservedStates { get; set; } = new();

    public List<DownloadEventData> Events { get; set; } = new();

    public string NextCursor { get; set; } = string.Empty;

    public long OldestAvailableSequence { get; set; }

    public long LastSequence { get; set; }

    public string Detail { get; set; } = string.Empty;
}

public sealed class StartUnloadArgs
{
    public string Puid { get; set; } = string.Empty;

    public bool FullUnload { get; set; }
}

public sealed class StartUnloadData
{
    public bool Started { get; set; }

    /// <summary>
    /// Same nullable string form as ObservationCursor on StartDownloadData.
    /// </summary>
    public string? ObservationCursor { get; set; }
}

public sealed class OverwriteIndividualAddressArgs
{
    public string Puid { get; set; } = string.Empty;

    /// <summary>
    /// A string here, while group addresses in the bus types are ints.
    /// </summary>
    public string CurrentIndividualAddress { get; set; } = string.Empty;
}

public sealed class OverwriteIndividualAddressData
{
    public bool Started { get; set; }

    public string? ObservationCursor { get; set; }
}

public sealed class ResetDeviceData
{
    public bool Performed { get; set; }
}

/// <summary>
/// Not sealed: the device-management request types below derive from it. System.Text.Json
/// serializes inherited public properties, so ConnectionId and Puid appear flat beside each
/// subclass's own fields.
/// </summary>
public class DeviceManagementArgs
{
    /// <summary>
    /// Nullable, so a request can leave the connection id out and it reads as null.
    /// </summary>
    public string? ConnectionId { get; set; }

    public string Puid { get; set; } = string.Empty;
}

public sealed class ConnectDeviceManagementArgs : DeviceManagementArgs
{
    /// <summary>
    /// Defaults to true. Leaving the field out keeps it true, so a client has to send false
    /// explicitly to turn it off.
    /// </summary>
    public bool UseProjectKey { get; set; } = true;

    /// <summary>
    /// Nullable here, while UseToolKeyArgs.ToolKey defaults to an empty list.
    /// </summary>
    public List<int>? ToolKey { get; set; }

    /// <summary>
    /// False unless sent. ConnectDeviceManagementData echoes a field of the same name.
    /// </summary>
    public bool Connectionless { get; set; }
}

public sealed class ConnectDeviceManagementData
{
    public bool Connected { get; set; }

    public string? ConnectionId { get; set; }

    public string ProjectGuid { get; set; } = string.Empty;

    public string Puid { get; set; } = string.Empty;

    public int IdleTimeoutSeconds { get; set; }

    public bool Connectionless { get; set; }

    public string KeySource { get; set; } = string.Empty;
}

public sealed class DisconnectDeviceManagementData
{
    public bool Disconnected { get; set; }

    public bool ConnectionClosed { get; set; }
}

public sealed class ReadMemoryArgs : DeviceManagementArgs
{
    /// <summary>
    /// StartAddress is a long while Size is an int, so the size has the narrower range.
    /// </summary>
    public long StartAddress { get; set; }

    public int Size { get; set; }

    public string AddressSpace { get; set; } = string.Empty;
}

public sealed class ReadMemoryData
{
    public List<int> Data { get; set; } = new();
}

public sealed class WriteMemoryArgs : DeviceManagementArgs
{
    public long StartAddress { get; set; }

    public List<int> Data { get; set; } = new();

    public string AddressSpace { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an absent mask (null) is distinct from an empty one.
    /// </summary>
    public List<int>? Mask { get; set; }

    /// <summary>
    /// A string defaulting to "NoVerify". WritePropertyArgs and WriteResourceArgs use the same
    /// default, so an omitted option gives that value in all three.
    /// </summary>
    public string WriteOptions { get; set; } = "NoVerify";
}

public sealed class WriteMemoryData
{
    public bool Written { get; set; }
}

public sealed class CompareMemoryArgs : DeviceManagementArgs
{
    public long StartAddress { get; set; }

    public List<int> Data { get; set; } = new();

    public string AddressSpace { get; set; } = string.Empty;

    public List<int>? Mask { get; set; }
}

public sealed class CompareMemoryData
{
    public bool Equal { get; set; }
}

public sealed class ReadPropertyArgs : DeviceManagementArgs
{
    public int ObjectIndex { get; set; }

    public int PropertyId { get; set; }

    /// <summary>
    /// StartElement and Count default to 0 when omitted.
    /// </summary>
    public int StartElement { get; set; }

    public int Count { get; set; }

    public string PropertyType { get; set; } = string.Empty;
}

public sealed class ReadPropertyData
{
    public List<int> Data { get; set; } = new();
}

public sealed class WritePropertyArgs : DeviceManagementArgs
{
    public int ObjectIndex { get; set; }

    public int PropertyId { get; set; }

    public int StartElement { get; set; }

    public int Count { get; set; }

    public string PropertyType { get; set; } = string.Empty;

    public List<int> Data { get; set; } = new();

    public List<int>? Mask { get; set; }

    public string WriteOptions { get; set; } = "NoVerify";
}

public sealed class WritePropertyData
{
    public bool Written { get; set; }
}

public sealed class ComparePropertyArgs : DeviceManagementArgs
{
    public int ObjectIndex { get; set; }

    public int PropertyId { get; set; }

    public int StartElement { get; set; }

    public int Count { get; set; }

    public string PropertyType { get; set; } = string.Empty;

    public List<int> Data { get; set; } = new();

    public List<int>? Mask { get; set; }
}

public sealed class ComparePropertyData
{
    public bool Equal { get; set; }
}

public sealed class WriteControlPropertyArgs : DeviceManagementArgs
{
    public int ObjectIndex { get; set; }

    public int PropertyId { get; set; }

    public List<int> Data { get; set; } = new();
}

public sealed class WriteControlPropertyData
{
    /// <summary>
    /// An int code, while the property write results report only a boolean.
    /// </summary>
    public int ReturnCode { get; set; }
}

public sealed class FunctionPropertyArgs : DeviceManagementArgs
{
    public int ObjectIndex { get; set; }

    public int PropertyId { get; set; }

    /// <summary>
    /// Nullable data, so a call can send no payload at all. The result's ReturnedData is nullable
    /// in the same way.
    /// </summary>
    public List<int>? Data { get; set; }
}

public sealed class FunctionPropertyData
{
    public int ReturnCode { get; set; }

    public List<int>? ReturnedData { get; set; }
}

/// <summary>
/// AddressSpace and StartAddressOrOffset are always present. The remaining three are nullable ints
/// or longs that read as null when absent and are written as null.
/// </summary>
public sealed class ResourceLocationData
{
    public string AddressSpace { get; set; } = string.Empty;

    public long StartAddressOrOffset { get; set; }

    public long? InterfaceObjectRef { get; set; }

    public int? PropertyId { get; set; }

    public int? Occurrence { get; set; }
}

public sealed class ReadResourceArgs : DeviceManagementArgs
{
    /// <summary>
    /// Starts as a fresh ResourceLocationData, so a request missing "resource" gets an empty
    /// address space and offset 0 rather than null.
    /// </summary>
    public ResourceLocationData Resource { get; set; } = new();

    /// <summary>
    /// A long here, while the other read requests size their reads with an int.
    /// </summary>
    public long Count { get; set; }
}

public sealed class ReadResourceData
{
    public List<int> Data { get; set; } = new();
}

public sealed class WriteResourceArgs : DeviceManagementArgs
{
    public ResourceLocationData Resource { get; set; } = new();

    public List<int> Data { get; set; } = new();

    public List<int>? Mask { get; set; }

    public string WriteOptions { get; set; } = "NoVerify";
}

public sealed class WriteResourceData
{
    public bool Written { get; set; }
}

public sealed class GetDeviceDescriptorData
{
    public string MaskVersion { get; set; } = string.Empty;

    public string MaskVersionId { get; set; } = string.Empty;

    /// <summary>
    /// Nullable ushort, range 0 to 65535. The attribute omits the key when there is no value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? MaskVersionVersion { get; set; }

    /// <summary>
    /// A nullable bool that is left out of the output when null. A reader sees three states: key
    /// absent, true or false. BigAssociationTableFormat below is a plain bool that is always
    /// written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Has4ByteAssociationTableEntries { get; set; }

    public bool BigAssociationTableFormat { get; set; }
}

public sealed class RestartDeviceData
{
    public bool Restarted { get; set; }
}

public sealed class MasterResetArgs : DeviceManagementArgs
{
    /// <summary>
    /// Both ints default to 0 when omitted.
    /// </summary>
    public int EraseCode { get; set; }

    public int ChannelNumber { get; set; }
}

public sealed class MasterResetData
{
    public string RestartTimeEstimation { get; set; } = string.Empty;
}

public sealed class TryChangeAuthorizationArgs : DeviceManagementArgs
{
    /// <summary>
    /// Nullable long: null when absent, as opposed to an explicit 0.
    /// </summary>
    public long? NewBcuKey { get; set; }

    public int MaxAccessLevel { get; set; }
}

public sealed class TryChangeAuthorizationData
{
    public int AccessLevel { get; set; }
}

public sealed class UseToolKeyArgs : DeviceManagementArgs
{
    /// <summary>
    /// Non-nullable with an empty default, so an omitted key deserializes to [] rather than null.
    /// </summary>
    public List<int> ToolKey { get; set; } = new();
}

public sealed class UseToolKeyData
{
    public bool Worked { get; set; }
}
