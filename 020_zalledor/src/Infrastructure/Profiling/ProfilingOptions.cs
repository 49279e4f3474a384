/*
 * Settings read from the "Profiling" section. By default X-Ray tracing is disabled and the segment
 * has a fixed name, until configuration changes either.
 */
using Amazon.XRay.Recorder.Core.Internal.Utils;


namespace zalledor.Infrastructure.Profiling {
    // These options are bound to appsettings.json configuration properties
    public class ProfilingOptions {
        public static readonly string CONFIG_SECTION_NAME = "Profiling";

        public bool Enabled { get; set; }

        public string XRaySegmentName { get; set; } = "quaratia-cloud";

        public XRayOptions XRay { get; set; } = new() { IsXRayTracingDisabled = true };
    }
}
