/*
 * Handles a request from a user, identified by sender email, to be invited into an owner's
 * workspace. IsValid checks that the workspace, the owner and the requester all exist and are
 * active, and that the owner owns the workspace. It caches these for Execute, so IsValid must run
 * first. Execute shares the workspace with the sender's email and returns a success view. If the
 * workspace is the owner's default one, it first finds or creates another workspace holding the
 * requested shortcut and shares that one instead.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using NHibernate;
using static ValdeRo.Config.AxConfig;

namespace zalledor.ActionExecution
{
    public class RequestWorkspaceInviteHandler : ActionHandler<RequestWorkspaceInviteModel>
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly FilesystemService _FilesystemService;
        private User _Owner;
        private User _User;
        private Filesystem _Filesystem;
        /// <summary>
        /// A single result instance per handler, whose ViewModel Execute sets on each call.
        /// </summary>
        private readonly ActionHandlerResult _SuccessResult = new ActionHandlerResult
        {
            ViewName = "RequestWorkspaceInvite/Success"
        };
        private SharedFilesystemMapping _Mapping;

        public RequestWorkspaceInviteHandler(DbSessionManager dbSessionManager, FilesystemService filesystemService)
        {
            _DbSessionManager = dbSessionManager;
            _FilesystemService = filesystemService;
        }

        public override bool IsValid()
        {
            // Validate model
            if (_Model == null || _Model.Data == null)
                return false;

            var session = _DbSessionManager.Current();

            _Filesystem = Filesystem.GetFilesystemByGuid(_Model.Data.WorkspaceId, session);
            if (_Filesystem == null || _Filesystem.DeletedOn.HasValue)
                return false;

            _Owner = User.GetUserByGuid(_Model.Data.WorkspaceOwnerId, session, false);
            if (_Owner == null || _Owner.DeactivatedOn.HasValue)
                return false;

            // Owners are compared by Id, so a valid owner GUID still fails when it points to
            // someone other than the workspace's user.
            if (_Owner.Id != _Filesystem.User.Id)
                return false;


            // The requester is looked up by email within the model's SubInstanceId, so the same
            // email in another sub-instance does not match.
            _User = User.GetUserByEmail(_Model.Data.SenderEmail, _Model.SubInstanceId, session, false);
            if (_User == null || _User.DeactivatedOn.HasValue)
                return false;

            return true;
        }

        public override async Task<ActionHandlerResult> Execute(bool confirmed)
        {
            _SuccessResult.ViewModel = _Model;

            // ThrowExceptionIfEmailFailed is false, so a failed invite email does not throw, and
            // the outcome is taken from result.Success.
            ShareFilesystemOptions options = new ShareFilesystemOptions(false)
            {
                IgnorePending = true,
                IgnoreAccepted = true,
                ThrowExceptionIfEmailFailed = false
            };

            var session = _DbSessionManager.Current();

            Filesystem filesystemToShare = _Filesystem;

            // The default workspace is not shared directly; the project behind the shortcut is
            // shared through a separate workspace.
            if (_Filesystem.IsDefault() && _Filesystem.User == _Owner)
            {
                filesystemToShare = await CreateNewFilesystemAndMoveShortcut();

                // Null means the shortcut or its node was not found, or the move failed.
                if (filesystemToShare == null)
                    return _ErrorResult;
            }


            _Mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(_User, filesystemToShare, session);
            if (_Mapping != null)
            {
                // GetValueOrDefault turns a pending (null) acceptance into false, so pending
                // members fall through to ShareFilesystem.
                var accepted = _Mapping.Accepted.GetValueOrDefault();
                if (accepted)
                {
                    _Model.Data.AlreadyInWorkspace = true;
                    return _SuccessResult;
                }
            }

            var result = await _FilesystemService.ShareFilesystem(_Owner, filesystemToShare, new[] {_Model.Data.SenderEmail}, options);
            // The name is set whether sharing succeeded or not, and it is the name of the
            // workspace actually shared.
            _Model.Data.WorkspaceName = filesystemToShare.Name;
            if (result.Success)
                return _SuccessResult;

            return _ErrorResult;
        }

        /// <summary>
        /// Resolves the model's shortcut to its key and node, and returns null if either is
        /// missing. If the node already sits in a workspace other than the default one, that
        /// workspace is returned and nothing is created. Otherwise it creates a new workspace for
        /// the owner and moves the shortcut into that workspace's folder.
        /// </summary>
        private async Task<Filesystem> CreateNewFilesystemAndMoveShortcut()
        {
            var session = _DbSessionManager.Current();

            var shortcutKey = ShortcutKey.GetFromShortcut(_Model.Data.Shortcut, session);

            if (shortcutKey == null)
                return null;

            var shortcut = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            if (shortcut == null)
                return null;

            if (shortcut.Filesystem != _Filesystem)
                return shortcut.Filesystem;


            var subInstanceId = _Filesystem.SubInstanceId;
            FilesystemNode newFilesystemFolder;

            // An owner who is not a sub-instance user gets a new organization, whose Id becomes
            // the sub-instance of the new workspace. A sub-instance owner keeps the default
            // workspace's SubInstanceId.
            if (!_Owner.IsSubInstanceUser)
            {
                var organization = SubInstance.CreateNextOrganization(_Owner, session);
                subInstanceId = organization.Id;
            }

            var options = new CreateFilesystemOptions(false);

            var newFilesystemResult = await _FilesystemService.CreateNextFilesystem(_Owner, subInstanceId, options);
            newFilesystemFolder = newFilesystemResult.FilesystemFolder;

            // The shortcut is moved out of the default workspace into the root folder of the new
            // workspace.
            var moveResult = await _FilesystemService.Move(_Owner, shortcutKey, shortcut.Filesystem, newFilesystemFolder);
            if (!moveResult.Success)
                return null;

            return newFilesystemResult.Filesystem;

        }
    }
}
