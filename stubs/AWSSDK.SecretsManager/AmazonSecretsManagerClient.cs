// Stands in for AWSSDK.SecretsManager, which is not served here: only the client type that
// AwsHelpers.SecretsManagerClient builds through AWSOptions.CreateServiceClient. The project calls no
// operation on it.
using System;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;

namespace Amazon.SecretsManager
{
    public interface IAmazonSecretsManager : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonSecretsManagerConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials credentials, ClientConfig config) =>
            new AmazonSecretsManagerClient(credentials, (AmazonSecretsManagerConfig)config);
    }

    public class AmazonSecretsManagerConfig : ClientConfig
    {
        public AmazonSecretsManagerConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[] { new DefaultConfiguration { Name = DefaultConfigurationMode.Standard } }))
        {
        }

        public override string ServiceVersion => "2017-10-17";
        public override string UserAgent => "aws-sdk-dotnet-stub/SecretsManager";
        public override string RegionEndpointServiceName => "secretsmanager";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            new Endpoint(ServiceURL ?? $"https://secretsmanager.{RegionEndpoint?.SystemName ?? "us-east-1"}.amazonaws.com");
    }

    public class AmazonSecretsManagerClient : AmazonServiceClient, IAmazonSecretsManager
    {
        public AmazonSecretsManagerClient(AWSCredentials credentials, AmazonSecretsManagerConfig config)
            : base(credentials, config)
        {
        }
    }
}
