/*
 * Authenticates users and fetches user and identity-provider data. Each call is answered either
 * from the local database and UserAuthentication, or by forwarding it over HTTP to the account
 * service whose secure base URL HostUrlFunctions derives from the current request. IsLocalRequest,
 * plus per-method checks for on-prem, sub-instance, read-only and test hosts, picks the branch.
 * Remote calls all go through DoGet or DoPost, which attach the security token and an optional raw
 * Authorization value, then read JSON with shared serializer options. Local answers are built by
 * MakeSsoResponse so both branches yield the same response shapes.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Extensions;
using zalledor.Utils;
using NHibernate;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using System.Collections.ObjectModel;
using USER = ValdeRo.Model.NH.User;

namespace zalledor.Authentication {
    public class ProxyAuthentication {
        /// <summary>
        /// Injected collaborators; the constructor sets them and nothing in this class reassigns
        /// them.
        /// </summary>
        DbSessionManager _DbSessionManager;
        UserAuthentication _UserAuthentication;
        IHttpClientFactory _HttpClientFactory;
        Microsoft.Extensions.Hosting.IHostEnvironment _HostEnvironment;
        VisitorAuthentication _VisitorAuthentication;
        readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _HttpContextAccessor;

        public ProxyAuthentication(Utils.DbSessionManager dbSessionManager, UserAuthentication userAuthentication, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            IHttpClientFactory httpClientFactory, Microsoft.Extensions.Hosting.IHostEnvironment hostEnvironment, VisitorAuthentication visitorAuthentication) {
            _DbSessionManager = dbSessionManager;
            _UserAuthentication = userAuthentication;
            _HttpContextAccessor = httpContextAccessor;
            _HttpClientFactory = httpClientFactory;
            _HostEnvironment = hostEnvironment;
            _VisitorAuthentication = visitorAuthentication;
        }

        /// <summary>
        /// Throws instead of returning null, so any member that reads it fails fast when called
        /// outside an HTTP request.
        /// </summary>
        Microsoft.AspNetCore.Http.HttpContext HttpContext => _HttpContextAccessor.HttpContext
            ?? throw new InvalidOperationException("HttpContext is required for this operation");

        /// <summary>
        /// Locally, the code is decrypted into a UserSessionPayload, checked for expiry and
        /// resolved to a user, and a fresh auth token is minted for it. Remotely, the code is
        /// posted to the account service. Every failure on either branch, including exceptions,
        /// yields null.
        /// </summary>
        public async Task<ExtendedSsoResponse> ExchangeCodeForToken(string code, bool staySignedIn = false) {
            var httpContext = HttpContext;
            if (IsLocalRequest()) {
                // Local: decode and decrypt the code to get session payload
                try {
                    // The code is URL-decoded before decryption, so a percent-encoded code from a
                    // query string reaches SessionDecrypt as the raw encrypted text.
                    var decodedCode = System.Net.WebUtility.UrlDecode(code);
                    var decrypted = SessionEncryption.SessionDecrypt(httpContext, decodedCode);

                    if (string.IsNullOrEmpty(decrypted)) {
                        return null;
                    }

                    var payload = JsonSerializer.Deserialize<UserSessionPayload>(decrypted);
                    if (payload == null) {
                        return null;
                    }

                    // Check expiration
                    var expiresAt = new DateTime(payload.ExpiresAt, DateTimeKind.Utc);
                    if (DateTime.UtcNow > expiresAt) {
                        return null;
                    }

                    // Get user from database - returns null if not found
                    var session = _DbSessionManager.Current();
                    var user = USER.GetUserByGuid(payload.UserId, session);
                    if (user is null) {
                        return null;
                    }

                    // Create session token using original session ID
                    var sessionAuthToken = _UserAuthentication.CreateUserAuthToken(user, payload.SessionId, staySignedIn);

                    // Identity provider info is forced on, but the profile is not requested, so
                    // profileImageUrl stays unset on this path.
                    var response = MakeSsoResponse(user, new(includeIdentityProviderInfo: true));
                    response.success = true;
                    response.authToken = sessionAuthToken;
                    return response;
                } catch (Exception e) {
                    Log.Error(e);
                    return null;
                }
            } else {
                try {
                    var urlBase = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext);
                    var asUrl = urlBase + "/user/ExchangeCodeForToken";
                    // bool.ToString yields "True" or "False", which is what the remote endpoint
                    // receives.
                    var param = new Dictionary<string, string> { { "code", code }, { "staySignedIn", staySignedIn.ToString() } };
                    // DoPost throws on a non-success status; the catch below turns that into a
                    // null result.
                    var exchangeResult = await DoPost<ExtendedSsoResponse>(asUrl, param);
                    return exchangeResult;
                } catch (Exception e) {
                    Log.Error(e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Validates a user token. Locally, the shared UserAuthentication is loaded with the token
        /// and asked whether it is valid and active. Remotely, the token goes to the account
        /// service as the Authorization value. Local failure and remote exceptions both return
        /// null.
        /// </summary>
        public async Task<ExtendedSsoResponse> OAuth2(string utoken, bool renewToken = true) {
            if (IsLocalRequest()) {
                // SetAuthParams replaces the state of the shared _UserAuthentication, so Valid,
                // IsActive and GetCurrentAuthToken below all describe this token and must run
                // after it.
                _UserAuthentication.SetAuthParams(utoken);
                if (_UserAuthentication.Valid && _UserAuthentication.IsActive(renewToken, out var user)) {
                    var response = MakeSsoResponse(user, new(includeIdentityProviderInfo: true));
                    response.success = true;
                    // With renewToken the caller gets whatever token UserAuthentication holds
                    // after IsActive was asked to renew; without it the incoming token is echoed
                    // back unchanged.
                    response.authToken = renewToken ? _UserAuthentication.GetCurrentAuthToken() : utoken;
                    return response;
                }
                return null;
            }
            try {
                var httpContext = HttpContext;
                var urlBase = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext);
                var asUrl = urlBase + "/user/oauth2";
                // Only the token is sent; renewToken is not forwarded on the remote branch.
                var result = await DoPost<ExtendedSsoResponse>(asUrl, authToken: utoken);
                return result;
            } catch (Exception e) {
                Log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Uses a narrower local test than IsLocalRequest: only on-prem, a writable sub-instance,
        /// or a test host. Account-service-only mode and read-only sub-instances go remote. Local
        /// rejection returns an object with success false, while a remote exception returns null.
        /// </summary>
        public async Task<ExtendedSsoResponse> Auth(string utoken, bool renewToken = true) {
            var httpContext = HttpContext;
            if (AxConfig.ON_PREM || (HostUrlFunctions.IsSubInstance(httpContext) && !AxConfig.Current.ReadOnlyMode) || _HostEnvironment.IsTesting()) {
                _UserAuthentication.SetAuthParams(utoken);
                if (_UserAuthentication.Valid && _UserAuthentication.IsActive(renewToken, out var user)) {
                    // The profile is included here, so MakeSsoResponse adds profileImageUrl when
                    // the user has an image.
                    var response = MakeSsoResponse(user, new(includeIdentityProviderInfo: true, includeProfile: true));
                    response.success = true;
                    response.authToken = renewToken ? _UserAuthentication.GetCurrentAuthToken() : utoken;
                    return response;
                }
                return new ExtendedSsoResponse() { success = false };
            }

            try {
                var urlBase = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext);
                var asUrl = urlBase + "/user/auth";
                return await DoPost<ExtendedSsoResponse>(asUrl, authToken: utoken);
            } catch (Exception e) {
                Log.Error(e);
                return null;
            }
        }

        public async Task<ExtendedSsoResponse> AuthenticateForAxshareFeedback(string utoken) {
            var httpContext = HttpContext;
            // The query-string fallback applies only when the argument is null; an empty string
            // passed in is kept and returns null at the next check.
            utoken ??= httpContext.Request.Query["utoken"];
            if (string.IsNullOrEmpty(utoken)) {
                return null;
            }
            var authResponse = await Auth(utoken);
            return authResponse;
        }

        /// <summary>
        /// Always remote, with no exception handling, so HTTP and deserialization failures reach
        /// the caller. makeAuthToken is sent as False, and altPassword is added only when an
        /// encrypted password is supplied.
        /// </summary>
        public async Task<RpResponseObject> GetLegacyRpToken(string email, string hashedPassword, string encryptedPassword) {
            var httpContext = HttpContext;
            var urlBase = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext);
            var asUrl = urlBase + "/user/QuaratiaGetUserToken";
            var param = new Dictionary<string, string> {
                { "email", email }, { "password", hashedPassword }, { "makeAuthToken", bool.FalseString }
            };
            if (!string.IsNullOrEmpty(encryptedPassword)) {
                param.Add("altPassword", encryptedPassword);
            }
            return await DoPost<RpResponseObject>(asUrl, param);
        }

        /// <summary>
        /// Always remote and sent as a GET, so every argument travels in the query string. The
        /// flags become "True" or "False", and ssoId is sent as its enum member name.
        /// </summary>
        public async Task<SsoResponse> GetOrCreateQuaratiaUser(
            string emailOrId,
            bool makeVerificationUrl = false,
            bool portalCreate = false,
            SsoId ssoId = SsoId.Quaratia,
            bool includeDeactivated = false,
            bool doNotSendWelcomeEmail = false
        ) {
            var httpContext = HttpContext;
            var args = new Dictionary<string, string> {
                { "email", emailOrId }, { "makeVerificationUrl", makeVerificationUrl.ToString() }, { "portalCreate", portalCreate.ToString() },
                { "ssoId", ssoId.ToString() }, { "includeDeactivated", includeDeactivated.ToString() }, { "doNotSendWelcomeEmail", doNotSendWelcomeEmail.ToString() }
            };

           var asUrl  = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/user/GetOrCreate";
            return await DoGet<SsoResponse>(asUrl, args);
        }

        /// <summary>
        /// The visitor token is taken from VisitorAuthentication first. If that is absent and the
        /// request is a form post, it is read from the form field named like the visitor cookie.
        /// The token is passed as the Authorization value, and the offset is sent only when
        /// provided.
        /// </summary>
        public async Task<ResponseObject> SetLocalTimeZone(string timeZone, double? baseUtcOffsetMinutes) {
            var httpContext = HttpContext;
            var asUrlBase = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext);
            var data = new Dictionary<string, string> { { "timeZone", timeZone } };
            if (baseUtcOffsetMinutes.HasValue) {
                data.Add("baseUtcOffsetMinutes", baseUtcOffsetMinutes.Value.ToString());
            }
            var visitorToken = _VisitorAuthentication.GetToken();
            if (visitorToken == null && httpContext.Request.HasFormContentType) {
                // accomudate jquery ajax - client has local storage that isn't available in cookie
                var form = await httpContext.Request.ReadFormAsync();
                // A missing form field leaves the token null, and DoPost then sends no
                // Authorization header.
                visitorToken = form[VisitorAuthentication.VISITOR_COOKIE_NAME];
            }
            var asUrl = asUrlBase + "/user/SetVisitorLocalTimeZoneOnAccount";
            var result = await DoPost<ResponseObject>(asUrl, data, visitorToken);
            return result;
        }

        /// <summary>
        /// Single-id convenience over the batch overload; returns null when the service returns no
        /// user for the id.
        /// </summary>
        public async Task<SsoResponse> GetQuaratiaUsers(Guid quaratiaId) {
            var users = await GetQuaratiaUsers([quaratiaId]);
            return users.FirstOrDefault();
        }

        /// <summary>
        /// Resolves user ids to SSO responses. In test hosts this comes straight from the database,
        /// without identity provider info; otherwise the account service is queried. The
        /// empty-input shortcut applies only to the remote path.
        /// </summary>
        public async Task<ReadOnlyCollection<SsoResponse>> GetQuaratiaUsers(IEnumerable<Guid> quaratiaId) {
            var httpContext = HttpContext;
            if (_HostEnvironment.IsTesting()) {
                // as the conversion func serves no purpose with A.S in test mode
                var s = _DbSessionManager.Current();
                var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(httpContext);
                var users = USER.GetUsersByGuid(quaratiaId.ToList(), s, true, false);
                var ssoUsers = users.Select(u => new SsoResponse(u, subInstanceId, new SsoResponseOptions(includeIdentityProviderInfo: false))).ToList().AsReadOnly();
                return ssoUsers;
            }

            var ids = quaratiaId.ToList();
            // An empty id list returns an empty collection without any HTTP call.
            if (ids.Count == 0) {
                return Array.Empty<SsoResponse>().ToList().AsReadOnly();
            }

            var token = _UserAuthentication.GetUserToken();
            if (token == null && httpContext.Request.HasFormContentType) {
                // accomudate jquery ajax - client has local storage that isn't available in cookie
                var form = await httpContext.Request.ReadFormAsync();
                // The fallback token comes from a form field named "token" and is used only when
                // no user token was found and the request carries form content.
                token = form["token"];
            }
            // Ids are de-duplicated and each is sent as a repeated "ids" field; for example [a, b,
            // a] posts ids=a, ids=b, includeProfile=True.
            var args = ids.Distinct().Select(s => KeyValuePair.Create("ids", s.ToString()))
                .Append(KeyValuePair.Create("includeProfile", bool.TrueString)).ToList();
            var asUrl = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/user/GetByIds";
            var response = await DoPost<List<SsoResponse>>(asUrl, args, token);
            // A JSON null body gives a null list, which is replaced by an empty read-only
            // collection so callers never receive null.
            return response?.AsReadOnly() ?? Array.Empty<SsoResponse>().ToList().AsReadOnly();
        }

        /// <summary>
        /// Always remote: isAjax and accountService are forced to True, and rpRequestId is sent
        /// only when it has a value other than Guid.Empty.
        /// </summary>
        public async Task<SsoResponse> DoLogin(string loginEmail, string loginPassword, bool staySignedIn, bool passwordBlank, Guid? rpRequestId) {
            var httpContext = HttpContext;
            var param = new Dictionary<string, string> {
                {"loginEmail", loginEmail }, {"loginPassword", loginPassword }, {"staySignedIn", staySignedIn.ToString() }, {"passwordBlank", passwordBlank.ToString() }, {"isAjax", bool.TrueString }, {"accountService", bool.TrueString }
            };
            if (rpRequestId.HasValue && rpRequestId.Value != Guid.Empty) {
                param.Add("rpRequestId", rpRequestId.Value.ToString());
            }
            var result = await DoPost<SsoResponse>(HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/user/DoLogin", param);
            return result;
        }

        /// <summary>
        /// Each call creates a client from the factory and appends the query with QueryHelpers,
        /// which URL-encodes keys and values. EnsureSuccessStatusCode throws on any non-2xx status
        /// before the body is deserialized. With ResponseHeadersRead the body is streamed into the
        /// JSON reader rather than buffered first.
        /// </summary>
        async Task<T> DoGet<T>(string url, IReadOnlyCollection<KeyValuePair<string, string>> query = null, string? authToken = null, CancellationToken token = default) {
            var client = _HttpClientFactory.CreateClient();
            var fullUrl = query != null ? QueryHelpers.AddQueryString(url, query) : url;
            using var request = new HttpRequestMessage(HttpMethod.Get, fullUrl);
            request.AddSecurityToken();
            if (!string.IsNullOrEmpty(authToken)) {
                // The token is added as-is, with no scheme prefix, so the caller supplies whatever
                // format the service expects.
                request.Headers.Add(HeaderNames.Authorization, authToken);
            }
            using var result = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            result.EnsureSuccessStatusCode();
            var content = await result.Content.ReadFromJsonAsync<T>(JsonFunctions.DEFAULT_JSON_SERIALIZER_OPTIONS, token);
            return content;
        }

        /// <summary>
        /// Same flow as DoGet, but the pairs travel as a form-url-encoded body. A null payload
        /// sends a POST with no content, and repeated keys are kept as separate fields.
        /// </summary>
        async Task<T> DoPost<T>(string url, IReadOnlyCollection<KeyValuePair<string, string>> payload = null, string? authToken = null, CancellationToken token = default) {
            var client = _HttpClientFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.AddSecurityToken();
            if (payload != null) {
                request.Content = new FormUrlEncodedContent(payload);
            }
            if (!string.IsNullOrEmpty(authToken)) {
                request.Headers.Add(HeaderNames.Authorization, authToken);
            }
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadFromJsonAsync<T>(JsonFunctions.DEFAULT_JSON_SERIALIZER_OPTIONS, token);
            return content;
        }

        async Task<IdentityProviderResponse> GetIdentityProvider(IReadOnlyCollection<KeyValuePair<string, string>> args) {
            var httpContext = HttpContext;
            var asUrl = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/identity/getProvider";
            var result = await DoGet<IdentityProviderResponse>(asUrl, args);
            return result;
        }

        /// <summary>
        /// Looks up a provider in the read session with a fixed priority: a non-empty id wins, then
        /// a name, then the user's email. It returns null when none is given or nothing matches;
        /// for example, Guid.Empty with name "x" falls through to the name lookup.
        /// </summary>
        public ValdeRo.Model.NH.IdentityProvider GetProviderHelper(Guid? providerId, string providerName, string userEmail, Guid subInstanceId) {
            var s = _DbSessionManager.CurrentRead();
            if (providerId.HasValue && providerId.Value != Guid.Empty) {
                // NHibernate's Get returns null when no row has this id.
                return s.Get<ValdeRo.Model.NH.IdentityProvider>(providerId.Value);
            }
            if (!string.IsNullOrEmpty(providerName)) {
                return ValdeRo.Model.NH.IdentityProvider.GetIdentityProviderByName(providerName, s);
            }
            if (!string.IsNullOrEmpty(userEmail)) {
                return GetIdentityProviderByUserEmail(userEmail, subInstanceId, s);
            }
            return null;
        }

        /// <summary>
        /// Static and session-driven so it can run without a request. Null is returned for a null
        /// email, an unknown user, or a user without IdentityProviderId.
        /// </summary>
        public static ValdeRo.Model.NH.IdentityProvider GetIdentityProviderByUserEmail(string userEmail, Guid subInstanceGuid, NHibernate.ISession session) {
            if (userEmail is null) {
                return null;
            }
            var user = USER.GetUserByEmail(userEmail, subInstanceGuid, session);
            var providerId = user?.IdentityProviderId;
            return providerId.HasValue ? session.Get<ValdeRo.Model.NH.IdentityProvider>(providerId.Value) : null;
        }

        /// <summary>
        /// Sub-instances resolve the provider from their own database; other hosts ask the account
        /// service. The id is formatted with "N", which gives 32 hex digits without hyphens.
        /// </summary>
        public async Task<IdentityProviderResponse> GetIdentityProviderById(Guid providerId) {
            var httpContext = HttpContext;
            if (HostUrlFunctions.IsSubInstance(httpContext)) {
                return new IdentityProviderResponse(GetProviderHelper(providerId, null, null, HostUrlFunctions.GetSubInstanceGuid(httpContext)));
            }
            var arg = KeyValuePair.Create("providerId", providerId.ToString("N"));
            var result = await GetIdentityProvider([arg]);
            return result;
        }

        /// <summary>
        /// Same local-or-remote split as GetIdentityProviderById, keyed by provider name.
        /// </summary>
        public async Task<IdentityProviderResponse> GetIdentityProviderByName(string providerName) {
            var httpContext = HttpContext;
            if (HostUrlFunctions.IsSubInstance(httpContext)) {
                return new IdentityProviderResponse(GetProviderHelper(null, providerName, null, HostUrlFunctions.GetSubInstanceGuid(httpContext)));
            }
            var arg = KeyValuePair.Create("providerName", providerName);
            var result = await GetIdentityProvider([arg]);
            return result;
        }

        /// <summary>
        /// Same local-or-remote split, keyed by the user's email, which locally is resolved within
        /// the current sub-instance.
        /// </summary>
        public async Task<IdentityProviderResponse> GetIdentityProviderForUser(string userEmail) {
            var httpContext = HttpContext;
            if (HostUrlFunctions.IsSubInstance(httpContext)) {
                return new IdentityProviderResponse(GetProviderHelper(null, null, userEmail, HostUrlFunctions.GetSubInstanceGuid(httpContext)));
            }
            var arg = KeyValuePair.Create("userEmail", userEmail);
            var result = await GetIdentityProvider([arg]);
            return result;
        }

        /// <summary>
        /// Has no local branch: only the SAMLResponse and RelayState fields of the posted form are
        /// forwarded, and either is omitted when absent.
        /// </summary>
        public async Task<ExtendedSsoResponse> ConsumeSamlResponse() {
            var httpContext = HttpContext;
            var form = await httpContext.Request.ReadFormAsync();
            var asUrl = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/identity/ConsumeSaml";
            var payload = new Dictionary<string, string>();
            if (form.TryGetValue("SAMLResponse", out var responseVal)) {
                payload.Add("SAMLResponse", responseVal.ToString());
            }
            if (form.TryGetValue("RelayState", out var relStateVal)) {
                payload.Add("RelayState", relStateVal.ToString());
            }
            var result = await DoPost<ExtendedSsoResponse>(asUrl, payload);
            return result;
        }

        /// <summary>
        /// Records the SAML request through a GET with all fields in the query string. The response
        /// body is discarded, but a non-success status still throws from DoGet. The two request ids
        /// are added only when present.
        /// </summary>
        public async Task SaveSamlRequestInfo(Authentication.Saml.SamlRequestSignOn request, string identityProvider, Guid? rpRequestId, Guid? appRequestId, string user) {
            var httpContext = HttpContext;
            var asUrl = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/identity/SaveSamlRequestInfo";
            var args = new Dictionary<string, string> {
                { "requestToken", request.Id }, { "requestTime", request.IssueInstant.ToString() },
                { "identityProvider", identityProvider }, { "user", user }
            };
            if (rpRequestId is not null) {
                args.Add("rpRequestId", rpRequestId.Value.ToString());
            }
            if (appRequestId is not null) {
                args.Add("appRequestId", appRequestId.Value.ToString());
            }
            await DoGet<ResponseObject>(asUrl, args);
        }

        public async Task<SsoResponse> ScrambleUserForSupport(Guid targetUserId, bool forGdpr) {
            var httpContext = HttpContext;
            var url = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/_support/ScrambleUser";
            var args = new Dictionary<string, string> { { "targetUserId", targetUserId.ToString() }, { "forGdpr", forGdpr.ToString() } };
            // The configured security token is also sent as a form field when set, on top of
            // whatever AddSecurityToken attaches to the request.
            if (!string.IsNullOrEmpty(AxConfig.Current.SecurityToken)) {
                args.Add("securityToken", AxConfig.Current.SecurityToken);
            }
            var resp = await DoPost<SsoResponse>(url, args);
            return resp;
        }

        /// <summary>
        /// Single-user wrapper; it returns null when the batch result is empty, for example on a
        /// sub-instance with getSso false.
        /// </summary>
        public async Task<SsoResponse> SyncUserEmailAndGetSso(USER user, bool getSso = false) {
            var users = await SyncUserEmailAndGetSso([user], getSso);
            return users.Values.FirstOrDefault();
        }

        /// <summary>
        /// The projection is lazy, so userGetter runs only when the called overload enumerates
        /// users and not at all when it returns early.
        /// </summary>
        public Task<Dictionary<Guid, SsoResponse>> SyncUserEmailAndGetSso<T>(IEnumerable<T> nhObjects, Func<T, USER> userGetter, bool getSso = false) {
            var users = nhObjects.Select(userGetter);
            return SyncUserEmailAndGetSso(users, getSso);
        }

        /// <summary>
        /// Has three outcomes: an empty dictionary when no SSO data is wanted on sub-instance or
        /// test hosts; locally built responses with no email sync on those hosts when it is wanted;
        /// otherwise a remote fetch that copies each returned email onto the matching user entity.
        /// </summary>
        public async Task<Dictionary<Guid, SsoResponse>> SyncUserEmailAndGetSso(IEnumerable<USER> users, bool getSso = false) {
            var httpContext = HttpContext;
            if (!getSso && (HostUrlFunctions.IsSubInstance(httpContext) || _HostEnvironment.IsTesting())) {
                return [];
            }
            if (HostUrlFunctions.IsSubInstance(httpContext) || _HostEnvironment.IsTesting()) {
                var ssoUsers = new Dictionary<Guid, SsoResponse>();
                foreach (var user in users) {
                    // Indexing by Id means a user listed twice yields one entry, holding the later
                    // response.
                    ssoUsers[user.Id] = MakeSsoResponse(user, new SsoResponseOptions(includeIdentityProviderInfo: true));
                }
                return ssoUsers;
            }

            // The input is materialized once because it is enumerated twice, for the id list and
            // for the email loop.
            var userList = users.ToList();
            var userIds = userList.Select(x => x.Id);
            var quaratiaUsers = await GetQuaratiaUsers(userIds);
            // The returned dictionary holds only the users the service answered for, so ids it did
            // not return are missing rather than null.
            var quaratiaUsersLookup = quaratiaUsers.ToDictionary(u => u.userId);
            foreach (var user in userList) {
                if (quaratiaUsersLookup.TryGetValue(user.Id, out var sUser)) {
                    // Requests served from the read database only set DisplayEmail; other requests
                    // go through SetEmail on the entity.
                    if (DbSessionManager.ShouldUseReadDb(httpContext)) {
                        user.DisplayEmail = sUser.userEmail;
                    } else {
                        user.SetEmail(sUser.userEmail);
                    }
                }
            }
            return quaratiaUsersLookup;
        }

        /// <summary>
        /// Builds a login URL whose redirect points back to this host's quaratiaauth endpoint. The
        /// caller's redirect is nested inside that endpoint's own query, so it ends up encoded
        /// twice in the final URL. Local requests use the client URL, and remote ones use the
        /// account service's /app/ path.
        /// </summary>
        public string GetSignInUrl(string redirect = "") {
            var httpContext = HttpContext;
            var urlBase = IsLocalRequest()
                ? HostUrlFunctions.GetCurrentAxShareClientUrl(httpContext)
                : HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext) + "/app/";
            // "login" is appended directly, so the remote base becomes ".../app/login".
            urlBase += "login";
            var authTokenFetcher = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(httpContext)  + "/user/quaratiaauth";
            if (!string.IsNullOrEmpty(redirect)) {
                authTokenFetcher = QueryHelpers.AddQueryString(authTokenFetcher, "redirect", redirect);
            }
            var url = QueryHelpers.AddQueryString(urlBase, "redirect", authTokenFetcher);
            return url;
        }

        public string GetCheckExistingAuthUrl(string redirect) {
            var httpContext = HttpContext;
            var asUrl = HostUrlFunctions.GetCurrentAccountServiceSecureUrl(httpContext);
            // firstLoad is hard-coded, so AddQueryString appends with "&"; for example, redirect
            // "x" gives ".../user/checkexistingauth?firstLoad=true&redirect=x".
            var authCheckUrl = asUrl + "/user/checkexistingauth?firstLoad=true";
            if (!string.IsNullOrEmpty(redirect)) {
                authCheckUrl = QueryHelpers.AddQueryString(authCheckUrl, "redirect", redirect);
            }
            return authCheckUrl;
        }

        /// <summary>
        /// Checks the given auth with a non-renewing OAuth2 call. Only a successful, non-pending
        /// response counts as valid. Any other outcome, including null, expires the given auth
        /// before returning null. Note that the local OAuth2 path evaluates the token through the
        /// injected UserAuthentication rather than userAuth.
        /// </summary>
        public async Task<ExtendedSsoResponse> ValidateCurrentAuth(UserAuthentication userAuth) {
            if (!userAuth.Valid) {
                return null;
            }

            var authResponse = await OAuth2(userAuth.Token, renewToken: false);
            if (authResponse is not null && authResponse.Success() && !authResponse.pending) {
                return authResponse;
            }

            userAuth.ExpireUserAuth();
            return null;
        }

        /// <summary>
        /// True for account-service-only or on-prem configuration, any sub-instance, or a test
        /// host; callers then answer from local data instead of the remote account service.
        /// </summary>
        bool IsLocalRequest() {
            var httpContext = HttpContext;
            return AxConfig.Current.AccountServiceOnly || AxConfig.ON_PREM
                || HostUrlFunctions.IsSubInstance(httpContext) || _HostEnvironment.IsTesting();
        }

        /// <summary>
        /// Fills IncludeIdentityProviderInfo only when the caller left it null, taking it from
        /// whether the request carries a valid security token. This changes the passed options
        /// object, and the response is scoped to the current sub-instance.
        /// </summary>
        public ExtendedSsoResponse MakeSsoResponse(USER user, SsoResponseOptions options) {
            var httpContext = HttpContext;
            options.IncludeIdentityProviderInfo ??= httpContext.Request.ValidSecurityToken();
            var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(httpContext);
            var response = new ExtendedSsoResponse(user, subInstanceId, options);
            if (options.IncludeProfile && user.HasProfileImg) {
                response.profileImageUrl = UserProfileImageUrl(user);
            }
            return response;
        }

        /// <summary>
        /// Builds a static-content URL for the user's PNG profile image with a token for that path.
        /// The t value is ModifiedOn in whole seconds (ticks divided by 10,000,000), so the URL
        /// changes whenever the user is modified; for example, 638,000,000,000,000,000 ticks gives
        /// t=63,800,000,000. The result is passed through NormalizeUrl before being returned.
        /// </summary>
        public string UserProfileImageUrl(USER user) {
            var httpContext = HttpContext;
            var profileImgPath = user.S3ProfileImgPath("png");
            var url = $"{HostUrlFunctions.GetStaticContentUrl(httpContext)}/gpi/{profileImgPath}?token={PrototypeUtil.GenerateToken(profileImgPath, priorDay: false)}&t={(user.ModifiedOn.Ticks / 10_000_000)}";
            return httpContext.NormalizeUrl(url);
        }
    }
}
