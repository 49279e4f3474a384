/*
 * Builds workspace trees filtered by file type and by the user's access, and returns them as JSON
 * for the tree endpoints and for the cloud library list. Each endpoint turns its requested types,
 * and sometimes a version or client check, into a Predicate<FilesystemNode>. The endpoints hand
 * that predicate either to the helpers or to the GetUserTree overloads here. The async GetUserTree
 * overload picks which workspaces the user may see. The synchronous overload turns a workspace
 * list into one root node, built from node hierarchies that are loaded in one batch from the
 * current database session.
 */
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Controllers
{
    public partial class FilesystemController : BaseController
    {
        /// <summary>
        /// Loads every workspace the user can reach, archived ones included, and builds its tree.
        /// When forViewer is false, a workspace is kept if the user is admin in its organization
        /// (matched by SubInstanceId). Otherwise it is kept if an accepted share exists for it
        /// without the viewer flag, or, with no share, if the user owns it. When forViewer is true,
        /// the loaded list is passed on unfiltered.
        /// </summary>
        private async Task<TreeNodeJs> GetUserTree(User currentUser, Predicate<FilesystemNode> predicateFunc, bool forViewer = false)
        {
            LoadWorkspacesOptions options = new()
            {
                IncludeFilesystemsWhereUserAdmin = true,
                IncludeFilesystemsProperties = false,
                SkipCalculateFullFilesystemJs = true,
                IncludeArchivedFilesystems = true
            };

            var (filesystems, userFsState) = await _FilesystemService.GetUserWorkspaces(currentUser, options);

            if (!forViewer)
            {
                var session = _DbSessionManager.Current();

                var orgsIdsWhereUserAdmin = userFsState.FilesystemsWhereUserAdmin.Select(fs => fs.SubInstanceId).Distinct();

                var workspaceIdsWhereUserNonAdmin = userFsState.AllFilesystems
                   .Where(fs => !orgsIdsWhereUserAdmin.Contains(fs.SubInstanceId))
                   .Select(fs => fs.Id);

                var sharedFilesystems = new List<SharedFilesystemMapping>();

                // Shared mappings are only queried when some workspace lies outside the user's
                // admin organizations; otherwise the list stays empty and ownership or admin
                // rights decide.
                if (workspaceIdsWhereUserNonAdmin.Any())
                    sharedFilesystems = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(currentUser, session).ToList();

                var viewerFilters = new List<FilesystemJs>();

                foreach (var fs in filesystems)
                {
                    var userAdminInOrg = orgsIdsWhereUserAdmin.Contains(fs.SubInstanceId);
                    // SingleOrDefault throws if two accepted shares point at the same filesystem
                    // id, so at most one share per filesystem is expected here.
                    var mapping = sharedFilesystems.SingleOrDefault(mapping => mapping.Filesystem.Id == fs.FilesystemId);
                    var fsAvailableForUser = userAdminInOrg || (mapping != null ? !mapping.Viewer : fs.IsOwner);

                    if (fsAvailableForUser)
                        viewerFilters.Add(fs);
                }
                
                return GetUserTree(userFsState, predicateFunc, viewerFilters);
            }
                
            return GetUserTree(userFsState, predicateFunc, filesystems);
        }

        /// <summary>
        /// Returns null for a null or empty list, so callers can treat null as "nothing to show".
        /// </summary>
        private TreeNodeJs GetUserTree(UserFilesystemsState userFsState, Predicate<FilesystemNode> predicateFunc, IEnumerable<FilesystemJs> filesystems)
        {
            if (filesystems == null || !filesystems.Any())
                return null;

            var session = _DbSessionManager.Current();

            var wsIds = filesystems.Select(x => x.FilesystemId);

            // One batched call loads the hierarchies of all requested workspaces, keyed by
            // filesystem id.
            var hierarchyDict = FilesystemNodeHierarchy.Build(wsIds, session, false);
            var filesystemsToJoinIds = userFsState.FilesystemsToJoin.Select(fs => fs.Id);

            List<TreeNodeJs> workspaces = new List<TreeNodeJs>();

            foreach (var fs in filesystems)
            {
                // A workspace with no entry in the hierarchy dictionary is skipped silently, so
                // the root can hold fewer children than the input list.
                if (hierarchyDict.TryGetValue(fs.FilesystemId, out var hierarchy))
                {
                    // The second argument is true only for workspaces that are not in the user's
                    // to-join set.
                    var result = FilesystemTreeUtil.GetNodeObject(fs, !filesystemsToJoinIds.Contains(fs.FilesystemId), hierarchy, predicateFunc);
                    workspaces.Add(result);
                }
            }

            return FilesystemTreeUtil.GetRootWorkspaceNode(workspaces);
        }
        
        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [IgnoreCorsGate]
        public async Task<ActionResult> QuaratiaGetUserTreeByType(IFormCollection form, bool getViewerFolder = false, params FileType[] types)
        {
            Predicate<FilesystemNode> predicateFunc = null;
            
            // If TeamRp or TeamLib is requested, every requested type must also have no repository
            // RpVersion; a missing Repository counts as no version. For example, types [TeamRp,
            // Prototype] drop any Prototype entry whose repository carries an RpVersion.
            if (types != null && (types.Contains(FileType.TeamRp) || types.Contains(FileType.TeamLib)))
            {
                predicateFunc = (FilesystemNode entry) =>
                {
                    if (!types.Contains(entry.TargetShortcut.Type))
                    {
                        return false;
                    }

                    return entry.TargetShortcut.Repository?.RpVersion == null;
                };    
            }
            else
                predicateFunc = (FilesystemNode entry) => types != null && types.Contains(entry.TargetShortcut.Type);
            
            return await QuaratiaGetUserTreeHelper(form, predicateFunc, getViewerFolder);
        }
        
       [HttpGet]
       [IsJson]
       [IgnoreCorsGate]
       [Authentication(AuthenticationRole.User)]
       [AllowReadOnlyMode]
       public async Task<ActionResult> GetUserCreateProjectTree(User currentUser, CancellationToken cancellationToken, params FileType[] types)
        {
            // Returns three trees: the user's default workspaces as the private tree,
            // per-organization trees of joined workspaces, and per-organization trees of
            // workspaces the user can still join.
            var organizations = (await _OrganizationService.GetUserOrganizations(currentUser, cancellationToken)).ToList();

            //workspaces where user member etc.
            var (workspaces_all, userFsState) = await _FilesystemService.GetUserWorkspaces(currentUser
                                    , new LoadWorkspacesOptions()  { 
                                        IncludeFilesystemsToJoin = true, 
                                        IncludeFilesystemsWhereUserAdmin = true, 
                                        IncludeArchivedFilesystems = true, 
                                        IncludeFilesystemsProperties = false, 
                                        SkipCalculateFullFilesystemJs = true
                                        });

            // Archived to-join workspaces are dropped from the id set, so archived to-join
            // workspaces end up in neither list below.
            var filesystemsToJoinIds = userFsState.FilesystemsToJoin.Where(fs => !fs.IsArchived).Select(fs => fs.Id);

            // Workspaces not yet joined are excluded here and handled by the second organization
            // loop.
            var workspaces_not_archived = workspaces_all.Where(fs => !fs.IsArchived && !filesystemsToJoinIds.Contains(fs.FilesystemId)).ToList();

            var defaultFs = workspaces_not_archived.Where(fs => fs.IsDefaultFs).ToList();
            var nonDefaultFs = workspaces_not_archived.Where(fs => !fs.IsDefaultFs).ToList();

            // A null filter is passed on when no types are requested.
            Predicate<FilesystemNode> filterFunc = (types != null && types.Length > 0) ? (FilesystemNode entry) => types.Contains(entry.TargetShortcut.Type) : null;

            var orgsWhereUserNonAdmin = organizations.Where(org => _NonAdminRoles.Contains(org.CurrentUserAccessLevel)).Select(org => org.Id);

            var wsIds = nonDefaultFs.Where(fs => orgsWhereUserNonAdmin.Contains(fs.SubInstanceId)).Select(fs => fs.FilesystemId);

            var sharedFilesystems = new List<SharedFilesystemMapping>();

            // Share mappings matter only for non-admin organizations, so they are loaded only when
            // such an organization owns a non-default workspace.
            if (wsIds.Any())
            {
                var session = _DbSessionManager.Current();

                sharedFilesystems = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(currentUser, session).ToList();
            }

            var organizationWithWorkspaces = new List<OrganizationWithTreeNodesJs>();

            foreach (var org in organizations)
            {
                OrganizationWithTreeNodesJs organizationWithWorkspace = new OrganizationWithTreeNodesJs
                {
                    Id = org.Id,
                    Name = org.Name,
                    Type = org.Type,
                    CurrentUserAccessLevel = org.CurrentUserAccessLevel
                };

                var workspacesForOrg = nonDefaultFs.Where(fs => fs.SubInstanceId == org.Id);

                // An access level in neither _AdminRoles nor _NonAdminRoles leaves Workspaces
                // null, so that organization is left out of the result.
                if (_AdminRoles.Contains(org.CurrentUserAccessLevel))
                {
                    organizationWithWorkspace.Workspaces = GetUserTree(userFsState, filterFunc, workspacesForOrg) as TreeNodeWorkspaceJs;
                }
                else if (_NonAdminRoles.Contains(org.CurrentUserAccessLevel))
                {
                    List<FilesystemJs> viewerFilters = new List<FilesystemJs>();

                    foreach (var fs in workspacesForOrg)
                    {
                        var mapping = sharedFilesystems.SingleOrDefault(mapping => mapping.Filesystem.Id == fs.FilesystemId);
                        // The same rule as in the async GetUserTree, but without the admin
                        // shortcut, because this branch only runs for non-admin roles.
                        var fsAvailableForUser = mapping != null ? !mapping.Viewer : fs.IsOwner;

                        if (fsAvailableForUser)
                            viewerFilters.Add(fs);
                    }

                    // The `as` cast yields null if the root node is not a TreeNodeWorkspaceJs, and
                    // the null check below then drops the organization just as if it had no
                    // workspaces.
                    organizationWithWorkspace.Workspaces = GetUserTree(userFsState, filterFunc, viewerFilters) as TreeNodeWorkspaceJs;
                }

                if (organizationWithWorkspace.Workspaces != null)
                    organizationWithWorkspaces.Add(organizationWithWorkspace);
            }

            var organizationToJoinWithWorkspaces = new List<OrganizationWithTreeNodesJs>();

            foreach (var org in organizations)
            {
                OrganizationWithTreeNodesJs organizationWithWorkspace = new() { Name = org.Name, Type = org.Type };
                organizationWithWorkspace.Id = org.Id;
                organizationWithWorkspace.CurrentUserAccessLevel = org.CurrentUserAccessLevel;

                // Drawn from the full list, not the non-archived one, so default workspaces that
                // can be joined are included here.
                var workspacesForOrg = workspaces_all.Where(fs => fs.SubInstanceId == org.Id && filesystemsToJoinIds.Contains(fs.FilesystemId));

                if (_AdminRoles.Contains(org.CurrentUserAccessLevel))
                {
                    organizationWithWorkspace.Workspaces = GetUserTree(userFsState, filterFunc, workspacesForOrg) as TreeNodeWorkspaceJs;
                }
                else if (org.CurrentUserAccessLevel == ValdeRo.Model.NH.User.UserType.Viewer)
                {
                    var defaultWorkspaces = workspacesForOrg.Where(fs => fs.DefaultMappingType == FilesystemDefaultMappingType.Organization);
                    organizationWithWorkspace.Workspaces = GetUserTree(userFsState, filterFunc, defaultWorkspaces) as TreeNodeWorkspaceJs;
                }

                if (organizationWithWorkspace.Workspaces != null)
                    organizationToJoinWithWorkspaces.Add(organizationWithWorkspace);
            }

            CreateProjectTreeJs createProjectTreeJs = new()
            {
                PrivateWorkspace = GetUserTree(userFsState, filterFunc, defaultFs),
                WorkspacesInOrganization = organizationWithWorkspaces,
                WorkspacesToJoinInOrganization = organizationToJoinWithWorkspaces
            };

            var result = new ResponseObject<CreateProjectTreeJs>()
            {
                success = true,
                data = createProjectTreeJs
            };

            return Json(result);
        }
        
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [IgnoreCorsGate]
        public async Task<ActionResult> GetUserTreeByType(User currentUser, bool getViewerFolder = false, params FileType[] types)
        {
            Predicate<FilesystemNode> predicateFunc = null;

            // Older RP clients asking for exactly RpTeam plus Quaratia get only prototypes below
            // RP10. Entries without a resource directory version are kept.
            if (HttpContext.IsRpBelow10Request() && types?.Length == 2 && types.Contains(FileType.TeamRp) && types.Contains(FileType.Prototype))
            {
                predicateFunc = (FilesystemNode entry) =>
                {
                    // The types null check is repeated inside the lambda, although the outer
                    // condition already requires two types.
                    if (types == null || !types.Contains(entry.TargetShortcut.Type))
                        return false;

                    // The null-conditional chain keeps an entry without a shortcut, a prototype or
                    // a directory version, so TeamRp entries with no TargetPrototype pass.
                    var resourceDir = entry.TargetShortcut?.TargetPrototype?.ResourceDirVersion;
                    
                    if (resourceDir == null) 
                        return true;
     
                    var dirVersion = ValdeRo.Config.Utils.RevisionDirNumberUtility.GetRevisionDirNumber(resourceDir);

                    // An unparsable revision drops the entry; only a parsed version strictly below
                    // RP10 keeps it.
                    return ValdeRo.Config.Utils.AxVersion.TryParseFromRevision(dirVersion, out var version) && version < ValdeRo.Config.Utils.AxVersion.RP10;

                };
            }
            else
                predicateFunc = (types != null && types.Length > 0) ? (FilesystemNode entry) => types.Contains(entry.TargetShortcut.Type) : null;

            return await GetUserTreeHelper(currentUser, predicateFunc, getViewerFolder);
        }
        
        [HttpGet]
        [IsJson]
        [AllowReadOnlyMode]
        public ActionResult GetCloudLibraries()
        {
            CloudLibrariesJs libsJs = new CloudLibrariesJs();

            // The response wraps libsJs before it is filled, so both early returns send it with no
            // libraries added, and the loop's additions reach the JSON written at the end.
            ResponseObject<CloudLibrariesJs> result = new ResponseObject<CloudLibrariesJs>()
            {
                success = true,
                data = libsJs
            };

            // Without a configured default workspace id, or when no filesystem has that GUID, the
            // endpoint still reports success.
            var defaultWsId = _Current.GetDefaultCloudLibrariesWorkspaceId();
            if (!defaultWsId.HasValue)
                return Json(result);

            var id = defaultWsId.Value;

            var session = _DbSessionManager.Current();
            var filesystem = Filesystem.GetFilesystemByGuid(id, session);
            if (filesystem == null)
                return Json(result);

            var allFilesystems = FilesystemNode.GetFilesForFilesystem(filesystem, false, session);

            // Only Prototype and TeamRp entries of the default workspace are listed; other file
            // types are ignored.
            var entries = allFilesystems.Where(entry => entry.TargetShortcut.Type == FileType.Prototype
                                                     || entry.TargetShortcut.Type == FileType.TeamRp);
            foreach (var entry in entries)
            {
                // The entry id is sent as a string and the type as its enum name.
                var lib = new CloudLibraryJs
                {
                    id = entry.Id.ToString(),
                    name = entry.Name,
                    shortcut = entry.TargetShortcut.Shortcut,
                    fileType = entry.TargetShortcut.Type.ToString()
                };
                
                libsJs.defaultLibraries.Add(lib);
            }

            return Json(result);
        }
        
        #region Team plugin methods

        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [IgnoreCorsGate]
        public async Task<ActionResult> QuaratiaGetUserTeamTreeAll(IFormCollection form)
        {
            // Keeps every TeamLib and TeamRp entry whatever its repository version, and always
            // asks for the non-viewer tree.
            var types = new[] { FileType.TeamLib, FileType.TeamRp };
            Predicate<FilesystemNode> predicateFunc =
                (FilesystemNode entry) =>
                {
                    var entrySS = entry.TargetShortcut;

                    if (!types.Contains(entrySS.Type))
                    {
                        return false;
                    }
                    return true;
                };

            return await QuaratiaGetUserTreeHelper(form, predicateFunc, false);
        }

        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [IgnoreCorsGate]
        public async Task<ActionResult> QuaratiaGetUserTeamTreeForVersion(IFormCollection form, string version)
        {
            var types = new[] { FileType.TeamLib, FileType.TeamRp };
            // The requested version string is parsed once per request, outside the predicate, and
            // reused for every entry.
            var rpVersion = new ValdeRo.Config.Utils.AxVersion(version);
            
            Predicate<FilesystemNode> predicateFunc =
                (FilesystemNode entry) =>
                {
                    var entrySortcut = entry.TargetShortcut;

                    if (!types.Contains(entrySortcut.Type))
                    {
                        return false;
                    }

                    // Entries without a repository or RpVersion are excluded here, the opposite of
                    // QuaratiaGetUserTreeByType, which keeps only those.
                    if (entrySortcut.Repository?.RpVersion == null)
                    {
                        return false;
                    }
                    
                    var entryVersion = new ValdeRo.Config.Utils.AxVersion(entrySortcut.Repository.RpVersion);

                    // Only the major part is compared: with a requested major of 9, an entry whose
                    // major is 9 matches whatever its minor parts, while one whose major is 10
                    // does not.
                    return entryVersion.Major == rpVersion.Major;
                };

            return await QuaratiaGetUserTreeHelper(form, predicateFunc, false);
        }
        #endregion
    }
}
