using NHibernate.Criterion;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace ValdeRo.Model.NH
{
    public class Redirect : IdObject
    {
        public virtual ShortcutKey Shortcut { get; set; }

        public virtual RedirectType Type { get; set; }

        public virtual string From { get; set; }

        public virtual string To { get; set; }

        public static Redirect GetRedirectByGuid(Guid guid, NHibernate.ISession session)
        {
            return session.QueryOver<Redirect>()
                .Where(redirect => redirect.Id == guid)
                .SingleOrDefault();
        }

        /// <summary>
        /// FYI: This was a native query before, but was updated to an NHibernate query
        /// which gets the list of redirects and does the remainder of key affecting query
        /// manually in code.
        /// </summary>
        /// <param name="shortcut"></param>
        /// <param name="path"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static Redirect GetReadOnlyRedirectForPath(ShortcutKey shortcut, string path, NHibernate.ISession session)
        {
            if (path == null)
            {
                return null;
            }

            // Matching is case-insensitive only if the stored From values are lower case; a
            // leading and a trailing slash are stripped.
            path = path.ToLower();

            if (path.Length > 0 && path[0] == '/')
            {
                path = path.Substring(1);
            }

            if (path.Length > 0 && path[path.Length - 1] == '/')
            {
                if (path.Contains("."))
                {
                    // A path could be production_v1/, and can safely trim to production_v1
                    // but it could be production_v1/index.html/, which we do not want to
                    // check to see if that is available, so just return null and let the
                    // code resolve that path as a 404 normally.
                    return null;
                }

                path = path.Substring(0, path.Length - 1);
            }

            string currentPath = path;
            var eqCriterion = Restrictions.Eq("From", currentPath);
            AbstractCriterion eqOrBackslash = null;

            while (currentPath.Contains("/"))
            {
                currentPath = currentPath.Substring(0, currentPath.LastIndexOf('/'));
                var wildcardPath = currentPath + "/*";
                eqOrBackslash = eqOrBackslash != null ? Restrictions.Or(eqOrBackslash, Restrictions.Eq("From", wildcardPath))
                    : Restrictions.Or(eqCriterion, Restrictions.Eq("From", wildcardPath));
            }

            var result = eqOrBackslash != null ? Restrictions.Or(eqOrBackslash, Restrictions.Eq("From", "*"))
                    : Restrictions.Or(eqCriterion, Restrictions.Eq("From", "*"));

            var redirects = session.CreateCriteria(typeof(Redirect))
                .Add(Restrictions.Eq("Shortcut", shortcut))
                .Add(result).List<Redirect>();

            foreach (var currentRedirect in redirects)
            {
                // Marking the results read-only stops later changes to them from being flushed.
                session.SetReadOnly(currentRedirect, true);
            }

            return redirects.OrderByDescending(x => x.From == "*" ? -1 : x.From.Contains("/*") ? x.From.Length - 0.5 : x.From.Length)
                    .FirstOrDefault();

        }

        public static IList<Redirect> GetRedirectsForShortcut(ShortcutKey shortcutKey, NHibernate.ISession session)
        {
            return session.QueryOver<Redirect>().Where(redirect => redirect.Shortcut == shortcutKey).List();
        }

        public static void CloneShortcutToOther(ShortcutKey shortcutToClone, ShortcutKey newShortcut, NHibernate.ISession session)
        {
            var redirects = GetRedirectsForShortcut(shortcutToClone, session);

            foreach (var redirect in redirects)
            {
                // The source redirects are only read, so marking them read-only keeps them from
                // being flushed while the new copies are saved.
                session.SetReadOnly(redirect, true);

                var newRedirect = new Redirect
                {
                    Shortcut = newShortcut,
                    From = redirect.From,
                    To = redirect.To,
                    Type = redirect.Type                    
                };
                session.Save(newRedirect);
            }
        }
              
    }
    
}
