// Stands in for the AWSXRayRecorder.Handlers.System.Net package, which is not served here. The
// tracing handler passes each request to the handler it wraps and returns its response; this
// stand-in records no trace segments.
using System.Net.Http;

namespace Amazon.XRay.Recorder.Handlers.System.Net
{
    public class HttpClientXRayTracingHandler : DelegatingHandler
    {
        public HttpClientXRayTracingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }
    }
}
