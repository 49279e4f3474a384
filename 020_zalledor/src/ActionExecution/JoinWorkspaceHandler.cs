/*
 * Joins a user to a workspace and sends them to it. IsValid loads the workspace and the user from
 * the GUIDs in the model data and rejects any that are missing, deleted or deactivated. It stores
 * both in fields that Execute reads, so IsValid must run before Execute. Execute accepts a pending
 * invite through FilesystemService if one exists, then returns a redirect to the workspace link.
 */
using System;
using System.Threading.Tasks;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;
using NHibernate;
using Quaratia.Cloud.Mailer.Templates;
using ValdeRo.Config;

namespace zalledor.ActionExecution
{
    public class JoinWorkspaceHandler : ActionHandler<JoinWorkspaceModel>
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly IHttpContextAccessor _HttpContextAccessor;
        private readonly FilesystemService _FilesystemService;
        /// <summary>
        /// Set by IsValid and read by Execute; they stay null until IsValid has loaded them.
        /// </summary>
        private User _User;
        private Filesystem _Filesystem;

        public JoinWorkspaceHandler(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor,
                                    FilesystemService filesystemService)
        {
            _DbSessionManager = dbSessionManager;
            _HttpContextAccessor = httpContextAccessor;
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

            _User = User.GetUserByGuid(_Model.Data.UserId, session, false);
            if (_User == null || _User.DeactivatedOn.HasValue)
                return false;

            return true;
        }

        public override async Task<ActionHandlerResult> Execute(bool confirmed)
        {
            var session = _DbSessionManager.Current();
            var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(_User, _Filesystem, session);
            // With no mapping there is no invite to accept, and the user is redirected without any
            // change to membership.
            if (mapping != null)//need to accept invite
            {
                // Accepted is nullable, and any value counts as accepted, so AcceptInvite is
                // called only while it is still null.
                var accepted = mapping.Accepted.HasValue;
                if (!accepted)
                {
                    await _FilesystemService.AcceptInvite(_User, _Filesystem, mapping, session);
                }
            }

            // On-prem builds the link from the last used client URL, while the hosted case derives
            // it from the current HTTP request.
            string workspaceUrl = (AxConfig.ON_PREM)
                ? HostUrlFunctions.GetLastUsedOnPremClientUrl()
                : HostUrlFunctions.GetCurrentAxShareClientUrl(_HttpContextAccessor.HttpContext);

            // The link uses the workspace's internal Id, not the WorkspaceId GUID from the
            // request.
            string redirectUrl = LinkUtility.GenWorkspaceLink(workspaceUrl, _Filesystem.Id);

            var actionResult = new ActionHandlerResult
            {
                RedirectUrl = redirectUrl
            };

            return actionResult;
        }
    }
}
