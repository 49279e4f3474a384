/*
 * Turns off all project email notifications for the user named by the model's UserId. IsValid
 * loads that user and caches it for Execute. Execute deletes every visitor subscription and sets
 * the user's email notification setting to receive no project comments, creating that setting if
 * none exists. It then places a notification management link in the model and returns the success
 * view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;
using NHibernate;
using Quaratia.Cloud.Mailer.Templates;
using ValdeRo.Config;

namespace zalledor.ActionExecution
{
    public class UnsubscribeAllProjectsHandler : ActionHandler<string>
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly IHttpContextAccessor _HttpContextAccessor;
        private User _User;
        private readonly ActionHandlerResult _SuccessResult = new ActionHandlerResult
        {
            ViewName = "UnsubscribeAllProjects/Success"
        };

        public UnsubscribeAllProjectsHandler(DbSessionManager dbSessionManager,
                                             IHttpContextAccessor httpContextAccessor)
        {
            _DbSessionManager = dbSessionManager;
            _HttpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The model is string-typed, so only its UserId is checked here; Data is overwritten later
        /// by Execute.
        /// </summary>
        public override bool IsValid()
        {
            // Validate model
            if (_Model == null)
                return false;

            var session = _DbSessionManager.Current();

            _User = User.GetUserByGuid(_Model.UserId, session, true);

            if (_User == null)
                return false;

            return true;
        }

        public override Task<ActionHandlerResult> Execute(bool confirmed)
        {
            var session = _DbSessionManager.Current();

            _SuccessResult.ViewModel = _Model;

            if (ValdeRo.Model.NH.Notification.IsAnyVisitorSubscriptionPresent(_User, session))
            {
                ValdeRo.Model.NH.Notification.DeleteAllVisitorSubscriptions(_User, session);
            }

            NotificationSetting notificationSetting = null;
            // The empty catch swallows any failure of the lookup. For example, if two email
            // settings exist, SingleOrDefault throws, the setting stays null, and a third setting
            // is created and saved below.
            try
            {
                notificationSetting =
                    NotificationSetting
                        .GetNotificationsByUserAndNotificationType(_User.Id, ValdeRo.Model.NH.Notification.NotificationMethod.Email, session)
                        .SingleOrDefault();
            }
            catch
            {
            }

            if (notificationSetting != null)
            {
                // The loaded entity is changed without calling Save, so the change is persisted
                // only when the session flushes its tracked entities.
                notificationSetting.ProjectCommentsType = NotificationSetting.ProjectCommentsMethod.None;
                notificationSetting.ModifiedOn = DateTime.UtcNow;
            }
            else
            {
                notificationSetting = new NotificationSetting
                {
                    UserId = _User.Id,
                    NotificationType = ValdeRo.Model.NH.Notification.NotificationMethod.Email,
                    ProjectCommentsType = NotificationSetting.ProjectCommentsMethod.None
                };
                session.Save(notificationSetting);
            }

            string hostUrl = (AxConfig.ON_PREM)
                ? HostUrlFunctions.GetLastUsedOnPremHostUrl()
                : HostUrlFunctions.GetCurrentAxShareHostSecureUrl(_HttpContextAccessor.HttpContext);

            // Data now holds the management link, and because the success result's ViewModel is
            // this model, the view receives it.
            _Model.Data = LinkUtility.GenManageLink(hostUrl);

            // Nothing here is awaited, so the result is wrapped in a finished task.
            return Task.FromResult(_SuccessResult);
        }
    }
}
