/*
 * Decides how a viewer reaches a shared prototype link and checks whether a publish request may go
 * ahead. Login picks one outcome for a share link request: a not-found view, a not-shared page, an
 * HTTPS redirect, a direct redirect to the prototype, or the password view. DoLogin compares a
 * submitted hashed password with the link's and returns JSON carrying a redirect URL and a cookie
 * string for the client to set; IsPrototypeHost limits absolute redirect targets to hosts tied to
 * the request or link. CheckCanCreate signs a user in and then checks permissions, name, entry
 * count and size, either for a new upload into a folder found by GetCreateDestination and
 * GetDesktop or for replacing an existing prototype.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using System;
using System.IO;
using System.Linq;
using ValdeRo.Model;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using System.Net;
using zalledor.Authentication;
using zalledor.Utils;
using Newtonsoft.Json;
using ValdeRo.Shared;
using NHibernate;
using NHibernate.Criterion;
using System.Net.Http;
using ValdeRo.Shared.Models;

using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Threading.Channels;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        /// <summary>
        /// Each check below returns on its first match, so their order sets priority: unknown link,
        /// then not-shared link, then HTTPS upgrades, then the no-password redirect, then the
        /// password check or view.
        /// </summary>
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        public ActionResult Login(string shortcut, string path)
        {
            NHibernate.ISession session = _DbSessionManager.Current();

            // Retrieves the requested share link
            ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);

            // if share link doesn't exists, returns to NotFound page
            if (shortcutKey == null)
            {
                return View("Show_NotFound");
            }

            // The path is encoded once here because it is later joined into several URLs without
            // further escaping.
            path = UrlUtil.EncodeIllegalCharacters(path, false);


            // Retrieves the user ID from query string or viewer cookie
            Guid? queryUserId = GetCurrentUserId(shortcutKey);

            // ValidUser is read by the view and again by the access-code check at the end, so it
            // must stay in step with queryUserId.
            ViewBag.ValidUser = queryUserId.HasValue;

            if (!ViewBag.ValidUser)
            {
                // Fallback when the first lookup found no user: Item1 of the parsed tuple is taken
                // as the user id, and Guid.Empty counts as no user.
                var authParams = ViewerAuthentication.ParseVtkParam(this.HttpContext);
                queryUserId = authParams.Item1;
                ViewBag.ValidUser = queryUserId.HasValue && queryUserId.Value != Guid.Empty;
            }




            // absolute url, used to redirect to prototype if the user if authenticated
            string retUrl = UrlUtil.Combine(HostUrlFunctions.BuildPrototypeUrl(this.HttpContext, shortcutKey, ""), path);

            // url to prototype login page when should be redirect to
            string loginUrl = HostUrlFunctions.BuildPrototypeUrl(this.HttpContext, shortcutKey, "/prototype/auth");

            // append dynamic parameters
            string addRetUrl = QueryHelpers.AddQueryString(loginUrl, "redirect", retUrl);


            //  add sign in link
            ViewBag.PrototypeLoginUrl = _ProxyAuthentication.GetSignInUrl(addRetUrl);


            // load subinstance
            LoadSubInstance(shortcutKey);
            // Set only when a prototype domain is configured and no HTTPS redirect was issued; the
            // shortcut is then in the host, so the no-password redirect leaves it out of the path.
            bool useWhiteLabelRedirect = false;

            // fix up https (if needed)
            if (shortcutKey.UserAccessSalt.HasValue)
            {
                // A link with a UserAccessSalt always ends here with the not-shared page, before
                // any redirect or password handling.
                Filesystem fs = Filesystem.GetByShortcut(shortcutKey, session);
                return ShowNotSharedPage(fs, shortcutKey);
            }


            else if (!string.IsNullOrEmpty(shortcutKey.Password) && !AxConfig.Current.MatchProtocolMode && !Request.IsSecure(true))
            {
                // A password-protected link reached over plain HTTP, outside protocol-matching
                // mode, is sent to HTTPS so the access code is entered there.
                string httpsShare;
                if (AxConfig.Current.AxSitesPrototypeDomain != "")
                {
                    // The host is the shortcut followed by the configured prototype domain,
                    // lowercased, matching the expectedHost built further down.
                    httpsShare = "https://" + string.Concat(shortcutKey.Shortcut, AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
                    if (HostUrlFunctions.IsUsingCustomPorts(this.HttpContext))
                    {
                        httpsShare += ":" + HostUrlFunctions.GetCurrentHttpsPort(this.HttpContext);
                    }
                }
                else
                {
                    httpsShare = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext);
                }

                string subInstance = "";
                if (!shortcutKey.HttpsOnly)
                {
                    // For links that are not HTTPS-only, everything up to and including the slash
                    // before "/prototype/login" is kept; a display URL ending in
                    // /sub/prototype/login keeps everything through /sub/. If that text is absent,
                    // IndexOf gives -1 and the substring is empty.
                    int Indexpassword = Request.GetDisplayUrl().ToLowerInvariant().IndexOf("/prototype/login");
                    subInstance = Request.GetDisplayUrl().Substring(0, Indexpassword + 1);
                }
                
                httpsShare = httpsShare + Url.Action("Login", "Prototype");
                // The path query value is the kept prefix followed directly by the original path.
                httpsShare = httpsShare + "?path=" + subInstance;

                if (!String.IsNullOrEmpty(path))
                {
                    httpsShare = httpsShare + path;
                }

                return new RedirectResult(httpsShare);
            }
            // Do we need to redirect to the correct prototype URL (custom domain cares about this)
            if (AxConfig.Current.AxSitesPrototypeDomain != "")
            {
                // subdomain host
                var expectedHost = string.Concat(shortcutKey.Shortcut, AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
                // With a prototype domain, an HTTPS-only link requested over HTTP goes to the
                // shortcut's own subdomain on HTTPS; any other request falls through to the
                // password handling below.
                if (shortcutKey.HttpsOnly && !Request.IsSecure(true) && !AxConfig.Current.MatchProtocolMode)
                {
                    var httpsShare = "https://" + expectedHost;
                    if (HostUrlFunctions.IsUsingCustomPorts(this.HttpContext))
                    {
                        httpsShare += ":" + HostUrlFunctions.GetCurrentHttpsPort(this.HttpContext);
                    }

                    httpsShare += Url.Action("Login", "Prototype");

                    if (!String.IsNullOrEmpty(path))
                    {
                        httpsShare += "?path=" + path;
                    }

                    return new RedirectResult(httpsShare);
                }
                else
                {
                    useWhiteLabelRedirect = true;
                }
            }
            // VPC users (non-white label, custom domain) should be redirected to the https version because passwords are sent
            // The ONLY time we shouldn't need to do this is if you're using custom ports with an http link, which  will be enforced later
            else if (AxConfig.ON_PREM && shortcutKey.HttpsOnly && !Request.IsSecure(true) && !AxConfig.Current.MatchProtocolMode)
            {
                // Without a prototype domain, on-premises HTTPS-only links go to the secure host
                // instead, keeping the path as a query value.
                var httpsShare = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext);
                httpsShare = httpsShare + Url.Action("Login", "Prototype");
                if (!String.IsNullOrEmpty(path))
                {
                    httpsShare = httpsShare + "?path=" + path;
                }

                return new RedirectResult(httpsShare);
            }

            // if there's no password on this share link, redirects to the prototype page
            if (String.IsNullOrEmpty(shortcutKey.Password))
            {
                if (useWhiteLabelRedirect)
                {
                    // The leading "~/" makes the target app-relative; with white-label hosting the
                    // shortcut is already in the host, so only the path is added.
                    return new RedirectResult(string.Format("~/{0}", path));
                }
                else
                {
                    // Otherwise the shortcut is the first path segment, e.g. shortcut AB12 and
                    // path page.html give ~/AB12/page.html.
                    return new RedirectResult(string.Format("~/{0}/{1}", shortcut, path));
                }
            }
            else
            {
                // A recognised viewer on a link with access codes enabled and existing access
                // skips the form. The Guid cast holds because ValidUser is only true when
                // queryUserId has a value. The short hashed password goes on retUrl as the code
                // query value.
                if (ViewBag.ValidUser && shortcutKey.AccessCodeEnabled() && ViewerAuthentication.IsUserHasAccess((Guid)queryUserId, shortcutKey, HttpContext))
                {
                    // must have a query param
                    string redirect = QueryHelpers.AddQueryString(retUrl, "code", shortcutKey.GetHashedPasswordShort());
                    return new RedirectResult(redirect);
                }

                // View the login page if they don't have a valid token or hashed password
                return View(shortcutKey);
            }


        }

        /// <summary>
        /// Answers with JSON for script callers: success with a redirect URL and cookie data, or
        /// failure with a message. The client is expected to send the hashed form of the password,
        /// since that is what gets compared.
        /// </summary>
        [HttpPost]
        [IsJson]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        public ActionResult DoLogin(string shortcut, string path, string password, string currenthost, string navigateQuery = "")
        {
            path = UrlUtil.EncodeIllegalCharacters(path, false);
            // navigateQuery is HTML-decoded because it is appended to the redirect URL unchanged.
            navigateQuery = WebUtility.HtmlDecode(navigateQuery);

            NHibernate.ISession session = _DbSessionManager.Current();
            // Get the shortcut
            ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);
            // if share link doesn't exists, returns to NotFound page
            if (shortcutKey == null)
            {
                return View("Show_NotFound");
            }

            LoadSubInstance(shortcutKey);

            // With no password set, hashedPassword stays empty and the check below passes for any
            // submitted value.
            var noPassword = string.IsNullOrEmpty(shortcutKey.Password);

            //Get the passwords hash
            var hashedPassword = "";
            if (noPassword == false)
            {
                hashedPassword = shortcutKey.GetHashedPassword();
            }

            // Links with a UserAccessSalt skip the whole block and always get the "not valid"
            // reply.
            if (shortcutKey.UserAccessSalt == null)
            {
                //Compare the hased password to a function with later on is used to crate new hashed passwords
                //This is to avoid replay attacks
                if (noPassword || hashedPassword == password)
                {
                    // Links without a password get no token, so the cookie string built later
                    // carries no credential.
                    var authCookieValue = noPassword ? "" : ViewerAuthentication.CreateViewerAuthToken(shortcutKey, string.Empty, this.HttpContext);

                    string goToPath = path ?? "";

                    // The mode goes to the client as lowercase text ("strict" or "none") for it to
                    // use when setting the cookie.
                    var sameSiteMode = AxConfig.ON_PREM ? SameSiteMode.Strict : SameSiteMode.None;


                    // get the path, the user is trying to use, in the instance follow a username.doumain.tld link .

                    // If we are using https hosting there is a chance we are using axsitesdomain. In this case we need to add the shortcut to the path for this works correctly.
                    bool absPath = goToPath.StartsWith("https://") || goToPath.StartsWith("http://");


                    // An absolute target must pass IsPrototypeHost, and its host then replaces
                    // currenthost so the domain check below looks at the target rather than at
                    // what the client reported.
                    if (absPath)
                    {
                        // if absolute parse to get host
                        var uri = new Uri(goToPath);
                        if (!IsPrototypeHost(uri, shortcutKey, shortcut))
                        {
                            return this.JsonOrJsonp(new ResponseObject { success = false, message = "Error during login. Please reload this page and try again." });
                        }
                        currenthost = uri.Host;
                    }

                    string shortcutPath = "";

                    if (AxConfig.Current.AxSitesPrototypeDomain != "")
                    {

                        // When the host is not the shortcut's own subdomain, the shortcut must be
                        // put into the path, and the link must first resolve to a root node.
                        if (currenthost != ((shortcut + AxConfig.Current.AxSitesPrototypeDomain)).ToLowerInvariant())
                        {
                            // We need to check that the root of the shortcut is named properly
                            var rootnode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                            if (rootnode == null)
                            {
                                return this.JsonOrJsonp(new ResponseObject { success = false, message = "Error during login. Please reload this page and try again." });
                            }

                            shortcutPath = "/" + shortcut;
                        }
                    }
                    else
                    {
                        // Without a prototype domain the shortcut always goes into the path.
                        shortcutPath = "/" + shortcut;
                    }


                    // The cookie text is the viewer cookie name for the shortcut plus the escaped
                    // token, or the literal "blank=blank" when the link has no password.
                    string authCookieString = noPassword ? "blank=blank" : ViewerAuthentication.GetViewerCookieName(shortcut) + "=" + Uri.EscapeDataString(authCookieValue);

                    VarsJs varsJs = new()
                    {
                        Vars =
                        {
                            {"authCookieString", authCookieString},
                            {"authCookieStringSameSite", sameSiteMode.ToString().ToLower()}

                        }
                    };

                    string redirecturl;
                    // handle absolute expression first by chopping off the original host because part of path parsing below will add some stuff.
                    if (absPath)
                    {
                        // first find the shortcut
                        int iLoc = goToPath.IndexOf("/", 8, StringComparison.Ordinal);
                        string protohost = goToPath.Substring(0, iLoc);
                        string protopath = shortcutPath + goToPath.Substring(iLoc) + navigateQuery;
                        // The absolute case goes through the prototype host's tokenset endpoint,
                        // passing the encoded target path, the shortcut and the encoded token as
                        // query values.
                        redirecturl = protohost + "/proto/tokenset?protourl=" + WebUtility.UrlEncode(protopath) + "&sk=" + shortcutKey.Shortcut + "&at=" +
                                      WebUtility.UrlEncode(authCookieValue);

                    }
                    else
                    {
                        // Relative case, e.g. shortcut path /AB12, path page.html and query ?x=1
                        // give /AB12/page.html?x=1.
                        redirecturl = shortcutPath + "/" + goToPath + navigateQuery;

                    }

                    return this.JsonOrJsonp(new ResponseObject<VarsJs> { success = true, redirecturl = redirecturl, data = varsJs });
                }
            }

            // Reached on a wrong hash and on every link with a UserAccessSalt.
            return this.JsonOrJsonp(new ResponseObject { success = false, message = "The access code is not valid" });
        }

        /// <summary>
        /// Accepts a URI whose host matches, ignoring case, any one of these: the request host, the
        /// shortcut plus prototype domain, the link's built prototype URL host, or the secure host.
        /// A URI with user info is refused first, before any host is compared.
        /// </summary>
        private bool IsPrototypeHost(Uri uri, ShortcutKey shortcutKey, string shortcut)
        {
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return false;
            }

            string host = uri.Host;
            if (string.Equals(host, Request.Host.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (AxConfig.Current.AxSitesPrototypeDomain != "" &&
                string.Equals(host, shortcut + AxConfig.Current.AxSitesPrototypeDomain, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // TryCreate keeps a built URL that does not parse from throwing; that comparison just
            // fails.
            if (Uri.TryCreate(HostUrlFunctions.BuildPrototypeUrl(this.HttpContext, shortcutKey, ""), UriKind.Absolute, out Uri protoUri) &&
                string.Equals(host, protoUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (Uri.TryCreate(HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext), UriKind.Absolute, out Uri secureUri) &&
                string.Equals(host, secureUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The root folder of the user's default workspace, where a desktop upload goes when no
        /// folder is named.
        /// </summary>
        private async Task<FilesystemNode> GetDesktop(User user)
        {
            var session = _DbSessionManager.Current();
            var filesystem = Filesystem.GetUserDefaultFilesystem(user, session);
            if (filesystem == null)
            {
                // Not made yet for a user who has never listed their workspaces: made here, as listing makes it.
                return (await _FilesystemService.CreateUserDefaultFilesystem(user, HttpContext.GetSubInstanceGuid())).FilesystemFolder;
            }
            // An existing default workspace yields its root folder, which may be null if the
            // lookup finds none.
            return FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
        }

        /// <summary>
        /// Picks the target folder for a new upload: an empty FolderId or Guid.Empty means the
        /// desktop, another GUID is looked up as a node id, and any other text is treated as a
        /// shortcut. The caller handles a null result.
        /// </summary>
        private async Task<FilesystemNode> GetCreateDestination(CreateRpShortcutFromQuaratiaRpRequest request, User user)
        {
            var session = _DbSessionManager.Current();
            if (String.IsNullOrEmpty(request.FolderId))
            {
                return await GetDesktop(user);
            }

            if (Guid.TryParse(request.FolderId, out Guid id))
            {
                if (id == Guid.Empty)
                {
                    return await GetDesktop(user);
                }
                return FilesystemNode.GetNodeById(id, session);
            }

            return FilesystemNode.GetFromTargetShortcut(request.FolderId, session);
        }

        /// <summary>
        /// Checks whether an upload may go ahead without writing anything: it returns success with
        /// the name to use, or the first failing check as a JSON message.
        /// </summary>
        [HttpPost]
        [IsJson]
        [IgnoreCorsGate]
        public async Task<ActionResult> CheckCanCreate(CreateRpShortcutFromQuaratiaRpRequest request)
        {
            // Password is read as declared on CreateRpShortcutRequest, and AccountPassword is used
            // when that is null.
            string password = ((CreateRpShortcutRequest)request).Password ?? request.AccountPassword;
            // Any authentication error object goes back to the caller unchanged as JSON.
            var (authError, user, data) = await _QuaratiaRpAuthentication.AuthenticateForQuaratiaRpAsync(request.Email, password, request.AltPassword);
            if (authError != null)
            {
                return Json(authError);
            }

            var session = _DbSessionManager.Current();

            string name = request.Filename;
            User owner;
            FilesystemNode destinationNode;
            if (request.Create)
            {
                //make new
                destinationNode = await GetCreateDestination(request, user);

                if (destinationNode == null)
                {
                    return Json(new { success = false, message = "Error retrieving Folder" });
                }

                // Create and replace both go through CheckPermissionHelper, with true for create
                // and false for replace, against the filesystem being written to.
                var errorResponse = CheckPermissionHelper(true, user, destinationNode.Filesystem);
                if (errorResponse != null)
                {
                    return errorResponse;
                }
                if (name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS) != -1)
                {
                    // The message names the first invalid character found in the name.
                    return Json(new { success = false, message = "The name contains an invalid character: '" + name[name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS)] + "'" });
                }

                owner = destinationNode.Filesystem.User;
                // The count and the limit are the workspace owner's, not the caller's, and
                // reaching the limit is refused: with a limit of 30 and 30 files the upload is
                // rejected.
                int numFiles = FilesystemNode.GetNumberOfFilesForUser(owner, destinationNode.Filesystem.SubInstanceId, false, false, session);
                int accountLimit = owner.GetEntryLimit();
                if (numFiles >= accountLimit)
                {
                    // Only the owner sees their own limit and is told to delete prototypes; others
                    // get a general message.
                    var errMsgTemplate = owner == user ?
                        "You have reached your account limit of " + accountLimit +
                        " prototypes. To upload more go to app.quaratia.cloud and delete some prototypes."
                        : "The owner of this workspace has reached the prototype limit for their account.";

                    return Json(new { success = false, message = errMsgTemplate });
                }
            }
            else
            {
                //replace existing
                ShortcutKey sk = ShortcutKey.GetFromShortcut(request.PrototypeId, session);
                if (sk == null)
                {
                    return Json(new { success = false, message = "Prototype Id is invalid" });
                }

                if (sk.Repository != null)
                {
                    // Team projects are refused with an error type the client can check, not just
                    // a message.
                    return Json(new { success = false, message = $"{sk.Shortcut} is a team project that automatically updates when you check in or send changes. To publish to a separate link, use \"Create a new project\".", errorType = RpErrorTypes.ShouldNotPublishToTeam });
                }
                if (sk.DeletedOn.HasValue)
                {
                    return Json(new { success = false, message = "Prototype has been deleted" });
                }

                //Add on basic metadata
                FilesystemNode indexNode = FilesystemNode.GetFromTargetShortcut(sk, session);

                if (indexNode == null)
                {
                    return Json(new { success = false, message = "The prototype does not have a valid filesystem entry." });
                }

                //Name is it's title
                name = indexNode.Name;
                var fs = indexNode.Filesystem;

                var errorResponse = CheckPermissionHelper(false, user, fs);
                if (errorResponse != null)
                {
                    return errorResponse;
                }
                owner = fs.User;
            }

            // Both size limits come from the owner, so the same request can pass for one workspace
            // and fail for another.
            var userMaxSizeMB = owner.GetActualMaxFileSize();
            var displayMaxSizeMB = owner.GetDisplayMaxFileSize();

            if (request.FileLength > userMaxSizeMB)
            {
                // Both sizes are divided by 1024 twice for the message, e.g. 52,428,800 is shown
                // as 50MB.
                return Json(new
                {
                    success = false,
                    message = $"Your project cannot be published because your upload size exceeds {displayMaxSizeMB / 1024 / 1024}MB. Current upload size: {request.FileLength / 1024 / 1024}MB."
                });
            }

            // The name is the requested filename for a new upload, or the existing node's name
            // when replacing.
            return Json(new { success = true, name = name });
        }
    }
}
