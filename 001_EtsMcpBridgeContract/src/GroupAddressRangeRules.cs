/*
 * Checks raw KNX group addresses and StartWith offsets against an inclusive raw range and builds
 * error messages that show the address in the project's style. Both validators return null when
 * either bound is missing or the value fits. Otherwise they assemble a message from ParentLabel,
 * DecodeClause or OffsetExample, and EncodingSentence; Decode is used only to phrase these
 * messages.
 */
namespace EtsMcp.BridgeContract
{
    /// <summary>
    /// Group-address range rules expressed over the raw KNX address, so two-level ranges are not
    /// judged by their three-level decoded shadow. The decode is only used to phrase messages.
    /// </summary>
    public static class GroupAddressRangeRules
    {
        public const string ThreeLevelEncodingDoc = "main<<11 | middle<<8 | sub";
        public const string TwoLevelEncodingDoc = "main<<11 | sub";
        /// <summary>
        /// StartClampDoc is quoted word for word inside the StartWith error message.
        /// </summary>
        public const string StartClampDoc = "If the start address is greater than allowed, the largest allowed address is used";

        /// <summary>
        /// StartWith values are range-relative and must fit: the target is the raw range start plus
        /// the value, and the SDK silently clamps it down to the range's last address when it exceeds
        /// it. Reject at the boundary so a clamped start can never report OK.
        /// </summary>
        public static string ValidateStartOffsetInRange(long start, long? rangeStart, long? rangeEnd,
            GroupAddressStyleKind style = GroupAddressStyleKind.ThreeLevel)
        {
            // Without both bounds there is nothing to check against, so the offset is accepted as
            // given.
            if (!rangeStart.HasValue || !rangeEnd.HasValue) return null;
            if (start < 0)
                return "The startAddressOrOffset under StartWith is a range-relative offset (the target is the " +
                    "range start plus the value) and cannot be negative; pass 0 for the target " +
                    string.Format("range's first address (raw {0}).", rangeStart);
            // Example: range 1/1 spans raw 2304 to 2559, so offsets 0 to 255 fit. Offset 256
            // targets 2560 and is rejected, with the message naming the allowed offsets 0–255.
            var effective = rangeStart.Value + start;
            if (effective <= rangeEnd.Value) return null;
            var parent = ParentLabel(rangeStart.Value, rangeEnd.Value, style);
            // The span is the largest allowed offset, end minus start, not the number of
            // addresses.
            var spanSize = rangeEnd.Value - rangeStart.Value;
            return string.Format("startAddressOrOffset {0} under StartWith is a range-relative offset (the target is ", start)
                + "the range start plus the value — live-verified 2026-09-26: StartWith 2305 in the range 1/1 landed at "
                + "1/1/255, the range's last address, not at raw 2305), targeting "
                + string.Format("{0}+{1} = {2}, beyond the target range ", rangeStart, start, effective)
                + (parent.Length == 0 ? "" : parent + " ")
                + string.Format("(raw span {0}–{1}) — the SDK silently clamps such targets to the ", rangeStart, rangeEnd)
                + string.Format("range's last address (SDK doc: \"{0}\"); pass an offset in 0–{1}, ", StartClampDoc, spanSize)
                + OffsetExample(rangeStart.Value + 1, style) + "." + EncodingSentence(style);
        }

        /// <summary>
        /// Shows where offset 1 lands, starting from rangeStart + 1. For a three-level range
        /// starting at 2304 it reads 1/1/1 (raw 2305).
        /// </summary>
        private static string OffsetExample(long raw, GroupAddressStyleKind style)
        {
            switch (style)
            {
                case GroupAddressStyleKind.TwoLevel:
                    return string.Format("e.g. offset 1 → {0}/{1} (raw {2})", raw >> 11, raw & 0x07FF, raw);
                case GroupAddressStyleKind.Free:
                    return string.Format("e.g. offset 1 → raw {0}", raw);
                default:
                    var (m, md, s) = Decode(raw);
                    return string.Format("e.g. offset 1 → {0}/{1}/{2} (raw {3})", m, md, s, raw);
            }
        }

        public static string ValidateInRange(long raw, long? rangeStart, long? rangeEnd,
            GroupAddressStyleKind style = GroupAddressStyleKind.ThreeLevel)
        {
            if (!rangeStart.HasValue || !rangeEnd.HasValue) return null;
            // Both bounds are inclusive. In Free style the message carries no decoded form and no
            // encoding sentence.
            if (raw >= rangeStart.Value && raw <= rangeEnd.Value) return null;
            var parent = ParentLabel(rangeStart.Value, rangeEnd.Value, style);
            return string.Format("address {0} {1}, outside the parent range ", raw, DecodeClause(raw, style))
                + (parent.Length == 0 ? "" : parent + " ")
                + string.Format("(raw span {0}–{1}).{2}", rangeStart, rangeEnd, EncodingSentence(style));
        }

        private static string DecodeClause(long raw, GroupAddressStyleKind style)
        {
            switch (style)
            {
                case GroupAddressStyleKind.TwoLevel:
                    // Two-level addresses keep 11 bits of sub, so raw 4129 decodes to 2/33.
                    return string.Format("decodes to {0}/{1}", raw >> 11, raw & 0x07FF);
                case GroupAddressStyleKind.Free:
                    return "(free style: the raw value is the address)";
                default:
                    var (m, md, s) = Decode(raw);
                    return string.Format("decodes to {0}/{1}/{2}", m, md, s);
            }
        }

        private static string EncodingSentence(GroupAddressStyleKind style)
        {
            switch (style)
            {
                case GroupAddressStyleKind.TwoLevel:
                    return " Two-level raw encoding: main<<11 | sub — e.g. 2/33 = 4129.";
                case GroupAddressStyleKind.Free:
                    return "";
                default:
                    return " Three-level raw encoding: main<<11 | middle<<8 | sub — e.g. 2/2/4 = 4612.";
            }
        }

        private static string ParentLabel(long rangeStart, long rangeEnd, GroupAddressStyleKind style)
        {
            switch (style)
            {
                case GroupAddressStyleKind.TwoLevel:
                    // A two-level range is labelled by its main group.
                    return string.Format("{0}", rangeStart >> 11);
                case GroupAddressStyleKind.Free:
                    return "";
                default:
                    var (m0, mid0, _) = Decode(rangeStart);
                    var (m1, mid1, _) = Decode(rangeEnd);
                    // A range whose start and end fall in different middle groups is labelled by
                    // its main group only. Range 2304–2559 gives "1/1", while 2048–4095 spans
                    // middles 0 to 7 and gives "1".
                    return mid0 != mid1 ? string.Format("{0}", m0) : string.Format("{0}/{1}", m0, mid0);
            }
        }

        private static (long Main, long Middle, long Sub) Decode(long raw)
        {
            // In the three-level layout, main is every bit above bit 10, middle is the 3 bits 8–10
            // and sub is the low 8 bits. Raw 4612 = 2·2048 + 2·256 + 4 decodes to 2/2/4.
            return (raw >> 11, (raw >> 8) & 0x07, raw & 0xFF);
        }
    }
}
