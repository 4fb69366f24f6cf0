/*
 * Shapes of a catalog listing request and its paged reply. The reply nests by manufacturer: each
 * manufacturer holds its catalog items and its hardware, and each hardware entry holds its
 * hardware-to-program links and, optionally, products. Optional members marked JsonIgnore
 * WhenWritingNull are left out of the serialized JSON when null, so a reply carries only the
 * details that were filled in. Lists start empty rather than null, so consumers can iterate them
 * without null checks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EtsMcp.BridgeContract;

/// <summary>
/// Every filter is nullable, so an omitted filter stays null and can be told apart from an explicit
/// value such as an Offset of 0.
/// </summary>
public sealed class ListCatalogDevicesArgs
{
    public string? Source { get; set; }
    public int? Offset { get; set; }
    public int? Limit { get; set; }
    public string? Manufacturer { get; set; }
}

/// <summary>
/// Flat description of one catalog item. Every string member starts as an empty string, so a
/// missing value reads as empty rather than null, and the bool flags default to false.
/// </summary>
public sealed class CatalogDeviceInfo
{
    public string Name { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string ApplicationProgramNumber { get; set; } = string.Empty;
    public string ApplicationVersion { get; set; } = string.Empty;
    public string ReplacesVersions { get; set; } = string.Empty;
    public string MaskVersion { get; set; } = string.Empty;
    public string MinEtsVersion { get; set; } = string.Empty;
    public string OrderNumber { get; set; } = string.Empty;
    public string MediumTypes { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool NoDownloadWithoutPlugin { get; set; }
    public bool IsAvailableLocally { get; set; }
    public bool IsSecureEnabled { get; set; }
    public bool IsCoupler { get; set; }
    public bool Broken { get; set; }
    public bool ReImportRequired { get; set; }
    public string ApplicationProgramName { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Series { get; set; } = string.Empty;
    public string WidthInMillimeter { get; set; } = string.Empty;
    public string BusCurrent { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string NonRegRelevantDataVersion { get; set; } = string.Empty;
    public string DefaultLanguage { get; set; } = string.Empty;
    public bool RequiresExternalSoftware { get; set; }
    public bool IsRailMounted { get; set; }
    public int ParentCollectionCatalogItemCount { get; set; }
    public string ParentCatalogSection { get; set; } = string.Empty;
}

/// <summary>
/// Groups one manufacturer's catalog items and hardware. The metadata, count and language members
/// below are nullable and dropped from output when unset, while Name, Source, KnxManufacturerId and
/// the two lists carry no ignore condition.
/// </summary>
public sealed class CatalogManufacturerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public List<CatalogDeviceInfo> CatalogItems { get; set; } = new();
    public string KnxManufacturerId { get; set; } = string.Empty;
    public List<GlobalStoreHardwareInfo> Hardware { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SdkMetadataData? Metadata { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ApplicationProgramsCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BaggagesCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CatalogSectionsCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HardwareCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentCollectionManufacturerCount { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultLanguage { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OrderNumberFormattingScript { get; set; }

    /// <summary>
    /// Unsigned 16-bit, so a set value lies in the range 0 to 65535.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? CompatibilityGroup { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SdkObjectReferenceData>? CompatibilityGroupMembers { get; set; }
}

/// <summary>
/// One hardware item with its hardware-to-program links. Products is the only list here that may be
/// null, and it is then omitted, while Hardware2Programs starts empty.
/// </summary>
public sealed class GlobalStoreHardwareInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<GlobalStoreHardware2ProgramInfo> Hardware2Programs { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExternalProductData>? Products { get; set; }

    public bool IsAccessory { get; set; }
    public bool HasIndividualAddress { get; set; }
    public bool HasApplicationProgram { get; set; }
    public bool HasApplicationProgram2 { get; set; }
    public bool IsPowerSupply { get; set; }
    public bool IsChoke { get; set; }
    public bool IsCoupler { get; set; }
    public int ProductCount { get; set; }
}

/// <summary>
/// Product entry of a hardware item.
/// </summary>
public sealed class ExternalProductData
{
}

/// <summary>
/// One hardware-to-program link, with id, number and version fields for two application programs;
/// fields that are not filled stay empty strings.
/// </summary>
public sealed class GlobalStoreHardware2ProgramInfo
{
    public string Id { get; set; } = string.Empty;
    public string ApplicationProgramId { get; set; } = string.Empty;
    public string ApplicationProgram2Id { get; set; } = string.Empty;
    public string ApplicationProgramNumber { get; set; } = string.Empty;
    public string ApplicationProgramVersion { get; set; } = string.Empty;
    public string ApplicationProgram2Number { get; set; } = string.Empty;
    public string ApplicationProgram2Version { get; set; } = string.Empty;
    public string OriginalManufacturerId { get; set; } = string.Empty;
    public string MediumTypes { get; set; } = string.Empty;
}

/// <summary>
/// The two language members are omitted when null, while the pagination members that follow carry
/// no ignore condition.
/// </summary>
public sealed class CatalogDeviceListData
{
    public string Source { get; set; } = string.Empty;
    public List<CatalogManufacturerInfo> Manufacturers { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProductLanguage { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PresentationLanguage { get; set; }

    /// <summary>
    /// Offset, Limit, ReturnedCount and Total are plain ints that default to 0, which reads the
    /// same as an explicit zero. Only NextOffset is nullable and can express absence, and with no
    /// ignore condition a null there is written rather than dropped under default serializer
    /// options.
    /// </summary>
    public bool PaginationApplied { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
    public int ReturnedCount { get; set; }
    public int Total { get; set; }
    public bool HasMore { get; set; }
    public int? NextOffset { get; set; }
}
