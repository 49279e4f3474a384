/*
 * Sets up ASP.NET Core data protection and wraps the protect and unprotect calls. Key storage is
 * picked once, at registration: in memory for tests, DbXmlRepository on premises, otherwise AWS
 * Systems Manager. The helper methods then get protectors by purpose from the built service
 * provider.
 */
using System;
using Amazon;
using Amazon.SimpleSystemsManagement;
using Quaratia.DataProtection;
using ValdeRo.Config;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Quaratia.DataProtection
{
    public static class DataProtectionHelpers
    {
        public static IDataProtectionBuilder AddQuaratiaDataProtection(this IServiceCollection servicesCollection, bool isTestEnvironment)
        {
            var dataPersistenceBuilder = servicesCollection.AddDataProtection();
            if (isTestEnvironment)
            {
                // Keys live only in memory, so anything protected becomes unreadable after a
                // restart.
                dataPersistenceBuilder.UseEphemeralDataProtectionProvider();
            }
            else
            {
                if (AxConfig.ON_PREM)
                {
                    // Work around to let ASP.NET know how to create a DbXmlRepository
                    servicesCollection.AddSingleton<IConfigureOptions<KeyManagementOptions>>(services =>
                    {
                        return new ConfigureOptions<KeyManagementOptions>(options =>
                        {
                            options.XmlRepository = new DbXmlRepository();
                        });
                    });
                }
                else
                {
                    var ssm = AwsHelpers.SsmClient(RegionEndpoint.USEast1.SystemName);
                    // The SSM client is registered as a singleton before keys are persisted under
                    // the configured parameter path.
                    servicesCollection.AddSingleton(ssm);
                    dataPersistenceBuilder.PersistKeysToAWSSystemsManager(AxConfig.Current.AwsDataProtectionKeysPath);
                }
            }

            // Apps that share this name and key store can unprotect each other's payloads, and
            // changing the name makes existing payloads unreadable.
            dataPersistenceBuilder.SetApplicationName("axshare");

            return dataPersistenceBuilder;
        }

        /// <summary>
        /// The purpose must match exactly between Protect and Unprotect, or unprotecting fails.
        /// </summary>
        public static string Protect(string toProtect, string purpose, IServiceProvider provider)
        {
            var protector = provider.GetDataProtector(purpose);
            return protector.Protect(toProtect);
        }

        public static string Unprotect(string toUnprotect, string purpose, IServiceProvider provider)
        {
            var protector = provider.GetDataProtector(purpose);
            return protector.Unprotect(toUnprotect);
        }

        public static string Protect(string toProtect, string purpose, TimeSpan timeSpan, IServiceProvider provider)
        {
            // The payload carries its own expiry, and the time-limited wrapper adds its own
            // purpose, so only UnprotectTimeLimited with the same purpose can read it back.
            var protector = provider.GetDataProtector(purpose).ToTimeLimitedDataProtector();
            return protector.Protect(toProtect, timeSpan);
        }

        public static string UnprotectTimeLimited(string toUnprotect, string purpose, IServiceProvider provider)
        {
            IDataProtector protector = provider.GetDataProtector(purpose).ToTimeLimitedDataProtector();
            // Throws once the embedded expiry has passed, even when the key and purpose are right.
            return protector.Unprotect(toUnprotect);
        }
    }
}
