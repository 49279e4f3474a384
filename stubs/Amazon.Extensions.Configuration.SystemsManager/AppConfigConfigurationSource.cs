// Stands in for Amazon.Extensions.Configuration.SystemsManager, which is not served here: the AWS
// AppConfig configuration source and AddAppConfig. No AppConfig service can be had, so the provider
// it builds hands on no settings; the other sources of the builder stay in force.
using System;
using Microsoft.Extensions.Configuration;

namespace Amazon.Extensions.Configuration.SystemsManager.AppConfig
{
    public class AppConfigConfigurationSource : IConfigurationSource
    {
        public string ApplicationId { get; set; }
        public string EnvironmentId { get; set; }
        public string ConfigProfileId { get; set; }
        public TimeSpan? ReloadAfter { get; set; }

        public IConfigurationProvider Build(IConfigurationBuilder builder) => new AppConfigConfigurationProvider();
    }

    public class AppConfigConfigurationProvider : ConfigurationProvider
    {
    }
}

namespace Microsoft.Extensions.Configuration
{
    using Amazon.Extensions.Configuration.SystemsManager.AppConfig;

    public static class AppConfigExtensions
    {
        public static IConfigurationBuilder AddAppConfig(this IConfigurationBuilder builder, AppConfigConfigurationSource source)
        {
            if (string.IsNullOrEmpty(source.ApplicationId) || string.IsNullOrEmpty(source.EnvironmentId) || string.IsNullOrEmpty(source.ConfigProfileId))
            {
                throw new ArgumentException("ApplicationId, EnvironmentId and ConfigProfileId are required", nameof(source));
            }

            return builder.Add(source);
        }
    }
}
