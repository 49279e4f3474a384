// Stands in for the Joonasw.AspNetCore.SecurityHeaders package, which is not served here.
// Only what zalledor calls: AddCsp (per-request nonce), UseCsp (Content-Security-Policy built by
// CspBuilder), UseXFrameOptions, UseXContentTypeOptions and UseXXssProtection. Each middleware
// writes its header on every response that passes through it.
using System;
using System.Security.Cryptography;
using Joonasw.AspNetCore.SecurityHeaders.Csp.Builder;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Joonasw.AspNetCore.SecurityHeaders
{
    /// <summary>Gives one random nonce per request, for the 'nonce-...' source of a policy.</summary>
    public interface ICspNonceService
    {
        string GetNonce();
    }

    internal class CspNonceService : ICspNonceService
    {
        private readonly string _Nonce;

        public CspNonceService(int nonceByteAmount)
        {
            _Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(nonceByteAmount));
        }

        public string GetNonce() => _Nonce;
    }

    public class XContentTypeOptionsOptions
    {
        public bool AllowSniffing { get; }

        public XContentTypeOptionsOptions(bool allowSniffing)
        {
            AllowSniffing = allowSniffing;
        }
    }

    public class XXssProtectionOptions
    {
        public bool EnableProtection { get; }
        public bool EnableBlockMode { get; }

        public XXssProtectionOptions(bool enableProtection, bool enableBlockMode)
        {
            EnableProtection = enableProtection;
            EnableBlockMode = enableBlockMode;
        }

        internal string HeaderValue => !EnableProtection ? "0" : EnableBlockMode ? "1; mode=block" : "1";
    }

    public class XFrameOptionsOptions
    {
        public enum XFrameOptionsValues
        {
            Deny,
            SameOrigin,
            AllowFrom
        }

        public XFrameOptionsValues HeaderValue { get; }
        public string AllowFromUrl { get; }

        public XFrameOptionsOptions(XFrameOptionsValues headerValue, string allowFromUrl)
        {
            HeaderValue = headerValue;
            AllowFromUrl = allowFromUrl;
        }

        internal string Value => HeaderValue switch
        {
            XFrameOptionsValues.SameOrigin => "SAMEORIGIN",
            XFrameOptionsValues.AllowFrom => "ALLOW-FROM " + AllowFromUrl,
            _ => "DENY"
        };
    }

    public static class SecurityHeadersExtensions
    {
        /// <summary>Registers the per-request nonce service that policies with AddNonce() use.</summary>
        public static IServiceCollection AddCsp(this IServiceCollection services, int nonceByteAmount)
        {
            return services.AddScoped<ICspNonceService>(_ => new CspNonceService(nonceByteAmount));
        }

        /// <summary>Builds the policy once and sends it as Content-Security-Policy on each response.</summary>
        public static IApplicationBuilder UseCsp(this IApplicationBuilder app, Action<CspBuilder> configure)
        {
            var builder = new CspBuilder();
            configure(builder);
            return app.Use((context, next) =>
            {
                string nonce = null;
                if (builder.NeedsNonce)
                {
                    var nonceService = context.RequestServices.GetService<ICspNonceService>()
                        ?? throw new InvalidOperationException("A policy with a nonce needs services.AddCsp().");
                    nonce = nonceService.GetNonce();
                }
                context.Response.Headers["Content-Security-Policy"] = builder.BuildHeaderValue(nonce);
                return next(context);
            });
        }

        public static IApplicationBuilder UseXFrameOptions(this IApplicationBuilder app, XFrameOptionsOptions options)
        {
            return SetHeader(app, "X-Frame-Options", options.Value);
        }

        public static IApplicationBuilder UseXContentTypeOptions(this IApplicationBuilder app, XContentTypeOptionsOptions options)
        {
            return options.AllowSniffing ? app : SetHeader(app, "X-Content-Type-Options", "nosniff");
        }

        public static IApplicationBuilder UseXXssProtection(this IApplicationBuilder app, XXssProtectionOptions options)
        {
            return SetHeader(app, "X-XSS-Protection", options.HeaderValue);
        }

        private static IApplicationBuilder SetHeader(IApplicationBuilder app, string name, string value)
        {
            return app.Use((context, next) =>
            {
                context.Response.Headers[name] = value;
                return next(context);
            });
        }
    }
}
