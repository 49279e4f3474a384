/*
 * Tests how recipients of a publish note are chosen, against a database created fresh for each
 * test instance. Seven users are seeded with different comment settings, deactivation and a
 * project mute, along with a workspace owned by one of them that has an accepted and a pending
 * share and holds the project. GetRecipientsForPublishNotesNotifications is then called with a
 * mention list, and its instant and daily sets are compared as sorted (nickname, status) pairs.
 * The transaction is never committed, and Dispose disposes the session factory and drops the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AxshareCleanup.Tests;
using NotificationManager;
using Quaratia.Cloud.Mailer.Templates;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching.Services;
using Xunit;
using ISession = NHibernate.ISession;

namespace NotificationManager.Tests
{
    [Collection("config")]
    public class RecipientQueryTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor, so the database exists before
        /// UseFromTests points configuration at it.
        /// </summary>
        private readonly Installation _Install = new Installation("t_notifications");
        private readonly IDbSessionFactory _Sessions;

        public RecipientQueryTests()
        {
            _Install.UseFromTests();
            // Created after UseFromTests, so its sessions use the configuration that points at
            // this install's database.
            _Sessions = new DbSessionFactory(new CacheUserService(null), new CacheSessionService(null));
        }

        public void Dispose()
        {
            ((IDisposable)_Sessions).Dispose();
            _Install.Dispose();
        }

        private static User NewUser(ISession session, string name, NotificationSetting.ProjectCommentsMethod? comments = null, bool deactivated = false)
        {
            // Users are saved directly; only "gone" gets a DeactivatedOn.
            var user = new User { Email = name + "@example.com", Nickname = name, ModifiedOn = DateTime.UtcNow, DeactivatedOn = deactivated ? DateTime.UtcNow : null };
            session.Save(user);
            if (comments.HasValue)
            {
                // With no setting given, no row is saved, so the user falls back to the default.
                session.Save(new NotificationSetting { UserId = user.Id, NotificationType = Notification.NotificationMethod.Email, ProjectCommentsType = comments.Value });
            }
            return user;
        }

        [Fact]
        public void PublishNoteGoesToWhoeverTheirSettingsLetHearOfIt()
        {
            using var session = _Sessions.CreateSession();
            using var tx = session.BeginTransaction();
            // Owner of the workspace and of the project; no setting row, so the default (Some).
            var owner = NewUser(session, "owner");
            var member = NewUser(session, "member", NotificationSetting.ProjectCommentsMethod.All);
            var pending = NewUser(session, "pending", NotificationSetting.ProjectCommentsMethod.All);
            var mentioned = NewUser(session, "mentioned", NotificationSetting.ProjectCommentsMethod.Some);
            var silent = NewUser(session, "silent", NotificationSetting.ProjectCommentsMethod.None);
            var gone = NewUser(session, "gone", NotificationSetting.ProjectCommentsMethod.All, deactivated: true);
            var muted = NewUser(session, "muted", NotificationSetting.ProjectCommentsMethod.All);

            var filesystem = Filesystem.CreateUserDefaultFilesystem(owner, session, Guid.Empty);
            var root = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);
            var shortcut = new ShortcutKey { Shortcut = "ABC123", Name = "Checkout", Type = FileType.Prototype, User = owner };
            session.Save(shortcut);
            FilesystemNode.CreateFileNode(root, shortcut, session);
            // Accepted share: this member counts as a workspace user.
            session.Save(new SharedFilesystemMapping { User = member, Filesystem = filesystem, Accepted = true });
            // Accepted is not set here, so this share stays pending.
            session.Save(new SharedFilesystemMapping { User = pending, Filesystem = filesystem });
            // Mutes email notifications for this project only, for the "muted" user.
            session.Save(new NotificationMuteItem { UserId = muted.Id, NotificationType = Notification.NotificationMethod.Email, TargetId = shortcut.Id, TargetType = NotificationMuteItem.ItemType.Project });
            // Flushing writes the rows inside the open transaction, so the queries below can see
            // them before any commit.
            session.Flush();

            var message = new NotificationMessage<ShortcutsPayload> { Action = NotificationAction.Publish, Message = "v2", CreatorId = member.Id, Payload = new ShortcutsPayload { HostUrl = "https://chat.test/" } };
            var evt = NotificationEvent.Create(shortcut, NotificationSourceType.PublishNote, Guid.Empty, message.ToJson(), session);
            // The mention list also holds silent, gone and muted, none of whom is expected in
            // either set.
            var recipients = NotificationQueryExecutor.GetRecipientsForPublishNotesNotifications(session, evt, message, new List<User> { mentioned, silent, gone, muted });

            Assert.Equal(evt.Id, recipients.NotificationEventId);
            Assert.Equal(filesystem.Id, recipients.FilesystemId);
            // The project owner hears at once; as workspace owner on Some, only in the digest. The
            // member who published is left out of the instant mail only.
            Assert.Equal(new[] { ("mentioned", UserStatus.Mentioned), ("owner", UserStatus.PrototypeOwner) }, Sorted(recipients.InstantUsers));
            // The owner appears twice with two statuses, the publishing member only here, and the
            // pending user in neither set.
            Assert.Equal(new[] { ("member", UserStatus.SharedUser), ("mentioned", UserStatus.Mentioned), ("owner", UserStatus.PrototypeOwner), ("owner", UserStatus.WorkspaceOwner) },
                Sorted(recipients.DailyUsers));
        }

        /// <summary>
        /// Sorting by nickname and then status makes the comparison independent of the set's order.
        /// </summary>
        private static (string, UserStatus)[] Sorted(HashSet<(UserStatus status, User user)> users)
        {
            return users.Select(u => (u.user.Nickname, u.status)).OrderBy(x => x.Nickname).ThenBy(x => x.status).ToArray();
        }
    }
}
