/*
 * Stores a notification event id and user id pair. Create saves and flushes at once, so database
 * errors surface inside its try block, where they are logged and become a null return.
 */
using ValdeRo.Utility;
using NHibernate;
using System;

namespace ValdeRo.Model.NH
{
    public class UserNotificationDelivery :IdObject
    {
        public virtual Guid NotificationEventId { get; set; }
        
        public virtual Guid UserId { get; set; }

        /// <returns>Null on failure to create, delivery record object on success.</returns>
        public static UserNotificationDelivery Create(Guid notificationEventId, Guid userId, ISession session)
        {
            var notiDelivery = new UserNotificationDelivery()
            {
                NotificationEventId = notificationEventId,
                UserId = userId
            };

            try
            {   
                session.Save(notiDelivery);
                // Flushing forces the insert now, so a failure is caught here rather than at a
                // later flush.
                session.Flush();
            }
            catch (Exception ex)
            {
                Log.Error("Unable to create UserNotificationDelivery: ", ex);
                return null;
            }
            return notiDelivery;
        }
    }
}
