/*
 * Identity-provider entity bound to a subinstance. It has lookups by subinstance and by
 * upper-cased name, a helper that saves one sample provider, and a factory that returns an unsaved
 * provider with a random five-character-range name not already used as a shortcut key.
 */
using System;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class IdentityProvider : IdObject
    {
        public virtual Guid SubInstanceId { get; set; }

        public virtual string Certificate { get; set; }

        public virtual string SignOnUrl { get; set; }

        public virtual string LogOutUrl { get; set; }

        public virtual string ChangePasswordUrl { get; set; }

        public virtual string Name { get; set; }

        public virtual bool Exclusive { get; set; }
        
        public virtual bool AllowCreateNewAccountsAutomatically { get; set; }

        public static void MakeOneIdP(ISession session)
        {
            const string certificate =
                "-----BEGIN CERTIFICATE-----\r\n" +
                "MIICgTCCAeoCCQCbOlrWDdX7FTANBgkqhkiG9w0BAQUFADCBhDELMAkGA1UEBhMC\r\n" +
                "Tk8xGDAWBgNVBAgTD0FuZHJlYXMgU29sYmVyZzEMMAoGA1UEBxMDRm9vMRAwDgYD\r\n" +
                "VQQKEwdVTklORVRUMRgwFgYDVQQDEw9mZWlkZS5lcmxhbmcubm8xITAfBgkqhkiG\r\n" +
                "9w0BCQEWEmFuZHJlYXNAdW5pbmV0dC5ubzAeFw0wNzA2MTUxMjAxMzVaFw0wNzA4\r\n" +
                "MTQxMjAxMzVaMIGEMQswCQYDVQQGEwJOTzEYMBYGA1UECBMPQW5kcmVhcyBTb2xi\r\n" +
                "ZXJnMQwwCgYDVQQHEwNGb28xEDAOBgNVBAoTB1VOSU5FVFQxGDAWBgNVBAMTD2Zl\r\n" +
                "aWRlLmVybGFuZy5ubzEhMB8GCSqGSIb3DQEJARYSYW5kcmVhc0B1bmluZXR0Lm5v\r\n" +
                "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDivbhR7P516x/S3BqKxupQe0LO\r\n" +
                "NoliupiBOesCO3SHbDrl3+q9IbfnfmE04rNuMcPsIxB161TdDpIesLCn7c8aPHIS\r\n" +
                "KOtPlAeTZSnb8QAu7aRjZq3+PbrP5uW3TcfCGPtKTytHOge/OlJbo078dVhXQ14d\r\n" +
                "1EDwXJW1rRXuUt4C8QIDAQABMA0GCSqGSIb3DQEBBQUAA4GBACDVfp86HObqY+e8\r\n" +
                "BUoWQ9+VMQx1ASDohBjwOsg2WykUqRXF+dLfcUH9dWR63CtZIKFDbStNomPnQz7n\r\n" +
                "bK+onygwBspVEbnHuUihZq3ZUdmumQqCw4Uvs/1Uvq3orOo/WJVhTyvLgFVK2Qar\r\n" +
                "Q4/67OZfHd7R+POBXhophSMv1ZOo\r\n" +
                "-----END CERTIFICATE-----";
            var idp = new IdentityProvider
                {
                    Certificate = certificate,
                    SignOnUrl = "http://idp.example/simplesaml-idp/saml2/idp/SSOService.php",
                    LogOutUrl = "http://idp.example/simplesaml-idp/saml2/idp/SingleLogoutService.php",
                    ChangePasswordUrl = "http://idp.example/simplesaml-idp/saml2/idp/SingleLogoutService.php",
                    Name = "sample"
                };

            // The caller must already have an open transaction. It is committed here and a new one
            // is begun, so the caller ends up in a fresh transaction.
            session.Save(idp);
            session.GetCurrentTransaction().Commit();
            session.BeginTransaction();
        }

        public static IdentityProvider GetForSubInstance(Guid subInstanceId, ISession session)
        {
            // Returns null when no provider matches. NHibernate throws if more than one row has
            // this subinstance.
            return session.QueryOver<IdentityProvider>().Where(idp => idp.SubInstanceId == subInstanceId).SingleOrDefault();
        }

        public static IdentityProvider GetIdentityProviderByName(string name, ISession session)
        {
            // The name is upper-cased before comparing, the same form CreateIdentity stores. A
            // null name throws before the query runs.
            var query = session.CreateCriteria<IdentityProvider>()
                .Add(Restrictions.Eq("Name", name.ToUpper()));

            return query.UniqueResult<IdentityProvider>();
        }

        /// <summary>
        /// These bounds equal 36^4 and 36^5 − 1, the range of five-digit base-36 numbers.
        /// </summary>
        private const long ID_MIN_VALUE = 1679616L;
        private const long ID_MAX_VALUE = 60466175L;
        private const int ID_GEN_RETRIES = 5;

        private static string GetRandomName()
        {
            Random random = Base36.GetRandom();
            byte[] bytes = new byte[8];
            long value = -1;

            while (value < ID_MIN_VALUE)
            {
                random.NextBytes(bytes);
                // On a little-endian machine this clears the top three bytes, so the Int64 is
                // non-negative and below 2^40. The modulo maps it into 0..60466175, and the loop
                // retries any result below the minimum. For example, raw 100,000,000 % 60,466,176
                // = 39,533,824, which is accepted.
                bytes[5] = 0;
                bytes[6] = 0;
                bytes[7] = 0;
                value = BitConverter.ToInt64(bytes, 0) % (ID_MAX_VALUE + 1);
            }

            return Base36.FromLong(value);
        }

        public static IdentityProvider CreateIdentity(ISession session)
        {
            var idp = new IdentityProvider();

            var name = "";

            // Tries up to five random names, each checked through ShortcutKey.GetFromShortcut. The
            // first unused one wins. Five collisions in a row return null instead of a provider.
            int count = ID_GEN_RETRIES;
            while (count > 0)
            {
                name = GetRandomName();
                var existingIdp = ShortcutKey.GetFromShortcut(name, session);
                if (existingIdp == null)
                    break;

                count--;
                if (count == 0)
                    return null;
            }

            // The returned provider is not saved, so the caller must persist it. Its name is
            // stored upper-case to match the lookup in GetIdentityProviderByName.
            idp.Name = name.ToUpper();

            return idp;
        }
    }
}
