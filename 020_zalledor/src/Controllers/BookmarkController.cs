/*
 * Creates, updates, reads and follows bookmarks. A bookmark is a shortcut key of type Bookmark
 * plus a Bookmark record that holds its URL. Create picks a target folder, checks write permission
 * and asks ShortcutKeyService for the key, then attaches a prototype and the Bookmark record
 * through the request's database session. The other actions get a shortcut key bound from the
 * route, reject any key that is not a bookmark, and look up the Bookmark from it. SetUrl can also
 * rename the node and reindex it.
 */
using System;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using System.Collections.Generic;
using zalledor.Authentication;
using zalledor.Security;
using zalledor.Services;
using zalledor.Services.Interfaces;

namespace zalledor.Controllers
{
    [OnPremDisabled]
    public class BookmarkController : Controller
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly ShortcutKeyService _ShortcutKeyService;
        private readonly IIndexService _IndexService;
        private readonly IAuthorizationService _AuthorizationService;

        public BookmarkController(DbSessionManager dbSessionManager, ShortcutKeyService shortcutKeyService, IIndexService indexService, IAuthorizationService authorizationService)
        {
            _DbSessionManager = dbSessionManager;
            _ShortcutKeyService = shortcutKeyService;
            _IndexService = indexService;
            _AuthorizationService = authorizationService;
        }

        [HttpPost]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [LicenseCheck]
        [Route("/bookmarks/create")]
        public async Task<ActionResult> Create(User currentUser, [ModelBinder(Name = "folderId")] FilesystemNode fsNode, [ModelBinder(Name = "filesystemId")] Filesystem filesystem, string name, string password, string url, InsertLocation insertLocation = InsertLocation.Start, string insertAfter = null)
        {
            var session = _DbSessionManager.Current();

            // If only a filesystem id is given, the bookmark goes into that filesystem's root
            // folder. If a folder id is given, it wins over the filesystem.
            if (filesystem != null && fsNode == null)
            {
                fsNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
            }
            if (fsNode == null)
            {
                return Json(ResponseObject.FailWithMessage("Location is invalid."));
            }
            // A folder whose DeletedOn is set cannot take new items.
            if (fsNode.DeletedOn != null)
            {
                return Json(ResponseObject.FailWithMessage("Parent folder has been deleted."));
            }

            // always fall back on any filesystem that is defined.
            if (filesystem == null)
            {
                filesystem = fsNode.Filesystem;
            }

            // The "Filesystem.Write" policy is checked against the folder's own filesystem, using
            // the request principal rather than the bound currentUser.
            var authorizationResult = await _AuthorizationService.AuthorizeAsync(User, fsNode.Filesystem, "Filesystem.Write");

            if (!authorizationResult.Succeeded)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permissions to perform this action."));
            }

            // The bookmark's prototype holds no generated content: BasicLinks and FromRp are
            // false, ResourceDirVersion is empty, and it is stamped with the current UTC time.
            var prototype = new Prototype()
            {
                BasicLinks = false,
                FromRp = false,
                ResourceDirVersion = "",
                GenerationTimestamp = DateTime.UtcNow
            };

            // InsertLocation (Start by default) and InsertAfter go straight to the service. If it
            // fails, its error message is returned to the client unchanged.
            var result = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, fsNode, FileType.Bookmark)
            {
                Name = name,
                Password = password,
                InsertLocation = insertLocation,
                InsertAfter = insertAfter,
                Prototype = prototype
            });

            if (!result.Success)
            {
                return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
            }

            // The prototype object given to the service is linked to the new key here. The
            // Bookmark record is created only after that link is set.
            result.ShortcutKey.SetTargetPrototype(prototype, session);

            var bookmark = Bookmark.Create(result.ShortcutKey, session);

            // A null or empty url leaves the new bookmark without a URL until SetUrl is called.
            if (!String.IsNullOrEmpty(url))
            {
                bookmark.SetUrl(url, session);
            }

            // Vars carries the new key's shortcut and name next to the filesystem object built for
            // the created node.
            var response = new ShortcutCreateJs()
            {
                Shortcut = FilesystemController.GetObjectForShortcut(HttpContext, result.FilesystemNode,
                    result.ShortcutKey, false),
                Vars = new Dictionary<string, string>() { { "shortcut", result.ShortcutKey.Shortcut }, { "name", result.ShortcutKey.Name } }
            };

            return Json(new ResponseObject<ShortcutCreateJs>() { success = true, data = response }); 
        }

        [HttpPost]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Write")]
        [LicenseCheck]
        [Route("/bookmarks/{shortcutKey}")]
        public async Task<ActionResult> SetUrl(ShortcutKey shortcutKey, string url, string name)
        {
            // Only the key type is checked here. Access is handled by the AuthorizeShortcutKey
            // attribute before the body runs.
            if (shortcutKey.Type != FileType.Bookmark)
            {
                return Json(ResponseObject.FailWithMessage("Cannot set URL for non-bookmark type."));
            }

            ISession session = _DbSessionManager.Current();
            Bookmark bookmark = Bookmark.GetFromTargetShortcut(shortcutKey, session);

            if (bookmark == null)
            {
                return Json(ResponseObject.FailWithMessage("Bookmark could not be found."));
            }

            // The URL is written even when url is null or empty. Only the name is optional.
            bookmark.SetUrl(url, session);

            // A non-empty name is written to both the key and its filesystem node, and AutoName is
            // cleared. The index is then updated for the renamed node.
            if (!String.IsNullOrEmpty(name))
            {
                var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                shortcutKey.AutoName = false;
                shortcutKey.Name = name;
                filesystemNode.Name = name;
                await _IndexService.IndexMovedNode(filesystemNode);
            }

            return Json(new ResponseObject<BookmarkJs> { success = true, data = new BookmarkJs() { Url = bookmark.Url } });
        }

        [HttpGet]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [LicenseCheck]
        [Route("/bookmarks/{shortcutKey}")]
        public ActionResult GetUrl(ShortcutKey shortcutKey)
        {
            // Failures come back as JSON messages, while Navigate answers the same cases with 404.
            if (shortcutKey.Type != FileType.Bookmark)
            {
                return Json(ResponseObject.FailWithMessage("Cannot get URL for non-bookmark type."));
            }

            ISession session = _DbSessionManager.Current();

            Bookmark bookmark = Bookmark.GetFromTargetShortcut(shortcutKey, session);

            if (bookmark == null)
            {
                return Json(ResponseObject.FailWithMessage("Bookmark could not be found."));
            }

            return Json(new ResponseObject<BookmarkJs> { success = true, data = new BookmarkJs() { Url = bookmark.Url } });
        }


        [HttpGet]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [LicenseCheck]
        [Route("/bookmarks/{shortcutKey}/navigate")]
        public ActionResult Navigate(ShortcutKey shortcutKey)
        {
            // A key of the wrong type or a missing bookmark gives a plain 404, because this route
            // is followed as a link rather than called for JSON.
            if (shortcutKey.Type != FileType.Bookmark)
            {
                return NotFound();
            }

            ISession session = _DbSessionManager.Current();

            Bookmark bookmark = Bookmark.GetFromTargetShortcut(shortcutKey, session);

            if (bookmark == null)
            {
                return NotFound();
            }

            // Redirects to whatever URL is stored. ASP.NET Core's Redirect throws if that URL is
            // null or empty.
            return Redirect(bookmark.Url);
        }
    }
}
