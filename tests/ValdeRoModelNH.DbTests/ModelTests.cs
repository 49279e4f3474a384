/*
 * Checks model persistence against the shared database. Each test creates its own users with
 * random emails, so tests in the collection do not see each other's rows. Most tests write and
 * commit in one session and then check in a fresh one, so the values come from the database and
 * not from the first session's cache. Some tests go beyond NHibernate: file copying through
 * DbStorage, a platform round trip on an Expo project, and inserting an Expo project through
 * Dapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;
using Xunit;

namespace ValdeRoModelNH.DbTests
{
    [Collection("db")]
    public class ModelTests
    {
        private readonly DatabaseFixture _Db;

        public ModelTests(DatabaseFixture db)
        {
            _Db = db;
        }

        /// <summary>
        /// Saves a user and adds it to the default sub-instance as a publisher member, then
        /// commits. The session is disposed on return, so callers use the returned user's Id and
        /// Email and reload it where a session needs it.
        /// </summary>
        private User SaveUser(string email)
        {
            using var session = _Db.Sessions.CreateSession();
            using var tx = session.BeginTransaction();
            var user = User.CreateValdeRoAccount(Guid.NewGuid(), email, true);
            session.Save(user);
            user.AddToSubInstance(SubInstance.DEFAULT_SUBINSTANCE_ID, session, User.UserQuaratiaRpRole.Publisher, User.UserType.SubInstanceMember);
            tx.Commit();
            return user;
        }

        [Fact]
        public void UserIsSavedWithItsOrganizationRole()
        {
            var saved = SaveUser($"{Guid.NewGuid():N}@example.com");
            using var session = _Db.Sessions.CreateSession();
            // A new session, so the user and its membership are read from the database.
            var user = User.GetUserByGuid(saved.Id, session);
            Assert.Equal(saved.Email, user.Email);
            // The type and the role are both looked up per sub-instance id.
            Assert.Equal(User.UserType.SubInstanceMember, user.GetType(SubInstance.DEFAULT_SUBINSTANCE_ID));
            Assert.Equal(User.UserQuaratiaRpRole.Publisher, user.GetQuaratiaRpRole(SubInstance.DEFAULT_SUBINSTANCE_ID));
        }

        [Fact]
        public void WorkspaceTreeKeepsItsNodesInOrder()
        {
            var owner = SaveUser($"{Guid.NewGuid():N}@example.com");
            Guid filesystemId;
            string shortcut;
            using (var session = _Db.Sessions.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                // The owner is reloaded because the object SaveUser returned belongs to a closed
                // session.
                var user = session.Get<User>(owner.Id);
                var filesystem = Filesystem.Create(user, "Team", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
                filesystemId = filesystem.Id;
                var root = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);
                var folder = FilesystemNode.CreateFolderNode(root, "Designs", session);
                var key = ShortcutKey.CreateShortcut(user, SubInstance.DEFAULT_SUBINSTANCE_ID, "Home page", null, true, session);
                shortcut = key.Shortcut;
                FilesystemNode.CreateFileNode(folder, key, session);
                // Inserted at the start, so the file comes before the folder in the root.
                FilesystemNode.CreateFolderNode(root, "Archive", session);
                tx.Commit();
            }

            using (var session = _Db.Sessions.CreateSession())
            {
                var filesystem = Filesystem.GetFilesystemByGuid(filesystemId, session);
                Assert.Equal(SubInstance.DEFAULT_SUBINSTANCE_ID, filesystem.SubInstanceId);
                var root = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
                // Archive was created after Designs but is listed first, so children come back in
                // their stored order.
                Assert.Equal(new[] { "Archive", "Designs" }, FilesystemNode.GetChildNodes(root, false, session).Select(n => n.Name));
                // By the order checked above, Last is Designs.
                var designs = FilesystemNode.GetChildNodes(root, false, session).Last();
                var file = FilesystemNode.GetChildNodes(designs, false, session).Single();
                // Assert.Same holds because one NHibernate session returns a single instance for
                // each row.
                Assert.Same(designs, file.Parent);
                Assert.Equal(shortcut, file.TargetShortcut.Shortcut);
                // The workspace is found starting from the shortcut, through the file node that
                // points to it.
                Assert.Equal(filesystem, Filesystem.GetByShortcut(file.TargetShortcut, session));
            }
        }

        /// <summary>
        /// insertAfter names a node from a different folder, Designs/Old, so the new folder does
        /// not go after it. It goes first in Archive, ahead of 2023.
        /// </summary>
        [Fact]
        public void NodeInsertedAfterANodeOfAnotherFolderGoesFirst()
        {
            var owner = SaveUser($"{Guid.NewGuid():N}@example.com");
            using var session = _Db.Sessions.CreateSession();
            using var tx = session.BeginTransaction();
            var filesystem = Filesystem.Create(session.Get<User>(owner.Id), "Team", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
            var root = FilesystemNode.CreateRootFolderForFilesystem(filesystem, session);
            var other = FilesystemNode.CreateFolderNode(FilesystemNode.CreateFolderNode(root, "Designs", session), "Old", session);
            var archive = FilesystemNode.CreateFolderNode(root, "Archive", session);
            FilesystemNode.CreateFolderNode(archive, "2023", session);

            // insertAfter takes the node id as a string.
            FilesystemNode.CreateFolderNode(archive, "2024", session, insertAfter: other.Id.ToString());

            Assert.Equal(new[] { "2024", "2023" }, FilesystemNode.GetChildNodes(archive, false, session).Select(n => n.Name));
        }

        [Fact]
        public async Task BinaryFileKeptOnDiskIsCopiedUnchanged()
        {
            var root = Directory.CreateTempSubdirectory("valdero-dbstorage-").FullName;
            // AxConfig is static, so the fixture's database settings are repeated here to keep
            // them in place for later tests, with RootStoragePath added.
            AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DbDialect"] = "MySql",
                ["ConnectionStrings:ApplicationServices"] = _Db.ConnectionString,
                ["RootStoragePath"] = root,
            }).Build());
            // The content includes bytes such as 0xFF that are not valid UTF-8, so a copy that
            // went through text would not match.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0xFF, 0x00 };
            // The file is placed at root/static/img/logo.png, and the copy below then finds it as
            // bucket "static", key "img/logo.png".
            Directory.CreateDirectory(Path.Combine(root, "static", "img"));
            File.WriteAllBytes(Path.Combine(root, "static", "img", "logo.png"), png);

            var storage = new DbStorage();
            await storage.CopyObjectAsync("static", "img/logo.png", "static", "img/copy.png");

            Assert.Equal(png, (await storage.DownloadFileToStreamAsync("static", "img/copy.png")).Stream.ToArray());
        }

        [Fact]
        public void WebPlatformAppliedBackKeepsTheBackgroundImageSize()
        {
            var project = new ExpoProject { Device = DeviceType.Web, Width = 1440, Height = 900, HasBackgroundImage = true, BackgroundImageWidth = 1920, BackgroundImageHeight = 1080 };
            // Reading the platform from the project and applying it back leaves the 1920 by 1080
            // background size unchanged, even though the project is 1440 by 900.
            Platform.FromProject(project).ApplyTo(project);
            Assert.Equal((1920, 1080), (project.BackgroundImageWidth, project.BackgroundImageHeight));
        }

        [Fact]
        public void LinkIsFoundWhateverTheCaseAndKeepsItsPrototype()
        {
            var owner = SaveUser($"{Guid.NewGuid():N}@example.com");
            Guid keyId;
            string shortcut;
            using (var session = _Db.Sessions.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var user = session.Get<User>(owner.Id);
                var key = ShortcutKey.CreateShortcut(user, SubInstance.DEFAULT_SUBINSTANCE_ID, "Checkout", "pw", true, session);
                var prototype = new Prototype { ShortcutId = key.Id, FileName = "checkout.rp", GenerationTimestamp = DateTime.UtcNow };
                session.Save(prototype);
                // Both the key's target and the saved mapping point to the same prototype, which
                // is what the checks below rely on.
                key.TargetPrototype = prototype;
                session.Save(new ShortcutMapping { ShortcutKey = key, Prototype = prototype });
                (keyId, shortcut) = (key.Id, key.Shortcut);
                tx.Commit();
            }

            using (var session = _Db.Sessions.CreateSession())
            {
                // Looking up the lowercased shortcut finds the key, and the next check shows the
                // stored case is kept.
                var key = ShortcutKey.GetFromShortcut(shortcut.ToLowerInvariant(), session);
                Assert.Equal(keyId, key.Id);
                Assert.Equal(shortcut, key.Shortcut);
                Assert.Equal("checkout.rp", key.TargetPrototype.FileName);
                // Same instance, because both lookups run in one session.
                Assert.Same(key.TargetPrototype, ShortcutMapping.GetLatestForShortcut(key, session).Prototype);
                // With a target prototype that has a generation timestamp, the shortcut reports
                // Ready.
                Assert.Equal(ShortcutKey.ShortcutState.Ready, key.GetState());
            }
        }

        [Fact]
        public void SharedWorkspaceIsListedOnceAccepted()
        {
            var owner = SaveUser($"{Guid.NewGuid():N}@example.com");
            var guest = SaveUser($"{Guid.NewGuid():N}@example.com");
            using (var session = _Db.Sessions.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var filesystem = Filesystem.Create(session.Get<User>(owner.Id), "Shared", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
                SharedFilesystemMapping.CreateMapping(session.Get<User>(guest.Id), filesystem, session.Get<User>(owner.Id), "Join us", false, session);
                tx.Commit();
            }

            using (var session = _Db.Sessions.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var user = session.Get<User>(guest.Id);
                // The new invite is open but not accepted, so it is not listed as accepted yet.
                Assert.Empty(SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session));
                var invite = SharedFilesystemMapping.GetOpenUserSharedFilesystems(user, session).Single();
                Assert.Equal("Join us", invite.InviteMessage);
                // The session tracks this change, and the commit writes it without an explicit
                // Save.
                invite.Accepted = true;
                tx.Commit();
            }

            using (var session = _Db.Sessions.CreateSession())
            {
                var mapping = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(session.Get<User>(guest.Id), session).Single();
                Assert.Equal("Shared", mapping.Filesystem.Name);
                // The sender is the user passed third to CreateMapping, here the owner.
                Assert.Equal(owner.Id, mapping.Sender.Id);
            }
        }

        [Fact]
        public async Task ExpoProjectIsInsertedThroughDapperAndFoundByItsLink()
        {
            var owner = SaveUser($"{Guid.NewGuid():N}@example.com");
            ShortcutKey key;
            using (var session = _Db.Sessions.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                // The shortcut is committed through NHibernate before the Dapper insert, so the
                // project's ShortcutId refers to a saved row.
                key = ShortcutKey.CreateShortcut(session.Get<User>(owner.Id), SubInstance.DEFAULT_SUBINSTANCE_ID, "Clickthrough", null, false, session, type: FileType.Expo);
                tx.Commit();
            }

            var db = new DbDapperBase();
            var project = new ExpoProject { ShortcutId = key.Id, Name = "Clickthrough", Width = 375, Height = 812, Zoom = 100 };
            await project.Create(db);
            // Create fills Identity with a positive value from the database, separate from the
            // Guid Id.
            Assert.True(project.Identity > 0);

            // The project is looked up by the shortcut string, not by its ids.
            var loaded = await ExpoProject.GetByShortcut(db, key.Shortcut);
            Assert.Equal(project.Id, loaded.Id);
            Assert.Equal((375, 812, 100), (loaded.Width, loaded.Height, loaded.Zoom));
        }
    }
}
