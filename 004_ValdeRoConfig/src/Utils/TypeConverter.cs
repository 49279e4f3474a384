/*
 * Parses strings to nullable values, returning null when input is empty or unparsable.
 */
namespace ValdeRo.Config.Utils;

public static class TypeConverter {
    public static int? ToInt(this string val) {
        if (string.IsNullOrEmpty(val))
            return null;

        if (!int.TryParse(val, out var x))
            return null;

        return x;
    }

    /// <summary>
    /// Accepts "true" or "false" in any letter case; "1" gives null.
    /// </summary>
    public static bool? ToBool(this string val) {
        if (string.IsNullOrEmpty(val))
            return null;

        if (!bool.TryParse(val, out var x))
            return null;

        return x;
    }
}
