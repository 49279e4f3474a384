/*
 * Gives SignalR requests a user principal before they reach the hub. It checks regular user
 * authentication first; if that fails, it reads a viewer token from the access_token query value.
 * When either makes the authentication valid, it sets a principal whose name-identifier claim is
 * the user GUID.
 */
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using zalledor.Authentication;

namespace zalledor.Middleware;

public class SignalRAuthenticationMiddleware 
{
    private readonly RequestDelegate _Next;
  
    public SignalRAuthenticationMiddleware(RequestDelegate next)
    {
        _Next = next;
    }
    
    public async Task InvokeAsync(HttpContext context)
    {
        PrepareSignalRRequest(context);
        await _Next.Invoke(context);
    }

    static void PrepareSignalRRequest(HttpContext context)
    {
        // The DI scope created here is disposed when this method ends. A scoped UserAuthentication
        // resolved from it is separate from the request's own instance, and only the principal
        // outlives it.
        using var scope = context.RequestServices.CreateScope();
        var userAuthentication = scope.ServiceProvider.GetRequiredService<UserAuthentication>();

        //first try user auth
        if (!userAuthentication.Valid)
        {
            //then try viewer auth

            StringValues tokenParam = context.Request.Query["access_token"];

            if (string.IsNullOrEmpty(tokenParam))
                return;


            string viewerToken = ViewerAuthentication.ParseVtkParam(tokenParam.ToString(), context).Item2;

            if (string.IsNullOrEmpty(viewerToken))
                return;

            userAuthentication.SetAuthParams(viewerToken);
        }

        if (userAuthentication.Valid)
        {
            var userGuid = userAuthentication.UserGuid!.Value;
            // SignalR's default user id provider reads the name-identifier claim, so this GUID
            // becomes the connection's user id.
            var claims = new List<Claim>()
            {
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", userGuid.ToString())
            };

            var identity = new ClaimsIdentity(claims, "SignalRHub");
            var principal = new ClaimsPrincipal(identity);
            context.Request.HttpContext.User = principal;
        }
    }
}
