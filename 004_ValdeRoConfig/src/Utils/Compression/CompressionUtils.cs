/*
 * Decides whether to compress for a resource directory version, with a non-null configured setting
 * taking priority over the version rule. Examples: "6000" gives true, "50000" false, "95000" true,
 * "4999" false.
 */
using ValdeRo.Config.Utils.Compression;

namespace ValdeRo.Config.Utils.Compression;

public static class CompressionUtils {
    private const int MIN_RPBUILD_USES_COMPRESSION = 5000;
    private const int MIN_RPHGREV_USES_COMPRESSION = 90000;

    public static bool UseCompression(string resourceDirVersion) {
        if (AxConfig.Current.UseCompression != null) return AxConfig.Current.UseCompression.Value;

        var revNumber = RevisionDirNumberUtility.GetRevisionDirNumber(resourceDirVersion);

        return revNumber > MIN_RPHGREV_USES_COMPRESSION || (revNumber < 10000 && revNumber > MIN_RPBUILD_USES_COMPRESSION);
    }
}
