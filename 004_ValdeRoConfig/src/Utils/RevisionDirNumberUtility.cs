/*
 * Extracts a revision number from a resource directory version string.
 */
using System.Text.RegularExpressions;

namespace ValdeRo.Config.Utils;

public static class RevisionDirNumberUtility {
    public static int GetRevisionDirNumber(string resourceDirVersion) {

        if (!string.IsNullOrEmpty(resourceDirVersion)) {

            // Needs four or more digits with at most one trailing lowercase letter: "1234a" gives
            // 1234, while "123" or "12x4" don't match.
            string compRegex = @"^(\d{4,})[a-z]?$";

            if (int.TryParse(Regex.Match(resourceDirVersion, compRegex).Groups[1].Value, out int revNumbered))
                return revNumbered;
        }

        // Fallback for null, empty, non-matching or int-overflowing input.
        return 2800;
    }
}
