/*
 * Maps a data action to a handler taken from the service provider. It then unprotects the
 * encrypted payload under one fixed data-protection purpose and passes the plain text to the
 * handler's ParsePayload. Actions outside the four listed cases return null. An unregistered
 * handler type also returns null, because GetService gives null for it.
 */
using System;
using ValdeRo.Config.Utils;
using Quaratia.DataProtection;
using ValdeRo.Constants;
using zalledor.ActionExecution;
using Microsoft.Extensions.DependencyInjection;

namespace zalledor.ActionExecution {
    public class ActionHandlerResolver {
        private readonly IServiceProvider _Provider;

        public ActionHandlerResolver(IServiceProvider provider) {
            _Provider = provider;
        }

        public IActionHandler Resolve(DataActions action, string encryptedPayload) {
            IActionHandler handler = null;

            switch (action) {
                case DataActions.UnsubscribeProject:
                    handler = _Provider.GetService<UnsubscribeProjectHandler>();
                    break;
                case DataActions.UnsubscribeAllProjects:
                    handler = _Provider.GetService<UnsubscribeAllProjectsHandler>();
                    break;
                case DataActions.RequestWorkspaceAccess:
                    handler = _Provider.GetService<RequestWorkspaceInviteHandler>();
                    break;
                case DataActions.JoinWorkspace:
                    handler = _Provider.GetService<JoinWorkspaceHandler>();
                    break;
            }

            // The payload is unprotected only once a handler exists, so an unknown action never
            // touches it, and the caller gets a handler that has already parsed its payload.
            if (handler != null) {
                string payload = DataProtectionHelpers.Unprotect(encryptedPayload, AxConstants.ActionExecutionProtectionPurpose, _Provider);
                handler.ParsePayload(payload);
            }

            return handler;
        }
    }
}
