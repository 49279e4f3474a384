/*
 * Runs the AxshareCleanup program as a separate process and checks what it did to database rows
 * and files. xUnit creates one CleanupFixture for the whole class, so every test shares its
 * Installation and program path, and the fixture is disposed after the last test. Each test seeds
 * rows through NHibernate sessions and files through Install.AddFile, then calls RunMain with the
 * program's arguments. It then checks rows with a fresh session and files with File.Exists. Three
 * runs are covered: no arguments, "delete --console", and "delete" with a start and end date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeRo.Model.NH;
using Xunit;
using Xunit.Abstractions;

namespace AxshareCleanup.Tests
{
    /// <summary>
    /// The cleanup program installed at services/AxshareCleanup and run as the scheduler runs it.
    /// </summary>
    public sealed class CleanupFixture : IDisposable
    {
        public Installation Install { get; } = new Installation("t_cleanup");
        public string Exe { get; }

        public CleanupFixture()
        {
            Exe = Install.AddProgram("AxshareCleanup");
            Install.UseFromTests();
        }

        public void Dispose() => Install.Dispose();
    }

    public class CleanupTests : IClassFixture<CleanupFixture>
    {
        /// <summary>
        /// Now is read once, when the class is first used, so every age in every test is measured
        /// from the same instant; the program runs after seeding, so a row stamped one hour before
        /// Now is at least that old when the program looks at it.
        /// </summary>
        private static readonly DateTime Now = DateTime.UtcNow;
        private readonly CleanupFixture _Fixture;
        private readonly ITestOutputHelper _Output;

        public CleanupTests(CleanupFixture fixture, ITestOutputHelper output)
        {
            _Fixture = fixture;
            _Output = output;
        }

        /// <summary>
        /// The call returns the program's output, which goes to the test log so a failing assertion
        /// can be traced to what the run printed.
        /// </summary>
        private void RunMain(params string[] args)
        {
            _Output.WriteLine(_Fixture.Install.Run(_Fixture.Exe, args));
        }

        private static void Save(params object[] entities)
        {
            using var session = ValdeRo.Model.NH.Db.CreateSession();
            using var tx = session.BeginTransaction();
            foreach (var entity in entities)
            {
                session.SaveOrUpdate(entity);
            }
            tx.Commit();
        }

        /// <summary>
        /// Gives the key that session.Get needs: Recent, CachedResponse and FilesystemNode are
        /// looked up by Identity, any other IdObject by Id. The switch takes the first arm that
        /// matches, so these three types are tested before IdObject.
        /// </summary>
        private static object Key(object entity) => entity switch
        {
            Recent r => r.Identity,
            CachedResponse c => c.Identity,
            FilesystemNode n => n.Identity,
            IdObject o => o.Id,
            _ => throw new ArgumentException(entity.GetType().Name)
        };

        /// <summary>
        /// A new session is opened so the answer comes from the database, not from the session that
        /// saved the row; Get gives null when no row has that key.
        /// </summary>
        private static bool Exists(object entity)
        {
            using var session = ValdeRo.Model.NH.Db.CreateSession();
            return session.Get(entity.GetType(), Key(entity)) != null;
        }

        /// <summary>
        /// Leaving both times null makes a prototype that is neither marked for deletion nor
        /// cleaned up.
        /// </summary>
        private static Prototype Prototype(Guid shortcutId, string fileName, DateTime? deletionRequested = null, DateTime? cleanedUp = null) =>
            new Prototype { ShortcutId = shortcutId, FileName = fileName, DeletionRequestTimestamp = deletionRequested, CleanupTimestamp = cleanedUp };

        /// <summary>
        /// The ages pin down the rules the run must keep. A prototype marked 10 days ago loses its
        /// files and gets a CleanupTimestamp, one marked an hour ago keeps both. Uploads 31 days
        /// old go while new ones stay, and temp files 2 days old go.
        /// </summary>
        [Fact]
        public void DefaultRunDeletesTheFilesOfPrototypesMarkedForDeletionAndOldTempFiles()
        {
            var marked = Prototype(Guid.NewGuid(), "home.rp", deletionRequested: Now.AddDays(-10));
            var markedToday = Prototype(Guid.NewGuid(), "today.rp", deletionRequested: Now.AddHours(-1));
            var kept = Prototype(Guid.NewGuid(), "kept.rp");
            Save(marked, markedToday, kept);
            // Each prototype gets one file in each of the content, static and uploaded-rp-files
            // folders, under its S3ResourcePrefix; the dictionary is keyed by the prototype
            // object, so the asserts can pick one prototype's three files.
            var files = new[] { marked, markedToday, kept }.ToDictionary(p => p,
                p => new[] { "content", "static", "uploaded-rp-files" }.Select(b => _Fixture.Install.AddFile(b, p.S3ResourcePrefix + "/page.html")).ToList());
            // The third argument backdates the file; these file times use local DateTime.Now,
            // while the rows above use UtcNow.
            var oldUpload = _Fixture.Install.AddFile("axversions-preupload", "a/upload.zip", DateTime.Now.AddDays(-31));
            var newUpload = _Fixture.Install.AddFile("axversions-preupload", "b/upload.zip");
            var oldTemp = _Fixture.Install.AddFile("temp", "job1/page.html", DateTime.Now.AddDays(-2));
            var newTemp = _Fixture.Install.AddFile("temp", "job2/page.html");

            RunMain();

            Assert.All(files[marked], f => Assert.False(File.Exists(f), f));
            Assert.All(files[markedToday].Concat(files[kept]).Append(newUpload).Append(newTemp), f => Assert.True(File.Exists(f), f));
            Assert.False(File.Exists(oldUpload));
            Assert.False(File.Exists(oldTemp));
            using var session = ValdeRo.Model.NH.Db.CreateSession();
            // Read back after the run, so the timestamps here are the ones the program wrote.
            Assert.NotNull(session.Get<Prototype>(marked.Id).CleanupTimestamp);
            Assert.Null(session.Get<Prototype>(markedToday.Id).CleanupTimestamp);
            Assert.Null(session.Get<Prototype>(kept.Id).CleanupTimestamp);
        }

        /// <summary>
        /// The gone rows are the ones the run must remove. They are a shortcut deleted 10 days ago
        /// with what refers to it (recent entry, publish note, package, issue and comment, mention,
        /// mute item), and a prototype cleaned 10 days ago with its mapping. Also gone: an event 20
        /// days old with its per-user row, a cached response 8 days old, an expired session, a
        /// Recent entry 61 days old, and a filesystem deleted 10 days ago with its root node. Each
        /// kept row is a newer or live counterpart.
        /// </summary>
        [Fact]
        public void DeleteRunRemovesOldRowsWithWhatHangsOffThemAndTheirFiles()
        {
            var gone = new List<object>();
            var kept = new List<object>();
            using (var session = ValdeRo.Model.NH.Db.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var user = User.CreateValdeRoAccount(Guid.NewGuid(), $"{Guid.NewGuid():N}@example.com", true);
                session.Save(user);
                var liveKey = ShortcutKey.CreateShortcut(user, SubInstance.DEFAULT_SUBINSTANCE_ID, "Live", null, true, session);
                var goneKey = ShortcutKey.CreateShortcut(user, SubInstance.DEFAULT_SUBINSTANCE_ID, "Gone", null, true, session);
                goneKey.DeletedOn = Now.AddDays(-10);
                var purged = Prototype(liveKey.Id, "old.rp", cleanedUp: Now.AddDays(-10));
                var cleanedToday = Prototype(liveKey.Id, "new.rp", cleanedUp: Now.AddHours(-1));
                var package = new PrototypePackageInfo { ShortcutKey = goneKey, PackageId = Guid.NewGuid(), PageName = "Home" };
                var issue = new Issue { PackageInfo = package, Description = "Broken link" };
                var oldEvent = new NotificationEvent { ShortcutKey = liveKey, CreatedOn = Now.AddDays(-20), MessageShort = "old" };
                var goneFs = Filesystem.Create(user, "Old", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
                var goneRoot = FilesystemNode.CreateRootFolderForFilesystem(goneFs, session);
                goneFs.DeletedOn = Now.AddDays(-10);
                // The order is relied on below: gone[0] is goneKey and gone[1] is purged, as
                // kept[0] is liveKey and kept[1] is cleanedToday.
                gone.AddRange(new object[]
                {
                    goneKey, purged, new ShortcutMapping { ShortcutKey = liveKey, Prototype = purged },
                    new Recent { ShortcutKey = goneKey, UserId = user.Id, Date = Now },
                    new PublishNote { Shortcut = goneKey, UserId = user.Id, PrototypeId = Guid.NewGuid(), Description = "v1" },
                    package, issue, new IssueComment { Issue = issue, CommentText = "Fixed" },
                    new Mention { UserId = user.Id, AuthorId = user.Id, ShortcutId = goneKey.Id, SourceType = MentionSourceType.Issue, SourceId = issue.Id },
                    new NotificationMuteItem { UserId = user.Id, TargetId = goneKey.Id, TargetType = NotificationMuteItem.ItemType.Project },
                    oldEvent, new NotificationEventToUser { EventId = oldEvent.Id, User = user, ShortcutId = liveKey.Id },
                    new CachedResponse { Tag = "old", CreatedOn = Now.AddDays(-8) },
                    new UserSession { UserId = user.Id, Expiration = Now.AddHours(-1) },
                    new Recent { ShortcutKey = liveKey, UserId = user.Id, Date = Now.AddDays(-61) },
                    goneFs, goneRoot,
                });
                kept.AddRange(new object[]
                {
                    liveKey, cleanedToday,
                    new NotificationEvent { ShortcutKey = liveKey, MessageShort = "new" },
                    new CachedResponse { Tag = "new", CreatedOn = Now },
                    new UserSession { UserId = user.Id, Expiration = Now.AddDays(1) },
                    new Recent { ShortcutKey = liveKey, UserId = user.Id, Date = Now },
                    Filesystem.Create(user, "Live", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID),
                });
                foreach (var entity in gone.Concat(kept))
                {
                    session.SaveOrUpdate(entity);
                }
                tx.Commit();
            }
            // The icon path splits the lowercased shortcut: for "ab12cd" it is
            // icons/ab/12/ab12cd/icon.png; Substring(2, 2) throws for a shortcut shorter than 4
            // characters.
            string Icon(ShortcutKey key) => _Fixture.Install.AddFile("user-content", $"icons/{key.Shortcut.ToLowerInvariant().Substring(0, 2)}/{key.Shortcut.ToLowerInvariant().Substring(2, 2)}/{key.Shortcut.ToLowerInvariant()}/icon.png");
            // These files belong to the removed shortcut and prototype and must go; the keptFiles,
            // for the live ones, must stay.
            var goneFiles = new[] { Icon((ShortcutKey)gone[0]), _Fixture.Install.AddFile("uploaded-rp-files", ((Prototype)gone[1]).S3ResourcePrefix + "/old.rp") };
            var keptFiles = new[] { Icon((ShortcutKey)kept[0]), _Fixture.Install.AddFile("uploaded-rp-files", ((Prototype)kept[1]).S3ResourcePrefix + "/new.rp") };

            RunMain("delete", "--console");

            // The entity's type name is the failure message, so a failing check names the kind of
            // row that was wrongly kept or removed.
            Assert.All(gone, e => Assert.False(Exists(e), e.GetType().Name));
            Assert.All(kept, e => Assert.True(Exists(e), e.GetType().Name));
            Assert.All(goneFiles, f => Assert.False(File.Exists(f), f));
            Assert.All(keptFiles, f => Assert.True(File.Exists(f), f));
        }

        /// <summary>
        /// inRange was deleted 25 days ago, inside a range from 30 to 20 days back; afterRange was
        /// deleted 10 days ago, after its end. The run without a range in the test above removes a
        /// shortcut deleted 10 days ago, so afterRange surviving shows that the range limits the
        /// run.
        /// </summary>
        [Fact]
        public void DeleteRunWithARangeRemovesOnlyShortcutsDeletedInIt()
        {
            ShortcutKey inRange, afterRange;
            using (var session = ValdeRo.Model.NH.Db.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var user = User.CreateValdeRoAccount(Guid.NewGuid(), $"{Guid.NewGuid():N}@example.com", true);
                session.Save(user);
                inRange = ShortcutKey.CreateShortcut(user, SubInstance.DEFAULT_SUBINSTANCE_ID, "In range", null, true, session);
                inRange.DeletedOn = Now.AddDays(-25);
                afterRange = ShortcutKey.CreateShortcut(user, SubInstance.DEFAULT_SUBINSTANCE_ID, "After range", null, true, session);
                afterRange.DeletedOn = Now.AddDays(-10);
                tx.Commit();
            }

            // The dates are passed as yyyy-MM-dd, so only the day of each bound reaches the
            // program, not the time of day.
            RunMain("delete", Now.AddDays(-30).ToString("yyyy-MM-dd"), Now.AddDays(-20).ToString("yyyy-MM-dd"));

            Assert.False(Exists(inRange));
            Assert.True(Exists(afterRange));
        }
    }
}
