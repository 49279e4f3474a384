/*
 * Serves JSON endpoints for one shortcut's site settings: revision or publish-note history, plugin
 * mappings and the pages they apply to, URL redirects, per-page SEO data with the root and
 * not-found page markers, and the on-demand flag. Each action first rejects a null or not-found
 * shortcut key, then loads entities from the request's database session. It changes them either by
 * setting properties on loaded entities or through session Save and Delete. Plugin actions
 * renumber mapping priorities into a dense 1..n order. Redirect paths pass through CheckPaths,
 * then CheckFromPath, then CheckToPath, which return the first error message or null.
 * AllowOndemand is the only action that commits the transaction itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using zalledor.Authentication;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Quaratia.Cloud.Shared.Utils;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate;

namespace zalledor.Controllers
{
    public class SitesController : BaseController
    {
        /// <summary>
        /// Supplies the request's NHibernate session through Current(); every action that touches
        /// data goes through it, so reads and writes share one session and its transaction.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        /// <summary>
        /// Used only by the two history helpers, which sync user emails and get SSO profiles keyed
        /// by user id.
        /// </summary>
        private readonly ProxyAuthentication _ProxyAuthentication;

        public SitesController(
            DbSessionManager dbSessionManager,
            ProxyAuthentication proxyAuthentication)
        {
            _DbSessionManager = dbSessionManager;
            _ProxyAuthentication = proxyAuthentication;
        }

        /// <summary>
        /// Marks a page as the shortcut's not-found page when stored as its PrettyUrl. The '%'
        /// characters cannot pass the pretty URL pattern in VerifyPrettyUrl, so a user-entered URL
        /// can never equal this marker.
        /// </summary>
        public const string NotFoundPagePrettyUrl = "%_-404-_%";

        #region History
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetHistory(string shortcut, ShortcutKey shortcutKey, int startingResult = 0, int resultsPerPage = 0, int sortByColumnNum = 0, bool sortDescending = true, int beforeRevision = 0, DateTime? untilTime = null) {
            // A missing or unresolved shortcut fails before any session work, giving a bare
            // failure with no message.
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();
            // Debug accounts skip the filesystem check. Any other owner's shortcut must be the
            // target of a filesystem node, or the request fails.
            if (!shortcutKey.User.IsDebugAccount()) {
                var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                if (filesystemNode == null) {
                    return Json(ResponseObject.FailWithMessage("Shortcut is not valid."));
                }
            }

            // Picks the history source. A shortcut with a repository reads numbered revisions;
            // otherwise it reads publish notes for the target prototype.
            var isRepo = shortcutKey.Repository != null;

            var data = new List<HistoryJs>();
            // Maps user id to SSO profile. Entries below are read with the indexer, so the helpers
            // must return an entry for every author, or KeyNotFoundException is thrown.
            var profiles = new Dictionary<Guid, SsoResponse>();

            // Stays 0 when the shortcut has neither a repository nor a target prototype, and the
            // response then carries an empty revision list.
            var totalRevisionCount = 0;
            if (isRepo)
            {
                // repos have history from the revisions
                totalRevisionCount = Revision.GetRevisionCount(session, shortcutKey.Repository.Id);
            }
            else if (shortcutKey.TargetPrototype != null)
            {
                // plain prototypes have history from the new publish notes
                totalRevisionCount = PublishNote.GetPublishNoteCount(session, shortcutKey);
            }

            // With zero history, no query or profile lookup is made and profiles stays empty.
            if (totalRevisionCount != 0)
            {
                if (isRepo)
                {
                    // sortByColumnNum is cast straight to the revision sort enum. beforeRevision
                    // is passed through for repository paging, while untilTime plays that role for
                    // publish notes.
                    var revisions = Revision.GetPaginatedRevisions(session,
                        shortcutKey.Repository.Id,
                        startingResult,
                        resultsPerPage,
                        (Revision.SortByColumn)sortByColumnNum,
                        sortDescending,
                        beforeRevision).ToList();

                    // Profiles are fetched once for the whole page of revisions, not per row.
                    profiles = await GetRevisionsUsers(revisions, session);

                    // calc previous major version
                    foreach (var revision in revisions)
                    {
                        // Strips the check-in wrapper tags from the stored message, so Notes holds
                        // only the text between them.
                        var notes = revision.Message.Replace("<AXCHECKIN>", string.Empty).Replace("</AXCHECKIN>", string.Empty);

                        Changeset changeset = null;
                        // The boolean result is not checked; whatever the out parameter holds
                        // after the call goes into the response.
                        ChangesetExtensions.TryParse(revision.Changeset, out changeset);

                        int? oldMajorVersion = null;
                        // OldMajorVersion is filled only when the revision records a new major
                        // version and the prototype's version at the previous revision number has
                        // a lower major. Example: revision 12 with NewMajorVersion 3, where the
                        // version at 11 has Major 2, gives OldMajorVersion 2. If the version at 11
                        // is already Major 3, or no version exists, it stays null.
                        if (revision.NewMajorVersion.HasValue)
                        {
                            // only look at version for shortcut (i.e. don't check for if revision changed deeper changes)
                            var prototypeVersion = await Services.PrototypeService.GetVersionAtRevision(shortcutKey, revision.Number - 1);
                            // A null version at the previous revision, as for a first revision,
                            // leaves oldMajorVersion null.
                            if (prototypeVersion != null)
                            {
                                if (prototypeVersion.Major < revision.NewMajorVersion.Value)
                                {
                                    oldMajorVersion = prototypeVersion.Major;
                                }
                            }
                        }

                        // The profiles indexer requires this revision's user id to be in the
                        // dictionary built by GetRevisionsUsers from the same revisions list.
                        data.Add(new HistoryJs
                        {
                            Revision = revision.Number,
                            User = profiles[revision.User.Id],
                            Notes = notes,
                            CreatedOn = revision.CreatedOn,
                            NewMajorVersion = revision.NewMajorVersion,
                            Changeset = changeset,
                            OldMajorVersion = oldMajorVersion,
                        });
                    }
                }
                else
                {
                    // Publish notes are paged with untilTime instead of beforeRevision, and the
                    // sort column number is cast to the publish-note sort enum.
                    var publishNotes = PublishNote.GetPaginatedPublishNotes(
                        session,
                        shortcutKey,
                        startingResult,
                        resultsPerPage,
                        (PublishNote.SortByColumn)sortByColumnNum,
                        sortDescending,
                        untilTime).ToList();

                    // Besides note authors, this also loads users mentioned inside note
                    // descriptions, so Profiles covers both.
                    profiles = await GetPublishNotesUsers(publishNotes,
                        session);

                    // Publish notes have no revision numbers, so numbers are assigned counting
                    // down. Example: total 50, startingResult 10, no beforeRevision gives 40, 39,
                    // 38…; beforeRevision 25 gives 24, 23…. The numbers follow the order the notes
                    // were returned in.
                    var revisionNumber = beforeRevision > 0 ? beforeRevision - 1 : totalRevisionCount - startingResult;
                    foreach (var publishNote in publishNotes)
                    {
                        // Description holds serialized rich text. A null description gives empty
                        // plain Notes and a null NotesRichText; otherwise Notes is the stringified
                        // form of the same object.
                        var notes = publishNote.Description != null ? JsonConvert.DeserializeObject<RichText>(publishNote.Description) : null;
                        data.Add(new HistoryJs
                        {
                            Revision = revisionNumber--,
                            User = profiles[publishNote.UserId],
                            Notes = notes != null ? notes.Stringify() : string.Empty,
                            NotesRichText = notes,
                            CreatedOn = publishNote.CreatedOn
                        });
                    } 
                }
            }

            // replace any deleted users found in notes with the log code message stored in the email
            UserNameUtil.ReplaceDeletedUsersEmailsInHistory(data);

            // TotalRevisionCount is the full count, not the page size, so the client can page.
            // Profiles are converted with the issue controller's profile serializer.
            var listingJs = new HistoryListingJs
            {
                TotalRevisionCount = totalRevisionCount,
                Revisions = data,
                Profiles = IssueController.GetJsonObjectForProfiles(profiles)
            };

            // Both the success and empty-history paths reach this point; only the early checks
            // return failures.
            var result = new ResponseObject<HistoryListingJs>
            {
                success = true,
                data = listingJs
            };

            return Json(result);
        }

        /// <summary>
        /// Collects the distinct authors of the given revisions, loads their user rows, then syncs
        /// emails and returns SSO profiles keyed by user id. An empty revisions list yields an
        /// empty id list.
        /// </summary>
        private async Task<Dictionary<Guid, SsoResponse>> GetRevisionsUsers(IEnumerable<Revision> revisions, ISession session)
        {
            // Distinct avoids loading and syncing the same author once per revision.
            var userIds = revisions.Select(x => x.User.Id).Distinct().ToList();
            var users = ValdeRo.Model.NH.User.GetUsersByGuid(userIds, session);

            // update user emails
            var ssos = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);

            return ssos;
        }

        private async Task<Dictionary<Guid, SsoResponse>> GetPublishNotesUsers(IEnumerable<PublishNote> publishNotes, ISession session)
        {
            // A HashSet merges duplicates, so an author who is also mentioned, or appears in
            // several notes, is loaded once.
            var userIds = new HashSet<Guid>();
            foreach (var publishNote in publishNotes)
            {
                userIds.Add(publishNote.UserId);

                // Only non-empty descriptions are scanned for mentions; authors are always added.
                if (!string.IsNullOrEmpty(publishNote.Description))
                {
                    var mentionedUsersIds = publishNote.Description.GetMentionedUsersIds(); // might be FindUsersOnly = false but we don't know the email
                     userIds.UnionWith(mentionedUsersIds);
                }
            }

            // Loads every collected user in one query before the single sync call.
            var users = ValdeRo.Model.NH.User.GetUsersByGuid(userIds.ToList(), session);

            // update user emails
            var ssos = await _ProxyAuthentication.SyncUserEmailAndGetSso(users, true);

            return ssos;
        }
        #endregion

        #region Plugins
        /// <summary>
        /// Returns the shortcut's plugin mappings with their tagged pages, plus every page of the
        /// current prototype, so the client can show which pages each plugin is tied to. This works
        /// only when plugins are enabled in configuration and the shortcut is in the Ready state.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public ActionResult GetPluginInfo(string shortcut, ShortcutKey shortcutKey) {
            // The plugin feature flag in configuration gates every plugin action in this region
            // the same way.
            if (!AxConfig.Current.EnablePlugins) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Action not supported."
                });
            }

            // Checked before the Ready test so a null key never reaches GetState a second time.
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // must be published prototype i.e native shortcut
            if (shortcutKey.GetState() != ShortcutKey.ShortcutState.Ready) {
                // Any state other than Ready and NotFound, for example a shortcut that is not yet
                // published, gets this message.
                return Json(new ResponseObject {
                    success = false,
                    message = "Shortcut is not valid."
                });
            }

            // The same owner check as in GetHistory, but with a message instead of a bare failure.
            if (!shortcutKey.User.IsDebugAccount()) {
                var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                if (filesystemNode == null) {
                    return Json(new ResponseObject {
                        success = false,
                        message = "Shortcut is not valid."
                    });
                }
            }

            var shortcutPluginMappings = ShortcutPluginMapping.GetForShortcut(shortcutKey, session);

            var shortcutPluginMappingsJs = new List<ShortcutPluginMappingJs>();

            // Gives a fallback priority to mappings without a stored one, counting down from the
            // mapping count. Example: three mappings where the first and third lack a priority and
            // the second has 1 gives 3 to the first and 2 to the third.
            var serverPriority = shortcutPluginMappings.Count;
            foreach (var shortcutPluginMapping in shortcutPluginMappings) {
                // The meaning of page mappings depends on the mode. In insert-in-all-pages mode
                // they list excluded pages; otherwise they list the only included pages.
                // taggedPages therefore means exclusions in the first mode and inclusions in the
                // second.
                var mappingsToPages = shortcutPluginMapping.InsertInAllPages
                    ? PluginPageMapping.GetExcludedPagesForShortcutPluginMapping(shortcutPluginMapping, session)
                    : PluginPageMapping.GetIncludedPagesForShortcutPluginMapping(shortcutPluginMapping, session);

                // Keeps only page mappings whose page belongs to the shortcut's current target
                // prototype, so mappings to pages of other prototypes are not reported. Ids here
                // are the page info Id, not the package id.
                var taggedPages = mappingsToPages.Where(ppm => ppm.ProtoPackageInfo.PrototypeId == shortcutKey.TargetPrototype.Id).Select(ppm => new ShortcutPluginPageMappingJs {
                    Id = ppm.ProtoPackageInfo.Id,
                    PageName = ppm.ProtoPackageInfo.PageName,
                }).ToList();

                if (!shortcutPluginMapping.Priority.HasValue) {
                    // This sets the fallback value on the loaded mapping entity, and that value is
                    // what the response reports.
                    shortcutPluginMapping.Priority = serverPriority--;
                }

                shortcutPluginMappingsJs.Add(new ShortcutPluginMappingJs {
                    Id = shortcutPluginMapping.Id,
                    PluginName = shortcutPluginMapping.PluginName,
                    Location = shortcutPluginMapping.Plugin.Location,
                    LocationElementLabel = shortcutPluginMapping.Plugin.LocationElementLabel,
                    Content = shortcutPluginMapping.Plugin.Content,
                    Priority = shortcutPluginMapping.Priority,
                    InsertInAllPages = shortcutPluginMapping.InsertInAllPages,
                    taggedPages = taggedPages
                });
            }

            var allPagesInfo = new List<ShortcutPluginPageInfoJs>();
            // Lists every page of the current prototype by page info Id, the same id space as
            // taggedPages and the ids EditPluginPages accepts.
            var allPpis = PrototypePackageInfo.GetFromShortcutForCurrProto(shortcutKey, session);
            foreach (var ppi in allPpis) {
                allPagesInfo.Add(new ShortcutPluginPageInfoJs {
                    Id = ppi.Id,
                    PageName = ppi.PageName
                });
            }

            var shortcutPluginInfo = new ShortcutPluginInfo {
                ShortcutPluginMappings = shortcutPluginMappingsJs,
                AllPages = allPagesInfo,
            };

            return Json(new ResponseObject<ShortcutPluginInfo> {
                success = true,
                data = shortcutPluginInfo
            });
        }

        /// <summary>
        /// Creates a Plugin holding the location and content and a ShortcutPluginMapping linking it
        /// to this shortcut under a name and priority. Existing mappings are shifted to make room
        /// at the requested priority, and the new mapping's id is returned.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult AddPlugin(User currentUser, string shortcut, ShortcutKey shortcutKey, string pluginName, string pluginLocation, string elementLabel, string pluginContent, int pluginPriority) {
            if (!AxConfig.Current.EnablePlugins) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Action not supported."
                });
            }

            // Validation runs in a fixed order: shortcut, name, location, element label, content,
            // priority. Only the first failing check is reported.
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            if (string.IsNullOrEmpty(pluginName)) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please enter a plugin name."
                });
            }

            if (string.IsNullOrEmpty(pluginLocation)) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please select a plugin location."
                });
            }

            // Parsing ignores case. An unknown location name throws from Enum.Parse rather than
            // returning a message.
            var enumPluginLocation = (Plugin.PluginLocation)Enum.Parse(typeof(Plugin.PluginLocation), pluginLocation, true);

            // Only the Element location needs a label. For other locations the label is ignored
            // and not stored.
            if (enumPluginLocation == Plugin.PluginLocation.Element && string.IsNullOrEmpty(elementLabel)) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please provide an element label."
                });
            }

            if (string.IsNullOrEmpty(pluginContent)) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please provide the plugin content."
                });
            }

            // Priorities are 1-based; 0 and negatives are rejected here, while values that are too
            // large are clamped below.
            if (pluginPriority <= 0) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please provide a valid priority."
                });
            }

            var session = _DbSessionManager.Current();

            // fetch all existing mappings and update their priority
            var existingMappings = ShortcutPluginMapping.GetForShortcut(shortcutKey, session).OrderBy(spm => spm.Priority.GetValueOrDefault(10000)).ToList();

            // Existing mappings were sorted with missing priorities treated as 10000, so they sort
            // last. The requested slot is capped at one past the end. Example: three existing
            // mappings and a request of 7 gives 4, appending the new plugin.
            if (pluginPriority > existingMappings.Count + 1) {
                pluginPriority = existingMappings.Count + 1;
            }

            // start priority after 0
            var priority = 1;
            // Renumbers existing mappings from 1, skipping the requested slot. Example: A, B, C
            // with request 2 gives A=1, B=3, C=4, and the new mapping takes 2. A request of
            // count+1 leaves the existing ones at 1..n.
            foreach (var existingMapping in existingMappings) {
                if (priority == pluginPriority) {
                    priority++;
                }

                existingMapping.Priority = priority++;
            }

            // Content and location live on the Plugin, which several mappings can share. The
            // plugin is saved before the mapping that references it.
            var plugin = new Plugin();
            plugin.Location = enumPluginLocation;
            plugin.Content = pluginContent;
            if (enumPluginLocation == Plugin.PluginLocation.Element) {
                // Only the Element location stores a label, trimmed; for other locations it stays
                // unset.
                plugin.LocationElementLabel = elementLabel.Trim();
            }

            session.Save(plugin);

            var shortcutPluginMapping = new ShortcutPluginMapping();
            shortcutPluginMapping.ShortcutKey = shortcutKey;
            shortcutPluginMapping.PluginName = pluginName;
            shortcutPluginMapping.Plugin = plugin;
            shortcutPluginMapping.Priority = pluginPriority;
            // The new mapping starts in include-only mode with no page mappings; pages are
            // attached afterwards through EditPluginPages.
            shortcutPluginMapping.InsertInAllPages = false;

            session.Save(shortcutPluginMapping);

            var vars = new VarsJs();
            // The id is read after Save, which assigns it, and is returned as a string in the vars
            // bag.
            vars.Vars.Add("newShortcutPluginId", shortcutPluginMapping.Id.ToString());

            return Json(new ResponseObject<VarsJs> {
                success = true,
                data = vars
            });
        }

        /// <summary>
        /// Updates a mapping's name, priority, location, element label and content. An empty
        /// location or content keeps the stored value. When the Plugin is shared with other
        /// mappings, changes go into a new Plugin that only this mapping points to, so the other
        /// mappings keep the old one.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult EditPlugin(User currentUser, string shortcut, ShortcutKey shortcutKey, string pluginMappingId, string pluginName, string pluginLocation, string elementLabel, string pluginContent, int pluginPriority) {
            if (!AxConfig.Current.EnablePlugins) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Action not supported."
                });
            }

            // The name is required here too, even though the later update code also tests for it.
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            if (string.IsNullOrEmpty(pluginName)) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please enter a plugin name."
                });
            }

            var session = _DbSessionManager.Current();

            // fetch updated mapping and see if it belongs to current shortcut
            var updatedMapping = ShortcutPluginMapping.GetByGuid(Guid.Parse(pluginMappingId), session);
            // Rejects mappings that do not exist or belong to another shortcut. A malformed id
            // throws from Guid.Parse instead.
            if (updatedMapping == null || updatedMapping.ShortcutKey != shortcutKey) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Plugin Mapping is invalid."
                });
            }

            // Validates the location early and normalizes the label: trimmed for Element, null for
            // other locations. The later comparisons against the stored label use this normalized
            // value.
            if (!string.IsNullOrEmpty(pluginLocation)) {
                var requestedLocation = (Plugin.PluginLocation)Enum.Parse(typeof(Plugin.PluginLocation), pluginLocation, true);
                if (requestedLocation == Plugin.PluginLocation.Element && string.IsNullOrEmpty(elementLabel)) {
                    return Json(new ResponseObject {
                        success = false,
                        message = "Please provide an element label."
                    });
                }

                elementLabel = requestedLocation == Plugin.PluginLocation.Element ? elementLabel.Trim() : null;
            }

            // Priority is checked against the stored value. Even an unchanged priority must be
            // positive to pass.
            if (pluginPriority <= 0) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please enter a valid priority."
                });
            }

            // if the priority has changed, offset the other mappings to make space
            if (pluginPriority != updatedMapping.Priority) {
                // fetch all existing mappings and update their priority
                var existingMappings = ShortcutPluginMapping.GetForShortcut(shortcutKey, session).OrderBy(spm => spm.Priority.GetValueOrDefault(10000)).ToList();

                // The edited mapping is already in the list, so the largest valid slot is the
                // count itself. Example: four mappings and a request of 9 gives 4.
                if (pluginPriority > existingMappings.Count) {
                    pluginPriority = existingMappings.Count;
                }

                // The edited mapping takes its slot first and is skipped in the loop, so only the
                // other mappings are renumbered around it.
                updatedMapping.Priority = pluginPriority;

                // start priority after 0
                var priority = 1;
                // Example: A1, B2, C3, D4 with D moved to 2 gives A=1, then B hits the reserved
                // slot and becomes 3, then C becomes 4, so the order is A1, D2, B3, C4. A mapping
                // whose stored priority was null always counts as changed.
                foreach (var shortcutPluginMapping in existingMappings) {
                    if (shortcutPluginMapping != updatedMapping) {
                        if (priority == pluginPriority) {
                            priority++;
                        }

                        shortcutPluginMapping.Priority = priority++;
                    }
                }
            }
            // end code block to deal with possible priority change

            var pluginIsNotShared = ShortcutPluginMapping.GetByPlugin(updatedMapping.Plugin, session).Count == 1;
            // newPlugin is created only when the Plugin is shared and something about it changes;
            // otherwise edits go to the existing Plugin in place.
            Plugin newPlugin = null;

            if (!string.IsNullOrEmpty(pluginName)) {
                updatedMapping.PluginName = pluginName;
            }

            if (!string.IsNullOrEmpty(pluginLocation)) {
                var enumPluginLocation = (Plugin.PluginLocation)Enum.Parse(typeof(Plugin.PluginLocation), pluginLocation, true);
                // A location change moves the normalized label with it, so switching away from
                // Element stores a null label.
                if (enumPluginLocation != updatedMapping.Plugin.Location) {
                    if (pluginIsNotShared)
                    {
                        updatedMapping.Plugin.Location = enumPluginLocation;
                        updatedMapping.Plugin.LocationElementLabel = elementLabel;
                    }
                    else
                    {
                        // The copy keeps the old content, and content given in this request
                        // replaces it below.
                        newPlugin = new Plugin();
                        newPlugin.Location = enumPluginLocation;
                        newPlugin.LocationElementLabel = elementLabel;
                        newPlugin.Content = updatedMapping.Plugin.Content;
                    }
                }
                else if (elementLabel != updatedMapping.Plugin.LocationElementLabel) {
                    // Reached when the location is unchanged but the trimmed label differs from
                    // the stored one.
                    if (pluginIsNotShared)
                    {
                        updatedMapping.Plugin.LocationElementLabel = elementLabel;
                    }
                    else
                    {
                        newPlugin = new Plugin();
                        newPlugin.Location = updatedMapping.Plugin.Location;
                        newPlugin.LocationElementLabel = elementLabel;
                        newPlugin.Content = updatedMapping.Plugin.Content;
                    }
                }
            }

            // Content is applied last, so if the location branch already created a copy, the new
            // content goes into that same copy instead of a second Plugin.
            if (!string.IsNullOrEmpty(pluginContent)) {
                if (pluginIsNotShared) {
                    updatedMapping.Plugin.Content = pluginContent;
                } else {
                    // A shared plugin with only new content gets a copy that keeps the current
                    // location and label.
                    if (newPlugin == null) {
                        newPlugin = new Plugin();
                        newPlugin.Location = updatedMapping.Plugin.Location;
                        newPlugin.LocationElementLabel = updatedMapping.Plugin.LocationElementLabel;
                        newPlugin.Content = pluginContent;
                    } else {
                        newPlugin.Content = pluginContent;
                    }
                }
            }

            // The new Plugin is saved before the mapping is repointed. The old Plugin remains for
            // the mappings that still use it.
            if (newPlugin != null) {
                session.Save(newPlugin);
                updatedMapping.Plugin = newPlugin;
            }

            // Stamps the shortcut's advanced-settings modified time. Plugin and SEO changes set
            // this; redirect changes do not.
            shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

            return Json(new ResponseObject {
                success = true
            });
        }

        /// <summary>
        /// Switches a mapping between include-only and insert-in-all-pages modes and makes the page
        /// list for the active mode match the ids sent by the client. pagesToInclude is used in
        /// include mode and pagesToExclude in all-pages mode; the other list is ignored.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult EditPluginPages(User currentUser, string shortcut, ShortcutKey shortcutKey, string pluginMappingId, bool insertAllPages, List<string> pagesToInclude, List<string> pagesToExclude) {
            if (!AxConfig.Current.EnablePlugins) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Action not supported."
                });
            }

            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // fetch updated mapping and see if it belongs to current shortcut
            var updatedMapping = ShortcutPluginMapping.GetByGuid(Guid.Parse(pluginMappingId), session);
            if (updatedMapping == null || updatedMapping.ShortcutKey != shortcutKey) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Plugin Mapping is invalid."
                });
            }

            // Both lists are loaded before anything changes, so the delete and retain steps below
            // work on the state as it was at the start of the request.
            var insertedPages = PluginPageMapping.GetIncludedPagesForShortcutPluginMapping(updatedMapping, session);
            var excludedPages = PluginPageMapping.GetExcludedPagesForShortcutPluginMapping(updatedMapping, session);

            // Model binding leaves a list null when nothing is posted; treating it as empty means
            // every retained mapping of the active kind is removed.
            if (pagesToInclude == null) {
                pagesToInclude = new List<string>();
            }

            if (pagesToExclude == null) {
                pagesToExclude = new List<string>();
            }

            updatedMapping.InsertInAllPages = insertAllPages;

            // Page mappings of the inactive kind are deleted. Entering all-pages mode drops
            // inclusions, and leaving it drops exclusions, so the mapping never keeps both kinds.
            if (insertAllPages) {
                foreach (var insertedPage in insertedPages) {
                    session.Delete(insertedPage);
                }
            }
            else {
                foreach (var excludedPage in excludedPages) {
                    session.Delete(excludedPage);
                }
            }

            // Sends the pending deletes to the database before any new page mapping is saved.
            session.Flush();
            // Retained mappings are those of the active kind, identified by page info Id; the
            // client's ids must be in the same id space.
            var pageMappingsToRetain = (insertAllPages ? excludedPages : insertedPages).Select(mapping => mapping.ProtoPackageInfo.Id).ToList();
            var pageGuidsInUi = (insertAllPages ? pagesToExclude : pagesToInclude).Select(Guid.Parse).ToList();
            // Set difference decides the inserts. Example: retained {P1, P2} and UI {P2, P3} gives
            // P3 to add, and then P1 is deleted below.
            var pgsToAdd = pageGuidsInUi.Except(pageMappingsToRetain).ToList();

            // save inserted page mappings
            foreach (var pageGuidToAdd in pgsToAdd) {
                var ppi = PrototypePackageInfo.GetFromGuid(pageGuidToAdd, session);
                // Unknown page ids, and pages of another shortcut, are skipped silently rather
                // than failing the request.
                if (ppi != null && ppi.ShortcutKey == shortcutKey) {
                    var pageMapping = new PluginPageMapping();
                    // The Exclude flag follows the mode, so in all-pages mode the new rows are
                    // exclusions.
                    pageMapping.Exclude = insertAllPages;
                    pageMapping.ProtoPackageInfo = ppi;
                    pageMapping.ShortcutPluginMapping = updatedMapping;

                    session.Save(pageMapping);
                }
            }

            // delete excluded page mappings
            var pageMappingsToDelete = pageMappingsToRetain.Except(pageGuidsInUi).ToList();
            // Deletes retained mappings whose page is no longer in the posted list.
            foreach (var pageToRemove in pageMappingsToDelete) {
                var pageMapping = (insertAllPages ? excludedPages : insertedPages)
                    .SingleOrDefault(ppm => ppm.ProtoPackageInfo.Id == pageToRemove);

                // Page mappings are matched by page id; SingleOrDefault throws if one mapping
                // holds the same page twice.
                if (pageMapping != null)
                {
                    session.Delete(pageMapping);
                }
            }

            shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

            return Json(new ResponseObject {
                success = true
            });
        }

        /// <summary>
        /// Removes a mapping together with all its page mappings, deletes its Plugin only if no
        /// other mapping uses it, and renumbers the remaining mappings.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult DeletePlugin(User currentUser, string shortcut, ShortcutKey shortcutKey, string pluginMappingId) {
            if (!AxConfig.Current.EnablePlugins) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Action not supported."
                });
            }

            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // fetch updated mapping and see if it belongs to current shortcut
            var deletedMapping = ShortcutPluginMapping.GetByGuid(Guid.Parse(pluginMappingId), session);
            if (deletedMapping == null || deletedMapping.ShortcutKey != shortcutKey) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Plugin Mapping is invalid."
                });
            }

            // Sharing is checked before the mapping is deleted, so a count of 1 means this mapping
            // is the Plugin's only user.
            var pluginIsNotShared = ShortcutPluginMapping.GetByPlugin(deletedMapping.Plugin, session).Count == 1;
            Plugin pluginToDelete = pluginIsNotShared ? deletedMapping.Plugin : null;

            // Both inclusions and exclusions are gathered, whatever the current mode, so no page
            // mapping is left pointing at the deleted mapping.
            var pageMappings = PluginPageMapping.GetIncludedPagesForShortcutPluginMapping(deletedMapping, session, true)
                .Concat(PluginPageMapping.GetExcludedPagesForShortcutPluginMapping(deletedMapping, session, true));
            
            foreach (var pageMapping in pageMappings) {
                session.Delete(pageMapping);
            }

            // Page mappings are deleted first, then the mapping, then the Plugin, following the
            // order of their references.
            session.Delete(deletedMapping);

            if (pluginToDelete != null) {
                session.Delete(pluginToDelete);
            }

            // validate mapping priorities
            var priorityOrderedMappings = ShortcutPluginMapping.GetForShortcut(shortcutKey, session).OrderBy(spm => spm.Priority.GetValueOrDefault(10000));
            // Renumbers what remains from 1 in current priority order, with missing priorities
            // last. Example: 1, 2, 3, 4 after deleting 2 becomes 1, 2, 3.
            var priority = 1;
            foreach (var spm in priorityOrderedMappings) {
                spm.Priority = priority++;
            }

            shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

            return Json(new ResponseObject {
                success = true
            });
        }
        #endregion

        #region Redirects
        /// <summary>
        /// Lists the shortcut's redirects for display. It requires a Ready shortcut and, for
        /// accounts other than debug accounts, a filesystem node that targets the shortcut.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public ActionResult GetRedirects(string shortcut, ShortcutKey shortcutKey) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // must be published prototype i.e native shortcut
            if (shortcutKey.GetState() != ShortcutKey.ShortcutState.Ready) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Shortcut is not valid."
                });
            }

            if (!shortcutKey.User.IsDebugAccount()) {
                var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                if (filesystemNode == null) {
                    return Json(new ResponseObject {
                        success = false,
                        message = "Shortcut is not valid."
                    });
                }
            }

            var redirects = ValdeRo.Model.NH.Redirect.GetRedirectsForShortcut(shortcutKey, session);

            var redirectsJs = new List<RedirectJs>();
            foreach (var redirect in redirects) {
                // Marks each loaded redirect read-only in the session, so NHibernate does not
                // dirty-check it or write it on flush.
                session.SetReadOnly(redirect, true);
                redirectsJs.Add(new RedirectJs {
                    Id = redirect.Id,
                    Type = (int)redirect.Type,
                    From = redirect.From,
                    To = redirect.To
                });
            }

            // The list is wrapped in an Items object rather than returned as a bare array.
            var redirectsJs2 = new ListJs<RedirectJs> {
                Items = redirectsJs
            };

            var response = new ResponseObject<ListJs<RedirectJs>> {
                success = true,
                data = redirectsJs2
            };

            return Json(response);
        }

        /// <summary>
        /// Validates the source path, then the target path. The target rules depend on whether the
        /// source ends in the '*' wildcard. Returns the first error message, or null when both are
        /// valid.
        /// </summary>
        static string CheckPaths(string fromPath, string toPath, RedirectType redirectType) {
            var fromPathError = CheckFromPath(fromPath);
            if (fromPathError != null) {
                return fromPathError;
            }

            var fromWildcard = fromPath.EndsWith('*');
            var toPathError = CheckToPath(toPath, redirectType, fromWildcard);
            return toPathError;
        }

        /// <summary>
        /// Callers pass a trimmed, lowercased path without a leading slash; a leading slash fails
        /// the pattern.
        /// </summary>
        static string CheckFromPath(string fromPath) {
            if (string.IsNullOrEmpty(fromPath)) {
                return "'Incoming URL' path cannot be empty.";
            }

            var fromPathLower = fromPath.ToLowerInvariant();
            // Paths used by prototype login and caching and the content and scripts folders are
            // refused as redirect sources, whether matched exactly or as a folder prefix.
            if (fromPathLower.StartsWith("prototype/login/") ||
                fromPathLower.StartsWith("prototype/dologin") ||
                fromPathLower.StartsWith("prototype/cacheprototype") ||
                fromPathLower == "content" || fromPathLower.StartsWith("content/") ||
                fromPathLower == "scripts" || fromPathLower.StartsWith("scripts/")) {
                return "'Incoming URL' path contains a reserved url.";
            }

            if (fromPath == "*" || !Regex.IsMatch(fromPath.ToLowerInvariant(), "^(([a-z0-9]-|[a-z0-9_])*[a-z0-9_]+/)*(((([a-z0-9_]-|[a-z0-9_])*[a-z0-9_]+)(\\.[a-z]+)?)|\\*)$")) {
                return "'Incoming URL' path is invalid.";
            }
            return null;
        }

        /// <summary>
        /// Checks the target path for one redirect type. Absolute URLs have their domain checked
        /// and stripped, leaving only the path part for the shared pattern checks that follow.
        /// </summary>
        static string CheckToPath(string toPath, RedirectType redirectType, bool fromWildcard) {
            if (string.IsNullOrEmpty(toPath)) {
                return "'Redirect To' path cannot be empty.";
            }

            // Validation works on a lowercased local copy; callers store their own trimmed string,
            // so the saved target keeps its case.
            toPath = toPath.ToLowerInvariant();

            // Keeps the full lowercased target before the domain is stripped, for the proxy
            // trailing-slash rules at the end.
            var toPathOriginal = toPath;

            var toPathAbsolute = false;
            // Content mappings must be relative and proxies must be absolute, while HTTP redirects
            // accept both forms.
            if (toPath.StartsWith("http://") || toPath.StartsWith("https://")) {
                toPathAbsolute = true;
                if (redirectType == RedirectType.ContentMapping) {
                    return "'Redirect To' path cannot be absolute for content mappings.";
                }

                if (toPath.Count(c => c == '/') >= 3) {
                    var endOfDomainIndex = toPath.IndexOf('/', 8);
                    var domainPath = toPath.Substring(0, endOfDomainIndex);

                    // Host labels are letters and digits with inner hyphens, joined by dots; ports
                    // and credentials do not match.
                    if (!Regex.IsMatch(domainPath, @"^http(s)?://(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$")) {
                        return "'Redirect To' path domain is invalid.";
                    }

                    toPath = toPath.Substring(endOfDomainIndex + 1);
                }
                else {
                    // With no path, the whole string must be a bare domain. An HTTP redirect is
                    // accepted at once; other types continue with an empty path.
                    if (!Regex.IsMatch(toPath, @"^http(s)?://(([a-zA-Z0-9]|[a-zA-Z0-9][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z0-9]|[A-Za-z0-9][A-Za-z0-9\-]*[A-Za-z0-9])$")) {
                        return "'Redirect To' path domain is invalid.";
                    }

                    if (redirectType == RedirectType.HttpRedirect) {
                        return null;
                    }

                    toPath = "";
                }
            }
            else {
                if (redirectType == RedirectType.Proxy) {
                    return "'Redirect To' path must be absolute for proxy mappings.";
                }
            }

            // HTTP redirects drop the query and fragment for the checks below, and other types
            // reject them. Only the local copy is cut; the stored target keeps them.
            if (toPath.Contains("#") || toPath.Contains('?')) {
                if (redirectType == RedirectType.HttpRedirect) {
                    toPath = toPath.Split('#', '?')[0];
                }
                else {
                    return "'Redirect To' path is invalid.";
                }
            }

            if (redirectType == RedirectType.ContentMapping) {
                // Uses the same pattern as incoming paths, and a bare "*" is refused, so the
                // target must be a file path or a subfolder wildcard.
                if (!Regex.IsMatch(toPath, "^(([a-z0-9]-|[a-z0-9_])*[a-z0-9_]+/)*(((([a-z0-9_]-|[a-z0-9_])*[a-z0-9_]+)(\\.[a-z]+)?)|\\*)$") || toPath == "*") {
                    return "Content Mapping 'Redirect To' path is invalid. Must either be a subfolder wildcard or a file path.";
                }
            }

            // Proxy paths allow no wildcard but may be empty or end in '/'. Example: "api/" passes
            // with an empty final segment.
            if (redirectType == RedirectType.Proxy && !Regex.IsMatch(toPath, "^(([a-z0-9]-|[a-z0-9_])*[a-z0-9_]+/)*((([a-z0-9_]-|[a-z0-9_])*[a-z0-9_]+)(\\.[a-z]+)?)?$")) {
                return "'Redirect To' path is invalid.";
            }

            if (redirectType == RedirectType.HttpRedirect) {
                if (!Regex.IsMatch(toPath, "^(([a-z0-9]-|[a-z0-9_])*[a-z0-9_]+/)*(((([a-z0-9_]-|[a-z0-9_])*[a-z0-9_]+)(\\.[a-z]+)?)|\\*)?$") || (toPath == "*" && !toPathAbsolute)) {
                    return "'Redirect To' path is invalid.";
                }
            }

            if (redirectType == RedirectType.Proxy) {
                if (fromWildcard && !toPathOriginal.EndsWith("/")) {
                    return "Proxy 'Redirect To' path must end with '/' if 'Incoming URL' ends with wildcard.";
                }
                if (!fromWildcard && toPathOriginal.EndsWith("/")) {
                    return "Proxy 'Redirect To' path can't end with '/' if 'Incoming URL' does not end with wildcard.";
                }
            }
            else if (redirectType == RedirectType.ContentMapping) {
                // A wildcard target needs a wildcard source.
                if (!fromWildcard && toPath.EndsWith("*")) {
                    return "Content Mapping 'Redirect To' path cannot be wildcard if 'Incoming URL' isn't a wildcard path.";
                }
            }
            else if (redirectType == RedirectType.HttpRedirect) {
                if (!fromWildcard && toPath.EndsWith("*")) {
                    return "Redirect 'To' path cannot be wildcard if 'Incoming URL' isn't a wildcard path.";
                }
            }

            return null;
        }

        /// <summary>
        /// Creates an HTTP redirect; this endpoint creates no other redirect type. The source path
        /// is stored trimmed and lowercased, and the target only trimmed.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult AddRedirect(string shortcut, ShortcutKey shortcutKey, string fromPath, string toPath) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            // Null inputs become empty strings, so validation reports "cannot be empty" instead of
            // throwing.
            if (fromPath == null) {
                fromPath = string.Empty;
            }

            if (toPath == null) {
                toPath = string.Empty;
            }

            fromPath = fromPath.Trim().ToLowerInvariant();
            toPath = toPath.Trim();

            var pathError = CheckPaths(fromPath, toPath, RedirectType.HttpRedirect);
            if (!string.IsNullOrEmpty(pathError)) {
                return Json(new ResponseObject {
                    success = false,
                    message = pathError
                });
            }

            var session = _DbSessionManager.Current();

            // Refuses a second redirect for the same source path on this shortcut.
            if (ValdeRo.Model.NH.Redirect.GetReadOnlyRedirectForPath(shortcutKey, fromPath, session) != null) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Redirect already exists for this path."
                });
            }

            var redirect = new Redirect();
            redirect.Shortcut = shortcutKey;
            redirect.From = fromPath;
            redirect.To = toPath;
            redirect.Type = RedirectType.HttpRedirect;

            // Save assigns the Id that is returned in the response object.
            session.Save(redirect);

            var redirectJs = new RedirectJs {
                Id = redirect.Id,
                Type = (int)redirect.Type,
                From = redirect.From,
                To = redirect.To
            };

            return Json(new ResponseObject<RedirectJs> {
                success = true,
                data = redirectJs
            });
        }

        /// <summary>
        /// Updates a redirect's source and target under the rules of its stored type. Checks run
        /// only when a value actually changed.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult EditRedirect(User currentUser, string shortcut, ShortcutKey shortcutKey, string redirectId, string fromPath, string toPath) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // A malformed id throws from Guid.Parse; an unknown id or one owned by another
            // shortcut returns "Redirect is null."
            var redirect = ValdeRo.Model.NH.Redirect.GetRedirectByGuid(Guid.Parse(redirectId), session);
            if (redirect == null || redirect.Shortcut != shortcutKey) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Redirect is null."
                });
            }

            if (fromPath == null) {
                fromPath = string.Empty;
            }

            if (toPath == null) {
                toPath = string.Empty;
            }

            fromPath = fromPath.Trim().ToLowerInvariant();
            toPath = toPath.Trim();

            // Change detection ignores case. Example: changing only "Docs" to "docs" in the target
            // skips validation and stores the new casing.
            var pathHasChanged = fromPath.ToLowerInvariant() != redirect.From.ToLowerInvariant();
            var toPathHasChanged = toPath.ToLowerInvariant() != redirect.To.ToLowerInvariant();

            if (pathHasChanged || toPathHasChanged)
            {
                // The existing type is used, so proxy and content-mapping redirects are held to
                // their own rules here, unlike AddRedirect.
                var pathError = CheckPaths(fromPath, toPath, redirect.Type);
                if (!string.IsNullOrEmpty(pathError)) {
                    return Json(new ResponseObject {
                        success = false,
                        message = pathError
                    });
                }
                // The duplicate check runs only when the source changed, so an unchanged source
                // does not collide with the redirect itself.
                if (pathHasChanged && (ValdeRo.Model.NH.Redirect.GetReadOnlyRedirectForPath(redirect.Shortcut, fromPath, session) != null)) {
                    return Json(new ResponseObject {
                        success = false,
                        message = "Redirect already exists for this path."
                    });
                }
            }

            // The values are set on the tracked entity and written when the session flushes.
            redirect.From = fromPath;
            redirect.To = toPath;


            var redirectJs = new RedirectJs {
                Id = redirect.Id,
                Type = (int)redirect.Type,
                From = redirect.From,
                To = redirect.To
            };

            return Json(new ResponseObject<RedirectJs> {
                success = true,
                data = redirectJs
            });
        }

        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult DeleteRedirect(User currentUser, string shortcut, ShortcutKey shortcutKey, string redirectId) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            var redirect = ValdeRo.Model.NH.Redirect.GetRedirectByGuid(Guid.Parse(redirectId), session);
            if (redirect == null || redirect.Shortcut != shortcutKey) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Redirect is null."
                });
            }

            // Only the redirect row is removed; no shortcut modified time is stamped.
            session.Delete(redirect);

            return Json(new ResponseObject {
                success = true
            });
        }
        #endregion

        #region SEO
        /// <summary>
        /// Gets the page-level SEO meta data for the current prototype of the shortcut.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public ActionResult GetSeoInfo(User currentUser, string shortcut, ShortcutKey shortcutKey) {
            // The same gate as GetRedirects: not found fails bare, while a shortcut that is not
            // Ready or fails the owner check fails with a message.
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // must be published prototype i.e native shortcut
            if (shortcutKey.GetState() != ShortcutKey.ShortcutState.Ready) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Shortcut is not valid."
                });
            }

            if (!shortcutKey.User.IsDebugAccount()) {
                var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                if (filesystemNode == null) {
                    return Json(new ResponseObject {
                        success = false,
                        message = "Shortcut is not valid."
                    });
                }
            }

            var seoInfos = new List<SeoJs>();
            // One entry per page of the current prototype, in the order the query returns them.
            var allPpis = PrototypePackageInfo.GetFromShortcutForCurrProto(shortcutKey, session);
            foreach (var ppi in allPpis) {
                // Id here is the package id, which EditSeoInfo, SetRootPage and Set404Page expect,
                // unlike the plugin endpoints, which use the page info Id.
                seoInfos.Add(new SeoJs {
                    Id = ppi.PackageId,
                    FileName = ppi.FileName,
                    PageName = ppi.PageName,
                    PageTitle = ppi.PageTitle,
                    PrettyUrl = ppi.PrettyUrl,
                    MetaDescription = ppi.MetaDescription
                });
            }

            var seoInfos2 = new ListJs<SeoJs> {
                Items = seoInfos
            };

            var response = new ResponseObject<ListJs<SeoJs>> {
                success = true,
                data = seoInfos2
            };

            return Json(response);
        }

        /// <summary>
        /// Null and empty values pass. Any other value fails if it contains '&lt;' or '&gt;';
        /// lowercasing does not affect the test.
        /// </summary>
        static string VerifyTitleMetaDescription(string toCheck) {
            if (toCheck == null) {
                return null;
            }
            
            if (toCheck.Length > 0 && !Regex.IsMatch(toCheck.ToLowerInvariant(), "^[^<>]*$")) {
                return "Invalid character.";
            }

            return null;
        }

        /// <summary>
        /// Null means the URL is being cleared and is accepted. Otherwise the URL is checked
        /// against reserved paths, the pattern, and pages of the current prototype outside this
        /// request.
        /// </summary>
        static string VerifyPrettyUrl(string url, IEnumerable<Guid> pageInfoGuids, ShortcutKey shortcutKey, IEnumerable<PrototypePackageInfo> allPpis) {
            if (url == null) {
                return null;
            }

            var urlLower = url.ToLowerInvariant();
            // Similar to the incoming-path reserved list for redirects, but without the prototype
            // cache path.
            if (urlLower.StartsWith("prototype/login/") ||
                urlLower.StartsWith("prototype/dologin") ||
                urlLower == "content" || urlLower.StartsWith("content/") ||
                urlLower == "scripts" || urlLower.StartsWith("scripts/")) {
                return "Pretty URL contains a reserved path.";
            }

            // Segments are lowercase letters, digits and underscores with single hyphens between
            // characters, joined by '/'. There is no extension, wildcard or edge slash. Example:
            // "about-us/team" passes, "about--us" and "page.html" fail.
            if (url.Length > 0 && !Regex.IsMatch(url.ToLowerInvariant(), "^(([a-z0-9_]-|[a-z0-9_])*[a-z0-9_]/)*(([a-z0-9_]-|[a-z0-9_])*[a-z0-9_])$")) {
                return "Pretty URL is invalid.";
            }

            // Pages in this request are skipped, because their URLs may move within the same
            // batch; clashes among them are caught later by the duplicate check.
            if (allPpis.Count(ppi => ppi.PrettyUrl != null && ppi.PrettyUrl.ToLowerInvariant() == url.ToLowerInvariant() && ppi.PrototypeId == shortcutKey.TargetPrototype.Id && !pageInfoGuids.Contains(ppi.PackageId)) > 0) {
                return "This Pretty URL is already in use.";
            }

            return null;
        }

        /// <summary>
        /// Saves title, pretty URL and meta description for one or more pages given as parallel
        /// arrays indexed together. Every entry is validated before any page changes, so one error
        /// leaves all pages untouched.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult EditSeoInfo(User currentUser, string shortcut, ShortcutKey shortcutKey, string[] pageInfoIds, string[] pageInfoTitles, string[] pageInfoUrls, string[] pageInfoDescriptions) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            // Mismatched lengths mean the arrays cannot be paired by index.
            if (pageInfoIds.Length != pageInfoTitles.Length || pageInfoTitles.Length != pageInfoUrls.Length || pageInfoUrls.Length != pageInfoDescriptions.Length) {
                return Json(new ResponseObject {
                    success = false,
                    message = "The input is invalid. Please reload the page and retry."
                });
            }

            var session = _DbSessionManager.Current();

            // collect all page info guids to check for unique pretty urls
            var pageInfoGuids = new Guid[pageInfoIds.Length];
            // Parsed ids are package ids; a malformed id throws from Guid.Parse.
            for (int i = 0; i < pageInfoIds.Length; i++) {
                pageInfoGuids[i] = Guid.Parse(pageInfoIds[i]);
            }
            // Filled in the validation loop and reused by the update loop, so both loops see the
            // same entities.
            var protoPkgInfos = new PrototypePackageInfo[pageInfoIds.Length];

            // clean up url to be stored and validate
            for (int i = 0; i < pageInfoUrls.Length; i++) {
                // Trims the URL, turns blanks into null (clear), and strips one leading and one
                // trailing slash. Example: " /about/ " becomes "about", while "//x" becomes "/x"
                // and then fails the pattern.
                var cleanedItem = pageInfoUrls[i]?.Trim();
                if (string.IsNullOrEmpty(cleanedItem)) {
                    pageInfoUrls[i] = null;
                }
                else {
                    if (cleanedItem.StartsWith("/")) {
                        cleanedItem = cleanedItem.Substring(1);
                    }
                    if (cleanedItem.EndsWith("/")) {
                        cleanedItem = cleanedItem.Substring(0, cleanedItem.Length - 1);
                    }
                    pageInfoUrls[i] = cleanedItem;
                }
            }

            var allPpis = PrototypePackageInfo.GetFromShortcutForCurrProto(shortcutKey, session).ToList();
            for (int i = 0; i < pageInfoIds.Length; i++) {
                // Matches by package id among pages of the current prototype; an unknown id stops
                // the whole request.
                protoPkgInfos[i] = allPpis.SingleOrDefault(ppi => ppi.PackageId == pageInfoGuids[i]);
                if (protoPkgInfos[i] == null) {
                    return Json(new ResponseObject {
                        success = false,
                        message = $"Package Info for page id {pageInfoIds[i]} doesn't exist."
                    });
                }

                var titleError = VerifyTitleMetaDescription(pageInfoTitles[i]);
                if (titleError != null) {
                    // The message wraps the rejected value in quotes. Example: Error with page
                    // title: '<b>': Invalid character.
                    return Json(new ResponseObject {
                        success = false,
                        message = $"Error with page title: '{pageInfoTitles[i]}{"': "}{titleError}"
                    });
                }

                var urlError = VerifyPrettyUrl(pageInfoUrls[i], pageInfoGuids, shortcutKey, allPpis);
                if (urlError != null) {
                    return Json(new ResponseObject {
                        success = false,
                        message = $"Error with pretty url: '{pageInfoUrls[i]}{"': "}{urlError}"
                    });
                }

                var descriptionError = VerifyTitleMetaDescription(pageInfoDescriptions[i]);
                if (descriptionError != null) {
                    return Json(new ResponseObject {
                        success = false,
                        message = $"Error with meta description: '{pageInfoDescriptions[i]}{"': "}{descriptionError}"
                    });
                }
            }

            // Catches the same URL given to two pages in one request, grouping by exact string;
            // nulls are ignored, so several pages may clear their URLs at once.
            var duplicatedUrls = pageInfoUrls.Where(s => s != null).GroupBy(s => s).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (duplicatedUrls.Any()) {
                return Json(new ResponseObject {
                    success = false,
                    message = $"Error: Pretty url '{duplicatedUrls[0]}{"' used more than once."}"
                });
            }

            for (int i = 0; i < pageInfoIds.Length; i++) {
                // Blank titles are stored as null, others trimmed.
                protoPkgInfos[i].PageTitle = string.IsNullOrEmpty(pageInfoTitles[i]?.Trim()) ? null : pageInfoTitles[i]?.Trim();

                // only update pretty url for regular pages, not system ones like 404 page
                if (protoPkgInfos[i].PrettyUrl == null || (protoPkgInfos[i].PrettyUrl.Length > 0 && protoPkgInfos[i].PrettyUrl != NotFoundPagePrettyUrl))
                {
                    // clear up any page already claiming this unique url
                    var pageInfoUrl = pageInfoUrls[i];
                    // Reached only for pages whose current PrettyUrl is null or a regular
                    // non-empty value. The root page (empty marker) and the not-found page keep
                    // their markers whatever URL is sent.
                    if (pageInfoUrl != null)
                    {
                        pageInfoUrl = pageInfoUrl.ToLowerInvariant();
                        // Takes the URL away from any other page holding it. Example: swapping
                        // A="x" and B="y" first clears B when A takes "y", then B takes "x", which
                        // A no longer holds.
                        var reservedPpis = allPpis.Where(ppi => ppi.PrettyUrl != null && ppi.PrettyUrl.ToLowerInvariant() == pageInfoUrl && ppi.Id != protoPkgInfos[i].Id).ToList();
                        foreach (var ppi in reservedPpis)
                        {
                            ppi.PrettyUrl = null;
                        }
                    }

                    // Stored lowercased; null clears the page's URL.
                    protoPkgInfos[i].PrettyUrl = pageInfoUrl;
                }
                protoPkgInfos[i].MetaDescription = string.IsNullOrEmpty(pageInfoDescriptions[i]?.Trim()) ? null : pageInfoDescriptions[i]?.Trim();
            }

            shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

            // return data object for inline editing
            if (pageInfoIds.Length == 1) {
                // A single-page edit returns the updated row for inline display, while batches
                // return only success.
                return Json(new ResponseObject<SeoJs> {
                    success = true,
                    data = new SeoJs {
                        Id = protoPkgInfos[0].PackageId,
                        FileName = protoPkgInfos[0].FileName,
                        PageName = protoPkgInfos[0].PageName,
                        PageTitle = protoPkgInfos[0].PageTitle,
                        PrettyUrl = protoPkgInfos[0].PrettyUrl,
                        MetaDescription = protoPkgInfos[0].MetaDescription
                    }
                });
            }

            return Json(new ResponseObject {
                success = true
            });
        }

        /// <summary>
        /// Makes one page the site root by setting its PrettyUrl to the empty marker and clearing
        /// that marker from any other page; clearRoot removes the root entirely.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult SetRootPage(User currentUser, string shortcut, ShortcutKey shortcutKey, string rootPage, bool clearRoot = false) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // The empty string is the root marker, so this finds every page currently marked as
            // root.
            var existingRoots = PrototypePackageInfo.GetFromPrettyUrlAndShortcut("", shortcutKey, session).ToList();

            // Clearing sets the old root pages' URLs to null rather than restoring any earlier
            // URL.
            if (clearRoot) {
                foreach (var existingRoot in existingRoots) {
                    existingRoot.PrettyUrl = null;
                }

                shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

                return Json(new ResponseObject {
                    success = true
                });
            }

            if (rootPage == null) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please select a page."
                });
            }

            // rootPage is a package id; the page must belong to this shortcut.
            var protoPkgInfo = PrototypePackageInfo.GetFromPackageAndShortcut(Guid.Parse(rootPage), shortcutKey, session);
            if (protoPkgInfo == null) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Package Info doesn't exist."
                });
            }

            // No-op when the chosen page is already the only root. With two roots, both are
            // cleared and the chosen one is set again.
            if (protoPkgInfo.PrettyUrl == "" && existingRoots.Count == 1) {
                return Json(new ResponseObject {
                    success = true
                });
            }

            // Any page, including one holding the not-found marker, loses that value when it
            // becomes root.
            foreach (var existingRoot in existingRoots) {
                existingRoot.PrettyUrl = null;
            }

            protoPkgInfo.PrettyUrl = "";

            shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

            return Json(new ResponseObject {
                success = true
            });
        }

        /// <summary>
        /// Marks one page as the not-found page using the marker constant, with the same clear,
        /// no-op and replace steps as SetRootPage.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPostAttribute]
        [Authentication(AuthenticationRole.User)]
        public ActionResult Set404Page(User currentUser, string shortcut, ShortcutKey shortcutKey, string notFoundPage, bool clear404 = false) {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound) {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();

            // Finds every page currently holding the not-found marker.
            var existing404s = PrototypePackageInfo.GetFromPrettyUrlAndShortcut(NotFoundPagePrettyUrl, shortcutKey, session).ToList();

            if (clear404) {
                foreach (var existing404 in existing404s) {
                    existing404.PrettyUrl = null;
                }

                shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

                return Json(new ResponseObject {
                    success = true
                });
            }

            if (notFoundPage == null) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Please select a page."
                });
            }

            // notFoundPage is a package id scoped to this shortcut.
            var i404ProtoPkgInfo = PrototypePackageInfo.GetFromPackageAndShortcut(Guid.Parse(notFoundPage), shortcutKey, session);
            if (i404ProtoPkgInfo == null) {
                return Json(new ResponseObject {
                    success = false,
                    message = "Package Info doesn't exist."
                });
            }

            // Already the sole not-found page means nothing changes and success is returned.
            if (i404ProtoPkgInfo.PrettyUrl == NotFoundPagePrettyUrl && existing404s.Count == 1) {
                return Json(new ResponseObject {
                    success = true
                });
            }

            // Clears every holder first, so exactly one page carries the marker afterwards.
            foreach (var existing404 in existing404s) {
                existing404.PrettyUrl = null;
            }

            i404ProtoPkgInfo.PrettyUrl = NotFoundPagePrettyUrl;

            shortcutKey.AdvancedModifiedOn = DateTime.UtcNow;

            return Json(new ResponseObject {
                success = true
            });
        }
        #endregion

        /// <summary>
        /// Sets whether the shortcut allows on-demand use and commits at once, so a failure later
        /// in the request cannot roll the flag back.
        /// </summary>
        [PrototypeLoad]
        [LicenseCheck]
        [IsJson]
        [HttpPost]
        [Authentication(AuthenticationRole.User)]
        public ActionResult AllowOndemand(User currentUser, string shortcut, ShortcutKey shortcutKey, bool allow)
        {
            if (shortcutKey == null || shortcutKey.GetState() == ShortcutKey.ShortcutState.NotFound)
            {
                return Json(ResponseObject.Fail);
            }

            // The flag is set on the tracked entity, and the commit below writes it.
            shortcutKey.AllowOndemand = allow;
            // save shortcut and commit transaction
            var session = _DbSessionManager.Current();
            // Commits the transaction already open on the session, which flushes this and any
            // other pending changes.
            session.GetCurrentTransaction().Commit();
            // start a new transaction otherwise the controller cannot commit the transaction at the end of it.
            session.BeginTransaction();
            // Returns success only after the commit has completed without throwing.
            return Json(ResponseObject.Success);
        }
    }
}
