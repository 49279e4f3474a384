// Stands in for Amazon.AspNetCore.DataProtection.SSM, which is not served here: the builder
// extension that points the key ring at SSMXmlRepository over the SSM client in the container.
using Amazon.AspNetCore.DataProtection.SSM;
using Amazon.SimpleSystemsManagement;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Microsoft.AspNetCore.DataProtection
{
    public static class DataProtectionBuilderExtensions
    {
        public static IDataProtectionBuilder PersistKeysToAWSSystemsManager(this IDataProtectionBuilder builder, string parameterNamePrefix)
        {
            builder.Services.AddSingleton<IConfigureOptions<KeyManagementOptions>>(services =>
                new ConfigureOptions<KeyManagementOptions>(options =>
                {
                    options.XmlRepository = new SSMXmlRepository(services.GetRequiredService<IAmazonSimpleSystemsManagement>(), parameterNamePrefix);
                }));
            return builder;
        }
    }
}
