/*
 * Stops email notifications about one project for one user. IsValid resolves the project's
 * shortcut key by its name and the user by GUID, and caches both for Execute. Execute takes one of
 * two paths. Where a visitor subscription can be created for this user and project, it deletes any
 * existing one. Otherwise it saves an email mute item for the project. The success view is
 * returned on either path.
 */
using zalledor.Utils;
using ValdeRo.Config.Utils;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using System.Threading.Tasks;

namespace zalledor.ActionExecution
{
    public class UnsubscribeProjectHandler : ActionHandler<UnsubscribeProjectModel>
    {
        private readonly DbSessionManager _DbSessionManager;
        private ShortcutKey _ShortcutKey;
        private User _User;
        private readonly ActionHandlerResult _SuccessResult = new ActionHandlerResult
        {
            ViewName = "UnsubscribeProject/Success"
        };

        public UnsubscribeProjectHandler(DbSessionManager dbSessionManager)
        {
            _DbSessionManager = dbSessionManager;
        }

        public override bool IsValid()
        {
            // Validate model
            if (_Model == null || _Model.Data == null)
                return false;

            var session = _DbSessionManager.Current();

            _ShortcutKey = ShortcutKey.GetFromShortcut(_Model.Data.ShortcutName, session);

            if (_ShortcutKey == null)
                return false;

            _User = User.GetUserByGuid(_Model.UserId, session, true);

            if (_User == null)
                return false;

            return true;
        }

        public override Task<ActionHandlerResult> Execute(bool confirmed)
        {
            var session = _DbSessionManager.Current();

            _SuccessResult.ViewModel = _Model;

            // A user who can be given a visitor subscription is unsubscribed by removing that
            // subscription. Other users are muted instead.
            if (ShortcutKey.CanVisitorSubscriptionBeCreated(_User, _ShortcutKey, session))
            {
                // When no subscription exists, nothing is deleted and the request still succeeds.
                if (ValdeRo.Model.NH.Notification.IsVisitorSubscriptionPresent(_User, _ShortcutKey, session))
                {
                    ValdeRo.Model.NH.Notification.DeleteVisitorSubscription(_User, _ShortcutKey, session);
                }
            }
            else
            {
                // Checking first stops repeated requests from adding duplicate mute items for the
                // same user, project and email method.
                if (!NotificationMuteItem.IsNotificationMuteItemPresent(_User.Id, ValdeRo.Model.NH.Notification.NotificationMethod.Email, _ShortcutKey.Id, NotificationMuteItem.ItemType.Project, session))
                {
                    var notificationMuteItem = new NotificationMuteItem
                    {
                        UserId = _User.Id,
                        NotificationType = ValdeRo.Model.NH.Notification.NotificationMethod.Email,
                        TargetId = _ShortcutKey.Id,
                        TargetType = NotificationMuteItem.ItemType.Project
                    };
                    // The mute item targets the shortcut key's Id with item type Project.
                    session.Save(notificationMuteItem);
                }
            }

            // Success is returned even when no change was needed, so repeating the action gives
            // the same result.
            return Task.FromResult(_SuccessResult);
        }
    }
}
