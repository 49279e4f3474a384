/*
 * An IdObject recording the shortcut and user agent of a failed cloud request.
 */
using NHibernate;
using NHibernate.Criterion;
namespace ValdeRo.Model.NH
{
    public class CloudRequestFailedEvent : IdObject
    {
        public virtual string Shortcut { get; set; }
        public virtual string UserAgent { get; set; }
    }
}
