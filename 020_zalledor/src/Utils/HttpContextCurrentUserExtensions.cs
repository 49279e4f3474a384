/*
 * Keeps the current user in the request's Items under a fixed key. A disposable scope can swap in
 * another user and restore the earlier one, or null, when disposed.
 */
using System;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;

namespace zalledor.Utils
{
  /// <summary>
  /// Stores the current user object in the HttpContext items.
  /// </summary>
  internal static class HttpContextCurrentUserExtensions
  {
    public static User GetCurrentUser(this HttpContext context)
    {
      return context.Items["_currentUser"] as User;
    }

    public static User SetCurrentUser(this HttpContext context, User user)
    {
      context.Items["_currentUser"] = user;
      return user;
    }

    public static IDisposable UseCurrentUserContext(this HttpContext context, User user)
    {
      return new CurrentUserContext(context, user);
    }

    /// <summary>
    /// Dispose writes back exactly what the constructor read, so nested scopes restore correctly
    /// only when disposed innermost first.
    /// </summary>
    private class CurrentUserContext : IDisposable
    {
      readonly HttpContext _HttpContext;
      readonly User _OriginalUser;

      public CurrentUserContext(HttpContext httpContext, User user)
      {
        _HttpContext = httpContext;
        _OriginalUser = _HttpContext.GetCurrentUser();
        _HttpContext.SetCurrentUser(user);
      }

      public void Dispose()
      {
        if (_OriginalUser != null)
        {
          _HttpContext.SetCurrentUser(_OriginalUser);
        }
        else
        {
          _HttpContext.SetCurrentUser(null);
        }
      }
    }
  }
}
