/*
 * Publishes CloudWatch metrics through static methods, with IMetricsService and a thin wrapper so
 * callers can depend on an interface. Every publish is skipped on-premises, and failures are
 * logged, not thrown. The single-metric overload tags its data with the EC2 instance id, fetched
 * once from instance metadata and cached. The tuple overload tags its data with the configured
 * host name and sends it through the MetricDatum overload.
 */
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using ValdeRo.Utility;
using System.Net.Http;
using System.Threading.Tasks;

namespace ValdeRo.Config.Utils; 

public interface IMetricsService {
  Task LogMetricAsync(string ns, string metricName, string unit = "Count", long value = 1L);
  Task LogMetricAsync(string ns, params MetricDatum[] data);
  Task LogMetricAsync(string ns, params (string, int)[] data);
}

public class CloudWatchMetricsService : IMetricsService {
  public Task LogMetricAsync(string ns, string metricName, string unit = "Count", long value = 1L) =>
    Metrics.LogMetricAsync(ns, metricName, unit, value);
  public Task LogMetricAsync(string ns, params MetricDatum[] data) =>
    Metrics.LogMetricAsync(ns, data);
  public Task LogMetricAsync(string ns, params (string, int)[] data) =>
    Metrics.LogMetricAsync(ns, data);
}

public static class Metrics {
  /// <summary>
  /// Instance id cache shared by all single-metric calls; it stays null until the first lookup.
  /// </summary>
  private static string? _instanceId;

  public static readonly string EmailerNamespace = "ValdeRo/Emailer";

  private static async Task<string?> GetInstanceId() {
    if (_instanceId != null) {
      return _instanceId;
    }

    // Any lookup failure, such as running outside EC2, caches "UNKNOWN", so the lookup is not
    // tried again.
    try {
      var httpClient = new HttpClient();
      _instanceId = await httpClient.GetStringAsync("http://169.254.169.254/latest/meta-data/instance-id");
    } catch {
      _instanceId = "UNKNOWN";
    }

    return _instanceId;
  }

  /// <summary>
  /// Sends one datum with the given unit (default "Count") and value (default 1), using the
  /// instance id as its dimension.
  /// </summary>
  public static async Task LogMetricAsync(string ns, string metricName, string unit = "Count", long value = 1L) {
    if (AxConfig.ON_PREM) {
      return;
    }

    try {
      var instanceId = await GetInstanceId();
      var cwClient = new Amazon.CloudWatch.AmazonCloudWatchClient();

      var putRequest = new PutMetricDataRequest {
        Namespace = ns,
        MetricData = new List<MetricDatum>()
      };

      var datum1 = new MetricDatum {
        MetricName = metricName,
        Timestamp = DateTime.UtcNow,
        Dimensions = new List<Dimension>
        {
          new Dimension {
            Name = "InstanceId",
            Value = instanceId
          }
        },
        Unit = unit,
        Value = value
      };

      putRequest.MetricData.Add(datum1);

      await cwClient.PutMetricDataAsync(putRequest);
      cwClient.Dispose();
    } catch (Exception ex) {
      Log.Error("Error putting cloudwatch metric", ex);
    }
  }

  public static async Task LogMetricAsync(string ns, params MetricDatum[] data) {
    if (AxConfig.ON_PREM) {
      return;
    }

    try {
      using (var cw = AwsHelpers.CloudWatchClient()) {
        var putRequest = new PutMetricDataRequest {
          Namespace = ns,
          MetricData = new List<MetricDatum>()
        };

        putRequest.MetricData.AddRange(data);

        await cw.PutMetricDataAsync(putRequest);
      }
    } catch (Exception ex) {
      Log.Error("Error putting cloudwatch metric", ex);
    }
  }

  public static async Task LogMetricAsync(string ns, params (string, int)[] data) {
    // Each (name, value) pair becomes a Count datum stamped now and tagged with this host, so
    // ("Sent", 3) records Sent=3.
    MetricDatum[] t = data.Select(x => makeDatum(x.Item1, x.Item2)).ToArray();
    await LogMetricAsync(ns, t);
  }

  private static MetricDatum makeDatum(string name, int value) =>
    new MetricDatum {
      MetricName = name,
      Timestamp = DateTime.UtcNow,
      Dimensions = new List<Dimension> {
        new Dimension { Name = "Host", Value = AxConfig.Current.AxShareHost! }
      },
      Unit = StandardUnit.Count,
      Value = value
    };

  public static MetricDatum GetEmailerMetricData(string metricName, long amount, string hostSubType) {
    // Names ending in "Time" are recorded in milliseconds and all others as counts. The Host
    // dimension is the configured host, a hyphen, then hostSubType.
    var metricUnit = metricName.EndsWith("Time") ? StandardUnit.Milliseconds : StandardUnit.Count;
    return new MetricDatum {
      MetricName = metricName,
      Timestamp = DateTime.UtcNow,
      Dimensions = new List<Dimension>
      {
        new Dimension {
          Name = "Host",
          Value = AxConfig.Current.AxShareHost + "-" + hostSubType
        }
      },
      Unit = metricUnit,
      Value = amount
    };
  }
}
