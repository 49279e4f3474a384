// Stands in for AWSSDK.CloudWatch, which is not served here: the client type that
// AWSOptions.CreateServiceClient builds and PutMetricDataAsync. No CloudWatch service can be had,
// so the client keeps the metrics it is given in memory, per namespace, and writes each to the trace.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;

namespace Amazon.CloudWatch
{
    public interface IAmazonCloudWatch : IAmazonService, IDisposable
    {
        static ClientConfig IAmazonService.CreateDefaultClientConfig() => new AmazonCloudWatchConfig();

        static IAmazonService IAmazonService.CreateDefaultServiceClient(AWSCredentials credentials, ClientConfig config) =>
            new AmazonCloudWatchClient(credentials, (AmazonCloudWatchConfig)config);

        Task<PutMetricDataResponse> PutMetricDataAsync(PutMetricDataRequest request, CancellationToken cancellationToken = default);
    }

    public class AmazonCloudWatchConfig : ClientConfig
    {
        public AmazonCloudWatchConfig()
            : base(new DefaultConfigurationProvider(new IDefaultConfiguration[] { new DefaultConfiguration { Name = DefaultConfigurationMode.Standard } }))
        {
        }

        public override string ServiceVersion => "2010-08-01";
        public override string UserAgent => "aws-sdk-dotnet-stub/CloudWatch";
        public override string RegionEndpointServiceName => "monitoring";

        public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) =>
            new Endpoint(ServiceURL ?? $"https://monitoring.{RegionEndpoint?.SystemName ?? "us-east-1"}.amazonaws.com");
    }

    public class AmazonCloudWatchClient : AmazonServiceClient, IAmazonCloudWatch
    {
        /// <summary>
        /// Shared by every client in the process and only ever grows, since nothing here reads or
        /// clears it; the real client keeps nothing and sends each request to CloudWatch.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<MetricDatum>> _Metrics = new ConcurrentDictionary<string, ConcurrentQueue<MetricDatum>>();

        public AmazonCloudWatchClient()
            : base(FallbackCredentialsFactory.GetCredentials(), new AmazonCloudWatchConfig())
        {
        }

        public AmazonCloudWatchClient(AWSCredentials credentials, AmazonCloudWatchConfig config)
            : base(credentials, config)
        {
        }

        public Task<PutMetricDataResponse> PutMetricDataAsync(PutMetricDataRequest request, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(request.Namespace))
            {
                throw new ArgumentException("Namespace is required", nameof(request));
            }

            var stored = _Metrics.GetOrAdd(request.Namespace, _ => new ConcurrentQueue<MetricDatum>());
            foreach (var datum in request.MetricData ?? new List<MetricDatum>())
            {
                stored.Enqueue(datum);
                var dimensions = string.Join(",", (datum.Dimensions ?? new List<Dimension>()).Select(d => d.Name + "=" + d.Value));
                Trace.WriteLine($"metric {request.Namespace}/{datum.MetricName} [{dimensions}] {datum.Value} {datum.Unit} at {datum.Timestamp:o}");
            }

            // Reports success with no network call and never looks at the cancellation token,
            // unlike the real client, which can fail or be cancelled.
            return Task.FromResult(new PutMetricDataResponse { HttpStatusCode = HttpStatusCode.OK });
        }
    }
}

namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class MetricDatum
    {
        public string MetricName { get; set; }
        public DateTime? Timestamp { get; set; }
        public List<Dimension> Dimensions { get; set; }
        public StandardUnit Unit { get; set; }
        public double? Value { get; set; }
    }

    public class PutMetricDataRequest : AmazonWebServiceRequest
    {
        public string Namespace { get; set; }
        public List<MetricDatum> MetricData { get; set; }
    }

    public class PutMetricDataResponse : AmazonWebServiceResponse
    {
    }
}

namespace Amazon.CloudWatch
{
    /// <summary>
    /// Only Count and Milliseconds are defined here; the real StandardUnit lists many more units.
    /// </summary>
    public class StandardUnit : ConstantClass
    {
        public static readonly StandardUnit Count = new StandardUnit("Count");
        public static readonly StandardUnit Milliseconds = new StandardUnit("Milliseconds");

        public StandardUnit(string value) : base(value)
        {
        }

        public static implicit operator StandardUnit(string value) => FindValue<StandardUnit>(value);
    }
}
