/*
 * Handles a bulk request that sets one system status on several project shortcuts in a workspace.
 * It first checks the shortcut list, the workspace and the status. It then loads the nodes for all
 * shortcuts in one call and checks each shortcut against them. Any problems come back together in
 * one failure, and nothing is changed. Otherwise each shortcut whose status differs is updated.
 * The method starts a feed event and a push notification, awaits analytics and queues an email for
 * each one, then awaits the feed tasks, then the push tasks, and finally reindexes the nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Controllers
{
    public class ProjectStatusController : Controller
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly FeedService _FeedService;
        private readonly NotificationService _NotificationService;
        private readonly IPushNotificationsService _PushNotificationsService;
        private readonly AnalyticsService _AnalyticsService;
        private readonly IIndexService _IndexService;

        public ProjectStatusController(DbSessionManager dbSessionManager, FeedService feedService, AnalyticsService analyticsService, NotificationService notificationService, IIndexService indexService, IPushNotificationsService pushNotificationsService)
        {
            _DbSessionManager = dbSessionManager;
            _FeedService = feedService;
            _AnalyticsService = analyticsService;
            _NotificationService = notificationService;
            _IndexService = indexService;
            _PushNotificationsService = pushNotificationsService;
        }

        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [Route("/project-status/update-bulk")]
        public async Task<ActionResult> SetStatus(User currentUser, SsoResponse ssoResponse, string filesystemId, Filesystem filesystem, List<string> shortcuts, Guid status)
        {
            // A null or empty list fails before the session is touched.
            if (shortcuts == null || shortcuts.Count == 0)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "No items were specified for status update."
                });
            }

            // A soft-deleted workspace, with DeletedOn set, gets the same generic failure as a
            // missing one.
            if (filesystem == null || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.Fail);
            }
            ShortcutStatus newStatus;
            // Only a Guid that resolves to a system status is accepted.
            if (!ShortcutStatus.TryGetSystemStatus(status, out newStatus) || newStatus == null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Invalid status."
                });
            }

            var notes = new List<string>();

            var session = _DbSessionManager.Current();

            var nodes = FilesystemNode.GetFromTargetShortcut(shortcuts, session);
            // Keyed by shortcut string so each requested shortcut can be matched; ToDictionary
            // throws if two loaded nodes share a shortcut.
            var nodesByShortcut = nodes.ToDictionary(node => node.TargetShortcut.Shortcut);

            // Every shortcut is checked rather than stopping at the first problem. For example, a
            // missing A and a B from another workspace give a header plus two lines.
            foreach (string shortcut in shortcuts)
            {
                FilesystemNode item;
                if (!nodesByShortcut.TryGetValue(shortcut, out item))
                {
                    notes.Add($"{shortcut}: Project was not found");
                }
                else if (item.Filesystem.Id != filesystem.Id)
                {
                    notes.Add($"{shortcut}: Project does not exist in this workspace.");
                }
                else if (item.TargetShortcut.DeletedOn != null)
                {
                    notes.Add($"{shortcut}: Project is deleted.");
                }
            }

            if (notes.Any())
            {
                // The header goes first so the joined message starts with it.
                notes.Insert(0, "There was a problem.");
                return Json(ResponseObject.FailWithMessage(string.Join(Environment.NewLine, notes)));
            }
            
            var changeStatusEventTasks = new List<Task>();
            var sideEffectTasks = new List<Task>();
            var baseUrl = HttpContext.GetCurrentAxShareHostSecureUrl();

            foreach (var item in nodes)
            {
                var itemShortcut = item.TargetShortcut;

                var currentStatus = ShortcutStatus.GetSystemStatusOrDefault(itemShortcut.Status);
                // Statuses are compared by Id. A shortcut already at the new status gets no event,
                // analytics, email or push, but is still reindexed below.
                if (currentStatus.Id == newStatus.Id)
                {
                    continue;
                }

                itemShortcut.Status = newStatus.Id;
                itemShortcut.StatusModifiedOn = DateTime.UtcNow;

                // The feed task is collected rather than awaited, so feed events for all items run
                // while the loop continues.
                changeStatusEventTasks.Add(_FeedService.ChangeShortcutStatus(session, item, itemShortcut, currentUser, currentStatus, newStatus));
                // Analytics is awaited inside the loop, so these calls run one item at a time.
                await _AnalyticsService.StatusSet(currentUser, itemShortcut, currentStatus, newStatus);

                // The email is queued in the background and is neither awaited nor tracked.
                _NotificationService.SendProjectStatusChangedEmailInBackground(new ProjectStatusChangedNotificationOptions
                {
                    ShortcutId = itemShortcut.Id,
                    Shortcut = itemShortcut.Shortcut,
                    Creator = currentUser,
                    CreatorSso = ssoResponse,
                    HostUrl = baseUrl,
                    OldStatus = currentStatus,
                    NewStatus = newStatus,
                    Message = string.Empty
                });

                sideEffectTasks.Add(_PushNotificationsService.ProjectChanged(new ProjectChangedArgs(itemShortcut, item, currentUser)));
            }

            // The feed tasks are awaited before the push tasks; both groups were already started
            // in the loop.
            await Task.WhenAll(changeStatusEventTasks);
            await Task.WhenAll(sideEffectTasks);

            // Reindexing runs only after all tasks finish and covers every loaded node, including
            // skipped ones.
            await _IndexService.BatchIndexNodeTransitiveUpdate(nodes);

            return Json(new ResponseObject { success = true });
        }
    }
}
