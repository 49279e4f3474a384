/*
 * Adds HttpContext extensions that protect and unprotect session strings under one fixed
 * data-protection purpose, resolving services from the request's service provider. A decryption
 * failure is logged and returned as null, so callers must handle null. Encryption errors are not
 * caught and propagate to the caller.
 */
using Quaratia.DataProtection;
using ValdeRo.Constants;
using ValdeRo.Utility;

namespace zalledor.Utils
{
    public static class SessionEncryption
    {
        public static string SessionEncrypt(this HttpContext context, string toEncrypt)
        {
            return DataProtectionHelpers.Protect(toEncrypt, AxConstants.SessionEncryptionPurpose, context.RequestServices);
        }

        public static string SessionDecrypt(this HttpContext context, string toDecrypt)
        {
            return Decrypt(toDecrypt, context.RequestServices);
        }

        private static string Decrypt(string toDecrypt, IServiceProvider provider)
        {
            try
            {
                return DataProtectionHelpers.Unprotect(toDecrypt, AxConstants.SessionEncryptionPurpose, provider);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to decrypt session", ex);
                return null;
            }
        }
    }
}
