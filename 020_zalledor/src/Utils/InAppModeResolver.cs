using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace zalledor.Utils
{
  public static class InAppModeResolver
  {
    public const string IN_APP_MODE_KEY = "iam";

    public static bool ResolveInAppMode(this HttpContext context)
    {
      var request = context.Request;
      // Only the first "iam" value is used.
      var iamParam = request.Query[IN_APP_MODE_KEY].FirstOrDefault();

      if (iamParam != null)
      {
        //give the link 15 seconds before it expires
        int timeoutSeconds = 15;
        // A token that does not decrypt or parse as ticks makes this throw instead of returning
        // false.
        var decrypt = SessionEncryption.SessionDecrypt(context, iamParam);
        var ticksLong = Convert.ToInt64(decrypt);
        var timeFromTicks = new DateTime(ticksLong, DateTimeKind.Utc);
        // The token holds its issue time in UTC ticks, and it is accepted for 15 seconds after
        // that.
        if (DateTime.UtcNow <= timeFromTicks.AddSeconds(timeoutSeconds))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    ///   Creates an encrypted time token so that in-app mode links expire shortly after they are issued.
    /// </summary>
    /// <param name="httpContext"></param>
    public static string GetInAppModeToken(Microsoft.AspNetCore.Http.HttpContext httpContext)
    {
      // The token is the UTC tick count as a string, encrypted with the session key, so it can
      // only be read back through SessionDecrypt.
      var ticks = DateTime.UtcNow.Ticks.ToString();
      return SessionEncryption.SessionEncrypt(httpContext, ticks);
    }
  }
}
