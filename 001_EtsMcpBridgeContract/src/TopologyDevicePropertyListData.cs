/*
 * Reply shape for a device's property parameters: a list of entries under a Puid. Each entry
 * carries naming text, location fields such as object index, property id and byte and bit offsets,
 * optional union placement, and the value as raw JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

public sealed class DevicePropertyParameterInfo
{
    public string Name { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ModuleDefinitionName { get; set; } = string.Empty;
    public string Access { get; set; } = string.Empty;
    public string SuffixText { get; set; } = string.Empty;
    public string ApplicationProgram { get; set; } = string.Empty;
    public string Parent { get; set; } = string.Empty;
    public string ParentModuleDef { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Id { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UnionId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ApplicationProgramId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentModuleDefId { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ParentCollectionKind { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentCollectionCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentCollectionUnionCount { get; set; }

    /// <summary>
    /// ObjectIndex and ObjectType are nullable but carry no ignore condition, so they can be null
    /// yet are not dropped by the attribute used above.
    /// </summary>
    public int? ObjectIndex { get; set; }
    public int? ObjectType { get; set; }
    public int Occurrence { get; set; }
    public int PropertyId { get; set; }
    public long PropertyOffset { get; set; }
    public int PropertyBitOffset { get; set; }
    /// <summary>
    /// UnionOffset, UnionBitOffset and IsDefaultUnionParameter are nullable, unlike the property
    /// offsets, so they can stay unset together.
    /// </summary>
    public long? UnionOffset { get; set; }
    public int? UnionBitOffset { get; set; }
    public bool? IsDefaultUnionParameter { get; set; }
    public string? BaseIndex { get; set; }
    public string? BaseOffset { get; set; }
    public string? BaseOccurrence { get; set; }

    /// <summary>
    /// JsonElement keeps the value as an untyped JSON fragment, so a number, string, object or
    /// array passes through without a fixed CLR type; null means no value was set.
    /// </summary>
    public JsonElement? Value { get; set; }

    public bool LegacyPatchAlways { get; set; }

    public string? BaseValue { get; set; }

    public int ParentCollectionParameterCount { get; set; }
}

public sealed class DevicePropertyParameterListData
{
    public string Puid { get; set; } = string.Empty;
    public List<DevicePropertyParameterInfo> PropertyParameters { get; set; } = new();
}
