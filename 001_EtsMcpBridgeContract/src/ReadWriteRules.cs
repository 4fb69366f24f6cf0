using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace EtsMcp.BridgeContract
{
    /// <summary>
    /// Pure filter predicates for the read_*-family contract ops.
    /// </summary>
    public static class ReadFilterRules
    {
        /// <summary>Substring containment, case-insensitive; a null/empty filter matches everything.</summary>
        public static bool NameContainsMatches(string nameContains, string name, string internalName)
        {
            if (string.IsNullOrEmpty(nameContains))
            {
                return true;
            }
            // A null Name or InternalName is compared as empty, so a non-empty filter never
            // matches it. A hit on either field is enough.
            return (name ?? string.Empty).IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0
                || (internalName ?? string.Empty).IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Exact ordinal id filter; a null/empty filter matches everything.</summary>
        public static bool IdMatches(string filterId, string id)
        {
            if (!string.IsNullOrEmpty(filterId))
            {
                // A null id is compared as empty, so a non-empty filter never matches it. The
                // comparison is ordinal and case-sensitive, unlike the name filters.
                return string.Equals(filterId, id ?? string.Empty, StringComparison.Ordinal);
            }
            return true;
        }

        /// <summary>The `activeOnly` filter: when activeOnly is true, keeps only the entries whose isActive is true; otherwise matches everything.</summary>
        public static bool ActiveOnlyMatches(bool? activeOnly, bool isActive) => !(activeOnly ?? false) || isActive;

        /// <summary>Whether a contract op asks for the valid values list (default true; only an explicit false leaves them out).</summary>
        public static bool IncludeValidValues(bool? includeValidValues) => includeValidValues != false;

        /// <summary>
        /// Whether one raw device parameter entry passes the three filters (nameContains contains-match against Name AND InternalName, parentModuleInstanceId exact ordinal match, activeOnly).
        /// </summary>
        public static bool MatchesParameter(DeviceParameterInfo entry, string nameContains, string parentModuleInstanceId, bool? activeOnly)
            => NameContainsMatches(nameContains, entry.Name, entry.InternalName)
                && IdMatches(parentModuleInstanceId, entry.ParentModuleInstanceId)
                && ActiveOnlyMatches(activeOnly, entry.IsActive);

        /// <summary>
        /// Whether one raw device group object entry passes the three filters (channelId exact ordinal match, parentModuleInstanceId exact ordinal match, activeOnly).
        /// </summary>
        public static bool MatchesGroupObject(DeviceGroupObjectInfo entry, string channelId, string parentModuleInstanceId, bool? activeOnly)
            => IdMatches(channelId, entry.ChannelId)
                && IdMatches(parentModuleInstanceId, entry.ParentModuleInstanceId)
                && ActiveOnlyMatches(activeOnly, entry.IsActive);

        /// <summary>The `manufacturer` filter: contains-match against the manufacturer name; a null/empty filter matches everything.</summary>
        public static bool ManufacturerMatches(string manufacturer, string name)
        {
            if (string.IsNullOrEmpty(manufacturer))
            {
                return true;
            }
            // Containment here is case-insensitive, the same as the name filter.
            return (name ?? string.Empty).IndexOf(manufacturer, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Portable, JSON-serializable copy of SDK object metadata; live SDK objects never cross the bridge.
    /// </summary>
    public sealed class SdkMetadataData
    {
        /// <summary>
        /// Null members are left out of the JSON, so a missing property means null on the reading
        /// side.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SdkObjectReferenceData? ParentInstallation { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SdkObjectReferenceData? ParentProject { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Id { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Puid { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? PersistedUniqueIdentifier { get; set; }
    }

    /// <summary>Portable copy of an SDK object reference: its type, text, folder reference and metadata.</summary>
    public sealed class SdkObjectReferenceData
    {
        /// <summary>
        /// Type is always written and defaults to empty rather than null.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Text { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FolderReferenceData? FolderReference { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SdkMetadataData? Metadata { get; set; }
    }

    /// <summary>Portable copy of an SDK folder reference.</summary>
    public sealed class FolderReferenceData
    {
    }

    /// <summary>Portable copy of SDK-style folder data.</summary>
    public sealed class FolderData
    {
        public SdkObjectReferenceData? Parent { get; set; }
        public string ParameterBlockId { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public SdkObjectReferenceData? ParentTreeElement { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SdkMetadataData? Metadata { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FolderTraversalData? Traversal { get; set; }
        /// <summary>
        /// The list starts empty and non-null, so an object with no children still serializes as
        /// [].
        /// </summary>
        public List<SdkObjectReferenceData> ChildGroupTreeElements { get; set; } = new List<SdkObjectReferenceData>();
    }

    /// <summary>Portable copy of a folder tree element's traversal data.</summary>
    public sealed class FolderTraversalData
    {
        public string? ParentReference { get; set; }
        /// <summary>
        /// Reference and ChildrenReferences start non-null, so readers need not check them for
        /// null.
        /// </summary>
        public FolderReferenceData Reference { get; set; } = new FolderReferenceData();
        public List<string> ChildrenReferences { get; set; } = new List<string>();
    }

    /// <summary>Portable copy of an SDK split info instance; the live SDK object never crosses the bridge.</summary>
    public sealed class SplitInfoData
    {
        public Guid Cookie { get; set; }
        public string SplitObjectType { get; set; } = string.Empty;
        public SdkObjectReferenceData? SplitRootObject { get; set; }
        public SdkObjectReferenceData? Parent { get; set; }
        public int? ParentCollectionSplitInfoCount { get; set; }
    }

    /// <summary>Pure boundary conversions for device parameter data: base64 strings on the wire, byte[] and typed values toward the SDK.</summary>
    public static class SdkReadWriteBoundaryRules
    {
        /// <summary>Converts a dataBase64 write-blob assignment into byte[]: assigned when dataSpecified and dataBase64 != null; unspecified/null left unset; invalid base64 → error; never throws.</summary>
        public static bool TryConvertBlobAssignment(bool dataSpecified, string? dataBase64, out byte[]? data, out string? error)
        {
            data = null;
            error = null;
            // When the blob is unspecified or null, the call succeeds with data left null, so the
            // caller leaves the existing blob unchanged. An empty string decodes to an empty array
            // instead.
            if (!dataSpecified || dataBase64 == null)
            {
                return true;
            }
            if (Base64Wire.TryDecode(dataBase64, out byte[]? decoded))
            {
                data = decoded;
                return true;
            }
            error = "The dataBase64 must contain valid base64.";
            return false;
        }

        /// <summary>Converts a requested value into byte[] for a raw parameter (base64 strings and integer byte arrays, checked against maxSize in bytes); never throws: invalid → error.</summary>
        public static bool TryConvertRawParameter(JsonElement value, bool isRaw, uint? maxSize, out byte[]? bytes, out string? error)
        {
            bytes = null;
            error = null;
            if (!isRaw)
            {
                return true;
            }
            // A null or absent raw value succeeds with bytes left null. Callers must tell this
            // case apart from an empty byte array.
            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            {
                return true;
            }
            if (value.ValueKind == JsonValueKind.String)
            {
                // An empty string is valid base64 and yields zero bytes, not an error.
                if (!Base64Wire.TryDecode(value.GetString(), out bytes))
                {
                    error = "The value must contain valid base64 for a raw parameter.";
                    bytes = null;
                    return false;
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                // The buffer is sized from the array length up front. Every element either fills
                // the next slot or returns an error, so a successful pass always leaves the buffer
                // completely filled.
                byte[] collected = new byte[value.GetArrayLength()];
                int collectedCount = 0;
                foreach (JsonElement element in value.EnumerateArray())
                {   // note: every wire element must BE a JSON byte integer (objects/strings/floats fail hard — never coerced).
                    // Each element must be a JSON number that fits an Int32 and lies in 0..255.
                    // Strings, objects, nested arrays, fractions and out-of-range numbers reject
                    // the whole array rather than being coerced or skipped. For example, [0, 255,
                    // 16] gives three bytes, while [256] or ["1"] fails.
                    if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int byteValue) || byteValue < 0 || byteValue > 255)
                    {
                        error = "Raw parameter arrays must contain only integer byte values (0..255).";
                        return false;
                    }
                    collected[collectedCount++] = (byte)byteValue;
                }
                bytes = collected;
            }
            else
            {
                error = "Raw parameter values must be a base64 string or an array of integer byte values.";
                return false;
            }
            // By this point both accepted branches have set bytes, so its length is defined. The
            // size is counted in decoded bytes, not base64 characters: with maxSize 4, "AAECAwQ="
            // decodes to 5 bytes and is rejected. A null maxSize means no size limit.
            if (maxSize != null && bytes.Length > maxSize.Value)
            {
                error = "The value exceeds the raw parameter maxSize in bytes.";
                bytes = null;
                return false;
            }
            return true;
        }

        /// <summary>Converts a requested value into an SDK typed value: null/Null-kind → null, raw → blob rules above, string → string, integer number → long else double, true/false → bool; any other kind → error naming the correct form.</summary>
        public static bool TryConvertParameterValue(JsonElement? value, bool isRaw, uint? maxSize, out object? sdkValue, out string? error)
        {
            sdkValue = null;
            error = null;
            // A missing value and an explicit JSON null both mean "no value" and succeed with a
            // null sdkValue. This happens before the raw check, so raw parameters accept null too.
            if (value == null || value.Value.ValueKind == JsonValueKind.Null || value.Value.ValueKind == JsonValueKind.Undefined)
            {
                return true;
            }
            JsonElement element = value.Value;
            // Raw parameters take only the blob forms of TryConvertRawParameter. A plain number or
            // boolean is rejected there and is never converted to a typed value.
            if (isRaw)
            {
                if (!TryConvertRawParameter(element, isRaw: true, maxSize, out byte[]? rawBytes, out error))
                {
                    return false;
                }
                sdkValue = rawBytes;
                return true;
            }
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    sdkValue = element.GetString();
                    return true;
                case JsonValueKind.Number:
                    // Integers that fit in a long are tried first, so 42 arrives as a long rather
                    // than a double. Numbers that are not integers or do not fit in a long fall
                    // through to the double path.
                    if (element.TryGetInt64(out long integerValue))
                    {
                        sdkValue = integerValue;
                        return true;
                    }
                    // A parsed value that is infinite or NaN is not passed on and drops to the
                    // error below, because such values have no valid JSON form on the way back.
                    if (element.TryGetDouble(out double doubleValue) && !double.IsInfinity(doubleValue) && !double.IsNaN(doubleValue))
                    {
                        sdkValue = doubleValue;
                        return true;
                    }
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    sdkValue = element.GetBoolean();
                    return true;
            }
            error = "The value must be a JSON number, string, boolean or null for a non-raw parameter.";
            return false;
        }
    }

    /// <summary>Pure range predicate for group range addresses.</summary>
    public static class GroupRangeAddressRules
    {
        /// <summary>Whether an address lies inside the SDK's 0..65535 range.</summary>
        public static bool IsInSdkRange(int address) => address >= 0 && address <= 65535;
    }

    /// <summary>Token budget constants and the warn/refuse threshold decision: unknown hosts apply the absolute fallback, known hosts use percentages of their context length.</summary>
    public static class TokenBudgetRules
    {
        /// <summary>CharsPerToken = 3.</summary>
        public const int CharsPerToken = 3;
        /// <summary>KnownContextWarnPercent = 85.</summary>
        public const int KnownContextWarnPercent = 85;
        /// <summary>KnownContextRefusePercent = 105.</summary>
        public const int KnownContextRefusePercent = 105;
        /// <summary>UnknownContextWarnTokens = 150000.</summary>
        public const long UnknownContextWarnTokens = 150000;

        /// <summary>Estimated-token count = char count divided by CharsPerToken.</summary>
        public static long EstimateTokens(long chars) => chars / CharsPerToken;

        /// <summary>The warn/refuse decision — absent or non-positive context length → unknown-host absolute fallback (UnknownContextWarnTokens); refuse/warn thresholds as percentages of the known context length, refuse checked first.</summary>
        public static TokenThreshold ThresholdDecision(long estimatedTokens, long? contextLength)
        {
            // A missing context length, zero or a negative value all mean the host is unknown. The
            // unknown case can only return Ok or Warn, never Refuse.
            if (contextLength == null || contextLength.Value <= 0)
            {
                // With 3 chars per token, the 150000-token fallback corresponds to roughly 450000
                // characters of response.
                return estimatedTokens >= UnknownContextWarnTokens ? TokenThreshold.Warn : TokenThreshold.Ok;
            }
            long length = contextLength.Value;
            // Both sides are scaled by 100 instead of dividing, so integer division does not
            // truncate the percentage. With a context length of 200000, refuse starts at 210000
            // estimated tokens (105%) and warn at 170000 (85%). Refuse is checked first because
            // any estimate at or above 105% is also at or above 85%.
            if (estimatedTokens * 100 >= length * KnownContextRefusePercent)
            {
                return TokenThreshold.Refuse;
            }
            if (estimatedTokens * 100 >= length * KnownContextWarnPercent)
            {
                return TokenThreshold.Warn;
            }
            return TokenThreshold.Ok;
        }
    }

    public static class CatalogSources
    {
        public const string Project = "project";
        public const string Unified = "unified";
        public const string GlobalProductStore = "globalProductStore";

        /// <summary>
        /// Pure check for the catalog ops' `source` contract field; null/empty is accepted (it is resolved by the host).
        /// </summary>
        public static string? ValidateSource(string? source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }
            // Comparison is case-insensitive. A null return means the source is accepted and
            // passed on as given.
            if (string.Equals(source, Project, StringComparison.OrdinalIgnoreCase) || string.Equals(source, Unified, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // globalProductStore is a known name but is still refused here, with its own
            // explanation instead of the unknown-source message.
            if (string.Equals(source, GlobalProductStore, StringComparison.OrdinalIgnoreCase))
            {
                return "The source 'globalProductStore' lists manufacturers of the global product store only — no documented DeviceCollection.Add overload accepts their product data (it reaches a project via Root.InternalizeProductData). Pass 'project' or 'unified', or omit source to auto-resolve.";
            }
            return "Unknown source '" + source + "'. Valid values: " + Project + ", " + Unified + ", " + GlobalProductStore + ".";
        }
    }

    /// <summary>
    /// Pure check for the optional addressAllocation/startAddressOrOffset parameters of the product insertion ops: a non-zero startAddressOrOffset requires 'StartWith'.
    /// </summary>
    public static class AddressAllocationRules
    {
        public const string RelevanceDoc = "The offset/start address parameter value is handled only if the AddressAllocation value is AddressAllocation.WithOffset or AddressAllocation.StartWith.";
        public const string WithOffsetDoc = "This address allocation is currently not supported and intended for later use.";
        public static string? Validate(string? addressAllocation, int startAddressOrOffset, bool allocationRequired = false)
        {
            if (addressAllocation == null || addressAllocation.Length == 0)
            {
                if (allocationRequired)
                {
                    return "The addressAllocation is required; pass FirstFree, Append, StartWith or LastFree.";
                }
                // Without an allocation, any non-zero value is rejected outright, including
                // negative or out-of-range ones, so no range message is given on this path.
                if (startAddressOrOffset != 0)
                {
                    return "A non-zero startAddressOrOffset is not used without addressAllocation 'StartWith'" + " (SDK doc: '" + RelevanceDoc + "'); pass addressAllocation 'StartWith' or startAddressOrOffset 0.";
                }
                return null;
            }
            // Matching is case-insensitive, so "startWith" and "STARTWITH" are both accepted.
            string normalized = addressAllocation.ToLowerInvariant();
            if (normalized != "firstfree" && normalized != "append" && normalized != "lastfree" && normalized != "startwith")
            {
                if (normalized == "withoffset")
                {   // note: WithOffset is documented as not supported, so it is rejected rather than passed on.
                    return "The addressAllocation 'WithOffset' is documented by the SDK as not supported" + " ('" + WithOffsetDoc + "') and is rejected; pass FirstFree, Append, StartWith or LastFree.";
                }
                return "Unknown addressAllocation '" + addressAllocation + "'. Valid values: FirstFree, Append, StartWith, WithOffset, LastFree.";
            }
            // The range check runs only for a recognised allocation and before the StartWith
            // check. So 70000 with Append reports the range error, not the "not used" error.
            if (startAddressOrOffset < 0 || startAddressOrOffset > 65535)
            {
                return "The startAddressOrOffset must be between 0 and 65535.";
            }
            if (startAddressOrOffset != 0 && !string.Equals(addressAllocation, "StartWith", StringComparison.OrdinalIgnoreCase))
            {
                return "The startAddressOrOffset is not used by the addressAllocation '" + addressAllocation + "'" + " (SDK doc: '" + RelevanceDoc + "'); pass 'StartWith' to use a start address, or startAddressOrOffset 0.";
            }
            return null;
        }
    }

    /// <summary>
    /// Pure check: every contract op that copies/adds devices accepts at most ONE target puid. Shared so the copy and add ops cannot diverge.
    /// </summary>
    public static class TargetRules
    {
        public static string? ValidateExclusive(params string?[] puids)
        {
            // Null and empty strings both count as "not given". Passing no puids at all is valid
            // and returns null.
            int givenCount = puids.Where(p => !string.IsNullOrEmpty(p)).Count();
            if (givenCount > 1)
            {
                return "Pass at most one target puid — the SDK's DeviceCollection.Add/Copy overloads carry at most one target object (line, segment, building part or trade); multiple targets would be silently ignored.";
            }
            return null;
        }

        /// <summary>
        /// Device-add contract: at most ONE topology owner (line, segment, building part, or trade); useProductHardware2Program requires a line or segment target.
        /// </summary>
        public static string? ValidateDeviceAdd(
            string? linePuid,
            string? segmentPuid,
            string? buildingPartPuid,
            string? tradePuid,
            bool useProductHardware2Program)
        {
            string? exclusive = ValidateExclusive(linePuid, segmentPuid, buildingPartPuid, tradePuid);
            if (exclusive != null)
            {
                return exclusive;
            }
            // This runs only after exclusivity has passed, so at most one target is present here.
            // The hardware2program form fails when the only target is a building part or trade, or
            // when there is no target at all.
            if (useProductHardware2Program && string.IsNullOrEmpty(linePuid) && string.IsNullOrEmpty(segmentPuid))
            {
                return "The useProductHardware2Program identity form is documented for line and segment targets only (DeviceCollection.Add(Line/Segment, Product, Hardware2Program, …) — \"The specified product and hardware2program must be from the same Hardware!\"); pass linePuid or segmentPuid.";
            }
            return null;
        }
    }

    /// <summary>
    /// Placement contract: exactly ONE owning object per operation — a trade or a building part. Passing both or neither is rejected.
    /// </summary>
    public static class PlacementRules
    {
        public static string? Validate(string? tradePuid, string? buildingPartPuid)
        {
            bool tradeGiven = !string.IsNullOrEmpty(tradePuid);
            bool buildingPartGiven = !string.IsNullOrEmpty(buildingPartPuid);
            // Both-given is checked before neither-given, so each case gets its own message. Empty
            // strings count as not given.
            if (tradeGiven && buildingPartGiven)
            {
                return "Pass exactly one target puid — tradePuid XOR buildingPartPuid; the SDK's placement Link/Unlink members live on exactly one owning object (a trade or a building part), so passing both has no documented meaning.";
            }
            if (!tradeGiven && !buildingPartGiven)
            {
                return "Pass a target puid — tradePuid or buildingPartPuid; the SDK's placement Link/Unlink members live on exactly one owning object (a trade or a building part), and placement without a target is not a documented member (moving a device OUT of topology is move_devices_to_unassigned).";
            }
            return null;
        }
    }

    /// <summary>
    /// Pure validation of the `write_group_address_strategy` contract op's strategy selector: at most one of start value and offset, and the start value range check (0..65535).
    /// </summary>
    public static class GroupAddressStrategyRules
    {
        public static string? Validate(int? strategyStartAddressOrOffset, int? strategyOffset)
        {
            // Passing both values is rejected before any range check. Only the start value is
            // range-checked; any strategyOffset value passes through, including a negative one.
            if (strategyStartAddressOrOffset != null && strategyOffset != null)
            {
                return "Pass either strategyStartAddressOrOffset (the startValue factory — \"The starting address value.\") or strategyOffset (the offset factory — \"The offset to its original address value.\"), not both; they select different CreateNewThisRange overloads.";
            }
            if (strategyStartAddressOrOffset != null && (strategyStartAddressOrOffset.Value < 0 || strategyStartAddressOrOffset.Value > 65535))
            {
                return "The strategyStartAddressOrOffset must be between 0 and 65535.";
            }
            return null;
        }
    }

    /// <summary>
    /// Pure extension check for the `export_rdf` contract op (extensions .ttl / .jsonld / .json).
    /// </summary>
    public static class ExportPathRules
    {
        /// <summary>Allowed export extensions: Turtle, JSON-LD, plain JSON.</summary>
        public static readonly string[] AllowedExtensions = new[] { ".ttl", ".jsonld", ".json" };
        /// <summary>Null means allowed; otherwise the reason the extension is rejected.</summary>
        public static string? UnsupportedExtensionReason(string fileName)
        {
            string extension = ExtensionOf(fileName ?? string.Empty);
            if (extension.Length == 0)
            {
                return "The fileName has no file extension; the export supports " + string.Join(", ", AllowedExtensions) + ".";
            }
            foreach (string allowed in AllowedExtensions)
            {
                if (string.Equals(extension, allowed, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return "The fileName extension '" + extension + "' is not supported; the export supports " + string.Join(", ", AllowedExtensions) + ".";
        }

        /// <summary>The extension after the last '.' of the last path segment ('/' treated like '\'); empty when there is none.</summary>
        private static string ExtensionOf(string fileName)
        {
            // Forward slashes are mapped to backslashes so that both separator styles end the last
            // path segment the same way.
            string normalized = fileName.Replace('/', '\\');
            int separator = normalized.LastIndexOf('\\');
            int dot = normalized.LastIndexOf('.');
            // If the last dot comes before the last separator, it belongs to a directory name:
            // "a.b\\file" has no extension. A trailing dot, as in "file.", also means no
            // extension. A bare ".ttl" has its dot after the missing separator (-1) and counts as
            // the extension.
            if (dot <= separator || dot >= normalized.Length - 1)
            {
                return string.Empty;
            }
            return normalized.Substring(dot);
        }
    }

    /// <summary>The bounds check for read_project_file's optional maxLength chunk size: a positive byte count, capped at 4 MiB, unset means the 65536-byte default.</summary>
    public static class HostFileReadRules
    {
        /// <summary>Default chunk size when maxLength is unset.</summary>
        public const int DefaultMaxLength = 65536;
        /// <summary>Smallest chunk size (1 byte).</summary>
        public const int MinMaxLength = 1;
        /// <summary>4 MiB hard cap per read_project_file call.</summary>
        public const int MaxMaxLength = 4 * 1024 * 1024;
        /// <summary>Byte window scanned for a NUL byte when classifying a file as binary.</summary>
        public const int SniffWindowBytes = 8192;
        /// <summary>Null when maxLength is unset or in [MinMaxLength, MaxMaxLength]; otherwise the reason with the supplied value.</summary>
        public static string? ValidateMaxLengthReason(int? maxLength)
        {
            // Null is accepted here; the caller then applies DefaultMaxLength. Both bounds are
            // inclusive, so 1 and 4194304 pass.
            if (maxLength != null && (maxLength.Value < MinMaxLength || maxLength.Value > MaxMaxLength))
            {
                return "The maxLength must be between " + MinMaxLength + " and " + MaxMaxLength + " bytes (got " + maxLength.Value + ").";
            }
            return null;
        }
    }

    /// <summary>Base64 transport for SDK byte[] members (standard alphabet, optional padding).</summary>
    public static class Base64Wire
    {
        /// <summary>Guidance text for base64-decode errors.</summary>
        public const string DecodeErrorMessage = "The data is not valid base64 — pass the binary content's base64 encoding (standard alphabet, optional padding).";

        /// <summary>Encodes bytes for the wire (null or empty input → empty string).</summary>
        public static string Encode(byte[]? bytes) => bytes != null && bytes.Length > 0 ? System.Convert.ToBase64String(bytes) : string.Empty;

        /// <summary>Decodes a wire payload; false when the text is null or not valid base64.</summary>
        public static bool TryDecode(string? text, out byte[] bytes)
        {
            // bytes is set to an empty array before any return, so callers never see a null array
            // even when decoding fails.
            bytes = Array.Empty<byte>();
            if (text == null)
            {
                return false;
            }
            try
            {
                // Convert.FromBase64String throws FormatException for invalid input. That
                // exception is turned into a false return, so decoding never throws on bad text.
                bytes = System.Convert.FromBase64String(text);
                return true;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>The rf_fast_ack contract op's RF mode validation: ReadyFast (fast) or Slow (slow).</summary>
    public static class RfFastAckRules
    {
        public const string ReadyFast = "ReadyFast";
        public const string Slow = "Slow";
        public static string? ValidateRfMode(string rfMode)
        {
            // A null rfMode fails both comparisons and reaches the error message. The match is
            // case-insensitive.
            if (string.Equals(rfMode, ReadyFast, StringComparison.OrdinalIgnoreCase)
                || string.Equals(rfMode, Slow, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return "Unknown or missing rfMode '" + rfMode + "'. Valid values: " + ReadyFast + " (fast) or " + Slow + " (slow) — RFRxCapabilities.Ready is not an RF Multi mode.";
        }
    }

    /// <summary>The try_change_authorization_key contract op's key checks (range 0..4294967295; a null key is not a key write).</summary>
    public static class TryChangeAuthorizationKeyRules
    {
        /// <summary>True when an explicit key is supplied.</summary>
        public static bool IsKeyWrite(long? newBcuKey) => newBcuKey != null;

        /// <summary>True when a provided key is inside 0..4294967295; a null key is always true.</summary>
        public static bool IsInSdkRange(long? newBcuKey) => newBcuKey == null || (newBcuKey.Value >= 0 && newBcuKey.Value <= 4294967295);
    }

    /// <summary>
    /// These strings are the wire values both sides compare. Renaming one breaks matching on the
    /// other side even though the code still compiles.
    /// </summary>
    public static class BridgeErrorCodes
    {
        public const string DeviceManagementBusy = "device_management_busy";
        public const string ConnectionNotFound = "connection_not_found";
        public const string ConnectionStale = "connection_stale";
        public const string ConnectionLimit = "connection_limit";
        public const string UnknownOp = "unknown_op";
        public const string InvalidArgs = "invalid_args";
        public const string NoProject = "no_project";
        public const string NotImplemented = "not_implemented";
        public const string InternalError = "internal_error";
        public const string NotFound = "not_found";
        public const string BusOperationsDisabled = "bus_operations_disabled";
        public const string KeyMaterialDisabled = "key_material_disabled";
        public const string NoConnection = "no_connection";
        public const string GroupValueTimeout = "group_value_timeout";
        public const string BusOperationFailed = "bus_operation_failed";
        public const string NotSubscribed = "not_subscribed";
        public const string ValueOutOfRange = "value_out_of_range";
        public const string DeviceLocked = "device_locked";
        public const string NotAllowedByLicensing = "not_allowed_by_licensing";
        public const string Cancelled = "cancelled";
        public const string ValidationFailed = "validation_failed";
        public const string WriteForbidden = "write_forbidden";
        public const string DeviceManagementForbidden = "device_management_forbidden";
        public const string DeviceSecured = "device_secured";
        public const string DeviceBroken = "device_broken";
        public const string NotActive = "not_active";
        public const string UndoMarkerPending = "undo_marker_pending";
        public const string FileAccessDisabled = "file_access_disabled";
        public const string AccessDenied = "access_denied";
        public const string NotTextFile = "not_text_file";
        public const string ProductDataUnavailable = "product_data_unavailable";
        public const string WaitingForUserInput = "waiting_for_user_input";
        public const string BridgeOffline = "bridge_offline";
        public const string Timeout = "timeout";
        public const string ProtocolError = "protocol_error";
        public const string IncompatibleVersion = "incompatible_version";
        public const string ProjectChanged = "project_changed";
        public const string TrackingReset = "tracking_reset";
        public const string EventsLost = "events_lost";
    }

    public enum GroupAddressStyleKind
    {
        TwoLevel,
        ThreeLevel,
        Free,
    }

    /// <summary>The 3-way token budget decision returned by TokenBudgetRules.ThresholdDecision.</summary>
    public enum TokenThreshold
    {
        /// <summary>Below the warn threshold.</summary>
        Ok,
        /// <summary>At or above the warn threshold.</summary>
        Warn,
        /// <summary>At or above the refuse threshold.</summary>
        Refuse,
    }

    /// <summary>Wire codes of the broker control channel.</summary>
    public static class BrokerErrorCodes
    {
        /// <summary>
        /// These are the wire codes of the control channel, which are kept separate from the bridge
        /// error codes.
        /// </summary>
        public const string ProjectRequired = "project_required";
        public const string ProjectUnavailable = "project_unavailable";
        public const string ProjectAmbiguous = "project_ambiguous";
        public const string Incompatible = "incompatible";
        public const string InvalidAttachToken = "invalid_attach_token";
        public const string InvalidRequest = "invalid_request";
        public const string ProjectMismatch = "project_mismatch";
    }

    /// <summary>Broker control operation names ($broker.* forms are reserved for the control channel).</summary>
    public static class BrokerOps
    {
        /// <summary>
        /// The "$broker." prefix marks control operations so they cannot be confused with ordinary
        /// contract ops.
        /// </summary>
        public const string Projects = "$broker.projects";
        public const string Acquire = "$broker.acquire";
        public const string Release = "$broker.release";
        public const string Info = "$broker.info";
    }

    /// <summary>Broker setup protocol version, pipe name, default dashboard endpoint and setup line size bound.</summary>
    public static class BrokerProtocol
    {
        /// <summary>
        /// The setup version matches the "v1" suffix of the pipe name, so the two change together.
        /// </summary>
        public const int SetupVersion = 1;
        public const string SetupPipeName = "ets-mcp.setup.v1";
        public const string DefaultEndpoint = "http://localhost:5000";
        /// <summary>
        /// This is the upper bound, in bytes, for one setup line.
        /// </summary>
        public const int MaxSetupLineBytes = 16384;
    }

    /// <summary>Values of the broker attach 'role' field.</summary>
    public static class BrokerRoles
    {
        public const string Panel = "panel";
        public const string Proxy = "proxy";
        public const string Dashboard = "dashboard";
    }

    /// <summary>Broker control-plane client: lists projects, acquires and releases targets, and reports broker info.</summary>
    public interface IBrokerControl
    {
        Task<ProjectListData> ListProjectsAsync(CancellationToken cancellationToken);
        Task<TargetLease> AcquireTargetAsync(string? expectedProjectGuid, CancellationToken cancellationToken);
        Task<ReleaseTargetData> ReleaseTargetAsync(string targetSessionId, CancellationToken cancellationToken);
        Task<BrokerConnectionInfo> GetInfoAsync(CancellationToken cancellationToken);
    }
}
