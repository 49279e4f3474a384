/*
 * Links a SubInstance to two User records, PublicUser and AcbUser. GetForSubInstance lists every
 * link row whose SubInstance equals the one given.
 */
using System.Collections.Generic;
using NHibernate;

namespace ValdeRo.Model.NH
{
    public class UserMigrate : IdObject
    {
        public virtual SubInstance SubInstance { get; set; }
        
        public virtual User PublicUser { get; set; }
        
        public virtual User AcbUser { get; set; }

        public static IList<UserMigrate> GetForSubInstance(SubInstance subInstance, ISession session) =>
            session.QueryOver<UserMigrate>().Where(um => um.SubInstance == subInstance).List();
    }
}
