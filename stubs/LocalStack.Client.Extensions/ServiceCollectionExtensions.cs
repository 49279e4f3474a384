// Stands in for the LocalStack.Client.Extensions package, which is not served here. AddLocalStack
// binds the "LocalStack" settings section; AddAWSServiceLocalStack registers an AWS SDK client
// that, with UseLocalStack on, talks to the configured local endpoint (host, port, region and
// keys from that section), and otherwise is the ordinary AWS client from the AWS settings.
using System;
using Amazon.Extensions.NETCore.Setup;
using Amazon.Runtime;
using LocalStack.Client.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LocalStack.Client.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public const string SectionName = "LocalStack";

        public static IServiceCollection AddLocalStack(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<LocalStackOptions>(configuration.GetSection(SectionName));
            return services;
        }

        /// <summary>
        /// runInContainer is accepted for the callers' sake; the endpoint always comes from the
        /// settings' host and port.
        /// </summary>
        public static IServiceCollection AddAWSServiceLocalStack<TService>(this IServiceCollection services,
            ServiceLifetime lifetime = ServiceLifetime.Singleton, bool runInContainer = false) where TService : class, IAmazonService
        {
            services.Add(new ServiceDescriptor(typeof(TService), sp => CreateClient<TService>(sp), lifetime));
            return services;
        }

        private static TService CreateClient<TService>(IServiceProvider provider) where TService : class, IAmazonService
        {
            var options = provider.GetService<IOptions<LocalStackOptions>>()?.Value ?? new LocalStackOptions();
            if (!options.UseLocalStack)
            {
                var awsOptions = provider.GetService<AWSOptions>() ?? provider.GetRequiredService<IConfiguration>().GetAWSOptions();
                return awsOptions.CreateServiceClient<TService>();
            }

            var session = options.Session ?? new SessionOptions();
            var config = options.Config ?? new ConfigOptions();
            var local = new AWSOptions
            {
                Region = Amazon.RegionEndpoint.GetBySystemName(session.RegionName),
                Credentials = string.IsNullOrEmpty(session.AwsSessionToken)
                    ? new BasicAWSCredentials(session.AwsAccessKeyId, session.AwsAccessKey)
                    : new SessionAWSCredentials(session.AwsAccessKeyId, session.AwsAccessKey, session.AwsSessionToken)
            };
            local.DefaultClientConfig.ServiceURL = $"{(config.UseSsl ? "https" : "http")}://{config.LocalStackHost}:{config.EdgePort}";
            local.DefaultClientConfig.AuthenticationRegion = session.RegionName;
            return local.CreateServiceClient<TService>();
        }
    }
}
