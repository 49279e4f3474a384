/*
 * Issues and reads the visitor token, an encrypted string of the form visitor:userId:ticks kept in
 * a main and a legacy cookie. CreateAndSetToken encrypts a new token and writes both cookies.
 * GetUserId reads the token back from the cookies, or else from the Authorization header. It
 * accepts the token only if it decrypts with the visitor prefix followed by a parsable guid.
 * ExpireToken deletes whichever of the two cookies the request carried. Every member goes through
 * the current HttpContext, so calling one outside a request throws.
 */
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System;
using System.Net;

namespace zalledor.Authentication;

public class VisitorAuthentication
{
    public static string VISITOR_COOKIE_NAME = "visitor_token";
    public static string VISITOR_COOKIE_NAME_LEGACY = "visitor_token_legacy";
    public static string VISITOR_TOKEN_PREFIX = "visitor";

    private readonly IHttpContextAccessor _HttpContextAccessor;
    private readonly SessionCookieOptions _CookieOptions;

    public VisitorAuthentication(IHttpContextAccessor httpContextAccessor, IOptions<SessionCookieOptions> cookieOptions)
    {
        _CookieOptions = cookieOptions.Value;
        _HttpContextAccessor = httpContextAccessor;
    }

    private HttpContext HttpContext => _HttpContextAccessor.HttpContext ?? 
        throw new InvalidOperationException("HttpContext is required for this operation");
    

    public Guid? GetUserId()
    {
        try
        {
            var authToken = GetToken();
            var tokenPlainText = authToken is { } ? SessionEncryption.SessionDecrypt(HttpContext, authToken) : null;
            if (!string.IsNullOrEmpty(tokenPlainText))
            {
                // Example: "visitor:<guid>:<ticks>" yields the guid, and the ticks part is not
                // read here. A string without a colon fails on tokenValues[1], which the catch
                // turns into null.
                var tokenValues = tokenPlainText.Split(":");
                var prefix = tokenValues[0];
                if (!VISITOR_TOKEN_PREFIX.Equals((prefix)))
                {
                    return null;
                }
                var userId = tokenValues[1];
                if (Guid.TryParse(userId, out var returnId))
                {
                    return returnId;
                }
            } 
        }
        catch 
        { 
        }
        return null;
    }

    private string CreateVisitorToken(Guid userId)
    {
        var ticks = DateTime.UtcNow.Ticks;
        var plainText = $"{VISITOR_TOKEN_PREFIX}:{userId}:{ticks}";
        return SessionEncryption.SessionEncrypt(HttpContext, plainText);
    }

    public void SetVisitorToken(string authToken)
    {
        var httpContext = this.HttpContext;
        var httpResponse = httpContext.Response;
        var options = DefaultCookieOptions.GetCookieOptions(httpContext);
        // The cookie outlives the configured stay by one extra day.
        options.Expires = DateTime.UtcNow.Add(_CookieOptions.StayMaxAge).AddDays(1);
        httpResponse.Cookies.Append(VISITOR_COOKIE_NAME, authToken, options);
        // The legacy copy keeps the main cookie's Secure, HttpOnly and expiry but is written with
        // SameSiteMode.Unspecified, so no SameSite attribute is sent.
        httpResponse.Cookies.Append(VISITOR_COOKIE_NAME_LEGACY, authToken, new CookieOptions
        {
            Secure = options.Secure,
            Expires = options.Expires,
            HttpOnly = options.HttpOnly,
            SameSite = SameSiteMode.Unspecified
        });

    }

    public string CreateAndSetToken(User user)
    {
        string token = CreateVisitorToken(user.Id);
        SetVisitorToken(token);

        return token;
    }

    public string? GetToken()
    {
        var request = this.HttpContext.Request;
        if (request.Cookies.TryGetValue(VISITOR_COOKIE_NAME, out var val))
        {
            return val;
        }
        if (request.Cookies.TryGetValue(VISITOR_COOKIE_NAME_LEGACY, out var legacy))
        {
            return legacy;
        }
        // With neither cookie present, the Authorization header value is returned unchanged and no
        // scheme is removed, so GetUserId decrypts exactly that text. A missing header gives null.
        request.Headers.TryGetValue(Microsoft.Net.Http.Headers.HeaderNames.Authorization, out var values);
        return (string?)values;
    }

    public void ExpireToken()
    {
        var ctx = this.HttpContext;
        var httpRequest = ctx.Request;
        var httpResponse = ctx.Response;

        var options = DefaultCookieOptions.GetCookieOptions(ctx);

        // Only cookies sent with the request are overwritten, each with an expiry one day in the
        // past so the browser drops it. The main cookie keeps the default SameSite setting, and
        // the legacy one gets Unspecified.
        if (httpRequest.Cookies.TryGetValue(VISITOR_COOKIE_NAME, out var val))
        {
            httpResponse.Cookies.Append(VISITOR_COOKIE_NAME, val, new CookieOptions
            {
                Secure = options.Secure,
                SameSite = options.SameSite,
                HttpOnly = options.HttpOnly,
                Expires = DateTime.UtcNow.AddDays(-1)
            });
        }
        if (httpRequest.Cookies.TryGetValue(VISITOR_COOKIE_NAME_LEGACY, out var legacyVal))
        {
            httpResponse.Cookies.Append(VISITOR_COOKIE_NAME_LEGACY, legacyVal, new CookieOptions
            {
                Secure = options.Secure,
                HttpOnly = options.HttpOnly,
                Expires = DateTime.UtcNow.AddDays(-1),
                SameSite = SameSiteMode.Unspecified
            });
        }
    }

}
