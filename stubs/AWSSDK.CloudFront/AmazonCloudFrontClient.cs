// Stands in for AWSSDK.CloudFront, which is not served here: the client type that
// AWSOptions.CreateServiceClient builds and CreateInvalidationAsync. No CloudFront distribution can
// be had, so the client checks the batch as the service would, keeps each invalidation in memory per
// distribution and reports it done.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudFront.Model;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;

namespace Amazon.CloudFront
{
    public interface IAmazonCloudFront : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonCloudFrontConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials credentials, ClientConfig config) =>
            new AmazonCloudFrontClient(credentials, (AmazonCloudFrontConfig)config);

        Task<CreateInvalidationResponse> CreateInvalidationAsync(CreateInvalidationRequest request, CancellationToken cancellationToken = default);
    }

    public class AmazonCloudFrontConfig : ClientConfig
    {
        public AmazonCloudFrontConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[] { new DefaultConfiguration { Name = DefaultConfigurationMode.Standard } }))
        {
        }

        public override string ServiceVersion => "2020-05-31";
        public override string UserAgent => "aws-sdk-dotnet-stub/CloudFront";
        public override string RegionEndpointServiceName => "cloudfront";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            new Endpoint(ServiceURL ?? "https://cloudfront.amazonaws.com");
    }

    public class AmazonCloudFrontClient : AmazonServiceClient, IAmazonCloudFront
    {
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<Invalidation>> _Invalidations = new ConcurrentDictionary<string, ConcurrentQueue<Invalidation>>();

        public AmazonCloudFrontClient(AWSCredentials credentials, AmazonCloudFrontConfig config)
            : base(credentials, config)
        {
        }

        /// <summary>
        /// Unlike the real client, which sends the request to CloudFront, this one contacts
        /// nothing: it stores the invalidation in a static per-distribution queue shared by all
        /// clients and answers at once.
        /// </summary>
        public Task<CreateInvalidationResponse> CreateInvalidationAsync(CreateInvalidationRequest request, CancellationToken cancellationToken = default)
        {
            var paths = request.InvalidationBatch?.Paths;
            if (string.IsNullOrEmpty(request.DistributionId) || paths?.Items == null || paths.Quantity != paths.Items.Count)
            {
                // Where the real client raises an AmazonCloudFrontException (for a missing field,
                // or InconsistentQuantities from the service), this stub throws ArgumentException.
                throw new ArgumentException("A distribution id and a path list whose Quantity matches its Items are required", nameof(request));
            }

            // The real service answers a new invalidation with status InProgress and completes it
            // later; this stub gives Completed at once.
            var invalidation = new Invalidation
            {
                Id = Guid.NewGuid().ToString("N").ToUpperInvariant(),
                Status = "Completed",
                CreateTime = DateTime.UtcNow,
                InvalidationBatch = request.InvalidationBatch
            };
            _Invalidations.GetOrAdd(request.DistributionId, _ => new ConcurrentQueue<Invalidation>()).Enqueue(invalidation);

            return Task.FromResult(new CreateInvalidationResponse
            {
                Invalidation = invalidation,
                Location = $"/2020-05-31/distribution/{request.DistributionId}/invalidation/{invalidation.Id}",
                HttpStatusCode = HttpStatusCode.Created
            });
        }
    }
}

namespace Amazon.CloudFront.Model
{
    public class Paths
    {
        public List<string> Items { get; set; }
        public int? Quantity { get; set; }
    }

    public class InvalidationBatch
    {
        public InvalidationBatch()
        {
        }

        public InvalidationBatch(Paths paths, string callerReference)
        {
            Paths = paths;
            CallerReference = callerReference;
        }

        public Paths Paths { get; set; }
        public string CallerReference { get; set; }
    }

    public class Invalidation
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public DateTime? CreateTime { get; set; }
        public InvalidationBatch InvalidationBatch { get; set; }
    }

    public class CreateInvalidationRequest : AmazonWebServiceRequest
    {
        public CreateInvalidationRequest()
        {
        }

        public CreateInvalidationRequest(string distributionId, InvalidationBatch invalidationBatch)
        {
            DistributionId = distributionId;
            InvalidationBatch = invalidationBatch;
        }

        public string DistributionId { get; set; }
        public InvalidationBatch InvalidationBatch { get; set; }
    }

    public class CreateInvalidationResponse : AmazonWebServiceResponse
    {
        public Invalidation Invalidation { get; set; }
        public string Location { get; set; }
    }
}
