/*
 * Serves protected links in which an action name "a" and an encrypted payload "p" choose what
 * happens. Execute passes the parsed action and payload to a handler from the resolver. It then
 * turns the handler's result into content, a view or a redirect, and shows the ActionError view
 * when anything fails. GetData answers two invite actions itself with JSON. It unprotects the
 * time-limited payload and finds the invited user. It adds workspace or organization details only
 * when the user is linked to them.
 */
using System.Threading.Tasks;

using ValdeRo;
using ValdeRo.Config.Utils;
using ValdeRo.Constants;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;

using zalledor.ActionExecution;
using zalledor.Utils;

using Quaratia.DataProtection;

using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using NHibernate;


namespace zalledor.Controllers
{
    public class ActionHandlerController : BaseController
    {
        /// <summary>
        /// Maps a parsed action and its encrypted payload to a handler; only Execute uses it.
        /// </summary>
        private readonly ActionHandlerResolver _HandlerResolver;
        private readonly IServiceProvider _Provider;
        private readonly DbSessionManager _DbSessionManager;

        public ActionHandlerController(ActionHandlerResolver handlerResolver, IServiceProvider provider, DbSessionManager dbSessionManager)
        {
            _HandlerResolver = handlerResolver;
            _Provider = provider;
            _DbSessionManager = dbSessionManager;
        }

        /// <summary>
        /// Accepts GET or POST. The "c" flag goes unchanged to the handler's Execute, so each
        /// handler decides what an unconfirmed call does.
        /// </summary>
        [HttpGet, HttpPost]
        [DisableViewResultOverride]
        public async Task<ActionResult> Execute([Bind(Prefix = "a")] string? action
        , [Bind(Prefix = "p")] string? encryptedPayload
        , [Bind(Prefix = "c")] bool confirmed)
        {
            try
            {
                // Action names match case-insensitively. A null or unknown name makes Enum.Parse
                // throw, which lands in the catch and gives a 500 with a trace id.
                var parsedEnum = (DataActions)Enum.Parse(typeof(DataActions), action, true);
                var handler = _HandlerResolver.Resolve(parsedEnum, encryptedPayload);
                // A missing or invalid handler shows ActionError without setting a status code,
                // unlike the failure paths below.
                if (handler is null || !handler.IsValid()) return View("ActionError");
                var result = await handler.Execute(confirmed);
                if (result is null) return View("ActionError");

                // Content takes priority over ViewName, which takes priority over RedirectUrl. A
                // result with none of the three falls through to the 500 at the end.
                if (!string.IsNullOrEmpty(result.Content)) return Content(result.Content);
                if (!string.IsNullOrEmpty(result.ViewName)) return View(result.ViewName, result.ViewModel);
                if (!string.IsNullOrEmpty(result.RedirectUrl)) return Redirect(result.RedirectUrl);
            }
            catch (Exception ex)
            {
                // A fresh Guid is logged with the exception and passed to the error view as its
                // model, so an id a user reports can be matched to the log entry.
                var traceId = Guid.NewGuid();
                Log.LogExceptionWithId(traceId, ex);
                Response.StatusCode = 500;
                return View("ActionError", traceId.ToString());
            }

            Response.StatusCode = 500;
            return View("ActionError");
        }

        /// <summary>
        /// GET only. Every failure, including an action with no case below or any exception,
        /// returns the JSON Fail object without setting a status code.
        /// </summary>
        [HttpGet]
        public ActionResult GetData([Bind(Prefix = "a")] string? action
        , [Bind(Prefix = "p")] string? encryptedPayload
        )
        {
            try
            {
                var parsedEnum = (DataActions)Enum.Parse(typeof(DataActions), action, true);
                ISession session = _DbSessionManager.Current();
                // The sub-instance comes from the request host, not from the payload, so the
                // invited email is looked up only inside the host's sub-instance.
                var subInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);

                switch (parsedEnum)
                {
                    case DataActions.NewUserWorkspaceInvite:
                        return GetNewUserWorkspaceInviteResponse(encryptedPayload, subInstanceId, session);
                    case DataActions.NewUserOrganizationInvitation:
                        return GetNewUserOrganizationInvitationResponse(encryptedPayload, subInstanceId, session);
                    default:
                        {
                            return Json(ResponseObject.Fail);
                        }
                }

            }
            catch
            {
                return Json(ResponseObject.Fail);
            }
        }

        /// <summary>
        /// Returns success with only the email when the organization is not found or the user has
        /// no link to it. Organization id and name are added only when both checks pass.
        /// </summary>
        private ActionResult GetNewUserOrganizationInvitationResponse(string? encryptedPayload, Guid httpContextSubInstanceId, ISession session)
        {
            var emailLinkModelJson = DataProtectionHelpers.UnprotectTimeLimited(encryptedPayload, AxConstants.GetDataContentPurpose, _Provider);
            DataModel<NewUserOrganizationInvitationLinkModel>? payload = JsonConvert.DeserializeObject<DataModel<NewUserOrganizationInvitationLinkModel>>(emailLinkModelJson);

            // A payload that deserializes to null or has no Data fails before any database lookup.
            if (payload?.Data is null) return Json(ResponseObject.Fail);
            var data = payload.Data;
            User? user = ValdeRo.Model.NH.User.GetUserByEmail(data.userEmail, httpContextSubInstanceId, session);

            if (user is null) return Json(ResponseObject.Fail);
            var responseData = new NewUserInviteData { userEmail = user.Email };


            SubInstance? org = SubInstance.GetSubInstanceByGuid(data.organizationId, session);
            if (org is not null)
            {
                // Membership is checked through the user's own sub-instance links, matching the
                // payload's organizationId.
                UserToSubInstance? userToOrg = user.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == data.organizationId);
                if (userToOrg is not null)
                {
                    responseData.organizationId = org.Id.ToString();
                    responseData.organizationName = org.DisplayName;
                }
            }

            return Json(new ResponseObject<NewUserInviteData> { data = responseData, success = true });
        }

        /// <summary>
        /// Follows the same flow as the organization response. The workspace counts only if it
        /// exists, has no DeletedOn value and is linked to the user by a SharedFilesystemMapping;
        /// otherwise only the email is returned.
        /// </summary>
        private JsonResult GetNewUserWorkspaceInviteResponse(string? encryptedPayload, Guid subinstanceId, ISession session)
        {
            var emailLinkModelJson = DataProtectionHelpers.UnprotectTimeLimited(encryptedPayload, AxConstants.GetDataContentPurpose, _Provider);
            DataModel<NewUserWorkspaceInviteLinkModel>? payload = JsonConvert.DeserializeObject<DataModel<NewUserWorkspaceInviteLinkModel>>(emailLinkModelJson);

            if (payload?.Data is null) return Json(ResponseObject.Fail);
            var data = payload.Data;
            User? user = ValdeRo.Model.NH.User.GetUserByEmail(data.userEmail, subinstanceId, session);

            if (user is null) return Json(ResponseObject.Fail);
            var responseData = new NewUserInviteData { userEmail = user.Email };


            Filesystem? fileSystem = Filesystem.GetFilesystemByGuid(data.workspaceId, session);
            if (fileSystem is not null && !fileSystem.DeletedOn.HasValue)
            {
                SharedFilesystemMapping? sharedWorkspace = SharedFilesystemMapping.GetFromUserAndFilesystem(user, fileSystem, session);
                if (sharedWorkspace is not null)
                {
                    responseData.workspaceId = fileSystem.Id.ToString();
                    responseData.workspaceName = fileSystem.Name;
                }
            }

            return Json(new ResponseObject<NewUserInviteData> { data = responseData, success = true });
        }
    }
}
