/*
 * Turns the users behind shortcuts and templates into display names, and masks deleted accounts.
 * Each shortcut goes into one of three groups: team shortcuts with a Repository, shortcuts with a
 * ModifiedBy value, and the rest. Each group is resolved to Users by its own query over the given
 * NHibernate session. The users then go to the proxy in a single SSO call, and GetUsername turns
 * each returned SSO record into a name. The two async methods share this flow, and the second also
 * adds template publish users to the same SSO call.
 */
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Extensions;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public class UserNameUtil
    {
        /// <summary>
        /// Matches the prefix ignoring case, so "deleted.x" also counts. The email must not be
        /// null, because StartsWith is called on it.
        /// </summary>
        public static bool IsDeletedUserEmail(string email) => email.StartsWith("DELETED.", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Rewrites the items in place, overwriting both the email and the nickname so that neither
        /// value of a deleted account reaches the caller.
        /// </summary>
        public static void ReplaceDeletedUsersEmailsInHistory(IEnumerable<HistoryJs> history)
        {
            foreach (var item in history) {
                if (IsDeletedUserEmail(item.User.userEmail)) {
                    item.User.userEmail = "DELETED";
                    item.User.nickname = "DELETED";
                }
            }
        }

        public static string GetUsername(SsoResponse sso)
        {
            // Checked before the nickname, so a deleted account shows "DELETED" even if a nickname
            // is still stored.
            if (IsDeletedUserEmail(sso.userEmail)) {
                return "DELETED";
            }

            // A null or empty nickname falls back to the email passed through TrimDomainFromEmail.
            // For example, nickname "" returns the trimmed email, while nickname "Sam" returns
            // "Sam".
            return string.IsNullOrEmpty(sso.nickname)
                 ? StringUtil.TrimDomainFromEmail(sso.userEmail)
                 : sso.nickname;
        }

        /// <summary>
        /// Fetches shortcuts last publish user( or last user if they never published) usernames from the SSO in a single call for optimization.
        /// </summary>
        /// <param name="proxy">The activated authentication proxy object.</param>
        /// <param name="shortcuts">Array of shortcut keys.</param>
        /// <returns>
        /// Dictionary containing keys as shortcut keys and
        /// values as username of the last publish user (if the shortcut was never published then created) 
        /// or 'DELETED' if the user does not exist. (Emails return only the local part of the email.)
        /// </returns>
        public static async Task<Dictionary<string, string>> GetShortcutsToModifiedUsernames(ProxyAuthentication proxy, IEnumerable<ShortcutKey> shortcuts, ISession session)
        {
            // Returns an empty map before any query or SSO call when there are no shortcuts.
            bool anyShortcuts = shortcuts.Any();
            if (!anyShortcuts) {
                return new Dictionary<string, string>();
            }

            var teamShortcuts = new HashSet<ShortcutKey>();
            var shortcutsForPublishUsers = new HashSet<ShortcutKey>();
            var modifiedByShortcuts = new HashSet<ShortcutKey>();

            // The branch order sets priority: a shortcut with a Repository goes to the team group
            // even if ModifiedBy is set. Only shortcuts with neither are looked up through publish
            // notes.
            foreach (var shortcut in shortcuts) {
                if (shortcut.Repository is not null) {
                    teamShortcuts.Add(shortcut);
                }
                else if (shortcut.ModifiedBy.HasValue) {
                    modifiedByShortcuts.Add(shortcut);
                }
                else {
                    shortcutsForPublishUsers.Add(shortcut);
                }
            }

            var shortcutsToUsers = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);

            if (shortcutsForPublishUsers.Count != 0) {
                // Assigned rather than combined, so it replaces the empty dictionary created
                // above; the two later groups are then merged into it.
                shortcutsToUsers =
                    await PublishNote.GetShortcutsToLastPublishUsers(shortcutsForPublishUsers, session);
            }

            if (modifiedByShortcuts.Count != 0) {
                shortcutsToUsers.Combine(
                    await ShortcutKey.GetShortcutsToModifiedByUsers(modifiedByShortcuts, session));
            }

            if (teamShortcuts.Count != 0) {
                shortcutsToUsers.Combine(
                    await Revision.GetShortcutsToLastPublishUsers(teamShortcuts, session));

            }
            // Skips the SSO call when no group query found a user.
            if (!shortcutsToUsers.Any()) {
                return new Dictionary<string, string>();
            }

            // One SSO round trip covers every user. SSO data is fetched fresh so renamed or deleted
            // users show current names.
            var emailBySub = await proxy.SyncUserEmailAndGetSso(shortcutsToUsers.Values, getSso: true);

            var idToNameDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A shortcut whose user has no SSO entry is left out of the result rather than mapped
            // to a name.
            foreach (var (shortcut, user) in shortcutsToUsers) {
                if (emailBySub.TryGetValue(user.Id, out var sso)) {
                    idToNameDictionary.Add(shortcut, GetUsername(sso));
                }
            }

            return idToNameDictionary;
        }

        /// <summary>
        /// Works like GetShortcutsToModifiedUsernames, but returns two maps, the second keyed by
        /// each template's target shortcut. One SSO call covers both sets of users. There is no
        /// early return here, so the SSO call is made even when no users were found.
        /// </summary>
        public static async Task<(Dictionary<string, string> ShortcutsToModifiedUsernames, Dictionary<string, string> TemplatesToPublishUsernames)> GetShortcutsAndTemplateToModifiedUsernames(ProxyAuthentication proxy, IEnumerable<ShortcutKey> shortcuts, IEnumerable<Template> templates, ISession session)
        {
            var users = new List<User>();
            var shortcutsToUsers = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);

            if (shortcuts.Any()) {
                // group shortcuts based on publish user or last user
                var teamShortcuts = new HashSet<ShortcutKey>();
                var shortcutsForPublishUsers = new HashSet<ShortcutKey>();
                var modifiedByShortcuts = new HashSet<ShortcutKey>();

                foreach (var shortcut in shortcuts) {
                    if (shortcut.Repository is not null) {
                        teamShortcuts.Add(shortcut);
                    }
                    else if (shortcut.ModifiedBy.HasValue) {
                        modifiedByShortcuts.Add(shortcut);
                    }
                    else {
                        shortcutsForPublishUsers.Add(shortcut);
                    }
                }

                if (shortcutsForPublishUsers.Count != 0) {
                    shortcutsToUsers =
                        await PublishNote.GetShortcutsToLastPublishUsers(shortcutsForPublishUsers, session);
                }

                if (modifiedByShortcuts.Count != 0) {
                    shortcutsToUsers.Combine(
                        await ShortcutKey.GetShortcutsToModifiedByUsers(modifiedByShortcuts, session));
                }

                if (teamShortcuts.Count != 0) {
                    shortcutsToUsers.Combine(
                        await Revision.GetShortcutsToLastPublishUsers(teamShortcuts, session));
                }

                // The shortcut users join the template users in one list, so a single SSO call
                // covers both.
                users.AddRange(shortcutsToUsers.Values);
            }

            if (templates.Any()) {
                foreach (var template in templates) {
                    // Templates without a publish user are skipped here and so never appear in the
                    // template map.
                    if (template.PublishUser is not null) {
                        users.Add(template.PublishUser);
                    }
                }
            }

            var emailBySub = await proxy.SyncUserEmailAndGetSso(users, getSso: true);

            // create shortcut to username dictionary
            var shortcutToUsername = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (shortcut, user) in shortcutsToUsers) {
                if (emailBySub.TryGetValue(user.Id, out var sso)) {
                    shortcutToUsername.Add(shortcut, GetUsername(sso));
                }
            }

            // create template to username dictionary
            var templateToUsername = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var t in templates) {
                if (t.PublishUser is not null && emailBySub.TryGetValue(t.PublishUser.Id, out var sso)) {
                    // Keys are target shortcuts compared ignoring case, so two templates with the
                    // same target would make Add throw.
                    templateToUsername.Add(t.TargetShortcut.Shortcut, GetUsername(sso));
                }
            }

            return (shortcutToUsername, templateToUsername);
        }
    }
}
