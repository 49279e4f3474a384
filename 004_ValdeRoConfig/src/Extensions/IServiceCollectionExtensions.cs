/*
 * Registers one OpenSearch client, built from the bound OpensearchConfig options the first time it
 * is resolved. The options pick the transport (plain HTTP with basic credentials, or AWS SigV4
 * signing) and switch on debug output and certificate acceptance, so OpensearchConfig must be
 * bound before first resolution.
 */
using Amazon;
using ValdeRo.Config;
using Quaratia.Cloud.Search.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenSearch.Client;
using OpenSearch.Client.JsonNetSerializer;
using OpenSearch.Net;
using OpenSearch.Net.Auth.AwsSigV4;
using System.Security.Cryptography.X509Certificates;

namespace ValdeRo.Config.Extensions
{
    public static class IServiceCollectionExtensions
    {
        public static IServiceCollection AddOpensearchClient(this IServiceCollection services)
        {
            services.AddSingleton<IOpenSearchClient>(sp =>
            {
                var opensearchConfig = sp.GetRequiredService<IOptions<OpensearchConfig>>().Value;

                var pool = new SingleNodeConnectionPool(opensearchConfig.ClusterUri);
                // Without basic auth, requests are signed with AWS SigV4 for the US East 1 region
                // and service name "es"; the region is fixed here, not read from configuration.
                HttpConnection httpConnection = opensearchConfig.UseBasicAuth ? new HttpConnection() : new AwsSigV4HttpConnection(RegionEndpoint.USEast1, "es");
                var settings = new ConnectionSettings(pool, httpConnection, (builtIn, values) => new JsonNetSerializer(builtIn, values, () =>
                {
                    var settings = new Newtonsoft.Json.JsonSerializerSettings();
                    settings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
                    settings.Converters = [new OpensearchDocumentJsonConverter()];
                    return settings;
                })).DefaultFieldNameInferrer(p => p);

                if (opensearchConfig.UseBasicAuth)
                {
                    settings.BasicAuthentication(opensearchConfig.Username, opensearchConfig.Password);
                }

                if (opensearchConfig.DisableDirectStreaming)
                {
                    // Every request and response body is buffered in memory so it can be read back
                    // from the call details.
                    settings.EnableDebugMode().PrettyJson().DisableDirectStreaming();
                }

                if (opensearchConfig.DisableCertificateValidation)
                {
                    // Any server certificate is accepted.
                    settings.ServerCertificateValidationCallback(CertificateValidations.AllowAll);
                }

                var openSearchClient = new OpenSearchClient(settings);
                return openSearchClient;
            });
            return services;
        }
    }
}
