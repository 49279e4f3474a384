/*
 * Builds absolute URLs placed in emails: project shortcut, history, discussion, viewer, settings
 * and workspace links, plus signed action links. Most builders start from GetHostUrl, which
 * prefers the host computed once from configuration over a host carried in a payload or model.
 * Each action link serializes a DataModel to JSON and protects it with the action-execution
 * purpose through the given service provider. The result is URL-encoded and appended to an
 * actions/execute path, with the action name in clear text. A trailing slash is ensured before
 * paths are appended.
 */
using System;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using System.Net;
using ValdeRo.Config.Utils;
using Newtonsoft.Json;
using Quaratia.DataProtection;
using ValdeRo.Config;
using ValdeRo.Constants;
using ValdeRo.Shared.Models;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class LinkUtility
    {
        /// <summary>
        /// Computed once, when the type is first used, from the configuration at that moment; later
        /// configuration changes do not alter it.
        /// </summary>
        private static readonly string AxShareHost = GetAxShareHost();

        public static string GenShortcutLink(ShortcutKey shortcutKey, IPayload payload)
        {
            var hostUrl = GetHostUrl(payload);

            // Online projects open under app/project/; everything else is addressed
            // by its bare shortcut.
            if (ShortcutFunctions.Online(shortcutKey.Type))
            {
                return hostUrl + ("app/project/") + shortcutKey.Shortcut;
            }

            return hostUrl + shortcutKey.Shortcut;
        }

        /// <summary>
        /// Always uses the app/project path, whatever the shortcut type.
        /// </summary>
        public static string GenHistoryLink(ShortcutKey shortcutKey, IPayload versionsPayload)
        {
            return GetHostUrl(versionsPayload) + "app/project/" + shortcutKey.Shortcut + "/history";
        }

        /// <summary>
        /// For online projects only issueCode, and commentId when issueCode is present, are added;
        /// page and type are ignored. For other types the link gets a trailing slash, then the page
        /// parameter, then type with issueCode, then commentId.
        /// </summary>
        public static string GenDiscussionLink(ShortcutKey shortcutKey, IPayload payload, string page = "", string type = "", string issueCode = "", string commentId = "")
        {
            var shortcutUrl = GenShortcutLink(shortcutKey, payload);
            if (ShortcutFunctions.Online(shortcutKey.Type))
            {
                if (issueCode != "")
                {
                    shortcutUrl += string.Format("?issueCode={0}", issueCode);
                    if (commentId != "")
                    {
                        shortcutUrl += string.Format("&commentId={0}", commentId);
                    }
                }
                return shortcutUrl;
            }

            if (!shortcutUrl.EndsWith("/"))
            {
                shortcutUrl += "/";
            }

            if (page != "")
            {
                // Expo shortcuts address the page by id and keep the value unchanged. Other types
                // use p with spaces turned into underscores, so "Home Page" becomes ?p=Home_Page.
                if (ShortcutFunctions.Expo(shortcutKey.Type))
                {
                    shortcutUrl += string.Format("?id={0}", page);
                }
                else
                {
                    shortcutUrl += string.Format("?p={0}", page.Replace(' ', '_'));
                }
            }

            // type is added only together with issueCode.
            if (type != "" && issueCode != "")
            {
                shortcutUrl += string.Format("&type={0}&issueCode={1}", type, issueCode);
            }

            if (commentId != "")
            {
                shortcutUrl += string.Format("&commentId={0}", commentId);
            }

            return shortcutUrl;
        }

        /// <summary>
        /// nodeId takes precedence over objectId, and only one of them is added, with hyphens
        /// removed; for example, nodeId "ab-cd" gives ?node=abcd.
        /// </summary>
        public static string GenDiskoLink(ShortcutKey shortcutKey, IPayload payload, string nodeId = "", string objectId = "")
        {
            var shortcutUrl = GenShortcutLink(shortcutKey, payload);
            if (!string.IsNullOrEmpty(nodeId))
            {
                shortcutUrl += string.Format("?node={0}", nodeId.Replace("-", ""));
            }
            else if (!string.IsNullOrEmpty(objectId))
            {
                shortcutUrl += string.Format("?object={0}", objectId.Replace("-", ""));
            }
            return shortcutUrl;
        }

        public static string GenManageLink(IPayload payload)
        {
            return GenManageLink(GetHostUrl(payload));
        }

        public static string GenManageLink(string hostUrl)
        {
            if (!hostUrl.EndsWith("/"))
            {
                hostUrl += "/";
            }

            return hostUrl + "app/settings/notifications";
        }

        public static string GenWorkspaceLink(string clientUrl, Guid filesystemId)
        {
            if (!clientUrl.EndsWith("/"))
            {
                clientUrl += "/";
            }

            return $"{clientUrl}fs/manage/{filesystemId}";
        }

        /// <summary>
        /// Returns an empty string when there is no model or no context. A client URL takes
        /// precedence and gets settings/notifications without the app/ prefix; otherwise the
        /// context's HostUrl goes to the string overload without passing through GetHostUrl.
        /// </summary>
        public static string GenManageLink(EmailModel model)
        {
            if (model == null || model.Context == null)
            {
                return "";
            }

            if (!string.IsNullOrEmpty(model.Context.ClientUrl))
            {
                var clientSettingsUrl = model.Context.ClientUrl;
                if (!clientSettingsUrl.EndsWith("/"))
                {
                    clientSettingsUrl += "/";
                }

                return clientSettingsUrl + "settings/notifications";
            }

            return GenManageLink(model.Context.HostUrl);
        }

        /// <summary>
        /// The host comes from the notification's payload through GetHostUrl. The protected JSON
        /// carries a new ActionId, the UTC creation time, the sub-instance, the recipient, and the
        /// project's shortcut and name.
        /// </summary>
        public static string GetUnsubscribeProjectLink(NotificationModel notificationModel, IServiceProvider provider)
        {
            var host = GetHostUrl(notificationModel.Message.PayloadObject);
            if (!host.EndsWith("/"))
            {
                host += "/";
            }

            var model = new DataModel<UnsubscribeProjectModel>
            {
                Action = DataActions.UnsubscribeProject,
                ActionId = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                SubInstanceId = notificationModel.Event.ShortcutKey.SubInstanceId,
                UserId = notificationModel.RecipientUserId,
                Data = new UnsubscribeProjectModel
                {
                    ShortcutName = notificationModel.Event.ShortcutKey.Shortcut,
                    ProjectName = notificationModel.Event.ShortcutKey.Name
                }
            };

            var protectedData = DataProtectionHelpers.Protect(JsonConvert.SerializeObject(model), AxConstants.ActionExecutionProtectionPurpose, provider);

            // The protected value is URL-encoded so that it stays a single query value.
            host += $"actions/execute?a={model.Action}&p={WebUtility.UrlEncode(protectedData)}";
            return host;
        }

        /// <summary>
        /// Works like the project link, except that the host comes from the model's HostUrl through
        /// GetHostUrl, no Data is set, and model.Context must be non-null for SubInstanceId.
        /// </summary>
        public static string GetUnsubscribeAllProjectsLink(EmailModel model, IServiceProvider provider)
        {
            var host = GetHostUrl(model.HostUrl);
            if (!host.EndsWith("/"))
            {
                host += "/";
            }

            var dataModel = new DataModel<UnsubscribeProjectModel>
            {
                Action = DataActions.UnsubscribeAllProjects,
                ActionId = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                SubInstanceId = model.Context.SubInstanceId,
                UserId = model.RecipientUserId
            };

            var protectedData = DataProtectionHelpers.Protect(JsonConvert.SerializeObject(dataModel), AxConstants.ActionExecutionProtectionPurpose, provider);

            host += $"actions/execute?a={dataModel.Action}&p={WebUtility.UrlEncode(protectedData)}";
            return host;
        }

        public static string GetAcceptWorkspaceInviteLink(WorkspaceInviteRequestedModel model, IServiceProvider provider)
        {
            // Uses model.HostUrl directly rather than GetHostUrl, so the configured host does not
            // replace it.
            var host = model.HostUrl;
            if (!host.EndsWith("/"))
            {
                host += "/";
            }

            var dataModel = new DataModel<RequestWorkspaceInviteModel>
            {
                Action = DataActions.RequestWorkspaceAccess,
                ActionId = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                SubInstanceId = model.SubInstanceId,
                UserId = model.RecipientUserId,
                Data = new RequestWorkspaceInviteModel
                {
                    WorkspaceId = model.WorkspaceId,
                    WorkspaceOwnerId = model.RecipientUserId,
                    WorkspaceName = model.WorkspaceName,
                    Shortcut = model.Shortcut,
                    SenderEmail = model.SenderEmail
                }
            };
            var protectedData = DataProtectionHelpers.Protect(JsonConvert.SerializeObject(dataModel), AxConstants.ActionExecutionProtectionPurpose, provider);

            host += $"actions/execute?a={dataModel.Action}&p={WebUtility.UrlEncode(protectedData)}";
            return host;
        }

        /// <summary>
        /// hostUrl is used as given, and userId is written both to the envelope and inside
        /// JoinWorkspaceModel.
        /// </summary>
        public static string GetJoinWorkspaceLink(Guid userId, Guid filesystemId, Guid subInstanceIdFromContext, string hostUrl, IServiceProvider provider)
        {
            var host = hostUrl;
            if (!host.EndsWith("/"))
            {
                host += "/";
            }

            var dataModel = new DataModel<JoinWorkspaceModel>
            {
                Action = DataActions.JoinWorkspace,
                ActionId = Guid.NewGuid(),
                CreatedOn = DateTime.UtcNow,
                UserId = userId,
                SubInstanceId = subInstanceIdFromContext,
                Data = new JoinWorkspaceModel
                {
                    WorkspaceId = filesystemId,
                    UserId = userId
                }
            };

            var protectedData = DataProtectionHelpers.Protect(JsonConvert.SerializeObject(dataModel), AxConstants.ActionExecutionProtectionPurpose, provider);

            host += $"actions/execute?a={dataModel.Action}&p={WebUtility.UrlEncode(protectedData)}";
            return host;
        }

        #region helper
        public static string CombineUrl(string baseUri, string relativeOrAbsoluteUri)
        {
            return new Uri(new Uri(baseUri), relativeOrAbsoluteUri).ToString();
        }

        public static string GetHostUrl(IPayload payload, bool endsWithSlash = true)
        {
            return GetHostUrl(payload.HostUrl, endsWithSlash);
        }

        public static string GetHostUrl(string payloadHostUrl, bool endsWithSlash = true)
        {
            var hasHost = !string.IsNullOrEmpty(payloadHostUrl);
            // When LastUsedHost is configured, the cached configured host always wins. Otherwise a
            // non-empty payload host wins, with the cached host as fallback. LastUsedHost is read
            // live on each call, while AxShareHost was fixed at type load.
            var hostUrl = !string.IsNullOrEmpty(AxConfig.Current.LastUsedHost) ? AxShareHost : hasHost ? payloadHostUrl : AxShareHost;

            // With endsWithSlash false, the chosen host is returned exactly as it is.
            if (endsWithSlash && !hostUrl.EndsWith("/"))
            {
                hostUrl += "/";
            }

            return hostUrl;
        }

        /// <summary>
        /// A null model or a local notification gets the placeholder "#". The payload is cast to
        /// VersionsPayload, so any other payload type throws InvalidCastException.
        /// </summary>
        public static string GetPageVersionLink(NotificationModel model, ChangesetEntry page)
        {
            if (model == null || model.IsLocal)
            {
                return "#";
            }
            var hostUrl = GetHostUrl((VersionsPayload)model.Message.PayloadObject);
            var shortcut = model.Event.ShortcutKey.Shortcut;

            return $"{hostUrl}app/project/{shortcut}/preview/{page.ShortId}";
        }
        #endregion

        private static string GetAxShareHost()
        {
            var result = !string.IsNullOrEmpty(AxConfig.Current.LastUsedHost) ? AxConfig.Current.LastUsedHost : AxConfig.Current.AxShareHost;
            if (AxConfig.Current.MatchProtocolMode && !AxConfig.Current.HttpsPortDefined)
            {
                result = "http://" + result;
                if (AxConfig.Current.HttpPortDefined && AxConfig.Current.HttpPort != 80)
                {
                    result += $":{AxConfig.Current.HttpPort}";
                }
            }
            else
            {
                result = "https://" + result;
                if (AxConfig.Current.HttpsPortDefined && AxConfig.Current.HttpsPort != 443)
                {
                    result += $":{AxConfig.Current.HttpsPort}";
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces every ASCII period with the one-dot leader character, so a.b.com becomes
        /// a․b․com and the text no longer holds a real dotted host name.
        /// </summary>
        public static string DisableEmailLink(string url)
        {
            return url.Replace('.', '․');
        }
    }
}
