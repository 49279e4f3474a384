/*
 * Stores one notification subscription per row and offers static queries, deletes and creation
 * helpers over it. Rows are split by NotificationType, Legacy or Visitor. Within a type the
 * delivery channel follows from the webhook columns, as GetNotificationMethod reads them: both
 * null means email, a Slack webhook means Slack, and a Teams webhook alone means Teams. Some
 * deletes run one bulk delete in the database and return the row count. Others load the matching
 * entities and delete them one by one through the session. None of the methods begins or commits a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;

namespace ValdeRo.Model.NH
{
	public class Notification : IdObject
	{
        /// <summary>
        /// The kind of target a subscription covers. StringToEntryType maps text onto these values.
        /// </summary>
        public enum EntryType
        {
            All,
            Filesystem,
            Shortcut
        }

        public enum SubscriptionRate
        {
            Instant,
            Digest
        }

        /// <summary>
        /// Each member has an explicit number, so reordering the members does not change its value.
        /// </summary>
        public enum NotificationMethod
        {
            Email = 0,
            Slack = 1,
            MsTeams = 3
        }

		/// <summary>
		/// Legacy is the default type for most methods below. Visitor rows are made by
		/// CreateVisitorSubscription and handled by the Visitor-specific methods.
		/// </summary>
		public enum NotificationType
		{
			Legacy,
			Visitor
		}

		public virtual Guid SubscriberId { get; set; }
		/// <summary>
		/// Null means the subscription has no specific target. The list-based queries below compare
		/// a null TargetId as Guid.Empty.
		/// </summary>
		public virtual Guid? TargetId { get; set; }
		public virtual EntryType TargetType { get; set; }
		public virtual SubscriptionRate SubscriptionType { get; set; }
        public virtual string SlackAccessToken { get; set; }
        public virtual string SlackWebhookUrl { get; set; }
        public virtual string SlackManageUrl { get; set; }
        public virtual string SlackChannel { get; set; }
        public virtual string MsTeamsWebhookUrl { get; set; }
        public virtual DateTime? ModifiedOn { get; set; }
        public virtual NotificationType Type { get; set; }

		public static int DeleteNotififactionsByGuids(List<Guid> notificationsToDeleteIds, ISession session)
		{
			// NHibernate's LINQ Delete runs this as one delete statement in the database and
			// returns the number of rows removed, without loading the entities. Rows of every type
			// are affected.
			return session.Query<Notification>().Where(notification => notificationsToDeleteIds.Contains(notification.Id)).Delete();
		}

		public static int DeleteAllForTargetId(Guid shortcutId, ISession session)
		{
			// Deletes rows of any type and channel whose TargetId equals shortcutId. Rows with a
			// null TargetId never match.
			return session.Query<Notification>().Where(n => n.TargetId == shortcutId).Delete();
		}

        public static int DeleteAllForTargetIds(IList<Guid> shortcutIds, ISession session)
        {
            // The HasValue test guards the Value read, so rows with no target are skipped. Unlike
            // the list queries below, Guid.Empty in the list does not match null targets here.
            return session.Query<Notification>().Where(n => n.TargetId.HasValue && shortcutIds.Contains(n.TargetId.Value)).Delete();
        }

		public static int DeleteAllForTargetId(Guid shortcutId, ISession session, NotificationType type)
		{
			// The same bulk delete, limited to one notification type.
			return session.Query<Notification>().Where(n => n.TargetId == shortcutId && n.Type == type).Delete();
		}

		public static void DeleteAllEmailNotificationsForUser(Guid subscriberId, ISession session, NotificationType type = NotificationType.Legacy)
		{
            // Only email rows are loaded and deleted, because GetEmailNotifications requires both
            // webhook fields to be null. The user's Slack and Teams rows remain.
            var allNotifications = GetEmailNotifications(subscriberId, session, type);
			foreach (Notification subscription in allNotifications)
			{
				session.Delete(subscription);
			}
		}

		public static void DeleteAllEmailNotificationsForUserAndTargetIds(Guid subscriberId, List<Guid> targetIds, ISession session, NotificationType type = NotificationType.Legacy)
		{
            // No channel filter is applied: every row of the given type for this user and these
            // targets is loaded and deleted, whatever its webhook fields.
            var allNotifications = GetNotificationsByUserAndTargetIds(subscriberId, targetIds, session, type);
			foreach (Notification notif in allNotifications)
			{
				session.Delete(notif);
			}
		}

		public static void DeleteVisitorSubscription(User user, ShortcutKey shortcut, ISession session)
		{
			DeleteVisitorSubscription(user.Id, shortcut.Id, session);
		}
		
		public static void DeleteAllVisitorSubscriptions(User user, ISession session)
		{
			// Bulk delete of all Visitor rows for this user, run in the database without loading
			// them.
			session.Query<Notification>().Where(n => n.Type == NotificationType.Visitor && n.SubscriberId == user.Id).Delete();
		}
		
		public static void DeleteVisitorSubscription(Guid subscriberId, Guid targetId, ISession session)
		{
			// If no subscription matches, there is nothing to delete.
			var subscription = GetVisitorSubscriptionBySpecifications(subscriberId, targetId, session);
			// Only the first row found by GetVisitorSubscriptionBySpecifications is deleted. Any
			// further rows for the same subscriber and target remain.
			if (subscription != null)
			{
				session.Delete(subscription);
			}
		}

		public static void DeleteVisitorSubscriptionsForUserAndShortcuts(User user, List<ShortcutKey> shortcutList, ISession session)
		{
			// The shortcuts are reduced to their ids and passed to the Guid overload, which passes
			// them on with the Visitor type.
			var idList = shortcutList.Select(x => x.Id).ToList();
			DeleteVisitorSubscriptionsForUserAndShortcuts(user.Id, idList, session);
		}

		public static void DeleteAllVisitorSubscriptionsForShortcuts(List<ShortcutKey> shortcutList, ISession session)
		{
			DeleteAllVisitorSubscriptionsForShortcuts(shortcutList.Select(x => x.Id).ToList(), session);
		}

		public static void DeleteAllVisitorSubscriptionsForShortcuts(List<Guid> shortcutIds, ISession session)
		{
			// Removes Visitor rows for these targets from every subscriber, loading each entity
			// before deleting it.
			var subscriptions = GetNotificationsByTargetIds(shortcutIds, session, type: NotificationType.Visitor);
			foreach (Notification subscription in subscriptions)
			{
				session.Delete(subscription);
			}
		}

		public static void DeleteVisitorSubscriptionsForUserAndShortcuts(Guid subscriberId, List<Guid> targetIds, ISession session)
		{
			// Because the called method does not filter by channel, every Visitor row for this
			// subscriber and these targets is removed.
			DeleteAllEmailNotificationsForUserAndTargetIds(subscriberId, targetIds, session, NotificationType.Visitor);
		}

		public static void DeleteVisitorSubscriptionsForUsersAndShortcuts(List<Guid> subscribersIds, List<Guid> targetIds, ISession session)
		{
			// Matches any listed subscriber paired with any listed target. A null TargetId is
			// compared as Guid.Empty, so it matches only if Guid.Empty is in targetIds.
			var subscriptions = session.Query<Notification>().Where(n => subscribersIds.Contains(n.SubscriberId) && n.Type == NotificationType.Visitor && targetIds.Contains(n.TargetId ?? Guid.Empty));
			foreach (Notification subscription in subscriptions)
			{
				session.Delete(subscription);
			}
		}

		public static Notification GetNotificationByGuid(Guid notificationId, ISession session)
		{
			// Returns null when no row has this id.
			return session.Query<Notification>().FirstOrDefault(n => n.Id == notificationId);
		}

		public static IList<Notification> GetNotificationsByUserId(Guid userId, ISession session, NotificationType type = NotificationType.Legacy)
		{
			return session.Query<Notification>().Where(n => n.SubscriberId == userId && n.Type == type).ToList();
		}

		public static IList<Notification> GetVisitorSubscriptionsByShortcut(ShortcutKey shortcut, ISession session)
		{
			return GetNotificationsByTargetId(shortcut.Id, session, type: NotificationType.Visitor);
		}

		/// <summary>
		/// Joins users to Visitor notifications on SubscriberId and keeps those targeting this
		/// shortcut. Deactivated users are dropped unless includeDeactivated is true.
		/// </summary>
		public static IList<User> GetVisitorUsersByShortcut(ShortcutKey shortcut, ISession session, bool includeDeactivated = false)
		{
			User userAlias = null;
			Notification notificationAlias = null;
			var query = session.QueryOver<User>(() => userAlias)
				.JoinEntityAlias(() => notificationAlias, () => userAlias.Id == notificationAlias.SubscriberId, JoinType.InnerJoin)
				.Where(n => notificationAlias.Type == NotificationType.Visitor && notificationAlias.TargetId == shortcut.Id);
			if (!includeDeactivated)
			{
				// QueryOver's Where adds the restriction to the same query object, so the return
				// value need not be reassigned.
				query.Where(n => userAlias.DeactivatedOn == null);
			}
			return query.List();
		}
		
		public static IList<Notification> GetNotificationsByTargetId(Guid targetId, ISession session, Guid? excludeUserId = null, NotificationType type = NotificationType.Legacy)
		{
			// Example: target T with excludeUserId U returns every row of the given type that
			// targets T, except the rows whose subscriber is U.
			return GetNotificationsByTargetIds(new List<Guid> { targetId }, session, excludeUserId, type);
		}

		public static IList<Notification> GetNotificationsByTargetIds(List<Guid> targetIds, ISession session, Guid? excludeUserId = null, NotificationType type = NotificationType.Legacy)
		{
			// With no exclusion the query has no subscriber condition. With one, every row of that
			// subscriber is dropped.
			if (excludeUserId == null)
			{
				return session.Query<Notification>().Where(n => n.Type == type && targetIds.Contains(n.TargetId ?? Guid.Empty)).ToList();
			}
			else
			{
				return session.Query<Notification>().Where(n => n.SubscriberId != excludeUserId && n.Type == type && targetIds.Contains(n.TargetId ?? Guid.Empty)).ToList();
			}
		}

		public static IList<Notification> GetNotificationsByUrl(string url, ISession session, NotificationType type = NotificationType.Legacy)
		{
			// The url is matched against either webhook column, so one call finds both Slack and
			// Teams rows of the given type.
			return session.QueryOver<Notification>().Where(notification => notification.Type == type && (notification.SlackWebhookUrl == url || notification.MsTeamsWebhookUrl == url)).List();
		}
		
		public static IList<Notification> GetNotificationsByUserAndTargetId(Guid userId, Guid targetId, ISession session, NotificationType type = NotificationType.Legacy)
		{
			return GetNotificationsByUserAndTargetIds(userId, new List<Guid> { targetId }, session, type);
		}

		public static IList<Notification> GetNotificationsByUserAndTargetIds(Guid userId, List<Guid> targetIds, ISession session, NotificationType type = NotificationType.Legacy)
		{
			return session.Query<Notification>().Where(n => n.SubscriberId == userId && n.Type == type && targetIds.Contains(n.TargetId ?? Guid.Empty)).ToList();
		}

		public static IList<Notification> GetEmailNotifications(Guid subscriberId, ISession session, NotificationType type)
		{
			// Email rows are those with neither webhook set, which is the same case
			// GetNotificationMethod falls back to.
			return session.Query<Notification>().Where(n => n.SubscriberId == subscriberId && n.Type == type && n.SlackWebhookUrl == null && n.MsTeamsWebhookUrl == null).ToList();
		}

		public static Notification GetEmailNotificationBySpecifications(Guid subscriberId, Guid? targetId, EntryType targetType, SubscriptionRate subscriptionRate, ISession session, NotificationType type = NotificationType.Legacy)
		{
			// A null targetId matches only rows with no target, not rows with any target.
			// FirstOrDefault returns a single row, or null, even when several match.
			return session.Query<Notification>().Where(n => n.Type == type && n.SubscriberId == subscriberId && n.SlackWebhookUrl == null && n.MsTeamsWebhookUrl == null &&
			                                                (targetId == null ? n.TargetId == null : n.TargetId == targetId) && n.TargetType == targetType && n.SubscriptionType == subscriptionRate).FirstOrDefault();
		}

		public static Notification GetSlackNotificationBySpecifications(Guid subscriberId, Guid? targetId, EntryType targetType, string channel, SubscriptionRate subscriptionRate, ISession session, NotificationType type = NotificationType.Legacy)
		{
			// A Slack row must have a Slack webhook and no Teams webhook, and it is also told
			// apart by its channel.
			return session.Query<Notification>().Where(n => n.Type == type && n.SubscriberId == subscriberId && n.SlackWebhookUrl != null && n.MsTeamsWebhookUrl == null &&
			                                                (targetId == null ? n.TargetId == null : n.TargetId == targetId) && n.TargetType == targetType && n.SubscriptionType == subscriptionRate && n.SlackChannel == channel).FirstOrDefault();
		}

		public static Notification GetMsTeamsNotificationBySpecifications(Guid subscriberId, Guid? targetId, EntryType targetType, string msTeamsWebhookUrl, SubscriptionRate subscriptionRate, ISession session, NotificationType type = NotificationType.Legacy)
		{
			// A Teams row needs a Teams webhook equal to msTeamsWebhookUrl and no Slack webhook.
			return session.Query<Notification>().Where(n => n.Type == type && n.SubscriberId == subscriberId && n.SlackWebhookUrl == null && n.MsTeamsWebhookUrl != null &&
			                                                (targetId == null ? n.TargetId == null : n.TargetId == targetId) && n.TargetType == targetType && n.SubscriptionType == subscriptionRate && n.MsTeamsWebhookUrl == msTeamsWebhookUrl).FirstOrDefault();
		}
		
		public static Notification GetVisitorSubscriptionBySpecifications(Guid subscriberId, Guid targetId, ISession session)
		{
			// Channel, target type and rate are not checked, so any Visitor row for this
			// subscriber and target counts.
			return session.Query<Notification>().Where(n => n.Type == NotificationType.Visitor && n.SubscriberId == subscriberId && n.TargetId == targetId).FirstOrDefault();
		}

		/// <summary>
		/// Each presence check is a lookup compared with null, so it follows exactly the matching
		/// rules of the corresponding Get…BySpecifications method.
		/// </summary>
		public static bool IsEmailSubscriptionPresent(Guid userId, Guid? targetId, EntryType entryType, SubscriptionRate subscriptionRate, ISession session, NotificationType type = NotificationType.Legacy)
		{
			return GetEmailNotificationBySpecifications(userId, targetId, entryType, subscriptionRate, session, type) != null;
		}

		public static bool IsSlackSubscriptionPresent(Guid userId, Guid? targetId, EntryType entryType, string channel, SubscriptionRate subscriptionRate, ISession session, NotificationType type = NotificationType.Legacy)
		{
			return GetSlackNotificationBySpecifications(userId, targetId, entryType, channel, subscriptionRate, session, type) != null;
		}

		public static bool IsMsTeamsSubscriptionPresent(Guid userId, Guid? targetId, EntryType entryType, string msTeamsWebhookUrl, SubscriptionRate subscriptionRate, ISession session, NotificationType type = NotificationType.Legacy)
		{
			return GetMsTeamsNotificationBySpecifications(userId, targetId, entryType, msTeamsWebhookUrl, subscriptionRate, session, type) != null;
		}

		public static bool IsVisitorSubscriptionPresent(User user, ShortcutKey shortcutKey, ISession session)
		{
			return GetVisitorSubscriptionBySpecifications(user.Id, shortcutKey.Id, session) != null;
		}

		public static bool IsAnyVisitorSubscriptionPresent(User user, ISession session)
		{
			// Any() is part of the LINQ query, so only existence is asked of the database and no
			// list is built.
			return session.Query<Notification>().Where(n => n.Type == NotificationType.Visitor && n.SubscriberId == user.Id).Any();
		}

		public static async Task<Notification> CreateVisitorSubscription(User user, ShortcutKey shortcutKey, ISession session)
		{
			// A new visitor subscription always targets a shortcut at Digest rate and has no
			// webhook, so GetNotificationMethod reports Email for it.
			var newNotification = new Notification
            {
                SubscriberId = user.Id,
                TargetId = shortcutKey.Id,
                TargetType = EntryType.Shortcut,
                Type = NotificationType.Visitor,
                SubscriptionType = SubscriptionRate.Digest
            };
            // No transaction is begun or committed here, so making the row durable is left to the
            // caller's session handling.
            await session.SaveAsync(newNotification);
            return newNotification;
		}
		
		public static EntryType StringToEntryType(string entryType)
		{
			// Matching ignores case. "everything" counts as All and "folder" as Filesystem, and
			// any other text becomes Shortcut. A null argument throws on ToLower.
			if (entryType.ToLower() == "all" || entryType.ToLower() == "everything")
			{
				return EntryType.All;
			}
			else if (entryType.ToLower() == "filesystem" || entryType.ToLower() == "folder")
			{
				return EntryType.Filesystem;
			}
			
			return EntryType.Shortcut;
		}

		public static SubscriptionRate StringToSubscriptionRate(string subscriptionRate)
		{
			// Only "instant", in any case, gives Instant. Every other value, unrecognised ones
			// included, gives Digest.
			return subscriptionRate.ToLower() == "instant" ? SubscriptionRate.Instant : SubscriptionRate.Digest;
		}

		public virtual NotificationMethod GetNotificationMethod()
		{
			// Slack is checked first, so a row with both webhooks reports Slack. A row with
			// neither reports Email.
			if (SlackWebhookUrl != null)
			{
				return NotificationMethod.Slack;
			}
			else if (MsTeamsWebhookUrl != null)
			{
				return NotificationMethod.MsTeams;
			}

			return NotificationMethod.Email;
		}
	}
}
