/*
 * Serves the client app shell views under /app. For project links it sets the page title and meta
 * tags from the bound shortcut key. The title is the bare product name when no key binds, the
 * filesystem's display name for filesystem keys, or the type text and shortcut for any other type.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using zalledor.Extensions;
using ValdeRo.Model.NH;
using zalledor.Utils;
using zalledor.Infrastructure;
using ValdeRo.Shared.Models;

namespace zalledor.Controllers
{
    [DisableViewResultOverride]
    [AllowReadOnlyMode]
    [Route("/app")]
    [MiddlewareFilter(typeof(StrictSecurityPipeline))]
    public class ClientAppController : Controller
    {
        private readonly DbSessionManager _DbSessionManager;

        public ClientAppController(DbSessionManager dbSessionManager)
        {
            _DbSessionManager = dbSessionManager;
        }

        public ActionResult Index()
        {
            return View();
        }

        [PrototypeLoad]
        [Route("project/{shortcut}")]
        public ActionResult Project(string shortcut, ShortcutKey shortcutKey)
        {
            var pageTitle = GetShortcutKeyPageTitle(shortcutKey);
            ViewData["Title"] = pageTitle;
            ViewData.SetClientAppMetaTags(new ClientAppMetaTags
            {
                OGTitle = pageTitle,
                FileType = shortcutKey?.Type
            });
            return View();
        }

        private string GetShortcutKeyPageTitle(ShortcutKey shortcutKey)
        {
            if(shortcutKey == null)
            {
                return "Quaratia Cloud";
            }

            if(shortcutKey.Type == FileType.Filesystem)
            {
                // A read session is enough. If the filesystem is not found, the title falls back
                // to the bare product name, and a filesystem named Designs gives "Designs ·
                // Quaratia Cloud".
                var session = _DbSessionManager.CurrentRead();
                var filesystem = Filesystem.GetByShortcut(shortcutKey, session);

                return filesystem != null ? filesystem.DisplayName + " · Quaratia Cloud" : "Quaratia Cloud";
            }

            // For example, a key whose TypeText is Prototype with shortcut ABC123 gives "Quaratia
            // Prototype · ABC123".
            return "Quaratia " + shortcutKey.Type.TypeText() + " · " + shortcutKey.Shortcut;
        }
    }
}
