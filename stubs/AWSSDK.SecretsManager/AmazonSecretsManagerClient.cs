// Stands in for AWSSDK.SecretsManager, which is not served here: the client type that
// AwsHelpers.SecretsManagerClient builds through AWSOptions.CreateServiceClient, and GetSecretValueAsync
// (020's AwsSharedSecretService). The call is the service's JSON 1.1 request, signed with AWS
// Signature V4 by AWSSDK.Core and posted to the client's endpoint (ServiceURL when set).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.SecretsManager.Model;

namespace Amazon.SecretsManager
{
    public interface IAmazonSecretsManager : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonSecretsManagerConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials credentials, ClientConfig config) =>
            new AmazonSecretsManagerClient(credentials, (AmazonSecretsManagerConfig)config);

        Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request, CancellationToken cancellationToken = default);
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
        private static readonly HttpClient s_HttpClient = new HttpClient();
        private readonly AWSCredentials _Credentials;

        public AmazonSecretsManagerClient(AWSCredentials credentials, AmazonSecretsManagerConfig config)
            : base(credentials, config)
        {
            _Credentials = credentials;
        }

        public async Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request, CancellationToken cancellationToken = default)
        {
            var body = new Dictionary<string, string> { ["SecretId"] = request.SecretId };
            if (request.VersionStage != null) body["VersionStage"] = request.VersionStage;

            var endpoint = Config.DetermineServiceOperationEndpoint(new ServiceOperationEndpointParameters(request)).URL;
            var signed = new DefaultRequest(request, "SecretsManager")
            {
                Endpoint = new Uri(endpoint),
                HttpMethod = "POST",
                ResourcePath = "/",
                Content = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)),
                OverrideSigningServiceName = "secretsmanager",
            };
            signed.Headers["X-Amz-Target"] = "secretsmanager.GetSecretValue";
            signed.Headers["Content-Type"] = "application/x-amz-json-1.1";
            new AWS4Signer().Sign(signed, Config, null, _Credentials);

            using var message = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(signed.Content) };
            foreach (var header in signed.Headers)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                else if (!header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Sent once with no retry; the real client retries throttled and server-error replies
            // under its retry policy.
            using var response = await s_HttpClient.SendAsync(message, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Every failure becomes a plain AmazonServiceException with the status and raw
                // body as its message, where the real client throws the matching service
                // exception, such as ResourceNotFoundException, with its error code set.
                throw new AmazonServiceException($"GetSecretValue failed ({(int)response.StatusCode}): {json}");
            }

            using var doc = JsonDocument.Parse(json);
            // Only SecretString is read, so a binary secret gives null; the real response also
            // carries its binary value, ARN, name and version.
            var secret = doc.RootElement.TryGetProperty("SecretString", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return new GetSecretValueResponse { SecretString = secret, HttpStatusCode = response.StatusCode };
        }
    }
}
