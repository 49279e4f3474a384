// Stands in for the AWSXRayRecorder.Handlers.AspNetCore package, which is not served here.
// UseXRay adds a middleware that passes every request on; this stand-in records no segments.
namespace Microsoft.AspNetCore.Builder
{
    public static class XRayApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseXRay(this IApplicationBuilder app, string segmentName)
        {
            return app.Use((context, next) => next(context));
        }
    }
}
