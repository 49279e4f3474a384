/*
 * Duplicates prototypes and handles two small prototype actions. CloneShortcutHelper copies a
 * Ready, non-team shortcut, and the copy points at the source's existing generated prototype.
 * CloneFromRevision instead zips one revision of a team project and generates a new standalone
 * prototype or library from it. Both create a shortcut key and a filesystem node, copy settings,
 * plugin mappings, package infos and redirects, then record a feed item, queue a publish
 * notification and index the node. SetFeedback toggles feedback on a shortcut, and ReportPrototype
 * emails a report to a configured address. Database work runs through the per-request session from
 * _DbSessionManager.Current(), and entity property changes are made without an explicit save call
 * here.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Threading.Tasks;
using Quaratia.Cloud.Mailer.Templates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text.RegularExpressions;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Authentication;
using ValdeRo.Utility;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using zalledor.Models;
using zalledor.Extensions;
using Quaratia.Atlassian.Connect;
using zalledor.Security;
using Microsoft.AspNetCore.Http.Extensions;
using ValdeRo.Model;
using ValdeRo.Shared.Models;
using Quaratia.Cloud.Shared.Utils;
using System.Collections;
using System.IO;


namespace zalledor.Controllers;

public partial class PrototypeController : JsonpController
{
    /// <summary>
    /// Runs its guard checks in a fixed order and returns the first failure as a JSON message with
    /// success false: missing or deleted key, team project, state other than Ready, then no
    /// filesystem entry. When cloneTo is null, the copy goes into the folder that holds the source.
    /// On success it returns the new shortcut, name and type.
    /// </summary>
    private async Task<ActionResult> CloneShortcutHelper(User currentUser, SsoResponse ssoResponse, ShortcutKey shortcutKey, FilesystemNode cloneTo = null)
    {
        var session = _DbSessionManager.Current();
        if (shortcutKey == null || shortcutKey.DeletedOn.HasValue)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Shortcut key is invalid."
            });
        }
        // Not possible for now, needs further research if we want to enable
        if (shortcutKey.Repository != null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Cannot clone a Team Project."
            });
        }
        // Only prototypes in the Ready state can be copied, because the copy shares the
        // source's target prototype below.
        if (shortcutKey.GetState(null) != ShortcutKey.ShortcutState.Ready)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Can only clone generated prototypes."
            });
        }

        FilesystemNode shortcutFsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        if (shortcutFsEntry == null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "The prototype does not have a valid filesystem entry."
            });
        }

        if (cloneTo == null)
        {
            cloneTo = shortcutFsEntry.Parent;
        }

        // Only online file types need the capacity policy check on the destination filesystem.
        // Other types skip straight to naming. subInstance is loaded here because the failure
        // payload reports the organization id and display name.
        if (ShortcutFunctions.Online(shortcutKey.Type))
        {
            var cloneToFilesystem = cloneTo.Filesystem;
            var subInstance = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session, false);

            // The prototype we're duplicating is an online type (arc, swf, etc), which is NOT inside a cloud+ens. We need to take special care in verifying the cloud+ens capacity is adequate as we are duplicating online files.
            var cloudPlusValidationResult =
                await _AuthorizationService.AuthorizeAsync(
                    HttpContext.User,
                    cloneToFilesystem, // note: this is the filesystem we're duplicating into
                    AuthorizationPolicies.Filesystem.CreateFilesystemCreateCloudPlusProjectPolicy(shortcutKey.Type));

            if (!cloudPlusValidationResult.Succeeded)
            {
                // The failure reason comes from the authorization result, and the payload
                // describes a Create request for this file type in the destination filesystem.
                var errorType = FilesystemAuthorizationUtils.GetErrorType(cloudPlusValidationResult);
                var failureResponse = AuthorizationResponseObject.Fail(errorType,
                    new CloudPlusCountChangeErrorPayload
                    {
                        OrganizationId = subInstance.Id.ToString(),
                        OrganizationName = subInstance.DisplayName,
                        FilesystemName = cloneToFilesystem.Name,
                        FileType = shortcutKey.Type,
                        RequestType = CloudPlusCountChangeRequestType.Create
                    });

                return Json(failureResponse);
            }
        }
        // GetDuplicateFileName is given the destination folder, so the new name is worked out
        // against that folder's contents and not the source's.
        string newShortcutName = FilesystemNode.GetDuplicateFileName(cloneTo, shortcutKey.Name, session);

        // The password is passed on unchanged. The type is passed here and assigned again further
        // down.
        ShortcutKey newShortcutKey = ShortcutKey.CreateShortcut(currentUser, shortcutKey.SubInstanceId, newShortcutName, shortcutKey.Password, false, session, type: shortcutKey.Type);
        FilesystemNode fsNode = FilesystemNode.CreateFileNode(cloneTo, newShortcutKey, session, InsertLocation.Start);
        // No generation happens: both keys now reference the same target prototype, which is why
        // only Ready sources are accepted.
        newShortcutKey.SetTargetPrototype(shortcutKey.TargetPrototype, session);

        // Send "publish" notification
        var emailOptions = new ShortcutNotificationOptions
        {
            Action = NotificationAction.New,
            ShortcutId = newShortcutKey.Id,
            Creator = currentUser,
            CreatorSso = ssoResponse,
            TargetPrototypeId = newShortcutKey.TargetPrototype.Id,
            HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext),
            SkipInstantNotification = true
        };
        // The options read newShortcutKey.TargetPrototype.Id, so building them has to stay after
        // SetTargetPrototype. SkipInstantNotification is set to true.
        _NotificationService.SendPublishInfoEmail(emailOptions);

        // The copy takes these settings from the source. ModifiedOn is set to CreatedOn so both
        // timestamps start out equal.
        newShortcutKey.FeedbackEnabled = shortcutKey.FeedbackEnabled;
        newShortcutKey.HttpsOnly = shortcutKey.HttpsOnly;
        newShortcutKey.Type = shortcutKey.Type;
        newShortcutKey.UserAccessSalt = shortcutKey.UserAccessSalt;
        newShortcutKey.IsUserOnly = shortcutKey.IsUserOnly;
        newShortcutKey.ModifiedOn = newShortcutKey.CreatedOn;         // Hack around NH and its evilness 
        await _ShortcutKeyIconService.CopyIcon(shortcutKey, newShortcutKey);

        // The order matters. The plugin-mapping and package-info clones each return a map from
        // source row to new row, and PluginPageMapping uses both maps to remap page mappings onto
        // the new rows. Package infos come from the source's current state, not from a revision.
        Dictionary<ShortcutPluginMapping, ShortcutPluginMapping> cloneShortcutPluginMapping = ShortcutPluginMapping.CloneShortcutToOther(shortcutKey, newShortcutKey, session);
        Dictionary<PrototypePackageInfo, PrototypePackageInfo> clonePrototypePackageInfo = PrototypePackageInfo.CloneShortcutCurrentToOther(shortcutKey, newShortcutKey, session);
        PluginPageMapping.CloneShortcutToOther(shortcutKey, clonePrototypePackageInfo, cloneShortcutPluginMapping, session);
        ValdeRo.Model.NH.Redirect.CloneShortcutToOther(shortcutKey, newShortcutKey, session);

        // For a source named Home with shortcut ABC123 the note text reads: The project was
        // duplicated from 'Home (ABC123)'. It is stored as serialized rich text.
        string oldPrototypeDescription = "The project was duplicated from '" + shortcutKey.Name + " (" + shortcutKey.Shortcut + ")'";
        PublishNote note = PublishNote.Create(currentUser.Id, newShortcutKey, new RichText(oldPrototypeDescription).Serialize(), session);

        // Feed  
        await _FeedService.CreateEditDeleteShortcut(session, ShortcutItem.ShortcutAction.Clone, newShortcutKey, currentUser, null, null, shortcutKey.Shortcut);

        // The publish note is indexed against the node just indexed, so these two calls keep this
        // order.
        await _IndexService.IndexNewNode(fsNode, currentUser);
        await _IndexService.IndexNewPublishNote(note, currentUser, fsNode);


        // Called after every successful clone. Whether an email goes out is left to the
        // notification service.
        _NotificationService.SendFreemiumLimitReachedEmail(currentUser, newShortcutKey, HostUrlFunctions.GetEmailContext(this.HttpContext));
        var json = new ShortcutCloneJs()
        {
            Shortcut = newShortcutKey.Shortcut,
            Name = newShortcutKey.Name,
            ShortcutType = newShortcutKey.Type
        };
        return Json(new ResponseObject<ShortcutCloneJs>
        {
            success = true,
            data = json
        });
    }

    /// <summary>
    /// POST endpoint guarded by authentication, write permission on the shortcut, the sub-instance
    /// block and the license check. After the account check it validates the key, finds the
    /// prototype built for the revision, picks a free name, then regenerates a new project from the
    /// zipped revision files.
    /// </summary>
    [HttpPost]
    [IsJson]
    [zalledor.Authentication.Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Write")]
    [SubInstanceAuth(SubInstanceAuthRole.BlockedForSubInstance)]
    [LicenseCheck]
    public async Task<ActionResult> CloneFromRevision(User currentUser, SsoResponse ssoResponse, int revision, ShortcutKey shortcutKey)
    {
        // Only Quaratia accounts may copy from a revision, whatever the shortcut-level
        // authorization allows.
        if (currentUser.IsQuaratiaAccount() == false)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "You do not have sufficient permissions to perform this action."
            });
        }
        var session = _DbSessionManager.Current();
        // The same guards as the helper, but inverted for the repository: only team projects,
        // meaning those with a repository, are accepted.
        if (shortcutKey == null || shortcutKey.DeletedOn.HasValue)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Shortcut key is invalid."
            });
        }
        if (shortcutKey.Repository == null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Only for Team Projects."
            });
        }

        FilesystemNode shortcutFsEntry = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        if (shortcutFsEntry == null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "The prototype does not have a valid filesystem entry."
            });
        }

        Prototype prototypeToSet = null;
        // The first search matches on generated file name. For shortcut ABC and revision 12 it
        // looks for a prototype named repo_ABC_12@ and stops at the first match.
        IList<ShortcutMapping> shortcutMappings = ShortcutMapping.GetAllForShortcut(shortcutKey, session, true);
        foreach (ShortcutMapping sm in shortcutMappings)
        {
            if (sm.Prototype.FileName == "repo_" + shortcutKey.Shortcut + "_" + revision + "@")
            {
                prototypeToSet = sm.Prototype;
                break;
            }
        }
        if (prototypeToSet == null)
        {
            // Fallback when no name matches. An unknown revision number fails here, before any
            // time matching.
            Revision rev = Revision.GetRevision(session, shortcutKey.Repository.Id, revision);

            if (rev == null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Invalid revision."
                });
            }

            // Takes the first mapping, in list order, created within five seconds after the
            // revision, bounds included. A revision created at 10:00:00 matches mappings created
            // from 10:00:00 to 10:00:05.
            foreach (ShortcutMapping sm in shortcutMappings)
            {
                if (sm.CreatedOn >= rev.CreatedOn && sm.CreatedOn <= rev.CreatedOn.AddSeconds(5))
                {
                    prototypeToSet = sm.Prototype;
                    break;
                }
            }
        }
        if (prototypeToSet == null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Problem retrieving revision, contact Jordan."
            });
        }

        // A cleanup timestamp means the generated files are gone, and a missing generation
        // timestamp means generation never finished. Either way there is nothing to copy.
        if (prototypeToSet.CleanupTimestamp != null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Prototype files have already been permanently deleted."
            });
        }

        if (prototypeToSet.GenerationTimestamp == null)
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "Prototype has not been successfully generated, if it's still generating please wait, else choose a different revision."
            });
        }

        // 248 minus the 12 characters of _optimizepng leaves 236 characters before the suffix, so
        // the final name is at most 248 long. For Home at revision 7 the name is (From Revision 7)
        // Home_optimizepng.
        int maxShortcutNameLength = 248 - "_optimizepng".Length;
        string newShortcutName = "(From Revision " + revision + ") " + shortcutKey.Name;
        if (newShortcutName.Length > maxShortcutNameLength)
        {
            newShortcutName = newShortcutName.Substring(0, maxShortcutNameLength);
        }
        newShortcutName += "_optimizepng";

        bool validName;

        // If that name is taken in the source's folder, prefixes (2) through (999) are tried in
        // turn, 998 tries in all. Truncation cuts from the end, so a long source name loses its
        // tail.
        if (FilesystemNode.VerifyNewNodeName(shortcutFsEntry.Parent, newShortcutName, session) == false)
        {
            validName = false;
            for (var i = 2; i < 1000; i++)
            {
                newShortcutName = "(" + i + ") (From Revision " + revision + ") " + shortcutKey.Name;
                if (newShortcutName.Length > maxShortcutNameLength)
                {
                    newShortcutName = newShortcutName.Substring(0, maxShortcutNameLength);
                }
                newShortcutName += "_optimizepng";
                if (FilesystemNode.VerifyNewNodeName(shortcutFsEntry.Parent, newShortcutName, session))
                {
                    validName = true;
                    break;
                }
            }
            if (validName == false)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Error creating prototype entry, please delete older copies."
                });
            }
        }

        Manifest manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, revision, session);
        // Only manifest keys under Page/ are scanned. The key is lowercased, and a match needs 32
        // hex characters followed by .rppkg at the very end. Those 32 characters are parsed as the
        // package Guid, and keys that do not match are skipped.
        var pageFiles = manifest.KeyInfos.Keys.Where(key => key.StartsWith("Page/"));
        var prototypePackageIds = new List<Guid>();
        foreach (var pageFile in pageFiles)
        {
            var match = Regex.Match(pageFile.ToLowerInvariant(), "[a-f0-9]{32}\\.rppkg$");
            if (match.Success)
            {
                prototypePackageIds.Add(new Guid(match.Value.Substring(0, 32)));
            }
        }

        // The shortcut is created without a type argument. The type is set just below: a team
        // library becomes a Library, and any other team type becomes a Prototype.
        ShortcutKey newShortcutKey = ShortcutKey.CreateShortcut(currentUser, shortcutKey.SubInstanceId, newShortcutName, shortcutKey.Password, false, session);
        FilesystemNode fsNode = FilesystemNode.CreateFileNode(shortcutFsEntry.Parent, newShortcutKey, session, InsertLocation.Start);

        // Feedback always starts off on the copy, while the other settings follow the source.
        newShortcutKey.FeedbackEnabled = false;
        newShortcutKey.HttpsOnly = shortcutKey.HttpsOnly;
        newShortcutKey.Type = shortcutKey.Type == FileType.TeamLib ? FileType.Library : FileType.Prototype;
        newShortcutKey.UserAccessSalt = shortcutKey.UserAccessSalt;
        newShortcutKey.IsUserOnly = shortcutKey.IsUserOnly;
        newShortcutKey.ModifiedOn = newShortcutKey.CreatedOn;         // Hack around NH and its evilness 

        Dictionary<ShortcutPluginMapping, ShortcutPluginMapping> cloneShortcutPluginMapping = ShortcutPluginMapping.CloneShortcutToOther(shortcutKey, newShortcutKey, session);
        // The same remapping order as the helper, but package infos are limited to the ids found
        // in the revision's manifest.
        Dictionary<PrototypePackageInfo, PrototypePackageInfo> clonePrototypePackageInfo = PrototypePackageInfo.CloneShortcutRevToOther(shortcutKey, newShortcutKey, prototypePackageIds, session);
        PluginPageMapping.CloneShortcutToOther(shortcutKey, clonePrototypePackageInfo, cloneShortcutPluginMapping, session);
        ValdeRo.Model.NH.Redirect.CloneShortcutToOther(shortcutKey, newShortcutKey, session);

        // The revision is downloaded and zipped to a file, and that file is opened and passed to
        // generation as the upload stream.
        string fileNameToUpload = await VersionsController.DownloadAndZipRevisionProto(revision, shortcutKey.Repository);
        FileStream stream = new FileStream(fileNameToUpload, FileMode.Open);
        // The generated prototype reuses the located prototype's revision directory number,
        // basic-links flag and config package id. The file name ends in .rplib for a library and
        // .rp otherwise.
        int versionToUse = prototypeToSet.RevisionDirNumber;

        var prototypeFileName = newShortcutKey.Shortcut + (newShortcutKey.Type == FileType.Library ? ".rplib" : ".rp");
        var generatePrototypeOptions = new GeneratePrototypeOptions
        {
            PrototypeToAdd = new Prototype(),
            PrototypeFileName = prototypeFileName,
            Session = session,
            GenerateBasicLinks = prototypeToSet.BasicLinks,
            PrototypeConfigPkgId = prototypeToSet.PrototypeConfigPkgId.ToString(),
            FileVersionOverride = versionToUse
        };
        await _PrototypeUtil.GeneratePrototypeAsync(newShortcutKey, stream, generatePrototypeOptions);

        // The feed reference carries the revision, for example ABC:12.
        await _FeedService.CreateEditDeleteShortcut(session, ShortcutItem.ShortcutAction.Clone, newShortcutKey, currentUser, null, null, shortcutKey.Shortcut + ":" + revision);

        // Send "published" notification
        var emailOptions = new ShortcutNotificationOptions
        {
            Action = NotificationAction.New,
            ShortcutId = newShortcutKey.Id,
            Creator = currentUser,
            CreatorSso = ssoResponse,
            TargetPrototypeId = newShortcutKey.TargetPrototype.Id,
            HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext),
            SkipInstantNotification = true
        };
        // It reads newShortcutKey.TargetPrototype, which this method never assigns itself, so it
        // stays after generation.
        _NotificationService.SendPublishInfoEmail(emailOptions);

        // Only the node is indexed. This path creates no publish note.
        await _IndexService.IndexNewNode(fsNode, currentUser);

        var message = "Redirecting to overview page of new project";
        // The client is sent to the Overview action for the new shortcut.
        var redirectUrl = Url.Action(nameof(Overview), "Prototype", new { shortcut = newShortcutKey.Shortcut });
        return Json(new ResponseObject
        {
            success = true,
            message = message,
            redirecturl = redirectUrl
        });
    }

    /// <summary>
    /// Returns failure without changing anything if the prototype is deleted. Any exception,
    /// including one thrown by the property assignment, becomes a generic failure message.
    /// </summary>
    [HttpPost]
    [IsJson]
    [zalledor.Authentication.Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Write")]
    [LicenseCheck]
    public ActionResult SetFeedback(ShortcutKey shortcutKey, bool feedbackEnabled)
    {
        try
        {
            if (shortcutKey.DeletedOn.HasValue)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "This prototype is deleted."
                });
            }

            shortcutKey.FeedbackEnabled = feedbackEnabled;

            return Json(new ResponseObject
            {
                success = true
            });
        }
        catch
        {
            return Json(new ResponseObject
            {
                success = false,
                message = "An unknown error has occurred."
            });
        }
    }

    /// <summary>
    /// Carries only the AllowReadOnlyMode attribute. It emails the given shortcut and link to the
    /// address in configuration. Send failures are logged and swallowed, so the response is always
    /// the text ok.
    /// </summary>
    [HttpPost]
    [AllowReadOnlyMode]
    public async Task<ActionResult> ReportPrototype(string shortcut, string link)
    {
        var emailModel = new ReportProrotypeEmailModel
        {
            Shortcut = shortcut,
            Link = link
        };

        string addr = AxConfig.Current.ReportPrototypeEmail;
        try
        {
            await _EmailService.ReportPrototype(addr, emailModel, HostUrlFunctions.GetEmailContext(HttpContext));
        }
        catch (Exception e)
        {
            Log.Error("Unable to send report email", e);
        }

        return Content("ok");
    }

}
