/*
 * Sets up request profiling from ProfilingOptions: optional AWS X-Ray tracing, plus MiniProfiler
 * with its includes endpoint. Turning profiling off also forces X-Ray off, and the recorder is set
 * up before any middleware is added.
 */
using Amazon.XRay.Recorder.Core;
using Amazon.XRay.Recorder.Core.Strategies;
using Amazon.XRay.Recorder.Handlers.AwsSdk;
using zalledor.Infrastructure.Profiling;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace zalledor.Middleware;

public static class ProfilingMiddlewareExtensions
{
    public static IApplicationBuilder UseProfiling(this IApplicationBuilder app)
    {
        var options = app.ApplicationServices.GetRequiredService<IOptions<ProfilingOptions>>().Value;

        if (options == null) return app;

        if (!options.Enabled)
        {
            // This writes to the resolved options object itself, so the X-Ray check below sees
            // tracing as disabled.
            options.XRay.IsXRayTracingDisabled = true;
        }

        if (!options.XRay.IsXRayTracingDisabled)
        {
            var recorder = new AWSXRayRecorderBuilder()
                .WithContextMissingStrategy(ContextMissingStrategy.RUNTIME_ERROR)
                .Build(options.XRay);

            // Installs the recorder globally and traces the DynamoDB and S3 SDK clients. A missing
            // trace context then raises an error instead of being ignored.
            AWSXRayRecorder.InitializeInstance(null, recorder);
            AWSSDKHandler.RegisterXRay<Amazon.DynamoDBv2.IAmazonDynamoDB>();
            AWSSDKHandler.RegisterXRay<Amazon.S3.IAmazonS3>();
        }

        if (options is { Enabled: true })
        {
            app.UseXRay(options.XRaySegmentName);

            app.UseMiniProfiler();

            app.UseMiniProfilerIncludes();
        }

        return app;
    }
}
