/*
 * Guards MVC actions with the request's JWT. The token is read from the request and decoded with
 * the shared secret of the instance the resolver returns. It is then validated for expiry and,
 * depending on the two flags fixed at construction, its query string hash. Any exception on that
 * path sets a 401 result and returns without calling next, so the action never runs. Only a fully
 * validated request reaches next.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Quaratia.Atlassian.Connect.Jwt
{
    // Implementation of the authentication logic.
    public class JwtAuthenticationFilterInternal : IAsyncActionFilter
    {
        private readonly InstalledInstanceResolver _instanceResolver;
        private readonly bool _validateQueryStringHash;
        private readonly bool _contextJwt;

        public JwtAuthenticationFilterInternal(InstalledInstanceResolver instanceResolver, bool validateQueryStringHash, bool contextJwt)
        {
            _instanceResolver = instanceResolver;
            _validateQueryStringHash = validateQueryStringHash;
            _contextJwt = contextJwt;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
        {
            try
            {
                var requestToken = filterContext.HttpContext.Request.GetJwtToken();
                var clientKey = filterContext.HttpContext.Request.GetClientKey();

                if (string.IsNullOrEmpty(requestToken))
                {
                    throw new Exception("Authentication failed, missing JWT token");
                }

                var instance = await _instanceResolver.GetInstanceAsync();
                // The key used to verify the token comes from the stored instance, not from
                // anything in the request.
                var encodedToken = new EncodedJwtToken(instance.SharedSecret, requestToken);
                var decodedToken = encodedToken.Decode();
                decodedToken.ValidateToken(filterContext.HttpContext.Request, _validateQueryStringHash, _contextJwt);
            }
            catch
            {
                filterContext.Result = new UnauthorizedResult();
                return;
            }

            await next();
        }
    }
}
