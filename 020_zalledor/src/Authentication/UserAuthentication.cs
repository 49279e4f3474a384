/*
 * Authenticates a request's user from a token that is read from the main cookie, the legacy cookie
 * or the Authorization header, in that order. The constructor reads and parses the token once per
 * instance and fills the public properties through SetAuthParams. IsActive then checks the user
 * record (from cache or database) and the first 8 bytes of the password hash against the token. It
 * also checks that a matching UserSession record exists, reissues the token when it is old enough,
 * and calls ExpireUserAuth on any failure. Token creation writes both cookies and creates or
 * extends the UserSession record, which ExpireUserAuth deletes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using ValdeRo.Config;
using Microsoft.AspNetCore.Http;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching.Models;
using zalledor.Infrastructure;
using zalledor.Utils;
using ValdeRo.Model.NH.Caching.Services;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace zalledor.Authentication
{
    public class UserAuthentication
    {
        private readonly IHttpContextAccessor _HttpContextAccessor;
        private readonly DbSessionManager _DbSessionManager;
        private readonly Current _Current;
        /// <summary>
        /// Supplies four age thresholds: MaxAge and StayMaxAge decide expiry, and MinAge and
        /// StayMinAge decide when a token may be reissued; the Stay variants apply when the token
        /// has StaySignedIn set.
        /// </summary>
        private readonly SessionCookieOptions _CookieOptions;
        private readonly CacheUserService _CacheUserService;
        private readonly CacheSessionService _CacheSessionService;
        /// <summary>
        /// Built per instance with the stay-signed-in permission of the current sub-instance, and
        /// used for both creating and parsing tokens.
        /// </summary>
        private readonly UserTokenPayloadDecoder _UserTokenPayloadDecoder;

        public const string USER_COOKIE_NAME = "utoken";
        public const string USER_COOKIE_NAME_LEGACY = "utoken_legacy";
        public const string AXURERP_AUTH_PARAM = "token";
        public Guid? UserGuid { get; private set; }
        public string? Token { get; private set; }
        /// <summary>
        /// Holds bytes taken from the token; IsActive compares its first 8 entries with the first 8
        /// bytes of the user's stored password hash, so a changed password makes older tokens fail.
        /// </summary>
        public byte[]? PasswordFrag { get; set; }
        /// <summary>
        /// Creation time in UTC ticks from the token, or 0 when the token did not parse, in which
        /// case Age is enormous and IsExpired is true.
        /// </summary>
        public long TimeOfCreation { get; set; }
        public int SessionId { get; private set; }
        public bool StaySignedIn { get; private set; }

        /// <summary>
        /// Set only by SetAuthParams; the attribute lets callers use Token, UserGuid and
        /// PasswordFrag without null checks once this is true.
        /// </summary>
        [MemberNotNullWhen(true, "Token", "UserGuid", "PasswordFrag")]
        public bool Valid { get; private set; }
        public TimeSpan Age { get { return new TimeSpan(DateTime.UtcNow.Ticks - TimeOfCreation); } }

        public bool IsExpired
        {
            // Example: with StaySignedIn false and MaxAge of 30 minutes, a token created 31
            // minutes ago is expired even though it still parses.
            get { return Age > (StaySignedIn ? _CookieOptions.StayMaxAge : _CookieOptions.MaxAge); }
        }

        public bool CanRenew
        {
            // Lower bound for renewal: with MinAge of 10 minutes, a 5-minute-old token is not
            // reissued by IsActive, which avoids a new cookie on every request.
            get { return Age > (StaySignedIn ? _CookieOptions.StayMinAge : _CookieOptions.MinAge); }
        }

        [MemberNotNullWhen(true, "Token", "UserGuid", "PasswordFrag")]
        public bool IsValidAndNotExpired
        {
            get { return Valid && !IsExpired; }
        }
        
        /// <summary>
        /// Order matters here: GetUserToken must run first because it sets _TokenMissingInCookies,
        /// which the check below reads.
        /// </summary>
        public UserAuthentication(IHttpContextAccessor httpContextAccessor, DbSessionManager dbSessionManager, Current current,  IOptions<SessionCookieOptions> cookieOptions, CacheUserService cacheUserService, CacheSessionService cacheSessionService)
        {
            _HttpContextAccessor = httpContextAccessor;
            _DbSessionManager = dbSessionManager;
            _Current = current;
            _CookieOptions = cookieOptions.Value;
            _CacheUserService = cacheUserService;
            _CacheSessionService = cacheSessionService;
            _UserTokenPayloadDecoder = new UserTokenPayloadDecoder(_HttpContextAccessor.HttpContext!, AllowStaySignedIn());

            string? userAuthToken = GetUserToken();
            if (string.IsNullOrEmpty(userAuthToken))
                return;

            SetAuthParams(userAuthToken);

            // The token arrived in the Authorization header rather than a cookie, so a valid,
            // unexpired one is written to both cookies for later requests.
            if (_TokenMissingInCookies && IsValidAndNotExpired)
            {
                SetUserAuthToken(userAuthToken, StaySignedIn);
            }
        }

        /// <summary>
        /// Set through the out parameter of GetUserToken; it is true when neither cookie held a
        /// non-empty value.
        /// </summary>
        bool _TokenMissingInCookies = false;

        HttpContext HttpContext
        {
            // Throws rather than returning null, so every method that touches the request or
            // response needs an active HTTP context.
            get { return _HttpContextAccessor.HttpContext ?? throw new InvalidOperationException("HttpContext is required for this operation"); }
        }

        public string CreateAndSetUserAuthToken(User user, bool staySignedIn)
        {
            // Picks a random session id in the range 0 to int.MaxValue minus 1; it keys the
            // UserSession record tied to this token.
            var sessionId = RandomNumberGenerator.GetInt32(int.MaxValue);
            return CreateAndSetUserAuthToken(user.Id, user.HashedPassword, sessionId, staySignedIn);
        }

        public string CreateUserAuthToken(User user, bool staySignedIn)
        {
            var sessionId = RandomNumberGenerator.GetInt32(int.MaxValue);
            return CreateUserAuthToken(user.Id, user.HashedPassword, sessionId, staySignedIn);
        }
        
        public string CreateUserAuthToken(User user, int sessionId, bool staySignedIn)
        {
            return CreateUserAuthToken(user.Id, user.HashedPassword, sessionId, staySignedIn);
        }

        /// <summary>
        /// Reuses the other instance's session id and stay-signed-in flag, so the existing
        /// UserSession record gets a new expiration instead of a new record being made.
        /// </summary>
        public string CopyAndSetUserAuth(User user, UserAuthentication userAuth)
        {
            var newToken = CreateAndSetUserAuthToken(user.Id, user.HashedPassword, userAuth.SessionId, userAuth.StaySignedIn);
            return newToken;
        }

        private string CreateAndSetUserAuthToken(Guid userId, byte[] passwordHash, int sessionId, bool staySignedIn)
        {
            var authToken = CreateUserAuthToken(userId, passwordHash, sessionId, staySignedIn);
            SetUserAuthToken(authToken, staySignedIn);
            return authToken;
        }

        /// <summary>
        /// Always produces a token; the UserSession record is written only outside read-only mode.
        /// </summary>
        private string CreateUserAuthToken(Guid userId, byte[] passwordHash, int sessionId, bool staySignedIn)
        {
            var result = _UserTokenPayloadDecoder.CreateToken(userId, passwordHash, sessionId, staySignedIn);
            
            if (!AxConfig.Current.ReadOnlyMode)
            {
                // The long lifetime is used only when it was requested and the current
                // sub-instance allows it, although the token itself is created with the flag as
                // passed.
                var expiration = staySignedIn && AllowStaySignedIn() ? DateTime.UtcNow.Add(_CookieOptions.StayMaxAge) : DateTime.UtcNow.Add(_CookieOptions.MaxAge);
                var session = _DbSessionManager.CurrentWrite();
                // Looks up an existing record for this session and user; if one is found, only its
                // expiration is moved forward.
                var userSession = UserSession.GetFromSessionIdAndUserGuid(sessionId, userId, session);
                if (userSession == null)
                {
                    userSession = new UserSession
                    {
                        SessionId = sessionId,
                        UserId = userId,
                        Expiration = expiration,
                    };
                    session.Save(userSession);
                }
                else
                {
                    userSession.Expiration = expiration;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true for the default sub-instance, false for sub-instances in the disabled list,
        /// and true for all others.
        /// </summary>
        private bool AllowStaySignedIn()
        {
            // Starts as false so that any exception in the lookup below, including a missing
            // HttpContext, leaves stay-signed-in allowed.
            var isCurrentSubInstanceBlacklisted = false;

            try
            {
                var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

                // The default sub instance overrides any existing blacklists (just in case)
                if (subInstanceGuid == SubInstance.AXSHARE_SUBINSTANCE_ID)
                {
                    isCurrentSubInstanceBlacklisted = false;
                    return true;
                }

                var blacklistedSubInstanceGuids = _Current.GetSubInstancesWithDisabledStaySignedIn();
                isCurrentSubInstanceBlacklisted = blacklistedSubInstanceGuids.Contains(subInstanceGuid);
            }
            catch
            {
                // ignored, return default value
            }

            return !isCurrentSubInstanceBlacklisted;
        }

        /// <summary>
        /// Writes the same token under both cookie names; without stay-signed-in, the expiry comes
        /// from the default options.
        /// </summary>
        public void SetUserAuthToken(string authToken, bool staySignedIn)
        {
            var httpContext = HttpContext;
            var cookieOptions = DefaultCookieOptions.GetCookieOptions(httpContext);

            if (staySignedIn && AllowStaySignedIn())
            {
                // Adds one day beyond StayMaxAge so the browser keeps the cookie a little past the
                // point where IsExpired rejects the token.
                cookieOptions.Expires = DateTime.UtcNow.Add(_CookieOptions.StayMaxAge).AddDays(1);
            }
            
            var response = httpContext.Response;
            response.Cookies.Append(USER_COOKIE_NAME, authToken, cookieOptions);
            // Copies the security settings of the main cookie but forces SameSite None, so
            // browsers also send this copy on cross-site requests.
            response.Cookies.Append(USER_COOKIE_NAME_LEGACY, authToken, new CookieOptions
            {
                Secure = cookieOptions.Secure,
                Expires = cookieOptions.Expires,
                HttpOnly = cookieOptions.HttpOnly,
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.None
            });
        }

        /// <summary>
        /// Logs the user out: deletes the session record, tells the browser to drop both cookies,
        /// and resets this instance's parsed state.
        /// </summary>
        public void ExpireUserAuth()
        {
            var httpContext = HttpContext;
            var request = httpContext.Request;
            var response = httpContext.Response;

            // Deleting the record also makes every other copy of this token fail the session check
            // in IsActive.
            if (Valid && !AxConfig.Current.ReadOnlyMode)
            {
                var session = _DbSessionManager.CurrentWrite();
                var userSession = UserSession.GetFromSessionIdAndUserGuid(SessionId, UserGuid.Value, session);
                if (userSession != null)
                {
                    session.Delete(userSession);
                }
            }
            
            var cookieOptions = DefaultCookieOptions.GetCookieOptions(request.HttpContext);

            var utoken = string.Empty;
            // Only cookies actually present on the request are overwritten; a date in the past
            // makes the browser delete them.
            if (request.Cookies.TryGetValue(USER_COOKIE_NAME, out utoken) && !string.IsNullOrEmpty(utoken))
            {
                response.Cookies.Append(USER_COOKIE_NAME, utoken, new CookieOptions
                {
                    Secure = cookieOptions.Secure,
                    SameSite = cookieOptions.SameSite,
                    HttpOnly = cookieOptions.HttpOnly,
                    Expires = DateTime.UtcNow.AddDays(-1)
                });
            }
            var utokenLegacy = string.Empty;
            if (request.Cookies.TryGetValue(USER_COOKIE_NAME_LEGACY, out utokenLegacy) && !string.IsNullOrEmpty(utokenLegacy))
            {
                response.Cookies.Append(USER_COOKIE_NAME_LEGACY, utokenLegacy, new CookieOptions
                {
                    Secure = cookieOptions.Secure,
                    HttpOnly = cookieOptions.HttpOnly,
                    Expires = DateTime.UtcNow.AddDays(-1),
                    SameSite = Microsoft.AspNetCore.Http.SameSiteMode.None,
                });
            }

            // Replaces Token with an empty string and derives the other properties again from it,
            // so later checks in this request see the logged-out state.
            SetAuthParams(string.Empty);
        }

        public string? GetUserToken()
        {
            var request = HttpContext.Request;
            var userToken = GetUserToken(request, out _TokenMissingInCookies);
            return userToken;
        }

        /// <summary>
        /// Lookup order: the main cookie, then the legacy cookie, then the raw Authorization header
        /// value, which is null when the header is absent.
        /// </summary>
        public static string? GetUserToken(HttpRequest httpRequest, out bool tokenMissingInCookies)
        {
            tokenMissingInCookies = true;
            if (httpRequest.Cookies.TryGetValue(USER_COOKIE_NAME, out var authToken) && !string.IsNullOrEmpty(authToken))
            {
                tokenMissingInCookies = false;
                return authToken;
            }

            if (httpRequest.Cookies.TryGetValue(USER_COOKIE_NAME_LEGACY, out var authTokenLegacy) && !string.IsNullOrEmpty(authTokenLegacy))
            {
                tokenMissingInCookies = false;
                return authTokenLegacy;
            }

            httpRequest.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.Authorization, out var bearerToken);
            return bearerToken;
        }

        /// <summary>
        /// Prefers a token already written to the response in this request, such as a renewed one,
        /// over the token that came in with the request.
        /// </summary>
        public string? GetCurrentAuthToken()
        {
            var httpContext = HttpContext;
            var initialToken = this.GetUserToken()!;

            var setCookieHeaders = httpContext.Response.GetTypedHeaders().SetCookie;
            foreach (var setCookieHeaderValue in setCookieHeaders)
            {
                var cookieName = setCookieHeaderValue.Name;
                if (cookieName.Equals(USER_COOKIE_NAME) ||
                    cookieName.Equals(USER_COOKIE_NAME_LEGACY))
                {
                    // Unescapes the value because it is read back from the Set-Cookie header text
                    // rather than from the request cookies.
                    var value = Uri.UnescapeDataString(setCookieHeaderValue.Value.ToString()!);
                    return value;
                }
            }
            return initialToken;
        }

        /// <summary>
        /// On failure, UserGuid becomes Guid.Empty rather than null, and StaySignedIn keeps its
        /// previous value.
        /// </summary>
        public void SetAuthParams(string? token)
        {
            Token = token;
            if (_UserTokenPayloadDecoder.TryParseToken(token, out var userTokenPayload))
            {
                UserGuid = userTokenPayload.UserGuid;
                PasswordFrag = userTokenPayload.PasswordFrag;
                TimeOfCreation = userTokenPayload.TimeOfCreation;
                SessionId = userTokenPayload.SessionId;
                StaySignedIn = userTokenPayload.StaySignedIn;
                Valid = true;
            }
            else
            {
                UserGuid = Guid.Empty;
                PasswordFrag = null;
                TimeOfCreation = 0;
                SessionId = 0;
                Valid = false;
            }
        }

        /// <summary>
        /// Parses the given token without changing any state on this instance.
        /// </summary>
        public Guid? GetUserId(string token)
        {
            if (_UserTokenPayloadDecoder.TryParseToken(token, out var userTokenPayload))
            {
                return userTokenPayload.UserGuid;
            }
            return null;
        }

        public bool IsActive(bool canRenew, [NotNullWhen(true)] out User? user)
        {
            return IsActive(canRenew, false, out user);
        }

        /// <summary>
        /// Checks run in order: token valid and unexpired, user found and allowed for the
        /// sub-instance, password bytes match, then session record exists.
        /// </summary>
        public bool IsActive(bool canRenew, bool useCache, [NotNullWhen(true)] out User? user)
        {
            user = null;
            bool isActive = false;

            var httpContext = HttpContext;
            
            if (IsValidAndNotExpired)
            {
                isActive = true;
                
                var subInstanceGuidFromContext = HostUrlFunctions.GetSubInstanceGuid(httpContext);
                var hasSubInstanceInContext = HostUrlFunctions.IsSubInstance(httpContext);
                
                // First, try to get user from cache and verify it based on the sub instance
                if (useCache)
                {
                    var cachedUser = _CacheUserService.GetUser(UserGuid.Value);
                    if (cachedUser != null)
                    {
                        // With no sub-instance in the request, the user must not be a sub-instance
                        // user; with one, the user must be linked to that exact sub-instance.
                        if ((!hasSubInstanceInContext && !cachedUser.IsSubInstance) || 
                            (hasSubInstanceInContext && cachedUser.UserToSubInstances.Any(uts => uts.SubInstance.Id == subInstanceGuidFromContext)))
                        {
                            user = cachedUser;
                        }
                    }
                }
                
                // If no cached user, get from database, verify it based on the sub instance, and save it to cache
                if (user == null)
                {
                    var session = _DbSessionManager.Current();
                    var userFromDatabase = User.GetUserByGuid(UserGuid.Value, session);
                    if (userFromDatabase != null)
                    {
                        if ((!hasSubInstanceInContext && !userFromDatabase.IsSubInstance) || 
                            (hasSubInstanceInContext && userFromDatabase.UserToSubInstances.Any(uts => uts.SubInstance.Id == subInstanceGuidFromContext)))
                        {
                            user = userFromDatabase;
                        }
                    }
                    if (useCache)
                    {
                        _CacheUserService.SaveUserToCache(user);
                    }
                }

                if (user == null)
                {
                    isActive = false;
                }
                else
                {
                    // Uses &= over all 8 bytes instead of returning at the first mismatch.
                    for (int i = 0; i < 8; i++)
                    {
                        isActive &= user.HashedPassword[i] == this.PasswordFrag[i];
                    }
                }

                // The session record must still exist; ExpireUserAuth deletes it, so a logout ends
                // every token that carries this session id.
                if (isActive) // verify session is valid
                {
                    UserSession userSession = null;
                    if (useCache)
                    { 
                        userSession = _CacheSessionService.GetSession(SessionId, UserGuid.Value);
                    }
                    if (userSession == null)
                    {
                        var session = _DbSessionManager.Current();
                        userSession = UserSession.GetFromSessionIdAndUserGuid(SessionId, UserGuid.Value, session);
                        if (useCache)
                        {
                            _CacheSessionService.SaveSessionToCache(userSession);
                        }
                    }
                    if (userSession == null)
                    {
                        isActive = false;
                    }
                }
            }

            // Reissues the token with the same session id and stay flag, passing the token's
            // password fragment where the create method takes a hash.
            if (isActive & canRenew & CanRenew)
            {
                if (UserGuid != null && PasswordFrag != null)
                {
                    CreateAndSetUserAuthToken(UserGuid.Value, PasswordFrag, SessionId, StaySignedIn);
                }
            }

            // Any failed check, including a request with no token, clears the session record and
            // cookies.
            if (!isActive)
            {
                ExpireUserAuth();
            }
            
            return isActive;
        }
        
        /// <summary>
        /// Builds a 30-second, encrypted JSON payload naming the user and session; the receiver is
        /// expected to compare ExpiresAt with the current time.
        /// </summary>
        public string GenerateAuthCode(Guid userId, int sessionId)
        {
            var lifespan = TimeSpan.FromSeconds(30);
            var payload = new UserSessionPayload
            {
                SessionId = sessionId,
                UserId = userId,
                ExpiresAt = DateTime.UtcNow.Add(lifespan).Ticks
            };
            var json = JsonFunctions.Serialize(payload);
            var encryptedString = SessionEncryption.SessionEncrypt(HttpContext, json);
            return encryptedString;
        }
    }

    /// <summary>
    /// Serialized into the auth code; ExpiresAt holds UTC ticks.
    /// </summary>
    public class UserSessionPayload
    {
        public int SessionId { get; set; }

        public Guid UserId { get; set; }

        public long ExpiresAt { get; set; }
    }
}
