/*
 * Serves JSON endpoints for publishing and unpublishing templates and libraries tied to shortcut
 * keys, for applying a published template's description and icon to another file, and for listing
 * templates and libraries for an organization or from configured public folders. Each action takes
 * the current database session from DbSessionManager and passes it to the static lookups on
 * Template, Filesystem and FilesystemNode. Publish and Unpublish follow the same sequence:
 * validate, change the template and its icon data, send a project-changed push notification, then
 * record a library or template analytics event chosen by the filesystem type. Every listing action
 * ends in one of the two private GetTemplatesInFolder overloads, which turn a folder into an
 * ordered list of TemplateInfoJs entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zalledor.Authentication;
using zalledor.Security;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using NHibernate;

namespace zalledor.Controllers
{
    [OnPremDisabled]
    public class TemplateController : Controller
    {
        private readonly ShortcutKeyIconService _ShortcutKeyIconService;
        private readonly DbSessionManager _DbSessionManager;
        private readonly FilesystemService _FilesystemService;
        private readonly IAuthorizationService _AuthorizationService;
        private readonly IPushNotificationsService _PushNotificationsService;
        /// <summary>
        /// Read through CurrentValue on each request rather than captured once, so the public
        /// template folder ids used by Apply and the public listings always come from the current
        /// configuration value.
        /// </summary>
        private readonly IOptionsMonitor<CloudConfig> _CloudConfig;
        private readonly AnalyticsService _AnalyticsService;

        public TemplateController(DbSessionManager dbSessionManager,
                                FilesystemService filesystemService,
                                ShortcutKeyIconService shortcutKeyIconService,
                                AnalyticsService analyticsService,
                                IAuthorizationService authorizationService,
                                IPushNotificationsService pushNotificationsService,
                                IOptionsMonitor<CloudConfig> cloudConfig)
        {
            _DbSessionManager = dbSessionManager;
            _FilesystemService = filesystemService;
            _ShortcutKeyIconService = shortcutKeyIconService;
            _AnalyticsService = analyticsService;
            _AuthorizationService = authorizationService;
            _PushNotificationsService = pushNotificationsService;
            _CloudConfig = cloudConfig;
        }

        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [Route("/templates/{shortcutKey}/published")]
        public async Task<ActionResult> IsPublishedTemplate(ShortcutKey shortcutKey)
        {
            var session = _DbSessionManager.Current();
            // The template lookup may return null for a shortcut that never had a template; the
            // short-circuit then answers false instead of calling IsPublished with null, so the
            // response still reports success.
            var template = Template.GetFromShortcut(shortcutKey, session);
            bool isPublished = template != null && Template.IsPublished(template, session);
            return Json(new ResponseObject<bool>() { success = true, data = isPublished });
        }

        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.PublishTemplate")]
        [Route("/templates/{shortcutKey}/publish")]
        public async Task<ActionResult> Publish(User currentUser, ShortcutKey shortcutKey)
        {
            var session = _DbSessionManager.Current();
            // The node's filesystem decides every later branch: whether publishing is allowed at
            // all, which shortcut-type check applies, and which analytics event is recorded.
            FilesystemNode fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            if (!fsEntry.Filesystem.IsSharedAssetFilesystem())
            {
                return Json(ResponseObject.FailWithMessage("Cannot publish shortcuts in not shared asset filesystem"));
            }
            // Only a Template filesystem checks CanBeTemplate and only a Library filesystem checks
            // CanBeLibrary; a shared asset filesystem of any other type passes both checks
            // unchanged.
            if (fsEntry.Filesystem.Type == FilesystemType.Template && !ShortcutFunctions.CanBeTemplate(shortcutKey.Type))
                return Json(ResponseObject.FailWithMessage("Cannot publish template for " + ShortcutFunctions.TypeText(shortcutKey.Type) + "."));
            if (fsEntry.Filesystem.Type == FilesystemType.Library && !ShortcutFunctions.CanBeLibrary(shortcutKey.Type))
                return Json(ResponseObject.FailWithMessage("Cannot publish library for " + ShortcutFunctions.TypeText(shortcutKey.Type) + "."));
            // GetOrCreate lets a shortcut with no template record be published; the icon is copied
            // onto that template before it is marked published.
            Template template = Template.GetOrCreate(shortcutKey, session);
            await _ShortcutKeyIconService.CopyIconToTemplate(template);
            template.Publish(currentUser, session);

            // The notification is sent only after the template has been published, and it carries
            // the same node that was used for the checks above.
            await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, fsEntry, currentUser));
            // A Library filesystem records the library event; any other type, Template included,
            // falls to the template event.
            if (fsEntry.Filesystem.Type == FilesystemType.Library)
            {
                await _AnalyticsService.LibraryPublished(currentUser, shortcutKey, fsEntry.Filesystem.Type);
            }
            else
            {
                await _AnalyticsService.TemplatePublished(currentUser, shortcutKey, fsEntry.Filesystem.Type);
            }
            return Json(ResponseObject.Success);
        }

        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [Route("/templates/{shortcutKey}/unpublish")]
        public async Task<ActionResult> Unpublish(User currentUser, ShortcutKey shortcutKey)
        {
            var session = _DbSessionManager.Current();
            // Unpublish has no shortcut-key authorization attribute; it resolves the filesystem
            // that holds the shortcut and requires the "Filesystem.Write" policy for the request's
            // user against that filesystem.
            Filesystem filesystem = Filesystem.GetByShortcut(shortcutKey, session);
            AuthorizationResult authorizationResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, filesystem, "Filesystem.Write");
            if (!authorizationResult.Succeeded)
            {
                // A failed authorization is mapped to an error type and returned with the
                // shortcut's sub-instance id as a string, so the response is an authorization
                // failure rather than a plain Fail.
                RpErrorTypes error = FilesystemAuthorizationUtils.GetErrorType(authorizationResult);
                return Json(AuthorizationResponseObject.Fail(shortcutKey.SubInstanceId.ToString(), error));
            }

            Template template = Template.GetFromShortcut(shortcutKey, session);
            // A shortcut without a template returns Fail before anything is changed, so no icon
            // deletion, notification or analytics event happens.
            if (template == null)
            {
                return Json(ResponseObject.Fail);
            }
            // Icon data is deleted before the template is unpublished.
            await _ShortcutKeyIconService.DeleteIconData(template);
            template.Unpublish(session);
            // The node is looked up only after unpublishing; it is needed for the notification and
            // to choose between the library and template analytics events.
            FilesystemNode fsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, fsEntry, currentUser));
            if (fsEntry.Filesystem.Type == FilesystemType.Library)
            {
                await _AnalyticsService.LibraryUnpublished(currentUser, shortcutKey, fsEntry.Filesystem.Type);
            }
            else
            {
                await _AnalyticsService.TemplateUnpublished(currentUser, shortcutKey, fsEntry.Filesystem.Type);
            }
            return Json(ResponseObject.Success);
        }

        /** 
         * Apply Template to a file.
         * @param shortcutKey key of the published template file
         * @param applyTo key of the file to which template will be applied
         */
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [Route("/templates/{shortcutKey}/apply")]
        public async Task<ActionResult> Apply(ShortcutKey shortcutKey, ShortcutKey applyTo)
        {
            // A missing target is rejected before any database work.
            if (applyTo == null)
                return Json(ResponseObject.Fail);
            // Templates can only be applied to shortcut types for which Online returns true; the
            // message names the rejected type.
            if (!ShortcutFunctions.Online(applyTo.Type))
                return Json(ResponseObject.FailWithMessage("Cannot apply template to " + ShortcutFunctions.TypeText(applyTo.Type) + " shortcut type"));
            var session = _DbSessionManager.Current();
            var template = Template.GetFromShortcut(shortcutKey, session);
            // A missing template and an existing template that is not published get the same
            // message.
            if (template == null || !Template.IsPublished(template, session))
                return Json(ResponseObject.FailWithMessage("Failed to apply template. This template doesn't exist or is not published."));
            // The target file is checked separately with the "ShortcutKey.Write" policy for the
            // controller's User, so read access to the template alone is not enough to change
            // another file.
            AuthorizationResult applyAuthResult = await _AuthorizationService.AuthorizeAsync(User, applyTo, "ShortcutKey.Write");
            if (!applyAuthResult.Succeeded)
            {
                return Json(ResponseObject.FailWithMessage("Not authorized to apply template to this file."));
            }
            // The public check uses the configured public template location; its result both
            // blocks the description copy below and is passed on to the icon step.
            var isPublic = Template.IsQuaratiaPublicTemplate(template, _CloudConfig.CurrentValue.PublicTemplatesLocation, session);
            // when current and template description are different, overwrite the current description
            // with template description when the current description is empty.
            if (!isPublic && string.IsNullOrEmpty(applyTo.Description))
                applyTo.Description = template.Description;
            await _ShortcutKeyIconService.ApplyTemplateIconData(template, applyTo, isPublic);
            return Json(ResponseObject.Success);
        }

        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [AllowReadOnlyMode]
        [Route("/templates/organizations/{organization}/filesystems")]
        public async Task<ActionResult> GetSharedAssetFilesystems(User currentUser, SubInstance organization)
        {
            // Either filesystem may be null for the organization; each one is handled on its own
            // below.
            Filesystem templatesFs = _FilesystemService.GetTemplateFilesystem(organization);
            Filesystem librariesFs = _FilesystemService.GetLibraryFilesystem(organization);

            // A missing filesystem is created only outside read-only mode; in read-only mode it
            // stays null and is simply left out of the response. Templates are created first, so
            // if creating the library filesystem then fails, the request returns Fail while the
            // new templates filesystem remains.
            if (templatesFs == null && !AxConfig.Current.ReadOnlyMode)
            {
                // create templates filesystem
                CreateFilesystemResult response = await _FilesystemService.CreateTemplateFilesystem(organization);
                if (!response.Success)
                {
                    return Json(ResponseObject.Fail);
                }
                templatesFs = response.Filesystem;
            }

            if (librariesFs == null && !AxConfig.Current.ReadOnlyMode)
            {
                // create libraries filesystem
                CreateFilesystemResult response = await _FilesystemService.CreateLibraryFilesystem(organization);
                if (!response.Success)
                {
                    return Json(ResponseObject.Fail);
                }
                librariesFs = response.Filesystem;
            }

            // The list holds zero, one or two entries, always templates before libraries, each
            // built with an empty precalculated state and a null last argument.
            var filesystemJsList = new List<FilesystemJs>();
            if (templatesFs != null)
            {
                var templateFilesystemJs = FilesystemService.GetObjectForFilesystem(currentUser, templatesFs, FilesystemsPreCalculatedState.Empty, null);
                filesystemJsList.Add(templateFilesystemJs);
            }

            if (librariesFs != null)
            {
                var librariesFilesystemJs = FilesystemService.GetObjectForFilesystem(currentUser, librariesFs, FilesystemsPreCalculatedState.Empty, null);
                filesystemJsList.Add(librariesFilesystemJs);
            }

            return Json(new ResponseObject<List<FilesystemJs>>() { success = true, data = filesystemJsList });
        }

        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [SubInstanceAuth(SubInstanceAuthRole.Guest)]
        [AllowReadOnlyMode]
        [Route("/templates/organizations/{organization}")]
        public ActionResult GetOrganizationTemplates(SubInstance organization)
        {
            var session = _DbSessionManager.Current();
            // An organization without a template filesystem gets a successful response with an
            // empty list, not a failure.
            Filesystem organizationTemplateFilesystem = Filesystem.GetOrganizationTemplateFilesystem(organization, session);

            var templates = new List<TemplateInfoJs>();
            if (organizationTemplateFilesystem != null)
            {
                //get all templates
                FilesystemNode rootFolder = FilesystemNode.GetRootFolderForFilesystem(organizationTemplateFilesystem, session);
                templates = GetTemplatesInFolder(rootFolder, session);
            }

            return Json(new ResponseObject<List<TemplateInfoJs>> { success = true, data = templates });
        }

        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [Route("/templates/public")]
        public ActionResult GetPublicTemplates(User currentUser)
        {
            // An explicit null check turns a missing user into a failure message rather than an
            // exception further down.
            if (currentUser == null)
            {
                return Json(ResponseObject.FailWithMessage("User is not authenticated"));
            }
            var session = _DbSessionManager.Current();
            // Each category has its own configured folder id and is listed independently; an unset
            // id gives an empty list for that category only.
            var publicTemplateFolderId = _CloudConfig.CurrentValue.PublicTemplatesLocation;
            // try to get documents first
            var documents = GetTemplatesInFolder(publicTemplateFolderId.Documents, session, true);
            var whiteboards = GetTemplatesInFolder(publicTemplateFolderId.Whiteboards, session, true);
            var community = GetTemplatesInFolder(publicTemplateFolderId.Community, session, true);

            return Json(new ResponseObject<PublicTemplatesListingJs> { success = true, data = new PublicTemplatesListingJs { Documents = documents, Whiteboards = whiteboards, Community = community } });
        }

        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [SubInstanceAuth(SubInstanceAuthRole.Guest)]
        [AllowReadOnlyMode]
        [Route("/templates/libraries/organizations/{organization}")]
        public ActionResult GetOrganizationLibraries(SubInstance organization)
        {
            var session = _DbSessionManager.Current();
            List<TemplateInfoJs> libraries = new List<TemplateInfoJs>();
            // Same pattern as the templates listing: a missing library filesystem yields success
            // with an empty list.
            Filesystem libraryFilesystem = Filesystem.GetOrganizationLibraryFilesystem(organization, session);
            if (libraryFilesystem != null)
            {
                FilesystemNode rootFolder = FilesystemNode.GetRootFolderForFilesystem(libraryFilesystem, session);
                libraries = GetTemplatesInFolder(rootFolder, session);
            }
            return Json(new ResponseObject<List<TemplateInfoJs>> { success = true, data = libraries });
        }

        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        [Route("/templates/libraries/public")]
        public ActionResult GetPublicLibraries()
        {
            var session = _DbSessionManager.Current();
            // Public libraries come from the Libraries folder id in the same
            // PublicTemplatesLocation configuration used for public templates.
            var publicLibrariesFolderId = _CloudConfig.CurrentValue.PublicTemplatesLocation;
            var libraries = GetTemplatesInFolder(publicLibrariesFolderId.Libraries, session, true);

            return Json(new ResponseObject<List<TemplateInfoJs>> { success = true, data = libraries });
        }

        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [SubInstanceAuth(SubInstanceAuthRole.Guest)]
        [AllowReadOnlyMode]
        [Route("/templates/libraries/organizations/{organization}/has-files")]
        public ActionResult HasLibraryFiles(SubInstance organization)
        {
            var session = _DbSessionManager.Current();
            // Only whether the count is positive is returned; for example 0 gives false and 3
            // gives true.
            int numOfLibraryFiles = FilesystemNode.GetNumberOfLibrariesForSubInstance(organization, session, false);
            return Json(new ResponseObject<bool> { success = true, data = numOfLibraryFiles > 0 });
        }

        /*
         * Returns list of template infos in provided folder
         */
        private static List<TemplateInfoJs> GetTemplatesInFolder(Guid? folderId, ISession session, bool isPublic = false)
        {
            // A null id and Guid.Empty both return an empty list without a database lookup; an id
            // that matches no node also gives an empty list.
            if (!folderId.HasValue || folderId == Guid.Empty)
            {
                return new List<TemplateInfoJs>();
            }
            FilesystemNode folder = FilesystemNode.GetNodeById(folderId.Value, session);
            if (folder != null)
            {
                // A found node is handed to the FilesystemNode overload, which does the actual
                // listing.
                return GetTemplatesInFolder(folder, session, isPublic);
            }
            return new List<TemplateInfoJs>();
        }

        private static List<TemplateInfoJs> GetTemplatesInFolder(FilesystemNode folder, ISession session, bool isPublic = false)
        {
            // Files are taken in the flattened order of the folder tree and kept only when their
            // shortcut type passes CanBeTemplate; the same filter is used whether the folder holds
            // templates or libraries.
            List<ShortcutKey> shortcutKeys = FilesystemNode.GetFlattenOrderedFilesCollection(folder, session)
                .Where(node => ShortcutFunctions.CanBeTemplate(node.Type))
                .ToList();

            // One batched lookup fetches the templates for all kept shortcuts. The dictionary is
            // keyed by target shortcut id, and ToDictionary throws ArgumentException if two
            // templates share the same target shortcut.
            var templates = Template.GetFromShortcuts(shortcutKeys, session);
            var templatesToShortcut = templates.ToDictionary(t => t.TargetShortcut.Id);

            // Iterating the shortcut list rather than the templates keeps folder order and drops
            // files without a template record. Example: files A, B and C with templates only for A
            // and C yield [A, C] in that order. This helper does not call IsPublished.
            return shortcutKeys
                .Where(s => templatesToShortcut.ContainsKey(s.Id))
                .Select(s =>
                {
                    var template = templatesToShortcut[s.Id];
                    // Shortcut, type and name come from the shortcut key, description and icon
                    // from the template, and IsPublic only echoes the argument.
                    return new TemplateInfoJs
                    {
                        Shortcut = s.Shortcut,
                        ShortcutType = s.Type,
                        Name = s.Name,
                        Description = template.Description,
                        IconData = template.GetTypedIconData(),
                        IsPublic = isPublic
                    };
                }).ToList();
        }
    }
}
