/*
 * Links users to sub-instances and stores type, role, seat and cloud-expiry values on each link
 * row. The two GetUserToSubInstancesByGuid overloads de-duplicate their inputs and exclude the
 * VALDERO sub-instance. When nothing is left to match, they return an empty list without querying.
 * The other readers filter by one user or one sub-instance, and the delete methods run bulk
 * deletes in the database and return row counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Linq;

namespace ValdeRo.Model.NH
{
    public class UserToSubInstance
    {
        public virtual int Identity { get; set; }
        
        public virtual Guid UserId { get; set; }
        
        public virtual SubInstance SubInstance { get; set; }
        
        public virtual User.UserType Type { get; set; }
        
        public virtual User.UserQuaratiaRpRole QuaratiaRpRole { get; set; }
        
        public virtual User.UserCloudRole CloudRole { get; set; }
        
        public virtual User.CloudSeat CloudSeat { get; set; }
        
        public virtual DateTime CreatedOn { get; set; }
        
        public virtual DateTime? CloudAutoExpireDate { get; set; }

        public static IList<UserToSubInstance> GetUserToSubInstancesByGuid(Guid subInstanceId,
            IEnumerable<Guid> userIds, ISession session)
        {
            // The VALDERO sub-instance never has membership rows queried, so it returns an empty
            // list, as does an empty user list.
            if (subInstanceId == SubInstance.VALDERO_SUBINSTANCE_ID || !userIds.Any())
            {
                return new List<UserToSubInstance>();
            }

            // Distinct trims repeated ids before they become IN parameters. userIds is enumerated
            // twice, once by Any and once here.
            var userIdsList = userIds.Distinct().ToList();
            return
                session.QueryOver<UserToSubInstance>()
                    .Where(uts => uts.SubInstance.Id == subInstanceId)
                    .AndRestrictionOn(s => s.UserId)
                    .IsIn(userIdsList)
                    .List();
        }

        public static IList<UserToSubInstance> GetUserToSubInstancesByGuid(IEnumerable<Guid> subInstanceIds, IEnumerable<Guid> userIds, ISession session)
        {
            // The VALDERO id is dropped from the set; if nothing else remains, no query is made.
            var subInstanceIdsList = subInstanceIds.Distinct().Where(x => x != SubInstance.VALDERO_SUBINSTANCE_ID).ToList();
            // This check also keeps IsIn from receiving an empty id list.
            if (!subInstanceIdsList.Any() || !userIds.Any())
            {
                return new List<UserToSubInstance>();
            }

            var userIdsList = userIds.Distinct().ToList();
            return
                session.QueryOver<UserToSubInstance>()
                    .AndRestrictionOn(uts => uts.SubInstance.Id)
                    .IsIn(subInstanceIdsList)
                    .AndRestrictionOn(s => s.UserId)
                    .IsIn(userIdsList)
                    .List();
        }

        public static List<UserToSubInstance> GetUserToSubInstancesByUserId(Guid userId, ISession session)
        {
            // Reads through NHibernate LINQ and returns a List, which is empty when the user has
            // no links.
            return session.Query<UserToSubInstance>()
                    .Where(uts => uts.UserId == userId).ToList();
        }

        public static List<UserToSubInstance> GetUserToSubInstancesBySubId(Guid subinstanceId, ISession session)
        {
            return session.Query<UserToSubInstance>()
                .Where(uts => uts.SubInstance.Id == subinstanceId).ToList();
        }

        public static int DeleteByUsersAndOrganizationId(List<Guid> usersIds, Guid subInstanceId, ISession session)
        {
            // Removes the given users' links only within this one sub-instance, and returns the
            // number of rows deleted.
            return session.Query<UserToSubInstance>()
                .Where(uts =>
                    usersIds.Contains(uts.UserId) && uts.SubInstance.Id == subInstanceId)
                .Delete();
        }

        public static int DeleteByOrganizationId(Guid subInstanceId, ISession session)
        {
            // Removes every user's link to the sub-instance.
            return session.Query<UserToSubInstance>()
                .Where(uts => uts.SubInstance.Id == subInstanceId).Delete();
        }

        public static int DeleteByUserId(Guid userId, ISession session)
        {
            // Removes the user's links across all sub-instances.
            return session.Query<UserToSubInstance>()
                .Where(uts => uts.UserId == userId).Delete();
        }
    }
}
