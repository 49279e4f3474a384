/*
 * Runs SAML single sign-on and sign-out for this site. Login builds an authentication request and
 * sends the browser to the identity provider, noting the request in the cached-response store and
 * an IdentityLog row. Consume, or ConsumeSaml for the account service, receives the posted answer
 * and redirects the browser to finish sign-in. ConsumeSamlHelper is the shared core: it checks the
 * assertion, may create a sub-instance user, issues an auth token, and links the login back to a
 * waiting RP or app request through the RelayState RequestId tag. Logout expires the idpToken
 * cookies that Consume writes, and the settings actions let a technical admin configure the
 * provider.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Authentication.Saml;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using static System.String;

namespace zalledor.Controllers
{
    /// <summary>
    /// Between the outgoing request and the posted response, state travels in the RelayState
    /// parameter, in a cached-response entry tagged with the RP or app request id, and in an
    /// IdentityLog row.
    /// </summary>
    public class IdentityController : BaseController
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly UserAuthentication _UserAuthentication;
        private readonly BraintreeFunctions _BraintreeFunctions;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly DbDapper _Dapper;
        private readonly UserActions _UserActions;
        private readonly NotificationService _NotificationService;
        private readonly ICachedResponseStore _CachedResponseStore;

        /// <summary>
        /// These markers are kept in a cached entry's Response and copied into the SSO message,
        /// which Consume reads to pick its redirect. An RP entry starts with an empty Response,
        /// which is later replaced by the serialized SSO result, while an app entry holds
        /// SAML_REQUEST_FROM_APP until it is deleted.
        /// </summary>
        private const string SAML_REQUEST_FROM_RP = "saml_request_from_rp";
        private const string SAML_REQUEST_FROM_APP = "saml_request_from_app";

        public IdentityController(DbSessionManager dbSessionManager,
            DbDapper dbDapper,
            UserAuthentication userAuthentication,
            BraintreeFunctions braintreeFunctions,
            ProxyAuthentication proxyAuthentication,
            UserActions userActions,
            NotificationService notificationService,
            ICachedResponseStore cachedResponseStore)
        {
            _DbSessionManager = dbSessionManager;
            _UserAuthentication = userAuthentication;
            _BraintreeFunctions = braintreeFunctions;
            _ProxyAuthentication = proxyAuthentication;
            _Dapper = dbDapper;
            _UserActions = userActions;
            _NotificationService = notificationService;
            _CachedResponseStore = cachedResponseStore;
        }

        [HttpPost]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        [IgnoreCorsGate]
        public async Task<ActionResult> Consume()
        {
            // On a sub-instance host the posted response is checked locally; any other host hands
            // it to _ProxyAuthentication.ConsumeSamlResponse. A null result goes to the NoUser
            // error page.
            var ssoResponse = HostUrlFunctions.IsSubInstance(HttpContext) ? await ConsumeSamlHelper(HttpContext) : await _ProxyAuthentication.ConsumeSamlResponse();
            if (ssoResponse is null)
            {
                var url = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + $"/identity/samlerror?errorId={SamlError.NoUser}";
                return Redirect(url);
            }
            // Only an ExtendedSsoResponse carries the token, user id and meta used below. A failed
            // response, or a successful one of another type, falls to the else branch.
            if (ssoResponse is ExtendedSsoResponse x && ssoResponse.success)
            {
                // ConsumeSamlHelper sets this message only when RelayState tied the login to a
                // cached RP request. The RP result already sits in the cache, so the browser only
                // needs a landing page.
                if(ssoResponse.message == SAML_REQUEST_FROM_RP)
                {
                    return Redirect(HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + $"/identity/SAMLBackToRp");
                }
                else if (ssoResponse.message == SAML_REQUEST_FROM_APP)
                {
                    // App logins get the token and user id straight in the query, and no cookie is
                    // set on this path.
                    return Redirect(HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + $"/identity/SAMLBackToApp?authToken={x.authToken}" + $"&userId={x.userId}");
                }
                else
                {
                    // The encrypted token carries the time it was issued. For example, ticks
                    // 638000000000000000 and token abc become "638000000000000000.abc" before
                    // encryption and URL encoding.
                    var authToken = WebUtility.UrlEncode(SessionEncryption.SessionEncrypt(HttpContext, DateTime.UtcNow.Ticks + "." + x.authToken));
                    var action = Url.Action("SetAuth", "User");
                    var query = $"?tk={authToken}&staySignedIn=true";
                    // meta is null unless RelayState asked for a redirect or a desktop login, and
                    // the == true comparison treats null as not found.
                    if (x.meta?.TryGetValue("redirect", out var redirectPath) == true)
                    {
                        query += $"&redirect={WebUtility.UrlEncode(redirectPath)}";
                    }

                    // A missing flag defaults to "False". Any value that bool.TryParse cannot read
                    // also leaves redirectToDesktop false.
                    if (x.meta?.TryGetValue("redirectToDesktop", out var redirectToDesktopString) != true) { redirectToDesktopString = bool.FalseString; }
                    bool.TryParse(redirectToDesktopString, out var redirectToDesktop);

                    var url = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext);

                    // When the account service finishes sign-in, the full SetAuth URL on this host
                    // is base64-encoded into its redirect parameter. The original redirect
                    // therefore travels inside that encoded URL, not as a separate parameter.
                    if (HttpContext.UseAccountService())
                    {
                        var urlWithEncodedPath = (url + action + query).ToBase64String();
                        url = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext);
                        query = $"?tk={authToken}&redirect={urlWithEncodedPath}&staySignedIn=true";
                    }

                    // The token is "email:providerId:base64(sessionId)" encrypted, and Logout
                    // needs exactly three colon-separated parts. Base64 contains no colon, so a
                    // session id cannot add parts; an empty session id leaves an empty third part.
                    var idpToken = SessionEncryption.SessionEncrypt(HttpContext, string.Join(":", 
                        x.userEmail, 
                        x.IdentityProviderId, 
                        string.IsNullOrEmpty(x.IdpSessionId) ? "" : x.IdpSessionId.ToBase64String()));
                    
                    // The desktop flow sets no cookie here. It passes a custom-protocol link to
                    // the RedirectToDesktop view, whose auth URL targets SetAuthWithIdp and
                    // carries the idp token in the query instead.
                    if (redirectToDesktop)
                    {
                        var customProtocol = "quaratia://desktop-auth";

                        action = Url.Action("SetAuthWithIdp", "User");
                        query += $"&idpToken={WebUtility.UrlEncode(idpToken)}";

                        // Each URL is encoded on its own so that its query string does not merge
                        // with the custom link's parameters.
                        var encodedAuthUrl = WebUtility.UrlEncode(url + action + query);
                        var encodedAccountServiceUrl = WebUtility.UrlEncode(HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext));
                        var encodedAxShareHostSecureUrl = WebUtility.UrlEncode(HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext));
                        
                        var redirectWithParams = $"{customProtocol}?authUrl={encodedAuthUrl}&accountServiceSecureUrl={encodedAccountServiceUrl}&axShareHostSecureUrl={encodedAxShareHostSecureUrl}";
                        return View("RedirectToDesktop", redirectWithParams);
                    }

                    var cookieOptions = DefaultCookieOptions.GetCookieOptions(HttpContext);
                    // Logout reads this cookie back to build the provider's logout request.
                    Response.Cookies.Append("idpToken", idpToken, cookieOptions);
                    // Also set the cookie without the SameSite attribute so it passes into IFrames.
                    Response.Cookies.Append("idpToken_legacy", idpToken, new CookieOptions
                    {
                        Secure = cookieOptions.Secure,
                        HttpOnly = cookieOptions.HttpOnly,
                        SameSite = SameSiteMode.Unspecified
                    });

                    // url is this host or the account service, depending on the branch above, and
                    // the query matches that choice.
                    var redirectUrl = url + action + query;

                    return DoContentRedirect(redirectUrl, "");
                }
            }
            else
            {
                // A failure without a message just returns to the site. Otherwise the message text
                // becomes errorId, which SAMLError reads as an int; values it cannot map show the
                // generic text.
                if (IsNullOrEmpty(ssoResponse.errorMessage))
                {
                    return Redirect(HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext));
                }
                var url = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + "/identity/samlerror?errorId=" + ssoResponse.errorMessage;
                return Redirect(url);
            }
        }

        [HttpPost]
        [AllowReadOnlyMode]
        [AccountService]
        [IgnoreCorsGate]
        public async Task<JsonResult> ConsumeSaml()
        {
            // Without a valid security token on the request, the fail object is returned and the
            // form is never read.
            var response = Request.ValidSecurityToken() ? await ConsumeSamlHelper(HttpContext) : ResponseObject.Fail;
            return Json(response);
        }

        /// <summary>
        /// Returns either a SamlError response object or a successful ExtendedSsoResponse. Failed
        /// load, certificate, signature or date checks return before any token is made. The
        /// user-mismatch failure is checked last, after the token exists.
        /// </summary>
        private async Task<ResponseObject> ConsumeSamlHelper(HttpContext httpContext)
        {
            var request = httpContext.Request;
            // Read-only mode takes the read session, and the auto-create branch, Braintree call
            // and logging below are skipped in that mode.
            NHibernate.ISession session = AxConfig.Current.ReadOnlyMode ? _DbSessionManager.Current() : _DbSessionManager.CurrentWrite();

            var form = await request.ReadFormAsync();
            var samlResponseEncoded = form["SAMLResponse"];

            var samlResponse = new SamlResponseSignOn();
            var samlLoaded = samlResponse.LoadXml(samlResponseEncoded);
            if (!samlLoaded)
            {
                return SamlError.NoSamlToken.ToResponseObject();
            }

            // The email is read before any signature check only to find which provider's
            // certificate the response must be checked against.
            var userEmail = samlResponse.GetUserEmail();
            if (userEmail == null)
            {
                return SamlError.NoEmail.ToResponseObject();
            }

            var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(httpContext);
            var idp = ProxyAuthentication.GetIdentityProviderByUserEmail(userEmail, subInstanceGuid, session);

            // With no provider matching the email on a sub-instance, a user is created
            // automatically only if the sub-instance setup is both Exclusive and
            // AllowCreateNewAccountsAutomatically. The response is checked against that setup
            // first, so no account is made from a response that fails those checks.
            if (HostUrlFunctions.IsSubInstance(httpContext) && idp == null && !AxConfig.Current.ReadOnlyMode)
            {
                var samlSetup = IdentityProvider.GetForSubInstance(subInstanceGuid, session);

                if (samlSetup is not null && samlSetup.AllowCreateNewAccountsAutomatically && samlSetup.Exclusive)
                {
                    samlResponse.setIdentityProvider(samlSetup);

                    if (!samlResponse.ValidCertificate())
                    {
                        return SamlError.InvalidCert.ToResponseObject();
                    }

                    if (!samlResponse.CheckSignature())
                    {
                        return SamlError.InvalidSignature.ToResponseObject();
                    }

                    if (samlResponse.CheckDate() == SamlSessionDateCheck.Invalid)
                    {
                        return SamlError.OutdatedSession.ToResponseObject();
                    }

                    // The new user is a sub-instance user with no password, tied to this
                    // sub-instance and its identity provider.
                    var createUserOptions = new CreateUserOptions
                    {
                        UserEmail = userEmail,
                        IsClearTextPassword = true,
                        AllowToCreateForSubInstance = true,
                        NoPasswordShouldSetForSaml = true,
                        IsForRp = false,
                        SubInstanceId = subInstanceGuid,
                        UserType = ValdeRo.Model.NH.User.UserType.SubinstanceUser,
                        IdentityProviderId = samlSetup.Id,
                        IsIdpAdmin = false,
                        IsRpEnterprise = true
                    };
                    var (response, newUser) = await _UserActions.CreateUserAsync(createUserOptions);

                    // On success the setup becomes idp, and the checks below run again against it.
                    // If creation fails, idp stays null and NoUser is returned.
                    if (response.success)
                    {
                        idp = samlSetup;

                        // Reactivate an account that was previously deactivated for this instance.
                        if (newUser.IsHidden)
                        {
                            newUser.DeactivatedOn = null;
                            newUser.IsHidden = false;
                        }
                    }
                }
            }

            if (idp == null)
            {
                return SamlError.NoUser.ToResponseObject();
            }

            // Setting the provider supplies the certificate used by the three checks that follow,
            // so it must come first.
            samlResponse.setIdentityProvider(idp);

            if (!samlResponse.ValidCertificate())
            {
                return SamlError.InvalidCert.ToResponseObject();
            }

            if (!samlResponse.CheckSignature())
            {
                return SamlError.InvalidSignature.ToResponseObject();
            }

            // Valid and NoExpiry both pass; only Invalid is rejected.
            var timeframe = samlResponse.CheckDate();
            if (timeframe == SamlSessionDateCheck.Invalid)
            {
                return SamlError.OutdatedSession.ToResponseObject();
            }

            // Runs after all checks pass, so only accepted responses complete an IdentityLog row.
            LogSamlResponse(samlResponse, idp);

            var assertionUser = ValdeRo.Model.NH.User.GetUserByEmail(userEmail, subInstanceGuid, session);
            // Every SAML login here is issued a stay-signed-in token.
            var staySignedIn = true;
            var sessionID = samlResponse.GetSessionID();

            if (!AxConfig.Current.ReadOnlyMode)
                await _BraintreeFunctions.BraintreeData(assertionUser);

            // A pending user gets the welcome email once, because WelcomeEmailSent blocks a resend
            // on later logins. Pending is cleared on every accepted assertion.
            if (assertionUser.Pending && !assertionUser.WelcomeEmailSent)
            {
                _NotificationService.SendWelcomeEmail(assertionUser.Email, HostUrlFunctions.GetEmailContext(httpContext));
                assertionUser.WelcomeEmailSent = true;
            }

            assertionUser.Pending = false;

            // IdpSessionId is what Consume base64-encodes into the idp token for a later provider
            // logout.
            var sso = new ExtendedSsoResponse(assertionUser, subInstanceGuid, new SsoResponseOptions(true, true, null))
            {
                success = true,
                IdpSessionId = sessionID
            };

            if (assertionUser.HasProfileImg)
            {
                sso.profileImageUrl = _ProxyAuthentication.UserProfileImageUrl(assertionUser);
            }

            // RelayState returns from the provider as Login serialized it. When otherInfo is null,
            // this is a plain web login with no redirect, desktop flag or linked request.
            RelayState.TryParse(form["RelayState"], out var otherInfo);
            var setAuthCookie = true;

            // Desktop logins get a token without setting the auth cookie in this browser; the
            // token is handed on through the desktop link that Consume builds.
            if (otherInfo != null && otherInfo.RedirectToDesktop)
            {
                setAuthCookie = false;
            }

            if (setAuthCookie)
            {
                sso.authToken = _UserAuthentication.CreateAndSetUserAuthToken(assertionUser, staySignedIn);
            }
            else
            {
                sso.authToken = _UserAuthentication.CreateUserAuthToken(assertionUser, staySignedIn);
            }

            if (otherInfo != null)
            {
                // meta is set only when it has an entry, so Consume sees null meta for a login
                // with no redirect and no desktop flag.
                var meta = new Dictionary<string, string>();
                if (!IsNullOrEmpty(otherInfo.Redirect))
                {
                    meta.Add("redirect", otherInfo.Redirect);
                }

                if (otherInfo.RedirectToDesktop)
                {
                    meta.Add("redirectToDesktop", bool.TrueString);
                }

                if (meta.Count > 0)
                {
                    sso.meta = meta;
                }
            }

            // We are responding to the app's SAML request.
            if (otherInfo != null && otherInfo.RequestId != Guid.Empty)
            {
                // The tag is the RelayState RequestId: the app id when given, else the RP id. It
                // must match the Tag that SaveSamlRequestInfoHelper wrote.
                var cached = _CachedResponseStore.GetByTag(otherInfo.RequestId.ToString());
                if (cached is not null)
                {
                    // AuthToken holds the user name passed to Login. An empty one accepts any
                    // asserted user; otherwise the names must match ignoring case, so "Ann" and
                    // "ann" match.
                    if (IsNullOrEmpty(cached.AuthToken) || cached.AuthToken.Equals(userEmail, StringComparison.OrdinalIgnoreCase))
                    {
                        // An app entry is single-use and is deleted. An RP entry is filled with
                        // the serialized SSO result, which CheckRpSamlLogin later returns to the
                        // waiting side.
                        if (cached.Response == SAML_REQUEST_FROM_APP)
                        {
                            _CachedResponseStore.Delete(cached);
                            sso.message = SAML_REQUEST_FROM_APP;
                        }
                        else
                        {
                            cached.Response = JsonFunctions.Serialize(sso);
                            sso.message = SAML_REQUEST_FROM_RP;
                            _CachedResponseStore.Save(cached);
                        }
                    }
                    else
                    {
                        // On a mismatch, the waiting RP side gets a failure result to poll, while
                        // an app entry is simply removed.
                        var isAppRequest = cached.Response == SAML_REQUEST_FROM_APP;
                        var rpResponse = new RpResponseObject(false, RpErrorTypes.ValdeRoError);
                        cached.Response = JsonFunctions.Serialize(rpResponse);

                        if (isAppRequest)
                        {
                            _CachedResponseStore.Delete(cached);
                        }
                        else
                        {
                            _CachedResponseStore.Save(cached);
                        }

                        return SamlError.LoginUserMismatched.ToResponseObject();
                    }
                }
            }

            return sso;
        }

        /// <summary>
        /// Completes the IdentityLog row written at request time, matched by the response's request
        /// id and provider name, or starts a new one if none exists. Only a new row is saved
        /// explicitly; an existing row is modified in place.
        /// </summary>
        private void LogSamlResponse(SamlResponseSignOn samlResponse, IdentityProvider idp)
        {
            if (AxConfig.Current.ReadOnlyMode) return;

            var session = _DbSessionManager.CurrentWrite();
            
            var log = IdentityLog.FindCorrespondingRequest(samlResponse.GetRequestId(), idp.Name, session);
            var isNewLog = false;
            if (log is null)
            {
                isNewLog = true;
                log = new IdentityLog
                {
                    Operation = "SIGNON",
                    IdentityProvider = idp.Name,
                };
            }

            log.ResponseTime = DateTime.UtcNow;
            log.ResponseToken = samlResponse.GetResponseId();
            log.UserAsserted = samlResponse.GetUserEmail();

            // CheckDate runs again here just to record its result. Any other enum value leaves
            // ExpiryCheck unchanged.
            switch (samlResponse.CheckDate())
            {
                case SamlSessionDateCheck.Invalid:
                    log.ExpiryCheck = "invalid";
                    break;
                case SamlSessionDateCheck.Valid:
                    log.ExpiryCheck = "valid";
                    break;
                case SamlSessionDateCheck.NoExpiry:
                    log.ExpiryCheck = "noexpiry";
                    break;
            }

            if (isNewLog)
                session.Save(log);
        }

        [HttpGet]
        [AllowReadOnlyMode]
        public async Task<ActionResult> Login(string user = null, string idp = null, string redirect = null, string staySignedIn = "true", Guid? rpRequestId = null, Guid? appRequestId = null, bool redirectToDesktop = false)
        {
            // A user name or an idp name is required. With neither, or when the provider lookup
            // fails below, the browser goes to the ordinary login page.
            if (IsNullOrEmpty(user) && IsNullOrEmpty(idp))
            {
                return Redirect(HostUrlFunctions.GetCurrentAxShareHostUrl(HttpContext) + "/user/login");
            }

            // A user name takes precedence over idp when both are given.
            var providerInfo = (!IsNullOrEmpty(user)) ? await _ProxyAuthentication.GetIdentityProviderForUser(user) :
                await _ProxyAuthentication.GetIdentityProviderByName(idp);

            if (providerInfo == null || !providerInfo.success)
            {
                return Redirect(HostUrlFunctions.GetCurrentAxShareHostUrl(HttpContext) + "/user/login");
            }

            // ConsumerServiceUrl points the provider's POST back at Consume.
            var req = new SamlRequestSignOn(providerInfo.SignOnUrl)
            {
                ConsumerServiceUrl = GetActionAbsoluteUrl("Consume", "Identity"),
                Issuer = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext)
            };

            // A sub-instance stores the request info locally; other hosts send it through the
            // proxy.
            if (HostUrlFunctions.IsSubInstance(HttpContext))
            {
                SaveSamlRequestInfoHelper(req.Id, req.IssueInstant, providerInfo.Name, rpRequestId, appRequestId, user);
            }
            else
            {
                await _ProxyAuthentication.SaveSamlRequestInfo(req, providerInfo.Name, rpRequestId, appRequestId, user);
            }

            // A sign-on URL such as "/sso" gets "?SAMLRequest=", while "/sso?t=1" gets
            // "&SAMLRequest=".
            var requestPrefix = providerInfo.SignOnUrl.Contains("?") ? "&" : "?";

            // The app id wins over the RP id. Guid.Empty means no linked request, and
            // ConsumeSamlHelper then skips the cache lookup.
            var relayState = new RelayState
            {
                RequestId = appRequestId ?? rpRequestId ?? Guid.Empty,
                Redirect = redirect,
                RedirectToDesktop = redirectToDesktop
            };

            var url = string.Format(providerInfo.SignOnUrl + requestPrefix + "SAMLRequest={0}&RelayState={1}",
                WebUtility.UrlEncode(req.GetRequest(SamlSend.AuthRequestFormat.Base64)),
                WebUtility.UrlEncode(relayState.Serialize()));
            return Redirect(url);
        }

        [AccountService()]
        public ActionResult SaveSamlRequestInfo(string requestToken, DateTime? requestTime, string identityProvider, Guid? rpRequestId, Guid? appRequestId, string user)
        {
            // This account-service endpoint needs a valid security token before it stores
            // anything.
            if (!Request.ValidSecurityToken())
            {
                return Json(ResponseObject.Fail);
            }

            SaveSamlRequestInfoHelper(requestToken, requestTime, identityProvider, rpRequestId, appRequestId, user);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Stores nothing unless an RP or app request id is given, and rpRequestId is checked
        /// first. Plain logins write no request log here, so LogSamlResponse creates the row when
        /// the response arrives.
        /// </summary>
        private void SaveSamlRequestInfoHelper(string requestToken, DateTime? requestTime, string identityProvider, Guid? rpRequestId, Guid? appRequestId, string user)
        {
            CachedResponse cached = null;

            if (rpRequestId != null)
            {
                // An RP entry starts with an empty Response, so CheckRpSamlLogin returns empty
                // content and keeps the entry until it is filled.
                cached = new CachedResponse
                {
                    Tag = rpRequestId.ToString(),
                    ContentType = "text/javascript",
                    AuthToken = user,
                    Response = "",
                    CreatedOn = DateTime.UtcNow
                };
            }
            else if (appRequestId != null)
            {
                cached = new CachedResponse
                {
                    Tag = appRequestId.ToString(),
                    ContentType = "text/javascript",
                    AuthToken = user,
                    Response = SAML_REQUEST_FROM_APP,
                    CreatedOn = DateTime.UtcNow
                };
            }

            // The request log is written only when the cache entry saved successfully and the site
            // is not read-only.
            if (cached is not null && _CachedResponseStore.Save(cached))
            {
                if (!AxConfig.Current.ReadOnlyMode)
                {
                    var log = new IdentityLog
                    {
                        RequestToken = requestToken,
                        RequestTime = requestTime,
                        Operation = "SIGNON",
                        IdentityProvider = identityProvider
                    };

                    // In read-only mode we don't save the identity log. It is used to validate the response against
                    // the request. This isn't critical.
                    var session = _DbSessionManager.CurrentWrite();
                    session.Save(log);
                }
            }
        }

        [HttpGet]
        [ProxyAccountService()]
        [AllowReadOnlyMode]
        public ActionResult CheckRpSamlLogin(Guid requestId)
        {
            // The requester polls with its RP request id. While Response is empty the entry stays
            // in place; once it is filled, the content is returned and the entry is deleted.
            var cached = _CachedResponseStore.GetByTag(requestId.ToString());
            if (cached is not null)
            {
                if (!IsNullOrEmpty(cached.Response))
                {
                    _CachedResponseStore.Delete(cached);
                }
                return Content(cached.Response, cached.ContentType);
            }

            return Json(new ResponseObject { success = false, message = "No cached response found." });
        }

        [HttpGet]
        [AllowReadOnlyMode]
        public async Task<ActionResult> Logout()
        {
            // Either cookie counts as signed in; with neither present, nothing is cleared.
            var loggedIn = Request.Cookies.TryGetValue("idpToken", out string idpToken);
            var loggedInNonSecure = Request.Cookies.TryGetValue("idpToken_legacy", out string idpTokenNonSecure);

            if (!loggedIn && !loggedInNonSecure)
            {
                return Back();
            }

            var cookieOptions = DefaultCookieOptions.GetCookieOptions(HttpContext);
            // An expiry of yesterday makes the browser drop each cookie that is re-appended.
            cookieOptions.Expires = DateTime.UtcNow.AddDays(-1);

            if (loggedIn)
            {
                Response.Cookies.Append("idpToken", idpToken, cookieOptions);
            }

            if (loggedInNonSecure)
            {
                Response.Cookies.Append("idpToken_legacy", idpTokenNonSecure, new CookieOptions
                {
                    Expires = cookieOptions.Expires,
                    HttpOnly = cookieOptions.HttpOnly,
                    // No SameSite since we send this to the SAML IdP.
                    SameSite = SameSiteMode.Unspecified
                });
            }

            _UserAuthentication.ExpireUserAuth();

            // The header value must be the quoted string "cookies" for the browser to act on it.
            HttpContext.Response.Headers["Clear-Site-Data"] = "\"cookies\"";

            // With only the legacy cookie, sign-out stays local, because only the secure cookie is
            // decrypted below.
            if (!loggedIn)
            {
                return Back();
            }

            var tokenStr = SessionEncryption.SessionDecrypt(HttpContext, idpToken);
            if (IsNullOrEmpty(tokenStr))
            {
                return Back();
            }

            // Consume writes three parts: email, provider id and base64 session id. Any other
            // count skips the provider logout.
            var tokens = tokenStr.Split(':');
            if (tokens.Length == 3)
            {
                var idpUserId = tokens[0];
                var idpId = Guid.Parse(tokens[1]);
                var idpSessionId = tokens[2].FromBase64String();

                var provider = await _ProxyAuthentication.GetIdentityProviderById(idpId);
                if (provider.Success())
                {
                    var req = new SamlRequestLogout(provider);
                    if (!IsNullOrEmpty(provider.LogOutUrl))
                    {
                        req.ConsumerServiceUrl = GetActionAbsoluteUrl("Logout", "Identity");
                        req.Issuer = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext);

                        // The email and session id go into the logout request so that the provider
                        // can end that session.
                        var url = provider.LogOutUrl + (provider.LogOutUrl.Contains("?") ? "&" : "?") + $"SAMLRequest={WebUtility.UrlEncode(req.GetRequest(SamlSend.AuthRequestFormat.Base64, idpUserId, idpSessionId))}";

                        return Redirect(url);
                    }
                }
            }

            return Back();
        }

        [HttpGet]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        public ActionResult SAMLError(int errorId = -1)
        {
            // errorId defaults to -1, and any value without a case shows the generic "SAML Error"
            // text.
            var msg = (SamlError) errorId switch
            {
                SamlError.NoEmail => "No email found in SAML",
                SamlError.InvalidCert => "Invalid certificate",
                SamlError.InvalidSignature => "Invalid signature",
                SamlError.NoUser => "User not found",
                SamlError.WrongIdentityProvider => "Asserting for the wrong identity provider group",
                SamlError.OutdatedSession => "Outdated SAML Response",
                SamlError.NoSamlToken => "Unable to read SAML Response",
                SamlError.LoginUserMismatched => "You are logged in as another user. Please log out of your identity provider in the browser, and then return to Quaratia RP to log in",
                _ => "SAML Error"
            };

            ViewData["ErrorMsg"] = msg;
            ViewData["TitleMsg"] = "SAML Error";
            return View();
        }

        [HttpGet]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        public ActionResult SAMLBackToRp()
        {
            return View("SAMLBackToRP");
        }

        [HttpGet]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        public ActionResult SAMLBackToApp(string authToken, string userId)
        {
            // Rendered through the SAMLError view, so the page shows these fixed texts.
            ViewData["ErrorMsg"] = "Authentication was not received";
            ViewData["TitleMsg"] = "Unsuccessful SAML Authentication";

            return View("SAMLError");
        }

        /// <summary>
        /// Creates or updates a single provider, either the sub-instance's own or the current
        /// user's linked provider. It is refused when on-prem LDAP authentication is enabled.
        /// </summary>
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [ProxyAccountService()]
        public ActionResult SaveSamlSettings(User currentUser, AxShareIdentityProvider provider, IFormFile loginFile)
        {
            var ldap = AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled;
            if (ldap)
            {
                return Json(ResponseObject.FailWithMessage("SAML is not supported if Active Directory or LDAP authentication is enabled."));
            }

            var session = _DbSessionManager.Current();
            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            var isSubInstance = currentUser.IsSubInstanceUser;
            var existing = isSubInstance ?
                    IdentityProvider.GetForSubInstance(subInstanceId, session) :
                    (currentUser.IdentityProviderId != null ? session.Get<IdentityProvider>(currentUser.IdentityProviderId) : null);

            var newProvider = existing == null;
            var changedCert = false;
            var newCertValue = string.Empty;

            // An uploaded file is checked for size and for a readable certificate value. Without a
            // file, a new provider is refused, and an existing provider's stored certificate must
            // still load.
            if (loginFile != null)
            {
                if (!CertificateUtility.IsValidateCertificateFileSize(loginFile))
                {
                    return Json(ResponseObject.FailWithMessage("File size of the security certificate is too large. Maximum allowed size is " + CertificateUtility.MaxCertificateFileSizeHumanReadable + "."));
                }

                newCertValue = CertificateUtility.GetCertificateValue(loginFile);
                if (IsNullOrEmpty(newCertValue))
                {
                    return Json(ResponseObject.FailWithMessage("The security certificate is not valid."));
                }

                changedCert = true;
            }
            else
            {
                if (newProvider)
                {
                    return Json(ResponseObject.FailWithMessage("Please provide a security certificate."));
                }

                using var cert = new SamlCertificate();
                cert.LoadCertificate(existing.Certificate);
                if (cert.Cert == null)
                {
                    return Json(ResponseObject.FailWithMessage("The security certificate is not valid."));
                }
            }

            // The sign-on URL is required and must be absolute; the logout URL is optional but
            // must be absolute when given.
            if (IsNullOrEmpty(provider.SignOnUrl) || !Uri.IsWellFormedUriString(provider.SignOnUrl, UriKind.Absolute))
            {
                return Json(ResponseObject.FailWithMessage("The Sign On URL is not valid."));
            }

            if (!IsNullOrEmpty(provider.LogOutUrl) && !Uri.IsWellFormedUriString(provider.LogOutUrl, UriKind.Absolute))
            {
                return Json(ResponseObject.FailWithMessage("The Logout URL is not valid."));
            }

            if (existing == null)
            {
                existing = IdentityProvider.CreateIdentity(session);
                if (isSubInstance)
                    existing.SubInstanceId = subInstanceId;
            }

            existing.SignOnUrl = provider.SignOnUrl;
            existing.LogOutUrl = provider.LogOutUrl;
            existing.ChangePasswordUrl = "";
            // Exclusive is always set, which is one of the two conditions ConsumeSamlHelper needs
            // before it creates users automatically.
            existing.Exclusive = true;

            if (changedCert)
            {
                existing.Certificate = newCertValue;
            }

            // A newly created provider outside a sub-instance is linked to the current user, who
            // becomes its admin.
            if (newProvider && !isSubInstance)
            {
                currentUser.IdentityProviderId = existing.Id;
                currentUser.IsIdpAdmin = true;
            }

            session.Save(existing);

            var msg = "Your identity provider settings have been saved.";

            IdentityProviderResponse resp = new IdentityProviderResponse(existing)
            {
                message = msg,
                CurrentAxShareHostSecureUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext)
            };

            return Json(resp);
        }

        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.TechnicalAdmin)]
        [ProxyAccountService()]
        public ActionResult UpdateAllowCreateNewAccountsAutomatically(User currentUser, bool allow)
        {
            // Same LDAP refusal and provider lookup as SaveSamlSettings. The flag saved here is
            // the other condition ConsumeSamlHelper checks before it creates an unknown user.
            var ldap = AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled;
            if (ldap)
            {
                return Json(ResponseObject.FailWithMessage("SAML is not supported if Active Directory or LDAP authentication is enabled."));
            }

            var session = _DbSessionManager.Current();
            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

            var isSubInstance = currentUser.IsSubInstanceUser;
            var samlSetup = isSubInstance ?
                    IdentityProvider.GetForSubInstance(subInstanceId, session) :
                    (currentUser.IdentityProviderId is not null ? session.Get<IdentityProvider>(currentUser.IdentityProviderId) : null);

            if (samlSetup is null)
            {
                return Json(ResponseObject.FailWithMessage("SAML must be configured first."));
            }

            samlSetup.AllowCreateNewAccountsAutomatically = allow;

            session.Save(samlSetup);

            return Json(ResponseObject.Success);
        }

        [AccountService()]
        [AllowReadOnlyMode]
        public ActionResult GetProvider(Guid? providerId, string providerName, string userEmail)
        {
            if (!Request.ValidSecurityToken())
            {
                return Json(ResponseObject.Fail);
            }

            // The provider can be found by id, by name or by user email within the current
            // sub-instance.
            var prov = _ProxyAuthentication.GetProviderHelper(providerId, providerName, userEmail, HostUrlFunctions.GetSubInstanceGuid(HttpContext));
            if (prov != null)
            {
                return Json(new IdentityProviderResponse(prov));
            }

            return Json(ResponseObject.Fail);
        }

        private ActionResult Back()
        {
            // Uses the host's plain URL, not its secure one, and lands on the site root.
            return Redirect(HostUrlFunctions.GetCurrentAxShareHostUrl(HttpContext) + "/");
        }
    }
}
