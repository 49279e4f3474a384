/*
 * Maps requests on the prototype and framed prototype domains to MVC actions, returning null
 * whenever the request should fall through to normal endpoint routing. A few fixed path prefixes
 * are checked first and mapped to set Prototype or User actions whatever the domain. For prototype
 * domains the shortcut key comes from the injected Current. It may then redirect to an HTTPS URL,
 * or route to Prototype/Show unless the path sits in a hidden folder.
 */
using zalledor.Infrastructure;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using System;
using System.Threading.Tasks;

namespace zalledor.Routing
{
    public class SiteDomainRouteValueTransformer : DynamicRouteValueTransformer
    {
        private readonly Current _Current;
        private readonly ILicenseUtil _LicenseUtil;

        public SiteDomainRouteValueTransformer(Current current, ILicenseUtil licenseUtil)
        {
            _Current = current;
            _LicenseUtil = licenseUtil;
        }

        public override ValueTask<RouteValueDictionary?> TransformAsync(HttpContext httpContext, RouteValueDictionary values)
        {
            // We need this unconditionally, Do not skip this check.
            if (!AxConfig.Current.IsDbReady) return ValueTask.FromResult<RouteValueDictionary?>(null);

            ShortcutKey? ShortcutKey = null;
            bool isPrototype = false;

            // The path is unescaped and lowercased, so every prefix check is case-insensitive and
            // the later redirect and "path" values are lowercase too; "/Prototype/Auth%2Fx"
            // becomes "/prototype/auth/x".
            string url = Uri.UnescapeDataString(new Uri(UriHelper.GetDisplayUrl(httpContext.Request)).AbsolutePath).ToLowerInvariant();

            // note existing URLs which need to be handled
            if (url.StartsWith("/prototype/login") || url.StartsWith("/prototype/dologin"))
            {
                return ValueTask.FromResult<RouteValueDictionary?>(null);
            }

            if (url.StartsWith("/prototype/cacheprototype"))
            {
                values["controller"] = "Prototype";
                values["action"] = "CachePrototype";
                return ValueTask.FromResult((RouteValueDictionary?)values);
            }

            if (url.StartsWith("/prototype/auth"))
            {
                values["controller"] = "Prototype";
                values["action"] = "Auth";
                return ValueTask.FromResult((RouteValueDictionary?)values);
            }

            if (url.StartsWith("/user/oauth2"))
            {
                values["controller"] = "User";
                values["action"] = "OAuth2";
                return ValueTask.FromResult((RouteValueDictionary?)values);
            }

            if (url.StartsWith("/user/logout"))
            {
                values["controller"] = "User";
                values["action"] = "Logout";
                return ValueTask.FromResult((RouteValueDictionary?)values);
            }

            var isPrototypeDomain = _Current.IsPrototypeDomain;
            var isPrototypeFramedDomain = _Current.IsPrototypeFramedDomain;
            // This is set for every request that gets past the fixed prefixes, including ones that
            // later return null.
            httpContext.SetInAppPrototypeRequest();

            if (isPrototypeDomain || isPrototypeFramedDomain)
            {
                ShortcutKey = _Current.ShortcutKey;
                isPrototype = true;
            }
            // In this new world, https is the only thing that exists.
            if (ShortcutKey != null && isPrototype && ShortcutKey.HttpsOnly && !httpContext.Request.IsSecure(true) && !AxConfig.Current.MatchProtocolMode)
            {
                // The redirect needs an HttpsOnly key, a request not seen as secure and
                // MatchProtocolMode off. A configured prototype domain gives the subdomain form,
                // on-prem without one gives host plus "/shortcut", and with neither httpsUrl stays
                // null and routing continues over HTTP.
                string? httpsUrl = null;
                if (AxConfig.Current.AxSitesPrototypeDomain != "")
                {
                    httpsUrl = "https://" + ShortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain;
                    // when in non-AWS on-prem instances (e.g. Docker), must preseve the custom host ports
                    if (HostUrlFunctions.IsUsingCustomPorts(httpContext))
                    {
                        httpsUrl += ":" + HostUrlFunctions.GetCurrentHttpsPort(httpContext);
                    }
                }
                else if (AxConfig.ON_PREM)
                {
                    httpsUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(httpContext) + "/" + ShortcutKey.Shortcut;
                }
                if (httpsUrl != null)
                {
                    var queryString = httpContext.Request.QueryString.Value ?? "";
                    // The lowercased, unescaped path follows the base URL, then the raw query
                    // string, which includes its leading "?" when present.
                    RedirectUtil.RedirectRouteToUrl(values, httpsUrl + url + queryString);
                    return ValueTask.FromResult((RouteValueDictionary?)values);
                }
            }

            // These hidden folder names should not route to the prototype.
            bool isExpoProject = url.StartsWith("/expo/");
            // Paths under /expo/, /gsc/ or /framed/ on a prototype domain return null so other
            // endpoints serve them.
            bool isGSC = url.StartsWith("/gsc/");
            bool isFramed = url.StartsWith("/framed/");
            if (isPrototype && !isExpoProject && !isFramed && !isGSC)
            {
                // The parameter is nullable and read with ?. inside, so a null key would reach
                // Show as null route values rather than throwing.
                RouteToShowAction(httpContext, values, url, ShortcutKey!);
                return ValueTask.FromResult((RouteValueDictionary?)values);
            }

            return ValueTask.FromResult<RouteValueDictionary?>(null);
        }

        private void RouteToShowAction(HttpContext httpContext, RouteValueDictionary values, string url, ShortcutKey? shortcutKey)
        {
            if (AxConfig.ON_PREM)
            {
                // On-prem, the license check for the sub-instance taken from the request runs
                // before any route values are written.
                _LicenseUtil.LicenseCheck(HostUrlFunctions.GetSubInstanceObject(httpContext));
            }
            values["controller"] = "Prototype";
            values["action"] = "Show";
            // AbsolutePath always begins with a slash, so slicing from index 1 gives "page.html"
            // for "/page.html", the same form the shortcut-key transformer stores.
            values["path"] = url[1..];
            values["shortcut"] = shortcutKey?.Shortcut;
            values["shortcutKey"] = shortcutKey;
        }
    }
}
