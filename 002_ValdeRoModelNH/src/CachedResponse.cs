/*
 * Holds a stored response body and its content type, together with a tag, an auth token and a
 * creation time.
 */
using System;
using NHibernate;
using NLog;
using System.Web;
using System.Linq.Expressions;

namespace ValdeRo.Model.NH
{
    public class CachedResponse
    {
        public virtual int Identity { get; set; }
        public virtual string Tag { get; set; }
        public virtual string AuthToken { get; set; }
        public virtual string ContentType { get; set; }
        public virtual string Response { get; set; }
        public virtual DateTime CreatedOn { get; set; }
    }
}
