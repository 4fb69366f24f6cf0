/*
 * Reply shape for listing interface object properties. Each property names its interface object
 * type and its data types, with sizes held as long values.
 */
using System.Collections.Generic;

namespace EtsMcp.BridgeContract;

public sealed class PropertyDataTypeInfo
{
    public string Name { get; set; } = string.Empty;
    public long Number { get; set; }
    public long Size { get; set; }
    public long ReadSize { get; set; }
}

public sealed class InterfaceObjectTypeInfo
{
    public string Name { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public long Number { get; set; }
}

public sealed class InterfaceObjectPropertyInfo
{
    public string Name { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public long Number { get; set; }
    public bool IsArray { get; set; }
    public InterfaceObjectTypeInfo? InterfaceObjectType { get; set; }
    public List<PropertyDataTypeInfo> PropertyDataTypes { get; set; } = new();
    /// <summary>
    /// Held separately from the list, so it can be null even when PropertyDataTypes has entries, or
    /// set when the list is empty; nothing here ties the two together.
    /// </summary>
    public PropertyDataTypeInfo? FirstPropertyDataType { get; set; }
    public string Parent { get; set; } = string.Empty;
    public int ParentCollectionPropertyCount { get; set; }
}

public sealed class InterfaceObjectPropertyListData
{
    public List<InterfaceObjectPropertyInfo> Properties { get; set; } = new();
}
