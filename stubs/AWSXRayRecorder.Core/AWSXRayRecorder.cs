// Stands in for the AWSXRayRecorder.Core package, which is not served here. X-Ray needs its daemon
// and AWS; this stand-in only keeps the recorder zalledor builds (its options and the strategy for
// a missing trace context) as the process-wide instance. It sends no trace segments anywhere.
using Amazon.XRay.Recorder.Core.Internal.Utils;
using Amazon.XRay.Recorder.Core.Strategies;
using Microsoft.Extensions.Configuration;

namespace Amazon.XRay.Recorder.Core.Internal.Utils
{
    /// <summary>Recorder settings, bound from configuration.</summary>
    public class XRayOptions
    {
        public bool IsXRayTracingDisabled { get; set; }
    }
}

namespace Amazon.XRay.Recorder.Core.Strategies
{
    public enum ContextMissingStrategy
    {
        RUNTIME_ERROR,
        LOG_ERROR
    }
}

namespace Amazon.XRay.Recorder.Core
{
    public class AWSXRayRecorder
    {
        public static AWSXRayRecorder Instance { get; private set; } = new AWSXRayRecorder(new XRayOptions(), ContextMissingStrategy.LOG_ERROR);

        public XRayOptions XRayOptions { get; }
        public ContextMissingStrategy ContextMissingStrategy { get; }

        internal AWSXRayRecorder(XRayOptions options, ContextMissingStrategy contextMissingStrategy)
        {
            XRayOptions = options ?? new XRayOptions();
            ContextMissingStrategy = contextMissingStrategy;
        }

        /// <summary>Makes the given recorder the process-wide instance.</summary>
        public static void InitializeInstance(IConfiguration configuration = null, AWSXRayRecorder recorder = null)
        {
            Instance = recorder ?? new AWSXRayRecorder(new XRayOptions(), ContextMissingStrategy.LOG_ERROR);
        }
    }

    public class AWSXRayRecorderBuilder
    {
        private ContextMissingStrategy _ContextMissingStrategy = ContextMissingStrategy.LOG_ERROR;

        public AWSXRayRecorderBuilder WithContextMissingStrategy(ContextMissingStrategy strategy)
        {
            _ContextMissingStrategy = strategy;
            return this;
        }

        public AWSXRayRecorder Build(XRayOptions options)
        {
            return new AWSXRayRecorder(options, _ContextMissingStrategy);
        }
    }
}
