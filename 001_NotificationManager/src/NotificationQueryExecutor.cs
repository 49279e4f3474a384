/*
 * Works out who should hear about a notification event and finds pending notifications with raw
 * SQL. Each of the three public recipient builders gathers (role, user) pairs into a set. It then
 * passes the set to FilteredOutUserNotifications, which drops deactivated users, sorts users into
 * instant and daily sets by their email comment setting, and removes muted users and, for the
 * instant set only, the message creator. The comment builder adds visitors to both sets after that
 * filtering, so settings and mutes are never checked for them. GetNotificationsToSend and
 * GetSummaryVisitorNotifications read subscriber and event rows for a time window through the
 * supplied NHibernate session.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using NHibernate;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace NotificationManager
{
    public class NotificationQueryExecutor {
        /// <summary>
        /// Collects recipients for a comment on an issue. The filesystem owner and every accepted
        /// share user are always candidates. The prototype owner, the issue owner and thread
        /// members are candidates only when they are the filesystem owner or hold an accepted
        /// share. Mentioned users count unless they are also mentioned visitors. The caller's
        /// mentionedUsers list is not changed.
        /// </summary>
        public static NotificationRecepients GetRecipientsForCommentNotifications(ISession session, 
        NotificationEvent notificationEvent,
        NotificationMessage notificationMessage, 
        IList<User> mentionedUsers,
        IList<User> mentionedVisitors,
        Issue issue) {     

            // Entries are keyed by the whole (role, user) tuple, so one user can sit here under
            // several roles, for example as Owner and as Mention. Each entry is then judged by its
            // own role's rule in the filter.
            var users = new HashSet<(UserStatus type, User User)>();

            var filesystem = Filesystem.GetByShortcut(notificationEvent.ShortcutKey, session);
            // Only mappings whose Accepted is explicitly true count, so null and false are both
            // left out. The Where is deferred, so it runs again each time the mappings are
            // enumerated here and below.
            var sharedFilesystem = SharedFilesystemMapping.GetMappingsForFilesystem(filesystem, session).Where(fm => fm.Accepted.HasValue && fm.Accepted.Value);
            // Maps user id to mapping for the membership checks that follow. ToDictionary throws
            // if two accepted mappings have the same user id.
            var shareInstanceIds = sharedFilesystem.ToDictionary(x => x.User.Id, x => x);
                       

            //FS owner's email required no matter what
            users.Add((UserStatus.Owner, filesystem.User));
            // The user tied to the event's shortcut is treated as the prototype owner.
            var prototypeOwner = notificationEvent.ShortcutKey.User;
            //if FS owner is PO he has to get notification no matter what
            if (filesystem.User.Id == prototypeOwner.Id || shareInstanceIds.ContainsKey(prototypeOwner.Id)) {
                users.Add((UserStatus.PO, notificationEvent.ShortcutKey.User));
            }
            // UserId is a nullable Guid. When it is null, or no user matches it, no IssueOwner
            // entry is added.
            if (issue.UserId != null) {
                var issueOwner = User.GetUserByGuid(issue.UserId.Value, session);
                if (issueOwner != null) {
                    //if FS owner is issue owner he has to get notification no matter what
                    if (filesystem.User.Id == issueOwner.Id || shareInstanceIds.ContainsKey(issueOwner.Id)) {
                        users.Add((UserStatus.IssueOwner, issueOwner));
                    }                    
                }
            }

            //Now it's time to find other thread members
            var issueMembers = Issue.GetThreadMembers(issue, session);

            // Thread members who neither own the filesystem nor hold an accepted share are not
            // added under this role.
            foreach (var issueMember in issueMembers) {
                if (filesystem.User.Id == issueMember.Id || shareInstanceIds.ContainsKey(issueMember.Id)) {
                    users.Add((UserStatus.ThreadMember, issueMember));
                }                    
            }

            //Add share instances
            foreach (var member in sharedFilesystem) {
                // Share users go in under ShareInstance even if they were already added under
                // another role.
                users.Add((UserStatus.ShareInstance, member.User));
            }

            //If there are visitors we should remove them from mentioned users
            if (mentionedVisitors.Count > 0) {
                // Except matches by Id through IdObjectComparer and also returns distinct items.
                // Example: mentions [A, B, V, A] with visitors [V] become [A, B].
                mentionedUsers = mentionedUsers.Except(mentionedVisitors, IdObjectComparer<User>.Instance).ToList();
            }

            //All users that have a mention inside of a message
            foreach (var user in mentionedUsers) {
                users.Add((UserStatus.Mention, user));
            }        

            // Everyone gathered so far goes through settings, deactivation, mute and self
            // filtering. Visitors are added only after this call.
            var result = FilteredOutUserNotifications(users, notificationEvent.ShortcutKey.Id, filesystem.Id, notificationMessage, session);
            HashSet<(UserStatus type, User User)> usersToBeNotifiedInstantly = result.InstantUsers;
            HashSet<(UserStatus type, User User)> usersToBeNotifiedOnDailyBasis = result.DailyUsers;
            // These are visitor users for the shortcut. Only those in the issue thread are kept
            // below.
            var visitorUsers = Notification.GetVisitorUsersByShortcut(notificationEvent.ShortcutKey, session);
            // The issue owner's Guid joins the member ids, so a visitor who owns the issue is
            // notified as well.
            var issueMembersIds = issueMembers.Select(x => x.Id).ToHashSet();
            if (issue.UserId != null) {
                issueMembersIds.Add(issue.UserId.Value);
            }
            // Thread visitors other than the message creator are merged with mentioned visitors.
            // Mentioned visitors are not checked against the creator, and Union uses User's
            // default equality.
            var hasVisitors = visitorUsers.Where(x => issueMembersIds.Contains(x.Id) && x.Id != notificationMessage.CreatorId).Union(mentionedVisitors);            
            foreach (var hasVisitor in hasVisitors) {
                // Each visitor goes into both sets, whatever its notification setting or mute
                // state.
                usersToBeNotifiedInstantly.Add((UserStatus.Visitor, hasVisitor));
                usersToBeNotifiedOnDailyBasis.Add((UserStatus.Visitor, hasVisitor));
            }

            // The shortcut id and filesystem id are returned alongside the recipients for the
            // caller's use.
            return new NotificationRecepients() {
                InstantUsers = usersToBeNotifiedInstantly,
                DailyUsers = usersToBeNotifiedOnDailyBasis,
                NotificationEventId = notificationEvent.Id,
                ShortcutId = notificationEvent.ShortcutKey.Id,
                FilesystemId = filesystem.Id
            };
            }

        /// <summary>
        /// Collects recipients for published notes. It follows the comment path for the owner,
        /// prototype owner, share users and mentions, but adds no issue owner, thread members or
        /// visitors. A null mentionedUsers is treated as no mentions.
        /// </summary>
        public static NotificationRecepients GetRecipientsForPublishNotesNotifications(ISession session, 
        NotificationEvent notificationEvent,
        NotificationMessage notificationMessage,
        IList<User> mentionedUsers) {

            var users = new HashSet<(UserStatus type, User User)>();

            var filesystem = Filesystem.GetByShortcut(notificationEvent.ShortcutKey, session);
            var sharedFilesystem = SharedFilesystemMapping.GetMappingsForFilesystem(filesystem, session).Where(fm => fm.Accepted.HasValue && fm.Accepted.Value);
            var shareInstanceIds = sharedFilesystem.ToDictionary(x => x.User.Id, x => x);

            //FS owner's email required no matter what
            users.Add((UserStatus.Owner, filesystem.User));
            var prototypeOwner = notificationEvent.ShortcutKey.User;
            //if FS owner is PO he has to get notification no matter what
            if (filesystem.User.Id == prototypeOwner.Id || shareInstanceIds.ContainsKey(prototypeOwner.Id)) {
                users.Add((UserStatus.PO, notificationEvent.ShortcutKey.User));
            }

            //Add share instances
            foreach (var member in sharedFilesystem) {
                users.Add((UserStatus.ShareInstance, member.User));
            }

            //All users that have a mention inside of a message        
            if (mentionedUsers != null)
                foreach (var user in mentionedUsers) {
                    users.Add((UserStatus.Mention, user));
                }


            var result = FilteredOutUserNotifications(users, notificationEvent.ShortcutKey.Id, filesystem.Id, notificationMessage, session);
            HashSet<(UserStatus type, User User)> usersToBeNotifiedInstantly = result.InstantUsers;
            HashSet<(UserStatus type, User User)> usersToBeNotifiedOnDailyBasis = result.DailyUsers;

            return new NotificationRecepients() {
                InstantUsers = usersToBeNotifiedInstantly,
                DailyUsers = usersToBeNotifiedOnDailyBasis,
                NotificationEventId = notificationEvent.Id,
                ShortcutId = notificationEvent.ShortcutKey.Id,
                FilesystemId = filesystem.Id
            };
        }

        /// <summary>
        /// Only mentioned users are candidates here. The filesystem is looked up just for its Id,
        /// which the mute check and the result need. A null mentionedUsers yields empty sets.
        /// </summary>
        public static NotificationRecepients GetRecipientsForDiskoMentionsNotifications(ISession session,
        NotificationEvent notificationEvent,
        NotificationMessage notificationMessage,
        IList<User> mentionedUsers) {

            var users = new HashSet<(UserStatus type, User User)>();

            var filesystem = Filesystem.GetByShortcut(notificationEvent.ShortcutKey, session);

            //All users that have a mention inside of a message        
            if (mentionedUsers != null)
                foreach (var user in mentionedUsers) {
                    users.Add((UserStatus.Mention, user));
                }


            var result = FilteredOutUserNotifications(users, notificationEvent.ShortcutKey.Id, filesystem.Id, notificationMessage, session);
            HashSet<(UserStatus type, User User)> usersToBeNotifiedInstantly = result.InstantUsers;
            HashSet<(UserStatus type, User User)> usersToBeNotifiedOnDailyBasis = result.DailyUsers;

            return new NotificationRecepients() {
                InstantUsers = usersToBeNotifiedInstantly,
                DailyUsers = usersToBeNotifiedOnDailyBasis,
                NotificationEventId = notificationEvent.Id,
                ShortcutId = notificationEvent.ShortcutKey.Id,
                FilesystemId = filesystem.Id
            };
        }

        /// <summary>
        /// Turns candidate (role, user) pairs into instant and daily recipient sets. The result
        /// depends on each user's email comment setting, mute items for this shortcut and
        /// filesystem, and who wrote the message.
        /// </summary>
        private static (HashSet<(UserStatus type, User User)> InstantUsers, HashSet<(UserStatus type, User User)> DailyUsers) FilteredOutUserNotifications(HashSet<(UserStatus type, User User)> users, Guid shortcutId, Guid filesystemId, NotificationMessage notificationMessage, ISession session) {

            // Reassigning the parameter builds a new set, so the caller's set is left as it was.
            users = users.Where(u => !u.User.DeactivatedOn.HasValue).ToHashSet(); //Do not bother notifying users that are already deactivated

            // Settings are fetched once per distinct user by Id for the email method, then keyed
            // by user id for the loop.
            var notificationSettings = NotificationSetting.GetNotificationsSettings(users.Select(u => u.User).Distinct(IdObjectComparer<User>.Instance).ToList(), Notification.NotificationMethod.Email, session).ToDictionary(k => k.Key.Id, v => v.Value);

            var preliminaryUsersToBeNotifiedInstantly = new HashSet<(UserStatus type, User User)>();
            var preliminaryUsersToBeNotifiedOnDailyBasis = new HashSet<(UserStatus type, User User)>();

            foreach (var user in users) {
                // The indexer throws KeyNotFoundException if no setting came back for a user.
                var userSetting = notificationSettings[user.User.Id];

                // Roles tied to the thread (prototype owner, issue owner, thread member,
                // mentioned) go to both sets unless the user chose None, which removes them from
                // both sets here.
                if (user.type == UserStatus.PO || user.type == UserStatus.IssueOwner || user.type == UserStatus.ThreadMember || user.type == UserStatus.Mention) {
                    // For thread roles, any setting except None puts the user in both sets.
                    if (userSetting.ProjectCommentsType != NotificationSetting.ProjectCommentsMethod.None) {
                        preliminaryUsersToBeNotifiedInstantly.Add(user);
                        preliminaryUsersToBeNotifiedOnDailyBasis.Add(user);
                    }
                }
                else if (user.type == UserStatus.Owner || user.type == UserStatus.ShareInstance) {
                    // For the owner and share users, only All gives instant delivery. Any other
                    // setting except None gives daily delivery only. Roles outside these two
                    // groups are not added to either set.
                    if (userSetting.ProjectCommentsType == NotificationSetting.ProjectCommentsMethod.All) {
                        preliminaryUsersToBeNotifiedInstantly.Add(user);
                    }

                    if (userSetting.ProjectCommentsType != NotificationSetting.ProjectCommentsMethod.None) {
                        preliminaryUsersToBeNotifiedOnDailyBasis.Add(user);
                    }
                }

            }
            // The same user may appear here once per role, because the union keeps distinct (role,
            // user) pairs.
            var allValidUserIds = preliminaryUsersToBeNotifiedOnDailyBasis.Union(preliminaryUsersToBeNotifiedInstantly).Select(u => u.User);
            var mutedUsers = NotificationMuteItem.GetMutedUserIds(shortcutId, filesystemId, allValidUserIds, session).ToHashSet();

            // The creator is removed from the instant set only, so authors can still see their own
            // comment in the daily set.
            var finalInstantUsers = preliminaryUsersToBeNotifiedInstantly
            .Where(u => u.User.Id != notificationMessage.CreatorId)
            //ignore self
            .Where(u => !mutedUsers.Contains(u.User.Id))
            //ignore muted
            .ToHashSet();
                        
            // Muting applies to both sets, and it removes a user under every role.
            var finalDailyUsers = preliminaryUsersToBeNotifiedOnDailyBasis            
            .Where(u => !mutedUsers.Contains(u.User.Id)) //ignore muted
            .ToHashSet();

            return (finalInstantUsers, finalDailyUsers);

        }

        /// <summary>
        /// Finds pending notifications for one subscription rate whose events were created in the
        /// window (Item1, Item2]. Four queries cover four kinds of subscription: a direct shortcut,
        /// a chosen filesystem, all owned filesystems, and all filesystems shared to the user and
        /// accepted. It returns the merged rows together with the elapsed milliseconds for each
        /// query, in query order.
        /// </summary>
        public static (HashSet<NotificationToSend>, int[]) GetNotificationsToSend(ISession session, Notification.SubscriptionRate rate, bool includeSlack, bool includeMsTeams, Tuple<DateTime, DateTime> timeRange) {
            // The column aliases must match NotificationToSend property names, because AliasToBean
            // maps them by name.
            var selectColumnsSql =
                @"SELECT  u.Email, n.SlackWebhookUrl AS 'SlackUrl', n.MsTeamsWebhookUrl AS 'MsTeamsUrl', u.id AS 'UserId', ne.id AS 'NotificationEventId', u.SubInstanceId";

            var shortcutFromSql =
                @"
FROM valdero_User u
	INNER JOIN valdero_Notification n 
		ON u.id = n.SubscriberId 
            AND n.TargetType = 2 /* Shortcut */ 
		    AND n.SubscriptionType = :subscriptionType
            AND n.Type = 0 /* Legacy */
		    AND n.SlackWebhookUrl IS NULL
		    AND n.MsTeamsWebhookUrl IS NULL
	INNER JOIN valdero_NotificationEvent ne ON n.TargetId = ne.ShortcutId
WHERE 
    u.DeactivatedOn IS NULL -- CHECK FOR USER IS NOT DEACTIVATED
	AND ne.CreatedOn > :start and ne.CreatedOn <= :end;";

            var filesystemFromSql =
                @"
FROM valdero_User u
	INNER JOIN valdero_Notification n 
		ON u.id = n.SubscriberId AND n.TargetType = 1 /* FileSystem */
		AND n.SubscriptionType = :subscriptionType 
        AND n.Type = 0 /* Legacy */
		AND n.SlackWebhookUrl IS NULL
        AND n.MsTeamsWebhookUrl IS NULL
	INNER JOIN valdero_Filesystem fs ON n.TargetId = fs.id
	INNER JOIN valdero_FilesystemNode fn ON fs.id = fn.FilesystemId
	INNER JOIN valdero_NotificationEvent ne ON fn.TargetShortcut = ne.ShortcutId
WHERE
    u.DeactivatedOn IS NULL -- CHECK FOR USER IS NOT DEACTIVATED
	AND ne.CreatedOn > :start and ne.CreatedOn <= :end;";

            var ownedFilesystemsFromSql =
                @"
FROM valdero_User u
	INNER JOIN valdero_Notification n 
		ON u.id = n.SubscriberId AND n.TargetType = 0 /* All */
		AND n.SubscriptionType = :subscriptionType
        AND n.Type = 0 /* Legacy */
		AND n.SlackWebhookUrl IS NULL
        AND n.MsTeamsWebhookUrl IS NULL
	INNER JOIN valdero_Filesystem fs ON fs.UserId = u.id
	INNER JOIN valdero_FilesystemNode fn ON fs.id = fn.FilesystemId
	INNER JOIN valdero_NotificationEvent ne ON fn.TargetShortcut = ne.ShortcutId
WHERE
    u.DeactivatedOn IS NULL -- CHECK FOR USER IS NOT DEACTIVATED
	AND ne.CreatedOn > :start and ne.CreatedOn <= :end;";

            var sharedFilesystemsFromSql =
                @"	
FROM valdero_User u
	INNER JOIN valdero_Notification n 
		ON u.id = n.SubscriberId AND n.TargetType = 0 /* All */
		AND n.SubscriptionType = :subscriptionType
        AND n.Type = 0 /* Legacy */
		AND n.SlackWebhookUrl IS NULL
        AND n.MsTeamsWebhookUrl IS NULL
	INNER JOIN valdero_SharedFilesystemMapping sfm ON u.id = sfm.UserId and sfm.Accepted = N'Y'
	INNER JOIN valdero_Filesystem fs ON  sfm.FilesystemId = fs.id
	INNER JOIN valdero_FilesystemNode fn ON fs.id = fn.FilesystemId
	INNER JOIN valdero_NotificationEvent ne ON fn.TargetShortcut = ne.ShortcutId
WHERE 
    u.DeactivatedOn IS NULL -- CHECK FOR USER IS NOT DEACTIVATED
    AND ne.CreatedOn > :start and ne.CreatedOn <= :end;";

            // By default, subscriptions with a webhook are left out. Replace removes the filter
            // only when the text matches exactly, and every remaining join line still starts with
            // AND, so the SQL stays valid.
            if (includeSlack) {
                shortcutFromSql = shortcutFromSql.Replace("AND n.SlackWebhookUrl IS NULL", "");
                filesystemFromSql = filesystemFromSql.Replace("AND n.SlackWebhookUrl IS NULL", "");
                ownedFilesystemsFromSql = ownedFilesystemsFromSql.Replace("AND n.SlackWebhookUrl IS NULL", "");
                sharedFilesystemsFromSql = sharedFilesystemsFromSql.Replace("AND n.SlackWebhookUrl IS NULL", "");
            }
            if (includeMsTeams) {
                shortcutFromSql = shortcutFromSql.Replace("AND n.MsTeamsWebhookUrl IS NULL", "");
                filesystemFromSql = filesystemFromSql.Replace("AND n.MsTeamsWebhookUrl IS NULL", "");
                ownedFilesystemsFromSql = ownedFilesystemsFromSql.Replace("AND n.MsTeamsWebhookUrl IS NULL", "");
                sharedFilesystemsFromSql = sharedFilesystemsFromSql.Replace("AND n.MsTeamsWebhookUrl IS NULL", "");
            }

            // This order fixes the query numbers in the timing array and in the console output.
            var queries = new string[] { shortcutFromSql, filesystemFromSql, ownedFilesystemsFromSql, sharedFilesystemsFromSql };
            var result = new HashSet<NotificationToSend>();
            var queryTimes = new List<int>();
            for (var i = 0; i < queries.Length; i++) {
                var query = queries[i];
                var stopWatch = new Stopwatch();
                stopWatch.Restart();
                // The shared SELECT list is joined to each FROM clause, so all four queries return
                // the same columns.
                var sql = session.CreateSQLQuery(selectColumnsSql + query);
                sql.SetDateTime("start", timeRange.Item1);
                sql.SetDateTime("end", timeRange.Item2);
                // The rate is bound as its int value to match n.SubscriptionType.
                sql.SetInt32("subscriptionType", (int)rate);
                if (query.Contains(":emptyGuid"))
                    sql.SetGuid("emptyGuid", Guid.Empty);

                // A digest query gets a 180 second timeout. Other rates keep the session default.
                if (rate == Notification.SubscriptionRate.Digest)
                    //for digest notifications we need lengthy timeout
                    sql.SetTimeout(180); //seconds

                // Rows are merged into one set. Whether the same row from two queries collapses
                // into one depends on NotificationToSend's equality.
                var list = sql.SetResultTransformer(Transformers.AliasToBean<NotificationToSend>()).List<NotificationToSend>();
                result.UnionWith(list);
                stopWatch.Stop();
                // The elapsed time is truncated to whole milliseconds.
                queryTimes.Add((int)stopWatch.Elapsed.TotalMilliseconds);
                Console.WriteLine($"query {i+1} query time {stopWatch.Elapsed.TotalMilliseconds}");
            }
            return (result, queryTimes.ToArray());
        }

        /// <summary>
        /// Finds visitor subscriptions (n.Type 1) to discussion events in the window (Item1, Item2]
        /// for users who are not deactivated. It takes no rate, webhook options or timeout, and
        /// returns the mapped rows as a list.
        /// </summary>
        public static IEnumerable<NotificationToSend> GetSummaryVisitorNotifications(ISession session, Tuple<DateTime, DateTime> timeRange) {

            var sql =
            session.CreateSQLQuery(@"SELECT u.Email, u.id AS 'UserId', ne.id AS 'NotificationEventId', u.SubInstanceId
                    FROM valdero_User u
	                    INNER JOIN valdero_Notification n ON n.SubscriberId = u.id AND n.Type = 1 -- CHECK FOR VISITOR SUBSCRIPTION
	                    INNER JOIN valdero_NotificationEvent ne ON n.TargetId = ne.ShortcutId and ne.SourceTypeId = 0 -- CHECK FOR DISCUSSIONS ONLY
		                    AND ne.CreatedOn > :start and ne.CreatedOn <= :end
                    WHERE
                        u.DeactivatedOn IS NULL -- CHECK FOR USER IS NOT DEACTIVATED
                    ");
            // The window is bound with the same named parameters as the queries above.
            sql.SetDateTime("start", timeRange.Item1);
            sql.SetDateTime("end", timeRange.Item2);

            var result = sql.SetResultTransformer(Transformers.AliasToBean<NotificationToSend>()).List<NotificationToSend>();
            return result;
        }
    }
}
