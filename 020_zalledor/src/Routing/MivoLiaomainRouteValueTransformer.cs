/*
 * Routes paths whose first segment is exactly six ASCII letters or digits as a prototype shortcut,
 * leaving every other path's route values untouched. On-prem, or when no framed prototype domain
 * is configured, it looks the key up through a read session and points the route at
 * Prototype/Show. Otherwise it turns the route values into a redirect to the shortcut's host on
 * the prototype domain, keeping the rest of the path and the query string.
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
using NHibernate;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace zalledor.Routing
{
    public class MivoLiaomainRouteValueTransformer : DynamicRouteValueTransformer
    {
        /// <summary>
        /// Group 1 is the key and group 2 is the remainder starting with a slash, or empty;
        /// "/AbC123/page.html" gives "AbC123" and "/page.html", while "/AbC1234" fails because the
        /// seventh character is neither the end nor a slash.
        /// </summary>
        public static readonly Regex SHORTCUT_KEY_REGEX = new(@"^/([A-Za-z0-9]{6})(/.*)?$", RegexOptions.Compiled);

        private readonly DbSessionManager _DbSessionManager;


        public MivoLiaomainRouteValueTransformer(DbSessionManager dbSessionManager)
        {
            _DbSessionManager = dbSessionManager;
        }

        public override ValueTask<RouteValueDictionary?> TransformAsync(HttpContext httpContext, RouteValueDictionary values)
        {
            PathString path = httpContext.Request.Path;

            // Problem when having the shortcut key in the URL
            var isTemplate = SHORTCUT_KEY_REGEX.Match(path);
            if (!isTemplate.Success)
            {
                return ValueTask.FromResult(values);
            }

            string shortcut = isTemplate.Groups[1].Value;
            // Dropping the leading slash turns "/page.html" into "page.html", the form used both
            // for the "path" route value and for UrlUtil.Combine.
            string pathPart = isTemplate.Groups[2].Value.TrimStart('/');

            // If this is ON_PREM or the AxSitesFramedPrototypeDomain is not set,
            // then we don't need to redirect to the framed domain
            if (AxConfig.ON_PREM || string.IsNullOrEmpty(AxConfig.Current.AxSitesFramedPrototypeDomain))
            {
                RouteToShowAction(values, shortcut, pathPart);
                return ValueTask.FromResult(values);
            }
            else
            {
                RedirectUtil.RedirectRouteToUrl(values, MakePrototypeRedirectUrl(httpContext, shortcut, pathPart));
                return ValueTask.FromResult(values);
            }
        }

        private static string MakePrototypeRedirectUrl(HttpContext httpContext, string shortcut, string path = "")
        {
            // The domain setting is appended straight after the key with no separator, so the key
            // becomes part of the host name.
            string url = "https://" + shortcut + AxConfig.Current.AxSitesPrototypeDomain;

            // when in non-AWS on-prem instances (e.g. Docker), must preseve the custom host ports
            if (HostUrlFunctions.IsUsingCustomPorts(httpContext))
            {
                url += ":" + HostUrlFunctions.GetCurrentHttpsPort(httpContext);
            }

            return UrlUtil.Combine(url, path, httpContext.Request.QueryString.Value);
        }

        private void RouteToShowAction(RouteValueDictionary values, string shortcut, string path)
        {
            // If no key matches, shortcutKey is null and both "shortcut" and "shortcutKey" are set
            // to null, but the route still goes to Prototype/Show.
            var session = _DbSessionManager.CurrentRead();
            var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);

            values["controller"] = "Prototype";
            values["action"] = "Show";
            values["path"] = path;
            values["shortcut"] = shortcutKey?.Shortcut;
            values["shortcutKey"] = shortcutKey;
        }
    }
}
