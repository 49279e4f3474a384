/*
 * Wraps each request in a database session and turns unhandled exceptions into a logged error
 * response that carries an id. Initialize finds the AWS region in cloud production and caches it
 * in a static field. InvokeAsync sends that region in an x-region header and commits the session
 * after the downstream pipeline succeeds. On failure it rolls back, unless the database is not
 * ready, and then handles the exception.
 */
using System;
using System.Text;
using ValdeRo.Config;
using Microsoft.AspNetCore.Http;
using ValdeRo.Utility;
using zalledor.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;

namespace zalledor.Middleware;

public class RequestMiddleware
{
    public const string ResponseFailItemName = "RESPONSE_FAILED";
    private readonly RequestDelegate _Next;
    /// <summary>
    /// Null means the region has not been looked up yet; an empty string means the lookup ran and
    /// found nothing, so no header is sent.
    /// </summary>
    private static string _AwsRegionName;

    public RequestMiddleware(RequestDelegate next)
    {
        _Next = next;
    }

    
    public static async Task Initialize(IWebHostEnvironment env)
    {
        if (!AxConfig.ON_PREM && env.IsProduction())
        {
            if (_AwsRegionName == null)
            {
                try
                {
                    using var httpClient = new System.Net.Http.HttpClient();
                    // Inside a container the region comes from the ECS task metadata, inside the
                    // task ARN; otherwise the instance metadata service supplies the availability
                    // zone.
                    if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
                    {
                        var url = Environment.GetEnvironmentVariable("ECS_CONTAINER_METADATA_URI");
                        if (string.IsNullOrEmpty(url))
                        {
                            url = "http://169.254.170.2/v2/metadata";
                        }
                        else
                        {
                            // When the base URI is set, the task document sits under its /task
                            // path; the fallback is the v2 metadata endpoint.
                            url += "/task";
                        }
                        Console.WriteLine($"esc metadata uri:{url}");
                        string s = await httpClient.GetStringAsync(url);
                        // Spaces are stripped so the pattern matches compact and spaced JSON
                        // alike. For "arn:aws:ecs:us-west-2:123:task/..." the group captures
                        // "us-west-2".
                        var text = s.Replace(" ", "");
                        var regex = new System.Text.RegularExpressions.Regex("\"TaskARN\":\"arn:aws:ecs:([a-z0-9\\-]+):\\d+:task/");
                        var match = regex.Match(text);

                        if (match.Success)
                        {
                            _AwsRegionName = match.Groups[1].Value; // e.g. "us-west-2"
                        }
                    }
                    else
                    {
                        var s = await httpClient.GetStringAsync("http://169.254.169.254/latest/meta-data/placement/availability-zone");
                        // Drops the zone letter, so "us-west-2a" becomes "us-west-2". An empty
                        // response would make Substring throw, and the catch below logs that.
                        _AwsRegionName = s.Substring(0, s.Length - 1);
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine("UpdateAwsRegionName Exception: " + ex);
                }

                // Any failure leaves the field empty rather than null, so a repeated Initialize
                // call does not query the metadata again.
                if (_AwsRegionName == null)
                    _AwsRegionName = "";

                Console.WriteLine("AwsRegionName : " + _AwsRegionName);
            }
        }
    }

    public async Task InvokeAsync(HttpContext context, DbSessionManager dbSessionManager)
    {
        try
        {
            if (!String.IsNullOrEmpty(_AwsRegionName))
                context.Response.Headers["x-region"] = _AwsRegionName;
            
            // Commit runs only after the whole downstream pipeline finishes without throwing. If
            // Commit itself throws, control moves to the catch and the fail item is not removed.
            await _Next(context);
            dbSessionManager.Commit();
            context.Items.Remove(ResponseFailItemName);
        }
        catch (Exception exception)
        {
            //if DB failed try not to rollback session or cache
            if (!AxConfig.Current.IsDbReady)
            {
                await HandleExceptionAsync(context, exception);
                return;
            }

            // Rollback transaction
            try
            {
                // A failed rollback is only logged, so the original exception is still handled
                // below.
                dbSessionManager.Rollback();
            }
            catch (Exception e)
            {
                ValdeRo.Utility.Log.Error("Exception during session rollback", e);
            }

            // Handle the exception
            await HandleExceptionAsync(context, exception);
        }
    }

    private async Task HandleExceptionAsync(HttpContext context, Exception ex)
    {
        // A request-path validation message gets a redirect to the configured host instead of an
        // error page. Response.Clear throws if the response has already started.
        if (ex != null && ex.Message.Contains("potentially dangerous request.path value", StringComparison.OrdinalIgnoreCase))
        {
            // Redirect to the host url
            context.Response.Clear();
            context.Response.Redirect(AxConfig.Current.AxShareHostUrl);
            return;
        }

        // Exceptions whose message mentions "not found on controller" are dropped with no error
        // response written.
        if (ex != null && !ex.Message.Contains("not found on controller", StringComparison.OrdinalIgnoreCase))
        {
            await HandleExceptionReleaseAsync(context, ex);
        }
    }



    private Task HandleExceptionDebugAsync(HttpContext context, Exception ex)
    {
        Guid exceptionId = Guid.NewGuid();

        Log.LogExceptionWithId(exceptionId, ex);

        return Task.CompletedTask;
    }

    private async Task HandleExceptionReleaseAsync(HttpContext context, Exception ex)
    {
        Guid exceptionId = Guid.NewGuid();

        Log.LogExceptionWithId(exceptionId, ex);

        context.Response.Clear();
        context.Response.StatusCode = 500;
        context.Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = "Internal Server Error";
        // The same id goes to the log, the X-Exception-Id header and the response body, so a user
        // report can be matched to the log entry.
        context.Response.Headers.Append("X-Exception-Id", exceptionId.ToString());
        var responseBody = GetFriendlyErrorMessage(exceptionId);

        await context.Response.WriteAsync(responseBody);
    }

    private bool ShowExceptionDetails()
    {
        return AxConfig.ON_PREM && OnPremConfiguration.Current != null && OnPremConfiguration.Current.ShowExceptionDetails;
    }

    private string GetFriendlyErrorMessage(Guid exceptionId)
    {
        return $"An error occurred while processing your request. Please contact support@vendor.example and reference error code {exceptionId.ToString()}";
    }

    private string GetExceptionDetails(Guid exceptionId, Exception ex)
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("<html lang=\"en\"><body>\r\n");
        stringBuilder.Append(
            "<h3>An error occurred while processing your request. Please contact support@vendor.example and reference following information:</h3>");
        stringBuilder.Append($"<div><b>Exception Id:</b> {exceptionId.ToString()}</div>\r\n");
        stringBuilder.Append($"<div><b>Message:</b> {ex.Message}</div>\r\n");
        stringBuilder.Append($"<div><b>Status Code:</b> 500</div>\r\n");
        stringBuilder.Append($"<div><b>StackTrace:</b> {ex.StackTrace}</div>\r\n");
        stringBuilder.Append("</body></html>\r\n");
        return stringBuilder.ToString();
    }
}
