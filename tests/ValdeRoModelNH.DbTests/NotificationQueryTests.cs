/*
 * Checks against a real database that the digest query returns one row per user who can see a
 * project event: the workspace owner, and a member whose shared mapping was accepted. The first
 * session builds the users, the workspace, its root folder, the project link and the digest
 * subscriptions, then commits them. The second session therefore reads only what was persisted.
 * The query window runs from one minute before setup to one minute after the query, so it brackets
 * the event's creation time.
 */
using System;
using System.Linq;
using NotificationManager;
using ValdeRo.Model.NH;
using Xunit;

namespace ValdeRoModelNH.DbTests
{
    [Collection("db")]
    public class NotificationQueryTests
    {
        /// <summary>
        /// Shared database fixture. The "db" collection makes xUnit run these tests one at a time
        /// against it.
        /// </summary>
        private readonly DatabaseFixture _Db;

        public NotificationQueryTests(DatabaseFixture db)
        {
            _Db = db;
        }

        [Fact]
        public void DigestReachesTheOwnerAndTheMemberWhoAcceptedTheWorkspace()
        {
            Guid ownerId, memberId, eventId;
            // Taken before any rows are created, so the start of the window is earlier than the
            // event.
            var start = DateTime.UtcNow.AddMinutes(-1);
            using (var session = _Db.Sessions.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var owner = User.CreateValdeRoAccount(Guid.NewGuid(), $"{Guid.NewGuid():N}@example.com", true);
                var member = User.CreateValdeRoAccount(Guid.NewGuid(), $"{Guid.NewGuid():N}@example.com", true);
                session.Save(owner);
                session.Save(member);
                var filesystem = Filesystem.Create(owner, "Team", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
                var root = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);
                var key = ShortcutKey.CreateShortcut(owner, SubInstance.DEFAULT_SUBINSTANCE_ID, "Home", null, true, session);
                FilesystemNode.CreateFileNode(root, key, session);
                // The member's only link to the workspace is this mapping, marked accepted before
                // the commit; the member is expected among the recipients.
                SharedFilesystemMapping.CreateMapping(member, filesystem, owner, null, false, session).Accepted = true;
                foreach (var user in new[] { owner, member })
                {
                    // Each user subscribes to all targets at the digest rate, which is the rate
                    // the query below asks for.
                    session.Save(new Notification { SubscriberId = user.Id, TargetType = Notification.EntryType.All, SubscriptionType = Notification.SubscriptionRate.Digest });
                }
                // Only the event id is kept. Rows for events left in the shared database by other
                // tests are filtered out by it below.
                eventId = NotificationEvent.Create(key, NotificationSourceType.Discussions, Guid.NewGuid(), "New comment", session).Id;
                (ownerId, memberId) = (owner.Id, member.Id);
                tx.Commit();
            }

            using (var session = _Db.Sessions.CreateSession())
            {
                var (rows, times) = NotificationQueryExecutor.GetNotificationsToSend(session, Notification.SubscriptionRate.Digest, false, false,
                    Tuple.Create(start, DateTime.UtcNow.AddMinutes(1)));
                Assert.Equal(4, times.Length);
                // Both sides are sorted, so the check ignores row order but needs exactly these
                // two users for the event.
                Assert.Equal(new[] { memberId, ownerId }.OrderBy(x => x), rows.Where(r => r.NotificationEventId == eventId).Select(r => r.UserId).OrderBy(x => x));
            }
        }
    }
}
