/*
 * Action filter that stops cross-origin requests before the action runs. CorsGateAttribute is a
 * TypeFilterAttribute, and its private implementation gets its options and ICorsPolicyProvider
 * from the attribute arguments or from dependency injection. Safe methods pass unless the action
 * carries ValidateCorsGateAttribute, and IgnoreCorsGateAttribute turns the check off. Otherwise
 * the request's Origin header, or the origin of its Referer, must match the request's own origin
 * or be allowed by the named CORS policy.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace zalledor.Utils;

public class CorsGateAttributeOptions
{
    /// <summary>
    /// When true, a request with neither an Origin nor a parseable Referer is rejected; when false,
    /// it passes.
    /// </summary>
    public bool Strict { get; set; } = true;

    /// <summary>
    /// When true, GET, HEAD, OPTIONS and TRACE skip the check unless ValidateCorsGateAttribute is
    /// also present.
    /// </summary>
    public bool AllowSafe { get; set; } = true;

    public string CorsPolicyName { get; set; }

    public Func<HttpContext, string>? GetOrigin { get; set; }
}


/// <summary>
/// Marker only: if it appears among the action's filters, the gate is off for every method, and it
/// overrides ValidateCorsGateAttribute.
/// </summary>
public class IgnoreCorsGateAttribute : ActionFilterAttribute;

/// <summary>
/// Marker only: it makes safe methods go through the check when AllowSafe is true.
/// </summary>
public class ValidateCorsGateAttribute : ActionFilterAttribute;

public class CorsGateAttribute : TypeFilterAttribute {
    private class CorsGateAttributeImpl : ActionFilterAttribute
    {
        private readonly CorsGateAttributeOptions _options;
        private readonly ICorsPolicyProvider _corsPolicyProvider;


        public CorsGateAttributeImpl(CorsGateAttributeOptions options, ICorsPolicyProvider corsPolicyProvider)
        {
            // Order -1 makes this filter run before filters with the default order of 0.
            Order = -1;
            _options = options;
            _corsPolicyProvider = corsPolicyProvider;
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var httpContext = context.HttpContext;
            var shouldValidate = true;
            if (_options.AllowSafe && IsSafeHttpMethod(httpContext.Request)) {
                shouldValidate = context.ActionDescriptor.FilterDescriptors
                    .Any(x =>
                        x.Filter is ValidateCorsGateAttribute);
                if (!shouldValidate) {
                    await next();
                    return;
                }
            }
            if (shouldValidate) {
                shouldValidate = !context.ActionDescriptor.FilterDescriptors
                    .Any(x =>
                        x.Filter is IgnoreCorsGateAttribute);
            }
            if (!shouldValidate){
                await next();
                return;
            }
            // On failure next is never called, so the action does not run and the response is a
            // bare 400.
            if (!await IsAllowed(httpContext, _options.CorsPolicyName))
            {
                await CrossOriginValidationFailed(httpContext);
                return;
            }
            await next();
        }


        private async Task<bool> IsAllowed(HttpContext context, string policyName) {
            var request = context.Request;
            // A request that passes ValidSecurityToken skips all origin checks.
            if (request.ValidSecurityToken()) {
                return true;
            }

            // Only scheme, host and port are compared, so the path of either URL never matters.
            var currentHost = context.NormalizeUrl(request.GetDisplayUrl());
            var currentOrigin = GetOriginFromUrl(currentHost);
            var origin = request.Headers[HeaderNames.Origin].ToString().Trim();
            if (string.IsNullOrEmpty(origin)) {
                var referer = request.Headers[HeaderNames.Referer].ToString().Trim();
                if (!string.IsNullOrEmpty(referer)) {
                    origin = GetOriginFromUrl(referer);
                }
            }

            if (string.IsNullOrEmpty(origin)) {
                return !_options.Strict;
            }

            // Same-origin requests pass without the policy being looked up.
            if (StringComparer.OrdinalIgnoreCase.Equals(currentOrigin, origin)) {
                return true;
            }
            
            var corsPolicy = await _corsPolicyProvider.GetPolicyAsync(context, policyName);
            return corsPolicy.IsOriginAllowed(origin);
        }
        
        private Task CrossOriginValidationFailed(HttpContext context)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Keeps the scheme, host and any non-default port; an unparseable or relative URL gives an
        /// empty string, which IsAllowed treats as no origin.
        /// </summary>
        private static string GetOriginFromUrl(string url) {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
                return uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
            }
            return string.Empty;
        }

        private static bool IsSafeHttpMethod(HttpRequest request)
        {
            var method = request.Method;
            return HttpMethods.IsGet(method) ||
                   HttpMethods.IsHead(method) ||
                   HttpMethods.IsOptions(method) ||
                   HttpMethods.IsTrace(method);
        }

    }

    public CorsGateAttribute() : base(typeof(CorsGateAttributeImpl))
    {
        Order = -1;
    }

    /// <summary>
    /// Arguments passes the options to the implementation's constructor; with the parameterless
    /// constructor, CorsGateAttributeOptions must come from the service container instead.
    /// </summary>
    public CorsGateAttribute(CorsGateAttributeOptions options) : base(typeof(CorsGateAttributeImpl))
    {
        Arguments = [options];
        Order = -1;
    }


    
}
