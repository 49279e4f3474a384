/*
 * Links a ShortcutKey to a URL through NHibernate: Create saves a bookmark for a shortcut with no
 * URL yet, SetUrl fills it in and saves again, and two lookups find the bookmark by shortcut text
 * or by the ShortcutKey entity.
 */
using NHibernate;
using System.Linq;
using NLog;
using System.Web;
using System.Linq.Expressions;

namespace ValdeRo.Model.NH
{
    public class Bookmark
    {
        public virtual int Identity { get; set; }
        public virtual ShortcutKey TargetShortcut { get; set; }
        public virtual string Url { get; set; }

        public static Bookmark Create(ShortcutKey shortcutKey, ISession session)
        {
            Bookmark newEntry = new Bookmark();
            newEntry.TargetShortcut = shortcutKey;
            session.Save(newEntry);
            return newEntry;
        }

        public virtual void SetUrl(string url, ISession session)
        {
            this.Url = url;
            session.Save(this);
        }

        public static Bookmark GetFromTargetShortcut(string shortcut, ISession session)
        {
            // Joins to ShortcutKey and matches its Shortcut text; SingleOrDefault yields null when
            // nothing matches.
            return session.QueryOver<Bookmark>().JoinQueryOver<ShortcutKey>(node => node.TargetShortcut).Where(sk => sk.Shortcut == shortcut).SingleOrDefault();
        }

        public static Bookmark GetFromTargetShortcut(ShortcutKey targetShortcut, ISession session)
        {
            return session.QueryOver<Bookmark>().Where(node => node.TargetShortcut == targetShortcut).SingleOrDefault();
        }
    }
}
