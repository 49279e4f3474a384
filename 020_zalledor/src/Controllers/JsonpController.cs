/*
 * Lets derived controllers answer with plain JSON or JSONP; the Jsonp overloads all funnel into
 * the virtual three-argument one, and JsonOrJsonp picks the format per request.
 */
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using System.Text;
namespace zalledor.Controllers;

public abstract class JsonpController : BaseController
{
    protected internal JsonpResult Jsonp(object data)
    {
        return this.Jsonp(data, (string)null);
    }

    protected internal JsonpResult Jsonp(object data, string contentType)
    {
        return this.Jsonp(data, contentType, (Encoding)null);
    }

    /// <summary>
    /// Overriding this overload changes the result of every Jsonp call, since the shorter overloads
    /// delegate here.
    /// </summary>
    protected internal virtual JsonpResult Jsonp(
      object data,
      string contentType,
      Encoding contentEncoding)
    {
      return new JsonpResult(data)
      {
        ContentType = contentType
      };
    }

    protected ActionResult JsonOrJsonp<T>(T response)
    {
      // Requests not recognised as JSONP get ordinary JSON.
      if (!this.Request.IsJsonp())
      {
        return this.Json(response);
      }
      return this.Jsonp(response);
    }
}
