/*
 * Decides whether the current request may view a shortcut, using a per-shortcut cookie that holds
 * an encrypted token of the form shortcutGuid:passwordHash:ticks:userToken. The request
 * constructor reads that cookie and parses it through GetTypeAndGuidFromString. It keeps the
 * result valid only if the guid matches the shortcut and the password hash is current. When the
 * hash is stale, it checks the user's access and either reissues or expires the cookie. Valid
 * tokens between one and ninety days old are re-issued, and a request that is still not valid can
 * pass with a matching access code in the query. Separately, the class makes and reads short-lived
 * vtk query tokens and a brief anonymous marker cookie.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NHibernate;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace zalledor.Authentication;

public class ViewerAuthentication
{
    public Guid ProtoGuid { get; private set; }

    public string? PassHash { get; private set; }

    public string? Utoken { get; private set; }

    /// <summary>
    /// UTC ticks taken when the token was created; RenewIfNeeded measures the token's age from
    /// this.
    /// </summary>
    public long TimeOfCreation { get; private set; }

    public bool Valid { get; private set; }


    public const string VIEWER_COOKIE_NAME_PREFIX = "vtoken_";
    private const string VIEWER_TOKEN_SALT = "axsaltshare";
    private const string VIEWER_ANONYMOUS_COOKIE_PREFIX = "user_";
    private const string VIEWER_ANONYMOUS_COOKIE_VALUE = "anonymous";

    private static readonly TimeSpan VIEWER_ANONYMOUS_COOKIE_STAY_MAX_AGE = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan VIEWER_COOKIE_STAY_MAX_AGE = TimeSpan.FromDays(90);
    /// <summary>
    /// Tokens younger than this are not re-issued, so an active cookie is refreshed about once a
    /// day and keeps sliding forward within the 90-day limit.
    /// </summary>
    private static readonly TimeSpan VIEWER_COOKIE_RENEW_AGE = TimeSpan.FromDays(1);

    public const String VTK_PARAM_NAME = "vtk";
    public const String AC_PARAM_NAME = "code";
    private const String NOT_AUTHORIZED = "not_authorized";

    private readonly HttpContext _HttpContext;

    public ViewerAuthentication(HttpContext httpContext, ShortcutKey shortcutKey)
    {
        _HttpContext = httpContext;

        var authToken = GetViewerCookieToken(httpContext.Request, shortcutKey.Shortcut);
        GetTypeAndGuidFromString(authToken);
        // Whatever parsing set, Valid is overwritten here. A cookie whose guid belongs to another
        // shortcut fails, and so does an unreadable one, which parses to Guid.Empty.
        Valid = shortcutKey.Id == this.ProtoGuid; //Cookie linked to filesystem

        if (Valid)
        {
            // A changed shortcut password changes this hash, so older cookies fail here and must
            // be re-approved through the user token.
            string hash = GetPasswordHashString(shortcutKey.GetPasswordStringForToken());
            Valid = PassHash == hash; //Cookie linked to filesystem password, quit fast because has not changed
            if (!Valid)
            {
                // With a stale hash, the user token stored in the cookie decides. If it maps to a
                // user who still has access, a fresh cookie with the current hash is issued;
                // otherwise both cookies are expired.
                var userAuth = httpContext.RequestServices.GetService<UserAuthentication>();

                var utoken = userAuth.GetUserId(Utoken);
                Valid = utoken.HasValue && IsUserHasAccess(utoken.Value, shortcutKey, httpContext);

                if (Valid)
                {
                    var tokenString = CreateAndSetViewerAuthToken(httpContext.Response, shortcutKey, Utoken);
                    // Re-parsing the new token sets TimeOfCreation to now, so RenewIfNeeded below
                    // skips it as younger than one day.
                    GetTypeAndGuidFromString(tokenString);
                }
                else
                    ExpireViewerAuth(httpContext, shortcutKey.Shortcut);
            }

        }

        RenewIfNeeded(httpContext, shortcutKey.Shortcut);

        // The access code is tried only after the cookie paths fail. It can make this instance
        // valid by issuing a new cookie.
        if (!Valid)
            ValidateAccessCodeQueryParam(shortcutKey, httpContext);
    }


    /// <summary>
    /// Only parses the given token and checks neither the shortcut, the password hash nor user
    /// access. Here Valid only means the token decrypted to a non-empty string.
    /// </summary>
    public ViewerAuthentication(HttpContext httpContext, string token)
    {
        _HttpContext = httpContext;
        GetTypeAndGuidFromString(token);
    }

    public static string CreateAndSetViewerAuthToken(HttpResponse httpResponse, ShortcutKey shortcutKey, string utoken)
    {
        var viewerToken = CreateViewerAuthToken(shortcutKey, utoken, httpResponse.HttpContext);
        SetViewerAuthToken(httpResponse, shortcutKey.Shortcut, viewerToken);
        return viewerToken;
    }

    public static string CreateViewerAuthToken(ShortcutKey shortcutKey, string utoken, HttpContext httpContext)
    {
        string hash = GetPasswordHashString(shortcutKey.GetPasswordStringForToken());
        return CreateViewerAuthToken(shortcutKey.Id, hash, utoken, httpContext);
    }

    public static string CreateViewerAuthToken(Guid shortcutId, string passHash, string? utoken, HttpContext httpContext)
    {
        // A null utoken leaves the fourth part empty, so the token ends in a colon.
        var token = shortcutId.ToString() + ":" + passHash + ":" + DateTime.UtcNow.Ticks + ":" + utoken;
        return SessionEncryption.SessionEncrypt(httpContext, token);
    }

    /// <summary>
    /// Writes the same token under two names, and both expire after 90 days. The main cookie uses
    /// SameSite None on secure requests and Lax otherwise. The legacy cookie is written with
    /// SameSiteMode.Unspecified, so no SameSite attribute is sent. When httpsOnlyCookie is given,
    /// it overrides the Secure flag.
    /// </summary>
    public static void SetViewerAuthToken(HttpResponse httpResponse, string shortcut, string vToken, bool? httpsOnlyCookie = null)
    {
        var name = GetViewerCookieName(shortcut);
        var legacyName = GetViewerCookieLegacyName(shortcut);
        var expires = DateTime.UtcNow.Add(VIEWER_COOKIE_STAY_MAX_AGE);
        var options = GetViewerCookieOptions(httpResponse.HttpContext, expires, httpsOnlyCookie);

        httpResponse.Cookies.Append(name, vToken, options);
        httpResponse.Cookies.Append(legacyName, vToken, new CookieOptions
        {
            Secure = options.Secure,
            SameSite = SameSiteMode.Unspecified,
            HttpOnly = options.HttpOnly,
            Expires = expires
        });
    }

    /// <summary>
    /// Deletes only the cookies the request actually sent, by re-appending each with an expiry one
    /// day in the past. It then clears this instance's parsed fields and sets Valid to false.
    /// </summary>
    public void ExpireViewerAuth(HttpContext httpContext, string shortcut)
    {
        var viewerCookieOptions = GetViewerCookieOptions(httpContext, DateTime.UtcNow.AddDays(-1));
        {
            var name = GetViewerCookieName(shortcut);
            if (httpContext.Request.Cookies.TryGetValue(name, out var val))
            {
                httpContext.Response.Cookies.Append(name, val, viewerCookieOptions);
            }
        }
        {
            var legacyName = GetViewerCookieLegacyName(shortcut);
            if (httpContext.Request.Cookies.TryGetValue(legacyName, out var val))
            {
                httpContext.Response.Cookies.Append(legacyName, val, new CookieOptions
                {
                    Secure = viewerCookieOptions.Secure,
                    SameSite = SameSiteMode.Unspecified,
                    HttpOnly = viewerCookieOptions.HttpOnly,
                    Expires = viewerCookieOptions.Expires
                });
            }
        }

        GetTypeAndGuidFromString(string.Empty);
    }

    static CookieOptions GetViewerCookieOptions(HttpContext httpContext, DateTimeOffset expires, bool? httpsOnlyCookie = null)
    {
        // Browsers accept SameSite None only together with Secure, so None is chosen only for
        // secure requests.
        var isSecure = httpContext.Request.IsSecure(true);

        if (!httpsOnlyCookie.HasValue)
            httpsOnlyCookie = isSecure;

        return new CookieOptions
        {
            Secure = httpsOnlyCookie.Value,
            SameSite = isSecure ? SameSiteMode.None : SameSiteMode.Lax,
            Expires = expires
        };
    }

    /// <summary>
    /// The main cookie takes precedence over the legacy one. An empty shortcut, or no cookie at
    /// all, gives null.
    /// </summary>
    public static string? GetViewerCookieToken(HttpRequest httpRequest, string shortcut)
    {
        if (!string.IsNullOrEmpty(shortcut))
        {
            {
                var name = GetViewerCookieName(shortcut);
                if (httpRequest.Cookies.TryGetValue(name, out var val))
                    return val;
            }
            {
                var legacyName = GetViewerCookieLegacyName(shortcut);
                if (httpRequest.Cookies.TryGetValue(legacyName, out var val))
                    return val;
            }
        }

        return null;
    }

    /// <summary>
    /// Lowercasing with the invariant culture and trimming makes "Docs " and "docs" share the
    /// cookie vtoken_docs.
    /// </summary>
    public static string GetViewerCookieName(string shortcut) => VIEWER_COOKIE_NAME_PREFIX + (shortcut.ToLowerInvariant().Trim());

    public static string GetViewerCookieLegacyName(string shortcut) => GetViewerCookieName(shortcut) + "_legacy";


    /// <summary>
    /// Fields are reset and Valid becomes false on any path that does not reach a decrypted,
    /// non-empty token. That covers null or empty input, a decryption exception, and Guid.Parse
    /// throwing inside ParseToken.
    /// </summary>
    private void GetTypeAndGuidFromString(string? authString)
    {
        try
        {
            if (!string.IsNullOrEmpty(authString))
            {
                string authTokenString = SessionEncryption.SessionDecrypt(_HttpContext, authString);
                if (!string.IsNullOrEmpty(authTokenString))
                {
                    ParseToken(authTokenString);
                    Valid = true;
                    return;
                }
            }
        }
        catch { }

        ProtoGuid = Guid.Empty;
        PassHash = "";
        Utoken = null;
        TimeOfCreation = 0;
        this.Valid = false;
    }

    /***
     * A token has a form of shortcutGuid + ':' + passwordHash + ':' + timeOfCreationTicks + ':' + userToken
     */
    private void ParseToken(string authTokenString)
    {
        // The limit of four keeps any colons in the user token inside the last part.
        var pos1 = authTokenString.Split(':', 4);

        if (pos1.Length != 4)
            return;

        if (!(long.TryParse(pos1[2], out var tOfCreation)))
            return;

        this.ProtoGuid = Guid.Parse(pos1[0]);
        this.PassHash = pos1[1];
        this.TimeOfCreation = tOfCreation;
        this.Utoken = pos1[3];
    }

    /***
    * Hashes the password with SHA-256 and encodes the first four bytes of the hash as a hex-string.
    * Uses lowercase hex digits, without leading "0x"
    * If the password is null or empty, returns "none"
    */
    public static string GetPasswordHashString(string password)
    {
        if (string.IsNullOrEmpty(password))
            return "none";

        byte[] passwd = Encoding.ASCII.GetBytes(password);
        byte[] hash = SHA256.HashData(passwd);
        var hex = new StringBuilder();
        // Only 4 of the 32 hash bytes are kept, so the result is always 8 hex characters or
        // "none".
        for (int i = 0; i < 4; i++)
        {
            hex.Append(hash[i].ToString("x2"));
        }
        return hex.ToString();
    }


    public static string GetVtk(Guid userId, HttpRequest request)
    {
        var httpContext = request.HttpContext;

        // The leading text equals VIEWER_TOKEN_SALT, which ParseVtkParam requires as the first
        // dot-separated part. The ticks let ParseVtkParam reject tokens older than 15 seconds.
        var plainText = "axsaltshare." + DateTime.UtcNow.Ticks.ToString() + "." +
            userId.ToString() + "." +
            UserAuthentication.GetUserToken(request, out _);

        return SessionEncryption.SessionEncrypt(httpContext, plainText);
    }

    public static string GetVtkHttpParam(User user, HttpRequest request)
    {
        return GetVtkHttpParam(user.Id, request);
    }

    public static string GetVtkHttpParam(Guid? userId, HttpRequest request)
    {
        // A null or empty user id gets the literal not_authorized. ParseVtkParam maps that back to
        // an empty result without trying to decrypt it.
        var challenge = (userId != null && userId != Guid.Empty) ? GetVtk(userId.Value, request) : NOT_AUTHORIZED;

        return VTK_PARAM_NAME + "=" + WebUtility.UrlEncode(challenge);
    }

    private void RenewIfNeeded(HttpContext httpContext, string shortcut)
    {
        if (!Valid)
            return;

        // Example: a token 10 days old is re-issued with the same guid, hash and user token but
        // fresh ticks. A token 2 hours old, or 100 days old, is left alone.
        var age = new TimeSpan(DateTime.UtcNow.Ticks - this.TimeOfCreation);

        if (age > VIEWER_COOKIE_STAY_MAX_AGE || age <= VIEWER_COOKIE_RENEW_AGE)
            return;

        var viewerAuthTokenString = CreateViewerAuthToken(ProtoGuid, PassHash, Utoken, httpContext);
        SetViewerAuthToken(httpContext.Response, shortcut, viewerAuthTokenString);
    }

    private void ValidateAccessCodeQueryParam(ShortcutKey? shortcutKey, HttpContext httpContext)
    {
        var isAccessCodeQuery = httpContext.Request.Query.TryGetValue(AC_PARAM_NAME, out var val);
        // The code query value must equal the shortcut's short hashed password, and access codes
        // must be enabled; otherwise nothing changes.
        if (!isAccessCodeQuery || shortcutKey is null || !shortcutKey.AccessCodeEnabled((Version?)null) || !val.Equals(shortcutKey.GetHashedPasswordShort()))
            return;

        var dbSession = httpContext.RequestServices.GetService<DbSessionManager>();
        ISession session = dbSession.Current();

        var fs = Filesystem.GetByShortcut(shortcutKey, session);
        var viewOnly = fs?.UserViewOnly ?? false;

        if (viewOnly)
            return;//if viewonly, don't create viewer authentication

        // The token is issued with an empty user token, and parsing it back makes this instance
        // valid for the current request.
        var tokenString = CreateAndSetViewerAuthToken(httpContext.Response, shortcutKey, string.Empty);
        GetTypeAndGuidFromString(tokenString);
    }

    /// <summary>
    /// Grants access to the first of these that matches: an admin user type for the relevant
    /// instance; a free user when the shortcut's filesystem has a default mapping; the owner of the
    /// filesystem the shortcut targets; or a user with an accepted shared mapping to it. An empty
    /// id is refused at once. An unknown user still goes through the owner and mapping checks.
    /// </summary>
    public static bool IsUserHasAccess(Guid userId, ShortcutKey shortcutKey, HttpContext httpContext)
    {
        if (userId == Guid.Empty)
            return false;

        var dbSession = httpContext.RequestServices.GetService<DbSessionManager>();
        ISession session = dbSession.Current();

        var result = false;
        var isSub = HostUrlFunctions.IsSubInstance(httpContext);

        // On a sub-instance host the instance id comes from the host. Otherwise the shortcut's own
        // sub-instance id decides which user type applies.
        Guid instanceId = isSub ? HostUrlFunctions.GetSubInstanceGuid(httpContext) : shortcutKey.SubInstanceId;

        var user = User.GetUserByGuid(userId, session, false);
        if (user != null)
        {
            var userType = user.GetType(instanceId);
            if (User.IsAdminType(userType))
                result = true;

            if (userType == User.UserType.Free)
            {
                var fs = Filesystem.GetByShortcut(shortcutKey, session);
                if (fs.DefaultMappingType != FilesystemDefaultMappingType.None)
                    result = true;
            }
        }

        if (!result)
        {
            var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            var sharedFs = node.Filesystem;

            if (sharedFs.User.Id == userId)
                result = true;
            else
            {
                var sharedUser = User.CreateValdeRoAccount(userId, string.Empty, isSub);
                var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(sharedUser, sharedFs, session);
                if (mapping != null && mapping.Accepted == true)
                    result = true;
            }
        } 

        return result;
    }


    /// <summary>
    /// Only the first vtk query value is used. A missing or empty value gives (Guid.Empty, null).
    /// </summary>
    public static (Guid, string?) ParseVtkParam(HttpContext httpContext)
    {
        var query = httpContext.Request.Query[VTK_PARAM_NAME];
        var viewerTokenString = query.FirstOrDefault();
        if (string.IsNullOrEmpty(viewerTokenString))
        {
            return (Guid.Empty, null);
        }
        return ParseVtkParam(viewerTokenString, httpContext);
    }

    public static (Guid, string?) ParseVtkParam(string viewerTokenString, HttpContext httpContext)
    {
        if (viewerTokenString == NOT_AUTHORIZED)
            return (Guid.Empty, null);

        try
        {
            var tokenPlainText = SessionEncryption.SessionDecrypt(httpContext, viewerTokenString);
            if (string.IsNullOrEmpty(tokenPlainText))
            {
                return (Guid.Empty, null);
            }
            // A valid token splits as salt.ticks.userId.userToken. Any failure, such as bad ticks,
            // an unparsable guid or too few parts, lands in the catch and yields the empty result.
            var parts = tokenPlainText.Split('.');
            if (tokenPlainText.Contains('.') && parts[0] == VIEWER_TOKEN_SALT)
            {
                //Creation time in ticks...
                var tokenTicks = Convert.ToInt64(parts[1]);
                var tokenTime = new DateTime(tokenTicks, DateTimeKind.Utc);
                const int TIMEOUT = 15; //seconds
                // Example: a token made at 12:00:00 UTC is accepted until 12:00:15 and refused
                // after that.
                if (DateTime.UtcNow <= tokenTime.AddSeconds(TIMEOUT))
                {
                    //Allowed timespan for Guid and Utoken
                    return (Guid.Parse(parts[2]), parts[3]);

                }
            }
        }
        catch
        {
        }
        return (Guid.Empty, null);
    }

    /// <summary>
    /// Marks the shortcut as opened anonymously for ten seconds. SameSite None together with the
    /// Partitioned attribute lets the cookie work inside a cross-site frame, stored separately for
    /// each top-level site.
    /// </summary>
    public static void SetShortcutAnonymousCookie(HttpContext httpContext, string shortcut)
    {
        var options = DefaultCookieOptions.GetCookieOptions(httpContext);
        options.SameSite = SameSiteMode.None;
        options.Expires = DateTime.UtcNow.Add(VIEWER_ANONYMOUS_COOKIE_STAY_MAX_AGE);
        options.Extensions.Add("Partitioned");

        string name = GetShortcutCookieName(shortcut);

        httpContext.Response.Cookies.Append(name, VIEWER_ANONYMOUS_COOKIE_VALUE, options);
    }

    /// <summary>
    /// The value comparison ignores case, so "Anonymous" also counts.
    /// </summary>
    public static bool ShortcutAnonymousCookieExists(HttpContext httpContext, string shortcut)
    {
        string name = GetShortcutCookieName(shortcut);

        return httpContext.Request.Cookies.TryGetValue(name, out var value) &&
            value.Equals(VIEWER_ANONYMOUS_COOKIE_VALUE, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the viewer cookie name, this one is lowercased with the current culture and not
    /// trimmed.
    /// </summary>
    private static string GetShortcutCookieName(string shortcut) => VIEWER_ANONYMOUS_COOKIE_PREFIX + shortcut.ToLower();
}
