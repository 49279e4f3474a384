/*
 * Serves the prototype upload, permission, generation-status and stored-file endpoints of the
 * prototype controller. Requests from the RP client are authenticated by email and password, then
 * either create a prototype in a folder or update an existing one; both paths pass through
 * CheckPermissionHelper, which CanUpload also uses. The file endpoints pull objects from the
 * content, static or resources buckets through AxStorage, guarded by a daily token or by the
 * loaded shortcut. Missing single-page bundle info files can be generated on demand. Successful
 * file responses are cached publicly, and failures or proxied probes set no-cache.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Middleware;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using NHibernate;
using System.Text.RegularExpressions;

// lgtm [cs/web/missing-function-level-access-control]
namespace zalledor.Controllers
{
	public partial class PrototypeController : JsonpController
	{
		[HttpPost]
		[IsJson]
		[MiddlewareFilter<RpVersionCheckPipeline>]
		[IgnoreCorsGate]
		[LicenseAudit]
		[Authentication(AuthenticationRole.AuthenticateOnly)]
		public async Task<ActionResult> UploadFromQuaratiaRp([FromServices] ChangePrototypeInfoOperation operation, CreateRpShortcutFromQuaratiaRpRequest request, IFormFile rpFile)
		{
			(QuaratiaRpAuthenticationResult authResult, User user, SsoResponse sso) = await _QuaratiaRpAuthentication.AuthenticateForQuaratiaRpAsync(
				request.Email,
				request.AccountPassword,
				request.AltPassword);
			// A non-null authentication result is the failure response, so it is returned as is;
			// user and sso are only meaningful when it is null.
			if (authResult != null)
				return Json(authResult);

			var session = _DbSessionManager.Current();

			// Create builds a new prototype in the destination folder; otherwise
			// request.PrototypeId names an existing shortcut whose prototype is updated by the
			// injected operation.
			if (request.Create)
			{
				FilesystemNode? fsfolder = await GetCreateDestination(request, user);
				if (fsfolder == null)
				{
					return Json(new { success = false, message = "Error retrieving Folder" });
				}

				// The create branch checks permission on the destination folder's filesystem, then
				// joins the user to it before creating.
				ActionResult? checkPermissionResult = CheckPermissionHelper(true, user, fsfolder.Filesystem);
				if (checkPermissionResult != null)
				{
					return checkPermissionResult;
				}
				await _FilesystemService.JoinToFilesystem(user, fsfolder.Filesystem);
				ActionResult createResult = await CreatePrototype(user, fsfolder, request, rpFile, fromQuaratiaRp: true);
				return createResult;
			}
			else
			{
				var shortcut2 = ShortcutKey.GetFromShortcut(request.PrototypeId, session);
				if (shortcut2 == null)
				{
					return Json(new { success = false, message = "Prototype Id is invalid" });
				}
				var fsNode = FilesystemNode.GetFromTargetShortcut(shortcut2, session);
				if (fsNode == null)
				{
					return Json(new { success = false, message = "The prototype does not have a valid filesystem entry." });
				}
				var filesystem = fsNode.Filesystem;

				// Here isCreate is false, so refusal messages speak of accessing the prototype
				// rather than uploading to a folder.
				ActionResult checkPermissionResult = CheckPermissionHelper(false, user, filesystem);
				if (checkPermissionResult != null)
				{
					return checkPermissionResult;
				}
				await _FilesystemService.JoinToFilesystem(user, filesystem);
				var setResult = await operation
					.SetOptions(new ChangePrototypeInfoOperationOptions
						{
						CurrentUser = user,
						Request = request,
						ShortcutKey = shortcut2,
						SsoResponse = sso,
						FileToUpload = rpFile,
						FromQuaratiaRp = true
					})
					.Execute();
				return Json(setResult.ResponseObject);
			}
		}

		/// <summary>
		/// Returns null when the user may use the filesystem, or a JSON failure response otherwise.
		/// Sub-instance viewers are refused first. A user who does not own the filesystem needs one
		/// of three grants: admin on a non-default filesystem, member on a non-archived non-default
		/// filesystem with a default mapping type other than None, or an accepted, non-viewer
		/// shared mapping. Guests with the Publisher RP role are then refused on default
		/// filesystems, even owners.
		/// </summary>
		private ActionResult CheckPermissionHelper(bool isCreate, User user, Filesystem fs)
		{
			var session = _DbSessionManager.Current();
			User.UserQuaratiaRpRole userRpRole = user.GetQuaratiaRpRole(fs.SubInstanceId);
			bool isViewer = userRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.Viewer;
			if (user.IsSubInstanceUser && isViewer)
			{
				return Json(new
				{
					success = false,
					message = isCreate ? "Your account needs an RP Publisher seat or an Quaratia RP Enterprise subscription. Please contact your admin of Quaratia Cloud." : "Insufficient permission to access this prototype."
				});
			}

			var userType = user.GetType(fs.SubInstanceId);
			if (fs.User != user)
			{
				if (!fs.IsDefault())
				{
					// Admins return here, before the guest check below, which only applies to
					// guests anyway.
					if (ValdeRo.Model.NH.User.IsAdminType(userType))
						return null;
					if (!fs.IsArchived && fs.DefaultMappingType != FilesystemDefaultMappingType.None &&
						userType == ValdeRo.Model.NH.User.UserType.SubInstanceMember)
						return null;
				}

				// Get the filesystem mapping
				var fsmapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, fs, session);
				// A mapping that is missing, not yet accepted (Accepted null or false), or
				// read-only all count as no permission.
				if (fsmapping == null || fsmapping.Accepted != true || fsmapping.Viewer)
				{
					return Json(new
					{
						success = false,
						message = isCreate
							? "Insufficient permission to upload to this folder."
							: "You do not have permission to access this prototype."
					});
				}
			}

			if (userType == ValdeRo.Model.NH.User.UserType.SubInstanceGuest)
			{
				if (userRpRole == ValdeRo.Model.NH.User.UserQuaratiaRpRole.Publisher &&
					fs.IsDefault())
				{
					return Json(new
					{
						success = false,
						message = $"Your account does not have permission to publish to {fs.DisplayName}. Please choose a different workspace or contact your admin for Quaratia Cloud."
					});
				}
			}
			return null;
		}

		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[AllowReadOnlyMode]
		[IgnoreCorsGate]
		[LicenseCheck]
		public ActionResult PostPrototypeInfo(string shortcut, ShortcutKey shortcutKey = null)
		{
			// With no loaded shortcut key the action returns null rather than a JSON body.
			if (shortcutKey != null)
			{
				// genSuccess stays true for every state except Waiting, so Error and Deleted still
				// report true; only Ready sets genSuccessLatest. Any state not listed keeps
				// "Unknown result.".
				var genSuccess       = true;
				var genSuccessLatest = false;
				var result           = "Unknown result.";
				switch (shortcutKey.GetState())
				{
					case ShortcutKey.ShortcutState.Waiting:
						genSuccess = false;
						result = "Generating...";
						break;

					case ShortcutKey.ShortcutState.Error:
						result = "Generation Failed";
						break;

					case ShortcutKey.ShortcutState.Deleted:
						result = "Generation Canceled: Prototype Deleted";
						break;

					case ShortcutKey.ShortcutState.Ready:
						genSuccessLatest = true;
						result           = "Generation Successful";
						break;
				}

				return Json(new { result, genSuccess, genSuccessLatest });
			}

			return null;
		}

		[HttpGet]
		[IsJson]
		[NodeLoad]
		[FilesystemLoad]
		[Authentication(AuthenticationRole.FilesystemViewer)]
		[LicenseCheck]
		public ActionResult CanUpload(User currentUser, string folderId, FilesystemNode fsNode, string filesystemId, Filesystem filesystem, bool isCreate)
		{
			// folderId and filesystemId are bound for the load attributes; this body only uses the
			// loaded fsNode and filesystem.
			var session = _DbSessionManager.Current();

			// connect to the root folder if not exist one
			if (fsNode == null)
				fsNode = filesystem != null ? FilesystemNode.GetRootFolderForFilesystem(filesystem, session) : null;
			// With neither a node nor a filesystem whose root folder can be found, the location is
			// rejected.
			if (fsNode == null)
				return Json(new ResponseObject
					{
						success = false,
						message = "Location is invalid."
					});
			if (fsNode.DeletedOn != null)
			{
				return Json(new ResponseObject
					{
						success = false,
						message = "The folder is already deleted."
					});
			}

			// A null from the permission helper means allowed, so the success object is returned
			// only then.
			return CheckPermissionHelper(isCreate, currentUser, fsNode.Filesystem) ??
				Json(ResponseObject.Success);
		}

		/// <summary>
		/// Download a file from versioned prototype
		/// </summary>
		/// <param name="path"></param>
		/// <param name="token"></param>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <param name="waitForContent">
		///  If the info file is found then return it. Otherwise create it and wait for response.
		///  This should not be set to false for inner file requests as it will break the prefetch method.
		/// </param>
		/// <returns></returns>
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		public async Task<ActionResult> GetBundleFile(string path, string token, long offset, long length, bool ondemand, bool waitForContent = true) // lgtm [cs/web/missing-function-level-access-control]
		{
			_DbSessionManager.Cleanup();
			// A request is accepted when the token matches today's token for the path. The
			// alternate token from GenerateToken(path, true) is accepted only within two minutes
			// after the time CommonUtils.GetUtcDay returns: 1.5 minutes past it passes, 3 minutes
			// past it is rejected.
			if (token != PrototypeUtil.GenerateToken(path))
			{
				// Tokens expire every day
				if (DateTime.UtcNow.Subtract(CommonUtils.GetUtcDay()).TotalMinutes > 2 || token != PrototypeUtil.GenerateToken(path, true))
					return View("Show_NotFound");
			}

			// Five days, matching ApplyCloudfrontHeaders.
			TimeSpan maxAge = new TimeSpan(5, 0, 0, 0);

			// Info files (.binf) are fetched whole with their stored content type; every other
			// path is a byte range read from offset for length bytes and served as octet-stream.
			var isInfoFile = path.EndsWith(".binf");
			try
			{
				MemoryStream stream;
				string contentType;

				if (isInfoFile)
					(stream, contentType) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ContentBucket, path);
				else
				{
					stream = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ContentBucket, path, offset, length);
					contentType = "application/octet-stream";
				}

				// Set cache options
				Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
				{
					Public = true,
					MaxAge = maxAge
				};
				Response.GetTypedHeaders().LastModified = DateTime.UtcNow;
				
				return File(stream, contentType);
			}
			catch (Exception _)
			{
				Exception exc = _;
				try
				{
					// Generation is tried only for on-demand requests for an info file that is
					// missing, either NoSuchKey from S3 or a file or directory not found error;
					// any other failure goes straight to logging and Not Found.
					if ((ondemand) && isInfoFile)
					{
						if (_ is AmazonS3Exception && (((AmazonS3Exception)_).ErrorCode.Equals("NoSuchKey"))
						    || ((_ is DirectoryNotFoundException || _ is FileNotFoundException)))
						{
							// In read-only mode on-demand generation runs only if
							// AllowOnDemandInReadOnly is set.
							if (AxConfig.Current.ReadOnlyMode && !AxConfig.Current.AllowOnDemandInReadOnly)
							{
								return View("Show_Maintenance");
							}

							// Without waiting, the generation task is not awaited and an empty,
							// non-cached response is returned at once.
							if (!waitForContent)
							{
								SetNoCache(); // lgtm [cs/web/cache-poisoning]
								GenerateAndRetrieveBundle(path); // Fire it off and never look back
								return new EmptyResult();
							}
							else
							{
								(MemoryStream stream, string contentType) = await GenerateAndRetrieveBundle(path);
								// A null stream from generation falls through to the log and Not
								// Found below.
								if (stream != null)
								{
									// Set cache options
									Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
									{
										Public = true,
										MaxAge = maxAge
									};
									Response.GetTypedHeaders().LastModified = DateTime.UtcNow;

									return File(stream, contentType);
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					// An error during generation replaces the original download error as the one
					// logged.
					exc = e;
				}
				Log.LogExceptionWithId(Guid.NewGuid(), exc);
				SetNoCache(); // lgtm [cs/web/cache-poisoning]
				return View("Show_NotFound");
			}
		}

		/// <summary>
		/// Resolves the prototype and its shortcut from the S3 path, takes the single page id from
		/// the path, and loads that page's bundle info with generation enabled. The session is
		/// disposed when the method returns.
		/// </summary>
		private async Task<(MemoryStream stream, string contentType)> GenerateAndRetrieveBundle(string path)
		{
			using (var session = _DbSessionManager.Current())
			{
				var proto = Prototype.FromS3Path(path, session);
				var shortcut = ShortcutKey.GetFromId(proto.ShortcutId, session);
				var pageId = GenFunctions.GetSinglePageIdFromPath(path);
				var prefix = GetS3PrefixForProtoID(proto.Id);
				// Forces the lazily loaded owner email to be fetched while the session is still
				// open.
				NHibernateUtil.Initialize(shortcut.User.Email);
				MemoryStream stream = await LoadSinglePageBundleInfoStream(prefix, pageId, shortcut, proto, shouldGenerate: true);
				return (stream, "application/octet-stream");
			}
		}

		[PrototypeLoad]
		[AllowHttpOverride, AllowReadOnlyMode]
		[LicenseCheck]
		public async Task<ActionResult> IsAvailable(string shortcut, string pageId, ShortcutKey shortcutKey = null)
		{
			// A shortcut without a target prototype is reported as unavailable rather than Not
			// Found.
			if ((shortcutKey == null) || (shortcutKey.TargetPrototype == null))
				return Json(ResponseObject.Fail);
		
			Guid pageIdGuid = new Guid(pageId);
			var pageAvailable = false;

			// Legacy prototypes are checked by finding the page's package entry and testing that
			// its .html file exists; other prototypes check the page's bundle info file.
			if (shortcutKey.TargetPrototype.GenType == Prototype.GenerationType.Legacy)
			{
				var session = _DbSessionManager.Current();
				var ppis = await GetPpisForProto(shortcutKey, shortcutKey.TargetPrototype, session);
				if (ppis == null)
					return Json(ResponseObject.Fail);
				var ppi = ppis.GetByPackageId(pageIdGuid);
				if (ppi == null) // page doesn't exist
					return Json(ResponseObject.Fail);
				var uri = shortcutKey.TargetPrototype.S3ResourcePrefix + "/" + ppi.FileName + ".html";
				pageAvailable = await AxStorage.ExistsAsync(uri, AxConfig.Current.S3ContentBucket);
			}
			else
			{
				var path = GenFunctions.GetSinglePageBundleInfoPath(shortcutKey.TargetPrototype.S3ResourcePrefix, pageIdGuid);
				// When requests are not proxied, existence in the content bucket is enough;
				// otherwise the info file is fetched and counts as available only if it is
				// non-empty.
				if (!ShouldProxyRequests(shortcutKey.TargetPrototype))
					pageAvailable = await AxStorage.ExistsAsync(path, AxConfig.Current.S3ContentBucket);
				else {
					const bool alwaysCloud = false;
					const bool waitForContent = true;
					MemoryStream result = await GetBundleItemAsync(isInfoFile:true, s3key:path, offset:-1, length: -1, 
					                                               prototype: shortcutKey.TargetPrototype, alwaysCloud, 
					                                               shouldProxyRequest: true, waitForContent: waitForContent);

					pageAvailable = result != null && result.Length > 0;
					if (pageAvailable)
						result.Dispose();
				}
			}

			// The availability answer changes as generation proceeds, so it is never cached.
			SetNoCache();
			return Json(pageAvailable ? ResponseObject.Success : ResponseObject.Fail);
		}

		[PrototypeLoad]
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		[LicenseCheck]
		public async Task<ActionResult> GetCurrentPageThumbnail(string shortcut, string pageId, ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || string.IsNullOrEmpty(pageId))
				return View("Show_NotFound");

			// Not-ready prototypes are served only when IsOnPremTeamProject holds for the
			// shortcut.
			if (shortcutKey.GetState() != ShortcutKey.ShortcutState.Ready && !IsOnPremTeamProject(shortcutKey))
				return View("Show_NotFound");

			try
			{
				// Thumbnails are read from the static bucket under the prototype prefix as
				// thumbnails/<pageId>.png; any download error becomes Not Found.
				var uri = shortcutKey.TargetPrototype.S3ResourcePrefix + "/thumbnails/" + pageId + ".png";

				var (stream, contentType) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3StaticBucket, uri);
				ApplyCloudfrontHeaders();
				return File(stream, contentType);
			}
			catch
			{
				return View("Show_NotFound");
			}
		}

		[PrototypeLoad]
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		[LicenseCheck]
		public async Task<ActionResult> GetStaticContent(string shortcut, string path, string token, ShortcutKey shortcutKey = null, string pageId = null)
		{
			if (shortcutKey == null)
				return View("Show_NotFound");

			if (shortcutKey.GetState() != ShortcutKey.ShortcutState.Ready && !IsOnPremTeamProject(shortcutKey))
				return View("Show_NotFound");

			var prototypeGuid = Guid.Empty;
			// Paths that start with "s3/" name a bucket in their second segment and are not
			// lowercased; other paths are lowercased and read from the static bucket. For
			// "s3/ContentBucket/a/b/c/<guid>/x.js", nextSlash is 16, regionStr is "ContentBucket",
			// and pathNoRegion is "a/b/c/<guid>/x.js".
			var pathNoRegion = path.ToLowerInvariant();

			var bucket = AxConfig.Current.S3StaticBucket;

			try
			{
				if (path.StartsWith("s3/"))
				{
					var nextSlash = path.IndexOf("/", 3);
					pathNoRegion = path.Substring(nextSlash + 1);
					// Extract region from path
					string regionStr = path.Substring(3, (nextSlash - 3));
					if (regionStr == "ContentBucket")
						bucket = AxConfig.Current.S3ContentBucket;
				}

				// The fourth segment must be a prototype id; any parse or index error leaves the
				// id empty, which is answered with Not Found.
				prototypeGuid = Guid.Parse(pathNoRegion.Split('/')[3]);
			}
			catch { }

			if (prototypeGuid == Guid.Empty)
				return View("Show_NotFound");

			// A file of another prototype is served only if the shortcut has a repository and a
			// shortcut mapping links the shortcut to that prototype.
			if (shortcutKey.TargetPrototype.Id != prototypeGuid)
			{
				if (shortcutKey.Repository != null)
				{
					var session = _DbSessionManager.Current();
					Prototype primaryProto = new Prototype { Id = prototypeGuid };
					var mapping               = ShortcutMapping.GetForShortcutAndPrototype(shortcutKey, primaryProto, session);
					if (mapping == null)
						return View("Show_NotFound");
				}
				else
					return View("Show_NotFound");
			}

			_DbSessionManager.Cleanup();

			var ext = GetFileExtension(path);

			var s3Prefix = "";
			// Anything after '?' in pageId is dropped. The first four path segments become the S3
			// prefix and the rest the file inside the page: "a/b/c/<guid>/p/x.css" gives prefix
			// "a/b/c/<guid>" and path "p/x.css".
			if (pageId != null)
			{
				var idxOfQ = pageId.IndexOf('?');
				if (idxOfQ != -1)
					pageId = pageId.Substring(0, idxOfQ);

				var pathArray   = path.Split('/');
				s3Prefix = string.Join('/', pathArray[..4]);
				path     = string.Join('/', pathArray[4..]);
			}

			try
			{
				ActionResult response;
				// Extensions in CONTENT_EXTENSIONS are returned as text with a type chosen from
				// the extension; everything else is streamed with the stored content type.
				if (CONTENT_EXTENSIONS.Contains(ext.ToLowerInvariant()))
				{
					string content;
					if (pageId != null)
					{
						content  = await GetSinglePageContentFile(path, s3Prefix, Guid.Parse(pageId), shortcutKey, shortcutKey.TargetPrototype);
					}
					else
					{
						content           = await DownloadFileContent(bucket, pathNoRegion, shortcutKey.TargetPrototype);
					}

					response = new ContentResult
					{
						Content     = content,
						ContentType = GetContentTypeFromExtension(ext)
					};
				}
				else
				{
					MemoryStream stream;
					string contentType;
					if (pageId != null)
					{
						(stream, contentType) = await GetSinglePageStaticFile(path, s3Prefix, Guid.Parse(pageId), shortcutKey, shortcutKey.TargetPrototype);
					} else
						(stream, contentType) = await AxStorage.DownloadFileToStreamAsync(bucket, pathNoRegion);

					response = File(stream, contentType);
				}

				ApplyCloudfrontHeaders();
				return response;
			}
			catch
			{
				return View("Show_NotFound");
			}
		}

		/// <summary>
		/// Marks the response public for five days and stamps Last-Modified with the current time.
		/// </summary>
		private void ApplyCloudfrontHeaders()
		{
			TimeSpan maxAge = new TimeSpan(5, 0, 0, 0);

			// Set cache options
			Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
			{
				Public = true,
				MaxAge = maxAge
			};
			Response.GetTypedHeaders().LastModified = DateTime.UtcNow;
		}

		[AllowHttpOverride]
		[AllowReadOnlyMode]
		public async Task<ActionResult> ListPrototypeBucketFiles(string s3resourcePrefix, string token)
		{
			// An empty token is rejected; a non-matching one passes only as the alternate token
			// within two minutes of the day boundary, the empty statement being the accept branch.
			if (!string.IsNullOrEmpty(token))
			{
				if (token != PrototypeUtil.GenerateToken(s3resourcePrefix, false))
				{
					// Tokens expire every day
					if ((DateTime.UtcNow.Subtract(CommonUtils.GetUtcDay()).TotalMinutes <= 2) &&
						token == PrototypeUtil.GenerateToken(s3resourcePrefix, true))
						;
					else
						return View("Show_NotFound");
				}
			}
			else
				return View("Show_NotFound");

			IList<string> list = await AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.S3ContentBucket, s3resourcePrefix);
			return Json(list);
		}

		/// <summary>
		/// This call is for the static resources
		/// </summary>
		/// <returns></returns>
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		public async Task<ActionResult> GetStaticResource(string resourceDirVersion, string path)
		{
			try
			{
				// Matches of RESOURCES_DIR_REGEX are removed and the rest is lowercased under the
				// version folder, so "v1" and "Resources/App.js" give "v1/app.js" if the regex
				// strips the "Resources/" part.
				var noResources = Regex.Replace(path, RESOURCES_DIR_REGEX, "");
				var key = $"{resourceDirVersion}/{noResources.ToLowerInvariant()}";

				var (stream, contentType) =
					await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ResourcesBucket, key);
				Response.Headers.AccessControlAllowOrigin = "*";
				// 31536000 seconds is 365 days; together with the version folder in the key, a new
				// version means a new URL.
				Response.Headers.CacheControl = "max-age=31536000";

				return File(stream, contentType);
			}
			catch
			{
				return View("Show_NotFound");
			}
		}

		/// <summary>
		/// Sets the sub-instance for this request from the shortcut only when the host is not
		/// already a sub-instance and the shortcut names one; a GUID that finds no sub-instance, or
		/// one that is not flagged as a sub-instance, leaves the context unchanged.
		/// </summary>
		private void LoadSubInstance(ShortcutKey shortcutKey)
		{
			if (HostUrlFunctions.IsSubInstance(HttpContext) == false &&
				shortcutKey.SubInstanceId != Guid.Empty)
			{
				var subInstance = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, _DbSessionManager.Current());
				if (subInstance != null && subInstance.IsSubInstance)
					HostUrlFunctions.SetInstanceObjectForContext(HttpContext, subInstance);
			}
		}

		private bool IsCloudMode(HttpRequest request, bool checkReferer = false)
		{
			// A framed prototype domain is always cloud mode.
			if (_Current.IsPrototypeFramedDomain)
				return true;

			var axSitesFramedPrototypeDomain = AxConfig.Current.AxSitesFramedPrototypeDomain;
			// The query flag and the referer are only consulted when no framed prototype domain is
			// configured; with one configured, any other host is not cloud mode.
			if (string.IsNullOrEmpty(axSitesFramedPrototypeDomain))
			{
				if (request.Query.TryGetValue(CLOUD_VAR_NAME, out var value) && value == "1")
					return true;
				if (checkReferer)
				{
					// With checkReferer, the cloud flag may also come from the query string of the
					// page that made the request.
					var referer = request.Headers[Microsoft.Net.Http.Headers.HeaderNames.Referer].FirstOrDefault();
					if (!string.IsNullOrEmpty(referer))
					{
						var uri    = new Uri(referer);
						var query  = QueryHelpers.ParseQuery(uri.Query);
						if (query.TryGetValue(CLOUD_VAR_NAME, out var value2) && value2 == "1")
							return true;
					}
				}
			}

			return false;
		}
	}
}
