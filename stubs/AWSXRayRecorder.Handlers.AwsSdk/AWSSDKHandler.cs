// Stands in for the AWSXRayRecorder.Handlers.AwsSdk package, which is not served here. Registering
// an AWS client type for tracing changes nothing: the clients' calls go through unchanged, since
// this stand-in sends no trace segments.
namespace Amazon.XRay.Recorder.Handlers.AwsSdk
{
    public static class AWSSDKHandler
    {
        public static void RegisterXRay<T>()
        {
        }
    }
}
