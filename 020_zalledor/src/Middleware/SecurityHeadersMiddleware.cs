/*
 * Adds browser security headers to responses. UseSecurityHeaders installs an inline
 * Referrer-Policy step for non-on-premises deployments, then content-type and XSS protection
 * middleware, and, outside on-premises, HstsMiddleware. HSTS is sent only for secure,
 * non-development requests to hosts that pass the cloud page host check.
 */
using ValdeRo.Config;
using Joonasw.AspNetCore.SecurityHeaders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using ValdeRo.Utility;
using zalledor.Utils;

namespace zalledor.Middleware;

public static class SecurityHeadersMiddlewareExtensions
{
    /// <summary>
    /// Matches the host case-insensitively against two domain suffixes and two exact account
    /// hostnames; Host.Host excludes the port.
    /// </summary>
    public static bool IsQuaratiaCloudPageRequest(HttpContext context)
    {
        string host = context.Request.Host.Host;
        return host.EndsWith(".vendor-cloud.example", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".vendor-test.example", StringComparison.OrdinalIgnoreCase)
            || host.Equals("accounts.vendor.example", StringComparison.OrdinalIgnoreCase) || host.Equals("qa-accounts.vendor-corp.example", StringComparison.OrdinalIgnoreCase);
    }
    
    public static IApplicationBuilder UseSecurityHeaders(this IApplicationBuilder builder)
    {
        builder.Use((next) =>
        {
            return (context) =>
            {
                if (!AxConfig.ON_PREM)
                {
                    // This is set before calling next, because headers cannot change once the
                    // response has started.
                    context.Response.Headers["Referrer-Policy"] = "no-referrer-when-downgrade";
                }
                return next(context);
            };
        });
        builder.UseXContentTypeOptions(new XContentTypeOptionsOptions(false));
        builder.UseXXssProtection(new XXssProtectionOptions(true, false));

        if (AxConfig.ON_PREM)
        {
            // No HSTS (HTTP Strict Transport Security) for ON_PREM
            return builder;
        }
        
        builder.UseMiddleware<HstsMiddleware>();
        return builder;
    }
}

public class HstsMiddleware
{
    private readonly RequestDelegate _Next;

    public HstsMiddleware(RequestDelegate next)
    {
        _Next = next;
    }
    
    public async Task InvokeAsync(HttpContext context, IWebHostEnvironment env)
    {
        TryInsertHstsHeader(context, env);
        await _Next.Invoke(context);
    }
    
    static void TryInsertHstsHeader(HttpContext context, IWebHostEnvironment env)
    {
        // Repeats the on-premises check, so this middleware adds nothing even if it is registered
        // some other way.
        if (AxConfig.ON_PREM)
        {
            // No HSTS for ON_PREM
            return;
        }
        
        if (env.IsDevelopment())
        {
            // No HSTS for Development environment
            return;
        }
        
        // Plain HTTP responses never carry the header, and browsers ignore HSTS received over HTTP
        // anyway.
        if (!context.Request.IsSecure(true))
        {
            // No HSTS for non-secure request
            return;
        }

        bool isCloudPageRequest = SecurityHeadersMiddlewareExtensions.IsQuaratiaCloudPageRequest(context);

        if (isCloudPageRequest)
        {
            // 31536000 seconds is 365 days. No includeSubDomains or preload directive is sent, so
            // only this exact host is held to HTTPS.
            context.Response.Headers.StrictTransportSecurity = "max-age=31536000";
        }
    }
}
