/*
 * Checks channel selection arguments and applies them: Validate vets the combination of source,
 * module id and index, and Matches tests one candidate channel against them.
 */
using System;

namespace EtsMcp.BridgeContract
{
    public static class ChannelSelectionRules
    {
        public static string Validate(int? index, string source, string moduleId)
        {
            if (source != null && source != "device" && source != "module" && source != "both")
                return "channelSource must be device, module or both.";
            if (source == "device" && !string.IsNullOrEmpty(moduleId))
                return "channelSource=device cannot be combined with parentModuleInstanceId.";
            // An index alone cannot tell device channels from module channels, so it needs an
            // explicit source.
            if (index.HasValue && (index.Value < 0 || source == null || (source == "module" && string.IsNullOrEmpty(moduleId))))
                return "A non-negative channelCollectionIndex requires an explicit channelSource; " +
                    "module requires parentModuleInstanceId.";
            return null;
        }

        public static bool Matches(bool isModule, int ordinal, string refId, int? index, string wantedRefId, string source)
        {
            // A source of "both" or null lets device and module channels through. When an index is
            // given it takes precedence over the reference id, which is compared ordinally.
            if ((source == "device" && isModule) || (source == "module" && !isModule)) return false;
            return index.HasValue
                ? ordinal == index.Value
                : string.Equals(refId, wantedRefId, StringComparison.Ordinal);
        }
    }
}
