/*
 * Tests mentions of users in an issue and in its comment, against the shared database. The
 * constructor seeds an author, a reader and another user, a shortcut with a page, an issue and a
 * comment by the author, and a workspace holding the shortcut, and keeps only their ids. Each
 * helper opens its own session and reloads entities by id, so every step sees only committed
 * state. Unread counts are read per source type from Mention.GetUnreadCount and in total from the
 * workspace notification state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using Xunit;

namespace ValdeRoModelNH.DbTests
{
    [Collection("db")]
    public class MentionTests
    {
        private readonly DatabaseFixture _Db;
        /// <summary>
        /// Only ids are kept, because the entities belong to the constructor's session, which is
        /// closed when it returns.
        /// </summary>
        private readonly Guid _Author, _Reader, _Other, _Shortcut, _Issue, _Comment, _Workspace;

        /// <summary>
        /// A file in the author's workspace with an issue and a comment on one of its pages, written by the author.
        /// </summary>
        public MentionTests(DatabaseFixture db)
        {
            // xUnit makes a new instance for each test, so each test gets its own users, issue and
            // workspace in the shared database.
            _Db = db;
            using var session = _Db.Sessions.CreateSession();
            using var tx = session.BeginTransaction();
            User NewUser()
            {
                // The random email keeps every seeded user unique across tests.
                var user = User.CreateValdeRoAccount(Guid.NewGuid(), $"{Guid.NewGuid():N}@example.com", true);
                session.Save(user);
                return user;
            }
            var author = NewUser();
            (_Author, _Reader, _Other) = (author.Id, NewUser().Id, NewUser().Id);
            var key = ShortcutKey.CreateShortcut(author, SubInstance.DEFAULT_SUBINSTANCE_ID, "Checkout", null, true, session);
            var page = new PrototypePackageInfo { PackageId = Guid.NewGuid(), ShortcutKey = key, PageName = "Home" };
            session.Save(page);
            var issue = Issue.CreateIssue(page, author.Id, author.Email, "Look", null, session);
            var comment = new IssueComment { Issue = issue, UserId = author.Id, Commenter = author.Email, CommentText = "Here" };
            session.Save(comment);
            var workspace = Filesystem.Create(author, "Team", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
            // The file node puts the shortcut inside the workspace, which is what lets the
            // workspace notification state count its mentions.
            FilesystemNode.CreateFileNode(FilesystemNode.CreateRootFolderForFilesystem(workspace, session), key, session);
            (_Shortcut, _Issue, _Comment, _Workspace) = (key.Id, issue.Id, comment.Id, workspace.Id);
            // The commit makes the seeded rows visible to the sessions the helpers open.
            tx.Commit();
        }

        /// <summary>
        /// Runs the work in a fresh session and transaction and commits only after the work
        /// completes. If the work throws, nothing is committed.
        /// </summary>
        private async Task<T> InSession<T>(Func<NHibernate.ISession, Task<T>> work)
        {
            using var session = _Db.Sessions.CreateSession();
            using var tx = session.BeginTransaction();
            var result = await work(session);
            tx.Commit();
            return result;
        }

        /// <summary>
        /// The result maps each source type to its unread count and has no entries when nothing is
        /// unread.
        /// </summary>
        private Task<System.Collections.Generic.Dictionary<MentionSourceType, int>> Unread(Guid userId) =>
            InSession(s => Mention.GetUnreadCount(s.Get<User>(userId), s.Get<ShortcutKey>(_Shortcut), s));

        /// <summary>
        /// Read only, so no transaction is needed. The cut-off is 30 days back, and Single applies
        /// because only one workspace id is asked for.
        /// </summary>
        private int WorkspaceMentions(Guid userId)
        {
            using var session = _Db.Sessions.CreateSession();
            return Filesystem.GetUserWorkspacesNotificationState(new[] { _Workspace }, session.Get<User>(userId), DateTime.UtcNow.AddDays(-30), session)
                .Single().UnreadMentionsCount;
        }

        /// <summary>
        /// Marks the reader's mentions in the issue thread as read up to upUntil. It returns true
        /// only because InSession needs a result.
        /// </summary>
        private Task<bool> MarkIssueRead(DateTime upUntil) => InSession(async s =>
        {
            await Mention.MarkAsReadForIssue(s.Get<User>(_Reader), s.Get<Issue>(_Issue), s.Get<ShortcutKey>(_Shortcut), s, upUntil);
            return true;
        });

        [Fact]
        public async Task MentionStaysUnreadUntilItsThreadIsViewed()
        {
            // Each mention is created and committed in its own session, one for the issue and one
            // for its comment.
            await InSession(s => Mention.CreateOrUpdate(s.Get<Issue>(_Issue), new[] { s.Get<User>(_Reader) }, s.Get<User>(_Author), s));
            await InSession(s => Mention.CreateOrUpdate(s.Get<IssueComment>(_Comment), new[] { s.Get<User>(_Reader) }, s.Get<User>(_Author), s));

            // The counts are ordered by key so the check does not depend on dictionary order: one
            // issue mention and one comment mention.
            Assert.Equal(new[] { (MentionSourceType.Issue, 1), (MentionSourceType.Comment, 1) },
                (await Unread(_Reader)).OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)));
            Assert.Empty(await Unread(_Other));
            // 2 is the issue mention plus the comment mention.
            Assert.Equal(2, WorkspaceMentions(_Reader));
            // Filtering by Comment leaves only the mention written in the comment.
            var notViewed = await InSession(s => Mention.GetNotViewedByShortcut(_Reader, s.Get<ShortcutKey>(_Shortcut), new[] { MentionSourceType.Comment }, s));
            Assert.Equal(_Comment, notViewed.Single().SourceId);

            // Viewing the thread only up to a time before the mentions were written reads none of them.
            await MarkIssueRead(DateTime.UtcNow.AddHours(-1));
            Assert.Equal(2, (await Unread(_Reader)).Values.Sum());

            // With the cut-off a minute ahead, both mentions fall before it, so marking the issue
            // read also reads the mention in its comment.
            await MarkIssueRead(DateTime.UtcNow.AddMinutes(1));
            Assert.Empty(await Unread(_Reader));
            Assert.Equal(0, WorkspaceMentions(_Reader));

            await InSession(async s =>
            {
                // Marking the issue unread brings back both mentions, including the comment's.
                await Mention.MarkAsUnreadForIssue(s.Get<User>(_Reader), s.Get<Issue>(_Issue), s.Get<ShortcutKey>(_Shortcut), s);
                return true;
            });
            Assert.Equal(2, (await Unread(_Reader)).Values.Sum());

            await InSession(async s =>
            {
                // Deleting by issue also removes the comment's mention, so nothing is left unread.
                await Mention.Delete(s.Get<Issue>(_Issue), s);
                return true;
            });
            Assert.Empty(await Unread(_Reader));
        }

        [Fact]
        public async Task EditingTheSourceKeepsReadMentionsAndDropsUnmentionedUsers()
        {
            // Only the reader's mention is then marked read; the other user's stays unread.
            await InSession(s => Mention.CreateOrUpdate(s.Get<Issue>(_Issue), new[] { s.Get<User>(_Reader), s.Get<User>(_Other) }, s.Get<User>(_Author), s));
            await MarkIssueRead(DateTime.UtcNow.AddMinutes(1));

            // The edit still names the reader but no longer the other user.
            var saved = await InSession(s => Mention.CreateOrUpdate(s.Get<Issue>(_Issue), new[] { s.Get<User>(_Reader) }, s.Get<User>(_Author), s));

            // The returned list holds only the users the edit still names.
            Assert.Equal(_Reader, saved.Single().UserId);
            // The reader's mention kept its read state through the edit.
            Assert.Empty(await Unread(_Reader));
            // The other user's mention row is gone, not just hidden.
            Assert.Equal(new[] { _Reader }, await InSession(s => Task.FromResult(Mention.GetByShortcut(s.Get<ShortcutKey>(_Shortcut), s).Select(m => m.UserId).ToArray())));
        }
    }
}
