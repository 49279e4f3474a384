/*
 * Enforces per-action sign-in and access rules as an MVC action filter, choosing a check from the
 * AuthenticationRole it was built with. Each check either returns null, letting the action run, or
 * an ActionResult (JSON, JSONP, view or redirect) that replaces the action. Sign-in checks
 * validate a user token through ProxyAuthentication, sync the local user and store it as the
 * request's current user. Filesystem checks and the shared-link viewer checks then build on that
 * state. The resolved user and the SSO response are passed into action arguments, and for view
 * results into ViewData/ViewBag.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Extensions;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace zalledor.Authentication
{
    /// <summary>
    /// Used as [Authentication(role)] on controllers or actions; TypeFilterAttribute builds the
    /// private implementation per request, so its services come from dependency injection.
    /// </summary>
    public class AuthenticationAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// Arguments supplies only the role; the remaining constructor parameters of the
        /// implementation are resolved from the service container. Order 200 places this filter
        /// after filters with a lower order.
        /// </summary>
        public AuthenticationAttribute(AuthenticationRole role) : base(typeof(AuthenticationAttributeImpl))
        {
            Arguments = new object[] { role };
            Order = 200;
        }

        private class AuthenticationAttributeImpl : ActionFilterAttribute
        {
            public const string VIEWER_TOKEN_SALT = "VIEWER_TOKEN_SALT_PLACEHOLDER";
            /// <summary>
            /// Query key whose value "1" asks for an HTML page that sends the browser on, instead
            /// of an HTTP redirect, once vtk has been handled.
            /// </summary>
            private const string CONTENT_REDIRECT_KEY = "contentRedirect";

            private readonly BraintreeFunctions _BraintreeFunctions;
            private readonly ProxyAuthentication _ProxyAuthentication;
            private readonly UserAuthentication _UserAuthentication;
            private readonly DbSessionManager _DbSessionManager;
            private readonly UserActions _UserActions;
            private readonly IUrlHelperFactory _UrlHelperFactory;

            /// <summary>
            /// Fixed per attribute instance; selects the check in OnActionExecutionAsync and
            /// changes how RedirectToLoginPage answers for the Sso role.
            /// </summary>
            public AuthenticationRole Role { get; private set; }

            public AuthenticationAttributeImpl(AuthenticationRole role, BraintreeFunctions braintreeFunctions, ProxyAuthentication proxyAuthentication,
                UserAuthentication userAuthentication, DbSessionManager dbSessionManager, UserActions userActions, IUrlHelperFactory urlHelperFactory)
            {
                Role = role;
                _BraintreeFunctions = braintreeFunctions;
                _ProxyAuthentication = proxyAuthentication;
                _UserAuthentication = userAuthentication;
                _DbSessionManager = dbSessionManager;
                _UserActions = userActions;
                _UrlHelperFactory = urlHelperFactory;
                Order = 200;
            }

            /// <summary>
            /// Runs the check for Role, publishes the user and SSO data to the action, then defers
            /// to the base class, which skips the action when Result is set.
            /// </summary>
            public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
            {
                ActionResult authResult = null;
                switch (Role)
                {
                    case AuthenticationRole.User:
                        authResult = await AuthenticateUser(filterContext, false);
                        break;
                    case AuthenticationRole.Sso:
                        authResult = await SsoAuthentication(filterContext);
                        break;
                    case AuthenticationRole.CachedSso:
                        authResult = await SsoAuthentication(filterContext, true);
                        break;
                    case AuthenticationRole.Viewer:
                        authResult = await AuthenticateViewer(filterContext);
                        break;
                    case AuthenticationRole.IdpAdmin:
                        authResult = await AuthenticateIdpAdmin(filterContext);
                        break;
                    case AuthenticationRole.FilesystemViewer:
                        authResult = await AuthenticateUser(filterContext, true);
                        break;
                    case AuthenticationRole.LoggedInViewer:
                        authResult = await AuthenticateViewer(filterContext, true);
                        break;
                    // This role only resolves the user; any result that Authenticate returns is
                    // not applied, so the action runs whether or not sign-in succeeded.
                    case AuthenticationRole.AuthenticateOnly:
                        await Authenticate(filterContext);
                        break;
                }

                // Set even when the check failed, so actions with a currentUser or ssoResponse
                // parameter receive null instead of a binding gap.
                filterContext.ActionArguments["currentUser"] = filterContext.HttpContext.GetCurrentUser();
                filterContext.ActionArguments["ssoResponse"] = filterContext.HttpContext.Items["_ssoResponse"];

                // A non-null Result makes the base ActionFilterAttribute short-circuit: next is
                // not invoked and the action does not run.
                if (authResult != null)
                {
                    filterContext.Result = authResult;
                }

                await base.OnActionExecutionAsync(filterContext, next);
            }

            /// <summary>
            /// Only view results get the user and sub-instance data; JSON and redirect results
            /// leave ViewData untouched.
            /// </summary>
            public override void OnActionExecuted(ActionExecutedContext filterContext)
            {
                if (filterContext.Result is ViewResult)
                {
                    // Assumes a Controller-derived controller, because ViewData and ViewBag are
                    // read from it.
                    var controller = filterContext.Controller as Controller;

                    var httpContext = filterContext.HttpContext;

                    var user = httpContext.GetCurrentUser();
                    controller.ViewData["User"] = user;
                    controller.ViewData["SubInstanceId"] = httpContext.GetSubInstanceGuid();
                    controller.ViewBag.User = user;
                    controller.ViewBag.Sso = httpContext.Items["_ssoResponse"];
                }
            }

            /// <summary>
            /// Needs a full user sign-in first; Authenticate has stored the SSO response in
            /// HttpContext.Items, and the response must name an identity provider and mark the user
            /// as its admin.
            /// </summary>
            private async Task<ActionResult> AuthenticateIdpAdmin(ActionExecutingContext currFilterContext)
            {
                var authResult = await AuthenticateUser(currFilterContext, false);
                if (authResult != null)
                    return authResult;

                var ssoResponse = currFilterContext.HttpContext.Items["_ssoResponse"] as ExtendedSsoResponse;
                if (!ssoResponse.IdentityProviderId.HasValue || !ssoResponse.IsIdpAdmin)
                {
                    return RedirectToLoginPage(currFilterContext);
                }

                return null;
            }

            /// <summary>
            /// Accepts an already-issued user token (cookie or "token" argument) without the OAuth2
            /// round trip; useCache is passed to IsActive for the CachedSso role.
            /// </summary>
            private async Task<ActionResult> SsoAuthentication(ActionExecutingContext currFilterContext, bool useCache = false)
            {
                var userAuth = GetUserAuth(currFilterContext);
                if (userAuth.Valid && userAuth.IsActive(true, useCache, out var activeUser))
                {
                    currFilterContext.ActionArguments["UserID"] = userAuth.UserGuid;
                    currFilterContext.HttpContext.SetCurrentUser(activeUser);

                    // Billing data is refreshed only when the site is writable.
                    if (!AxConfig.Current.ReadOnlyMode)
                    {
                        await _BraintreeFunctions.BraintreeData(activeUser);
                    }

                    return null;
                }

                // POST callers get plain JSON and other methods get JSONP, both with the shared
                // failure object.
                return currFilterContext.HttpContext.Request.Method == HttpMethods.Post
                ? (ActionResult)new JsonResult(ResponseObject.Fail)
                : new JsonpResult(ResponseObject.Fail);
            }

            /// <summary>
            /// Core sign-in used by every user-level role. The token is read from the sign-in
            /// store, then the "token" action argument, then a form field "utoken". It is verified
            /// with OAuth2, the local user is synced, and the result is stored via SetCurrentUser.
            /// </summary>
            private async Task<ActionResult> Authenticate(ActionExecutingContext currFilterContext)
            {
                var isAxversion = Utils.IsAxversionAttribute.IsAxversionRequest(currFilterContext);
                var httpContext = currFilterContext.HttpContext;
                var request = httpContext.Request;

                var inToken = _UserAuthentication.GetUserToken() ?? (string)currFilterContext.ActionArguments.Get("token");
                if (string.IsNullOrEmpty(inToken) && request.HasFormContentType)
                {
                    var form = await request.ReadFormAsync();
                    inToken = form["utoken"];
                }

                // With no token at all, Axversion clients get a JSON hint to go to the identity
                // provider; others are redirected, keeping the current URL as the return target.
                if (string.IsNullOrEmpty(inToken))
                {
                    if (isAxversion)
                    {
                        return new JsonResult(new RpResponseObject(false) { ErrorType = RpErrorTypes.SamlRedirectToIdp });
                    }
                    return RedirectToLoginPage(currFilterContext, true);
                }

                var sso = await _ProxyAuthentication.OAuth2(inToken, true);

                // The SSO response is stored both for the action and in Items, where IdpAdmin
                // checks, the action arguments and OnActionExecuted read it.
                currFilterContext.ActionArguments["sso"] = httpContext.Items["_ssoResponse"] = sso;

                if (!sso.Success())
                {
                    if (isAxversion)
                    {
                        return new JsonResult(new RpResponseObject(false)
                        {
                            ErrorType = RpErrorTypes.AuthenticationFailed
                        });
                    }

                    // A rejected token is expired so later requests do not retry it.
                    _UserAuthentication.ExpireUserAuth();
                    return RedirectToLoginPage(currFilterContext, true);
                }

                var ssoUserId = sso.userId;
                var userIdInToken = _UserAuthentication.GetUserId(inToken);
                // The user id encoded in the token must match the id the SSO service returns; a
                // mismatch aborts the request with an exception instead of a result.
                if (userIdInToken != ssoUserId)
                    throw new InvalidProgramException("UserId mismatch.");

                // The SSO service may hand back a newer token. Axversion clients receive it in the
                // failure payload so they can retry; browsers get it stored in place, with false
                // passed for the stay-signed-in flag, and the request continues.
                if (!string.IsNullOrEmpty(sso.authToken) && sso.authToken != inToken)
                {
                    if (isAxversion)
                    {
                        return new JsonResult(new RpResponseObject(false)
                        {
                            ErrorType = RpErrorTypes.AuthenticationFailed,
                            AuthToken = sso.authToken
                        });
                    }

                    _UserAuthentication.SetUserAuthToken(sso.authToken, false);
                }

                currFilterContext.ActionArguments["UserID"] = ssoUserId;

                // A null user here is treated as the read-only case: AJAX callers get the
                // configured read-only message, others go to sign-in.
                var axUser = await _UserActions.SyncOrCreateAxShareUser(sso, true);
                if (axUser == null)
                {
                    if (Utils.IsJsonAttribute.IsAjaxRequest(currFilterContext))
                    {
                        return new JsonResult(new ResponseObject<ApiErrorData>
                        {
                            success = false,
                            errorMessage = AxConfig.Current.ReadOnlyMessage,
                            data = new ApiErrorData
                            {
                                ApiErrorType = ApiErrorTypes.ReadOnlyError
                            }
                        });
                    }
                    else
                    {
                        return RedirectToLoginPage(currFilterContext);
                    }
                }

                // Pending accounts are signed out and sent back to sign-in.
                if (axUser.Pending)
                {
                    _UserAuthentication.ExpireUserAuth();
                    return RedirectToLoginPage(currFilterContext);
                }

                httpContext.SetCurrentUser(axUser);

                return null;
            }

            /// <summary>
            /// Sign-in plus filesystem access. isFsViewer selects the more permissive viewer rules
            /// and sets the "currSharedFsMapping" action argument.
            /// </summary>
            private async Task<ActionResult> AuthenticateUser(ActionExecutingContext currFilterContext, bool isFsViewer)
            {
                var authResult = await Authenticate(currFilterContext);
                if (authResult != null)
                    return authResult;

                var user = currFilterContext.HttpContext.GetCurrentUser();
                if (user == null)
                    return RedirectToLoginPage(currFilterContext);

                var accessResult = CheckFilesystemAccess(currFilterContext, isFsViewer, user);
                if (accessResult.IsSuccess)
                    return null;

                // Handle failure cases
                var isAxversion = Utils.IsAxversionAttribute.IsAxversionRequest(currFilterContext);
                // Axversion clients get the access error type and payload as JSON instead of a
                // page.
                if (isAxversion)
                {
                    return new JsonResult(new RpResponseObject(false)
                    {
                        ErrorType = accessResult.Error == FilesystemAccessError.ViewOnlyFilesystem 
                            ? RpErrorTypes.ViewOnlyFilesystem 
                            : RpErrorTypes.FilesystemAccessError,
                        Payload = accessResult.Payload
                    });
                }

                // View-only access is reported as JSON to every caller, with the filesystem name
                // as payload.
                if (accessResult.Error == FilesystemAccessError.ViewOnlyFilesystem)
                {
                    return new JsonResult(new RpResponseObject(false)
                    {
                        ErrorType = RpErrorTypes.ViewOnlyFilesystem,
                        Payload = accessResult.Payload
                    });
                }

                // "filesystemId" is written by CheckFilesystemAccess once a filesystem was found.
                // When both it and a shortcut are present, the user is shown the not-shared page
                // instead of sign-in.
                var shortcutKey = (ShortcutKey)currFilterContext.ActionArguments.Get("shortcutKey");
                var filesystemId = (string)currFilterContext.ActionArguments.Get("filesystemId");

                if (filesystemId != null && shortcutKey != null)
                {
                    return RedirectToNotSharedPage(currFilterContext, filesystemId, shortcutKey.Shortcut);
                }

                return RedirectToLoginPage(currFilterContext);
            }

            /// <summary>
            /// Decides filesystem access in a fixed order: resolve the filesystem, then owner, then
            /// admin or default-mapping viewer on non-default filesystems, then shared membership
            /// and mappings.
            /// </summary>
            private FilesystemAccessResult CheckFilesystemAccess(ActionExecutingContext currFilterContext, bool isFsViewer, User user)
            {
                var session = _DbSessionManager.Current();

                if (isFsViewer)
                {
                    // Starts the mapping argument as null so a viewer action always receives the
                    // key, even when a later branch grants access without a mapping.
                    currFilterContext.ActionArguments["currSharedFsMapping"] = null;
                }

                var shortcutKey = (ShortcutKey)currFilterContext.ActionArguments.Get("shortcutKey");
                Filesystem filesystem;

                // Without a shortcut the filesystem comes from the "fsNode" argument, else from
                // "filesystem". An action with neither is not filesystem-bound and passes, except
                // for filesystem viewers.
                if (shortcutKey == null)
                {
                    var fsNode = (FilesystemNode)currFilterContext.ActionArguments.Get("fsNode");
                    filesystem = fsNode?.Filesystem ?? (Filesystem)currFilterContext.ActionArguments.Get("filesystem");

                    if (filesystem == null && !isFsViewer)
                        return FilesystemAccessResult.Success();
                }
                else
                {
                    // With a shortcut, the node it targets decides the filesystem. A shortcut
                    // whose target node cannot be found is allowed only for the shortcut's own
                    // user.
                    var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                    if (fsNode == null && shortcutKey.User == user)
                        return FilesystemAccessResult.Success();

                    filesystem = fsNode?.Filesystem;
                }

                if (filesystem == null)
                {
                    return FilesystemAccessResult.Fail(FilesystemAccessError.FilesystemAccessError);
                }

                currFilterContext.ActionArguments["filesystemId"] = filesystem.Id.ToString();

                if (filesystem.User == user)
                {
                    return FilesystemAccessResult.Success();
                }

                if (!filesystem.IsDefault())
                {
                    // The user type is looked up within the filesystem's sub-instance, so admin
                    // rights in one sub-instance do not carry to another.
                    var userType = user.GetType(filesystem.SubInstanceId);
                    if (User.IsAdminType(userType))
                    {
                        return FilesystemAccessResult.Success();
                    }

                    // Viewer-type users may open filesystems that have a default mapping, using
                    // their own mapping if one exists.
                    if (isFsViewer && filesystem.DefaultMappingType != FilesystemDefaultMappingType.None 
                        && userType == User.UserType.Viewer)
                    {
                        currFilterContext.ActionArguments["currSharedFsMapping"] = 
                            SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);
                        return FilesystemAccessResult.Success();
                    }
                }

                return CheckSharedFilesystemAccess(currFilterContext, isFsViewer, filesystem, user);
            }

            /// <summary>
            /// Rules for users who are neither owner nor admin: shared-asset members pass;
            /// otherwise a SharedFilesystemMapping is required and its Accepted and Viewer flags
            /// decide.
            /// </summary>
            private FilesystemAccessResult CheckSharedFilesystemAccess(
                ActionExecutingContext currFilterContext, 
                bool isFsViewer, 
                Filesystem filesystem, 
                User user)
            {
                if (filesystem.IsSharedAssetMember(user))
                {
                    return FilesystemAccessResult.Success();
                }

                var session = _DbSessionManager.Current();
                var sharedFsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);

                if (sharedFsMapping == null)
                {
                    return FilesystemAccessResult.Fail(FilesystemAccessError.FilesystemAccessError);
                }

                // Accepted is compared with true, so a null or false value counts as not accepted.
                if (isFsViewer && sharedFsMapping.Accepted == true)
                {
                    currFilterContext.ActionArguments["currSharedFsMapping"] = sharedFsMapping;
                    return FilesystemAccessResult.Success();
                }

                // The InviteRespond action is allowed on any existing mapping, even unaccepted, so
                // the user can answer the invitation.
                var isInviteRespond = ((ControllerActionDescriptor)currFilterContext.ActionDescriptor).ActionName.Equals("InviteRespond", StringComparison.OrdinalIgnoreCase);
                if (isInviteRespond || (sharedFsMapping.Accepted == true && sharedFsMapping.Viewer == false))
                {
                    return FilesystemAccessResult.Success();
                }

                // Check if viewer
                if (sharedFsMapping.Accepted == true && sharedFsMapping.Viewer == true)
                {
                    return FilesystemAccessResult.Fail(FilesystemAccessError.ViewOnlyFilesystem, 
                        new { filesystemName = filesystem.Name });
                }

                return FilesystemAccessResult.Fail(FilesystemAccessError.FilesystemAccessError);
            }

            /// <summary>
            /// Sends the caller to sign-in. AJAX requests and the Sso role get a JSON or JSONP
            /// instruction; other requests are redirected to the identity provider's sign-in URL.
            /// isRedirectUrl adds the current or referring URL as the return target, and message is
            /// passed along.
            /// </summary>
            private ActionResult RedirectToLoginPage(ActionExecutingContext currFilterContext, bool isRedirectUrl = false, string message = null)
            {
                var isAjax = Utils.IsJsonAttribute.IsAjaxRequest(currFilterContext);

                var request = currFilterContext.HttpContext.Request;
                var currentUrl = request.GetDisplayUrl() ?? string.Empty;
                // Forces the https scheme in the return URL when the request counts as secure.
                if (request.IsSecure())
                {
                    currentUrl = currentUrl.Replace("http://", "https://");
                }

                var loginUrl = string.Empty;
                // loginUrl starts empty, so redirecturl is "/" or, with isRedirectUrl,
                // "/?redirect=<referer>". The Referer header is preferred over the current URL.
                if (isAjax || Role == AuthenticationRole.Sso)
                {
                    string referer = currFilterContext.HttpContext.Request.Headers[HeaderNames.Referer].FirstOrDefault() ?? currentUrl;
                    if (isRedirectUrl && !string.IsNullOrEmpty(referer))
                    {
                        loginUrl = QueryHelpers.AddQueryString(loginUrl, "redirect", referer);
                    }

                    var requestMethod = currFilterContext.HttpContext.Request.Method;

                    var respObject = new ResponseObject()
                    {
                        success = false,
                        ErrorType = RpErrorTypes.SamlRedirectToIdp,
                        redirecturl = "/" + loginUrl,
                        message = message
                    };

                    // GET gets JSONP. Other methods get JSON sent as text/plain.
                    JsonResult jsonResult = HttpMethods.IsGet(requestMethod)
                        ? new JsonpResult(respObject)
                        : new JsonResult(respObject);

                    if (requestMethod != HttpMethods.Get)
                    {
                        jsonResult.ContentType = "text/plain";
                    }
                    return jsonResult;
                }

                // Without isRedirectUrl an empty return URL is passed to GetSignInUrl.
                var returnUrl = isRedirectUrl ? currentUrl : "";
                var idpUrl = _ProxyAuthentication.GetSignInUrl(returnUrl);
                if (!string.IsNullOrEmpty(message))
                {
                    idpUrl = QueryHelpers.AddQueryString(idpUrl, "message", message);
                }
                return new RedirectResult(idpUrl);
            }

            /// <summary>
            /// Builds an absolute URL on the secure host for Prototype/ShowNotSharedPage with the
            /// filesystem id and shortcut. AJAX callers get only the FilesystemNotSharedError type
            /// instead of a redirect.
            /// </summary>
            private ActionResult RedirectToNotSharedPage(ActionExecutingContext currFilterContext, string filesystemId, string shortcut)
            {
                var isAjax = Utils.IsJsonAttribute.IsAjaxRequest(currFilterContext);
                var urlHelper = _UrlHelperFactory.GetUrlHelper(currFilterContext);
                var notSharedUrl = currFilterContext.HttpContext.GetCurrentAxShareHostSecureUrl() +
                                   urlHelper.Action("ShowNotSharedPage", "Prototype",
                                       new { filesystemId, shortcut });

                if (isAjax)
                {
                    var failResponse = ResponseObject.FailWithErrorType(RpErrorTypes.FilesystemNotSharedError);
                    return new JsonResult(failResponse);
                }

                return new RedirectResult(notSharedUrl);
            }

            /// <summary>
            /// Guards shared prototype links. Ready links, and for AJAX any link that is not
            /// being generated, need sign-in, a password or a viewer token (vtk); AJAX to a link
            /// still being generated is refused. Successful vtk sign-ins redirect to strip vtk from
            /// the URL.
            /// </summary>
            private async Task<ActionResult> AuthenticateViewer(ActionExecutingContext currFilterContext, bool loggedInUser = false)
            {
                // The logged-in viewer role first needs a full user sign-in with filesystem
                // checks.
                if (loggedInUser)
                {
                    var authResult = await AuthenticateUser(currFilterContext, false);
                    if (authResult != null)
                        return authResult;
                }

                var shortcutKey = (ShortcutKey)currFilterContext.ActionArguments.Get("shortcutKey");

                // Actions without a "shortcutKey" argument are not link-bound and pass unchecked.
                if (shortcutKey == null)
                    return null;

                var isAjax = Utils.IsJsonAttribute.IsAjaxRequest(currFilterContext);
                // Links that are not ready (their status page shows nothing of the prototype) let
                // non-AJAX requests through without any viewer check.
                if ((shortcutKey.GetState() == ShortcutKey.ShortcutState.Ready
                     || (isAjax && shortcutKey.GetState() != ShortcutKey.ShortcutState.Waiting)))
                {
                    // vtk carries a viewer token in the query string; userGuid, utoken and
                    // authByViewerToken track which identity was found and whether it came from
                    // vtk.
                    string shortcut = (string)currFilterContext.ActionArguments["shortcut"];
                    var viewerTokenString = currFilterContext.HttpContext.Request.Query["vtk"]
                        .FirstOrDefault();
                    var userGuid = Guid.Empty;
                    string utoken = null;
                    var authByViewerToken = false;

                    var userAuth = GetUserAuth(currFilterContext);
                    SsoResponse sso = null;

                    // if user is not signed-in yet (user auth token is empty) try to read the viewer token
                    if (!userAuth.IsValidAndNotExpired && viewerTokenString != null)
                    {
                        (userGuid, utoken) = ViewerAuthentication.ParseVtkParam(viewerTokenString, currFilterContext.HttpContext);

                        userAuth.SetAuthParams(utoken);
                        if (userAuth.IsValidAndNotExpired)
                        {
                            sso = await _ProxyAuthentication.OAuth2(userAuth.Token, false);

                            if (sso != null && sso.Success())
                            {
                                userAuth.SetUserAuthToken(userAuth.Token, userAuth.StaySignedIn);

                                userGuid = userAuth.UserGuid.Value;
                                authByViewerToken = true;
                            }
                        }
                    }

#region Viewer access requires additional password, re-authenticate
                    // Links with neither a password nor UserAccessSalt are open to everyone; the
                    // request only loses its vtk parameter.
                    if (string.IsNullOrEmpty(shortcutKey.Password))
                    {
                        if (!shortcutKey.UserAccessSalt.HasValue)
                        {
                            return StripViewerTokenOrReturnNull(viewerTokenString, currFilterContext);
                        }
                    }

                    // The viewer auth comes from the link's own viewer credentials, else from the
                    // "token" action argument.
                    var viewerAuth = GetViewerAuth(currFilterContext, shortcutKey);
                    if (viewerAuth.Valid)
                    {
                        // For user-restricted links the user token held by the viewer auth is
                        // re-validated, unless it already equals the token just validated. If
                        // validation fails, the viewer auth is expired and the user-level checks
                        // below run.
                        if (shortcutKey.UserAccessSalt.HasValue)
                        {
                            if (!string.IsNullOrEmpty(viewerAuth.Utoken) && (sso == null || sso.authToken != viewerAuth.Utoken))
                            {
                                sso = await _ProxyAuthentication.OAuth2(viewerAuth.Utoken, false);
                                if (sso != null && sso.Success())
                                {
                                    userGuid = sso.userId;
                                    utoken = sso.authToken;

                                    // refresh the viewer auth token when the sign-in token changed
                                    if (viewerAuth.Utoken != sso.authToken)
                                    {
                                        ViewerAuthentication.CreateAndSetViewerAuthToken(currFilterContext.HttpContext.Response, shortcutKey, sso.authToken);
                                    }

                                    return StripViewerTokenOrReturnNull(viewerTokenString, currFilterContext);
                                }
                                else
                                {
                                    // invalid token provided
                                    viewerAuth.ExpireViewerAuth(currFilterContext.HttpContext, shortcutKey.Shortcut);
                                }
                            }
                        }
                        else
                        {
                            return StripViewerTokenOrReturnNull(viewerTokenString, currFilterContext);
                        }
                    }
#endregion

                    // if userGuid is not valid, while user auth token exist, re-check with SSO and update the token
                    if (userGuid == Guid.Empty)
                    {
                        sso = await _ProxyAuthentication.ValidateCurrentAuth(userAuth);
                        if ((sso != null) && userAuth.Valid)
                        {
                            userGuid = userAuth.UserGuid.Value;
                            utoken = sso.authToken;
                        }
                    }

                    // if user guid is still not valid and we have viewer token, try to read the viewer token
                    if (userGuid == Guid.Empty && viewerTokenString != null)
                    {
                        (userGuid, utoken) = ViewerAuthentication.ParseVtkParam(viewerTokenString, currFilterContext.HttpContext);
                        authByViewerToken = userGuid != Guid.Empty;
                    }

                    // The SSO id for the current user or the vtk id is checked against the link;
                    // Guid.Empty stands for no user.
                    var hasViewerAccess = ViewerAuthentication.IsUserHasAccess(userGuid, shortcutKey, currFilterContext.HttpContext);
                    if (hasViewerAccess)
                    {
                        if (!authByViewerToken)
                        {
                            return StripViewerTokenOrReturnNull(viewerTokenString, currFilterContext);
                        }

                        // A vtk-based sign-in on a user-restricted link is validated with OAuth2
                        // unless the SSO response already carries this token, and userGuid and
                        // utoken take the values returned.
                        if (shortcutKey.UserAccessSalt.HasValue)
                        {
                            if (sso == null || sso.authToken != utoken)
                            {
                                sso = await _ProxyAuthentication.OAuth2(utoken, false);
                                userGuid = sso.userId;
                                utoken = sso.authToken;
                            }

                            if (!sso.Success())
                            {
                                // When SSO validation fails, read-only mode shows a not-available
                                // view instead of sign-in.
                                if (AxConfig.Current.ReadOnlyMode)
                                {
                                    return new ViewResult { ViewName = "Show_NotAvailable" };
                                }

                                return RedirectToLoginPage(currFilterContext);
                            }
                        }

                        // A vtk sign-in that has access always gets a viewer auth token and then a
                        // redirect. Example: /abc/page.html?vtk=X&p=1 redirects to
                        // /abc/page.html?p=1.
                        ViewerAuthentication.CreateAndSetViewerAuthToken(currFilterContext.HttpContext.Response, shortcutKey, utoken);

                        var useContentRedirect = ShouldUseContentRedirect(currFilterContext.HttpContext.Request);
                        if (useContentRedirect)
                        {
                            return DoContentRedirect(currFilterContext);
                        }

                        var viewerActionUri = new Uri(currFilterContext.HttpContext.NormalizeUrl(currFilterContext.HttpContext.Request.GetDisplayUrl()));
                        viewerActionUri = viewerActionUri.DropQueryItem("vtk");

                        return new RedirectResult(viewerActionUri.PathAndQuery);
                    }

                    // Disables caching so the sign-in redirect below is not reused by the browser
                    // or proxies once access is granted.
                    currFilterContext.HttpContext.Response.Headers.Append("Cache-Control", "no-cache, no-store, must-revalidate");
                    currFilterContext.HttpContext.Response.Headers.Append("Pragma", "no-cache");
                    currFilterContext.HttpContext.Response.Headers.Append("Expires", "0");

                    // Login page redirect
                    var urlHelper = _UrlHelperFactory.GetUrlHelper(currFilterContext);
                    var codes = currFilterContext.HttpContext.Request.Query["code"];
                    var code = codes.FirstOrDefault();
                    // First visit to a protected link, with no vtk, no "code" parameter and no
                    // user, outside AJAX. The request goes through gocontent to GetVtkPrototypeUrl
                    // for password links or GetPrototypeUrl otherwise, with the original URL
                    // encoded twice inside gocontent's url value.
                    if ((shortcutKey.UserAccessSalt.HasValue || !string.IsNullOrEmpty(shortcutKey.Password))
                        && viewerTokenString == null && code == null && userGuid == Guid.Empty && !isAjax)
                    {
                        var normalUrl = currFilterContext.HttpContext.Request.GetDisplayUrl();
                        var urlActionName = !string.IsNullOrEmpty(shortcutKey.Password) ? "GetVtkPrototypeUrl" : "GetPrototypeUrl";

                        // Skipped when the URL already points at that prototype action, so the
                        // redirect cannot repeat itself.
                        if (!normalUrl.Contains("prototype/" + urlActionName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (currFilterContext.HttpContext.Request.IsSecure())
                            {
                                normalUrl = normalUrl.Replace("http://", "https://");
                            }

                            var currAxShareHostUrl = currFilterContext.HttpContext.GetCurrentAxShareHostSecureUrl();
                            var prototypeUrl = $"{currAxShareHostUrl}/prototype/{urlActionName}?url={WebUtility.UrlEncode(normalUrl)}";
                            var gotoContUrl = currAxShareHostUrl + "/redirect/gocontent?url=" + WebUtility.UrlEncode(prototypeUrl);
                            return new RedirectResult(gotoContUrl);
                        }
                    }

                    // Fallback: the Prototype/Login page for the shortcut, carrying every incoming
                    // query parameter.
                    var loginUrl = urlHelper.Action("Login", "Prototype", new { shortcut });

                    if (currFilterContext.HttpContext.Request.Query.Count > 0)
                    {
                        loginUrl = QueryHelpers.AddQueryString(loginUrl, currFilterContext.HttpContext.Request.Query);
                    }

                    if (isAjax)
                    {
                        return new JsonpResult(new { success = false, redirecturl = loginUrl });
                    }

                    // A non-empty "path" argument is escaped with EscapeDataString and added to
                    // the sign-in URL as a "path" value.
                    if (currFilterContext.ActionArguments.ContainsKey("path"))
                    {
                        var path = currFilterContext.ActionArguments["path"] as string;
                        if (!string.IsNullOrEmpty(path))
                        {
                            loginUrl = QueryHelpers.AddQueryString(loginUrl, "path", Uri.EscapeDataString(path));
                        }
                    }

                    return new RedirectResult(loginUrl);
                }

                // Only AJAX reaches here without a check, when the link is still Waiting; it gets
                // a bare failure. Non-AJAX requests for links that are not ready run the action.
                if (isAjax)
                {
                    return new JsonpResult(new { success = false });
                }

                return null;
            }

            /// <summary>
            /// Null lets the action run. When vtk is present the browser is sent to the same URL
            /// without it, so the token does not stay in the address bar or history.
            /// </summary>
            private ActionResult StripViewerTokenOrReturnNull(string viewerTokenString, ActionExecutingContext currFilterContext)
            {
                if (viewerTokenString != null)
                {
                    var request = currFilterContext.HttpContext.Request;
                    var useContentRedirect = ShouldUseContentRedirect(request);
                    if (useContentRedirect)
                    {
                        return DoContentRedirect(currFilterContext);
                    }

                    var viewerActionUri = new Uri(currFilterContext.HttpContext.NormalizeUrl(request.GetDisplayUrl()));
                    viewerActionUri = viewerActionUri.DropQueryItem("vtk");

                    return new RedirectResult(viewerActionUri.PathAndQuery);
                }
                return null;
            }

            /// <summary>
            /// True only for a single contentRedirect value equal to "1".
            /// </summary>
            private static bool ShouldUseContentRedirect(HttpRequest request)
            {
                return request.Query.TryGetValue(CONTENT_REDIRECT_KEY, out var contentRedirect)
                    && contentRedirect == "1";
            }

            /// <summary>
            /// Rebuilds the page URL without the fragment, vtk and contentRedirect parameters. It
            /// then moves the decoded "fragment" value into the URL fragment and renders the
            /// Redirect_GoContent view, which receives the URL and ShowNavigationText false.
            /// Example: /p/a.html?vtk=X&amp;contentRedirect=1&amp;fragment=id%3D2 yields
            /// /p/a.html#id=2.
            /// </summary>
            private static ActionResult DoContentRedirect(ActionExecutingContext currFilterContext)
            {
                var request = currFilterContext.HttpContext.Request;

                var uri = new Uri(request.GetDisplayUrl());
                var targetUri = uri.DropQueryItem("fragment").DropQueryItem("vtk").DropQueryItem(CONTENT_REDIRECT_KEY);
                var targetUriBuilder = new UriBuilder(targetUri);

                var fragment = request.Query["fragment"].FirstOrDefault();
                if (fragment != null)
                {
                    // The fragment travels as a query parameter because browsers do not send URL
                    // fragments to the server.
                    targetUriBuilder.Fragment = WebUtility.UrlDecode(fragment);
                }

                var absolutedUrl = currFilterContext.HttpContext.NormalizeUrl(targetUriBuilder.Uri.AbsoluteUri);

                var viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary())
                {
                    { "Url", absolutedUrl },
                    { "ShowNavigationText", false }
                };

                return new ViewResult { ViewName = "Redirect_GoContent", ViewData = viewData };
            }

#region Support

            /// <summary>
            /// Returns the injected UserAuthentication itself. When it is not Valid it is first
            /// loaded from the "token" action argument, so callers share and may change the same
            /// instance.
            /// </summary>
            internal UserAuthentication GetUserAuth(ActionExecutingContext currFilterContext)
            {
                if (!_UserAuthentication.Valid)
                {
                    var token = (string)currFilterContext.ActionArguments.Get("token");
                    _UserAuthentication.SetAuthParams(token);
                }

                return _UserAuthentication;
            }

            /// <summary>
            /// Prefers the link-bound viewer auth built from the request. If that is not Valid, a
            /// new one is built from the "token" action argument.
            /// </summary>
            private ViewerAuthentication GetViewerAuth(ActionExecutingContext currFilterContext, ShortcutKey shortcutKey)
            {
                var viewerAuth = new ViewerAuthentication(currFilterContext.HttpContext, shortcutKey);
                if (!viewerAuth.Valid)
                {
                    var token = (string)currFilterContext.ActionArguments.Get("token");
                    viewerAuth = new ViewerAuthentication(currFilterContext.HttpContext, token);
                }
                return viewerAuth;
            }

#endregion
        }
    }
}
