/*
 * Lists the operation names the bridge accepts, as string constants for the Op field of a request,
 * and sorts them with two predicates. IsBusOp selects the group communication, device management
 * and device access operations, and IsFileOp selects the export, import, user-file, firmware and
 * host-file operations. An op can be in both, and most are in neither. The predicates test exact,
 * case-sensitive equality, so a request must use a constant's value exactly. Because the members
 * are const, their values are copied into compiled callers, which must be rebuilt after a value
 * changes.
 */
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

/// <summary>The bridge's allow-listed operation surface. Names are part of the contract.</summary>
public static class BridgeOps
{
    // Session / diagnostics
    public const string Hello = "hello";
    /// <summary>
    /// Cancel, like Hello and GetProjectInfo, is matched by neither IsBusOp nor IsFileOp.
    /// </summary>
    public const string Cancel = "cancel";
    public const string GetProjectInfo = "get_project_info";

    // Read — project structure
    public const string ListDevices = "list_devices";
    /// <summary>
    /// The read operations in this group are matched by neither predicate; only the two export
    /// operations below are file operations.
    /// </summary>
    public const string ListGroupAddresses = "list_group_addresses";
    public const string ListGroupAddressConnectors = "list_group_address_connectors";
    public const string GetDeviceDetails = "get_device_details";
    public const string ListDeviceParameters = "list_device_parameters";
    public const string ListDeviceGroupObjects = "list_device_group_objects";
    public const string ListDevicePropertyParameters = "list_device_property_parameters";
    public const string ListInterfaceObjectProperties = "list_interface_object_properties";
    /// <summary>
    /// ExportSemanticData and ExportProject are both in IsFileOp, though they sit among the read
    /// operations.
    /// </summary>
    public const string ExportSemanticData = "export_semantic_data";
    public const string ExportProject = "export_project";

    // Bus — KNX group communication
    public const string GetBusStatus = "get_bus_status";
    /// <summary>
    /// Every operation in this group, GetBusStatus included, returns true from IsBusOp.
    /// </summary>
    public const string PingDevice = "ping_device";
    public const string ReadGroupValue = "read_group_value";
    public const string WriteGroupValue = "write_group_value";
    public const string SubscribeGroupValues = "subscribe_group_values";
    public const string PollGroupValues = "poll_group_values";
    public const string UnsubscribeGroupValues = "unsubscribe_group_values";

    // Physical topology (Lines/Segments/Devices placement)
    public const string ListTopology = "list_topology";
    /// <summary>
    /// Of this topology group only ImportProductData is a file operation, and none is a bus
    /// operation, including AddDevice and DeleteDevice.
    /// </summary>
    public const string ListCatalogDevices = "list_catalog_devices";
    public const string AddDevice = "add_device";
    /// <summary>
    /// Listed in IsFileOp; InternalizeProductData next to it is not.
    /// </summary>
    public const string ImportProductData = "import_product_data";
    public const string InternalizeProductData = "internalize_product_data";
    public const string DeleteDevice = "delete_device";
    public const string CopyDevices = "copy_devices";
    public const string CopyArea = "copy_area";
    public const string CopyLine = "copy_line";
    public const string CopySegment = "copy_segment";
    public const string CopyGroupAddress = "copy_group_address";
    public const string CopyGroupRange = "copy_group_range";
    public const string AddArea = "add_area";
    public const string DeleteArea = "delete_area";
    public const string AddLine = "add_line";
    public const string DeleteLine = "delete_line";
    public const string AddSegment = "add_segment";
    public const string DeleteSegment = "delete_segment";
    public const string AddGroupAddress = "add_group_address";
    public const string DeleteGroupAddress = "delete_group_address";
    public const string AddGroupRange = "add_group_range";
    public const string DeleteGroupRange = "delete_group_range";
    public const string RenameDevice = "rename_device";
    public const string RenameLine = "rename_line";
    public const string RenameArea = "rename_area";
    public const string RenameGroupAddress = "rename_group_address";
    /// <summary>
    /// SetGroupAddress sits among the rename operations. SetDeviceAddress in the same group is not
    /// a bus operation, unlike OverwriteIndividualAddress further down, which IsBusOp matches.
    /// </summary>
    public const string SetGroupAddress = "set_group_address";
    public const string RenameSegment = "rename_segment";
    public const string RenameGroupRange = "rename_group_range";
    public const string SetDeviceAddress = "set_device_address";
    public const string SetLineAddress = "set_line_address";
    public const string SetAreaAddress = "set_area_address";
    public const string SetGroupRangeAddress = "set_group_range_address";
    public const string SetGroupAddressFlags = "set_group_address_flags";
    public const string SetGroupAddressDpt = "set_group_address_dpt";
    public const string SetGroupRangeSecurityMode = "set_group_range_security_mode";
    public const string SetDeviceDetails = "set_device_details";
    public const string SetAreaDetails = "set_area_details";
    public const string SetLineDetails = "set_line_details";
    public const string SetSegmentDetails = "set_segment_details";
    public const string SetGroupAddressDetails = "set_group_address_details";
    public const string SetGroupRangeDetails = "set_group_range_details";
    public const string SetProjectInfo = "set_project_info";

    // Change log for the open project (undo/redo)
    public const string UndoProjectChange = "undo_project_change";
    public const string RedoProjectChange = "redo_project_change";

    // Installations
    public const string SetInstallation = "set_installation";

    // Line routing
    public const string SetLineRouting = "set_line_routing";

    // Segment, group object, connector, channel and device settings
    public const string SetSegmentDomain = "set_segment_domain";
    public const string SetGroupObjectSettings = "set_group_object_settings";
    public const string SetConnectorSettings = "set_connector_settings";
    public const string SetChannelDetails = "set_channel_details";
    public const string SetDeviceConfiguration = "set_device_configuration";

    // Topology — building parts and trades
    public const string ListBuildingParts = "list_building_parts";
    public const string ListTrades = "list_trades";
    public const string SetBuildingPartDetails = "set_building_part_details";
    public const string SetTradeDetails = "set_trade_details";

    // Topology — building functions
    public const string ListBuildingFunctions = "list_building_functions";
    public const string AddBuildingFunctions = "add_building_functions";
    public const string SetBuildingFunction = "set_building_function";
    public const string DeleteBuildingFunctions = "delete_building_functions";
    public const string LinkBuildingFunctionGa = "link_building_function_ga";
    public const string UnlinkBuildingFunctionGa = "unlink_building_function_ga";
    public const string SetGroupAddressRef = "set_group_address_ref";
    public const string AddTrade = "add_trade";
    public const string DeleteTrade = "delete_trade";
    public const string CopyTrade = "copy_trade";
    public const string AddBuildingPart = "add_building_part";
    public const string DeleteBuildingPart = "delete_building_part";
    public const string CopyBuildingPart = "copy_building_part";
    public const string CopyBuildingFunction = "copy_building_function";
    public const string AssignDevicePlacement = "assign_device_placement";
    public const string UnassignDevicePlacement = "unassign_device_placement";
    public const string MoveDevicesToUnassigned = "move_devices_to_unassigned";

    // Device bus access — Additional Addresses, BusInterfaces, certificates
    public const string ListDeviceAdditionalAddresses = "list_device_additional_addresses";
    /// <summary>
    /// Despite the heading, none of this group's operations appears in IsBusOp, so additional
    /// addresses, bus interfaces and certificates are not treated as bus operations by it.
    /// </summary>
    public const string AddDeviceAdditionalAddresses = "add_device_additional_addresses";
    public const string SetAdditionalDeviceAddress = "set_additional_device_address";
    public const string ListDeviceBusInterfaces = "list_device_bus_interfaces";
    public const string SetBusInterfaceSecurity = "set_bus_interface_security";
    public const string LinkBusInterfaceGa = "link_bus_interface_ga";
    public const string LinkBusInterfaceGroupRanges = "link_bus_interface_group_ranges";
    public const string UnlinkBusInterface = "unlink_bus_interface";
    public const string ListDeviceCertificates = "list_device_certificates";
    /// <summary>
    /// AddDeviceCertificate is not in IsFileOp either.
    /// </summary>
    public const string AddDeviceCertificate = "add_device_certificate";
    public const string DeleteDeviceCertificate = "delete_device_certificate";

    // Topology — project tags + to-do list
    public const string ListTags = "list_tags";
    public const string AddTag = "add_tag";
    public const string SetTag = "set_tag";
    public const string DeleteTag = "delete_tag";
    public const string ListToDoItems = "list_todo_items";
    public const string AddToDoItem = "add_todo_item";
    public const string SetToDoItem = "set_todo_item";
    public const string DeleteToDoItem = "delete_todo_item";

    // Topology — project history entries and traces
    public const string ListProjectHistory = "list_project_history";
    public const string AddProjectHistory = "add_project_history";
    public const string SetProjectHistory = "set_project_history";
    public const string DeleteProjectHistory = "delete_project_history";
    public const string ListProjectTraces = "list_project_traces";
    public const string AddProjectTrace = "add_project_trace";

    // Topology — user files
    public const string ListUserFiles = "list_user_files";
    /// <summary>
    /// AddUserFile is the only user-file operation in IsFileOp; listing, setting details and
    /// deleting user files are not.
    /// </summary>
    public const string AddUserFile = "add_user_file";
    public const string SetUserFileDetails = "set_user_file_details";
    public const string DeleteUserFile = "delete_user_file";

    // Parameters + links
    public const string SetParameterValue = "set_parameter_value";
    public const string LinkGroupAddress = "link_group_address";
    public const string UnlinkGroupAddress = "unlink_group_address";

    // Fast-ack slots + device binary data
    public const string ListDeviceFastAckSlots = "list_device_fast_ack_slots";
    /// <summary>
    /// A separate name from list_device_fast_ack_slots above, and neither predicate matches either
    /// one.
    /// </summary>
    public const string GetFastAckSlots = "get_fast_ack_slots";
    public const string ListDeviceBinaryData = "list_device_binary_data";
    /// <summary>
    /// Adding or setting binary data is not a file operation as far as IsFileOp is concerned.
    /// </summary>
    public const string AddDeviceBinaryData = "add_device_binary_data";
    public const string SetDeviceBinaryData = "set_device_binary_data";
    public const string DeleteDeviceBinaryData = "delete_device_binary_data";

    // Project add-in data
    public const string ListAddinData = "list_addin_data";
    /// <summary>
    /// Add-in data operations are matched by neither predicate.
    /// </summary>
    public const string AddAddinData = "add_addin_data";
    public const string DeleteAddinData = "delete_addin_data";

    // Topology — bulk move and medium changes
    public const string MoveGroupAddresses = "move_group_addresses";
    public const string MoveGroupRanges = "move_group_ranges";
    public const string MoveLines = "move_lines";
    public const string MoveSegments = "move_segments";
    public const string MoveGroupRangesToInstallation = "move_group_ranges_to_installation";
    public const string MoveTrades = "move_trades";
    public const string MoveBuildingParts = "move_building_parts";
    public const string MoveBuildingFunctions = "move_building_functions";
    /// <summary>
    /// DetermineLinkSecurityImpacts sits in the move group, and neither predicate includes it.
    /// </summary>
    public const string DetermineLinkSecurityImpacts = "determine_link_security_impacts";
    public const string ChangeLineMediumType = "change_line_medium_type";
    public const string ChangeSegmentMediumType = "change_segment_medium_type";

    // Device management — mutates devices/bus
    public const string StartDownload = "start_download";
    /// <summary>
    /// StartFirmwareUpdate is the one operation of this group in both IsBusOp and IsFileOp.
    /// </summary>
    public const string StartFirmwareUpdate = "start_firmware_update";
    /// <summary>
    /// Cancelling a download and reading its status are bus operations, unlike the general Cancel
    /// op.
    /// </summary>
    public const string CancelDownload = "cancel_download";
    public const string GetDownloadStatus = "get_download_status";
    public const string StartUnload = "start_unload";
    /// <summary>
    /// OverwriteIndividualAddress and ResetDevice are bus operations, unlike SetDeviceAddress
    /// above.
    /// </summary>
    public const string OverwriteIndividualAddress = "overwrite_individual_address";
    public const string ResetDevice = "reset_device";

    // Device access session
    public const string ConnectDeviceManagement = "connect_device_management";
    /// <summary>
    /// Connect and disconnect are bus operations, like the memory and property operations that
    /// follow.
    /// </summary>
    public const string DisconnectDeviceManagement = "disconnect_device_management";

    // Device access memory/properties/resources/maintenance
    public const string ReadMemory = "read_memory";
    public const string WriteMemory = "write_memory";
    public const string CompareMemory = "compare_memory";
    public const string ReadProperty = "read_property";
    public const string WriteProperty = "write_property";
    public const string CompareProperty = "compare_property";
    public const string WriteControlProperty = "write_control_property";
    public const string ReadFunctionProperty = "read_function_property";
    public const string InvokeFunctionProperty = "invoke_function_property";
    public const string ReadResource = "read_resource";
    public const string WriteResource = "write_resource";
    public const string GetDeviceDescriptor = "get_device_descriptor";
    /// <summary>
    /// The wire value shortens management to "mgmt", so it is not a snake_case copy of the constant
    /// name; clients must send exactly this string.
    /// </summary>
    public const string RestartDeviceManagement = "restart_device_mgmt";
    public const string MasterReset = "master_reset";
    public const string TryChangeAuthorization = "try_change_authorization";
    public const string UseToolKey = "use_tool_key";
    /// <summary>
    /// ReadHostFile is in both IsBusOp and IsFileOp.
    /// </summary>
    public const string ReadHostFile = "read_host_file";

    /// <summary>
    /// Matching against const strings uses ordinal, case-sensitive equality and returns false for
    /// null. The list holds 33 operations: the whole group communication section, both device
    /// management sections and the device access session. For example IsBusOp("ping_device") is
    /// true, while IsBusOp("Ping_Device") and IsBusOp("list_device_bus_interfaces") are false.
    /// Membership comes only from this list, not from the grouping above.
    /// </summary>
    public static bool IsBusOp(string op) => op is ReadGroupValue or WriteGroupValue or PingDevice or GetBusStatus
        or SubscribeGroupValues or PollGroupValues or UnsubscribeGroupValues
        or ConnectDeviceManagement or DisconnectDeviceManagement or ReadMemory or WriteMemory or CompareMemory
        or ReadProperty or WriteProperty or CompareProperty or WriteControlProperty or ReadFunctionProperty or InvokeFunctionProperty
        or ReadResource or WriteResource or GetDeviceDescriptor or RestartDeviceManagement or MasterReset
        or TryChangeAuthorization or UseToolKey or ResetDevice or OverwriteIndividualAddress
        or StartDownload or StartFirmwareUpdate or StartUnload or GetDownloadStatus or CancelDownload or ReadHostFile;

    /// <summary>
    /// Six operations, two of which (StartFirmwareUpdate and ReadHostFile) are also bus operations,
    /// so a caller checking both predicates gets true from each for them. For example
    /// IsFileOp("export_project") is true and IsFileOp("list_user_files") is false.
    /// </summary>
    public static bool IsFileOp(string op) => op is ExportSemanticData or ExportProject or ImportProductData
        or AddUserFile or StartFirmwareUpdate or ReadHostFile;
}
