/*
 * Persisted repository with a name, status timestamp and version text, loadable by id, plus a
 * derived storage path.
 */
using System;

using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class Repository : IdObject
    {
        public virtual string Name { get; set; }

        public virtual DateTime StatusChangedOn { get; set; }

        public virtual string RpVersion { get; set; }

        public static Repository GetById(Guid repoId, ISession session) => session.QueryOver<Repository>().Where(x => x.Id == repoId).SingleOrDefault();

        public virtual string S3TripletBasePath
        {
            get
            {
                // Splits the hyphenless id into a three-level prefix: an id starting "a1b2c3"
                // gives "a1/b2/c3/a1b2c3…".
                var id = Id.ToString("N");
                return string.Format("{0}/{1}/{2}/{3}", id.Substring(0, 2), id.Substring(2, 2), id.Substring(4, 2), id);
            }
        }
   }
}
