using ValdeRo.Config.Utils;
using ValdeRo.Model.NH.Caching;

namespace zalledor.Utils
{
    public static class RedisExtensions
    {
        public const string CacheMetricsNamespace = "ValdeRo/Cache";

        /// <summary>
        /// Counts one cache error of this kind as a CloudWatch metric without waiting for it;
        /// Metrics sends nothing on-prem.
        /// </summary>
        public static void ReportCacheErrorToCloudwatch(CacheErrorType errorType)
        {
            _ = Metrics.LogMetricAsync(CacheMetricsNamespace, "CacheError" + errorType);
        }
    }
}
