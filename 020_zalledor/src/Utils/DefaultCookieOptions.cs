using ValdeRo.Config;
using Microsoft.AspNetCore.Http;

namespace zalledor.Utils
{
    public class DefaultCookieOptions
    {
        /// <summary>
        /// Returns the cookie options that match: Secure, SameSite and HttpOnly and are default for
        /// Quaratia OnPremise.
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public static CookieOptions GetCookieOptions(HttpContext httpContext)
        {
            bool secure = httpContext.Request.IsSecure();
            // Secure is left off only when MatchProtocolMode is on and the request is plain HTTP.
            // That way cookies still round-trip over HTTP in that mode.
            bool useSecureProperty = !AxConfig.Current.MatchProtocolMode || secure;
            // Strict means browsers do not send these cookies on cross-site requests, including
            // top-level navigations from other sites.
            SameSiteMode sameSite = SameSiteMode.Strict;
            return new CookieOptions
            {
                Secure = useSecureProperty,
                SameSite = sameSite,
                HttpOnly = true,
            };
        }
    }
}
