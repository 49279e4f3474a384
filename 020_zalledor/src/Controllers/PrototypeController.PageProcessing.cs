/*
 * Builds and serves the pages, bundle items and resource files of a hosted prototype. Content is
 * read from S3 buckets or the web root, either directly or by an HTTP fetch through another host,
 * and timing and routing headers are added to the response. HTML pages then pass through
 * string-insertion helpers that place scripts, styles, plugins, meta tags and profiler output at
 * positions found by searching for tags such as <head>, </head>, <title> and </body>. Each helper
 * takes the HTML and returns a new string, so the caller must thread the output of one into the
 * next. Resource handlers choose the bucket and key from the deployment mode, and turn any failure
 * into the prototype's 404 page.
 */
using System.Data;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using ValdeRo.Config;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using zalledor.Services;
using zalledor.Utils;
using JWT;
using JWT.Serializers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using StackExchange.Profiling;
using Quaratia.Atlassian.Connect;

namespace zalledor.Controllers
{
	using SlimPpi = Services.SlimPpi;

	public partial class PrototypeController : JsonpController
	{
		/// <summary>
		/// Returns one bundle item as a MemoryStream. If shouldProxyRequest is false, the item is
		/// read from the content bucket: the whole object for info files, otherwise only the byte
		/// range given by offset and length. If it is true, the same item is fetched over HTTP from
		/// another host's /gbf/ endpoint. isProxiedRequest suppresses the direct-read timing
		/// header.
		/// </summary>
		public async Task<MemoryStream> GetBundleItemAsync(bool isInfoFile, string s3key, long offset, long length, Prototype prototype, bool isProxiedRequest = false, bool shouldProxyRequest = false, bool waitForContent = true)
		{
			var sw = new Stopwatch();
			sw.Start();

			if (!shouldProxyRequest)
			{
				MemoryStream ms;
				// Info files ignore offset and length; only the stream part of the returned tuple
				// is kept.
				if (isInfoFile)
					ms = (await ValdeRo.Config.AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ContentBucket, s3key, false)).Item1;
				else
					ms = await ValdeRo.Config.AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ContentBucket, s3key, offset, length);

				sw.Stop();
				if (!isProxiedRequest)
					Response.Headers["x-bundlesxtime"] = sw.Elapsed.TotalMilliseconds.ToString();
				return ms;
			}

			// we need to proxy the request to our public hosts since there we don't have an express limit between the end-user browser and our s3 bucket
			Response.Headers["x-region"] += "-s3bundleproxy";

			// Single-page prototypes change both the target host of info files and the client
			// timeout below.
			var singlePage = prototype.GenType == Prototype.GenerationType.SinglePage;
			// Info files for single-page (SinglePage) prototypes go to the secure main host.
			// Everything else goes to the static content host.
			var mainHost = isInfoFile
				&& singlePage
				? AxConfig.Current.AxShareHostSecureUrl
				: HostUrlFunctions.GetStaticContentUrl(HttpContext);
			var url = HttpContext.NormalizeUrl($"{mainHost}/gbf/{s3key}");
			var urlParams = new Dictionary<string, string>
			{
				{ "token", PrototypeUtil.GenerateToken(s3key) },
				{ "offset", offset.ToString() },
				{ "length", length.ToString() },
				{ "ondemand", (prototype.GenType == Prototype.GenerationType.SinglePage).ToString() },
				{ "waitForContent", waitForContent.ToString() },
			};
			// The token is generated from the key, so the receiving endpoint can check the request
			// without other credentials.
			url = QueryHelpers.AddQueryString(url, urlParams);

			var httpClient = _HttpClientFactory.CreateClient();
			if (singlePage)
			{
				// The configured timeout is in milliseconds: 4000 ms is added and the sum divided
				// by 1000 with integer division. For example, 30000 gives 34000 / 1000 = 34
				// seconds, and 30500 gives 34500 / 1000 = 34 seconds as well.
				httpClient.Timeout = new TimeSpan(0, 0, (AxConfig.Current.SinglePageRequestTimeout + 4000) / 1000);
			}
			var stream = new MemoryStream();

			// The whole remote response is buffered into memory and then rewound to position 0, so
			// callers can read it from the start.
			var responseStream = await httpClient.GetStreamAsync(url);
			await responseStream.CopyToAsync(stream);
			stream.Seek(0, SeekOrigin.Begin);

			sw.Stop();
			Response.Headers["x-bundlepxtime"] = sw.Elapsed.TotalMilliseconds.ToString();

			return stream;
		}

		/// <summary>
		/// Returns a text object from the content bucket by one of three routes. When the
		/// CloudFront cache is enabled, it is tried first, and a failure is only logged before
		/// falling through. Next, the object is downloaded directly, but only when proxying is off
		/// for the prototype and it was generated after a fixed cutoff. In every other case it is
		/// fetched through the edge-cached URL, with no catch, so errors reach the caller.
		/// </summary>
		private async Task<string> GetS3ContentBucketContentAsync(string s3Key, ShortcutKey shortcutKey, Prototype prototypeToShow)
		{
			var sw = new Stopwatch();

			// Both the edge route and the final fallback add "-s3proxy" to x-region, so the header
			// can carry that suffix twice when the first attempt fails.
			if (AxConfig.Current.UseCloudfrontPrototypeCache)
			{
				try
				{
					Response.Headers["x-region"] += "-s3proxy";

					var url = GetHostedUrl(shortcutKey.Shortcut, ProcessedUrlType.PublicEdgeCached, "s3/ContentBucket/" + s3Key);
					var client = _HttpClientFactory.CreateClient();
					var response = await client.GetAsync(url);
					response.EnsureSuccessStatusCode();
					var content = await response.Content.ReadAsStringAsync();

					sw.Stop();
					Response.Headers["x-pxtime"] = sw.Elapsed.TotalMilliseconds.ToString();

					return content;
				}
				catch (Exception ex)
				{
					Log.Error("Failed to get S3 content from CloudFront!", ex);
				}
			}

			// Only prototypes generated after the cutoff are eligible for the direct download;
			// older ones always take the proxied route below.
			var shouldPulForOnlyNewerGbfS = prototypeToShow.GenerationTimestamp.Value > new DateTime(2016, 7, 1);
			sw.Restart();
			if (!ShouldProxyRequests(prototypeToShow)
				&& shouldPulForOnlyNewerGbfS)
			{
				var content = await DownloadFileContent(AxConfig.Current.S3ContentBucket, s3Key, prototypeToShow);

				sw.Stop();
				Response.Headers["x-sxtime"] = sw.Elapsed.TotalMilliseconds.ToString();

				return content;
			}

			Response.Headers["x-region"] += "-s3proxy";
			var url1 = GetHostedUrl(shortcutKey.Shortcut, ProcessedUrlType.PublicEdgeCached, "s3/ContentBucket/" + s3Key);
			var client1 = _HttpClientFactory.CreateClient();
			var content1 = await client1.GetStringAsync(url1);

			sw.Stop();
			Response.Headers["x-pxtime"] = sw.Elapsed.TotalMilliseconds.ToString();

			return content1;
		}

		/// <summary>
		/// Inserts a script tag for each JS asset and then a stylesheet link for each CSS asset, in
		/// provider order, just before the first &lt;/body&gt;. Each URL is resolved for the
		/// shortcut as an app static resource.
		/// </summary>
		private string AddAppStaticAssets(PrototypeStaticAssetsProvider assetsProvider, string html, ShortcutKey shortcut)
		{
			var index = html.IndexOf("</body>", StringComparison.OrdinalIgnoreCase);

			string staticFilesHtml = string.Empty;
			foreach (var js in assetsProvider.Assets.JS)
			{
				var url = GetHostedUrl(shortcut.Shortcut, ProcessedUrlType.AppStaticResource, js);
				staticFilesHtml += $"<script src='{url}'></script>";
			}
			foreach (var css in assetsProvider.Assets.CSS)
			{
				var url = GetHostedUrl(shortcut.Shortcut, ProcessedUrlType.AppStaticResource, css);
				staticFilesHtml += $"<link href='{url}' rel='stylesheet'>";
			}

			return html.Insert(index, staticFilesHtml);
		}

		/// <summary>
		/// Appends the MiniProfiler includes before the last &lt;/body&gt;. The HTML is returned
		/// unchanged when no profiler is active, its output is empty, or there is no &lt;/body&gt;.
		/// </summary>
		private string AddMiniProfiler(string html)
		{
			var htmlString = MiniProfiler.Current?.RenderIncludes(HttpContext);
			if (htmlString is null || string.IsNullOrEmpty(htmlString.Value))
			{
				return html;
			}

			int insertAt = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
			if (insertAt == -1)
			{
				return html;
			}

			return html.Insert(insertAt, htmlString.Value);
		}

		/// <summary>
		/// Rewrites three exact Google Fonts link tags to the local /fonts/fonts.css stylesheet.
		/// Matching is by exact string, so a tag differing in quotes, spacing or attribute order is
		/// left unchanged.
		/// </summary>
		private static string ReplaceGoogleFontCSS(string delimitedHtml)
		{
			delimitedHtml = delimitedHtml.Replace("<link href='https://fonts.googleapis.com/css?family=Source+Sans+Pro:400,600' rel='stylesheet'>",
												  "<link href='/fonts/fonts.css' rel='stylesheet'>");

			delimitedHtml = delimitedHtml.Replace("<link href='https://fonts.googleapis.com/css2?family=Inter:wght@100..900&display=swap' rel='stylesheet'>",
												  "<link href='/fonts/fonts.css' rel='stylesheet'>");

			delimitedHtml = delimitedHtml.Replace("<link href='https://fonts.googleapis.com/css2?family=Noto+Color+Emoji&display=swap' rel='stylesheet'>",
												  "<link href='/fonts/fonts.css' rel='stylesheet'>");

			return delimitedHtml;
		}

		/// <summary>
		/// Adds a script block that sets global host and account-service URL variables for the
		/// current request. It is placed just before the first script in &lt;head&gt;, so these
		/// globals exist before any page script runs. LoadSubInstance is called with the shortcut
		/// before the URL helpers are read.
		/// </summary>
		private string AddJsHeader(ShortcutKey shortcutKey, string delimitedHtml)
		{
			var index = GetIndexToInsertJsHeader(delimitedHtml);

			LoadSubInstance(shortcutKey);

			var headerJs = $@"<script type=""text/javascript"">
        AXSHARE_HOST_URL = '{HostUrlFunctions.GetCurrentAxShareHostUrl(HttpContext)}';
        AXSHARE_HOST_SECURE_URL = '{HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext)}';
        ACCOUNT_SERVICE_URL = '{HostUrlFunctions.GetCurrentAccountServiceUrl(HttpContext)}';
        ACCOUNT_SERVICE_SECURE_URL = '{HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext)}';
        ON_PREM_LDAP_ENABLED = '{(AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled).ToString().ToLower()}';
        AXSHARE_CLIENT_URL = '{HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext)}'
</script>";

			return delimitedHtml.Insert(index, headerJs);
		}

		/// <summary>
		/// Adds the banner script and stylesheet at the same position as AddJsHeader, ahead of the
		/// head's first script.
		/// </summary>
		private static string AddExternalLinkPopUpJs(string delimitedHtml)
		{
			var index = GetIndexToInsertJsHeader(delimitedHtml);
			var headerJs = new StringBuilder();
			headerJs.Append(@"  <script src=""/Scripts/plugins/phishingBanner/axPhishingBanner.js""></script>
  <link href=""/Scripts/plugins/phishingBanner/axPhishingBanner.css"" type=""text/css"" rel=""stylesheet"">");
			delimitedHtml = delimitedHtml.Insert(index, headerJs.ToString());
			return delimitedHtml;
		}

		/// <summary>
		/// Returns the index of the first &lt;script inside the head, searching only between
		/// &lt;head&gt; and &lt;/head&gt;, or the index of &lt;/head&gt; when the head has no
		/// script. Inserting at that index puts content before every existing head script.
		/// </summary>
		private static int GetIndexToInsertJsHeader(string delimitedHtml)
		{
			int headIndex = delimitedHtml.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
			int headEndIndex = delimitedHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);

			// Find the 1st script in the head
			int scriptInHeadIndex = delimitedHtml.IndexOf("<script", headIndex, headEndIndex - headIndex, StringComparison.OrdinalIgnoreCase);
			var index = scriptInHeadIndex != -1 ? scriptInHeadIndex : headEndIndex;
			return index;
		}

		/// <summary>
		/// Replaces the START_PRE_JS marker with script tags for the six listed player scripts, in
		/// list order and separated by CRLF. The paths are relative, so they resolve against the
		/// page's own URL. HTML without the marker is returned unchanged.
		/// </summary>
		private static string SubstituteStartPreJs(string delimitedHtml)
		{
			var scriptLocations = new List<string>
			{
				"resources/scripts/jquery-3.7.1.min.js",
				"resources/scripts/quaratia/jquery.nicescroll.min.js",
				"resources/scripts/axutils.js",
				"resources/scripts/messagecenter.js",
				"resources/scripts/player/axplayer.js",
				"resources/scripts/player/init.js",
			};

			var newScripts = scriptLocations.Select(p => $"<script type='text/javascript' src='{p}'></script>");

			var scriptsString = string.Join("\r\n", newScripts);

			return delimitedHtml.Replace("<!-- START_PRE_JS -->", scriptsString);
		}

		/// <summary>
		/// Injects plugin content for the prototype package; nothing is done when the package info
		/// is null. Non-regular shortcuts without a pretty URL first get built-in script plugins,
		/// and the login type also gets account URL globals, a dialog, a hashing script, account
		/// scripts and a login script chosen by isPre70. Configured database plugins are added when
		/// plugins are enabled.
		/// </summary>
		private string ProcessPlugins(string delimitedHtml, SlimPpi currProtoPkgInfo, bool isPre70, ShortcutType shortcutType)
		{
			if (currProtoPkgInfo != null)
			{
				var matchingPlugins = new List<Plugin>();

				if (shortcutType != ShortcutType.Regular
					&& currProtoPkgInfo.PrettyUrl == "")
				{
					var scriptsForInjection = new List<string> { "/Scripts/axshareUtils.js" };
					if (shortcutType == ShortcutType.AxshareLogin)
					{
						matchingPlugins.Add(new Plugin
						{
							Content = $@"  <script type='text/javascript'>
        ACCOUNT_SERVICE_URL = '{HostUrlFunctions.GetCurrentAccountServiceUrl(HttpContext)}';
        ACCOUNT_SERVICE_SECURE_URL = '{HostUrlFunctions.GetCurrentAccountServiceSecureUrl(HttpContext)}';
    </script>"
						});
						scriptsForInjection.Add("/Scripts/jquery.axDialog.js");
						scriptsForInjection.Add("/Scripts/sha512-min.js");
						scriptsForInjection.Add(HostUrlFunctions.GetCurrentAccountServiceSecureUrl(Request.HttpContext) + "/Scripts/axAccount.js");

						scriptsForInjection.Add(isPre70
													? "/Scripts/custom_AxshareLogin_a.js"
													: "/Scripts/custom_AxshareLogin7_a.js");
					}

					foreach (var script in scriptsForInjection)
					{
						matchingPlugins.Add(new Plugin
						{
							Content = $@"<SCRIPT type='text/javascript' src='{script}'></SCRIPT>",
							Location = Plugin.PluginLocation.Head,
						});
					}
				}

				if (AxConfig.Current.EnablePlugins)
				{
					matchingPlugins.AddRange(ShortcutPluginMapping
												 .GetForProtoPkgInfo(currProtoPkgInfo.Id, currProtoPkgInfo.ShortcutId, _DbSessionManager.Current())
												 .Select(spm => spm.Plugin));
				}

				// Plugins are inserted one at a time, in list order. Head plugins go before the
				// first </head>, body plugins before the last </body>, and element plugins at the
				// index from ProcessElementPlugin. A plugin with any other location, or with no
				// index found (-1), is skipped.
				foreach (var plugin in matchingPlugins)
				{
					var pluginInjectionContent = plugin.Content + "\r\n";

					int insertAtIdx = -1;
					if (plugin.Location == Plugin.PluginLocation.Head)
					{
						insertAtIdx = delimitedHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
					}
					else if (plugin.Location == Plugin.PluginLocation.Body)
					{
						insertAtIdx = delimitedHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
					}
					else if (plugin.Location == Plugin.PluginLocation.Element)
					{
						insertAtIdx = ProcessElementPlugin(delimitedHtml, plugin, isPre70);
					}
					else
					{
						continue;
					}

					if (insertAtIdx != -1)
					{
						delimitedHtml = delimitedHtml.Insert(insertAtIdx, pluginInjectionContent);
					}
				}
			}

			return delimitedHtml;
		}

		/// <summary>
		/// Finds the insertion point for an element plugin: the closing &lt;/div&gt; of the first
		/// state panel of the component whose data-label matches. Content inserted there becomes
		/// the panel's last child. The component id is read from the nearest id=" before the label.
		/// The panel id is "pd0" + id for pre-7.0 output, otherwise id + "_state0". Returns -1 when
		/// the label or panel is missing.
		/// </summary>
		private static int ProcessElementPlugin(string delimitedHtml, Plugin plugin, bool isPre70)
		{
			var labelIdx = delimitedHtml.IndexOf("data-label=\"" + plugin.LocationElementLabel + "\"", StringComparison.OrdinalIgnoreCase);
			if (labelIdx == -1) return -1;
			var idStartIdx = delimitedHtml.LastIndexOf("id=\"", labelIdx, StringComparison.OrdinalIgnoreCase) + 4;
			var idStopIdx = delimitedHtml.IndexOf('"', idStartIdx);

			var compId = delimitedHtml.Substring(idStartIdx, idStopIdx - idStartIdx);
			var statePanelId = isPre70 ? "pd0" + compId : compId + "_state0";
			var statePanelIdx = delimitedHtml.IndexOf("id=\"" + statePanelId + "\"", StringComparison.OrdinalIgnoreCase);
			if (statePanelIdx == -1) return -1;

			// From the label onward, <div and </div> tags are consumed in document order. A
			// missing next <div becomes int.MaxValue, so only closing tags remain to be consumed.
			var openDivIdx = delimitedHtml.IndexOf("<div", labelIdx, StringComparison.OrdinalIgnoreCase);
			if (openDivIdx == -1) openDivIdx = int.MaxValue;
			var closeDivIdx = delimitedHtml.IndexOf("</div>", labelIdx, StringComparison.OrdinalIgnoreCase);

			// depthMeasurementActive holds the sentinel until the panel's opening tag is consumed,
			// and from then on counts nesting inside the panel.
			var depthMeasurementActive = UNINITIALIZED_COUNT;
			var netDepth = 0;

			while (true)
			{
				if (openDivIdx < closeDivIdx)
				{
					++netDepth;
					if (depthMeasurementActive != UNINITIALIZED_COUNT)
					{
						depthMeasurementActive++;
					}

					openDivIdx = delimitedHtml.IndexOf("<div", openDivIdx + 1, StringComparison.OrdinalIgnoreCase);
					if (openDivIdx == -1)
						openDivIdx = int.MaxValue;

					if (depthMeasurementActive == UNINITIALIZED_COUNT)
					{
						// The next <div lies past the panel's id, so the tag just consumed is the
						// panel's own opening tag, and counting starts at 0. Example: the panel
						// <div opens at 140 with its id at 145, and the next <div is at 200. At
						// 140 the count starts at 0. At 200 it rises to 1. The close at 300 drops
						// it to 0, and the close at 320 is returned.
						if (openDivIdx > statePanelIdx)
						{
							depthMeasurementActive = 0;
						}
					}
				}
				else
				{
					--netDepth;
					if (depthMeasurementActive != UNINITIALIZED_COUNT)
					{
						if (depthMeasurementActive == 0)
						{
							return closeDivIdx;
						}
						--depthMeasurementActive;
					}

					// netDepth below zero means more closes than opens since the label, so the
					// search has left the component without finding the panel's close, and -1 is
					// returned.
					if (netDepth < 0)
					{
						break;
					}

					closeDivIdx = delimitedHtml.IndexOf("</div>", closeDivIdx + 1, StringComparison.OrdinalIgnoreCase);
				}
			}

			return -1;
		}

		/// <summary>
		/// Sets the page title and meta description from the package info. A null PageTitle keeps
		/// the existing title, while an empty one clears it. Both values are HTML-encoded before
		/// they are written.
		/// </summary>
		private static string ProcessTitleAndMetaDescription(string delimitedHtml, SlimPpi currProtoPkgInfo)
		{
			if (currProtoPkgInfo != null)
			{
				if (currProtoPkgInfo.PageTitle != null)
				{
					var titleStartIdx = delimitedHtml.IndexOf("<title>", StringComparison.OrdinalIgnoreCase) + 7;
					var titleStopIdx = delimitedHtml.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
					delimitedHtml = delimitedHtml.Substring(0, titleStartIdx) + System.Text.Encodings.Web.HtmlEncoder.Default.Encode(currProtoPkgInfo.PageTitle) + delimitedHtml.Substring(titleStopIdx);
				}

				if (!string.IsNullOrEmpty(currProtoPkgInfo.MetaDescription))
				{
					var descriptionStartPattern = "meta name=\"description\" content=\"";
					var descriptionStartIdx = delimitedHtml.IndexOf(descriptionStartPattern, StringComparison.OrdinalIgnoreCase);
					// Points just after the opening quote of the content attribute, or stays -1
					// when there is no match.
					descriptionStartIdx = descriptionStartIdx == -1 ? -1 : descriptionStartIdx + descriptionStartPattern.Length;
					// The description is replaced up to the closing quote of its content
					// attribute. A description tag written in another form is not matched, and a
					// new tag is added after </title>.
					var descriptionStopIdx = descriptionStartIdx != -1 ? delimitedHtml.IndexOf("\"", descriptionStartIdx, StringComparison.OrdinalIgnoreCase) : -1;
					if (descriptionStartIdx != -1)
					{
						delimitedHtml = delimitedHtml.Substring(0, descriptionStartIdx) + System.Text.Encodings.Web.HtmlEncoder.Default.Encode(currProtoPkgInfo.MetaDescription) + delimitedHtml.Substring(descriptionStopIdx);
					}
					else
					{
						var descInsertionIndex = delimitedHtml.IndexOf("</title>", StringComparison.OrdinalIgnoreCase) + 8;
						var descInsertionText = "\r\n    <meta name=\"description\" content=\"" + System.Text.Encodings.Web.HtmlEncoder.Default.Encode(currProtoPkgInfo.MetaDescription) + "\"/>";
						delimitedHtml = delimitedHtml.Insert(descInsertionIndex, descInsertionText);
					}
				}
			}

			return delimitedHtml;
		}

		/// <summary>
		/// Adds a head script that runs at document ready through jQuery's $. Each iframe whose src
		/// contains "http:" is pointed at the secure host's showFrameUrlChangePage with scrolling
		/// enabled. Nothing is added when the package info is null or there is no &lt;/head&gt;.
		/// </summary>
		private string ProcessInsecureIframes(string delimitedHtml, SlimPpi currProtoPkgInfo)
		{
			if (currProtoPkgInfo != null)
			{
				var headEndIdx = delimitedHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
				if (headEndIdx != -1)
				{
					string host = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(Request.HttpContext);
					string changePage = host + "/prototype/showFrameUrlChangePage";
					string js =
						@"
<script>
    $(document).ready(function(){
        $(""iframe"").each(function( index ) {
            var iframeSrc = $(this).attr('src') || '';
            if(iframeSrc.indexOf('http:') != -1){
                $(this).attr('scrolling', 'auto');
                $(this).css('overflow', 'auto');
                $(this).attr('src', 'frameUrlChangePage');
            }
        });
    });
</script>";
					delimitedHtml = delimitedHtml.Insert(headEndIdx, js.Replace("frameUrlChangePage", changePage));
				}
			}

			return delimitedHtml;
		}

		/// <summary>
		/// Inserts the emoji font stylesheet right after the first &lt;head&gt; tag, 6 characters
		/// past its start.
		/// </summary>
		private static string AddEmojiFonts(string delimitedHtml)
		{
			int headIndex = delimitedHtml.IndexOf("<head>", StringComparison.OrdinalIgnoreCase) + 6;
			const string headerHtml = @"
   <link href='https://fonts.googleapis.com/css2?family=Noto+Color+Emoji&display=swap' rel='stylesheet'>";
			delimitedHtml = delimitedHtml.Insert(headIndex, headerHtml);

			return delimitedHtml;
		}

		/// <summary>
		/// Inserts a robots noindex, nofollow meta tag right after the first &lt;head&gt;.
		/// </summary>
		private static string AddNoIndexMetaTag(string delimitedHtml)
		{
			int headIndex = delimitedHtml.IndexOf("<head>", StringComparison.OrdinalIgnoreCase) + 6;
			const string headerHtml = @"
    <meta name=""robots"" content=""noindex, nofollow""/>";
			delimitedHtml = delimitedHtml.Insert(headIndex, headerHtml);

			return delimitedHtml;
		}

		/// <summary>
		/// Decides whether the response may come from the client's cache. Returning null tells the
		/// caller to build the page. The predicate accepts a cached time x only when this is not a
		/// previous prototype and the generation time and both modified times (when set) are
		/// earlier than x. Otherwise an empty body is returned under ShouldUseCache's decision.
		/// </summary>
		private ActionResult HandleCaching(ShortcutKey shortcutKey, bool isPrevPrototype)
		{
			var respondWith304 = Response.ShouldUseCache(Request, lastStreamTimePredicate: x => !isPrevPrototype &&
																							shortcutKey.TargetPrototype.GenerationTimestamp < x &&
																							(shortcutKey.ModifiedOn == null || shortcutKey.ModifiedOn < x) &&
																							(shortcutKey.AdvancedModifiedOn == null || shortcutKey.AdvancedModifiedOn < x));
			if (respondWith304)
			{
				return Content(string.Empty);
			}

			return null;
		}

		/// <summary>
		/// Tries the content type provider first and falls back to the extension table. For
		/// example, "page" has no extension and gives text/html, and "x.css" unknown to the
		/// provider gives text/css.
		/// </summary>
		private static string GetContentTypeFromPath(string path)
		{
			if (contentTypeProvider.TryGetContentType(path, out var contentType))
			{
				return contentType;
			}

			var fileExtension = GetFileExtension(path);
			return string.IsNullOrEmpty(fileExtension)
				? "text/html"
				: GetContentTypeFromExtension(fileExtension);
		}

		/// <summary>
		/// Builds the cache key of a processed page. For on-premise installs it is FileName +
		/// ".html.processed" when a file name is known, or else the path kept in its original case.
		/// Otherwise the path is lowercased, so "Home.html" becomes "home.html.processed".
		/// </summary>
		private static string GetProcessedContentPath(string path, SlimPpi currProtoPkgInfo)
		{
			if (AxConfig.ON_PREM && currProtoPkgInfo?.FileName != null)
			{
				return currProtoPkgInfo.FileName + ".html.processed";
			}

			if (AxConfig.ON_PREM)
			{
				return path + ".processed";
			}

			return path.ToLowerInvariant() + ".processed";
		}

		/// <summary>
		/// Returns the text after the last dot, for example "js" for "a.min.js", or null for a
		/// blank path or a path with no dot.
		/// </summary>
		private static string GetFileExtension(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}

			int lastDot = path.LastIndexOf('.');
			if (lastDot < 0)
			{
				return null;
			}

			return path.Substring(lastDot + 1);
		}

		/// <summary>
		/// Matching ignores case, so "JS" maps like "js"; unlisted extensions fall back to
		/// text/html.
		/// </summary>
		private static string GetContentTypeFromExtension(string extension)
		{
			return extension.ToLowerInvariant() switch
			{
				"js" => "application/javascript",
				"json" => "application/json",
				"css" => "text/css",
				"svg" => "image/svg+xml",
				_ => "text/html",
			};
		}

		/// <summary>
		/// Exposes the keys of the static ResourcesCache, which HandleResourcePath fills with
		/// resource text.
		/// </summary>
		public static ICollection<string> ResourceCacheFiles()
		{
			return ResourcesCache.Keys;
		}

		/// <summary>
		/// Serves files from ExpoResources in the web root, for Expo shortcuts only; other types
		/// and missing files return NotFound. start.html is read fully and passed through the
		/// pre-JS, header and app-asset steps. Other files are streamed with a ten-minute
		/// must-revalidate cache policy.
		/// </summary>
		private async Task<ActionResult> ServeResourceLocally(ShortcutKey shortcutKey, string path)
		{
			if (shortcutKey.Type != FileType.Expo)
			{
				return NotFound();
			}

			var localPath = "ExpoResources/" + path;

			var contentType = GetContentTypeFromPath(path);

			var fileInfo = _HostingEnvironment.WebRootFileProvider.GetFileInfo(localPath);
			if (!fileInfo.Exists)
			{
				return NotFound();
			}

			if (string.Equals(path, "start.html", StringComparison.OrdinalIgnoreCase))
			{
				using var stream = fileInfo.CreateReadStream();
				using var reader = new StreamReader(stream);
				var html = await reader.ReadToEndAsync();

				html = SubstituteStartPreJs(html);
				html = AddJsHeader(shortcutKey, html);
				// The app asset bundles are added only when a target prototype exists, and both
				// may be added when both checks pass.
				if (shortcutKey.TargetPrototype is not null)
				{
					if (UseExpo(shortcutKey.TargetPrototype))
					{
						html = AddAppStaticAssets(_StaticAssetsProvider.Expo, html, shortcutKey);
					}

					if (UseStandalone(shortcutKey.TargetPrototype))
					{
						html = AddAppStaticAssets(_StaticAssetsProvider.Standalone, html, shortcutKey);
					}
				}
				return Content(html, contentType);
			}

			Response.GetTypedHeaders().CacheControl = new Microsoft.Net.Http.Headers.CacheControlHeaderValue
			{
				MustRevalidate = true,
				MaxAge = TimeSpan.FromMinutes(10),
			};

			return StaticFile(fileInfo, contentType);
		}

		/// <summary>
		/// Streams the file with a Last-Modified value and an ETag. The time is cut to whole
		/// seconds to match HTTP date precision, then its file time is XORed with the length and
		/// written as a quoted hex string. The same unchanged file therefore always yields the same
		/// ETag.
		/// </summary>
		private FileStreamResult StaticFile(IFileInfo fileInfo, string contentType)
		{
			// Copied logic for determining etag from StaticFileHandler.cs

			var length = fileInfo.Length;
			var lastModified = fileInfo.LastModified;
			var truncatedLastModified = new DateTimeOffset(lastModified.Year, lastModified.Month, lastModified.Day, lastModified.Hour, lastModified.Minute, lastModified.Second, lastModified.Offset).ToUniversalTime();

			var etagHash = truncatedLastModified.ToFileTime() ^ length;
			var etag = new Microsoft.Net.Http.Headers.EntityTagHeaderValue("\"" + Convert.ToString(etagHash, 16) + "\"");

			return File(fileInfo.CreateReadStream(), contentType, truncatedLastModified, etag);
		}

		/// <summary>
		/// Serves a prototype resource. Cloud installs strip the resources-directory part of the
		/// path and key it under ResourceDirVersion, while on-premise installs key it under
		/// S3ResourcePrefix. The rest of the path is lowercased. Text content types are returned as
		/// strings and, outside on-premise installs, kept in ResourcesCache. Other types are
		/// streamed. Any failure gives the 404 page.
		/// </summary>
		private async Task<ActionResult> HandleResourcePath(string shortcut, ShortcutKey shortcutKey, Prototype prototypeToShow, string path)
		{
			var fileExtension = GetFileExtension(path);
			var contentType = GetContentTypeFromExtension(fileExtension);
			var strippedPath = AxConfig.ON_PREM
								   ? path
								   : Regex.Replace(path, RESOURCES_DIR_REGEX, "");

			var s3Key = AxConfig.ON_PREM
							? string.Format("{0}/{1}", prototypeToShow.S3ResourcePrefix, strippedPath.ToLowerInvariant())
							: string.Format("{0}/{1}", prototypeToShow.ResourceDirVersion, strippedPath.ToLowerInvariant());

			// On-premise installs split content and static files between two buckets; cloud
			// installs read every resource from the resources bucket.
			var s3Bucket = AxConfig.ON_PREM
							   ? IsContentExtension(fileExtension)
									 ? AxConfig.Current.S3ContentBucket
									 : AxConfig.Current.S3StaticBucket
							   : AxConfig.Current.S3ResourcesBucket;

			try
			{
				if (IsContentExtension(fileExtension))
				{
					// After the first download a cached key is served from memory, with no further
					// bucket access for the process's lifetime.
					if (!ResourcesCache.TryGetValue(s3Key, out var content))
					{
						content = await DownloadFileContent(s3Bucket, s3Key, prototypeToShow);
						if (!AxConfig.ON_PREM)
						{
							ResourcesCache[s3Key] = content;
						}
					}

					return new ContentResult
					{
						Content = content,
						ContentType = contentType
					};
				}

				var (stream, ext) = await AxStorage.DownloadFileToStreamAsync(s3Bucket, s3Key, false);
				return File(stream, ext);
			}
			catch
			{
				return await Show404Page(shortcutKey, path);
			}
		}

		private async Task<ActionResult> HandleExpoResourcePath(string shortcut, ShortcutKey shortcutKey, string path)
		{
			return await ServeResourceLocally(shortcutKey, path);
		}

		/// <summary>
		/// The extension is lowercased before lookup, so the check ignores case.
		/// </summary>
		private static bool IsContentExtension(string fileExtension)
		{
			return CONTENT_EXTENSIONS.Contains(fileExtension.ToLowerInvariant());
		}

		/// <summary>
		/// Streams a file from the user content bucket under the shortcut user's prefix, allowing
		/// any origin to read it. Any failure gives the 404 page.
		/// </summary>
		private async Task<ActionResult> HandleUserContentPath(ShortcutKey shortcutKey, string path)
		{
			string s3Key = $"{shortcutKey.User.S3UserContentPrefix}/{path}";

			try
			{
				(MemoryStream stream, string ext) = await DownloadFileStream(AxConfig.Current.S3UserContentBucket, s3Key, shortcutKey.TargetPrototype);
				Response.Headers.AccessControlAllowOrigin = "*";
				return File(stream, ext);
			}
			catch
			{
				return await Show404Page(shortcutKey, path);
			}
		}

		/// <summary>
		/// Tries the local Expo resources first and falls back to the user's content bucket when
		/// the result is NotFound or an exception is thrown.
		/// </summary>
		private async Task<ActionResult> HandleUserExpoContentPath(ShortcutKey shortcutKey, string path)
		{
			try
			{
				var result = await ServeResourceLocally(shortcutKey, path);
				if (result is NotFoundResult)
				{
					return await HandleUserContentPath(shortcutKey, path);
				}
				return result;
			}
			catch
			{
				return await HandleUserContentPath(shortcutKey, path);
			}
		}
	}
}
