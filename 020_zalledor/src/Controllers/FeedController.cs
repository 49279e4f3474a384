/*
 * Serves one page of a filesystem's activity feed as JSON. GetFeedItemsRecursive fetches events in
 * batches, decodes each into a feed item and, for the highlights feed, filters them with the
 * ActivityFeedItemExtensions checks. It keeps fetching older batches until the page is full or the
 * events run out. The action then collects the user ids and shortcuts those items refer to and
 * loads the matching users, profiles and shortcut keys through the current database session. It
 * sends them back together with summary info about the filesystem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using NHibernate.Criterion;

namespace zalledor.Controllers
{
    public class FeedController : BaseController
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly FeedService _FeedService;

        public FeedController(
            DbSessionManager dbSessionManager,
            ProxyAuthentication proxyAuthentication,
            FeedService feedService)
        {
            _DbSessionManager = dbSessionManager;
            _ProxyAuthentication = proxyAuthentication;
            _FeedService = feedService;
        }

        [HttpGet]
        [IsJson]
        [FilesystemLoad]
        [zalledor.Authentication.Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetItemsForFilesystem(User currentUser, string filesystemId, Filesystem filesystem, GetItemsForFilesystemRequest request)
        {
            // A missing or soft-deleted filesystem gets a plain failure object with no feed data.
            if (filesystem is null || filesystem.DeletedOn is not null)
            {
                return Json(new ResponseObject { success = false });
            }
            // Only a missing page size falls back to 25. An explicit 0 makes GetFeedItemsRecursive
            // return an empty list, because its page-size check breaks before adding anything.
            if (request.PageSize == null) { request.PageSize = 25; }
            var session = _DbSessionManager.Current();

            var feedItems = await GetFeedItemsRecursive(filesystem, session, request);

            // Collect the userIds of anyone mentionned in the events such as Disko, Discussions and ShortcutItem neighbors.
            var mentionedUserIds = new HashSet<Guid>();
            // Maps each shortcut to a cutoff time, with case-insensitive keys. Only the first item
            // that mentions a shortcut sets its cutoff. Each later batch is fetched up to the
            // previous batch's last timestamp, so earlier items are the newer ones and the cutoff
            // follows the latest event.
            var shortcutLatestEventTime = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in feedItems)
            {
                if (item.Shortcut is not null && !shortcutLatestEventTime.ContainsKey(item.Shortcut))
                {
                    // NOTE: if event timestamp is after Shortcut key CreatedOn, they key creation happened first
                    // NOTE: push timestamp by 5 seconds, just to be conservative
                    shortcutLatestEventTime[item.Shortcut] = item.Timestamp.AddSeconds(5);
                }

                // The continue statements skip to the next feed item. Nothing follows the switch,
                // so they act like break.
                switch (item.Data)
                {
                    case DiskoMentionItem diskoMention:
                        if (diskoMention.MentionedUsers == null) { continue; }
                        mentionedUserIds.UnionWith(diskoMention.MentionedUsers);
                        break;
                    case DiscussionsItem discussionsItem:
                        if (!discussionsItem.IssueCreatorId.HasValue) { continue; }
                        mentionedUserIds.Add(discussionsItem.IssueCreatorId.Value);
                        break;
                    case ShortcutItem shortcutItem:
                        if (shortcutItem.Action == ShortcutItem.ShortcutAction.Deleted)
                        {
                            // NOTE: we do not have the timestamp of when the anchor was created, only when it was deleted.
                            // NOTE: we assume that the shortcut key was created sometime before it was moved
                            var previous = shortcutItem.Previous;
                            if (!string.IsNullOrEmpty(previous))
                            {
                                // The shortcut is the text before the first ':'. A value with no
                                // ':' is used whole.
                                var parts = previous.Split(":");
                                var shortcut = parts[0];
                                if (!string.IsNullOrEmpty(shortcut) && !shortcutLatestEventTime.ContainsKey(shortcut))
                                {
                                    // NOTE: if event timestamp is after Shortcut key CreatedOn, they key creation happened first
                                    // NOTE: push timestamp by 5 seconds, just to be conservative
                                    shortcutLatestEventTime[shortcut] = item.Timestamp.AddSeconds(5);
                                }
                            }
                        }
                        else if (shortcutItem.Action == ShortcutItem.ShortcutAction.AssigneeChanged)
                        {
                            if (shortcutItem.PreviousAssigneeId.HasValue) { mentionedUserIds.Add((Guid)shortcutItem.PreviousAssigneeId); }
                            if (shortcutItem.CurrentAssigneeId.HasValue) { mentionedUserIds.Add((Guid)shortcutItem.CurrentAssigneeId); }
                        }
                        break;
                }
            }

            
            // Add the userId of any user in the event stream.
            mentionedUserIds.UnionWith(feedItems.Select(item => item.Data.UserId));

            // All referenced users are loaded in one query. Their emails are then synced, and the
            // proxy returns the profile data used for Profiles below.
            var users = ValdeRo.Model.NH.User.GetUsersByGuid(mentionedUserIds.ToList() ,session);
            var ssoResponses = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);

            // May return nothing when the current user has no properties for this filesystem, so
            // IsFavorite then comes out false.
            var userFilesystemPropertyForFilesystem = UserFilesystemProperty.GetUserFilesystemProperties(currentUser.Id, filesystem.Id, session);
            var filesystemInfo = new ActivityFeedFilesystemInfo
            {
                FilesystemId = filesystem.Id,
                OwnerId = filesystem.User.Id,
                OwnerName = filesystem.User.DisplayEmail,
                Name = filesystem.Name,
                IsDefaultFs = filesystem.Name == null,
                IsFavorite = userFilesystemPropertyForFilesystem?.IsFavorite == true,
                IsArchived = filesystem.IsArchived,
            };
            

            var shortcutKeys = ShortcutKey.GetFromShortcut(shortcutLatestEventTime.Keys, session);
            // Drops keys created after their cutoff. An event at 10:00:00 gives a cutoff of
            // 10:00:05, so a key created at 10:00:03 is kept and one created at 10:00:07 is left
            // out. The case-insensitive dictionary lets a key match even if its letter case
            // differs from the event's.
            var validKeys = shortcutKeys.Where(sKey => sKey.CreatedOn <= shortcutLatestEventTime[sKey.Shortcut]);
            var shortcuts = validKeys.ToDictionary(c => c.Shortcut, c =>
            {
                return new ActivityFeedShortcutJs
                {
                    Shortcut = c.Shortcut,
                    Name = c.Name,
                    ShortcutState = Enum.GetName(typeof(ShortcutKey.ShortcutState), c.GetState(null)),
                    ShortcutType = c.Type,
                };
            });
            var feedListingJs = new ActivityFeedListingJs
            {
                FeedItems = feedItems,
                Profiles = IssueController.GetJsonObjectForProfiles(ssoResponses),
                FilesystemInfo = filesystemInfo,
                Shortcuts = shortcuts
            };

            var response = new ResponseObject<ActivityFeedListingJs> { success = true, data = feedListingJs };
            
            return Json(response);
        }

        /// <summary>
        /// Returns at most PageSize decoded items, newest batches first. It calls itself with a
        /// smaller PageSize and an earlier UntilTime until the page is full or a short batch shows
        /// there are no more events.
        /// </summary>
        private async Task<List<ActivityFeedItem>> GetFeedItemsRecursive(Filesystem filesystem, NHibernate.ISession session, GetItemsForFilesystemRequest query)
        {
            // NOTE: for chronological feed, the `batchSize` and `pageSize` are the same
            // NOTE: for highlights feed, we fetch a batch of 100 items before applying the highlights filter
            // NOTE: we continue to fetch events as long as the page size is not met
            var batchSize = query.HighlightsOnly == true ? 100 : 25;
            var events = await _FeedService.GetEventsForFilesystem(filesystem, batchSize, query.UntilTime, query.AfterTime);
            var feedItems = new List<ActivityFeedItem>();
            // An empty batch ends the recursion.
            if (events.Count == 0) { return feedItems; }
            foreach (var e in events)
            {
                // The check comes before the add, so the list never grows past PageSize even when
                // the batch is larger.
                if (feedItems.Count >= query.PageSize) { break; } // NOTE: we should never have more feed events than requested pageSize
                var feedItem = new ActivityFeedItem
                {
                    FilesystemId = e.FilesystemId,
                    Timestamp = e.Timestamp,
                    Shortcut = e.Shortcut,
                    Type = e.Type,
                    Data = ValdeRo.Shared.Models.ActivityObjectHelpers.Decode(e),
                };
                if (query.HighlightsOnly == true)
                {
                    // NOTE: for highlights feed, we only include events that are "highlights"
                    if (feedItem.IsHighlightEvent()) { feedItems.Add(feedItem); }
                }
                else
                {
                    feedItems.Add(feedItem);
                }
            }
            // Recurses only when the page is short and the batch was full. For example, with
            // PageSize 25, a 100-event highlights batch that yields 10 highlights leads to a call
            // with PageSize 15 starting from the last event's timestamp. A batch smaller than
            // batchSize is taken as the end of the history.
            if (feedItems.Count < query.PageSize && events.Count == batchSize)
            {
                // NOTE: if event list returned is equal to the `batchSize`, then we need to fetch more.
                var untilTime = events.Last().Timestamp;
                var moreItems = await GetFeedItemsRecursive(filesystem, session, new GetItemsForFilesystemRequest
                {
                    HighlightsOnly = query.HighlightsOnly,
                    PageSize = query.PageSize - feedItems.Count,
                    UntilTime = untilTime,
                    AfterTime = query.AfterTime
                });
                // The older items are appended after this batch's items, so the newer-first order
                // is kept across calls.
                feedItems.AddRange(moreItems);
            }

            return feedItems;
        }

    }


    /// <summary>
    /// Decides which feed items count as highlights. GetFeedItemsRecursive uses this only when the
    /// request asks for highlights only.
    /// </summary>
    public static class ActivityFeedItemExtensions
    {
        public static bool IsHighlightEvent(this ActivityFeedItem feedItem)
        {
            // An item is a highlight if any one of the three checks passes, and the checks stop at
            // the first match.
            return feedItem.IsHighlightWorkspaceEvent() || feedItem.IsHighlightShortcutKeyEvent() || feedItem.IsHighlightDiscussionEvent();
        }

        static private bool IsHighlightWorkspaceEvent(this ActivityFeedItem feedItem)
        {
            if (feedItem.Type != ActivityEvent.EventType.Workspace) { return false; }
            // Both the event type and the decoded data type must match. A Workspace event whose
            // data decoded to some other type is not a highlight.
            if (feedItem.Data is not WorkspaceItem workspace) { return false; }
            // Only creating a version counts as a highlight. Every other workspace action is left
            // out.
            if (workspace.Action == WorkspaceItem.WorkspaceAction.CreateVersion)
            {
                return true;
            }
            return false;
        }

        static private bool IsHighlightShortcutKeyEvent(this ActivityFeedItem feedItem)
        {
            if (feedItem.Type != ActivityEvent.EventType.Shortcut) { return false; }
            if (feedItem.Data is not ShortcutItem shortcutKey) { return false; }
            // Any publish message makes the event a highlight, whatever its action.
            if (shortcutKey.PublishMessage != null)
            {
                return true;
            }
            // Only these three shortcut actions are highlights without a publish message, and
            // anything else falls to the default.
            switch (shortcutKey.Action)
            {
                case ShortcutItem.ShortcutAction.HighlightEdit:
                case ShortcutItem.ShortcutAction.TransitionOpen:
                case ShortcutItem.ShortcutAction.AssigneeChanged:
                    return true;
                default:
                    return false;
            }
        }

        static private bool IsHighlightDiscussionEvent(this ActivityFeedItem feedItem)
        {
            // Every discussion event is a highlight. Its data is not inspected.
            if (feedItem.Type == ActivityEvent.EventType.Discussions)
            {
                return true;
            }
            return false;
        }

    }

}
