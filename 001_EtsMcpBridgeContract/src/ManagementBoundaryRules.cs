using System;

namespace EtsMcp.BridgeContract
{
    /// <summary>
    /// Safety-boundary normalizers a plugin management command may apply before the SDK layer.
    /// They never widen what the SDK accepts: every name still goes through <c>Enum.TryParse</c>
    /// afterward, so an invalid value stays rejected. Returning false leaves the value to reach
    /// <c>Enum.TryParse</c> unchanged.
    /// </summary>
    public static class ManagementBoundaryRules
    {
        /// <summary>
        /// Normalizes a case-insensitive enum <em>name</em> to its <c>Enum.GetNames</c> spelling for
        /// <c>parsed</c> (ETS names are already upper camel-case, so the SDK then accepts it). Numeric
        /// values, null-ish and padded strings return false and pass through to the SDK unchanged:
        /// only an exact name match under <see cref="StringComparison.OrdinalIgnoreCase"/> is rewritten.
        /// </summary>
        public static bool IsNamedEnumValue<TEnum>(string value, out TEnum parsed) where TEnum : struct, Enum
        {
            parsed = default(TEnum);
            // Whitespace-only input returns false before any name comparison.
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Only declared names are compared, so numeric strings like "1" never match and stay
            // with the caller's parse.
            foreach (var name in Enum.GetNames(typeof(TEnum)))
                if (string.Equals(name, value, StringComparison.OrdinalIgnoreCase))
                {
                    // Enum.Parse on the declared spelling cannot fail here; aliased names map to
                    // the same value.
                    parsed = (TEnum)Enum.Parse(typeof(TEnum), name);
                    return true;
                }
            return false;
        }
    }
}
