/*
 * Serves the user-account endpoints of an ASP.NET Core app: sign-in and sign-out, handing an auth
 * token from one host to another, the RP request-id login flow, password reset, account creation,
 * profile edits and image upload, visitor sessions and time zones. Most sign-in paths end in the
 * injected UserAuthentication, whose SetAuthParams loads a token that Valid, IsValidAndNotExpired,
 * UserGuid and SessionId then read, so SetAuthParams must run first. RP flows share
 * ICachedResponseStore entries tagged with a request id: an RP endpoint saves an empty entry,
 * Create or CacheLicenseResponse fills its Response, and CheckRpWebLogin or CheckEnterKey read it
 * and retag it. Redirect targets are checked against the allowed hosts before codes or tokens are
 * attached to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Model.NH;
using Braintree;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using ValdeRo.Model.NH.Caching.Services;
using zalledor.Infrastructure;
using zalledor.Services;
using zalledor.Utils;
using Quaratia.Cloud.Mailer.Templates;
using ValdeRo.Utility;
using zalledor.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.ResponseCaching;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using System.Timers;
using System.Linq.Expressions;
using ValdeRo.Config;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using ValdeRo.Shared.Models;
using ValdeRo.Model.NH.Caching.Models;
using Quaratia.Atlassian.Connect;
using System.Data;
using NHibernate;
using NHibernate.Linq;
using FromBodyAttribute = Microsoft.AspNetCore.Mvc.FromBodyAttribute;
using HeaderNames = Microsoft.Net.Http.Headers.HeaderNames;

namespace zalledor.Controllers
{
    /// <summary>
    /// The NoCache profile applies to every action here unless an action sets its own
    /// ResponseCache, as GetTimeZones does; AccountService is likewise applied to the whole class.
    /// </summary>
    [ResponseCache(CacheProfileName = "NoCache"), AccountService]
    public class UserController : JsonpController
    {
        /// <summary>
        /// Services injected through the constructor. UserAuthentication holds state between calls:
        /// several actions call SetAuthParams and then read Valid, Token, StaySignedIn or UserGuid
        /// from the same instance, so the order of those calls matters.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        private readonly UserAuthentication _UserAuthentication;
        private readonly VisitorAuthentication _VisitorAuthentication;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly BraintreeFunctions _BraintreeFunctions;
        private readonly IEmailService _EmailService;
        private readonly Current _Current;
        private readonly UserActions _UserActions;
        private readonly UserLogin _UserLogin;
        private readonly NotificationService _NotificationService;
        private readonly CacheUserService _CacheUserService;
        private readonly CacheSessionService _CacheSessionService;
        /// <summary>
        /// Holds the RP request entries. They are looked up by tag, which is the request id's
        /// default Guid string, and saved back after each change.
        /// </summary>
        private readonly ICachedResponseStore _CachedResponseStore;
        private readonly AnalyticsService _AnalyticsService;

        /// <summary>
        /// The cookie name is this prefix followed by the request id in default Guid format, e.g.
        /// rp-web-login-session-0f8fad5b-d9cb-469f-a165-70867728950e. SetRpWebLoginCookie deletes
        /// every other cookie that carries this prefix.
        /// </summary>
        private const string RP_LOGIN_COOKIE_PREFIX = "rp-web-login-session-";

        /// <summary>
        /// Only stores the injected services; no work happens until an action runs.
        /// </summary>
        public UserController(   
            DbSessionManager dbSessionManager,
            UserAuthentication userAuthentication,
            VisitorAuthentication visitorAuthentication,
            ProxyAuthentication proxyAuthentication,
            BraintreeFunctions braintreeFunctions,
            IEmailService emailService,
            Current current,
            UserActions userActions,
            UserLogin userLogin,
            NotificationService notificationService,
            CacheUserService cacheUserService,
            CacheSessionService cacheSessionService,
            ICachedResponseStore cachedResponseStore, 
            AnalyticsService analyticsService)
        {
            _DbSessionManager = dbSessionManager;
            _UserAuthentication = userAuthentication;
            _VisitorAuthentication = visitorAuthentication;
            _ProxyAuthentication = proxyAuthentication;
            _BraintreeFunctions = braintreeFunctions;
            _EmailService = emailService;
            _Current = current;
            _UserActions = userActions;
            _UserLogin = userLogin;
            _NotificationService = notificationService;
            _CacheUserService = cacheUserService;
            _CacheSessionService = cacheSessionService;
            _CachedResponseStore = cachedResponseStore;
            _AnalyticsService = analyticsService;
        }

        [AllowReadOnlyMode]
        public ActionResult Login()
        {
            // Url.Action returns null when no route matches ClientApp/Index. That case answers 404
            // instead of redirecting to an empty URL.
            var clientUrl = Url.Action("Index", "ClientApp");
            if (string.IsNullOrEmpty(clientUrl))
            {
                return NotFound();
            }
            
            // Ensure trailing slash
            clientUrl = clientUrl.EnsureTrailingSlash();
            
            // With no redirect query value the user goes to the client root. Otherwise the user
            // goes to its login page with the value URL-encoded, e.g. redirect=/a?b=1 becomes
            // login?redirect=%2Fa%3Fb%3D1, so the value's own query stays inside one parameter.
            var redirectUrl = Request.Query["redirect"];
            
            if (string.IsNullOrEmpty(redirectUrl))
            {
                return Redirect(clientUrl);
            }
            else
            {
                return Redirect(clientUrl + "login?redirect=" + WebUtility.UrlEncode(redirectUrl));
            }
        }
        
        /// <summary>
        /// Keeps at most one RP login cookie: each incoming cookie with the prefix but a different
        /// request id is deleted before the current one is appended. HttpOnly and SameSite Strict
        /// keep the cookie out of script and cross-site requests. Secure is always set unless
        /// MatchProtocolMode is on; in that case it follows whether the request itself came over
        /// HTTPS.
        /// </summary>
        private void SetRpWebLoginCookie(Guid requestId)
        {
            string rpLoginCookieId = $"{RP_LOGIN_COOKIE_PREFIX}{requestId}";
            foreach (var (cookieName, cookieValue) in Request.Cookies)
            {
                if (cookieName.StartsWith(RP_LOGIN_COOKIE_PREFIX) && cookieName != rpLoginCookieId)
                {
                    Response.Cookies.Delete(cookieName);
                }
            }
            Response.Cookies.Append(rpLoginCookieId, requestId.ToString(), new CookieOptions
            {
                HttpOnly = true,
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict,
                Secure = !AxConfig.Current.MatchProtocolMode || Request.IsSecure()
            });
        }

        /// <summary>
        /// Creates the placeholder entry for a request id: the tag is the id, and Response and
        /// AuthToken are empty. GetCachedResponse treats an empty Response as not ready, so polling
        /// gets nothing until Create or CacheLicenseResponse writes a result into this entry.
        /// </summary>
        private void SaveRpWebLoginSession(Guid requestId)
        {
            var cachedResponse = new CachedResponse
            {
                Tag = requestId.ToString(),
                ContentType = "text/javascript",
                CreatedOn = DateTime.UtcNow,
                AuthToken = string.Empty,
                Response = string.Empty
            };
            _CachedResponseStore.Save(cachedResponse);
        }

        [HttpGet, AllowReadOnlyMode]
        public ActionResult RpWebLogin(Guid? requestId, Guid? r, string m)
        {
            // requestId takes precedence over r. If neither binds, the empty Guid produces 400
            // before any store access.
            var rpRequestId = requestId ?? r ?? Guid.Empty;
            if(rpRequestId == Guid.Empty)
            {
                return BadRequest();
            }
            // Validation also returns any existing cache entry. A placeholder is saved only when
            // none exists, so opening the same link again reuses the stored entry instead of
            // saving a second empty one.
            var valid = _UserLogin.ValidateRpWebLoginRequest(rpRequestId, out var cachedResponse);
            if (!valid)
            {
                return BadRequest();
            }
            // The cookie is set on every valid call, even when the entry already existed.
            SetRpWebLoginCookie(rpRequestId);
            if (cachedResponse == null)
            {
                SaveRpWebLoginSession(rpRequestId);
            }
            
            var url = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext);
            // rp is 10 whenever the r parameter was bound, even if requestId was also sent and
            // used instead; otherwise it is 9. The id is written in the N format, which is 32 hex
            // digits without hyphens. m is passed through as given.
            var rpVersion = r.HasValue ? "10" : "9";
            var redirectUrl = $"{url}/app/rp/signin?r={rpRequestId:N}&m={m}&rp={rpVersion}";
            return Redirect(redirectUrl);
        }
        
        /// <summary>
        /// Same steps as RpWebLogin (id choice, validation, cookie, placeholder and rp version),
        /// but it ends at the sign-up page instead of the sign-in page.
        /// </summary>
        [HttpGet, AllowReadOnlyMode]
        public ActionResult RpWebSignUp(Guid? requestId, Guid? r, string m)
        {
            var rpRequestId = requestId ?? r ?? Guid.Empty;
            if(rpRequestId == Guid.Empty)
            {
                return BadRequest();
            }
            var valid = _UserLogin.ValidateRpWebLoginRequest(rpRequestId, out var cachedResponse);
            if (!valid)
            {
                return BadRequest();
            }
            SetRpWebLoginCookie(rpRequestId);
            if (cachedResponse == null)
            {
                SaveRpWebLoginSession(rpRequestId);
            }
            
            var url = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext);
            var rpVersion = r.HasValue ? "10" : "9";
            var redirectUrl = $"{url}/app/rp/signup?r={rpRequestId:N}&m={m}&rp={rpVersion}";
            return Redirect(redirectUrl);
        }

        /// <summary>
        /// Same validation, cookie and placeholder steps as RpWebLogin. The key k and message m are
        /// copied into the key page's query, and rp is fixed at 10 whichever id parameter was used.
        /// </summary>
        [HttpGet, AllowReadOnlyMode]
        public ActionResult RpEnterKey(Guid? requestId, Guid? r, string m, string k)
        {
            var rpRequestId = requestId ?? r ?? Guid.Empty;
            if (rpRequestId == Guid.Empty)
            {
                return BadRequest();
            }       
            var valid = _UserLogin.ValidateRpWebLoginRequest(rpRequestId, out var cachedResponse);
            if (!valid)
            {
                return BadRequest();
            }
            SetRpWebLoginCookie(rpRequestId);
            if (cachedResponse == null)
            {
                SaveRpWebLoginSession(rpRequestId);
            }
            var url = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext);
            var redirectUrl = $"{url}/app/rp/key?r={rpRequestId:N}&k={k}&m={m}&rp=10";
            return Redirect(redirectUrl);
        }

        [HttpPost, AllowReadOnlyMode]
        public ActionResult CacheLicenseResponse(Guid requestId, string response)
        {
            // A missing response body yields 400 before the store is touched.
            if (response == null)
            {
                return BadRequest();
            }
                
            // The JSON is parsed as RpResponseObject<LicenseInfoResponse> and serialized again, so
            // only the members of that type are kept in the stored string.
            var cachedResponse = _CachedResponseStore.GetByTag(requestId.ToString());
            var responseObj = JsonConvert.DeserializeObject<RpResponseObject<LicenseInfoResponse>>(response);
            var updatedResponse = JsonConvert.SerializeObject(responseObj);
            // Filling Response is what makes CheckEnterKey return this result instead of its
            // not-found reply.
            cachedResponse.Response = updatedResponse;
            _CachedResponseStore.Save(cachedResponse);
            return Ok();
        }

        /// <summary>
        /// Returns the stored result only once the entry has a Response. With no entry, or before
        /// the result arrives, it returns default, which is null for the reference types used here.
        /// On a hit, the entry is retagged to '{id}_claimed' and saved before deserializing, so it
        /// is no longer stored under the tag that was looked up.
        /// </summary>
        private T GetCachedResponse<T>(Guid requestId)
        {
            var cachedResponse = _CachedResponseStore.GetByTag(requestId.ToString());
            if (cachedResponse != null && !string.IsNullOrEmpty(cachedResponse.Response))
            {
                cachedResponse.Tag = $"{requestId}_claimed";
                _CachedResponseStore.Save(cachedResponse);
                var jsonResponse = JsonConvert.DeserializeObject<T>(cachedResponse.Response);
                return jsonResponse;
            }
            return default;
        }

        [HttpGet, ProxyAccountService, AllowReadOnlyMode]
        public ActionResult CheckRpWebLogin(Guid requestId)
        {   
            // Polled by the RP client with its request id. Until Create stores an SsoResponse, the
            // reply has success false and a message.
            var response = GetCachedResponse<SsoResponse>(requestId);
            if (response != null)
            {
                return Jsonp(response);
            }
            return Jsonp(new SsoResponse { success = false, message = "No cached response found."});
        }

        [HttpGet, ProxyAccountService]
        public ActionResult CheckEnterKey(Guid requestId)
        {   
            // Same polling as CheckRpWebLogin, for the license result that CacheLicenseResponse
            // stored.
            var response = GetCachedResponse<RpResponseObject<LicenseInfoResponse>>(requestId);
            if (response != null)
            {
                return Jsonp(response);
            }
            return Jsonp(new RpResponseObject { success = false, message = "No cached response found."});
        }

        [HttpGet, ProxyAccountService, AllowReadOnlyMode]
        public ActionResult ValidateRequestId(Guid requestId)
        {
            // success is always true here; the validation result travels in data.IsValid, so
            // callers must read that field.
            var isValid = _UserLogin.ValidateRpWebLoginRequest(requestId, out _);
            return Jsonp(new ResponseObject<ValidateRequestJs> { success = true, data = new ValidateRequestJs { IsValid = isValid } });
        }

        [AllowHttpOverride, AllowReadOnlyMode]
        public ActionResult<AxShareConfigModel> GetConfig([FromServices] zalledor.Services.ClientConfigService clientConfigService)
        {
            // The config service is resolved per call through FromServices rather than held in a
            // field.
            return clientConfigService.GetConfig();
        }

        [HttpGet, IsJson, AllowReadOnlyMode, Route("user/promoted-releases")]
        public ActionResult<IEnumerable<PromotedRelease>> GetPromotedReleases([FromServices] Microsoft.Extensions.Options.IOptionsMonitor<CloudConfig> cloudConfig)
        {
            // CurrentValue is read on each request, so a reloaded config is seen by the next call.
            // Each entry is projected to Title, Link and Date only.
            return Ok(
                cloudConfig.CurrentValue.PromotedReleases.Select(r => new PromotedRelease
                {
                    Title = r.Title,
                    Link = r.Link,
                    Date = r.Date,
                })
            );
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public ActionResult CheckValidCookie() 
        {            
            // Valid only says that the token was accepted. A session row must also exist for this
            // session id and user, so a token whose session was removed fails here.
            if (_UserAuthentication.Valid)
            {
                var session = _DbSessionManager.Current();
                var userSession = UserSession.GetFromSessionIdAndUserGuid(_UserAuthentication.SessionId, _UserAuthentication.UserGuid.Value, session);
                if (userSession == null)
                {
                    return Jsonp(ResponseObject.Fail);
                }
                return Jsonp(new ResponseObject { success = true, redirecturl = GetActionAbsoluteUrl("Manage", "Filesystem")});
            }
            return Jsonp(ResponseObject.Fail);
        }


        [HttpGet, IsJson, AllowReadOnlyMode, Authentication(AuthenticationRole.Sso)]
        public JsonResult GetBraintreeId(User currentUser)
        {
            // Besides the Sso role, the request must carry a valid security token; without one a
            // generic Fail is returned.
            if (!Request.ValidSecurityToken())
            {
                return Jsonp(ResponseObject.Fail);
            }
            var id = currentUser.BraintreeInfo.Id;
            return Jsonp(new { success = true, id });
        }

        [HttpPost, IsJson, AllowReadOnlyMode, Authentication(AuthenticationRole.CachedSso), ProxyAccountService]
        public async Task<ActionResult> OAuth2(User currentUser)
        {
            // The host check runs first. A disallowed host is logged with the full request URL and
            // gets a generic message without any token.
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                Log.Info("OAuth2. Request host is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl());
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }

            // MakeSsoResponse builds the payload. success and the caller's current auth token are
            // then set on it, and the login is recorded in analytics before returning.
            var sso = _ProxyAuthentication.MakeSsoResponse(currentUser, new SsoResponseOptions(true));
            sso.success = true;
            sso.authToken = _UserAuthentication.GetCurrentAuthToken();
            
            await _AnalyticsService.UserLogin(currentUser);

            return Json(sso);
        }

        [HttpPost, IsJson, AllowReadOnlyMode, Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> Identify(User currentUser)
        {
            await _AnalyticsService.IdentifyUser(currentUser);
            return Ok();
        }

        [HttpPost, IsJson, AllowReadOnlyMode, Authentication(AuthenticationRole.CachedSso), ProxyAccountService]
        public async Task<ActionResult> Auth(User currentUser, DateTime? lastChecked = null)
        {
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                Log.Info("Auth. Request host is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl());
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }

            // Lets a client skip the full payload: if it last checked at or after the user's
            // ModifiedOn, a plain Success comes back. The profile edits below bump ModifiedOn. For
            // example, lastChecked 10:00 followed by a bio change at 10:05 yields the full SSO
            // response on the next call.
            if (lastChecked != null && lastChecked >= currentUser.ModifiedOn)
            {
                return Json(ResponseObject.Success);
            }

            var sso = _ProxyAuthentication.MakeSsoResponse(currentUser, new SsoResponseOptions(true));
            sso.success = true;
            sso.authToken = _UserAuthentication.GetCurrentAuthToken();
            return Json(sso);
        }

        [HttpGet, IsJson, AllowReadOnlyMode, Authentication(AuthenticationRole.User)]
        public ActionResult GetUserInfo(User currentUser, ExtendedSsoResponse ssoResponse)
        {
            // The ExtendedSsoResponse is model-bound. It is completed with the sub-instance info
            // for the host's sub-instance before it is returned.
            ssoResponse.SetSubInstanceInfo(currentUser, HostUrlFunctions.GetSubInstanceGuid(HttpContext));
            return Json(ssoResponse);
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<JsonpResult> GetUserBtId(string id)
        {
            // Alias that returns GetOrCreateUserBtId's result unchanged.
            var json = await GetOrCreateUserBtId(id);
            return json;
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<JsonpResult> GetOrCreateUserBtId(string id)
        {
            try
            {
                // Without a valid security token the method skips to the generic failure, which is
                // the same reply given when an exception is caught.
                if (Request.ValidSecurityToken())
                {
                    // GetOrCreate is called with all three flags false. BraintreeData then runs
                    // only for a user that was found or created.
                    var user = await _UserActions.GetOrCreate(id, false, false, false);
                    if (user != null)
                    {
                        await _BraintreeFunctions.BraintreeData(user);
                    }
                    
                    // Success requires a user whose BraintreeInfo exists and whose Id is not the
                    // empty Guid. The Id string is sent in the message field.
                    return Jsonp(user != null && user.BraintreeInfo != null && user.BraintreeInfo.Id != Guid.Empty ? ResponseObject.SuccessWithMessage(user.BraintreeInfo.Id.ToString()) : ResponseObject.Fail, "application/json");
                }
            }
            catch (Exception ex)
            {
                ValdeRo.Utility.Log.Error("UserController: GetOrCreateUserBtId() - Exception found.", ex);
            }

            return Jsonp(ResponseObject.FailWithMessage("Failed to connect to server."), "application/json");

        }

        [HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> DoSignIn(string loginEmail, string loginPassword, string altPassword = null,
            bool staySignedIn = true, bool clearPass = false, bool passwordBlank = false,
            bool accountService = false, string redirect = "", bool resetToken = true,
            Guid? rpRequestId = null)
        {
            // A blank email is rejected with the same wording as a wrong password, before any
            // lookup.
            if (string.IsNullOrEmpty(loginEmail))
            {
                return Json(ResponseObject.FailWithMessage("The email and password combination is not valid."));
            }
                
            // ValidateDoLoginRequest returns a response when it settles the request itself; a
            // successful one is still recorded in analytics before it is returned. Only a null
            // response continues to the steps below. accountService is passed to validation as
            // false here, unlike DoLogin; it only picks the reply shape further down.
            var (user, validatedResponse) = await _UserLogin.ValidateDoLoginRequest(loginEmail, loginPassword, 
                ModelState, altPassword, staySignedIn, clearPass, passwordBlank, false, 
                redirect, resetToken, rpRequestId);
            if (validatedResponse != null)
            {
                if (validatedResponse.success && user != null)
                {
                    await _AnalyticsService.UserLogin(user);
                }
                return Json(validatedResponse);
            }

            // The Braintree sync is skipped in read-only mode.
            if (!AxConfig.Current.ReadOnlyMode)
            {
               await _BraintreeFunctions.BraintreeData(user);
            }

            if(user != null)
            {
                await _AnalyticsService.UserLogin(user);
            }
            
            // Account-service callers get a token from CreateAndSetUserAuthToken, returned inside
            // an SsoResponse with the server version. All other callers go through
            // GetQuaratiaAuthRedirectResponse with the default target.
            if (accountService)
            {
                var authToken = _UserAuthentication.CreateAndSetUserAuthToken(user, staySignedIn); 

                return Json(new SsoResponse(user)
                {
                    success = true,
                    authToken = authToken,
                    serverVersion = PublicConfiguration.ServerVersion.ToString()
                });
            }
            
            var response = await GetQuaratiaAuthRedirectResponse(user, targetId: SsoId.Quaratia, redirect, staySignedIn);
            
            return response;
        }

        [HttpGet, AllowReadOnlyMode, Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> QuaratiaAuthRedirect(User currentUser, SsoId targetId = SsoId.Quaratia,
            string redirect = "", bool staySignedIn = true)
        {
            // Same redirect logic as after a sign-in, for a user who is already authenticated,
            // with the target chosen by the caller.
            var response = await GetQuaratiaAuthRedirectResponse(currentUser, targetId, redirect, staySignedIn);
            return response;
        }
        

        private async Task<ActionResult> GetQuaratiaAuthRedirectResponse(User user, SsoId targetId = SsoId.Quaratia,
             string redirect = "", bool staySignedIn = false)
        {
            // Ajax callers get JSON with redirecturl and forceRedirect; other callers get a
            // redirect or a problem response.
            var isJson = IsJsonAttribute.IsAjaxRequest(HttpContext);
            
            // Refused outright when the request goes through the account service.
            if (HttpContext.UseAccountService())
            {
                return isJson ? Json(ResponseObject.FailWithMessage("Invalid request.")) : Problem("Invalid request.");
            }
            
            var authToken = string.Empty;
            // A token is created only when no auth is active. SetAuthParams loads it so that
            // AddAuthCodeToUrl, reached through GetQuaratiaAuthRedirectUrl, sees a valid auth and
            // can generate a code for the new session.
            if (!_UserAuthentication.IsActive(false, out _))
            {
                authToken = _UserAuthentication.CreateUserAuthToken(user, staySignedIn);
                _UserAuthentication.SetAuthParams(authToken);
            }
            
            var authRedirectUrl = GetQuaratiaAuthRedirectUrl(targetId, redirect);
            
            // The redirect URL itself is checked as well. SetUserAuthToken only runs after this
            // check passes.
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request, authRedirectUrl);
            if (!hostAllowed)
            {
                Log.Info("GetQuaratiaAuthRedirectResponse. Request host or redirect URL is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl() + ". RedirectUrl=" + authRedirectUrl);
                return isJson ? Json(ResponseObject.FailWithMessage("Invalid request.")) : Problem("Invalid request.");
            }
            
            // authToken stays empty when a session was already active, so the existing token is
            // not set again.
            if (!string.IsNullOrEmpty(authToken))
            {
                _UserAuthentication.SetUserAuthToken(authToken, staySignedIn);
            }
            
            return isJson ? Json(new ResponseObject
            {
                success = true,
                redirecturl = authRedirectUrl,
                forceRedirect = true
            }) : Redirect(authRedirectUrl);
        }
        
        private string GetQuaratiaAuthRedirectUrl(SsoId targetId = SsoId.Quaratia,
            string redirect = "")
        {
            string targetUrl;

            // With no redirect, the result is the target's host URL without a code. An absolute,
            // well-formed redirect gets an auth code and staySignedIn appended. Any other value,
            // such as a relative path, is returned untouched. The host check is left to the
            // caller.
            if (string.IsNullOrEmpty(redirect))
            {
                targetUrl = targetId.ToHostUrl(HttpContext);
            }
            else
            {
                targetUrl = redirect;
                if (Uri.IsWellFormedUriString(targetUrl, UriKind.Absolute))
                {
                    targetUrl = AddAuthCodeToUrl(targetUrl);
                }
            }
            
            return targetUrl;
        }

        private string AddAuthCodeToUrl(string targetUrl, string authCode = "")
        {
            if (!_UserAuthentication.IsValidAndNotExpired)
            {
                return targetUrl;
            }
            
            var code = string.IsNullOrEmpty(authCode) ? _UserAuthentication.GenerateAuthCode(_UserAuthentication.UserGuid.Value, _UserAuthentication.SessionId) : authCode;
            var redirectUrl = QueryHelpers.AddQueryString(targetUrl, "code", code);
            redirectUrl = QueryHelpers.AddQueryString(redirectUrl, "staySignedIn", _UserAuthentication.StaySignedIn.ToString());
            return redirectUrl;
        }
        
        [HttpGet, HttpPost, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> DoLogin(string loginEmail, string loginPassword, string altPassword = null,
            bool staySignedIn = true, bool clearPass = false, bool passwordBlank = false,
            bool accountService = false, string redirect = "false", bool resetToken = true,
            Guid? rpRequestId = null)
        {
            // GET is accepted only with a valid security token. Without one, an account-service
            // call that has no Origin header gets the update message, and every other GET gets
            // 404.
            if (HttpMethods.IsGet(Request.Method) && !Request.ValidSecurityToken())
            {
                var origin = Request.Headers[HeaderNames.Origin];

                if (accountService && string.IsNullOrEmpty(origin))
                {
                    return Json(ResponseObject.FailWithMessage("You're running an older version of the Quaratia Cloud application, please update it then try logging in again."));
                }
                else
                {
                    return NotFound();
                }
            }
            
            // An empty email short-circuits with the generic credentials message.
            if (string.IsNullOrEmpty(loginEmail))
            {
                return Json(new ResponseObject
                {
                    success = false, 
                    message = "The email and password combination is not valid."
                });
            }

            // When the account service is used, the login is proxied, and a failed proxy reply is
            // passed back as is.
            if (HttpContext.UseAccountService())
            {
                var proxySso = await _ProxyAuthentication.DoLogin(loginEmail, loginPassword, staySignedIn, passwordBlank, rpRequestId);
                if (!proxySso.success)
                {
                    return Json(proxySso);
                }

                // A missing redirecturl defaults to the current host URL.
                if (string.IsNullOrEmpty(proxySso.redirecturl))
                {
                    proxySso.redirecturl = HostUrlFunctions.GetCurrentAxShareHostUrl(HttpContext);
                }
                
                // The token is set through SetUserAuthToken only for ordinary logins. With an RP
                // request id the token is returned only in the JSON.
                if (rpRequestId is null || rpRequestId == Guid.Empty)
                {
                    _UserAuthentication.SetUserAuthToken(proxySso.authToken, staySignedIn);
                }

                return Json(proxySso);
            }
            
            // Unlike DoSignIn, accountService is passed into validation. As in DoSignIn, a
            // non-null validation response ends the request, after recording a successful login.
            var (user, validatedResponse) = await _UserLogin.ValidateDoLoginRequest(loginEmail, loginPassword, 
                ModelState, altPassword, staySignedIn, clearPass, passwordBlank, accountService, 
                redirect, resetToken, rpRequestId);
            if (validatedResponse != null)
            {
                if (validatedResponse.success && user != null)
                {
                    await _AnalyticsService.UserLogin(user);
                }
                return Json(validatedResponse);
            }
            
            // The token is created and set before the analytics and Braintree steps; the Braintree
            // step is skipped in read-only mode.
            var authToken = _UserAuthentication.CreateAndSetUserAuthToken(user, staySignedIn);

            if(user != null)
            {
                await _AnalyticsService.UserLogin(user);
            }
            
            if (!AxConfig.Current.ReadOnlyMode)
            {
                await _BraintreeFunctions.BraintreeData(user);
            }
            
            if (accountService)
            {
                return Json(new SsoResponse(user)
                {
                    success = true,
                    authToken = authToken,
                    serverVersion = PublicConfiguration.ServerVersion.ToString()
                });
            }
            
            // All other callers get a URL to SetAuth carrying tk: the UTC tick count, a dot and
            // the token, encrypted by SessionEncryption and URL-encoded. _SetAuth accepts it only
            // within 30 seconds of those ticks, e.g. a tk made at 12:00:00 works until 12:00:30.
            var tk = SessionEncryption.SessionEncrypt(HttpContext, DateTime.UtcNow.Ticks.ToString() + "." + authToken);
            var authRedirectUrl = GetActionAbsoluteUrl("SetAuth", "User")
                                  + "?tk=" + WebUtility.UrlEncode(tk)
                                  + "&staySignedIn=" + (staySignedIn ? "true" : "false");

            // 'false' is the no-redirect sentinel, as in the parameter default. Any other value,
            // including an empty string, is appended encoded.
            if (redirect != "false")
            {
                authRedirectUrl += "&redirect=" + WebUtility.UrlEncode(redirect);
            }
            return Json(new ResponseObject
            {
                success = true,
                redirecturl = authRedirectUrl
            });
        }
        
        [HttpPost, AllowReadOnlyMode]
        public ActionResult RefreshAuth(string token)
        {
            // The posted token is loaded first. Only if it validates is it written back through
            // SetUserAuthToken with its own StaySignedIn flag; otherwise the reply is 401.
            _UserAuthentication.SetAuthParams(token);
            if (_UserAuthentication.Valid)
            {
                _UserAuthentication.SetUserAuthToken(_UserAuthentication.Token, _UserAuthentication.StaySignedIn);
                return Ok();
            }
            return Unauthorized();
        }
        
        [HttpPost, AllowReadOnlyMode]
        public async Task<ActionResult> ExchangeCodeForToken(string code, bool staySignedIn)
        {
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                Log.Info("ExchangeCodeForToken. Request host is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl());
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }
            
            var sso = await _ProxyAuthentication.ExchangeCodeForToken(code, staySignedIn);

            // The property pattern fails for both a null result and success false, so both give
            // the same 'Invalid code.' reply.
            if (sso is not { success: true })
            {
                return Json(ResponseObject.FailWithMessage("Invalid code."));
            }

            return Json(sso);
        }
        
        [HttpGet, AllowReadOnlyMode]
        public async Task<ActionResult> QuaratiaAuth(string code, string redirect = "", bool staySignedIn = false, bool firstUse = false)
        {
            // An empty redirect falls back to the current client URL.
            if (string.IsNullOrEmpty(redirect))
            {
                redirect = HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext);
            }

            ExtendedSsoResponse sso = null;
            // A code is exchanged first. Without a code, an existing valid and unexpired token is
            // sent through OAuth2. If neither applies, sso stays null and the user is sent to the
            // sign-in page.
            if (!string.IsNullOrEmpty(code))
            {
                sso = await _ProxyAuthentication.ExchangeCodeForToken(code, staySignedIn);
            }
            else if (_UserAuthentication.IsValidAndNotExpired)
            {
                sso = await _ProxyAuthentication.OAuth2(_UserAuthentication.Token, true);
            }

            if (sso is { success: true })
            {
                // The local user record is synced or created from the SSO data before the redirect
                // URL is built; building it also sets the auth token.
                await _UserActions.SyncOrCreateAxShareUser(sso, true);

                var url = await GetAfterLoginRedirectUrl(redirect, firstUse, sso.authToken, staySignedIn, code);
                return DoContentRedirect(url);
            }
            else
            {
                // The sign-in URL is built from the intended redirect.
                var redirectUrl = _ProxyAuthentication.GetSignInUrl(redirect);
                return Redirect(redirectUrl);
            }
        }

        [HttpGet, AllowReadOnlyMode]
        public async Task<ActionResult> SetAuth(string tk, bool staySignedIn, string redirect, bool firstUse = false)
        {
            // Public entry for the tk hand-off that DoLogin produces.
            var response = await _SetAuth(tk, staySignedIn, redirect, firstUse);
            return response;
        }
        
        [NonAction]
        private async Task<ActionResult> _SetAuth(string tk, bool staySignedIn, string redirect, bool firstUse)
        {
            // tk must decrypt to '<ticks>.<token>'. Anything else leaves the token empty, and
            // GetAfterLoginRedirectUrl then returns the client URL without signing in.
            var authToken = SessionEncryption.SessionDecrypt(HttpContext, tk);
            var authTokenString = string.Empty;

            if (authToken != null && authToken.Contains(@"."))
            {
                // timestamp check
                var authTokenParts = authToken.Split('.');
                // The default start is one day ago, so ticks that fail to parse always fail the
                // 30-second window below.
                var authStart = DateTime.UtcNow.AddDays(-1);
                try
                {
                    var authTokenTicks = Convert.ToInt64(authTokenParts[0]);
                    authStart = new DateTime(authTokenTicks, DateTimeKind.Utc);
                }
                catch
                {
                    // ignored
                }

                const int maxSecondsWaiting = 30; 
                // The token part is taken only up to 30 seconds after the ticks, e.g. a tk made at
                // 12:00:00 is accepted at 12:00:29 and ignored at 12:00:31.
                if (DateTime.UtcNow <= authStart.AddSeconds(maxSecondsWaiting))
                {
                    authTokenString = authTokenParts[1];
                }
            }
            
            var finalOutput = await GetAfterLoginRedirectUrl(redirect, firstUse, authTokenString, staySignedIn);
            
            return Redirect(finalOutput);
        }

        private async Task<string> GetAfterLoginRedirectUrl(string redirect, bool firstUse, string authToken = "", bool staySignedIn = false, string authCode = "")
        {
            // The client URL is the answer whenever the token is empty or invalid.
            var clientUrl = HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext);
            var finalOutput = clientUrl;
            
            if (string.IsNullOrEmpty(authToken))
            {
                return finalOutput;
            }

            // SetAuthParams must run before Valid is read. A valid token is then stored through
            // SetUserAuthToken with the given staySignedIn before the redirect is examined, so a
            // redirect that is later replaced still leaves the token set.
            _UserAuthentication.SetAuthParams(authToken);
            if (!_UserAuthentication.Valid)
            {
                return finalOutput;
            }
            
            _UserAuthentication.SetUserAuthToken(authToken, staySignedIn);
            
            if (!string.IsNullOrEmpty(redirect))
            {
                // An absolute redirect must be on an allowed host; otherwise the sign-in URL for
                // it is returned. When the host contains the prototype domain as a
                // case-insensitive substring, an auth code is added, reusing authCode when one was
                // passed.
                if (Uri.IsWellFormedUriString(redirect, UriKind.Absolute))
                {                    
                    var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request, redirect);
                    if (!hostAllowed)
                    {
                        Log.Info("GetAfterLoginRedirectUrl. Request host is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl());
                        return _ProxyAuthentication.GetSignInUrl(redirect);
                    }
                    
                    if (!string.IsNullOrEmpty(AxConfig.Current.AxSitesPrototypeDomain))
                    {
                        var redirectUrl = new Uri(redirect);
                        if (redirectUrl.Host.Contains(AxConfig.Current.AxSitesPrototypeDomain, StringComparison.OrdinalIgnoreCase))
                        {
                            redirect = AddAuthCodeToUrl(redirect, authCode);
                        }
                    }
                }
                else
                {
                    // Non-absolute values may be Base64. A failed decode is ignored and the raw
                    // value is kept.
                    try
                    {
                        redirect = redirect.FromBase64String();
                    }
                    catch
                    {
                    }

                    // Local URLs pass straight through. A non-local value that parses as absolute
                    // must be on an allowed host, else the client URL is used. A value that is
                    // neither local nor absolute but starts with a slash or backslash also falls
                    // back to the client URL. Anything else is kept as the redirect.
                    if (!Url.IsLocalUrl(redirect))
                    {
                        var trimmedRedirect = redirect?.TrimStart() ?? string.Empty;
                        if (Uri.TryCreate(trimmedRedirect, UriKind.Absolute, out _))
                        {
                            var decodedHostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request, trimmedRedirect);
                            if (!decodedHostAllowed)
                            {
                                Log.Info("GetAfterLoginRedirectUrl. Redirect host is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl());
                                return finalOutput;
                            }
                        }
                        else if (trimmedRedirect.StartsWith('/') || trimmedRedirect.StartsWith('\\'))
                        {
                            return finalOutput;
                        }
                    }
                }
                // Reached only when no check above returned early.
                finalOutput = redirect;
            }

            return finalOutput;
        }

        [HttpGet, AllowReadOnlyMode]
        public async Task<ActionResult> SetAuthWithIdp(string tk, bool staySignedIn, string redirect, string idpToken, bool firstUse = false)
        {
            // idpToken is stored twice: once with the default options, and once as idpToken_legacy
            // with SameSite Unspecified but the same Secure and HttpOnly flags. Logout looks for
            // either name to send the user to the identity logout.
            var cookieOptions = DefaultCookieOptions.GetCookieOptions(HttpContext);
            Response.Cookies.Append("idpToken", idpToken, cookieOptions);
            Response.Cookies.Append("idpToken_legacy", idpToken, new CookieOptions
            {
                Secure = cookieOptions.Secure,
                HttpOnly = cookieOptions.HttpOnly,
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Unspecified
            });

            // After the cookies, this runs the same tk hand-off as SetAuth.
            var response = await _SetAuth(tk, staySignedIn, redirect, firstUse);
            return response;
        }

        [AllowReadOnlyMode]
        public async Task<ActionResult> Logout(bool isAjax = false, string redirect = "", bool firstLoad = false)
        {
            // A first non-ajax load is sent on to /user/logout on the secure host URL, with
            // redirect carried in the query.
            if (!isAjax & firstLoad)
            {
                var logoutUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + "/user/logout";
                logoutUrl = QueryHelpers.AddQueryString(logoutUrl, "redirect", redirect);
                
                return DoContentRedirect(logoutUrl);
            }
            
            var forceRedirectUser = false;
            var idpToken = string.Empty;
            // When the first cookie name exists, the legacy one is not checked, even if the first
            // value is empty. Any non-empty idp token forces the redirect to the Identity Logout
            // action.
            if(Request.Cookies.TryGetValue("idpToken", out idpToken) || Request.Cookies.TryGetValue("idpToken_legacy", out idpToken))
            {
                if (!string.IsNullOrEmpty(idpToken))
                {
                    forceRedirectUser = true;
                    redirect = GetActionAbsoluteUrl("Logout", "Identity");
                }
            }

            // Without an idp token, an empty redirect, or one that is neither local nor on an
            // allowed host, becomes the client URL. The Clear-Site-Data header asks the browser to
            // clear its cookies for this origin.
            if (!forceRedirectUser)
            {
                if (string.IsNullOrEmpty(redirect) || (!Url.IsLocalUrl(redirect) && !await HostUrlFunctions.VerifyAllowedHostsAsync(Request, redirect)))
                {
                    redirect = HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext);
                }
                HttpContext.Response.Headers["Clear-Site-Data"] = "\"cookies\"";
            }
            
            // The user id and session id are read before ExpireUserAuth so the cache entries can
            // still be removed afterwards.
            var userGuid = _UserAuthentication.UserGuid;
            var sessionId = _UserAuthentication.SessionId;
            _UserAuthentication.ExpireUserAuth();
            // The visitor token is expired too, so one logout ends both kinds of session.
            _VisitorAuthentication.ExpireToken();

            // Remove client session
            if (userGuid.HasValue)
            {
                _CacheUserService.RemoveUserFromCache(userGuid.Value);
                _CacheSessionService.RemoveSessionFromCache(sessionId, userGuid.Value);
            }

            // In read-only mode the ajax reply is Fail, yet it still carries the redirect and
            // forceRedirect values.
            if (isAjax)
            {
                var resp = AxConfig.Current.ReadOnlyMode ? ResponseObject.Fail : ResponseObject.Success;
                resp.redirecturl = redirect;
                resp.forceRedirect = forceRedirectUser;
                return Json(resp);
            }

            return Redirect(redirect);
        }
        
        [HttpPost, IsJson, AllowHttpOverride, ProxyAccountService, SkipLicenseCheck]
        public async Task<ActionResult> ForgotPassword(string email, SsoId target = SsoId.Quaratia, string redirect = "")
        {
            // A blank email is rejected before any lookup.
            if (string.IsNullOrEmpty(email))
            {
                return Json(ResponseObject.FailWithMessage("Please enter an email address."));
            }

            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            // The lookup is scoped to the host's sub-instance and uses the write session.
            var user = ValdeRo.Model.NH.User.GetUserByEmail(email, subInstanceGuid, _DbSessionManager.CurrentWrite(), false);

            var defaultMessage = "If an account exists for " + email + ", you will receive an email with instructions to reset your password.";      
            // A missing user, or a hidden one on a sub-instance, gets the same success text as a
            // real reset, after a random pause of 1000 to 2999 ms (Next's upper bound is
            // exclusive). The reply therefore does not show whether the account exists.
            if (user == null)
            {
                await Task.Delay(Random.Shared.Next(1000, 3000));
                return Json(ResponseObject.SuccessWithMessage(defaultMessage));
            }
            if (HostUrlFunctions.IsSubInstance(HttpContext) && user.IsHidden)
            {
                await Task.Delay(Random.Shared.Next(1000, 3000));
                return Json(ResponseObject.SuccessWithMessage(defaultMessage));
            }
            try
            {
                // SAML users, and users that ShouldAuthenticateAgainstOnPremLdap selects, get the
                // ResetPasswordSaml email instead of a reset link. Everyone else gets a reset URL
                // built for the target and redirect.
                if (_UserLogin.IsRegularSamlUser(user) || LdapAuthentication.ShouldAuthenticateAgainstOnPremLdap(user, subInstanceGuid))
                {
                    await _EmailService.ResetPasswordSaml(email, HostUrlFunctions.GetEmailContext(HttpContext));
                    return Json(ResponseObject.SuccessWithMessage(defaultMessage));
                }
                else
                {
                    var resetModel = new ResetPasswordModel
                    {
                        ResetPasswordUrl = HostUrlFunctions.MakeResetPasswordUrl(HttpContext, user, target, redirect: redirect)
                    };
                    
                    await _EmailService.ResetPassword(email, resetModel, HostUrlFunctions.GetEmailContext(HttpContext));
                }
            }
            catch (Exception ex)
            {
                // A failed send is logged, and the reply carries contact advice that differs
                // between on-prem and hosted installs.
                var errString = "Unable to send 'Forgot Password' email.";
                Log.Error(errString, ex);
                
                if(AxConfig.ON_PREM) 
                {
                    errString += " Please contact your system administrators to resolve this issue.";
                } 
                else 
                {
                    errString += " Please contact support@quaratia.com to resolve this issue.";
                }
                
                return Json(ResponseObject.FailWithMessage(errString));
            }

            return Json(ResponseObject.SuccessWithMessage(defaultMessage));
        }

        [HttpPost, IsAxversion, ProxyAccountService, SkipLicenseCheck, IgnoreCorsGate]
        public async Task<ActionResult> RpForgotPassword(string email)
        {
            // The lookup uses the read session from Current, not CurrentWrite as in
            // ForgotPassword.
            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var user = ValdeRo.Model.NH.User.GetUserByEmail(email, subInstanceGuid, _DbSessionManager.Current(), false);
            // Missing users, and hidden users on a sub-instance, both give InvalidUser.
            if (user == null)
            {
                return Json(new RpResponseObject(false, RpErrorTypes.InvalidUser, ""));
            }
            if (HostUrlFunctions.IsSubInstance(HttpContext) && user.IsHidden)
            {
                return Json(new RpResponseObject(false, RpErrorTypes.InvalidUser, ""));
            }
            
            // Unlike ForgotPassword, any on-prem install with LDAP enabled is refused, not only
            // the users LDAP applies to. SAML users get the same LdapRequiresClearPassword error.
            if (_UserLogin.IsRegularSamlUser(user) || LdapAuthentication.IsOnPremWithLdapEnabled())
            {
                return Json(new RpResponseObject(false, RpErrorTypes.LdapRequiresClearPassword, ""));
            }
            
            // The reset URL uses MakeResetPasswordUrl's defaults for the target and redirect.
            var resetModel = new ResetPasswordModel
            {
                ResetPasswordUrl = HostUrlFunctions.MakeResetPasswordUrl(HttpContext, user)
            };
                
            await _EmailService.ResetPassword(email, resetModel, HostUrlFunctions.GetEmailContext(HttpContext));

            return Json(new RpResponseObject(true));
        }
        
        [HttpGet, IsJson]
        public JsonpResult GetPasswordResetToken(string email)
        {
            try
            {
                // Works only with a valid security token. Without one, for a missing user, or on
                // an exception, the reply is the generic connection failure.
                if (Request.ValidSecurityToken())
                {
                    if (string.IsNullOrEmpty(email))
                    {
                        return Jsonp(ResponseObject.FailWithMessage("Please enter an email address."));
                    }

                    var subInstanceGuidFromContext = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
                    var user = ValdeRo.Model.NH.User.GetUserByEmail(email, subInstanceGuidFromContext, _DbSessionManager.CurrentWrite(), false);

                    if (user != null)
                    {
                        // SAML users are told to reset through their identity provider, and no
                        // token is returned.
                        if (_UserLogin.IsRegularSamlUser(user))
                        {
                            return Jsonp(ResponseObject.FailWithMessage("Please reset your password through your identity provider or IT team."));
                        }

                        // The current ResetToken and its expiry, which may be null, are returned
                        // together as the data.
                        var passwordResetData = new Tuple<string, DateTime?>(user.ResetToken, user.TokenExpireTime);
                        var response = new ResponseObject<Tuple<string, DateTime?>>
                        {
                            success = true,
                            data = passwordResetData
                        };

                        return Jsonp(response, "application/json");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("UserController: PortalResetPassword() - Exception Found", ex);
            }

            return Jsonp(ResponseObject.FailWithMessage("Failed to connect to server."), "application/json");
        }

        [HttpPost, IsJson, SkipLicenseCheck]
        public async Task<ActionResult> ResetPasswordSpa(string email, string token, string newPassword, SsoId target = SsoId.Quaratia, bool doNotSendWelcomeEmail = false, string redirect = "")
        {
            // Same as ResetPassword. GetOrCreate and GetByIds also call it to set a generated
            // password for pending users.
            var response = await ResetPassword(email, token, newPassword, target, doNotSendWelcomeEmail, redirect);
            return response;
        }

        [HttpPost, AllowReadOnlyMode]
        public ActionResult ResetPasswordValidateToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return Json(ResponseObject.Fail);
            }
            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            // The token alone finds the user within the sub-instance. It is accepted only while
            // TokenExpireTime is later than now, and the reply includes the user's email.
            var user = ValdeRo.Model.NH.User.GetUserByResetToken(subInstanceGuid, token, _DbSessionManager.Current());
            if (user != null && user.TokenExpireTime > DateTime.UtcNow)
            {
                return Json(new ResponseObject<ResetPasswordValidateJs>
                {
                    success = true,
                    data = new ResetPasswordValidateJs
                    {
                        Email = user.Email
                    }
                });
            }
            return Json(ResponseObject.Fail);
        }
        
        [HttpPost, IsJson, SkipLicenseCheck]
        public async Task<ActionResult> ResetPassword(string email, string token, string newPassword, SsoId target = SsoId.Quaratia, bool doNotSendWelcomeEmail = false, string redirect = "")
        {
            if (string.IsNullOrEmpty(email))
            {
                return Json(ResponseObject.FailWithMessage("Please enter an email address."));
            }
            var session = _DbSessionManager.Current();

            var isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);
            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var currentUser = ValdeRo.Model.NH.User.GetUserByEmail(email, subInstanceGuid, session, false);

            // Email and token must both match: the user is found by email and the token is
            // compared with ResetToken. Any mismatch or expiry ends in the same 'request another
            // reset' message.
            if (currentUser != null && currentUser.ResetToken == token)
            {
                // The expiry must be set and in the future. ClearResetToken nulls it, so a token
                // that was used cannot pass this check again.
                if (currentUser.TokenExpireTime != null && currentUser.TokenExpireTime > DateTime.UtcNow)
                {
                    // Leading or trailing whitespace is rejected by comparing lengths, e.g. '
                    // pass1' trims from 6 to 5 characters.
                    if (newPassword.Trim().Length < newPassword.Length)
                    {
                        return Json(ResponseObject.FailWithMessage(UserActions.GetCreateUserErrorMessage(RpErrorTypes.TrailingSpaceInPassword, isSubInstance)));
                    }

                    // The complexity rules depend on the email and on whether the host is a
                    // sub-instance.
                    if (!PasswordGenerator.ValidatePassword(newPassword, email, isSubInstance))
                    {
                        return Json(ResponseObject.FailWithMessage(UserActions.GetCreateUserErrorMessage(RpErrorTypes.InvalidPasswordComplexity, isSubInstance)));
                    }
                    
                    // The clear password is replaced by GetHashForClearPass's result. SaltAndHash
                    // and the token clearing run only when that result is non-empty.
                    newPassword = ValdeRo.Model.NH.User.GetHashForClearPass(newPassword);

                    if (!string.IsNullOrEmpty(newPassword))
                    {
                        ValdeRo.Model.NH.User.SaltAndHash(currentUser, newPassword);
                        ClearResetToken(currentUser);
                    }

                    // A pending user with no default filesystem is initialized. The second
                    // argument is true when the user has no sub-instance links.
                    if (currentUser.Pending)
                    {
                        var userFilesystem = Filesystem.GetUserDefaultFilesystem(currentUser, session);
                        if (userFilesystem == null)
                        {
                            await _UserActions.InitializeUser(currentUser, !currentUser.UserToSubInstances.Any(), session, subInstanceGuid);
                        }
                    }

                    // The welcome email is sent only once, because WelcomeEmailSent is set after
                    // sending; the caller can also suppress it.
                    if (!currentUser.WelcomeEmailSent && !doNotSendWelcomeEmail)
                    {
                        _NotificationService.SendWelcomeEmail(currentUser.Email, HostUrlFunctions.GetEmailContext(HttpContext));
                        currentUser.WelcomeEmailSent = true;
                    }

                    // Completing a reset also verifies the account and clears Pending.
                    currentUser.Verified = true;
                    currentUser.Pending = false;

                    // The user is then signed in and sent to the target through
                    // GetQuaratiaAuthRedirectResponse.
                    var response = await GetQuaratiaAuthRedirectResponse(currentUser, targetId: target, redirect);
                    return response;
                }
            }

            return Json(ResponseObject.FailWithMessage("Sorry. Please go to the Sign In page to request another reset."));
        }

        /// <summary>
        /// Ends a reset: the token and its expiry are nulled, and LastFailed and FailedAttempts are
        /// reset, so the failed-attempt count starts again from zero after a reset or a password
        /// change.
        /// </summary>
        public static void ClearResetToken(User user)
        {
            user.ResetToken = null;
            user.TokenExpireTime = null;
            user.LastFailed = null;
            user.FailedAttempts = 0;
        }
        
        [HttpPost, AllowReadOnlyMode, IsAxversion, ProxyAccountService, IgnoreCorsGate]
        public async Task<ActionResult> QuaratiaGetUserToken(string email, string password, string altPassword = null, bool makeAuthToken = true, bool passwordBlank = false)
        {
            (var rpResponse, var quaratiaUser) = await _UserLogin.RpLoginAsync(email, password, altPassword, passwordBlank);

            // RpLoginAsync checks the credentials. A token is created with staySignedIn true only
            // on success and when makeAuthToken is set, and it is placed in the reply's AuthToken.
            if (rpResponse.success)
            {
                if (makeAuthToken)
                {
                    rpResponse.AuthToken = _UserAuthentication.CreateAndSetUserAuthToken(quaratiaUser, true);
                }
            }
            return Json(rpResponse);
        }
        
        [HttpPost, IsJson, ProxyAccountService, IgnoreCorsGate]
        public async Task<ActionResult> PostCreate(string email, string password, bool clearPass = false, bool getToken = false)
        {
            // Creates an RP user; whether the password is clear text follows clearPass.
            var options = new CreateUserOptions { UserEmail = email, Password = password, IsClearTextPassword = clearPass, IsForRp = true };
            (var rpResponse, var userObj) = await _UserActions.CreateUserAsync(options);
            // A token is made only for a successful create when getToken is set; otherwise
            // AuthToken is an empty string. The cast requires rpResponse to be an RpResponseObject
            // at run time.
            var quaratiaAuthToken = rpResponse.success & getToken ? _UserAuthentication.CreateAndSetUserAuthToken(userObj, false) : "";
            ((RpResponseObject)rpResponse).AuthToken = quaratiaAuthToken;
            
            return Json(rpResponse);
        }
        
        [HttpPost, IsJson]
        public async Task<ActionResult> Create(string email, string password, SsoId callerId = SsoId.Quaratia, Guid? rpRequestId = null, bool doNotSendWelcomeEmail = false, bool allowForSubInstances = false, string redirect = "")
        {
            // The password here is always treated as clear text.
            var options = new CreateUserOptions { UserEmail = email, Password = password, IsClearTextPassword = true, DoNotSendWelcomeEmail = doNotSendWelcomeEmail, AllowToCreateForSubInstance = allowForSubInstances };
            (var response, var user) = await _UserActions.CreateUserAsync(options);
            
            if (response.success)
            {
                // With an RP request id, the new user is not signed in on this request. Instead a
                // token is created, wrapped in an SsoResponse and stored on the request's cache
                // entry, where CheckRpWebLogin picks it up. The token is also returned in data.
                if (rpRequestId.HasValue && rpRequestId.Value != Guid.Empty)
                {
                    // A false validation is reported as the id being in use, and an id with no
                    // placeholder entry as not found.
                    var validRequest = _UserLogin.ValidateRpWebLoginRequest(rpRequestId.Value, out _);
                    if (!validRequest)
                    {
                        return Json(ResponseObject.FailWithMessage("This request ID is already in use."));
                    }

                    var cachedResponse = _CachedResponseStore.GetByTag(rpRequestId.ToString());
                    if(cachedResponse == null)
                    {
                        return Json(ResponseObject.FailWithMessage("This request ID is not found."));
                    }
                    
                    var authToken = _UserAuthentication.CreateUserAuthToken(user, true);
                    var ssoResponse = new SsoResponse(user, HostUrlFunctions.GetSubInstanceGuid(HttpContext), new SsoResponseOptions(true))
                    {
                        success = true,
                        authToken = authToken,
                        serverVersion = PublicConfiguration.ServerVersion.ToString()
                    };
                    var json = JsonFunctions.Serialize(ssoResponse);
                    cachedResponse.AuthToken = authToken;
                    cachedResponse.Response = json;
                    _CachedResponseStore.Save(cachedResponse);
                        
                    return Json(new ResponseObject<string>
                    {
                        success = true,
                        data = authToken
                    });
                }
                
                // Outside the account service, the new user gets the same sign-in redirect as
                // other local flows. Inside it, a token is set and the reply points at
                // Filesystem/Manage.
                if (!HttpContext.UseAccountService())
                {
                    var response2 = await GetQuaratiaAuthRedirectResponse(user, targetId: callerId, redirect);
                    return response2;
                }
                
                _UserAuthentication.CreateAndSetUserAuthToken(user, false);
                
                var authRedirectUrl = GetActionAbsoluteUrl("Manage", "Filesystem");
                response.redirecturl = authRedirectUrl;
            }
            // A failed create returns CreateUserAsync's reply unchanged.
            return Json(response);
        }

        [HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<ActionResult> GetOrCreate(string email, bool makeVerificationUrl = true, bool portalCreate = false, SsoId ssoId = SsoId.Portal,
                                                    bool includeDeactivated = false, bool doNotSendWelcomeEmail = false)
        {
            // email may hold several addresses separated by commas, each handled in turn.
            var emailSplit = email.Split(',');
            var ssoReponses = new List<SsoResponse>();

            foreach (var eml in emailSplit)
            {
                // Addresses for which GetOrCreate returns null are skipped and are not mentioned
                // in the reply.
                var user = await _UserActions.GetOrCreate(eml, true, portalCreate, includeDeactivated);
                if (user != null)
                {
                    var vUrl = "";
                    var resetUrl = "";
                    // For a pending user created from the portal, passwords are generated until
                    // ValidatePassword accepts one. It is then set through ResetPasswordSpa using
                    // the user's current ResetToken. The first MakeResetPasswordUrl result is
                    // discarded; the URL made after the reset, which cleared the token, is the one
                    // kept for the response.
                    if (portalCreate && user.Pending)
                    {
                        var pass = PasswordGenerator.GetUniquePass();
                        while(!PasswordGenerator.ValidatePassword(pass, user.Email, HostUrlFunctions.IsSubInstance(HttpContext)))
                        {
                            pass = PasswordGenerator.GetUniquePass();
                        }
                        HostUrlFunctions.MakeResetPasswordUrl(HttpContext, user, ssoId, 1440, true);
                        await ResetPasswordSpa(user.Email, user.ResetToken, pass, ssoId, doNotSendWelcomeEmail);
                        resetUrl = HostUrlFunctions.MakeResetPasswordUrl(HttpContext, user, ssoId, 1440, true);
                    }

                    // The reset URL is exposed only to callers with a valid security token. For
                    // unverified users, with makeVerificationUrl set, it is replaced by a fresh
                    // reset-password URL used as the verification link.
                    if (Request.ValidSecurityToken())
                    {
                        vUrl = resetUrl;
                    }

                    if (makeVerificationUrl && !user.Verified && Request.ValidSecurityToken())
                    {
                        vUrl = HostUrlFunctions.MakeResetPasswordUrl(HttpContext, user, ssoId, 1440, true);
                    }

                    // No token in the response as it could mean a token for any user. Use /auth to get SSO response with token that is only for that user.
                    var sso = _ProxyAuthentication.MakeSsoResponse(user, new SsoResponseOptions(true, false, false));
                    
                    // verifyAccountUrl is empty unless a URL was set above.
                    sso.success = true;
                    sso.verifyAccountUrl = vUrl;
                    ssoReponses.Add(sso);
                }
            }

            // A single match is returned as one object; zero or several matches are returned as an
            // array, so callers must handle both shapes.
            return ssoReponses.Count == 1 ? Jsonp(ssoReponses[0]) : Jsonp(ssoReponses);
        }

        [HttpPost, IsJson, AllowReadOnlyMode, ProxyAccountService, IgnoreCorsGate]
        public async Task<ActionResult> GetByIds(ICollection<Guid> ids, bool includeProfile, bool portalCreate = false)
        {
            // The request passes if either the host is allowed or it carries a valid security
            // token.
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed && !Request.ValidSecurityToken())
            {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }
            var ssoReponses = new List<SsoResponse>();
            
            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var session = _DbSessionManager.Current();
            var users = new List<User>();
            // Cached users are kept only when they are linked to this sub-instance, and the count
            // comparison then decides whether the database is needed. For example, with 3 ids and
            // 2 matching cached users, the third id is loaded with GetUsersByGuid and saved to the
            // cache.
            var cachedUsers = _CacheUserService.GetUsers(ids).Where(user => user.UserToSubInstances.Any(usr => usr.SubInstance.Id == subInstanceGuid));
            users.AddRange(cachedUsers);
            if (ids.Count != users.Count)
            {
                var cachedIds = users.Select(x => x.Id).ToList();
                var uncachedIds = ids.Where(id => !cachedIds.Contains(id));
                var uncachedUsers = ValdeRo.Model.NH.User.GetUsersByGuid(uncachedIds.ToList(), session);
                _CacheUserService.SaveUsersToCache(uncachedUsers);
                users.AddRange(uncachedUsers);
            }
            
            foreach (var user in users)
            {
                var newQuaratiaUser = false;
                // With portalCreate, Braintree data is synced for every user, and pending users
                // get a generated password through ResetPasswordSpa, as in GetOrCreate.
                if (portalCreate)
                {
                    await _BraintreeFunctions.BraintreeData(user);
                    if (user.Pending)
                    {

                        var pass = PasswordGenerator.GetUniquePass();

                        while (!PasswordGenerator.ValidatePassword(pass, user.Email, HostUrlFunctions.IsSubInstance(HttpContext)))
                        {
                            pass = PasswordGenerator.GetUniquePass();
                        }
                        // NHibernate's Contains tells whether the object is attached to this
                        // session. A cached object that is not attached is replaced by one loaded
                        // by id, so the reset works on a session entity.
                        var dbUser = session.Contains(user)
                            ? user
                            : ValdeRo.Model.NH.User.GetUserByGuid(user.Id, session);

                        HostUrlFunctions.MakeResetPasswordUrl(HttpContext, dbUser, SsoId.Portal, 1440, true);
                        await ResetPasswordSpa(dbUser.Email, dbUser.ResetToken, pass, SsoId.Portal);
                        HostUrlFunctions.MakeResetPasswordUrl(HttpContext, dbUser, SsoId.Portal, 1440, true);
                        newQuaratiaUser = true;
                    }
                }

                // No token in the response as it could mean a token for any user. Use /auth to get SSO response with token that is only for that user.
                var sso = _ProxyAuthentication.MakeSsoResponse(user, new SsoResponseOptions(includeProfile, false));
                // The message flags users whose pending account was completed by this call.
                sso.message = newQuaratiaUser ? "IsNewQuaratiaUser" : null;
                ssoReponses.Add(sso);
            }
            
            return Json(ssoReponses);
        }

        [HttpPost, IsJson, Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> ChangeAccountInfo(User currentUser, string currentEmail, string currentPassword, string newEmail, string newPassword)
        {
            var session = _DbSessionManager.Current();

            var isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);
            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            var ajaxErrorString = "";

            // A blank newPassword means no password change. Only a non-blank one is checked for
            // edge spaces and complexity.
            var hasPasswordChange = !string.IsNullOrEmpty(newPassword);
            if (hasPasswordChange && newPassword.Trim().Length < newPassword.Length)
            {
                ajaxErrorString += "Leading and trailing spaces are not allowed.";
                return Json(ResponseObject.FailWithMessage(ajaxErrorString));
            }

            if (hasPasswordChange && !PasswordGenerator.ValidatePassword(newPassword, currentUser.Email, isSubInstance))
            {
                ajaxErrorString += UserActions.GetChangePasswordErrorMessage(RpErrorTypes.InvalidPasswordComplexity, isSubInstance);
                return Json(ResponseObject.FailWithMessage(ajaxErrorString));
            }

            // Both passwords go through GetHashForClearPass before VerifyLogin checks the current
            // one.
            currentPassword = ValdeRo.Model.NH.User.GetHashForClearPass(currentPassword);
            newPassword = ValdeRo.Model.NH.User.GetHashForClearPass(newPassword);

            var loginResult = ValdeRo.Model.NH.User.VerifyLogin(currentUser, currentPassword, false, session);

            // Fail, InvalidEmail and InvalidTenant share one message.
            if (loginResult == ValdeRo.Model.NH.User.LoginStatus.Fail || loginResult == ValdeRo.Model.NH.User.LoginStatus.InvalidEmail || loginResult == ValdeRo.Model.NH.User.LoginStatus.InvalidTenant)
            {
                ajaxErrorString += "Current password entered is incorrect. ";
                return Json(ResponseObject.FailWithMessage(ajaxErrorString));
            }
            // The retry figure is 15 minus the Minutes part of the time since LastFailed, e.g. a
            // failure 4 minutes ago gives 11.
            if (loginResult == ValdeRo.Model.NH.User.LoginStatus.ToManyAttempts)
            {
                var span = DateTime.UtcNow.Subtract(currentUser.LastFailed.Value);
                var retryTime = 15 - span.Minutes;
                ajaxErrorString += "Too many failed attempts. Please retry in " + retryTime + " minute(s).";
                return Json(ResponseObject.FailWithMessage(ajaxErrorString));
            }

            // The existing token is kept unless the password changes. In that case
            // CopyAndSetUserAuth's result replaces it and is returned.
            var authToken = _UserAuthentication.Token;
            if (hasPasswordChange)
            {
                ValdeRo.Model.NH.User.SaltAndHash(currentUser, newPassword);
                ClearResetToken(currentUser);
                authToken = _UserAuthentication.CopyAndSetUserAuth(currentUser, _UserAuthentication);
            }

            var error = false;
            // For an email change, the address must be allowed for this kind of account, and
            // either free in this sub-instance or already this user's. The Braintree customer
            // email is updated first; a failed update only sends an error email, and the change
            // goes ahead.
            if (currentUser.Email != newEmail)
            {
                var isQuaratiaAccount = currentUser.IsQuaratiaAccount();
                
                if (!ValdeRo.Model.NH.User.IsAllowedEmail(newEmail, isQuaratiaAccount))
                {
                    error = true;
                    ajaxErrorString += "Email entered is not valid.";
                }
                else
                {
                    var existingUser = ValdeRo.Model.NH.User.GetUserByEmail(newEmail, subInstanceId, _DbSessionManager.Current(), true);
                    if (existingUser == null || existingUser == currentUser)
                    {
                        if (currentUser.Email != newEmail && currentUser.BraintreeInfo != null)
                        {
                            var updateResult = await _BraintreeFunctions.Gateway.Customer.UpdateAsync(currentUser.BraintreeInfo.Id.ToString(), new CustomerRequest
                            {
                                Email = newEmail
                            });

                            if (!updateResult.IsSuccess())
                            {
                                BraintreeFunctions.SendErrorEmail(null, "Could not change user email",
                                    currentUser.BraintreeInfo.Id.ToString(),
                                    $"Could not change email to {newEmail}", false);
                            }
                        }
                        
                        currentUser.SetEmail(newEmail);   
                    }
                    else
                    {
                        // When the address belongs to another user, that user's IsHidden is
                        // cleared before the error is reported.
                        existingUser.IsHidden = false;
                        error = true;
                        ajaxErrorString += "Email entered is already in use.";  
                    }
                }                
            }

            if (error)
            {
                return Json(ResponseObject.FailWithMessage(ajaxErrorString));
            }

            // The password-changed email is sent for hosted installs, and on-prem only when emails
            // are enabled. A send failure is reported even though the new password was already
            // applied.
            var sendPasswordChangedEmail = !AxConfig.ON_PREM || ((PublicConfiguration)OnPremConfiguration.Current).EmailsEnabled;
            if (hasPasswordChange & sendPasswordChangedEmail)
            {
                try
                {
                    await _EmailService.PasswordChanged(currentUser.Email, new PasswordChangedModel(), HostUrlFunctions.GetEmailContext(HttpContext));
                }
                catch (Exception ex)
                {
                    Log.Error("Unable to send 'Password Changed' email.", ex);
                    var errorMessage = "Your password was successfully changed but error occurred during sending email process.";

                    if (AxConfig.ON_PREM)
                    {
                        errorMessage += " Please contact your system administrators to resolve this issue.";
                    }
                    else
                    {
                        errorMessage += " Please contact support@quaratia.com to resolve this issue.";
                    }
                    return Json(ResponseObject.FailWithMessage(errorMessage));
                }
            }
            
            // The reply carries the current token or the refreshed one.
            var resp = new SsoResponse(currentUser, subInstanceId)
            {
                success = true,
                authToken = authToken
            };

            return Json(resp);
        }
        
        [HttpGet, IsJson, AllowReadOnlyMode]
        public ActionResult GetVersion()
        {
            // BuildVersion comes from config; EnterpriseVersion is a fixed string.
            var versionInfo = new VersionInfoResponse
            {
                BuildVersion = AxConfig.Current.BuildVersion,
                EnterpriseVersion = "3.0.0.1",
            };

            return Jsonp(versionInfo);
        }

        [HttpPost, IsAxversion, SubInstanceOnly, IgnoreCorsGate, Authentication(AuthenticationRole.User)]
        public ActionResult EnterpriseCheck(string token, User currentUser)
        {
            // Only sub-instance users flagged IsRpEnterprise qualify, and only when the User-Agent
            // starts with the RP prefix and contains 'Enterprise'. In that case Whitelist is
            // called on the user; every other case gets EnterpriseRequired.
            if (currentUser.IsSubInstanceUser && currentUser.IsRpEnterprise)
            {
                var userAgent = (string)HttpContext.Request.Headers[HeaderNames.UserAgent];
                if (!string.IsNullOrEmpty(userAgent) && userAgent.StartsWith(ValdeRo.Config.Constants.RpUserAgentPrefix) && userAgent.Contains("Enterprise"))
                {
                    currentUser.Whitelist();
                    return Json(new RpResponseObject(true));
                }
            }
            return Json(new RpResponseObject(false, RpErrorTypes.EnterpriseRequired));
        }

        [AllowHttpOverride, AllowReadOnlyMode]
        public async Task<ActionResult> GetProfileImg(string path, string token)
        {            
            // VaryByQueryKeys '*' makes the response cache keep separate entries for each query
            // string, so each path and token pair is cached on its own. The feature is absent when
            // the response caching middleware is not in use.
            var feature = HttpContext.Features.Get<IResponseCachingFeature>();
            if (feature != null)
            {
                feature.VaryByQueryKeys = new[] { "*" };
            }

            var maxAge = TimeSpan.Zero;
            // A token is required. It must equal the token generated for path with false, or,
            // within the first two minutes after GetUtcDay(), the one generated with true.
            // Otherwise the not-found view is returned.
            if (!string.IsNullOrEmpty(token))
            {
                if (token != PrototypeUtil.GenerateToken(path, false))
                {
                    if (DateTime.UtcNow.Subtract(CommonUtils.GetUtcDay()).TotalMinutes > 2 || token != PrototypeUtil.GenerateToken(path, true))
                    {
                        return View("Show_NotFound");
                    }
                }
                // max-age runs until one day after GetUtcDay(). For example, if that is 00:00
                // today and it is now 18:00, the image may be cached for 6 hours.
                maxAge = CommonUtils.GetUtcDay().AddDays(1).Subtract(DateTime.UtcNow);
            }
            else
            {
                return View("Show_NotFound");
            }
            
            try
            {
                // Any storage error, such as a missing object, ends in the not-found view.
                var (fileStream, contentType) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3UserContentBucket, path, false);

                var cacheControl = Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
                {
                    Public = true,
                    MaxAge = maxAge
                };
                
                // Last-Modified is the time the image was served, not the time the file was
                // stored.
                Response.GetTypedHeaders().LastModified = new DateTimeOffset(DateTime.UtcNow);
                
                return File(fileStream, contentType);
            }
            catch
            {                
                return View("Show_NotFound");
            }
        }

        /// <summary>
        /// This server call is revealing user private data, DO NOT LEAK THE AUTH SIGNATURE, 
        /// only double-checked user autenticated calls can trigger this.
        /// </summary>
        [Authentication(AuthenticationRole.Sso), HttpGet, IsJson, AllowReadOnlyMode]
        public async Task<JsonResult> GetUserProfile(User currentUser)
        {
            // The request passes with an allowed host or with a valid security token.
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed && !Request.ValidSecurityToken())
            {
                return Jsonp(ResponseObject.FailWithMessage("Invalid request."));
            }
            
            try
            {
                // MakeSsoResponse is used only for profileImageUrl; nickname and bio come straight
                // from the user.
                var sso = _ProxyAuthentication.MakeSsoResponse(currentUser, new SsoResponseOptions(includeProfile: true));
                return Jsonp(new
                {
                    success = true,
                    nickname = currentUser.Nickname,
                    bio = currentUser.Bio,
                    profileImageUrl = sso.profileImageUrl
                });
            }
            catch (Exception ex)
            {
                // Errors are logged with the user id and reported as Fail.
                Log.Error("UserController.GetUserProfile() - Failed to get user's profile information! - " + currentUser.Id, ex);
            }
            return Jsonp(ResponseObject.Fail);
        }

        [HttpPost, IsJson, Authentication(AuthenticationRole.Sso)]
        public async Task<ActionResult> UpdateUserProfileName(User currentUser, string name) 
        {
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }
            
            try
            {
                // null becomes an empty name and any other value is trimmed. ModifiedOn is bumped
                // only on an actual change, which makes the next Auth call with an older
                // lastChecked return the full SSO data.
                var newName = name == null ? "" : name.Trim();
                if (currentUser.Nickname != newName)
                {
                    currentUser.Nickname = newName;
                    currentUser.ModifiedOn = DateTime.UtcNow;
                }

                return Json(new
                {
                    success = true,
                    name = newName
                });
            }
            catch (Exception ex)
            {
                Log.Error("UserController.UpdateUserProfileBio() - Failed to update user profile bio! - {0}", ex);
            }

            return Json(ResponseObject.FailWithMessage("The server was unable to process your request at this time. Please try again later."));
        }

        [HttpPost, IsJson, Authentication(AuthenticationRole.Sso)]
        public async Task<ActionResult> UpdateUserProfileBio(User currentUser, string bio) 
        {
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }
            
            try
            {
                // Same rules as the name update: null becomes empty, other values are trimmed, and
                // ModifiedOn is bumped only when the value differs.
                var newBio = bio == null ? "" : bio.Trim();
                if (currentUser.Bio != newBio)
                {
                    currentUser.Bio = newBio;
                    currentUser.ModifiedOn = DateTime.UtcNow;
                }

                return Json(new
                {
                    success = true,
                    bio = newBio
                });
            }
            catch (Exception ex)
            {
                Log.Error("UserController.UpdateUserProfileBio() - Failed to update user profile bio! - {0}", ex);
            }

            return Json(ResponseObject.FailWithMessage("The server was unable to process your request at this time. Please try again later."));
        }

        [HttpPost, IsJson, Authentication(AuthenticationRole.Sso), IgnoreCorsGate]
        public async Task<JsonResult> UploadUserProfileImg(User currentUser, IFormFile fileToUpload)
        {
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }
            
            // -- File checks
            if (fileToUpload == null)
            {
                return Json(ResponseObject.FailWithMessage("Please choose a valid image to upload."));
            }
            // The declared content type must mention image, and the extension must be one of the
            // four listed, compared ignoring case. Both values come from the client, so the
            // decoded format is checked again below.
            if (!fileToUpload.ContentType.Contains("image", StringComparison.OrdinalIgnoreCase))
            {
                return Json(ResponseObject.FailWithMessage("File type must be an image."));
            }

            // check file extension
            var allowedImageExtensions = new[] { ".jpg", ".png", ".jpeg", ".gif" };
            var fileExt = Path.GetExtension(fileToUpload.FileName);
            if (string.IsNullOrEmpty(fileExt) || !allowedImageExtensions.Contains(fileExt, StringComparer.OrdinalIgnoreCase))
            {
                return Json(ResponseObject.FailWithMessage("File type must be \"jpg\", \"png\", \"jpeg\", or \"gif\"."));
            }
            
            // check file size
            const int maxFileSizeMb = 5;
            // 5 MB is 5 × 1024 × 1024 = 5,242,880 bytes; a file of exactly that size still passes.
            if (fileToUpload.Length > 1024 * 1024 * maxFileSizeMb)
            {
                return Json(ResponseObject.FailWithMessage($"File size must be less than {maxFileSizeMb} MB."));
            }
            
            // process the image
            try
            {
                var fileStream = fileToUpload.OpenReadStream();
                // Image.Load decodes the data and reports the detected format. Only JPEG, PNG and
                // GIF are accepted, whatever the extension said. Data that cannot be decoded
                // throws and is handled by the outer catch.
                using var img = Image.Load(fileStream, out IImageFormat format);
                if (format is not JpegFormat && format is not PngFormat && format is not GifFormat)
                {
                    return Json(ResponseObject.FailWithMessage("File type must be an image."));
                }
                
                // check image dimensions
                const int minimumImageSize = 50;
                // Both sides must be at least 50 px.
                if (img.Width < minimumImageSize || img.Height < minimumImageSize)
                {
                    return Json(ResponseObject.FailWithMessage($"Image must be at least {minimumImageSize}px by {minimumImageSize}px."));
                }

                
                const int profilePicCropSize = 550;
                // The square side is the shorter edge capped at 550, e.g. 800×600 gives 550 and
                // 300×200 gives 200. Crop mode fills that square and cuts off what overflows.
                var cropSize = Math.Min(profilePicCropSize, Math.Min(img.Width, img.Height));
                
                img.Mutate(i => i.Resize(new ResizeOptions
                {
                    Mode = ResizeMode.Crop,
                    Size = new SixLabors.ImageSharp.Size(cropSize, cropSize)
                }));

                // The output is always PNG with 8-bit depth and Wu quantization, whatever the
                // input format was.
                var pngEncoder = new PngEncoder
                {
                    BitDepth = PngBitDepth.Bit8,
                    Quantizer = KnownQuantizers.Wu
                };

                // save the file
                var output = new MemoryStream();
                await img.SaveAsync(output, pngEncoder);
                // Position is reset after saving, and again inside each retry attempt, because a
                // failed upload may have read part of the stream.
                output.Position = 0;
                
                try {
                    // If RetryAction gives up, the failure is logged and given its own message.
                    // The user's flags change only after a successful upload.
                    await Utility.RetryAction(
                        async () => {
                            output.Position = 0;
                            await AxStorage.UploadStreamToFileAsync(output,AxConfig.Current.S3UserContentBucket,
                                                                    currentUser.S3ProfileImgPath("png"),
                                                                    true);
                        }
                    );
                }
                catch(Exception ex)
                {
                    Log.Error("UserController.UploadUserProfileImg() - Failed to upload to the storage", ex);
                    return Json(ResponseObject.FailWithMessage("Failed to upload image to our server. Please try again later."));
                }
            
                currentUser.HasProfileImg = true;
                currentUser.ModifiedOn = DateTime.UtcNow;
                
                // The reply holds the image URL built for the user.
                var profileImageUrl = _ProxyAuthentication.UserProfileImageUrl(currentUser);
                return Json(new
                {
                    success = true,
                    fileUrl = profileImageUrl
                });
            }
            catch (Exception ex)
            {
                Log.Error("UserController.UploadUserProfileImg() - Failure to check and upload profile img - ", ex);
                return Json(ResponseObject.FailWithMessage("There was an error processing the image. Please try again or select a different file."));
            }
        }

        [HttpPost, IsJson, Authentication(AuthenticationRole.Sso)]
        public async Task<ActionResult> DeleteUserProfileImg(User currentUser)
        {
            // A failed host check answers through Jsonp, while the other replies use Json.
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                return Jsonp(ResponseObject.FailWithMessage("Invalid request."));
            }
            
            try
            {
                // Only the flag and ModifiedOn change; the stored object is not removed here.
                currentUser.HasProfileImg = false;
                currentUser.ModifiedOn = DateTime.UtcNow;

                return Json(ResponseObject.Success);
            }
            catch (Exception ex)
            {
                Log.Error("UserController.DeleteUserProfileImg() - Failed to mark used to have no profile img - " + currentUser.Id, ex);
            }

            return Json(ResponseObject.FailWithMessage("Failed to delete profile image. Please try again later."));
        }

        [HttpPost, IsJson, Route("user/VisitorLogin"), Route("user/GuestLogin")]
        public async Task<ActionResult> VisitorLogin(string email)
        {
            var isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);
            // The email must pass IsAllowedEmail with the second argument false.
            if (!ValdeRo.Model.NH.User.IsAllowedEmail(email, false))
            {
                var errorMessage = UserActions.GetCreateUserErrorMessage(RpErrorTypes.EmailIsInvalid, isSubInstance);
                return Json(ResponseObject.FailWithMessage(errorMessage));
            }

            var session = _DbSessionManager.Current();
            var subInstanceGuidFromContext = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            User user;
            
            var existingAccountErrorMessage = "Hey there! Looks like you already have an account. Please sign in.";
            try
            {
                // More than one match throws NonUniqueResultException, which is treated like an
                // existing account.
                user = ValdeRo.Model.NH.User.GetUserByEmail(email, subInstanceGuidFromContext, session, true);
            }
            catch (NonUniqueResultException)
            {
                return Json(ResponseObject.FailWithMessage(existingAccountErrorMessage));
            }
            
            // A non-visitor account that was found blocks visitor login.
            if (user != null && !user.IsVisitor)
            {
                return Json(ResponseObject.FailWithMessage(existingAccountErrorMessage));
            }
            
            // On a sub-instance, a local visitor user is created with an empty password and no
            // welcome email, and any failure reply is returned as is. Elsewhere, the user comes
            // from GetOrCreateQuaratiaUser and is synced locally, and a result that is not a
            // visitor is refused.
            if (isSubInstance)
            {
                (var response, var createdUser) = await _UserActions.CreateUserAsync(new CreateUserOptions { UserEmail = email, UseEmptyPassword = true, 
                    AllowToCreateForSubInstance = true, IsVisitor = true, DoNotSendWelcomeEmail = true });
                
                if (!response.success)
                {
                    return Json(response);
                }
                
                user = createdUser;
            }
            else
            {
                var sso = await _UserActions.GetOrCreateQuaratiaUser(email, includeDeactivated: true);
                user = await _UserActions.SyncOrCreateAxShareUser(sso, false, true);
                if (!user.IsVisitor)
                {
                    return Json(ResponseObject.FailWithMessage(
                        existingAccountErrorMessage));
                }
            }
            
            // The visitor flag is set for this sub-instance. A visitor token from
            // VisitorAuthentication is then issued and returned inside the SsoResponse.
            user.SetIsVisitor(true, subInstanceGuidFromContext, session);
            var authToken = _VisitorAuthentication.CreateAndSetToken(user);
            var resp = new SsoResponse(user, subInstanceGuidFromContext) { authToken = authToken };
            return Json(new ResponseObject<SsoResponse>
            {
                success = true,
                data = resp
            });
        }

        /// <summary>
        /// 604800 seconds is 7 days. This attribute overrides the class's NoCache profile and lets
        /// any cache keep the list.
        /// </summary>
        [IsJson, AllowReadOnlyMode, HttpGet, ResponseCache(Duration = 604800, Location = ResponseCacheLocation.Any, NoStore = false)]
        public ActionResult GetTimeZones()
        {
            var timeZones = CommonUtils.TimeZonesList;
            var timeZoneList = new ListJs<TimeZoneJs> { Items = timeZones };
            return Json(new ResponseObject<ListJs<TimeZoneJs>>
            {
                success = true,
                data = timeZoneList
            });
        }

        [HttpPost, IsJson, Authentication(AuthenticationRole.Sso)]
        public async Task<ActionResult> SetLocalTimeZone(User currentUser, string timeZone, double? baseUtcOffsetMinutes)
        {
            var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request);
            if (!hostAllowed)
            {
                return Json(ResponseObject.FailWithMessage("Invalid request."));
            }

            // GetTimeZone resolves the input to a listed zone, and only that zone's Id is stored.
            var tzi = GetTimeZone(timeZone, baseUtcOffsetMinutes);
            if (tzi == null)
            {
                return Json(ResponseObject.FailWithMessage("Invalid time zone."));
            }

            currentUser.LocalTimeZone = tzi.Id;
            return Json(ResponseObject.Success);
        }
        
        [IsJson, Route("user/VisitorAuth"), Route("user/GuestAuth")]
        public async Task<ActionResult> VisitorAuth()
        {
            // The visitor token gives the user id; without one the reply is Fail.
            var sessionGuid = _VisitorAuthentication.GetUserId();

            if (!sessionGuid.HasValue)
            {
                return Json(ResponseObject.Fail);
            }
            
            // The SSO data is synced locally. Unless the result is a visitor, the visitor token is
            // expired and Fail is returned.
            var sso = await _ProxyAuthentication.GetQuaratiaUsers(sessionGuid.Value);
            if (sso != null)
            {
                var user = await _UserActions.SyncOrCreateAxShareUser(sso, false, true);
                if (user != null && user.IsVisitor)
                {
                    return Json(new ResponseObject<SsoResponse>
                    {
                        success = true,
                        data = sso
                    });
                }
            }
            
            _VisitorAuthentication.ExpireToken();
            return Json(ResponseObject.Fail);
        }

        [HttpPost, IsJson, Route("user/SetVisitorLocalTimeZone"), Route("user/SetGuestLocalTimeZone")]
        public async Task<ActionResult> SetVisitorLocalTimeZone(string timeZone, double? baseUtcOffsetMinutes)
        {
            var sessionGuid = _VisitorAuthentication.GetUserId();

            if (!sessionGuid.HasValue)
            {
                return Json(ResponseObject.Fail);
            }

            var sso = await _ProxyAuthentication.GetQuaratiaUsers(sessionGuid.Value);
            if (sso == null)
            {
                _VisitorAuthentication.ExpireToken();
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();
            var subInstanceGuidFromContext = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            var isSubInstance = HostUrlFunctions.IsSubInstance(HttpContext);

            // The visitor is looked up by the email from the SSO data within this sub-instance,
            // and must still be a visitor.
            var visitorUser = ValdeRo.Model.NH.User.GetUserByEmail(sso.userEmail, subInstanceGuidFromContext, session, false);
            if (visitorUser == null || !visitorUser.IsVisitor)
            {
                return Json(ResponseObject.Fail);
            }
            
            var tzi = GetTimeZone(timeZone, baseUtcOffsetMinutes);
            if (tzi == null)
            {
                return Json(ResponseObject.FailWithMessage("Invalid time zone."));
            }

            // Outside a sub-instance, the zone is first sent through the proxy's SetLocalTimeZone.
            // A null or failed reply stops before the local change is made.
            if (!isSubInstance)
            {
                var re = await _ProxyAuthentication.SetLocalTimeZone(tzi.Id, baseUtcOffsetMinutes);
                if (re == null || !re.success)
                {
                    return Json(ResponseObject.Fail);
                }
            }

            visitorUser.LocalTimeZone = tzi.Id;
            return Json(ResponseObject.Success);
        }

        [HttpPost, IsJson, Route("user/SetVisitorLocalTimeZoneOnAccount"), Route("user/SetGuestLocalTimeZoneOnAccount")]
        public async Task<ActionResult> SetVisitorLocalTimeZoneOnAccount(string timeZone, double? baseUtcOffsetMinutes)
        {
            var sessionGuid = _VisitorAuthentication.GetUserId();

            if (!sessionGuid.HasValue)
            {
                return Json(ResponseObject.Fail);
            }

            // Here the user comes from GetOrCreate using the id string, and only the local record
            // is changed.
            var user = await _UserActions.GetOrCreate(sessionGuid.Value.ToString(), false);
            if (user == null)
            {
                return Json(ResponseObject.Fail);
            }
            
            if (!user.IsVisitor)
            {
                return Json(ResponseObject.Fail);
            }
            
            var tzi = GetTimeZone(timeZone, baseUtcOffsetMinutes);
            if (tzi == null)
            {
                return Json(ResponseObject.FailWithMessage("Invalid time zone."));
            }

            user.LocalTimeZone = tzi.Id;
            return Json(ResponseObject.Success);
        }

        [IsJson, Route("user/VisitorLogout"), Route("user/GuestLogout")]
        public ActionResult VisitorLogout()
        {
            // Only the visitor token is expired; the user auth is not touched.
            _VisitorAuthentication.ExpireToken();
            return Ok();
        }

        /// <summary>
        /// Lookup order: an exact Id in the list; then a system zone found by that id, matched by
        /// its own Id, or else the listed zone with the nearest base offset; then the zone nearest
        /// to baseUtcOffsetMinutes; otherwise null. For example, with listed offsets 300 and 345,
        /// an input of 330 gives distances 30 and 15, so 345 wins. MinBy keeps the first zone on a
        /// tie.
        /// </summary>
        private static TimeZoneJs GetTimeZone(string timeZoneId, double? baseUtcOffsetMinutes)
        {
            var tz = CommonUtils.TimeZonesList.FirstOrDefault(tz => tz.Id == timeZoneId);
            if (tz != null)
            {
                return tz;
            }

            if (CommonUtils.TryFindSystemTimeZoneById(timeZoneId, out var systemFileZone))
            {
                tz = CommonUtils.TimeZonesList.FirstOrDefault(tz => tz.Id == systemFileZone.Id);
                if (tz != null)
                {
                    return tz;
                }

                return CommonUtils.TimeZonesList.MinBy(tz => Math.Abs(tz.baseUtcOffsetMinutes - systemFileZone.BaseUtcOffset.TotalMinutes));
            }

            if (baseUtcOffsetMinutes.HasValue)
            {
                return CommonUtils.TimeZonesList.MinBy(tz => Math.Abs(tz.baseUtcOffsetMinutes - baseUtcOffsetMinutes.Value));
            }

            return null;
        }

        
        [HttpGet, AllowReadOnlyMode, DisableViewResultOverride]
        public async Task<ActionResult> CheckExistingAuth(string redirect, bool firstLoad = false, SsoId targetId = SsoId.Quaratia)
        {
            // An empty redirect shows the not-found view.
            if (string.IsNullOrEmpty(redirect))
            {
                return View("Show_NotFound");
            }
            
            var redirectHostVerified = false;
            var metadataUrl = string.Empty;
            // Only an absolute redirect on an allowed host is marked as verified, and only a
            // verified redirect can later receive an auth code.
            if (Uri.IsWellFormedUriString(redirect, UriKind.Absolute))
            {
                var hostAllowed = await HostUrlFunctions.VerifyAllowedHostsAsync(Request, redirect);
                if (hostAllowed)
                {
                    redirectHostVerified = true;
                    var targetUrl = GetRedirectTargetUrl(redirect);
                    var urlRegex = new Regex(@"^(https?:\/\/)?[a-zA-Z0-9]{6}\..+$");
                    if (urlRegex.IsMatch(targetUrl))
                    {
                        var oEmbedUrl = $"{targetId.ToHostUrl(HttpContext)}/oembed";
                        metadataUrl = QueryHelpers.AddQueryString(oEmbedUrl, "url", targetUrl);
                    }
                }
                else
                {
                    Log.Info("CheckExistingAuth. Redirect host is not allowed. RequestUrl=" + HttpContext.Request.GetDisplayUrl());
                }
            }
            
            var isValid = _UserAuthentication.IsValidAndNotExpired;
            
            // Without valid auth on a first load, the request is sent to this action's own
            // absolute URL, lower-cased before redirect is added, together with the metadata URL.
            if (!isValid & firstLoad)
            {
                var masterUrl = GetActionAbsoluteUrl("CheckExistingAuth", "User").ToLower();
                masterUrl = QueryHelpers.AddQueryString(masterUrl, "redirect", redirect);
              
                return DoContentRedirect(masterUrl, metadataUrl);
            }

            // A verified host with an active auth gets a code added; otherwise the redirect is
            // used unchanged.
            if (redirectHostVerified && _UserAuthentication.IsActive(true, out _))
            {
                redirect = AddAuthCodeToUrl(redirect);
            }
            
            return DoContentRedirect(redirect, metadataUrl);
        }
        
        private static string GetRedirectTargetUrl(string url)
        {
            var uri = new Uri(url);
            var queryParams = QueryHelpers.ParseQuery(uri.Query);
            
            if (queryParams.TryGetValue("redirect", out var redirect))
            {
                return GetRedirectTargetUrl((string) redirect);
            }
            
            return url;
        }
    }
}
