/*
 * Stores the feature switches of one sub instance, with lookups that load all records or the
 * record for a single SubInstanceId.
 */
using NHibernate;

namespace ValdeRo.Model.NH;

public class SubInstanceFeatureFlags : IdObject
{
    public virtual Guid SubInstanceId { get; set; }
    public virtual SubInstance SubInstance { get; set; }
    public virtual bool HasSpecs { get; set; }
    public virtual bool HasSims { get; set; }

    public static IList<SubInstanceFeatureFlags> GetAll(ISession session)
    {
        // ReadOnly entities are not dirty-checked, so changes to them are never flushed.
        return session.QueryOver<SubInstanceFeatureFlags>().ReadOnly().List();
    }

    public static SubInstanceFeatureFlags GetBySubInstanceGuid(Guid guid, ISession session)
    {
        // This returns null when no record exists and throws when there is more than one.
        return session.QueryOver<SubInstanceFeatureFlags>().Where(featureFlags => featureFlags.SubInstanceId == guid).SingleOrDefault();
    }
}
