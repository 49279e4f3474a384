/*
 * Records metrics under a namespace; the single-metric overload defaults to unit "Count" and value
 * 1.
 */
using Amazon.CloudWatch.Model;

namespace ValdeRo.Config.Utils;

public interface IMetricsService {
    Task LogMetricAsync(string ns, string metricName, string unit = "Count", long value = 1);

    Task LogMetricAsync(string ns, params MetricDatum[] data);
    Task LogMetricAsync(string ns, params (string, int)[] data);
}
