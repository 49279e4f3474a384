/*
 * String helpers for email local parts and byte sizes.
 */
namespace ValdeRo.Config.Utils;

public static class StringUtil {
    public static String TrimDomainFromEmail(String email) =>
        string.IsNullOrEmpty(email) ? email
                                    : email.IndexOf('@') is int x && x > 0 ? 
                                    email.Substring(0, x) : email;

    public static string HumanReadableByteSize(long byteSize) {
        string[] SizeSuffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        if (byteSize < 0)
            return "-" + HumanReadableByteSize(-byteSize);

        if (byteSize == 0)
            return "0 B";

        // The suffix index is the base-1024 exponent. For 1536 it is 1, and 1536/1024 formats as
        // "1.50 KB".
        int i = (int)Math.Log(byteSize, 1024);
        decimal bytes = (decimal)byteSize / (1L << (i * 10));
        return $"{bytes:n2} {SizeSuffixes[i]}";
    }
}
