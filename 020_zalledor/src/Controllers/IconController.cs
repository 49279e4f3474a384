/*
 * Sets, serves and deletes icon and banner images for shortcut keys, for the root folders of
 * filesystems and for organization filesystems. Each change endpoint checks any uploaded file with
 * IsValidIconFile and requires a file for the CustomImage type. It then passes the request to the
 * private ChangeIcon or ChangeBanner helper, which builds an IconData and hands it with the file
 * stream to ShortcutKeyIconService. After a successful change, shortcut-key endpoints mark the key
 * modified and send ProjectChanged, filesystem endpoints send WorkspaceChanged, and organization
 * endpoints send no notification. GetUploadedImage serves a stored image with caching and
 * content-restriction headers.
 */
using ValdeRo.Shared.Models;
using ValdeRo.Model.NH;
using zalledor.Authentication;
using zalledor.Security;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using System.Linq;
using ValdeRo.Config.Utils;
using Microsoft.Net.Http.Headers;

namespace zalledor.Controllers;

public class IconController : BaseController
{
    /// <summary>
    /// These services come from dependency injection; the session manager supplies the current
    /// database session that the actions fetch before querying nodes or shortcut keys.
    /// </summary>
    private readonly ShortcutKeyService _ShortcutKeyService;
    private readonly ShortcutKeyIconService _ShortcutKeyIconService;
    private readonly DbSessionManager _DbSessionManager;
    private readonly IPushNotificationsService _PushNotificationsService;
    private readonly FilesystemService _FilesystemService;

    public IconController(ShortcutKeyService shortcutKeyService, ShortcutKeyIconService shortcutKeyIconService, DbSessionManager dbSessionManager, IPushNotificationsService pushNotificationsService, FilesystemService filesystemService)
    {
        _ShortcutKeyService = shortcutKeyService;
        _ShortcutKeyIconService = shortcutKeyIconService;
        _DbSessionManager = dbSessionManager;
        _PushNotificationsService = pushNotificationsService;
        _FilesystemService = filesystemService;
    }

    /// <summary>
    /// Changes a shortcut key's icon; any supplied file is validated even when the icon type is not
    /// CustomImage, and a CustomImage request without a file fails before anything is stored.
    /// </summary>
    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Write")]
    [Route("/icons/{shortcutKey}")]
    public async Task<ActionResult> ChangeIcon(User currentUser, ShortcutKey shortcutKey, ChangeIconRequest request)
    {
        if (request.IconFile != null && !IsValidIconFile(request.IconFile, out var errorMessage))
        {
            return Json(ResponseObject.FailWithMessage(errorMessage));
        }

        if (request.IconType == IconType.CustomImage && request.IconFile == null)
        {
            return Json(ResponseObject.FailWithMessage("File is required"));
        }

        var result = await ChangeIcon(shortcutKey, request);

        // On a service failure its message is returned, and neither EnsureModified nor the
        // notification runs.
        if (!result.Success)
        {
            return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
        }

        var session = _DbSessionManager.Current();
        // The filesystem node that points at this shortcut key is looked up only to go into the
        // ProjectChanged notification.
        var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        shortcutKey.EnsureModified(currentUser);
        // ProjectChanged carries the key, its node and the user who made the change; it is
        // awaited, so the response waits for it.
        await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, node, currentUser));

        return Json(new ResponseObject<IconData?> { success = true, data = result.IconData });
    }

    /// <summary>
    /// Same flow as ChangeIcon, but it uses the banner fields of ChangeBannerRequest.
    /// </summary>
    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Write")]
    [Route("/icons/{shortcutKey}/banner")]
    public async Task<ActionResult> ChangeBanner(User currentUser, ShortcutKey shortcutKey, ChangeBannerRequest request)
    {
        if (request.BannerFile != null && !IsValidIconFile(request.BannerFile, out var errorMessage))
        {
            return Json(ResponseObject.FailWithMessage(errorMessage));
        }

        if (request.BannerType == BannerType.CustomImage && request.BannerFile == null)
        {
            return Json(ResponseObject.FailWithMessage("File is required"));
        }

        var result = await ChangeBanner(shortcutKey, request);

        if (!result.Success)
        {
            return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
        }

        var session = _DbSessionManager.Current();
        var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        shortcutKey.EnsureModified(currentUser);
        await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, node, currentUser));

        return Json(new ResponseObject<IconData?> { success = true, data = result.IconData });
    }

    /// <summary>
    /// Deletes the icon without file or type checks, marks the key modified and sends
    /// ProjectChanged, then reports Success.
    /// </summary>
    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Write")]
    [Route("/icons/{shortcutKey}/delete")]
    public async Task<ActionResult> DeleteIcon(User currentUser, ShortcutKey shortcutKey)
    {
        await _ShortcutKeyIconService.DeleteIcon(shortcutKey);

        var session = _DbSessionManager.Current();
        var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        shortcutKey.EnsureModified(currentUser);
        await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, node, currentUser));

        return Json(ResponseObject.Success);
    }

    /// <summary>
    /// Banner counterpart of DeleteIcon, with the same modify-and-notify steps.
    /// </summary>
    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Write")]
    [Route("/icons/{shortcutKey}/banner/delete")]
    public async Task<ActionResult> DeleteBanner(User currentUser, ShortcutKey shortcutKey)
    {
        await _ShortcutKeyIconService.DeleteBanner(shortcutKey);

        var session = _DbSessionManager.Current();
        var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        shortcutKey.EnsureModified(currentUser);
        await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, node, currentUser));

        return Json(ResponseObject.Success);
    }

    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeFilesystem("Filesystem.Write")]
    [Route("/icons/filesystems/{filesystem}/delete")]
    public async Task<ActionResult> DeleteFilesystemIcon(Filesystem filesystem)
    {
        var session = _DbSessionManager.Current();

        // If the filesystem's root has no shortcut key, no icon is stored, so Success is returned
        // with no notification.
        var rootNodeShortcutKey = ShortcutKey.GetFilesystemRootShortcut(filesystem, session);

        if (rootNodeShortcutKey == null)
        {
            return Json(ResponseObject.Success);
        }

        await _ShortcutKeyIconService.DeleteIcon(rootNodeShortcutKey);
        // Only the root shortcut key's icon is deleted, and WorkspaceChanged is sent after it.
        await _PushNotificationsService.WorkspaceChanged(new WorkspaceChangedArgs(filesystem));

        return Json(ResponseObject.Success);
    }

    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeFilesystem("Filesystem.Write")]
    [Route("/icons/filesystems/{filesystem}")]
    public async Task<ActionResult> ChangeFilesystemIcon(User currentUser, Filesystem filesystem, ChangeIconRequest request)
    {
        // Backup workspaces do not have icons (at least not right now), so return a failure if this is a backup workspace
        if (filesystem.IsDefault())
        {
            return Json(ResponseObject.Fail);
        }

        var session = _DbSessionManager.Current();

        // The root folder's shortcut key is where the workspace icon is stored; without a root
        // folder the request fails before the file is validated.
        var rootNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

        if (rootNode == null)
        {
            return Json(ResponseObject.Fail);
        }

        // File validation comes after the backup and root-node checks here, unlike the
        // shortcut-key endpoints, so those earlier failures return plain Fail without a message.
        if (request.IconFile != null && !IsValidIconFile(request.IconFile, out var errorMessage))
        {
            return Json(ResponseObject.FailWithMessage(errorMessage));
        }

        if (request.IconType == IconType.CustomImage && request.IconFile == null)
        {
            return Json(ResponseObject.FailWithMessage("File is required"));
        }

        // Create the root node ShortcutKey if it doesn't exist yet to store the icon data
        var shortcutKey = rootNode.TargetShortcut;

        if (shortcutKey == null)
        {
            // The new key is created for the current user with type Filesystem; if creation fails,
            // its error message is returned and no icon is stored.
            var createShortcutKeyResult = await _ShortcutKeyService.Create(
                new CreateShortcutKeyOptions(currentUser, rootNode, FileType.Filesystem));

            if (!createShortcutKeyResult.Success)
            {
                return Json(ResponseObject.FailWithMessage(createShortcutKeyResult.ErrorMessage));
            }

            shortcutKey = createShortcutKeyResult.ShortcutKey;
        }

        var result = await ChangeIcon(shortcutKey, request);

        if (!result.Success)
        {
            return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
        }

        // Filesystem icons notify with WorkspaceChanged and, unlike shortcut-key icons, do not
        // call EnsureModified.
        await _PushNotificationsService.WorkspaceChanged(new WorkspaceChangedArgs(filesystem));

        return Json(new ResponseObject<IconData?> { success = true, data = result.IconData });
    }

    /// <summary>
    /// Mirrors ChangeFilesystemIcon for banners, including the backup-workspace refusal, the root
    /// lookup and creating the shortcut key when it is missing.
    /// </summary>
    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeFilesystem("Filesystem.Write")]
    [Route("/icons/filesystems/{filesystem}/banner")]
    public async Task<ActionResult> ChangeFilesystemBanner(User currentUser, Filesystem filesystem, ChangeBannerRequest request)
    {
        // Backup workspaces do not have banners (at least not right now), so return a failure if this is a backup workspace
        if (filesystem.IsDefault())
        {
            return Json(ResponseObject.Fail);
        }

        var session = _DbSessionManager.Current();

        var rootNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

        if (rootNode == null)
        {
            return Json(ResponseObject.Fail);
        }

        if (request.BannerFile != null && !IsValidIconFile(request.BannerFile, out var errorMessage))
        {
            return Json(ResponseObject.FailWithMessage(errorMessage));
        }

        if (request.BannerType == BannerType.CustomImage && request.BannerFile == null)
        {
            return Json(ResponseObject.FailWithMessage("File is required"));
        }

        // Create the root node ShortcutKey if it doesn't exist yet to store the banner data
        var shortcutKey = rootNode.TargetShortcut;

        if (shortcutKey == null)
        {
            var createShortcutKeyResult = await _ShortcutKeyService.Create(
                new CreateShortcutKeyOptions(currentUser, rootNode, FileType.Filesystem));

            if (!createShortcutKeyResult.Success)
            {
                return Json(ResponseObject.FailWithMessage(createShortcutKeyResult.ErrorMessage));
            }

            shortcutKey = createShortcutKeyResult.ShortcutKey;
        }

        var result = await ChangeBanner(shortcutKey, request);

        if (!result.Success)
        {
            return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
        }

        await _PushNotificationsService.WorkspaceChanged(new WorkspaceChangedArgs(filesystem));

        return Json(new ResponseObject<IconData?> { success = true, data = result.IconData });
    }

    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeFilesystem("Filesystem.Write")]
    [Route("/icons/filesystems/{filesystem}/banner/delete")]
    public async Task<ActionResult> DeleteFilesystemBanner(Filesystem filesystem)
    {
        // Backup workspaces do not have banners (at least not right now), so return a failure if this is a backup workspace
        if (filesystem.IsDefault())
        {
            return Json(ResponseObject.Fail);
        }

        var session = _DbSessionManager.Current();

        var rootNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

        if (rootNode == null)
        {
            return Json(ResponseObject.Fail);
        }

        var shortcutKey = rootNode.TargetShortcut;

        // A root with no shortcut key has no stored banner, so there is nothing to delete and
        // Success is returned.
        if (shortcutKey == null)
        {
            return Json(ResponseObject.Success);
        }

        // Deleting the banner on the root key is followed by WorkspaceChanged, as in the other
        // filesystem endpoints.
        await _ShortcutKeyIconService.DeleteBanner(shortcutKey);
        await _PushNotificationsService.WorkspaceChanged(new WorkspaceChangedArgs(filesystem));

        return Json(ResponseObject.Success);
    }

    [HttpGet]
    [AllowHttpOverride]
    [AllowReadOnlyMode]
    [Route("/icons/{shortcutKey}/{imageHash}")]
    public async Task<ActionResult> GetUploadedImage(ShortcutKey? shortcutKey, string imageHash, string type = "icon")
    {
        // A null shortcut key yields 404, and so does an image the service cannot find for the
        // given hash.
        if (shortcutKey == null)
        {
            return NotFound();
        }

        var imageTuple = await _ShortcutKeyIconService.GetUploadedImage(shortcutKey, imageHash);

        if (imageTuple == null)
        {
            return NotFound();
        }

        // Public lets shared caches store the image, and MaxAge allows it to be reused for one day
        // without revalidation.
        var cacheControlHeaderValue = new CacheControlHeaderValue
        {
            Public = true,
            MaxAge = TimeSpan.FromDays(1)
        };

        // Even though we're using ETag, adding immutable can do some additional request invalidation caching
        // https://httpwg.org/http-extensions/draft-ietf-httpbis-immutable.html
        cacheControlHeaderValue.Extensions.Add(new NameValueHeaderValue("immutable"));

        // GetTypedHeaders writes the built CacheControl value, including the immutable extension,
        // into the response headers.
        Response.GetTypedHeaders().CacheControl = cacheControlHeaderValue;

        // Uploaded images (including SVG) are rendered as passive documents only
        Response.Headers[HeaderNames.ContentSecurityPolicy] = "script-src 'none'; object-src 'none'; sandbox";
        // nosniff makes browsers keep the declared content type instead of guessing one from the
        // bytes.
        Response.Headers[HeaderNames.XContentTypeOptions] = "nosniff";

        var iconData = shortcutKey.GetTypedIconData();
        var (stream, storedContentType) = imageTuple.Value;
        // The content type recorded in IconData takes precedence over the stored one. For example,
        // type "Banner" picks BannerContentType, while an unknown type such as "logo" gives null
        // and falls back to the stored value.
        var contentType = GetContentType(iconData, type) ?? storedContentType;

        return File(stream, contentType);
    }

    /// <summary>
    /// SubInstanceAuth restricts this endpoint to the SuperAdmin and TechnicalAdmin roles, and
    /// validation runs before the organization filesystem is fetched or created.
    /// </summary>
    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [SubInstanceAuth(SubInstanceAuthRole.SuperAdmin, SubInstanceAuthRole.TechnicalAdmin)]
    [Route("/icons/organizations/{organization}")]
    public async Task<ActionResult> ChangeOrganizationIcon(SubInstance organization, ChangeIconRequest request)
    {
        var session = _DbSessionManager.Current();

        if (request.IconFile != null && !IsValidIconFile(request.IconFile, out var errorMessage))
        {
            return Json(ResponseObject.FailWithMessage(errorMessage));
        }

        if (request.IconType == IconType.CustomImage && request.IconFile == null)
        {
            return Json(ResponseObject.FailWithMessage("File is required"));
        }

        var filesystem = await _FilesystemService.GetOrCreateOrganizationFilesystem(organization);

        // A null organization filesystem returns plain Fail without a message.
        if (filesystem is null)
        {
            return Json(ResponseObject.Fail);
        }

        var rootNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

        // Create the root node ShortcutKey if it doesn't exist yet to store the icon data
        var shortcutKey = rootNode.TargetShortcut;

        if (shortcutKey == null)
        {
            // This endpoint has no request user, so the filesystem's own user is recorded on the
            // new shortcut key.
            var user = filesystem.User;

            var createShortcutKeyResult = await _ShortcutKeyService.Create(
                new CreateShortcutKeyOptions(user, rootNode, FileType.Filesystem));

            if (!createShortcutKeyResult.Success)
            {
                return Json(ResponseObject.FailWithMessage(createShortcutKeyResult.ErrorMessage));
            }

            shortcutKey = createShortcutKeyResult.ShortcutKey;
        }

        var result = await ChangeIcon(shortcutKey, request);

        if (!result.Success)
        {
            return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
        }

        // No EnsureModified or push notification follows an organization icon change.
        return Json(new ResponseObject<IconData?> { success = true, data = result.IconData });
    }

    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [SubInstanceAuth(SubInstanceAuthRole.Admin)]
    [Route("/icons/organizations/{organization}/delete")]
    public async Task<ActionResult> DeleteOrganizationIcon(SubInstance organization)
    {
        var session = _DbSessionManager.Current();

        var filesystem = await _FilesystemService.GetOrCreateOrganizationFilesystem(organization);

        if (filesystem is null)
        {
            return Json(ResponseObject.Fail);
        }

        var rootNodeShortcutKey = ShortcutKey.GetFilesystemRootShortcut(filesystem, session);

        // When the root has no shortcut key there is no icon, so Success is returned; no
        // notification is sent in either case.
        if (rootNodeShortcutKey == null)
        {
            return Json(ResponseObject.Success);
        }

        // Only the icon is deleted; any banner on the organization root is left in place.
        await _ShortcutKeyIconService.DeleteIcon(rootNodeShortcutKey);

        return Json(ResponseObject.Success);
    }

    /// <summary>
    /// Maps the type query value, compared without regard to case, to the icon or banner content
    /// type; a null IconData or any other type gives null, and the caller then uses the stored
    /// content type.
    /// </summary>
    private static string? GetContentType(IconData? iconData, string type)
    {
        if (iconData is null)
        {
            return null;
        }

        if (type.Equals("icon", StringComparison.OrdinalIgnoreCase))
        {
            return iconData.ContentType;
        }

        if (type.Equals("banner", StringComparison.OrdinalIgnoreCase))
        {
            return iconData.BannerContentType;
        }

        return null;
    }

    /// <summary>
    /// Builds a fresh IconData that holds only the icon fields from the request, with ContentType
    /// taken from the uploaded file, or null when none was sent.
    /// </summary>
    private async Task<ChangeIconResult> ChangeIcon(ShortcutKey shortcutKey, ChangeIconRequest request)
    {
        var iconData = new IconData
        {
            Type = request.IconType,
            IconId = request.IconId,
            IconColor = request.IconColor,
            BgColor = request.BgColor,
            Native = request.Native,
            ContentType = request.IconFile?.ContentType
        };

        // OpenReadStream is called only when a file was sent; otherwise null is passed to the
        // service.
        var imageFile = request.IconFile?.OpenReadStream();

        try
        {
            // The stream is disposed in finally whether the service returns or throws, so it never
            // outlives this call.
            return await _ShortcutKeyIconService.ChangeIcon(shortcutKey, iconData, imageFile);
        }
        finally
        {
            imageFile?.Dispose();
        }
    }

    /// <summary>
    /// Banner counterpart of the helper above: only banner fields are set on the new IconData, and
    /// the file stream is disposed the same way.
    /// </summary>
    private async Task<ChangeIconResult> ChangeBanner(ShortcutKey shortcutKey, ChangeBannerRequest request)
    {
        var iconData = new IconData
        {
            BannerType = request.BannerType,
            BannerColor = request.BannerColor,
            BannerContentType = request.BannerFile?.ContentType,
        };

        var imageFile = request.BannerFile?.OpenReadStream();

        try
        {
            return await _ShortcutKeyIconService.ChangeBanner(shortcutKey, iconData, imageFile);
        }
        finally
        {
            imageFile?.Dispose();
        }
    }

    /// <summary>
    /// NonAction keeps this public static check from being routed as an endpoint. The checks run in
    /// order and the first failure sets errorMessage: the declared content type must start with
    /// image/, the file name's extension must be one of the six listed in any case, and the size
    /// must not exceed 2,000,000 bytes.
    /// </summary>
    [NonAction]
    public static bool IsValidIconFile(IFormFile iconFile, out string errorMessage)
    {
        // Assigned first so that the out parameter is null on success.
        errorMessage = null;

        if (!iconFile.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "File type must be an image.";
            return false;
        }

        var validExtensions = new[] { ".jpg", ".png", ".jpeg", ".gif", ".svg", ".webp" };
        var fileExtension = Path.GetExtension(iconFile.FileName);

        // For example, "logo.PNG" passes, while "logo" with no extension or "logo.bmp" fails even
        // with an image/ content type.
        if (string.IsNullOrEmpty(fileExtension) || !validExtensions.Contains(fileExtension, StringComparer.OrdinalIgnoreCase))
        {
            errorMessage = "File type must be \"jpg\", \"png\", \"jpeg\", \"gif\", \"svg\", or \"webp\".";
            return false;
        }

        // This is two million bytes in decimal, not 2 MiB.
        const long maxFileSize = 2_000_000;

        // The check is strictly greater-than, so a file of exactly 2,000,000 bytes is accepted and
        // one of 2,000,001 bytes is rejected.
        if (iconFile.Length > maxFileSize)
        {
            errorMessage = "File size must be less than " + StringUtil.HumanReadableByteSize(maxFileSize) + ".";
            return false;
        }

        return true;
    }
}
