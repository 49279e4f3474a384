/*
 * Reads the Connect JWT from a request and pulls single claims out of its decoded body, and builds
 * the app's base URL from proxy headers when they are present.
 */
using Quaratia.Atlassian.Connect.Jwt;
using Quaratia.Atlassian.Connect.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using System;

namespace Quaratia.Atlassian.Connect
{
    public static class RequestExtensions
    {
        public static string GetClientKey(this HttpRequest request)
        {
            // Each claim helper decodes the token again, so reading several claims parses it
            // several times.
            var jwtToken = GetJwtToken(request);
            JwtBodyParameters jwtBodyParameters = JwtHelper.GetJwtBodyParameters(jwtToken);
            return jwtBodyParameters.iss;
        }

        public static string GetIssueKeyFromJWT(this HttpRequest request)
        {
            var jwtToken = GetJwtToken(request);
            JwtBodyParameters jwtBodyParameters = JwtHelper.GetJwtBodyParameters(jwtToken);
            // Reads the nested path context.jira.issue.key, so the token must come from a context
            // that includes an issue.
            return jwtBodyParameters.context.jira.issue.key;
        }

        public static string GetUserAccountId(this HttpRequest request)
        {
            var jwtToken = GetJwtToken(request);
            JwtBodyParameters jwtBodyParameters = JwtHelper.GetJwtBodyParameters(jwtToken);
            return jwtBodyParameters.sub;
        }

        /// <summary>
        /// The query parameter wins over the header. A missing token, or a header with any other
        /// scheme, such as "Basic x", gives an empty string.
        /// </summary>
        public static string GetJwtToken(this HttpRequest request)
        {
            // First, check if JWT is passed in the query string
            string jwt = request.Query["jwt"].ToString();

            if (string.IsNullOrEmpty(jwt))
            {
                // If not found in the query string, check the Authorization header
                string authHeader = request.Headers[HeaderNames.Authorization];
                // JWT tokens can be either in "Bearer <token>" or "JWT <token>" formats
                if (!string.IsNullOrEmpty(authHeader))
                {
                    if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    {
                        // The scheme check ignores case, and the remainder is trimmed, so "bearer
                        // abc " gives "abc".
                        jwt = authHeader.Substring("Bearer ".Length).Trim();
                    }
                    else if (authHeader.StartsWith("JWT ", StringComparison.OrdinalIgnoreCase))
                    {
                        jwt = authHeader.Substring("JWT ".Length).Trim();
                    }
                }
            }
            return jwt;
        }

        public static string BaseUrl(this HttpRequest request)
        {
            return $"{GetProtocol(request)}://{GetHost(request)}{request.PathBase.ToString().TrimEnd('/')}/";
        }

        public static string GetHost(HttpRequest request)
        {
            // Check for X-Original-Host header
            if (request.Headers.TryGetValue("X-Original-Host", out var host) && !string.IsNullOrWhiteSpace(host))
            {
                // A non-blank forwarded host takes precedence over the request's Host header.
                return host;
            }
            return request.Host.ToString();
        }

        public static string GetProtocol(HttpRequest request)
        {
            // Check for X-Forwarded-Proto header (common in Azure, AWS, etc.)
            if (request.Headers.TryGetValue("X-Forwarded-Proto", out var proto) && !string.IsNullOrWhiteSpace(proto))
            {
                return proto;
            }
            return request.Scheme;
        }
    }
}
