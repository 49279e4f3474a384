/*
 * A reCAPTCHA check that runs as a resource filter before model binding and the action. Requests
 * from a subinstance, or made while either key is unconfigured, pass straight through. Otherwise
 * the form's recaptchaToken is verified with Google's siteverify service, and the pipeline
 * continues only if the response reports success. Every failure case ends the request with the
 * same JSON failure message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ValdeRo.Config;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValdeRo.Shared.Models;

namespace zalledor.Utils
{
    public class GoogleReCaptchaAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// TypeFilterAttribute builds the implementation through dependency injection, which is how
        /// IHttpClientFactory is supplied.
        /// </summary>
        public GoogleReCaptchaAttribute() : base(typeof(GoogleReCaptchaAttributeImpl)) { }

        private class GoogleReCaptchaAttributeImpl : Attribute, IAsyncResourceFilter
        {
            private readonly IHttpClientFactory _httpClientFactory;

            public GoogleReCaptchaAttributeImpl(IHttpClientFactory httpClientFactory)
            {
                _httpClientFactory = httpClientFactory;
            }

            public async Task OnResourceExecutionAsync(
                ResourceExecutingContext context,
                ResourceExecutionDelegate next)
            {
                string secretKey = AxConfig.Current.GoogleReCaptchaSecret;
                string siteKey = AxConfig.Current.GoogleReCaptchaSiteKey;

                //if the request comes from a subinstance or there are no keys configured, skip verification.
                if (HostUrlFunctions.IsSubInstance(context.HttpContext) ||
                    string.IsNullOrEmpty(secretKey) ||
                    string.IsNullOrEmpty(siteKey))
                {
                    await next();
                    return;
                }

                var request = context.HttpContext.Request;

                // The request must carry form content, because ReadFormAsync throws for other
                // content types.
                var form = await request.ReadFormAsync();
                form.TryGetValue("recaptchaToken", out var recaptchaToken);
                var errorMessage = "Google reCaptcha error occurred";

                // Exactly one token value is required. A missing or repeated field is treated as a
                // failure without calling Google.
                if (recaptchaToken.Count == 1)
                {
                    var token = recaptchaToken[0];
                    var httpClient = _httpClientFactory.CreateClient();
                    // Only the secret goes to the verification call. The site key is checked above
                    // for presence but never sent.
                    var captchaResponseJson = await httpClient.GetStringAsync($"https://www.google.com/recaptcha/api/siteverify?secret={secretKey}&response={token}");
                    var captchaResponse = JsonConvert.DeserializeObject<JObject>(captchaResponseJson);
                    bool? captchaSuccess = captchaResponse!["success"].Value<bool?>();

                    // A success value that is null or false both count as failure.
                    if (captchaSuccess != null && captchaSuccess.Value)
                    {
                        await next();
                    }
                    else
                    {
                        // Setting a result without calling next short-circuits the pipeline, so
                        // the action never runs.
                        context.Result = new JsonResult(ResponseObject.FailWithMessage(errorMessage));
                    }
                }
                else
                {
                    context.Result = new JsonResult(ResponseObject.FailWithMessage(errorMessage));
                }
            }
        }
    }
}
