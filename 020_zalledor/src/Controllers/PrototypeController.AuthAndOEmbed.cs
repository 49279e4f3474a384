/*
 * Handles prototype viewer sign-in, oEmbed lookups and the serving of PPI bags and bundled file
 * positions. Auth swaps a code for a token and stores it. It then redirects only to targets that
 * IsPrototypeRedirect accepts, setting an anonymous shortcut cookie when no valid auth exists.
 * CheckExistingAuth returns null when the request may go on, or else a redirect to the external
 * check-auth URL. That URL's return address is /prototype/auth, carrying the current URL as its
 * redirect, so the round trip ends back in Auth.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using NHibernate;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        [HttpGet]
        [AllowReadOnlyMode]
        public async Task<ActionResult> Auth(string code, bool staySignedIn = true, string redirect = "")
        {
            // exchange code for access token
            if (!string.IsNullOrEmpty(code))
            {
				var response = 
					await _ProxyAuthentication.ExchangeCodeForToken(code, staySignedIn);
                // The property pattern fails on a null response as well as on success false, so a
                // failed exchange leaves the current auth untouched.
                if (response is {success: true})
				{
					_UserAuthentication.SetAuthParams(response.authToken);
					// The token is persisted only when SetAuthParams yields valid auth, and it
					// uses the StaySignedIn value parsed from it rather than the query flag.
					if (_UserAuthentication.Valid)
						_UserAuthentication.SetUserAuthToken(_UserAuthentication.Token, _UserAuthentication.StaySignedIn);
                }
            }

            // Without an accepted redirect, the Auth view is rendered rather than sending the
            // browser anywhere.
            if (!string.IsNullOrEmpty(redirect) && IsPrototypeRedirect(redirect))
            {
                // if still not valid then we are an anonymous prototype user
                if (!_UserAuthentication.IsValidAndNotExpired && _Current.ShortcutKey != null)
                {
                    // The cookie makes CheckExistingAuth return null for this shortcut on the next
                    // request, which stops it from sending the viewer back through the auth check
                    // again.
                    ViewerAuthentication.SetShortcutAnonymousCookie(HttpContext, _Current.ShortcutKey.Shortcut);
					return Redirect(redirect);
                }
                
                return DoContentRedirect(redirect, "");
            }
            
            return View();
        }

        /// <summary>
        /// A redirect is accepted if it is a local URL, or an absolute http or https URL whose
        /// authority (host plus any non-default port) matches, ignoring case, either the request
        /// host or the host of the normalized auth URL.
        /// </summary>
        private bool IsPrototypeRedirect(string redirect)
        {
            if (Url.IsLocalUrl(redirect))
                return true;

            // Non-local relative strings and any other scheme fail to parse or fail the scheme
            // test and are rejected here.
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out var target)
                || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                return false;

            if (string.Equals(target.Authority, HttpContext.Request.Host.Value, StringComparison.OrdinalIgnoreCase))
                return true;

            // This builds the same normalized auth URL that CheckExistingAuth uses as its return
            // address, so redirects that come back through it are accepted.
            var authUrl = CustomExtensions.NormalizeUrl(HttpContext, $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/prototype/auth");
            return Uri.TryCreate(authUrl, UriKind.Absolute, out var own)
                && string.Equals(target.Authority, own.Authority, StringComparison.OrdinalIgnoreCase);
        }

		/// <summary>
		/// A null result means the prototype may be shown as normal. The cheap cookie and crawler
		/// checks run before the awaited token validation.
		/// </summary>
		private async Task<ActionResult> CheckExistingAuth(ShortcutKey shortcutKey)
		{
			if (_Current.ShortcutKey == null || string.IsNullOrEmpty(_Current.ShortcutKey.Shortcut))
				return null;

			// if is allowed crawler then let it display the anonymous prototype
			if (CustomExtensions.IsAllowedCrawler(HttpContext.Request))
				return null;
            
            // check if anonymous cookie has already been set for this shortcut
			if (ViewerAuthentication.ShortcutAnonymousCookieExists(HttpContext, shortcutKey.Shortcut))
				return null;
            

			// check if there is an existing valid auth token for share/proto sites
			var response = await _ProxyAuthentication.ValidateCurrentAuth(_UserAuthentication);
			// A non-null validation result counts as existing auth, so no redirect is needed.
			if (response != null)
				return null;

			var returnUrl = CustomExtensions.NormalizeUrl(HttpContext, $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/prototype/auth");
			// The current request's display URL goes into the redirect parameter so that Auth can
			// return the viewer to this page afterwards.
			returnUrl = QueryHelpers.AddQueryString(returnUrl, "redirect", CustomExtensions.NormalizeUrl(HttpContext, UriHelper.GetDisplayUrl(HttpContext.Request)));
			var checkAuthUrl = _ProxyAuthentication.GetCheckExistingAuthUrl(returnUrl);
			return Redirect(checkAuthUrl);
        }

        [HttpGet]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetOEmbedData(string url)
        {
            // Every rejection returns NotFound, so a caller cannot tell a missing shortcut from a
            // hidden one.
            if (string.IsNullOrEmpty(url))
                return NotFound();
            
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return NotFound();
            
            // The shortcut ID is matched from the URL's domain; URLs that do not match give 404.
            var shortcutId = _PrototypeDomainMatching.GetShortcutId(uri);
            if (string.IsNullOrEmpty(shortcutId))
	            return NotFound();

			var session = _DbSessionManager.Current();
            var shortcut = ShortcutKey.GetFromShortcut(shortcutId, session);
            if (shortcut == null)
	            return NotFound();

            // if shortcut is a password or user only share, we shouldn't expose it
            if (!string.IsNullOrEmpty(shortcut.Password) || shortcut.IsUserOnly)
				return NotFound();

            // proxy/subinstance check
            if (HostUrlFunctions.IsSubInstance(HttpContext))
            {
			    // On a sub-instance host, the shortcut must belong to that sub-instance. On the
			    // main host, its owning instance must exist and must not itself be a sub-instance.
			    if (shortcut.SubInstanceId != HostUrlFunctions.GetSubInstanceGuid(HttpContext))
					return NotFound();
            }
			else
            {
	            var shortcutSub = SubInstance.GetSubInstanceByGuid(shortcut.SubInstanceId, session, false);
                if (shortcutSub == null || shortcutSub.IsSubInstance)
                    return NotFound();
            }
            
            var parsedOEmbedData = await _PageMetadata.GetOEmbedMetadata(shortcut, url);
            if (parsedOEmbedData == null)
	            return NotFound();
            
            return Json(parsedOEmbedData);
        }

        private async Task<CachedPpiBag> GetPpisForProto(ShortcutKey shortcut, Prototype prototype, ISession session)
        {
            // if it is an online prototype then don't serve any PPI's so we
            // don't accidentally add it to cloudfront
            if (ShortcutFunctions.Online(shortcut.Type))
                return CachedPpiBag.Empty;
            
			// An exception from CloudFront is logged and swallowed, and a null result also falls
			// through to the session-backed lookup below.
			if (AxConfig.Current.UseCloudfrontPrototypeCache)
			{
				try
				{
					var cfPpi = await _CloudfrontPrototypeCache.GetPpisForProto(HttpContext, shortcut, prototype);
					if (cfPpi != null)
						return cfPpi;
				}
				catch (Exception e)
				{
					Log.Error("Failed to get PPI from CloudFront!", e);
				}
			}
            
            var ppi = CachedPpiBag.GetForPrototype(shortcut, prototype, session);
            return ppi;
        }

        [PrototypeLoad]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
		public ActionResult GetPpi(string shortcut, Guid prototypeId, ShortcutKey shortcutKey = null)
        {
            // A mismatched ID is only logged and marked no-cache. The bag is still built from the
            // shortcut's target prototype, not from prototypeId.
            if (prototypeId != shortcutKey.TargetPrototype.Id)
            {
                Log.Error("Provided prototype ID does not match target prototype ID");
                SetNoCache();
            }

            var ppiBag =_CloudfrontPrototypeCache.GetPpisToCache(shortcutKey, shortcutKey.TargetPrototype, _DbSessionManager.Current());
            return File(ppiBag, "application/octet-stream");
        }
        
        public static readonly string[] GENERAL_PROTOTYPE_FILES = {
			"start.html.processed",
			"start_c_1.html.processed",
			"data/",
			"plugins/"
		};
		
		public static readonly string[] GENERAL_PROTOTYPE_FILES_9 = {
			"start_with_pages.html.processed",
		};
		
        /// <summary>
        /// Captures the digits after "sf_count_" into the named group "number".
        /// </summary>
        private static readonly Regex SUBFOLDERCOUNT_REGEX = new Regex("sf_count_(?<number>[0-9]+)/");
        private static readonly string CLOUD_VAR_NAME = "cl";
        private static readonly string[] CONTENT_EXTENSIONS = {"html", "htm", "js", "css"};
        private static readonly string[] SKIP_CLOUDFRONT_CACHING_FOR = { "resources/reload.html", "resources/expand.html" }; // if content contains one of these paths, don't cache it
        private static readonly IContentTypeProvider contentTypeProvider = new FileExtensionContentTypeProvider();
        private static readonly DateTime LAST_SECURE_WEBFONT_DATE = new DateTime(2022, 6, 20);

        [PrototypeLoad]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetFilePosition(string shortcut, string s3BundlePath, string path, ShortcutKey shortcutKey = null)
        {
            try
			{
                // A null file and a thrown exception both mark the response no-cache so the miss
                // or error is not cached. The exception is then rethrown.
                var file = await _CloudfrontPrototypeCache.GetBundledFilePositionToCache(HttpContext, shortcutKey, s3BundlePath, path);
                if (file != null)
                    return File(file, "application/octet-stream");
                
                SetNoCache();
                return NotFound();
            }
            catch
            {
                SetNoCache();
                throw;
            }
        }

        private static readonly ConcurrentDictionary<string, string> ResourcesCache = new ConcurrentDictionary<string, string>();
    }
}
