/*
 * Creates a shortcut key in a folder and runs the steps that follow from it: name and access-code
 * checks, node placement, a recent entry, an optional prototype link with a publish note, feed and
 * email notifications, a collaborator push and analytics. Create takes its inputs from
 * CreateShortcutKeyOptions and reports back through CreateShortcutKeyResult. It needs a current
 * HttpContext and writes through the write session from DbSessionManager. The public
 * CreatePublishNote overloads also stand on their own and handle mentions and their notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using static ValdeRo.Shared.Models.ShortcutItem;
using Quaratia.Cloud.Mailer.Templates;
using zalledor.Authentication;
using zalledor.Services.Interfaces;
using Quaratia.Cloud.Shared.Utils;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using System.Diagnostics.CodeAnalysis;

namespace zalledor.Services;

/// <summary>
/// Outcome of Create. MemberNotNullWhen tells nullable analysis that ShortcutKey is set whenever
/// Success is true. A validation failure returns only ErrorMessage, with Success false.
/// </summary>
public class CreateShortcutKeyResult
{
    [MemberNotNullWhen(true, nameof(ShortcutKey))]
    public bool Success { get; set; }
    public ShortcutKey? ShortcutKey { get; set; }
    public FilesystemNode? FilesystemNode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// User, folder and type are required through the primary constructor. The other settings start at
/// null, false or the default InsertLocation and can be set afterward.
/// </summary>
public class CreateShortcutKeyOptions(User user, FilesystemNode folder, FileType shortcutType)
{
    public User User { get; } = user;
    public FilesystemNode Folder { get; } = folder;
    public FileType ShortcutType { get; } = shortcutType;
    public Prototype? Prototype { get; set; }
    public InsertLocation InsertLocation { get; set; }
    public string? InsertAfter { get; set; }
    public string? Name { get; set; }
    public string? Password { get; set; }
    public PublishNoteModel? PublishNoteModel { get; set; }
    public bool IsUserOnly { get; set; }
    public bool FromQuaratiaRp { get; set; }
    public Repository? Repository { get; set; }
    public bool? FeedbackEnabled { get; set; }
    public bool SkipInstantNotification { get; set; }
}

public class ShortcutKeyService(
    FeedService feedService,
    ProxyAuthentication proxyAuthentication,
    NotificationService notificationService,
    IPushNotificationsService pushNotificationsService,
    MentionsService mentionsService,
    AnalyticsService analyticsService,
    IHttpContextAccessor httpContextAccessor,
    DbSessionManager dbSessionManager,
    IIndexService indexService)
{
    private readonly ProxyAuthentication _ProxyAuthentication = proxyAuthentication;
    private readonly FeedService _FeedService = feedService;
    private readonly NotificationService _NotificationService = notificationService;
    private readonly IPushNotificationsService _PushNotificationsService = pushNotificationsService;
    private readonly MentionsService _MentionsService = mentionsService;
    private readonly AnalyticsService _AnalyticsService = analyticsService;
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;
    private readonly DbSessionManager _DbSessionManager = dbSessionManager;
    private readonly IIndexService _IndexService = indexService;

    public async Task<CreateShortcutKeyResult> Create(CreateShortcutKeyOptions options)
    {
        // This check runs before any database write, so a missing HttpContext fails without
        // creating anything.
        var httpContext = _HttpContextAccessor.HttpContext
            ?? throw new InvalidOperationException("HttpContext is required to create a shortcut key.");

        var session = _DbSessionManager.CurrentWrite();
        var folder = options.Folder;
        var shortcutType = options.ShortcutType;
        var user = options.User;

        string? name = options.Name?.Trim();
        string? password = options.Password?.Trim();

        // A name that is null, empty or only whitespace after trimming is replaced by the folder's
        // next default name, and AutoName records that the name was generated.
        bool autoName = false;
        if (string.IsNullOrEmpty(name))
        {
            name = FilesystemNode.GetNextNewFileName(folder, shortcutType, session);
            autoName = true;
        }

        // Check for errors.
        var errorMessage = ValidateNewShortcut(folder, name, password);

        // A non-empty message stops creation before the shortcut key is created.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            return new CreateShortcutKeyResult{ ErrorMessage = errorMessage };
        }

        var shortcutKey = ShortcutKey.CreateShortcut(user, folder.Filesystem.SubInstanceId, name!, password, options.FromQuaratiaRp, session, options.Repository, shortcutType);
        shortcutKey.HttpsOnly = folder.Filesystem.HttpsOnly;
        shortcutKey.ModifiedOn = shortcutKey.CreatedOn;
        shortcutKey.IsUserOnly = options.IsUserOnly;
        shortcutKey.AutoName = autoName;
        // On-demand access is turned on only for Team types, and FeedbackEnabled defaults to true
        // when the option is unset.
        shortcutKey.AllowOndemand = options.ShortcutType.Team();

        shortcutKey.FeedbackEnabled = options.FeedbackEnabled ?? true;

        // A random user-access salt is set when the filesystem is view-only for users or the
        // shortcut itself is user-only.
        if (folder.Filesystem.UserViewOnly || options.IsUserOnly)
            shortcutKey.SetRandomUserAccessSalt();

        if (shortcutType.Disko())
            shortcutKey.Status = ShortcutStatus.ToDo.Id;

        FilesystemNode fileNode;
        // A web link, and the link of a workspace or organization (kept on its root folder), creates
        // no new node. It reuses the given folder node as its file node and is not indexed.
        if (options.ShortcutType is FileType.Bookmark or FileType.Filesystem or FileType.Organization)
        {
            fileNode = options.Folder;
            fileNode.TargetShortcut = shortcutKey;

            // Feedback is forced off for these types even when FeedbackEnabled was passed as true.
            shortcutKey.FeedbackEnabled = false;
        }
        else
        {
            fileNode = FilesystemNode.CreateFileNode(folder, shortcutKey, session, options.InsertLocation, options.InsertAfter);
            await _IndexService.IndexNewNode(fileNode, user);
        }

        // The returned recent entry is not needed; the call is made for the entry it adds to the
        // session.
        _ = ValdeRo.Model.NH.Recent.Create(user.Id, shortcutKey, session);

        PublishNote? publishNote = null;
        IList<User>? mentionedUsers = null;
        if (options.Prototype != null)
        {
            // The prototype takes the shortcut's name and id before the publish note is made. A
            // publish note exists only when a prototype is supplied; without one, publishNote and
            // mentionedUsers stay null.
            options.Prototype.FileName = shortcutKey.Name;
            options.Prototype.ShortcutId = shortcutKey.Id;
            shortcutKey.TargetPrototype = options.Prototype;
            (publishNote, mentionedUsers) = await CreatePublishNote(user, fileNode, options.PublishNoteModel);
        }

        // ShouldNotify governs both the feed item and the email. In the email, CreatorSso is null
        // when the context item is missing or is not an SsoResponse, and TargetPrototypeId falls
        // back to Guid.Empty when there is no prototype.
        if (ShouldNotify(options))
        {
            // Create SHORTCUT_ACTION_CREATE FeedItem.
            await _FeedService.CreateEditDeleteShortcut(session, ShortcutAction.Create, fileNode, user, mentionedUsers?.Select(u => u.Id).ToList(), publishNote);

            // Send Upload Notification
            _NotificationService.SendPublishInfoEmail(new ShortcutNotificationOptions
            {
                Action = Quaratia.Cloud.Mailer.Templates.NotificationAction.Created,
                ShortcutId = shortcutKey.Id,
                Creator = user,
                CreatorSso = httpContext.Items["_ssoResponse"] as SsoResponse,
                TargetPrototypeId = shortcutKey.TargetPrototype?.Id ?? Guid.Empty,
                HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(httpContext),
                Message = publishNote?.Description.GetCleanTextFromRichString(),
                PublishNoteId = publishNote?.Id,
                MentionedUsers = mentionedUsers,
                SkipInstantNotification = options.SkipInstantNotification,
            });
        }

        // Does folder have parent indicates it's not Private
        if (fileNode.Parent != null)
        {
            // Send Collaborator Digest
            await _PushNotificationsService.CreateProject(new(user, fileNode.Parent, fileNode.Parent.Parent));
        }

        // The file creation is always recorded; the shared-asset branch below adds a library or
        // template event on top of it.
        await _AnalyticsService.FileCreated(user, shortcutKey);

        // For shared-asset filesystems, a Library filesystem counts as a library and every other shared
        // type counts as a template.
        if (fileNode.Filesystem.IsSharedAssetFilesystem())
        {
            if (fileNode.Filesystem.Type == FilesystemType.Library)
            {
                await _AnalyticsService.LibraryCreated(user, shortcutKey, fileNode.Filesystem.Type);
            }
            else
            {
                await _AnalyticsService.TemplateCreated(user, shortcutKey, fileNode.Filesystem.Type);
            }
        }

        // This email is sent for every Disko-type shortcut created here, after all the other
        // steps.
        if (shortcutKey.Type.Disko())
        {
            _NotificationService.SendFreemiumLimitReachedEmail(user, shortcutKey, httpContext.GetEmailContext());
        }

        return new CreateShortcutKeyResult{ Success = true, ShortcutKey = shortcutKey, FilesystemNode = fileNode };
    }

    /// <summary>
    /// Team is tested first, so a type that also counts as Rp, Expo or Disko still gets no
    /// notification. Rp, Expo and Disko notify; any other type does not.
    /// </summary>
    private static bool ShouldNotify(CreateShortcutKeyOptions options)
    {
        if (options.ShortcutType.Team()) return false;
        if (options.ShortcutType.Rp()) return true;
        if (options.ShortcutType.Expo()) return true;
        if (options.ShortcutType.Disko())
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The name checks form an else-if chain, so only the first failing one is reported, while the
    /// access-code check runs on its own and its message is appended. An empty string means all
    /// checks passed. Example: a 249-character name with access code abc gives "Name is too long.
    /// The access code must be at least 4 characters." A 248-character name passes the length
    /// check.
    /// </summary>
    private string ValidateNewShortcut(FilesystemNode folder, string name, string password)
    {
        var session = _DbSessionManager.Current();
        var errorMessage = "";

        if (string.IsNullOrEmpty(name))
        {
            errorMessage += "Please enter a name. ";
        }
        else if (name.Length > 248)
        {
            errorMessage += "Name is too long. ";
        }
        else if (name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS) != -1)
        {
            errorMessage += "The name contains an invalid character: '" + name[name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS)] + "'";
        }
        else if (!FilesystemNode.VerifyNewNodeName(folder, name, session))
        {
            errorMessage += "A prototype with this name already exists in this folder. ";
        }

        // A null or empty access code is allowed; only a non-empty code shorter than 4 characters
        // is rejected.
        if (!string.IsNullOrEmpty(password))
        {
            if (password.Length < 4)
            {
                errorMessage += "The access code must be at least 4 characters.";
            }
        }

        return errorMessage;
    }

    /// <summary>
    /// Finds the file node that targets the shortcut and passes it to the node overload.
    /// </summary>
    public Task<(PublishNote, IList<User>)> CreatePublishNote(User currentUser, ShortcutKey shortcutKey, PublishNoteModel? model)
    {
        var session = _DbSessionManager.Current();
        var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
        return CreatePublishNote(currentUser, fsNode, model);
    }

    public async Task<(PublishNote, IList<User>)> CreatePublishNote(User currentUser, FilesystemNode fsNode, PublishNoteModel? model)
    {
        var session = _DbSessionManager.Current();
        var shortcutKey = fsNode.TargetShortcut!;
        // A missing model gives a note with an empty description. The note is indexed before any
        // mentions are handled.
        var publishNote = PublishNote.Create(currentUser.Id, shortcutKey,  model?.Description ?? string.Empty, session);
        await _IndexService.IndexNewPublishNote(publishNote, currentUser, fsNode);

        // This pattern also matches a null model, so mentions are processed only for rich-text
        // input; plain text returns an empty user list.
        if (model is not { IsRichText: true })
            return (publishNote, []);

        var mentionsResult = await _MentionsService.UpdateMentionsAndCreateVisitorSubscription(publishNote, currentUser, model.Description, session, false);

        // SSO is synced and notifications are sent only when at least one user was mentioned, with
        // the note id given as the comment source.
        if (mentionsResult.MentionedUsers is { } && mentionsResult.MentionedUsers.Any())
        {
            var sso = await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true);

            await _MentionsService.SendNotificationsToMentionedUsers(mentionsResult, shortcutKey, currentUser, sso,
                model.Description.GetCleanTextFromRichString(), MentionSourceType.Comment, publishNote.Id.ToString());
        }

        // A null MentionedUsers becomes an empty list, so callers always get a list that is not
        // null.
        return (publishNote, mentionsResult.MentionedUsers ?? []);
    }
}
