/*
 * Checks workspaces, folders, files, status, assignee, icons and the desktop tree through HTTP,
 * using the web session and the desktop app's e-mail and password-hash sign-in. Every test in the
 * class shares one ZalledorServer, so state left by one test is visible to the others. For that
 * reason, each test makes its own named workspace and checks workspace lists with Contains or
 * DoesNotContain, not exact lists. The private helpers create a workspace in the caller's
 * organization, create an empty file, read workspace display names, and assert either success or
 * an exact failure message. Ids read from one answer, such as filesystem, folder, shortcut and
 * user ids, are passed into later calls.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValdeRo.Shared.Models;
using Xunit;

namespace zalledor.Tests
{
    // Workspaces and folders (fs/{action}), project status and assignee (project-status/...,
    // project-assignee/...) and icons (icons/...), as the web client and the desktop app call them.
    public class WorkspaceJobsTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public WorkspaceJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task WorkspaceIsCreatedRenamedSharedAndUnshared()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // NewUserAsync returns a signed-in client, its e-mail and its user id. Deconstruction
            // cannot be declared with using, so the next line takes ownership of the client for
            // disposal.
            var (bob, bobEmail, _) = await _Server.NewUserAsync();
            using var bobClient = bob;
            var (fs, _) = await CreateWorkspace(admin, "Team One");
            await Expect(admin, "fs/CreateFolder", ("filesystemId", fs), ("Name", "Designs"));
            await Expect(admin, "fs/RenameFilesystem", ("filesystemId", fs), ("name", "Team Renamed"));
            // Bob is shared in as a full member with viewerOnly false, which is why he can see the
            // folder listing below.
            await Expect(admin, "fs/ShareFilesystem", ("filesystemId", fs), ("userEmails", bobEmail), ("viewerOnly", "false"));

            Assert.Contains("Team Renamed", await WorkspaceNames(bob));
            var contents = await ZalledorServer.GetJsonAsync(bob, $"fs/GetFilesystemRootFolderContents?filesystemId={fs}");
            // Bob sees the folder the admin made, and nothing else, at the workspace root.
            Assert.Equal(new[] { "Designs" }, contents["data"]["Listing"]["Folders"].Select(f => f.Value<string>("FolderName")));
            var members = (await ZalledorServer.GetJsonAsync(admin, $"fs/WorkspaceSecurity?filesystemId={fs}"))["data"]["Members"];
            // UnshareFilesystem takes user ids, not e-mails, so Bob's id is looked up by his
            // e-mail in the workspace's member list.
            var bobId = members.Single(m => m["User"].Value<string>("userEmail") == bobEmail)["User"].Value<string>("userId");

            await Expect(admin, "fs/UnshareFilesystem", ("filesystemId", fs), ("usersToRemove", bobId));
            Assert.DoesNotContain("Team Renamed", await WorkspaceNames(bob));
        }

        [Fact]
        public async Task InvitationToAnotherOrganizationWaitsForTheAnswer()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (bob, bobEmail, _) = await _Server.NewUserAsync();
            using var bobClient = bob;
            // "new" makes a new organization of the admin's, where the invitee is no member yet.
            var created = await Expect(admin, "fs/CreateFilesystem", ("Name", "Partner Space"), ("OrganizationId", "new"));
            var fs = created["data"]["FilesystemInfo"].Value<string>("FilesystemId");
            await Expect(admin, "fs/ShareFilesystem", ("filesystemId", fs), ("userEmails", bobEmail));

            // Until Bob answers, the workspace appears only as an invitation, not among his
            // workspaces.
            var invitations = await ZalledorServer.GetJsonAsync(bob, "fs/GetUserInvitations");
            Assert.Equal("Partner Space", invitations["data"].Single().Value<string>("FilesystemName"));
            Assert.DoesNotContain("Partner Space", await WorkspaceNames(bob));

            // Accepting moves the workspace into Bob's list and clears his pending invitation.
            await Expect(bob, "fs/InviteRespond", ("filesystemId", fs), ("accept", "true"));
            Assert.Contains("Partner Space", await WorkspaceNames(bob));
            Assert.Empty((await ZalledorServer.GetJsonAsync(bob, "fs/GetUserInvitations"))["data"]);
            // A second answer to the same invitation is refused with a message, not silently
            // accepted.
            var again = await ZalledorServer.PostAsync(bob, "fs/InviteRespond", new[] { ("filesystemId", fs), ("accept", "true") });
            Assert.Equal("Invitation has already been responded to, please refresh.", again.Value<string>("message"));
        }

        [Fact]
        public async Task FilesAreMovedGivenStatusAndAssigneeAndDeleted()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (fs, root) = await CreateWorkspace(admin, "Flow Space");
            // The owner id of a workspace the admin just made is the admin's own user id, and it
            // is used below as the assignee.
            var adminId = (await ZalledorServer.GetJsonAsync(admin, $"fs/GetWorkspace?filesystemId={fs}"))["data"].Value<string>("OwnerId");
            var folder = (await Expect(admin, "fs/CreateFolder", ("filesystemId", fs), ("Name", "Flows")))["data"].Value<string>("FolderId");
            var homepage = await CreateFile(admin, fs, "Homepage");
            var checkout = await CreateFile(admin, fs, "Checkout");

            // This endpoint takes capitalised field names and an indexed Shortcuts[0] list, while
            // the status and assignee endpoints take lower-case names.
            var moved = await Expect(admin, "fs/MoveFilesystemItems", ("FilesystemId", fs), ("To", folder), ("Shortcuts[0]", homepage));
            Assert.Equal("Flows", moved["data"].Value<string>("ToFolderName"));
            // Status is sent as the status's id in text form, and the listing below reports it the
            // same way.
            var inProgress = ShortcutStatus.InProgress.Id.ToString();
            await Expect(admin, "project-status/update-bulk", ("filesystemId", fs), ("shortcuts[0]", homepage), ("status", inProgress));
            await Expect(admin, "project-assignee/update-bulk", ("filesystemId", fs), ("shortcuts[0]", homepage), ("assignee", adminId));

            // Filtering the folder by assignee must return only the moved file, carrying both the
            // status and the assignee just set.
            var assigned = await ZalledorServer.GetJsonAsync(admin, $"fs/GetFilesystemNodeContents?folderId={folder}&assigneeFilter={adminId}");
            var file = assigned["data"]["Shortcuts"].Single();
            Assert.Equal((homepage, inProgress, adminId), (file.Value<string>("Shortcut"), file.Value<string>("Status"), file.Value<string>("Assignee")));
            var recents = await ZalledorServer.GetJsonAsync(admin, "fs/GetRecents?limit=50");
            // Checkout was only created, never moved or changed, and it still shows among the
            // recent items.
            Assert.Contains(checkout, recents["data"]["Items"].Select(r => r["Shortcut"].Value<string>("Shortcut")));

            await Expect(admin, "fs/DeleteFilesystemItems", ("FilesystemId", fs), ("Shortcuts[0]", checkout));
            // The root ends up with no files: Homepage was moved into Flows and Checkout was
            // deleted. Only the Flows folder is left.
            var left = await ZalledorServer.GetJsonAsync(admin, $"fs/GetFolderContents?folderId={root}");
            Assert.Empty(left["data"]["Shortcuts"]);
            Assert.Equal(new[] { "Flows" }, left["data"]["Folders"].Select(f => f.Value<string>("FolderName")));
        }

        [Fact]
        public async Task WorkspaceIsFavouredArchivedJoinedHandedOverAndDeleted()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (bob, _, bobId) = await _Server.NewUserAsync();
            using var bobClient = bob;
            var (fs, _) = await CreateWorkspace(admin, "Open Space");
            var organizationId = await ZalledorServer.OrganizationIdAsync(admin);

            await Expect(admin, "fs/FavoriteWorkspace", ("filesystemId", fs), ("favorite", "true"));
            await Expect(admin, "fs/ArchiveWorkspace", ("filesystemId", fs), ("archive", "true"));
            // An archived workspace drops out of the user's workspace list, but the organization
            // list still shows it with both flags set.
            Assert.DoesNotContain("Open Space", await WorkspaceNames(admin));
            var all = await ZalledorServer.GetJsonAsync(admin, $"fs/GetUserOrganizationWorkspaces?organizationId={organizationId}");
            var archived = all["data"]["Filesystems"].Single(f => f.Value<string>("FilesystemId") == fs);
            Assert.True(archived.Value<bool>("IsArchived") && archived.Value<bool>("IsFavorite"));
            await Expect(admin, "fs/ArchiveWorkspace", ("filesystemId", fs), ("archive", "false"));

            // Everyone in the organization may join it now.
            await Expect(admin, "fs/ChangeFilesystemDefaultMappingType", ("filesystemId", fs), ("newMappingType", "Organization"));
            var toJoin = await ZalledorServer.GetJsonAsync(bob, $"fs/GetUserOrganizationWorkspaces?organizationId={organizationId}");
            // Once the mapping type is Organization, Bob sees the workspace in his organization's
            // list marked as one he can join.
            Assert.True(toJoin["data"]["Filesystems"].Single(f => f.Value<string>("FilesystemId") == fs).Value<bool>("IsFilesystemToJoin"));
            await Expect(bob, "fs/JoinToFilesystem", ("filesystemId", fs));

            var handedOver = await Expect(admin, "fs/UpdateFilesystemOwner", ("filesystemId", fs), ("newOwnerId", bobId));
            Assert.Equal(bobId, handedOver["data"].Value<string>("OwnerId"));
            // The admin can leave only after handing ownership to Bob. An owner who tries to leave
            // is refused, as the last test shows.
            await Expect(admin, "fs/UnjoinShare", ("filesystemId", fs));
            Assert.DoesNotContain("Open Space", await WorkspaceNames(admin));
            // Bob, now the owner, deletes the workspace, and it is gone from his list too.
            await Expect(bob, "fs/DeleteFilesystem", ("filesystemId", fs));
            Assert.DoesNotContain("Open Space", await WorkspaceNames(bob));
        }

        [Fact]
        public async Task IconsAreKeptOnTheWorkspaceLinkAndOnFiles()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var organizationId = await ZalledorServer.OrganizationIdAsync(admin);
            // The organization id is sent under both casings of the field name.
            var created = await Expect(admin, "fs/CreateFilesystem", ("Name", "Icon Space"), ("OrganizationId", organizationId), ("organizationId", organizationId));
            var fs = created["data"]["FilesystemInfo"].Value<string>("FilesystemId");
            var link = created["data"]["FilesystemInfo"].Value<string>("Shortcut");

            await Expect(admin, $"icons/filesystems/{fs}", ("IconType", "Icon"), ("IconId", "rocket"));
            // Setting the banner keeps the icon set just before, so the banner's answer still
            // reports rocket.
            var banner = await Expect(admin, $"icons/filesystems/{fs}/banner", ("BannerType", "Color"), ("BannerColor", "#123456"));
            Assert.Equal("rocket", banner["data"].Value<string>("IconId"));
            var workspace = (await ZalledorServer.GetJsonAsync(admin, "fs/GetUserWorkspaces"))["data"]["Filesystems"].Single(f => f.Value<string>("FilesystemId") == fs);
            // The workspace list carries the workspace's link shortcut and its icon id.
            Assert.Equal((link, "rocket"), (workspace.Value<string>("Shortcut"), workspace["IconData"].Value<string>("IconId")));
            // The workspace's own link is no file of the workspace.
            Assert.Empty((await ZalledorServer.GetJsonAsync(admin, $"fs/GetFilesystemRootFolderContents?filesystemId={fs}"))["data"]["Listing"]["Shortcuts"]);

            var file = await CreateFile(admin, fs, "Logo Page");
            // A short byte payload sent as the uploaded image with content type image/png.
            var image = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4 };
            using var form = new MultipartFormDataContent { { new StringContent("UploadedImage"), "IconType" } };
            var imageContent = new ByteArrayContent(image);
            imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(imageContent, "IconFile", "logo.png");
            using var uploaded = await admin.PostAsync($"icons/{file}", form);
            // The upload answer returns a hash that, together with the file shortcut, forms the
            // image's address.
            var hash = JObject.Parse(await uploaded.Content.ReadAsStringAsync())["data"].Value<string>("ImageHash");

            using var anonymous = _Server.CreateClient();
            // A client that never signed in gets back exactly the uploaded bytes from that
            // address.
            Assert.Equal(image, await anonymous.GetByteArrayAsync($"icons/{file}/{hash}"));
        }

        [Fact]
        public async Task DesktopAppAndCreateDialogListTheWorkspaces()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (fs, _) = await CreateWorkspace(admin, "Desk Space");
            await Expect(admin, "fs/CreateFolder", ("filesystemId", fs), ("Name", "Specs"));

            // The desktop app signs each tree request with the e-mail and its password hash.
            using var desktop = _Server.CreateClient();
            // The desktop client has no session. Each tree request carries the e-mail and the
            // password hash as form fields.
            desktop.DefaultRequestHeaders.UserAgent.ParseAdd("Quaratia RP|10.0.0.5000");
            var passwordHash = ValdeRo.Model.NH.User.GetHashForClearPass(ZalledorServer.AdminPassword);
            var tree = await ZalledorServer.PostAsync(desktop, "fs/QuaratiaGetUserTree", new[] { ("Email", ZalledorServer.AdminEmail), ("Password", passwordHash) });
            // The new workspace appears as a named child of the tree root, with its folder as its
            // only child.
            var deskNode = tree["tree"]["children"].Single(c => c.Value<string>("name") == "Desk Space");
            Assert.Equal(new[] { "Specs" }, deskNode["children"].Select(c => c.Value<string>("name")));
            var refused = await ZalledorServer.PostAsync(desktop, "fs/QuaratiaGetUserTree", new[] { ("Email", ZalledorServer.AdminEmail), ("Password", "wrong") });
            // A wrong password answers with loginError set, not with an HTTP failure.
            Assert.True(refused.Value<bool>("loginError"));

            // The organization's super admin sees its workspaces in the create dialog's tree.
            var createTree = await ZalledorServer.GetJsonAsync(admin, "fs/GetUserCreateProjectTree");
            var organizationId = await ZalledorServer.OrganizationIdAsync(admin);
            var organization = createTree["data"]["WorkspacesInOrganization"].Single(o => o.Value<string>("Id") == organizationId);
            Assert.Contains("Desk Space", organization["Workspaces"]["children"].Select(c => c.Value<string>("name")));
        }

        [Fact]
        public async Task EmptyOrWrongFieldsAreRefusedWithAMessage()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var organizationId = await ZalledorServer.OrganizationIdAsync(admin);
            var (fs, _) = await CreateWorkspace(admin, "Field Space");
            var folder = (await Expect(admin, "fs/CreateFolder", ("filesystemId", fs), ("Name", "Drafts")))["data"].Value<string>("FolderId");
            var file = await CreateFile(admin, fs, "Draft Page");

            // A name of only whitespace is refused with the same message as an empty name.
            await ExpectMessage(admin, "Please enter a name.", "fs/CreateFilesystem", ("Name", " "), ("OrganizationId", organizationId), ("organizationId", organizationId));
            await ExpectMessage(admin, "Please enter a name.", "fs/RenameFilesystem", ("filesystemId", fs), ("name", ""));
            await ExpectMessage(admin, "Please enter a name.", "fs/RenameFolder", ("folderId", folder), ("name", ""));
            await ExpectMessage(admin, "'not-an-address' is not a valid email address", "fs/ShareFilesystem", ("filesystemId", fs), ("userEmails", "not-an-address"));
            // A destination id that is no folder is refused before any file moves.
            await ExpectMessage(admin, "Destination folder is invalid", "fs/MoveFilesystemItems", ("FilesystemId", fs), ("To", "nowhere"), ("Shortcuts[0]", file));
            // A random GUID matches no status and is refused.
            await ExpectMessage(admin, "Invalid status.", "project-status/update-bulk", ("filesystemId", fs), ("shortcuts[0]", file), ("status", Guid.NewGuid().ToString()));
            // The form sent here has no file part, so the upload is refused with a message.
            await ExpectMessage(admin, "File is required", $"icons/{file}", ("IconType", "UploadedImage"));
        }

        [Fact]
        public async Task OnlyMembersOwnersAndAdminsMayChangeAWorkspace()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (outsider, outsiderEmail, _) = await _Server.NewUserAsync();
            using var outsiderClient = outsider;
            var (fs, _) = await CreateWorkspace(admin, "Closed Space");
            var file = await CreateFile(admin, fs, "Closed Page");

            // The outsider has no share in the workspace, and deleting is refused with
            // ViewOnlyFilesystem.
            var deleted = await ZalledorServer.PostAsync(outsider, "fs/DeleteFilesystemItems", new[] { ("FilesystemId", fs), ("Shortcuts[0]", file) });
            Assert.Equal((int)RpErrorTypes.ViewOnlyFilesystem, deleted.Value<int>("ErrorType"));
            var security = await ZalledorServer.GetJsonAsync(outsider, $"fs/WorkspaceSecurity?filesystemId={fs}");
            // A workspace the user has no part in sends the client back to the start page.
            Assert.Equal((false, "/"), (security.Value<bool>("success"), security.Value<string>("redirecturl")));

            // Even after being shared in, the outsider is neither owner nor admin, so changing the
            // mapping type is still refused.
            await Expect(admin, "fs/ShareFilesystem", ("filesystemId", fs), ("userEmails", outsiderEmail));
            await ExpectMessage(outsider, "Only workspace owner or admin can change this.", "fs/ChangeFilesystemDefaultMappingType", ("filesystemId", fs), ("newMappingType", "Organization"));
            // The owner cannot leave a workspace without first naming a new owner.
            await ExpectMessage(admin, "You are the owner of this workspace. Please select the new owner of the workspace before leaving.", "fs/UnjoinShare", ("filesystemId", fs));
            // The outsider's earlier delete left the file in place.
            Assert.Contains(file, (await ZalledorServer.GetJsonAsync(admin, $"fs/GetFilesystemRootFolderContents?filesystemId={fs}"))["data"]["Listing"]["Shortcuts"].Select(s => s.Value<string>("Shortcut")));
        }

        /// <summary>
        /// The workspace is made in the caller's own organization. Its id comes from FilesystemInfo
        /// and its root folder id from the answer's data.
        /// </summary>
        private static async Task<(string FilesystemId, string RootFolderId)> CreateWorkspace(HttpClient client, string name)
        {
            var organizationId = await ZalledorServer.OrganizationIdAsync(client);
            var created = await Expect(client, "fs/CreateFilesystem", ("Name", name), ("OrganizationId", organizationId), ("organizationId", organizationId));
            return (created["data"]["FilesystemInfo"].Value<string>("FilesystemId"), created["data"].Value<string>("RootFolderId"));
        }

        /// <summary>
        /// The file's shortcut sits inside a nested Shortcut object in the answer.
        /// </summary>
        private static async Task<string> CreateFile(HttpClient client, string filesystemId, string name) =>
            (await Expect(client, "prototype/CreateEmpty/-", ("filesystemId", filesystemId), ("Name", name)))["data"]["Shortcut"].Value<string>("Shortcut");

        private static async Task<string[]> WorkspaceNames(HttpClient client) =>
            (await ZalledorServer.GetJsonAsync(client, "fs/GetUserWorkspaces"))["data"]["Filesystems"].Select(f => f.Value<string>("DisplayName")).ToArray();

        /// <summary>
        /// Asserts the call succeeded and returns the whole answer, so callers can read ids from
        /// it.
        /// </summary>
        private static Task<JObject> Expect(HttpClient client, string path, params (string, string)[] form) => ZalledorServer.ExpectSuccess(client, path, form);

        /// <summary>
        /// The endpoint path is the assertion message, so a failure names the call. The message
        /// must match exactly, not merely contain the text.
        /// </summary>
        private static async Task ExpectMessage(HttpClient client, string message, string path, params (string, string)[] form)
        {
            var answer = await ZalledorServer.PostAsync(client, path, form);
            Assert.False(answer.Value<bool>("success"), path);
            Assert.Equal(message, answer.Value<string>("message"));
        }
    }
}
