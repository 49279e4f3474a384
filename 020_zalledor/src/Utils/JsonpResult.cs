/*
 * Writes an action's value as JSON with Newtonsoft and the shared SerializerSettings. When the
 * "callback" query parameter holds a name that passes the identifier pattern, the JSON is wrapped
 * in a call to that function; otherwise bare JSON is returned.
 */
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace zalledor.Utils;

public class JsonpResult : JsonResult
{
    /// <summary>
    /// Accepts dotted identifier paths such as "cb" or "app.onData"; names with spaces, brackets or
    /// parentheses fail and fall back to plain JSON.
    /// </summary>
    private static readonly Regex s_callbackNameRegex =
        new(@"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$");

    public JsonpResult(object value)
        : base(value)
    {
    }

    /// <inheritdoc />
    public override async Task ExecuteResultAsync(ActionContext actionContext)
    {
        if (actionContext == null)
        {
            throw new ArgumentNullException("context");
        }

        var response = actionContext.HttpContext.Response;

        response.ContentType = !string.IsNullOrEmpty(ContentType) ? ContentType : "text/javascript";

        // A null value sends only the content type with an empty body.
        if (Value != null)
        {
            var request = actionContext.HttpContext.Request;

            var jsonString = JsonConvert.SerializeObject(Value, JsonFunctions.SerializerSettings);

            var callbackFunctionName = request.Query["callback"].ToString();
            if (!string.IsNullOrEmpty(callbackFunctionName) && s_callbackNameRegex.IsMatch(callbackFunctionName))
            {
                await response.WriteAsync(
                    HtmlEncoder.Default.Encode(callbackFunctionName) + "(" + jsonString + ")");
            }
            else
            {
                await response.WriteAsync(jsonString);
            }
        }
    }
}
