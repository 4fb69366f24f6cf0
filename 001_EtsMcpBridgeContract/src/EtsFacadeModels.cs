/*
 * Plain request and response payloads for the bridge, serialized with System.Text.Json. Each area
 * pairs Args types, the inputs, with Data types, the results: list results wrap a List, and
 * changing operations report a Deleted, Moved or Changed flag with the affected objects' state and
 * a count for the collection they belong to. Strings default to empty and lists to a fresh
 * instance, so members missing from incoming JSON keep non-null values. Nullable members are the
 * optional inputs, so "not given" (null) stays distinct from an empty string, false or zero.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract
{
    #region Tag

    /// <summary>
    /// The default Tags list is empty rather than null, so a result built without adding any tag
    /// serializes as an empty array.
    /// </summary>
    public sealed class TagListData
    {
        public List<TagInfo> Tags { get; set; } = new List<TagInfo>();
    }

    public sealed class TagInfo
    {
        public string Label { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
    }

    /// <summary>
    /// Label is the required key and defaults to empty; NewLabel and NewColor are nullable, so a
    /// request can carry either, both or neither of them.
    /// </summary>
    public sealed class SetTagArgs
    {
        public string Label { get; set; } = string.Empty;
        public string? NewLabel { get; set; }
        public string? NewColor { get; set; }
    }

    public sealed class DeleteTagArgs
    {
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// Deleted defaults to false, so a result that never sets it reads as not deleted; Label echoes
    /// the key the request named.
    /// </summary>
    public sealed class DeleteTagData
    {
        public bool Deleted { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    #endregion

    #region ToDoItem

    public sealed class ToDoItemListData
    {
        public List<ToDoItemInfo> ToDoItems { get; set; } = new List<ToDoItemInfo>();
    }

    public sealed class ToDoItemInfo
    {
        public string Description { get; set; } = string.Empty;
        public string ObjectPath { get; set; } = string.Empty;
        public string CurrentStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// All three fields are non-null strings here, whereas the matching fields in SetToDoItemArgs
    /// are nullable and can be left out.
    /// </summary>
    public sealed class AddToDoItemArgs
    {
        public string Description { get; set; } = string.Empty;
        public string ObjectPath { get; set; } = string.Empty;
        public string CurrentStatus { get; set; } = string.Empty;
    }

    /// <summary>
    /// ObjectPath is the lookup key; NewObjectPath, Description and CurrentStatus are nullable, so
    /// each can be sent or left out on its own.
    /// </summary>
    public sealed class SetToDoItemArgs
    {
        public string ObjectPath { get; set; } = string.Empty;
        public string? NewObjectPath { get; set; }
        public string? Description { get; set; }
        public string? CurrentStatus { get; set; }
    }

    public sealed class DeleteToDoItemArgs
    {
        public string ObjectPath { get; set; } = string.Empty;
    }

    public sealed class DeleteToDoItemData
    {
        public bool Deleted { get; set; }
        public string ObjectPath { get; set; } = string.Empty;
    }

    #endregion

    #region ProjectHistory

    public sealed class ProjectHistoryListData
    {
        public List<ProjectHistoryInfo> ProjectHistories { get; set; } = new List<ProjectHistoryInfo>();
    }

    /// <summary>
    /// Date is a non-nullable DateTime, so an entry whose Date is never set holds
    /// DateTime.MinValue, not null.
    /// </summary>
    public sealed class ProjectHistoryInfo
    {
        public string Text { get; set; } = string.Empty;
        public DateTime Date { get; set; }
    }

    public sealed class AddProjectHistoryArgs
    {
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Date is nullable, unlike ProjectHistoryInfo.Date, so a request can name an entry by Text
    /// alone or by Text together with Date.
    /// </summary>
    public sealed class DeleteProjectHistoryArgs
    {
        public string Text { get; set; } = string.Empty;
        public DateTime? Date { get; set; }
    }

    public sealed class DeleteProjectHistoryData
    {
        public bool Deleted { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    #endregion

    #region Traces (project-level only)

    public sealed class ProjectTraceListData
    {
        public List<ProjectTraceInfo> ProjectTraces { get; set; } = new List<ProjectTraceInfo>();
    }

    public sealed class ProjectTraceInfo
    {
        public string Description { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    /// <summary>
    /// Details is nullable on input but a non-null string in ProjectTraceInfo, so a listed trace
    /// reports an empty string where an input would carry null.
    /// </summary>
    public sealed class AddProjectTraceArgs
    {
        public string Description { get; set; } = string.Empty;
        public string? Details { get; set; }
    }

    #endregion

    #region UserFiles

    public sealed class UserFileListData
    {
        public List<UserFileInfo> UserFiles { get; set; } = new List<UserFileInfo>();
    }

    public sealed class UserFileInfo
    {
        public string Filename { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        /// <summary>
        /// DataLength is a signed long, topping out at 9,223,372,036,854,775,807; the ulong beside
        /// it also covers the range above that value.
        /// </summary>
        public long DataLength { get; set; }
        /// <summary>
        /// With JsonIgnoreCondition.WhenWritingNull, System.Text.Json leaves DataLengthUnsigned out
        /// of the written object while it is null, so it appears only once assigned; DataLength has
        /// no such attribute.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ulong? DataLengthUnsigned { get; set; }
        public string Parent { get; set; } = string.Empty;
    }

    /// <summary>
    /// Comment is nullable here, so a new file can be added without one; SetUserFileArgs instead
    /// takes a non-null Comment that defaults to empty.
    /// </summary>
    public sealed class AddUserFileArgs
    {
        public string Filename { get; set; } = string.Empty;
        public string? Comment { get; set; }
    }

    /// <summary>
    /// Comment is not optional in this type: if it is absent from the JSON it stays an empty string
    /// rather than null.
    /// </summary>
    public sealed class SetUserFileArgs
    {
        public string Filename { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
    }

    public sealed class DeleteUserFileArgs
    {
        public string Filename { get; set; } = string.Empty;
    }

    public sealed class DeleteUserFileData
    {
        public bool Deleted { get; set; }
        public string Filename { get; set; } = string.Empty;
    }

    #endregion

    #region FastAck reads

    /// <summary>
    /// One slot entry with its group address and the owning device inlined as strings;
    /// ParentCollectionRfFastAckSlotCount repeats the size of the parent's slot collection on every
    /// entry, so a single entry carries it without the list.
    /// </summary>
    public sealed class RfFastAckSlotInfoData
    {
        public int Slot { get; set; }
        public string GroupAddressPuid { get; set; } = string.Empty;
        public string GroupAddressName { get; set; } = string.Empty;
        public string GroupAddressAddress { get; set; } = string.Empty;
        public string RfMode { get; set; } = string.Empty;
        public string ParentDevicePuid { get; set; } = string.Empty;
        public string ParentDeviceName { get; set; } = string.Empty;
        public int ParentCollectionRfFastAckSlotCount { get; set; }
    }

    /// <summary>
    /// RfFastAckSlotCount is a separate settable int; nothing in this type ties it to
    /// RfFastAckSlots.Count.
    /// </summary>
    public sealed class DeviceFastAckSlotListData
    {
        public string DevicePuid { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public int RfFastAckSlotCount { get; set; }
        public List<RfFastAckSlotInfoData> RfFastAckSlots { get; set; } = new List<RfFastAckSlotInfoData>();
    }

    /// <summary>
    /// All three keys are non-null strings that default to empty; none is nullable, so there is no
    /// optional field in this request.
    /// </summary>
    public sealed class GetFastAckSlotsArgs
    {
        public string SegmentPuid { get; set; } = string.Empty;
        public string GroupAddressPuid { get; set; } = string.Empty;
        public string RfMode { get; set; } = string.Empty;
    }

    public sealed class FastAckSlotDeviceData
    {
        public string DevicePuid { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public int Slot { get; set; }
    }

    /// <summary>
    /// Echoes the request's three keys, adds the group address's name and address, and lists the
    /// devices with their slot; SlotsCount is set independently of Slots.
    /// </summary>
    public sealed class GetFastAckSlotsData
    {
        public string SegmentPuid { get; set; } = string.Empty;
        public string GroupAddressPuid { get; set; } = string.Empty;
        public string GroupAddressName { get; set; } = string.Empty;
        public string GroupAddressAddress { get; set; } = string.Empty;
        public string RfMode { get; set; } = string.Empty;
        public int SlotsCount { get; set; }
        public List<FastAckSlotDeviceData> Slots { get; set; } = new List<FastAckSlotDeviceData>();
    }

    #endregion

    #region DeviceBinaryData

    /// <summary>
    /// The binary content travels as Base64 text, four characters per three bytes: 300 bytes become
    /// a 400-character DataBase64 string.
    /// </summary>
    public sealed class DeviceBinaryDataInfoData
    {
        public string Name { get; set; } = string.Empty;
        public bool DoNotCopy { get; set; }
        public string DataBase64 { get; set; } = string.Empty;
        public string ApplicationBinaryDataName { get; set; } = string.Empty;
        public string ApplicationBinaryDataParentName { get; set; } = string.Empty;
        public string ParentDevicePuid { get; set; } = string.Empty;
        public string ParentDeviceName { get; set; } = string.Empty;
        public int ParentCollectionBinaryDataCount { get; set; }
    }

    public sealed class DeviceBinaryDataListData
    {
        public string DevicePuid { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public int BinaryDataCount { get; set; }
        public List<DeviceBinaryDataInfoData> BinaryDatas { get; set; } = new List<DeviceBinaryDataInfoData>();
    }

    /// <summary>
    /// Puid is required; Name is nullable, so a request may leave the name out entirely.
    /// </summary>
    public sealed class AddDeviceBinaryDataArgs
    {
        public string Puid { get; set; } = string.Empty;
        public string? Name { get; set; }
    }

    /// <summary>
    /// BinaryData defaults to a new empty instance, so the result never holds null there unless it
    /// is explicitly assigned; BinaryDataCount is a separate int.
    /// </summary>
    public sealed class AddDeviceBinaryDataData
    {
        public DeviceBinaryDataInfoData BinaryData { get; set; } = new DeviceBinaryDataInfoData();
        public int BinaryDataCount { get; set; }
    }

    /// <summary>
    /// Puid and Name select the entry; NewName, DoNotCopy and DataBase64 are nullable, and bool?
    /// lets a request leave DoNotCopy unchanged-in-request (null) instead of sending false.
    /// </summary>
    public sealed class SetDeviceBinaryDataArgs
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? NewName { get; set; }
        public bool? DoNotCopy { get; set; }
        public string? DataBase64 { get; set; }
    }

    public sealed class SetDeviceBinaryDataData
    {
        public DeviceBinaryDataInfoData BinaryData { get; set; } = new DeviceBinaryDataInfoData();
        public int BinaryDataCount { get; set; }
    }

    /// <summary>
    /// Returns the remaining BinaryDataCount alongside the Deleted flag and the echoed Name.
    /// </summary>
    public sealed class DeleteDeviceBinaryDataData
    {
        public bool Deleted { get; set; }
        public string Name { get; set; } = string.Empty;
        public int BinaryDataCount { get; set; }
    }

    #endregion

    #region AddinData project-level

    /// <summary>
    /// Listed entries carry an AddinId, but AddAddinDataArgs has no such field, only Name and
    /// DataBase64.
    /// </summary>
    public sealed class AddinDataInfoData
    {
        public string AddinId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DataBase64 { get; set; } = string.Empty;
    }

    public sealed class AddinDataListData
    {
        public int AddinDataCount { get; set; }
        public List<AddinDataInfoData> AddinDatas { get; set; } = new List<AddinDataInfoData>();
    }

    /// <summary>
    /// Both fields are non-null strings; DataBase64 uses the same four-characters-per-three-bytes
    /// Base64 text as the device binary data.
    /// </summary>
    public sealed class AddAddinDataArgs
    {
        public string Name { get; set; } = string.Empty;
        public string DataBase64 { get; set; } = string.Empty;
    }

    public sealed class AddAddinDataData
    {
        public AddinDataInfoData AddinData { get; set; } = new AddinDataInfoData();
        public int AddinDataCount { get; set; }
    }

    /// <summary>
    /// Name alone selects the entry to delete; there is no AddinId in the request.
    /// </summary>
    public sealed class DeleteAddinDataArgs
    {
        public string Name { get; set; } = string.Empty;
    }

    public sealed class DeleteAddinDataData
    {
        public bool Deleted { get; set; }
        public string Name { get; set; } = string.Empty;
        public int AddinDataCount { get; set; }
    }

    #endregion

    #region Project topology and UDP setup write tools

    /// <summary>
    /// Post-move view of one group address: its own keys plus the puid and name of the range that
    /// now contains it.
    /// </summary>
    public sealed class MovedGroupAddressData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AddressString { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string ParentRangePuid { get; set; } = string.Empty;
        public string ParentRangeName { get; set; } = string.Empty;
    }

    /// <summary>
    /// StartAddressOrOffset is an int that defaults to 0 when omitted, and AddressAllocation is a
    /// plain string, so this type itself accepts any value for it.
    /// </summary>
    public sealed class MoveGroupAddressesArgs
    {
        public List<string> SourceGroupAddressPuids { get; set; } = new List<string>();
        public string TargetRangePuid { get; set; } = string.Empty;
        public int StartAddressOrOffset { get; set; }
        public string AddressAllocation { get; set; } = string.Empty;
    }

    /// <summary>
    /// TargetRangeGroupAddressesCount is a separate int reported beside GroupAddresses; the two
    /// lists' sizes are not linked by the type.
    /// </summary>
    public sealed class MoveGroupAddressesData
    {
        public bool Moved { get; set; }
        public string TargetRangePuid { get; set; } = string.Empty;
        public string TargetRangeName { get; set; } = string.Empty;
        public int TargetRangeGroupAddressesCount { get; set; }
        public List<MovedGroupAddressData> GroupAddresses { get; set; } = new List<MovedGroupAddressData>();
    }

    public sealed class MovedGroupRangeData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        /// <summary>
        /// Empty after a move to the installation's top level.
        /// </summary>
        public string ParentRangePuid { get; set; } = string.Empty;
        public string ParentRangeName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Same address-assignment pair as MoveGroupAddressesArgs, StartAddressOrOffset and
    /// AddressAllocation, applied to ranges moved into TargetRangePuid.
    /// </summary>
    public sealed class MoveGroupRangesArgs
    {
        public List<string> SourceGroupRangePuids { get; set; } = new List<string>();
        public string TargetRangePuid { get; set; } = string.Empty;
        public int StartAddressOrOffset { get; set; }
        public string AddressAllocation { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reports the moved ranges with their new parent and the target range's child-range count
    /// after the move.
    /// </summary>
    public sealed class MoveGroupRangesData
    {
        public bool Moved { get; set; }
        public string TargetRangePuid { get; set; } = string.Empty;
        public string TargetRangeName { get; set; } = string.Empty;
        public int TargetRangeGroupRangesCount { get; set; }
        public List<MovedGroupRangeData> GroupRanges { get; set; } = new List<MovedGroupRangeData>();
    }

    /// <summary>
    /// Post-move view of one line: its addresses as strings, the area now containing it and the
    /// line's own segment count.
    /// </summary>
    public sealed class MovedLineData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string AddressString { get; set; } = string.Empty;
        public string LineAddress { get; set; } = string.Empty;
        public string AreaPuid { get; set; } = string.Empty;
        public string AreaName { get; set; } = string.Empty;
        public int SegmentsCount { get; set; }
    }

    /// <summary>
    /// Lines move into an area; the address pair works as in the other Move*Args types, with
    /// StartAddressOrOffset defaulting to 0.
    /// </summary>
    public sealed class MoveLinesArgs
    {
        public List<string> SourceLinePuids { get; set; } = new List<string>();
        public string TargetAreaPuid { get; set; } = string.Empty;
        public int StartAddressOrOffset { get; set; }
        public string AddressAllocation { get; set; } = string.Empty;
    }

    /// <summary>
    /// TargetAreaLinesCount is the target area's line count reported alongside the moved lines.
    /// </summary>
    public sealed class MoveLinesData
    {
        public bool Moved { get; set; }
        public string TargetAreaPuid { get; set; } = string.Empty;
        public string TargetAreaName { get; set; } = string.Empty;
        public int TargetAreaLinesCount { get; set; }
        public List<MovedLineData> Lines { get; set; } = new List<MovedLineData>();
    }

    public sealed class MovedSegmentData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The segment's number after the target line re-numbered its segments.
        /// </summary>
        public int Number { get; set; }
        public string ParentLinePuid { get; set; } = string.Empty;
        public string ParentLineName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Unlike the other line and range moves, there is no StartAddressOrOffset or
    /// AddressAllocation: segments take only a target line.
    /// </summary>
    public sealed class MoveSegmentsArgs
    {
        public List<string> SourceSegmentPuids { get; set; } = new List<string>();
        public string TargetLinePuid { get; set; } = string.Empty;
    }

    /// <summary>
    /// TargetLineSegmentsCount is the target line's segment count, matching the renumbering
    /// described on MovedSegmentData.Number.
    /// </summary>
    public sealed class MoveSegmentsData
    {
        public bool Moved { get; set; }
        public string TargetLinePuid { get; set; } = string.Empty;
        public string TargetLineName { get; set; } = string.Empty;
        public int TargetLineSegmentsCount { get; set; }
        public List<MovedSegmentData> Segments { get; set; } = new List<MovedSegmentData>();
    }

    /// <summary>
    /// No target puid: the destination is the installation's top level, which is why
    /// MovedGroupRangeData.ParentRangePuid can come back empty.
    /// </summary>
    public sealed class MoveGroupRangesToInstallationArgs
    {
        public List<string> SourceGroupRangePuids { get; set; } = new List<string>();
        public int StartAddressOrOffset { get; set; }
        public string AddressAllocation { get; set; } = string.Empty;
    }

    /// <summary>
    /// InstallationGroupRangesCount counts ranges at the installation's top level, reported beside
    /// the moved ranges.
    /// </summary>
    public sealed class MoveGroupRangesToInstallationData
    {
        public bool Moved { get; set; }
        public int InstallationGroupRangesCount { get; set; }
        public List<MovedGroupRangeData> GroupRanges { get; set; } = new List<MovedGroupRangeData>();
    }

    /// <summary>
    /// Trades take only a target trade; there is no address-assignment pair.
    /// </summary>
    public sealed class MoveTradesArgs
    {
        public List<string> SourceTradePuids { get; set; } = new List<string>();
        public string TargetTradePuid { get; set; } = string.Empty;
    }

    /// <summary>
    /// Number is a string here, not an int as on MovedSegmentData, so it is passed through as text.
    /// </summary>
    public sealed class MovedTradeData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string ParentTradePuid { get; set; } = string.Empty;
        public string ParentTradeName { get; set; } = string.Empty;
    }

    public sealed class MoveTradesData
    {
        public bool Moved { get; set; }
        public string TargetTradePuid { get; set; } = string.Empty;
        public string TargetTradeName { get; set; } = string.Empty;
        public int TargetTradeTradesCount { get; set; }
        public List<MovedTradeData> Trades { get; set; } = new List<MovedTradeData>();
    }

    /// <summary>
    /// Building parts move under another building part, named by TargetBuildingPartPuid.
    /// </summary>
    public sealed class MoveBuildingPartsArgs
    {
        public List<string> SourceBuildingPartPuids { get; set; } = new List<string>();
        public string TargetBuildingPartPuid { get; set; } = string.Empty;
    }

    /// <summary>
    /// BuildingPartsCount is per moved part, reporting how many building parts that part itself
    /// holds after the move.
    /// </summary>
    public sealed class MovedBuildingPartData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string ParentBuildingPartPuid { get; set; } = string.Empty;
        public string ParentBuildingPartName { get; set; } = string.Empty;
        public int BuildingPartsCount { get; set; }
    }

    public sealed class MoveBuildingPartsData
    {
        public bool Moved { get; set; }
        public string TargetBuildingPartPuid { get; set; } = string.Empty;
        public string TargetBuildingPartName { get; set; } = string.Empty;
        public int TargetBuildingPartBuildingPartsCount { get; set; }
        public List<MovedBuildingPartData> BuildingParts { get; set; } = new List<MovedBuildingPartData>();
    }

    /// <summary>
    /// Building functions move under a building part, not under another building function.
    /// </summary>
    public sealed class MoveBuildingFunctionsArgs
    {
        public List<string> SourceBuildingFunctionPuids { get; set; } = new List<string>();
        public string TargetBuildingPartPuid { get; set; } = string.Empty;
    }

    public sealed class MovedBuildingFunctionData
    {
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string ParentBuildingPartPuid { get; set; } = string.Empty;
        public string ParentBuildingPartName { get; set; } = string.Empty;
    }

    /// <summary>
    /// TargetBuildingPartBuildingFunctionsCount is the target part's function count reported beside
    /// the moved functions.
    /// </summary>
    public sealed class MoveBuildingFunctionsData
    {
        public bool Moved { get; set; }
        public string TargetBuildingPartPuid { get; set; } = string.Empty;
        public string TargetBuildingPartName { get; set; } = string.Empty;
        public int TargetBuildingPartBuildingFunctionsCount { get; set; }
        public List<MovedBuildingFunctionData> BuildingFunctions { get; set; } = new List<MovedBuildingFunctionData>();
    }

    /// <summary>
    /// One ComObjectInstanceRefId is paired with any number of group address puids; the default
    /// list is empty.
    /// </summary>
    public sealed class DetermineLinkSecurityImpactsArgs
    {
        public string ComObjectInstanceRefId { get; set; } = string.Empty;
        public List<string> GroupAddressPuids { get; set; } = new List<string>();
    }

    /// <summary>
    /// Echoes both request fields; HasSecurityImpacts is a separate flag, and SecurityImpactsXml
    /// carries the details as XML text, defaulting to empty.
    /// </summary>
    public sealed class DetermineLinkSecurityImpactsData
    {
        public string ComObjectInstanceRefId { get; set; } = string.Empty;
        public List<string> GroupAddressPuids { get; set; } = new List<string>();
        public bool HasSecurityImpacts { get; set; }
        public string SecurityImpactsXml { get; set; } = string.Empty;
    }

    /// <summary>
    /// NewMediumType is a plain string, so the type places no limit on which medium names a request
    /// can hold.
    /// </summary>
    public sealed class ChangeLineMediumTypeArgs
    {
        public string LinePuid { get; set; } = string.Empty;
        public string NewMediumType { get; set; } = string.Empty;
    }

    public sealed class ChangeSegmentMediumTypeArgs
    {
        public string SegmentPuid { get; set; } = string.Empty;
        public string NewMediumType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Post-state of the changed segment with its parent line; DomainAddress is a ulong, so it
    /// spans 0 to 18,446,744,073,709,551,615.
    /// </summary>
    public sealed class ChangeSegmentMediumTypeData
    {
        public bool Changed { get; set; }
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string MediumType { get; set; } = string.Empty;
        public string ParentLinePuid { get; set; } = string.Empty;
        public string ParentLineName { get; set; } = string.Empty;
        public ulong DomainAddress { get; set; }
    }

    /// <summary>
    /// Post-state of the changed line: its medium read back, its domain address and its segment
    /// count.
    /// </summary>
    public sealed class ChangeLineMediumTypeData
    {
        public bool Changed { get; set; }
        public string Puid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string MediumType { get; set; } = string.Empty;
        /// <summary>
        /// Same ulong type as ChangeSegmentMediumTypeData.DomainAddress, so line and segment
        /// results report the domain address over the same range.
        /// </summary>
        public ulong DomainAddress { get; set; }
        public int SegmentsCount { get; set; }
    }

    #endregion

}
