/*
 * Parses and renders datapoint type ids of the form main or main.sub, where an empty id asks for
 * the type to be cleared.
 */
using System;
using System.Globalization;

namespace EtsMcp.BridgeContract
{
    public static class DatapointTypeIdRules
    {
        /// <summary>
        /// The wire form is an ETS-style DPT id: unsigned decimal main, or main.sub with an
        /// unsigned decimal sub. Empty clears the group address datapoint type.
        /// </summary>
        public static string ValidateForm(string dpt, out uint main, out uint? sub, out bool clear)
        {
            main = 0; sub = null; clear = false;
            var trimmed = dpt == null ? null : dpt.Trim();
            // Input made only of whitespace also counts as a clear request.
            if (trimmed == null || trimmed.Length == 0) { clear = true; return null; }
            var parts = trimmed.Split('.');
            uint parsedMain;
            // NumberStyles.None accepts digits only. Input such as "+5", "5." (whose sub part is
            // empty), "5.1.2" and values beyond the uint range all reach the error message.
            if (parts.Length == 1 && uint.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out parsedMain))
            {
                main = parsedMain;
                return null;
            }
            if (parts.Length == 2 &&
                uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out parsedMain) &&
                uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var s))
            {
                main = parsedMain;
                sub = s;
                return null;
            }
            return "The dpt '" + (dpt ?? string.Empty) + "' is not an ETS-style DPT id: pass the main " +
                "type alone (\"5\") or main.sub (\"5.001\"), or an empty dpt to clear the group address's " +
                "datapoint type.";
        }

        public static string RenderId(uint main, uint? sub)
        {
            // The sub is zero-padded to at least three digits: (5, 1) renders "5.001" and (5,
            // 1234) renders "5.1234". Main is never padded, so parsing "005.1" and rendering it
            // gives "5.001".
            return sub.HasValue
                ? main.ToString(CultureInfo.InvariantCulture) + "." + sub.Value.ToString("000", CultureInfo.InvariantCulture)
                : main.ToString(CultureInfo.InvariantCulture);
        }
    }
}
