/*
 * Serves and edits click-through prototype projects reached through a shortcut key, made of
 * artboards (uploaded images with sub-assets), masters, and hotspot actions placed on either. Read
 * endpoints load the project, artboards and asset manifests, then build CDN URLs for full images
 * and thumbnails. Write endpoints reject a missing or soft-deleted shortcut key, load the project
 * by shortcut id, and check ownership through BelongsToProject. They then write through the Dapper
 * wrapper and finish with DapperLegacy.UpdateTimestamps. Filesystem nodes, issues and transactions
 * go through the NHibernate session manager instead. Artboard order is a singly linked list
 * through NextArtboardId: each new artboard is appended after the row GetLastArtboardInProject
 * returns, and ReorderArtboard splices entries within it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Config;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Middleware;
using zalledor.Utils;
using zalledor.Services;
using zalledor.Services.Interfaces;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;
using ValdeRo.Shared.Models;
using ValdeRo.Shared.Models.Expo;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate;
using Action = ValdeRo.Shared.Models.Expo.Action;
using FileType = ValdeRo.Model.NH.FileType;
using ResponseObject = ValdeRo.Shared.Models.ResponseObject;
using UpdatePlatformRequest = ValdeRo.Shared.Models.Expo.UpdatePlatformRequest;

namespace zalledor.Controllers
{
	/// <summary>
	/// Controller for the prototype endpoints; every action that takes a ShortcutKey starts by
	/// returning a plain failure when the key is null or has DeletedOn set.
	/// </summary>
	public class ExpoController : BaseController
	{
		/// <summary>
		/// Two data paths share this controller: the NHibernate session manager (filesystem,
		/// issues, transactions) and the Dapper wrapper below (project, artboard, action and master
		/// rows). Several endpoints call Cleanup on the manager before their Dapper reads.
		/// </summary>
		private readonly DbSessionManager _DbSessionManager;
		private readonly DbDapper _Db;
		private readonly IPushNotificationsService _PushNotificationsService;
		private readonly NotificationService _NotificationService;
		private readonly FeedService _FeedService;
		/// <summary>
		/// Supplies ProjectResxCdnBaseUrl, the prefix for every asset and background image URL
		/// built here.
		/// </summary>
		private readonly Current _Current;
		private readonly ShortcutKeyService _ShortcutKeyService;
	    private readonly AnalyticsService _AnalyticsService;
	    private readonly IIndexService _IndexService;

		public ExpoController(DbSessionManager dbSessionManager,
			DbDapper dbDapper,
			IPushNotificationsService pushNotificationsService,
			NotificationService notificationService,
			FeedService feedService,
			Current current,
			ShortcutKeyService shortcutKeyService,
			IIndexService indexService,
			AnalyticsService analyticsService)
		{
			_DbSessionManager = dbSessionManager;
			_Db = dbDapper;
			_PushNotificationsService = pushNotificationsService;
			_NotificationService = notificationService;
			_FeedService = feedService;
			_Current = current;
			_ShortcutKeyService = shortcutKeyService;
		    _AnalyticsService = analyticsService;
		    _IndexService = indexService;
		}

		/// <summary>
		/// Returns the device presets from PlatformInfo without touching the database.
		/// </summary>
		[AllowReadOnlyMode]
		[Authentication(AuthenticationRole.User)]
		public ActionResult<List<PlatformInfo.DeviceDropDownOption>> GetDeviceList()
		{
			return PlatformInfo.DeviceList();
		}

		/// <summary>
		/// Returns only the project model; the master and artboard lists from Project.Get are
		/// discarded.
		/// </summary>
		[PrototypeLoad]
		[Authentication(AuthenticationRole.Viewer)]
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		[MiddlewareFilter(typeof(CompressionPipeline))]
		[LicenseCheck]
		public async Task<JsonResult> GetProject(string shortcut, ShortcutKey shortcutKey)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);

			// Project.Get yields a triple of project, masters and artboards; only the first
			// element is sent back.
			var (projectJs, _, _) = await Project.Get(_Db, project, shortcut);
			return Json(new ResponseObject<Project>
			{
				success = true,
				data = projectJs
			});
		}

		/// <summary>
		/// Returns one artboard plus three dictionaries keyed by asset id string: asset metadata,
		/// full-size URLs and thumbnail URLs.
		/// </summary>
		[HttpGet]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.Viewer)]
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		[MiddlewareFilter(typeof(CompressionPipeline))]
		[LicenseCheck]
		public async Task<JsonResult> GetArtboard(string shortcut, string artboardId, ShortcutKey shortcutKey)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			// Guid.Parse throws a FormatException on a malformed id, and nothing in this method
			// catches it.
			var mId = Guid.Parse(artboardId);
			var artboard = await ExpoArtboard.Get(_Db, mId);

			// Restricts the shortcut to artboards of its own project, so an id from another
			// project yields a failure message instead of data.
			if (artboard.ExpoProjectId != project.Id)
			{
				return Json(new {success = false, message = "The artboard is not part of this shortuct."});
			}

			// The manifest argument is null here; the manifest that comes back supplies the main
			// asset and sub-assets used below.
			var (artboardJs, actions, manifest) = await Artboard.Get(_Db, artboard, null);
			var assetsDict = new Dictionary<string, Asset>();
			// Dictionary.Add throws on a repeated key, so a sub-asset sharing the main asset's id
			// would end the request with an exception.
			assetsDict.Add(manifest.ArtboardAsset.Id.ToString(), manifest.ArtboardAsset);
			foreach (var asset in manifest.SubAssets)
			{
				assetsDict.Add(asset.Id.ToString(), asset);
			}

			var imagesDict = assetsDict.ToDictionary(a => a.Key,
				a => GetAssetFileUrl(project.Id, shortcutKey.Shortcut,
					artboard.Id,
					artboard.CurrentRevisionNumber, a.Value));

			// Thumbnail entries can be null: GetExpoImagePath returns null for any asset without a
			// ThumbFileName.
			var thumbnailsDict = assetsDict.ToDictionary(a => a.Key,
				a => GetAssetFileUrl(project.Id, shortcutKey.Shortcut,
					artboard.Id,
					artboard.CurrentRevisionNumber, a.Value, true));

			return Json(new
			{
				success = true,
				artboard = artboardJs,
				images = imagesDict,
				assets = assetsDict,
				thumbnails = thumbnailsDict
			});
		}

		/// <summary>
		/// Streams a stored file by its storage path and sets the caching headers. Downloading and
		/// validation failures are logged with a fresh id and answered with 404. The flag f picks
		/// no-store over a one-year public cache. GetBgImgFileUrl appends ?f=true, so background
		/// images take the no-store branch. URLs from GetExpoImagePath carry no flag, so assets get
		/// the long max-age.
		/// </summary>
		[AllowHttpOverride, AllowReadOnlyMode]
		public async Task<ActionResult> GetExpoImage(string path, bool f = false)
		{

			TimeSpan maxAge = TimeSpan.FromDays(365);

			try
			{
				// The extension keeps its leading dot (".png"); it is passed to the validity check
				// and compared with ".svg" below.
				string extention = Path.GetExtension(path);
				(MemoryStream, string) file;

				try
				{
					// The tuple holds the file content as Item1 and its content type as Item2;
					// both go to File at the end.
					file = await AxStorage.DownloadFileToStreamAsync(ExpoUtil.S3_BUCKET, path);

					// Throwing here sends an invalid file through the same logging and 404 path as
					// a failed download.
					bool isValid = await ExpoUtil.VerifyArtboardFile(file.Item1, extention);
					if (!isValid) 
					{
						throw new Exception($"Artboard file '{path}' is not valid");
					}
				}
				catch (Exception ex)
				{
				    // The generated id is written both to the log entry and to the response
				    // header, so a failed request can be matched with its log record.
				    var exId = Guid.NewGuid();
				    Log.LogExceptionWithId(exId, ex);
	                Response.Headers[HeaderNames.X_Exception_Id] = exId.ToString();

	                return NotFound();
				}

				if (f)
				{
					Response.GetTypedHeaders().CacheControl = new Microsoft.Net.Http.Headers.CacheControlHeaderValue
					{
						Public = true,
						NoStore = true,
					};
				}
				else
				{
					Response.GetTypedHeaders().CacheControl = new Microsoft.Net.Http.Headers.CacheControlHeaderValue
					{
						Public = true,
						MaxAge = maxAge,
					};
				}

				// Dislodge the browser from displaying svgs
	            if (string.Equals(extention, ".svg", StringComparison.OrdinalIgnoreCase))
	            {
	                Response.GetTypedHeaders().ContentDisposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
	                {
	                    FileName = Path.GetFileName(path)
	                };
	            }

	            // FileStreamResult writes the memory stream as the body and disposes it
	            // afterwards; Item2 becomes the Content-Type.
	            return File(file.Item1, file.Item2);
			}
			catch
			{
				// Any other failure, such as setting headers, also becomes a 404, but without a
				// log entry.
				return NotFound();
			}

		}

		/// <summary>
		/// Same payload as GetFullProject; archivedOnly narrows the artboard set to archived ones.
		/// </summary>
		[HttpGet]
		[IsJson, PrototypeLoad, Authentication(AuthenticationRole.Viewer), AllowReadOnlyMode]
		public async Task<ActionResult> GetStaticContent(string shortcut, ShortcutKey shortcutKey, bool archivedOnly = false)
		{
			_DbSessionManager.Cleanup();
			var content = await GetContent(shortcutKey, archivedOnly);
			return content;
		}

		/// <summary>
		/// Builds the full static payload. It loads project, masters and artboards, fetches every
		/// artboard and master concurrently, then collects assets and URLs. Artboard main assets
		/// are keyed by artboard id, sub-assets by their own asset id. Any exception, including a
		/// duplicate key in the dictionaries, is logged and turned into a plain failure.
		/// </summary>
		private async Task<ActionResult> GetContent(ShortcutKey shortcutKey, bool archivedOnly = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			try
			{
				var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
				var (tProject, tMasters, tArtboards) = await Project.Get(_Db, project, shortcutKey.Shortcut);

				if (archivedOnly)
				{
					// Only artboards are filtered; masters are returned in full even when
					// archivedOnly is set.
					tArtboards = tArtboards.Where(x => x.ArchiveDate.HasValue).ToList();
				}

				// All artboard loads start before the first await; Task.WhenAll returns results in
				// the same order as the input array.
				var taskArtboards = tArtboards
					.Select(x => Artboard.Get(_Db, x))
					.ToArray();
				var artboards = await Task.WhenAll(taskArtboards);

				var taskMasters = tMasters.Select(x => Master.Get(_Db, x)).ToArray();
				var mastersJs = await Task.WhenAll(taskMasters);

				var imageLinks = new Dictionary<string, string>();
				var thumbnailLinks = new Dictionary<string, string>();
				var assetsDict = new Dictionary<string, Asset>();

				foreach (var tuple in artboards)
				{
					// Each tuple is (artboard model, actions, manifest); the main asset is stored
					// under the artboard's id, not the asset's own id.
					var id = tuple.Item1.Id.ToString();
					var assetJs = tuple.Item3.ArtboardAsset;
					assetsDict.Add(id, assetJs);
					imageLinks.Add(id, GetAssetFileUrl(project.Id, shortcutKey.Shortcut, tuple.Item1.Id,
						tuple.Item1.CurrRevision, assetJs));
					thumbnailLinks.Add(id, GetAssetFileUrl(project.Id, shortcutKey.Shortcut, tuple.Item1.Id,
						tuple.Item1.CurrRevision, assetJs, true));
				}

				// Second pass adds sub-assets under their own ids; an id equal to an artboard id
				// or another sub-asset throws and ends in the catch below.
				foreach (var tuple in artboards)
				{
					foreach (var asset in tuple.Item3.SubAssets)
					{
						var id = asset.Id.ToString();
						assetsDict.Add(id, asset);
						imageLinks.Add(id, GetAssetFileUrl(project.Id, shortcutKey.Shortcut, tuple.Item1.Id,
							tuple.Item1.CurrRevision, asset));
						thumbnailLinks.Add(id, GetAssetFileUrl(project.Id, shortcutKey.Shortcut, tuple.Item1.Id,
							tuple.Item1.CurrRevision, asset, true));
					}
				}

				string bgLink = null;
				// The background link is built only for web devices whose platform reports a
				// background image; the cast relies on IsWeb guaranteeing a WebPlatform.
				if (project.Device.IsWeb() && ((WebPlatform)Platform.FromProject(project)).HasBackgroundImage)
				{
					bgLink = GetBgImgFileUrl(project, shortcutKey.Shortcut);
				}

				return Json(new ResponseObject<ValdeRo.Shared.Models.Expo.ExpoStaticContent>
				{
					success = true,
					data = new ValdeRo.Shared.Models.Expo.ExpoStaticContent
					{
						project = tProject,
						masters = mastersJs.ToDictionary(x => x.Item1.Id, x => x.Item1),
						artboards = artboards.ToDictionary(a => a.Item1.Id.ToString(), a => a.Item1),
						assets = assetsDict,
						images = imageLinks,
						thumbnails = thumbnailLinks,
						bgImgLink = bgLink,
					}
				});
			}
			catch (Exception ex)
			{
				// Logs and returns the generic failure, so the client cannot tell a missing
				// project from a storage or duplicate-key error.
				Log.Error("Error loading static content for Expo Project", ex);
				return Json(ResponseObject.Fail);
			}
		}

		/// <summary>
		/// Full-content variant without the archive filter; the null/deleted check is repeated
		/// inside GetContent.
		/// </summary>
		[PrototypeLoad]
		[Authentication(AuthenticationRole.Viewer)]
		[AllowHttpOverride]
		[AllowReadOnlyMode]
		[MiddlewareFilter(typeof(CompressionPipeline))]
		[LicenseCheck]
		public async Task<ActionResult> GetFullProject(string shortcut, ShortcutKey shortcutKey)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();
			var content = await GetContent(shortcutKey, false);
			return content;
		}

		/// <summary>
		/// Builds the relative image path "/gei/{shortcutKey}/{asset folder}{file}". The folder
		/// comes from the project id, artboard id and revision number. A bumped revision therefore
		/// yields a path built from the new revision, as in SketchSync. Thumbnail requests for
		/// assets with no ThumbFileName return null.
		/// </summary>
		public static string GetExpoImagePath(Guid projectId, string shortcutKey, Guid artboardId, int rev, Asset asset, bool isThumbnail = false)
		{
			if (isThumbnail && string.IsNullOrEmpty(asset.ThumbFileName))
			{
				return null;
			}

			var projectPaths = new ExpoProjectPaths(projectId);
			var path = projectPaths.S3AssetFolderPath(artboardId, rev) + (isThumbnail ? asset.ThumbFileName : asset.FileName);
			return $"/gei/{shortcutKey}/{path}";
		}

		[NonAction]
		private string GetAssetFileUrl(Guid projectId, string shortcutKey, Guid artboardId, int rev, Asset asset, bool isThumbnail = false)
		{
			// A null path (no thumbnail) passes through unchanged instead of becoming a bare CDN
			// prefix.
			var path = GetExpoImagePath(projectId, shortcutKey, artboardId, rev, asset, isThumbnail);
			if (path == null)
			{
				return null;
			}
            
			// Prepends the CDN base and normalizes the result against the current request context.
			return HttpContext.NormalizeUrl(_Current.ProjectResxCdnBaseUrl + path);
		}
		
		/// <summary>
		/// Returns null unless the project is a web device with a background image. The stored path
		/// depends on the background image's extension.
		/// </summary>
		[NonAction]
		private string GetBgImgFileUrl(ExpoProject project, string shortcutKey)
		{
			if (project.Device.IsWeb() && project.HasBackgroundImage)
			{
				var projectPaths = new ExpoProjectPaths(project.Id);
				// A null storage path becomes an empty string, giving a URL that ends in
				// "/gei/{shortcutKey}/?f=true".
				var path = projectPaths.S3BackgroundImgPath(((WebPlatform)Platform.FromProject(project)).BackgroundImageExt) ?? "";
				var bgPath = $"{_Current.ProjectResxCdnBaseUrl}/gei/{shortcutKey}/{path}?f=true";
				return HttpContext.NormalizeUrl(bgPath);
			}

			return null;
		}

		/// <summary>
		/// Creates a project with default settings in the root of the user's default filesystem,
		/// and creates that filesystem first when none exists. It then redirects to the project's
		/// overview page, or to the site root when creation failed.
		/// </summary>
		[HttpGet]
		[Route("/clickthrough/new")]
		[NodeLoad]
		[Authentication(AuthenticationRole.User)]
		public async Task<ActionResult> New(User currentUser, [FromServices] FilesystemService filesystemService)
		{
			var session = _DbSessionManager.Current();
			var fileSystem = Filesystem.GetUserDefaultFilesystem(currentUser, session);
			var parentFolder = fileSystem != null ? FilesystemNode.GetRootFolderForFilesystem(fileSystem, session)
				: (await filesystemService.CreateUserDefaultFilesystem(currentUser, HttpContext.GetSubInstanceGuid())).FilesystemFolder;

			// Only the type is set, so CreateNew falls back to the Custom device and to
			// orientation from zero width and height (portrait).
			var createRequest = new CreateExpoShortcutRequest { Type = FileType.Expo };

			var (shortcut, node, message) = await CreateNew(currentUser, parentFolder, createRequest);

			if (shortcut == null)
			{
				return Redirect("~/");
			}

			// The shortcut is lowercased in the redirect path.
			string url = "project/" + shortcut.Shortcut.ToLower() + "/overview/";
			string axShareClientUrl = this.HttpContext.GetCurrentAxShareClientUrl();
			string redirectUrl = UrlUtil.Combine(axShareClientUrl, url);
			return Redirect(redirectUrl);
		}

		/// <summary>
		/// JSON creation endpoint; the parent folder may arrive as a node or be derived from a
		/// filesystem.
		/// </summary>
		[HttpPost]
		[IsJson]
		[NodeLoad, FilesystemLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstanceLicenseAudit(true)]
		[LicenseCheck]
		public async Task<ActionResult> Create(string token, User currentUser, string folderId, FilesystemNode fsNode, string filesystemId, Filesystem filesystem, CreateExpoShortcutRequest request)
		{
			// When only a filesystem is bound, its root folder becomes the parent; if neither is
			// bound, CreateNew reports an invalid parent folder.
			if (filesystem != null && fsNode == null)
			{
				var session = _DbSessionManager.Current();
				fsNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
			}
			return await CreateProject(currentUser, fsNode, request);
		}

		/// <summary>
		/// Stores the zoom against the shortcut id; the write is scoped by shortcut, so no artboard
		/// ownership check is needed.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<ActionResult> SetZoom(string token, User currentUser, string shortcut, [FromBody] SetZoomRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoProject.SetZoomByShortcut(_Db, shortcutKey.Id, request.zoom);
			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Sync from a design app plugin. A multipart request carries manifest.json plus files
		/// named in it. Each manifest artboard is matched by SourceId within the project, or else
		/// created and appended to the list. Its assets are uploaded, its asset manifest stored for
		/// the current revision, and its rows and package info written. Afterwards the method
		/// updates timestamps, optionally writes a publish note, feed item and email, then pushes a
		/// change notification and tracks analytics.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[IgnoreCorsGate]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<ActionResult> SketchSync(string token, User currentUser, SsoResponse ssoResponse,
			string shortcut, IFormCollection form, IFormFile[] fileData, ShortcutKey shortcutKey = null,
			bool isAjax = false, bool skipPublishNote = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			// The manifest is located by exact file name; every other uploaded file is matched
			// later by the FileName given in the manifest.
			var manifestFile = fileData.FirstOrDefault(c => c.FileName == "manifest.json");

			if (manifestFile == null)
			{
				return Json(new ResponseObject {success = false, message = "Sync manifest is missing"});
			}

			SyncManifest manifest;
			using (BinaryReader reader = new BinaryReader(manifestFile.OpenReadStream()))
			{
				// Reads the entire manifest into memory and decodes it as UTF-8 JSON; the length
				// is cast to int.
				byte[] data = reader.ReadBytes((int) manifestFile.Length);
				manifest = JsonConvert.DeserializeObject<SyncManifest>(System.Text.Encoding.UTF8.GetString(data));
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);

			var artboards = new List<Artboard>();
			var assets = new List<Asset>();
			var assetUrls = new List<string>();
			foreach (var manifestArtboard in manifest.Artboards)
			{
				// These lists are rebuilt per manifest artboard, so rows are written artboard by
				// artboard, not in one batch at the end.
				var artboardsToUpdate = new List<ExpoArtboard>();
				var artboardsToCreate = new List<ExpoArtboard>();
				var existingArtboard = await ExpoArtboard.GetBySourceId(_Db, manifestArtboard.Id, project.Id);

				if (existingArtboard != null)
				{
					if (existingArtboard.ExpoProjectId != project.Id)
					{
						throw new UnauthorizedAccessException();
					}
				}

				ExpoArtboard artboard;

				var artboardName = manifestArtboard.Name;

				if (existingArtboard == null)
				{
					// A new artboard is chained after the current last one. Earlier artboards of
					// this same sync are already created by the time the next iteration asks, so
					// multiple new artboards chain in manifest order.
					var lastArtboard = await ExpoArtboard.GetLastArtboardInProject(_Db, project.Id);
					var newArtboardDb = new ExpoArtboard
					{
						Name = artboardName,
						ExpoProjectId = project.Id,
						SourceId = manifestArtboard.Id
					};

					if (lastArtboard != null)
					{
						// The new artboard's Id is read before Create runs, so it exists once the
						// object is constructed.
						lastArtboard.NextArtboardId = newArtboardDb.Id;
						artboardsToUpdate.Add(lastArtboard);
					}

					artboardsToCreate.Add(newArtboardDb);
					artboard = newArtboardDb;
				}
				else
				{
					existingArtboard.Name = artboardName;
					// The revision is bumped before uploading, so assets, the manifest and
					// returned URLs all use the new revision number; e.g. revision 3 becomes 4.
					existingArtboard.CurrentRevisionNumber++;
					artboardsToUpdate.Add(existingArtboard);
					artboard = existingArtboard;
				}

				var assetManifest = new ArtboardAssetManifest();

				var mainAsset = manifestArtboard.Asset;
				// When the manifest has no main asset, or its file was not uploaded, an empty
				// asset manifest is still stored and the artboard still saved.
				if (mainAsset != null)
				{
					var mainAssetFile = fileData.FirstOrDefault(c => c.FileName == mainAsset.FileName);

					if (mainAssetFile != null)
					{
						// The main asset uses the artboard's id as its asset id; each sub-asset
						// gets a fresh Guid.
						var taskMainAsset = ExpoUtil.UploadAssetAsync(_Db, project.Id, artboard, mainAssetFile, artboard.Id,
							mainAsset.LayerId, mainAsset.Scale);
						// Sub-assets whose file is absent from the upload are skipped without
						// error. ToArray starts all their uploads at once.
						var subAssetsToUpload = manifestArtboard.SubAssets
							.Select(x => new {x, assetId = Guid.NewGuid(), layerId = x.LayerId, file = fileData.FirstOrDefault(c => c.FileName == x.FileName), scale =  x.Scale})
							.Where(x => x.file != null)
							.Select(x => ExpoUtil.UploadAssetAsync(_Db, project.Id, artboard, x.file, x.assetId, x.layerId, x.scale))
							.ToArray();

						Asset artboardAsset = null;
						// A failure in any upload is logged here instead of rethrown; the main
						// asset's result decides whether the request continues.
						try
						{
							artboardAsset = await taskMainAsset;
							await Task.WhenAll(subAssetsToUpload);
						}
						catch (Exception e)
						{
							Log.Error("Error during Expo artboard asset upload", e);
						}

						// Returns before this artboard's rows are written; artboards handled in
						// earlier iterations stay saved.
						if (artboardAsset == null)
						{
							var message = "Failed to upload artboard main asset";
							Log.Error(message);
							return Json(ResponseObject.FailWithMessage(message));
						}

						// Keeps only sub-uploads that finished successfully, so a failed sub-asset
						// is left out of the manifest instead of failing the sync.
						var subAssets = subAssetsToUpload
							.Where(t => t.Status == TaskStatus.RanToCompletion)
							.Select(t => t.Result)
							.ToList();

						// The manifest's sub-asset list is copied before the main asset is
						// appended, so the response lists include the main asset but SubAssets
						// does not.
						assetManifest.SubAssets = subAssets.ToList();
						assetManifest.ArtboardAsset = artboardAsset;

						subAssets.Add(artboardAsset);
						var artboardUrls = subAssets.Select(x => GetAssetFileUrl(project.Id, shortcutKey.Shortcut,
							artboard.Id,
							artboard.CurrentRevisionNumber, x));
						assets.AddRange(subAssets);
						assetUrls.AddRange(artboardUrls);
					}
				}

				await ExpoUtil.UploadAssetManifest(project.Id, artboard.Id, artboard.CurrentRevisionNumber, assetManifest);

				var artboardJs = (await Artboard.Get(_Db, artboard, assetManifest)).Item1;
				artboards.Add(artboardJs);

				// Inserts run before updates, so the new row exists before the previous last
				// artboard is saved pointing at it.
				foreach (var newArtboardDb in artboardsToCreate)
				{
					await newArtboardDb.Create(_Db);
				}

				foreach (var updArtboardDb in artboardsToUpdate)
				{
					await updArtboardDb.Update(_Db);
				}

				// add package info
				var newPpi = false;
				// Package info is keyed by project, shortcut and artboard; it is created on first
				// sync of an artboard and updated afterwards.
				var ppi = await DapperPackageInfo.Get(_Db, project.Id, shortcutKey.Id, artboard.Id);
				if (ppi == null)
				{
					newPpi = true;
					ppi = new DapperPackageInfo
					{
						PrototypeId = project.Id,
						ShortcutId = shortcutKey.Id,
						PackageId = artboard.Id,
					};
				}

				// Page name falls back to the main asset's file name when the trimmed artboard
				// name is empty.
				ppi.PageName = string.IsNullOrEmpty(artboard.Name.Trim()) ? manifestArtboard.Asset?.FileName : artboard.Name.Trim();
				ppi.PageTitle = "";
				ppi.FileName = mainAsset?.FileName;

				if (newPpi)
				{
					await ppi.Create(_Db);
				}
				else
				{
					await ppi.Update(_Db);
				}
			}

			await ExpoProject.UpdateModifiedStamp(_Db, project.Id);
			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			var session = _DbSessionManager.Current();

			// The filesystem entry for the shortcut feeds both the publish note and the push
			// notification.
			var fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
			if (!skipPublishNote)
			{
				// skipPublishNote suppresses the note, the feed entry and the email, but not the
				// push notification or analytics.
				var (publishNote, mentionedUsers) = await _ShortcutKeyService.CreatePublishNote(currentUser, fsEntry, form.GetPublishNoteModel());
				var mentionedUserIds = mentionedUsers.Select(mentionedUser => mentionedUser.Id).ToList();

				await _FeedService.CreateEditDeleteShortcut(session,
					ShortcutItem.ShortcutAction.Edit,
					shortcutKey,
					currentUser,
					mentionedUserIds,
					publishNote);

				var notification = new ShortcutNotificationOptions
				{
					Action = NotificationAction.Updated,
					ShortcutId = shortcutKey.Id,
					Creator = currentUser,
					CreatorSso = ssoResponse,
					TargetPrototypeId = shortcutKey.TargetPrototype.Id,
					HostUrl = this.HttpContext.GetCurrentAxShareHostSecureUrl(),
					Message = publishNote?.Description.GetCleanTextFromRichString(),
					PublishNoteId = publishNote?.Id,
					MentionedUsers = mentionedUsers
				};

				_NotificationService.SendPublishInfoEmail(notification);
			}

			await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, fsEntry, currentUser));

            // The "source" value separates plugin uploads from web uploads, which AddArtboard
            // records as "web".
            await _AnalyticsService.TrackEvent(currentUser, "Uploaded clickthrough",
                new Dictionary<string, string>
                {
                    {"shortcut", shortcutKey.Shortcut},
                    {"source", "design app plugin"}
                });

            return Json(new ResponseObject<object>
			{
				success = true,
				data = new {artboards, assets, assetUrls}
			});
		}

		/// <summary>
		/// Switches the project's device or size and rescales every hotspot first. Master actions
		/// use one project-wide ratio. Artboard actions use a ratio that depends on whether Web is
		/// the target or the source. The preset dimensions are then applied, the project saved, and
		/// the rebuilt platform returned.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> UpdatePlatform(User currentUser, string shortcut, [FromBody] UpdatePlatformRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			// Ratio of new width to old project width, e.g. 375 to 750 gives 2.0; a 100x40 hotspot
			// at (10,20) becomes 200x80 at (20,40).
			var projectScale = (double)request.platform.Settings.Dimensions.Width / project.Width;

			var masters = await ExpoMaster.GetByProject(_Db, project.Id);
			foreach (var master in masters)
			{
				var actions = await ExpoAction.GetByMaster(_Db, master.Id);
				await UpdatePlatformActionSizes(actions, projectScale);
			}

			var artboards = await ExpoArtboard.GetByProject(_Db, project.Id);

			foreach (var artboard in artboards)
			{
				double scale;

				// Moving to Web scales by the artboard image's pixel width over the old project
				// width, e.g. a 750px image in a 375-wide project gives 2.0.
				if (request.platform.Device == DeviceType.Web)
				{
					//Setting platform to Web. Will use artboard size in pixels to calculate actions size scale
					var manifest = await Artboard.GetArtboardAssetManifest(project.Id, artboard.Id, artboard.CurrentRevisionNumber);
					scale = (double)manifest.ArtboardAsset.Dimensions.Width / project.Width;
				}
				else if (project.Device == DeviceType.Web)
				{
					//Setting platform from Web to device.
					// Each artboard has to be resized relative to its physical size in pixels
					var manifest = await Artboard.GetArtboardAssetManifest(project.Id, artboard.Id, artboard.CurrentRevisionNumber);
					// Moving from Web scales by the new device width over the image width, e.g.
					// 375 over 1500 gives 0.25.
					scale = (double)request.platform.Settings.Dimensions.Width / manifest.ArtboardAsset.Dimensions.Width;
				}
				else
				{
					scale = projectScale;
				}

				var actions = await ExpoAction.GetByArtboard(_Db, artboard.Id);
				await UpdatePlatformActionSizes(actions, scale);
			}

			// Named devices with preset dimensions override the requested size. This runs after
			// the scaling loops, which used the width from the request.
			if (request.platform.Device != DeviceType.Custom &&
				request.platform.Device != DeviceType.Web &&
				PlatformInfo.DeviceSettings[request.platform.Device].Dims != null)
			{
				request.platform.Settings.Dimensions = PlatformInfo.DeviceSettings[request.platform.Device].Dims.Value;
			}

			// Copies the platform settings onto the project entity; the response rebuilds the
			// platform from that entity.
			request.platform.ApplyTo(project);
			await project.Update(_Db);
			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<object>
			{
				success = true,
				data = new {platform = Platform.FromProject(project)}
			});
		}

		/// <summary>
		/// Scales and rounds each coordinate independently and saves each action in turn.
		/// Math.Round's default rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
		/// </summary>
		async Task UpdatePlatformActionSizes(IEnumerable<ExpoAction> actions, double scale)
		{
			foreach (var action in actions)
			{
				action.Width = (int)Math.Round(action.Width * scale);
				action.Height = (int)Math.Round(action.Height * scale);
				action.X = (int)Math.Round(action.X * scale);
				action.Y = (int)Math.Round(action.Y * scale);
				await action.Update(_Db);
			}
		}

		/// <summary>
		/// Web upload: each uploaded file, once verified, becomes a new artboard appended to the
		/// end of the list with a single main asset at scale 1.0. Its package info is created and
		/// the artboard is indexed. The first failure stops the loop and returns failure, leaving
		/// files processed before it saved.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> AddArtboard(string token, User currentUser, SsoResponse ssoResponse, string shortcut,
		IFormCollection form, IFormFile[] fileData, ShortcutKey shortcutKey = null, bool isAjax = false, bool skipPublishNote = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			// License gate: an Expo shortcut in a sub-instance, owned by an enterprise user who is
			// neither whitelisted nor on an active trial, is rejected; the same test appears in
			// DeleteArtboard(s) and CreateNew.
			if (shortcutKey.Type == FileType.Expo && this.HttpContext.IsSubInstance() && currentUser.IsRpEnterprise && (currentUser.IsWhitelisted == false && currentUser.IsTrialActive(shortcutKey.SubInstanceId) == false))
			{
				return Json(ResponseObject.FailWithMessage("Your account's license needs to be verified. To continue, please publish an Quaratia RP project from Quaratia RP Enterprise or contact your system administrator."));
			}

			_DbSessionManager.Cleanup();

			var artboards = new List<Artboard>();
			var assets = new List<Asset>();
			var assetUrls = new List<string>();

			// Files are taken from the form read here, not from the bound fileData parameter.
			var reqForm = await this.Request.ReadFormAsync();
			var internalFileData = reqForm.Files;

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			var node = FilesystemNode.GetFromTargetShortcut(shortcut, _DbSessionManager.CurrentRead());

			foreach (var file in internalFileData)
			{
				try
				{
					bool isValid = await ExpoUtil.VerifyArtboardFile(file);
					if (!isValid)
					{
						throw new Exception($"Artboard file '{file.FileName}' is not valid");
					}

					var newArtboard = new ExpoArtboard
					{
						Name = file.FileName,
						ExpoProjectId = project.Id
					};
					// Uploads from the web have no design-tool source, so the artboard's own id
					// doubles as its SourceId.
					newArtboard.SourceId = newArtboard.Id.ToString();

					// Find the last artboard in project and add this one to the end of the linked list
					var lastArtboard = await ExpoArtboard.GetLastArtboardInProject(_Db, project.Id);
					if (lastArtboard != null)
					{
						lastArtboard.NextArtboardId = newArtboard.Id;
						await lastArtboard.Update(_Db);
					}

					// Asset id equals the artboard id, the layer id is the empty Guid in string
					// form, and the scale is 1.0.
					var newAsset = await ExpoUtil.UploadAssetAsync(_Db, project.Id, newArtboard, file, newArtboard.Id,
						Guid.Empty.ToString(), 1.0d);
					assets.Add(newAsset);

					var manifest = new ArtboardAssetManifest { ArtboardAsset = newAsset };
					await ExpoUtil.UploadAssetManifest(project.Id, newArtboard.Id, newArtboard.CurrentRevisionNumber, manifest);
					var artboardUrl = GetAssetFileUrl(project.Id, shortcutKey.Shortcut, newArtboard.Id, newArtboard.CurrentRevisionNumber, newAsset);
					assetUrls.Add(artboardUrl);

                    var artboardJs = (await Artboard.Get(_Db, newArtboard, manifest)).Item1;
					artboards.Add(artboardJs);

					// The artboard row is inserted only after its asset and manifest are stored,
					// so a failed upload leaves no new row for it.
					await newArtboard.Create(_Db);

					var ppi = new DapperPackageInfo {
						PrototypeId = project.Id,
						PackageId = newArtboard.Id,
						ShortcutId = shortcutKey.Id,
						PageName = string.IsNullOrEmpty(newArtboard.Name.Trim()) ? newAsset.OriginalFileName : newArtboard.Name.Trim(),
						PageTitle = "",
						FileName = newAsset.FileName,
					};
					await ppi.Create(_Db);

					// Timestamps are touched per file and again after the loop.
					await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

					await _IndexService.IndexNewArtboard(node, newArtboard, currentUser);
				}
				catch (Exception ex)
				{
					Log.Error("Failed asset - artboard creation!", ex);
					return Json(new ResponseObject() {success = false, message = "Failed to save project zoom"});
				}
			}

			await project.Update(_Db);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			var session = _DbSessionManager.Current();
			var fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

			if (!skipPublishNote)
			{
				var (publishNote, mentionedUsers) = await _ShortcutKeyService.CreatePublishNote(currentUser, fsEntry, form.GetPublishNoteModel());
				var mentionedUserIds = mentionedUsers.Select(mentionedUser => mentionedUser.Id).ToList();

				await _FeedService.CreateEditDeleteShortcut(session,
					ShortcutItem.ShortcutAction.Edit,
					shortcutKey,
					currentUser,
					mentionedUserIds,
					publishNote);

				var notification = new ShortcutNotificationOptions
				{
					Action = NotificationAction.Updated,
					ShortcutId = shortcutKey.Id,
					Creator = currentUser,
					CreatorSso = ssoResponse,
					TargetPrototypeId = shortcutKey.TargetPrototype.Id,
					HostUrl = this.HttpContext.GetCurrentAxShareHostSecureUrl(),
					Message = publishNote?.Description.GetCleanTextFromRichString(),
					PublishNoteId = publishNote?.Id,
					MentionedUsers = mentionedUsers
				};

				_NotificationService.SendPublishInfoEmail(notification);
			}

			await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, fsEntry, currentUser));

            await _AnalyticsService.TrackEvent(currentUser, "Uploaded clickthrough",
                new Dictionary<string, string>
                {
                    {"shortcut", shortcutKey.Shortcut},
                    {"source", "web"}
                });

            return Json(new ResponseObject<object>
			{
				success = true,
				data = new {artboards, assets, assetUrls}
			});
		}

		/// <summary>
		/// Deletes one artboard after confirming it belongs to the shortcut's project, then
		/// notifies listeners of the change.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> DeleteArtboard(string token, User currentUser, string shortcut, [FromBody] DeleteArtboardRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			if (shortcutKey.Type == FileType.Expo && this.HttpContext.IsSubInstance() && currentUser.IsRpEnterprise && (currentUser.IsWhitelisted == false && currentUser.IsTrialActive(shortcutKey.SubInstanceId) == false))
			{
				return Json(ResponseObject.FailWithMessage("Your account's license needs to be verified. To continue, please publish an Quaratia RP project from Quaratia RP Enterprise or contact your system administrator."));
			}

			var artboardId = Guid.Parse(request.artboardId);
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, artboardId, null))
			{
				return Json(ResponseObject.Fail);
			}

			await this.DeleteArtboardsImpl(new[] { artboardId }, shortcutKey);

			var session = _DbSessionManager.Current();
			var fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
			await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, fsEntry, currentUser));

			return Json(ResponseObject.Success);
		}


		/// <summary>
		/// Deletes several artboards. Every id is parsed and checked first, so one foreign or
		/// missing id rejects the whole batch before anything is deleted.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> DeleteArtboards(string token, User currentUser, string shortcut, [FromBody] DeleteArtboardsRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			if (shortcutKey.Type == FileType.Expo && this.HttpContext.IsSubInstance() && currentUser.IsRpEnterprise && (currentUser.IsWhitelisted == false && currentUser.IsTrialActive(shortcutKey.SubInstanceId) == false))
			{
				return Json(ResponseObject.FailWithMessage("Your account's license needs to be verified. To continue, please publish an Quaratia RP project from Quaratia RP Enterprise or contact your system administrator."));
			}

			var artboardIds = request.artboardIds.Select(Guid.Parse).ToList();
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			foreach (var artboardId in artboardIds)
			{
				if (!await BelongsToProject(project.Id, artboardId, null))
				{
					return Json(ResponseObject.Fail);
				}
			}

			await this.DeleteArtboardsImpl(artboardIds, shortcutKey);

			var session = _DbSessionManager.Current();
			var fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
			await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, fsEntry, currentUser));

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Deletion order matters. For each artboard, issues are found through the NHibernate
		/// session, and their mentions and read markers are removed before the issues. Artboard
		/// rows are then deleted through Dapper, the project saved, timestamps touched, and the
		/// artboards removed from the search index in one batch.
		/// </summary>
		[NonAction]
		private async Task DeleteArtboardsImpl(IEnumerable<Guid> artboardIds, ShortcutKey shortcutKey)
		{
			var session = _DbSessionManager.Current();
			var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

			foreach (var artboardId in artboardIds)
			{
				var issues = Issue.GetIssuesByPackageAndShortcut(artboardId, shortcutKey, session);
				await Mention.Delete(issues, session);
				UserIssueRead.DeleteForIssue(issues, session);
				Issue.Delete(issues, session);
			}

			_DbSessionManager.Cleanup();
			foreach (var artboardId in artboardIds)
			{
				var artboard = await ExpoArtboard.Get(_Db, artboardId);
				await ExpoArtboard.DeleteArtboard(_Db, artboard);
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			await project.Update(_Db);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			// The filesystem node was read before any deletion, so the index batch call gets the
			// node as it was.
			await _IndexService.BatchDeleteArtboard(node, artboardIds);
		}

		/// <summary>
		/// Moves the target artboard so it sits directly before the tail artboard, or at the end
		/// when no tail is given. Example A→B→C→D, moving B before D: A points to C, C points to B,
		/// B points to D, giving A→C→B→D. Moving A to the end of A→B→C: no prev, the artboard with
		/// no next (C) points to A, and A's next becomes null, giving B→C→A.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> ReorderArtboard(string token, User currentUser, string shortcut, [FromBody] ReorderArtboardRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			var targetAbId = Guid.Parse(request.targetAbId);
			// A missing tail id becomes Guid.Empty, meaning "append at the end".
			Guid tailAbId = string.IsNullOrEmpty(request.tailAbId) ? Guid.Empty : Guid.Parse(request.tailAbId);

			var toUpdate = new List<ExpoArtboard>();

			var targetAb = await ExpoArtboard.Get(_Db, targetAbId);
			var tailAb = tailAbId == Guid.Empty ? null : await ExpoArtboard.Get(_Db, tailAbId);

			// Both the target and any given tail must belong to this project.
			if (targetAb == null || targetAb.ExpoProjectId != project.Id || (tailAb != null && tailAb.ExpoProjectId != project.Id))
			{
				return Json(ResponseObject.Fail);
			}

			// Already in place when the target's next equals the tail (or both are empty at the
			// end), so nothing is written.
			if ((targetAb.NextArtboardId ?? Guid.Empty) == tailAbId)
			{
				return Json(ResponseObject.Success);
			}

			// Unlinks the target by pointing its predecessor at the target's old next.
			var prev = await ExpoArtboard.GetByNextArtboard(_Db, targetAb.Id, project.Id);
			if (prev != null)
			{
				prev.NextArtboardId = targetAb.NextArtboardId;
				toUpdate.Add(prev);
			}

			// Finds the artboard now pointing at the tail; with a null tail that is the current
			// last artboard. All lookups run before any update is saved, so they see the old
			// links.
			var newPrev = await ExpoArtboard.GetByNextArtboard(_Db, tailAbId == Guid.Empty ? null : (Guid?) tailAbId, project.Id);
			if (newPrev != null)
			{
				newPrev.NextArtboardId = targetAb.Id;
				toUpdate.Add(newPrev);
			}

			targetAb.NextArtboardId = tailAb?.Id;
			toUpdate.Add(targetAb);

			// The up to three changed rows are saved concurrently.
			var allTasks = toUpdate.Select(x => x.Update(_Db));
			await Task.WhenAll(allTasks);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Marks an owned artboard as archived; GetContent's archivedOnly filter keys off the
		/// resulting ArchiveDate.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> ArchiveArtboard(User currentUser, string shortcut, [FromBody] ArchiveArtboardRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			var artboardId = Guid.Parse(request.artboardId);
			if (!await BelongsToProject(project.Id, artboardId, null))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoArtboard.Archive(_Db, artboardId);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Reverses ArchiveArtboard for an owned artboard.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> UnarchiveArtboard(User currentUser, string shortcut, [FromBody] ArchiveArtboardRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			var artboardId = Guid.Parse(request.artboardId);
			if (!await BelongsToProject(project.Id, artboardId, null))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoArtboard.UnArchive(_Db, artboardId);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// isHeader selects whether the height goes to the artboard's header or its footer; the
		/// artboard id is parsed once per use.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> SetHeaderFooterHeight(User currentUser, string shortcut, [FromBody] SetHeaderFooterHeightRequest request, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, Guid.Parse(request.artboardId), null))
			{
				return Json(ResponseObject.Fail);
			}

			if (request.isHeader)
			{
				await ExpoArtboard.SetHeaderHeight(_Db, Guid.Parse(request.artboardId), request.height);
			}
			else
			{
				await ExpoArtboard.SetFooterHeight(_Db, Guid.Parse(request.artboardId), request.height);
			}

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Creates a hotspot on an artboard or a master. A missing master gets its own message;
		/// BelongsToProject then checks both ids against the project. The client's tag is echoed
		/// back so it can match the reply to its pending hotspot.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<ActionResult> AddHotspot(User currentUser, string shortcut, [FromBody] AddHotspotRequest model, ShortcutKey shortcutKey = null, bool isAjax = false)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			// Hotspot geometry and the link setting are both applied to the new action before it
			// is validated or inserted.
			var newAction = new ExpoAction { ExpoArtboardId = model.artboardId, ExpoMasterId = model.masterId };
			model.hotspot.Apply(newAction);
			model.setting.Apply(newAction);
			newAction.RelativeToBottom = model.relativeToBottom;

			if (model.masterId != null)
			{
				var master = await ExpoMaster.Get(_Db, model.masterId.Value);
				if (master == null)
				{
					return Json(ResponseObject.FailWithMessage("Specified Master doesn’t exist"));
				}
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, model.artboardId, model.masterId))
			{
				return Json(ResponseObject.Fail);
			}

			await newAction.Insert(_Db);

			var actionJs = Action.Get(newAction);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<HotspotAddResponse>
			{
				success = true,
				data = new HotspotAddResponse
				{
					tagVal = model.tag,
					action = actionJs
				}
			});
		}

		/// <summary>
		/// Ownership is checked twice: before editing, against the action's current artboard or
		/// master, and again after Apply. Apply can change the artboard or master ids, so the
		/// second check rejects moves into another project.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> EditHotspot(User currentUser, [FromBody] EditHotspotRequest model, string shortcut, ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			var action = await ExpoAction.Get(_Db, model.actionId);
			if (action == null || !await BelongsToProject(project.Id, action.ExpoArtboardId, action.ExpoMasterId))
			{
				return Json(ResponseObject.Fail);
			}

			model.Apply(action);
			if (!await BelongsToProject(project.Id, action.ExpoArtboardId, action.ExpoMasterId))
			{
				return Json(ResponseObject.Fail);
			}

			await action.Update(_Db);

			var actionJs = Action.Get(action);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<HotspotEditResponse>
			{
				success = true,
				data = new HotspotEditResponse
				{
					actionId = action.Id,
					action = actionJs
				}
			});
		}

		/// <summary>
		/// Deletes an owned action; isMaster and sourceId are echoed from the request for the
		/// client, and sourceId must parse as a Guid.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> DeleteHotspot(User currentUser, string shortcut, [FromBody] DeleteHotspotRequest model,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			_DbSessionManager.Cleanup();

			var actionId = Guid.Parse(model.actionId);
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			var existingAction = await ExpoAction.Get(_Db, actionId);
			if (existingAction == null || !await BelongsToProject(project.Id, existingAction.ExpoArtboardId, existingAction.ExpoMasterId))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoAction.Delete(_Db, actionId);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<HotspotDeleteResponse>
			{
				success = true,
				data = new HotspotDeleteResponse
				{
					isMaster = model.isMaster,
					sourceId = Guid.Parse(model.sourceId),
					actionId = Guid.Parse(model.actionId)
				}
			});
		}

		/// <summary>
		/// Creates a master in the project and attaches it to the given artboard; the response
		/// carries an empty action list because a new master has none.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> CreateMaster(User currentUser, string shortcut, [FromBody] CreateMasterRequest model,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);

			var artboardId = Guid.Parse(model.artboardId);
			if (!await BelongsToProject(project.Id, artboardId, null))
			{
				return Json(ResponseObject.Fail);
			}

			var master = new ExpoMaster { ExpoProjectId = project.Id, Name = model.name };
			await master.Create(_Db);

			await ExpoArtboard.AddMaster(_Db, artboardId, master.Id);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<CreateMasterJs>
			{
				success = true,
				data = new CreateMasterJs { Master = Master.Get(master, new ExpoAction[0])}
			});
		}

		/// <summary>
		/// Re-reads the master after renaming so the response reflects the stored row.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> RenameMaster(User currentUser, string shortcut, [FromBody] ModifyMasterRequest model,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var masterId = Guid.Parse(model.masterId);
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, null, masterId))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoMaster.Rename(_Db, masterId, model.name);

			var master = await ExpoMaster.Get(_Db, masterId);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<CreateMasterJs>
			{
				success = true,
				data = new CreateMasterJs { Master = (await Master.Get(_Db, master)).Item1 }
			});
		}

		/// <summary>
		/// Clones the master with "_copy" added to its name; Clone returns the new master and its
		/// cloned actions for the response.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> CopyMaster(User currentUser, string shortcut, [FromBody] ModifyMasterRequest model,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var masterId = Guid.Parse(model.masterId);
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, null, masterId))
			{
				return Json(ResponseObject.Fail);
			}

			var (newMaster, items) = await ExpoMaster.Clone(_Db, masterId, "_copy");

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(new ResponseObject<CreateMasterJs>
			{
				success = true,
				data = new CreateMasterJs { Master = Master.Get(newMaster, items)}
			});
		}

		/// <summary>
		/// Deletes an owned master by id.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> DeleteMaster(User currentUser, string shortcut, [FromBody] ModifyMasterRequest model,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var masterId = Guid.Parse(model.masterId);
			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, null, masterId))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoMaster.Delete(_Db, masterId);

			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Attaches an existing master to an artboard; both ids must belong to the project.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> AddMaster(User currentUser, string shortcut, [FromBody] ModifyMasterRequest request,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, Guid.Parse(request.artboardId), Guid.Parse(request.masterId)))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoArtboard.AddMaster(_Db, Guid.Parse(request.artboardId), Guid.Parse(request.masterId));
			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Calls ExpoArtboard.DeleteMaster for the artboard/master pair after both pass the
		/// ownership check.
		/// </summary>
		[HttpPost]
		[IsJson]
		[PrototypeLoad]
		[Authentication(AuthenticationRole.User)]
		[SubInstancePublisher]
		[LicenseCheck]
		public async Task<JsonResult> RemoveMaster(User currentUser, string shortcut, [FromBody] ModifyMasterRequest request,
			ShortcutKey shortcutKey = null)
		{
			if (shortcutKey == null || shortcutKey.DeletedOn != null)
			{
				return Json(ResponseObject.Fail);
			}

			var project = await ExpoProject.GetByShortcut(_Db, shortcutKey.Id);
			if (!await BelongsToProject(project.Id, Guid.Parse(request.artboardId), Guid.Parse(request.masterId)))
			{
				return Json(ResponseObject.Fail);
			}

			await ExpoArtboard.DeleteMaster(_Db, Guid.Parse(request.artboardId), Guid.Parse(request.masterId));
			await DapperLegacy.UpdateTimestamps(_Db, shortcutKey.Id, shortcutKey.TargetPrototype.Id);

			return Json(ResponseObject.Success);
		}

		/// <summary>
		/// Each id that is null or Guid.Empty is skipped, so (null, null) returns true. A present
		/// id fails when its row is missing or belongs to another project; e.g. a valid artboard
		/// with a foreign master returns false.
		/// </summary>
		[NonAction]
		private async Task<bool> BelongsToProject(Guid projectId, Guid? artboardId, Guid? masterId)
		{
			if (artboardId.HasValue && artboardId.Value != Guid.Empty)
			{
				var artboard = await ExpoArtboard.Get(_Db, artboardId.Value);
				if (artboard == null || artboard.ExpoProjectId != projectId)
				{
					return false;
				}
			}

			if (masterId.HasValue && masterId.Value != Guid.Empty)
			{
				var master = await ExpoMaster.Get(_Db, masterId.Value);
				if (master == null || master.ExpoProjectId != projectId)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Wraps CreateNew for JSON callers: on success returns the shortcut object plus its
		/// shortcut code and name; otherwise returns CreateNew's message.
		/// </summary>
		[NonAction]
		private async Task<ActionResult> CreateProject(User currentUser, FilesystemNode fsfolder, CreateExpoShortcutRequest request)
		{
			var (shortcut, node, message) = await CreateNew(currentUser, fsfolder, request);

			if (shortcut != null)
			{
				var js = new ShortcutCreateJs
				{
					Shortcut = FilesystemController.GetObjectForShortcut(this.HttpContext, node, shortcut, false, new ShortcutNotificationState()),
					Vars = new Dictionary<string, string>()
				};
				js.Vars.Add("shortcut", shortcut.Shortcut);
				js.Vars.Add("name", shortcut.Name);

				return Json(new ResponseObject<ShortcutCreateJs>
				{
					success = true,
					data = js
				});
			}

			return Json(ResponseObject.FailWithMessage(message));
		}

		/// <summary>
		/// Validation runs in order: missing parent, license gate, deleted parent. It then creates
		/// a blank prototype, creates the shortcut through the service, and links the two. The
		/// NHibernate transaction is committed so those rows are stored before the Dapper-based
		/// project generation. The result is (shortcut, node, empty string) on success or (null,
		/// null, message) on failure.
		/// </summary>
		[NonAction]
		private async Task<(ShortcutKey, FilesystemNode, string)> CreateNew(User currentUser, FilesystemNode fsNode, CreateExpoShortcutRequest request)
		{
			var session = _DbSessionManager.Current();
			var isSubInstance = this.HttpContext.IsSubInstance();

			if (fsNode == null)
			{
				return (null, null, "Parent folder is invalid.");
			}

			if (request.Type == FileType.Expo && isSubInstance)
			{
				if (currentUser.IsRpEnterprise && (currentUser.IsWhitelisted == false && currentUser.IsTrialActive(fsNode.Filesystem.SubInstanceId) == false))
				{
					return (null, null, "Your account's license needs to be verified. To continue, please publish an Quaratia RP project from Quaratia RP Enterprise or contact your system administrator.");
				}
			}

			if (fsNode.DeletedOn != null)
			{
				return (null, null, "Parent folder has been deleted.");
			}

			// A prototype not produced from RP, stamped with the current UTC time.
			var prototype = new Prototype
			{
				BasicLinks = false,
				FromRp = false,
				ResourceDirVersion = string.Empty,
				GenerationTimestamp = DateTime.UtcNow
			};

		    // Instant notifications are skipped and the shortcut is created as user-only.
		    var createShortcutResult = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, fsNode, FileType.Expo)
		    {
		        Name = request.Name,
		        Password = request.Password,
		        InsertLocation = request.InsertLocation,
		        InsertAfter = request.InsertAfter,
		        FeedbackEnabled = request.FeedbackEnabled,
                PublishNoteModel = request.GetPublishNoteModel(),
                SkipInstantNotification = true,
                IsUserOnly = true,
                Prototype = prototype
		    });

			if (!createShortcutResult.Success)
			{
				return (null, null, createShortcutResult.ErrorMessage);
			}

			createShortcutResult.ShortcutKey.SetTargetPrototype(prototype, _DbSessionManager.Current());

			// Starts a fresh transaction so the rest of the request still has an open one.
			session.GetCurrentTransaction().Commit();
			session.BeginTransaction();

			// Missing platform falls back to Custom.
			var device = request.Platform ?? DeviceType.Custom;
			var height = request.Height;
			var width = request.Width;
			// Portrait when height exceeds width or both are zero: 375x812 and 0x0 are portrait;
			// 1024x768 and 500x500 are landscape.
			var orientation = height > width || height == 0 && width == 0 ? Orientation.Portrait : Orientation.Landscape;

			var shortcutKey = createShortcutResult.ShortcutKey;
			await ExpoUtil.GenerateExpoProjectAsync(_Db, shortcutKey, shortcutKey.Name, device, orientation, new Dimensions(width, height));

			return (shortcutKey, createShortcutResult.FilesystemNode, string.Empty);
		}
	}
}
