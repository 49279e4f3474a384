/*
 * Starts generation for a shortcut mapping. In the testing environment it only marks the prototype
 * as generated. When an external generator host is configured and allowed, it posts a form to that
 * host and returns the HTML body. Otherwise it starts the generator process locally and returns
 * null. Whether the on-demand path applies is decided once per request, and that decision selects
 * the URL path, the client timeout, the on-demand flag and whether the security token goes into
 * the form. DebugLaunch streams a local run's output into an HTTP response.
 */
using System.Net.Http.Json;
using zalledor.Extensions;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace zalledor.Utils
{
    public class GeneratorLauncher
    {
        private readonly IWebHostEnvironment _HostingEnvironment;
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Files whose version is at or above RP9's revision can use the on-demand generator.
        /// </summary>
        public static readonly int MIN_ONDEMAND_VERSION = AxVersion.RP9.Revision;

        public GeneratorLauncher(IWebHostEnvironment hostingEnvironment, IHttpClientFactory httpClientFactory)
        {
            _HostingEnvironment = hostingEnvironment;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// The result is the configured host plus the path, so host H with on-demand allowed gives
        /// "H/generator/generate".
        /// </summary>
        public string GetGeneratorUrl(bool allowOnDemand)
        {
            return AxConfig.Current.GeneratorHost + GetGeneratorPath(allowOnDemand);
        }

        private static string GetGeneratorPath(bool allowOnDemand)
        {
            // On-demand requests always use the "generator" controller, and the rest use the
            // configured controller.
            string controller = allowOnDemand ? "generator" : AxConfig.Current.GeneratorController;
            return $"/{controller}/generate";
        }

        private bool UseOndemandGenerator(ShortcutKey shortcut, int fileVersion, Guid subinstanceId)
        {
            // All three conditions must hold: the version is high enough, the shortcut allows it,
            // and the subinstance allows it.
            return fileVersion >= MIN_ONDEMAND_VERSION && shortcut.AllowOndemand && OnDemandStatusProvider.SubInstanceAllowsOnDemand(subinstanceId);
        }
        
        /// <summary>
        /// Returns HTML only when an external generator answers with a non-empty body. The testing
        /// path, the local path, an empty body and any failure all return null.
        /// </summary>
        public async Task<string?> Launch(ShortcutKey shortcut, Guid shortcutMappingId, int fileVersion, bool customLogin = false, bool basicLinks = false, bool allowExternalGenerator = true, int revNum = -1, bool forceFullRegen = false, Guid? singlePageId = null)
        {
            // In testing, no generation runs: the prototype is marked generated and no
            // regeneration is in progress. TargetPrototype must be non-null here.
            if (_HostingEnvironment.IsTesting())
            {
                // For testing set flag inditicator that generation hasn't started and mark file as generated
                shortcut.TargetPrototype!.RegenStartTimestamp = null;
                shortcut.TargetPrototype.GenerationTimestamp = DateTime.UtcNow;

                return null;
            }

            // The external path needs both the caller's permission and a configured GeneratorHost.
            // Otherwise generation runs as a local process.
            if (allowExternalGenerator && !string.IsNullOrEmpty(AxConfig.Current.GeneratorHost))
            {
                Log.Info($"Start ForwardGenerateRequest. allowExternalGenerator: {allowExternalGenerator}, shortcut: {shortcut.Shortcut}, shortcutMappingId: {shortcutMappingId}, fileVersion: {fileVersion}, revNum: {revNum}, singlePageId: {singlePageId}");
                var response = await ForwardGenerateRequest(shortcut, shortcutMappingId, fileVersion, customLogin, basicLinks, revNum, forceFullRegen, shortcut.SubInstanceId, singlePageId);
                return response;
            }
            else
            {
                Log.Info($"Start Generator directly. allowExternalGenerator: {allowExternalGenerator}, shortcut: {shortcut.Shortcut}, shortcutMappingId: {shortcutMappingId}, fileVersion: {fileVersion}, revNum: {revNum}, singlePageId: {singlePageId}");
                GeneratorProcessUtil.StartGenerator(_HostingEnvironment.ContentRootPath, shortcutMappingId.ToString(), revNum, basicLinks, forceFullRegen, singlePageId?.ToString(), fileVersion, customLogin);
                return null;
            }
        }

        /// <summary>
        /// Runs the generator for debugging and writes each output chunk into the response as its
        /// own paragraph. Text from the second callback is shown in red. The body is flushed after
        /// every chunk, so the client sees progress as it happens.
        /// </summary>
        public void DebugLaunch(string shortcutMappingId, int? fileVersion, Microsoft.AspNetCore.Http.HttpContext context, string contentRootPath)
        {
            HttpRequest request = context.Request;
            var response = context.Response;
            GeneratorProcessUtil.DebugStartGenerator(shortcutMappingId, fileVersion, async data =>
            {
                await response.WriteAsync("<p>");
                await response.WriteAsync(data);
                await response.WriteAsync("</p>");
                await response.Body.FlushAsync();
            }, async data =>
            {
                await response.WriteAsync("<p style=\"color:red\">");
                await response.WriteAsync(data);
                await response.WriteAsync("</p>");
                await response.Body.FlushAsync();
            }, contentRootPath);
        }

        private async Task<string?> ForwardGenerateRequest(ShortcutKey shortcut, Guid shortcutMappingId, int fileVersion, bool customLogin, bool basicLinks, int revNum, bool forceFullRegen, Guid subinstanceId, Guid? singlePageId = null)
        {
            string? retVal = null;
            try
            {
                bool allowOnDemand = UseOndemandGenerator(shortcut, fileVersion, subinstanceId);
                var generatorUrl = GetGeneratorUrl(allowOnDemand);
                var httpClient = _httpClientFactory.CreateClient();
                var request = new HttpRequestMessage(HttpMethod.Post, generatorUrl);

                if(allowOnDemand)
                {
                    // The timeout in seconds is the configured value times 10, divided by 1000
                    // with integer division: 30000 gives 300 seconds.
                    httpClient.Timeout = new TimeSpan(0, 0, AxConfig.Current.SinglePageRequestTimeout * 10 / 1000);
                }

                // Forward token and on Demand flag to generator
                request.AddSecurityToken();
                request.AddOnDemandFlag(allowOnDemand);
                request.AddAwsRegion();
                // The revision header is sent only when fileVersion is above RP10_TEST's revision,
                // or strictly between the RP10 and RP9_TEST revisions.
                if(fileVersion > AxVersion.RP10_TEST.Revision || (fileVersion > AxVersion.RP10.Revision && fileVersion < AxVersion.RP9_TEST.Revision))
                {
                    request.Headers.Add(Infrastructure.HeaderNames.RPVersionRevision, fileVersion.ToString());
                }

                Dictionary<string, string?> formData = new()
                {
                    {"shortcutMappingId" ,shortcutMappingId.ToString() },
                    {"fileVersion",fileVersion.ToString()},
                    {"customLogin",customLogin.ToString() },
                    {"basicLinks",basicLinks.ToString() },
                    {"revNum",revNum.ToString() },
                    {"forceFullRegen",forceFullRegen.ToString() }
                };
                // The configured token goes into the form only on the non-on-demand path. Both
                // paths still pass through AddSecurityToken above.
                if (!allowOnDemand)
                {
                    formData.Add("securityToken", AxConfig.Current.SecurityToken);
                }
                if (singlePageId != null)
                {
                    formData.Add("singlePageId", singlePageId.Value.ToString());
                }

                Log.Info($"Start ForwardGenerateRequest. allowOnDemand: {allowOnDemand}, generatorUrl: {generatorUrl}");

                request.Content = new FormUrlEncodedContent(formData);
                
                // Send the request to generator
                
                using (var result = await httpClient.SendAsync(request))
                {
                    // A non-success status throws here. The catch below turns that into a null
                    // result and a failure metric.
                    result.EnsureSuccessStatusCode();
                    var html = await result.Content.ReadAsStringAsync();
                    // Need something to make sure we did not just get an empty redirect
                    if (html.Length > 0)
                    {
                        retVal = html;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is logged and counted, and then null is returned, the same result
                // as an empty response.
                Log.Error("ForwardGenerateRequest failed", e);
                await LogGenerateForwardFail();
            }
            return retVal;
        }

        /// <summary>
        /// The metric name depends on the metadata flag. This file's only call uses the default,
        /// which records GenerateForwardFailed.
        /// </summary>
        private async Task LogGenerateForwardFail(bool metadata = false) =>
            await Metrics.LogMetricAsync("AxShare/Generator",
                            metadata ? "GenerateMetadataForwardFailed" : "GenerateForwardFailed",
                            "Count",
                            1
                        );
    }
}
