/*
 * Turns a notification event and its typed message into the JSON body of a Slack message, built by
 * string concatenation rather than a serializer. GetSlackMessage picks a builder by the runtime
 * payload type. Each builder gathers a display name, links from LinkUtility and a plain-text
 * fallback, then hands them to GenSingleItemNotification, which returns an "attachments" array
 * fragment. SlackMessageBase wraps that fragment with a bold top-level title into a complete JSON
 * object. Message, page name, topic and fallback text go through ReplaceSpecialChars before they
 * are spliced in, and the assembled string is not escaped again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;

#nullable disable

namespace NotificationManager
{
	public static class SlackMessageBuilder
	{
		/// <summary>
		/// Two placeholders are filled with the lowercased image path and a tick count, and
		/// GenerateToken hashes the result, so changing this string changes every image token it
		/// issues.
		/// </summary>
		private const string TOKEN_FORMAT_STRING = "axtoken*@*{0}*@*{1}";
		/// <summary>
		/// These tags may wrap version notes. GetVersionsNotification strips them before the notes
		/// are shown, and GenSingleItemNotification strips any that survive.
		/// </summary>
		private const string CHECKIN_OPEN_TAG = "<AXCHECKIN>";
		private const string CHECKIN_CLOSE_TAG = "</AXCHECKIN>";
		
		/// <summary>
		/// Dispatches on the runtime type of PayloadObject and casts the message to the matching
		/// generic NotificationMessage; the cast throws if the message object is not that generic
		/// type, even when its payload is. Unknown payload types yield an empty string, so callers
		/// get no JSON to post.
		/// </summary>
		public static string GetSlackMessage(NotificationEvent evt, NotificationMessage notificationMessage)
		{
			if (notificationMessage.PayloadObject is DiscussionPayload)
			{
				return GetDiscussionNotification(evt, (NotificationMessage<DiscussionPayload>)notificationMessage);
			}

			if (notificationMessage.PayloadObject is ShortcutsPayload)
			{
				return GetShortcutNotification(evt, (NotificationMessage<ShortcutsPayload>)notificationMessage);
			}

			if (notificationMessage.PayloadObject is VersionsPayload)
			{
				return GetVersionsNotification(evt, (NotificationMessage<VersionsPayload>)notificationMessage);
			}
			
			if (notificationMessage.PayloadObject is DiskoMentionPayload)
			{
				return GetDiskoMentionNotification(evt, (NotificationMessage<DiskoMentionPayload>)notificationMessage);				
			}

			if (notificationMessage.PayloadObject is ProjectStatusChangedPayload)
			{
				return GetProjectStatusChangedNotification(evt, (NotificationMessage<ProjectStatusChangedPayload>)notificationMessage);
			}

			if (notificationMessage.PayloadObject is ProjectAssigneeChangedPayload)
			{
				return GetProjectAssigneeChangedNotification(evt, (NotificationMessage<ProjectAssigneeChangedPayload>)notificationMessage);
			}

			return string.Empty;
		}


		/// <summary>
		/// The pretext links the project via the shortcut link and quotes the old and new status
		/// names, while the bold title links to the project history. The message text is empty and
		/// becomes a single space downstream.
		/// </summary>
		private static string GetProjectStatusChangedNotification(NotificationEvent evt, NotificationMessage<ProjectStatusChangedPayload> notificationMessage)
		{
			var payload = notificationMessage.Payload;
			var shortcutKey = evt.ShortcutKey;

			var shortcutName = shortcutKey.Name;
			var fallback = GetProjectStatusChangedFallbackText(evt, notificationMessage, shortcutName);
			var shortcutLink = LinkUtility.GenShortcutLink(shortcutKey, payload);
			var historyLink = LinkUtility.GenHistoryLink(shortcutKey, payload);

			var text = GenSingleItemNotification(
				notification: notificationMessage,
				type: NotificationSourceType.ProjectStatusChanged,
				name: notificationMessage.CreatorDisplayName,
				msg: NotificationAction.ProjectStatusChanged,
				evNoun: string.Empty,
				pageLink: shortcutLink,
				pageName: shortcutName,
				time: evt.CreatedOn,
				message: string.Empty,
				imageUrls: null,
				directLink: historyLink,
				isLocal: false,
				fallBackText: fallback
			);

			return SlackMessageBase(historyLink, shortcutName, text);
		}

		/// <summary>
		/// Mirrors the status builder, with the old and new assignee values in place of status
		/// names.
		/// </summary>
		private static string GetProjectAssigneeChangedNotification(NotificationEvent evt, NotificationMessage<ProjectAssigneeChangedPayload> notificationMessage)
		{
			var payload = notificationMessage.Payload;
			var shortcutKey = evt.ShortcutKey;

			var shortcutName = shortcutKey.Name;
			var fallback = GetProjectAssigneeChangedFallbackText(evt, notificationMessage, shortcutName);
			var shortcutLink = LinkUtility.GenShortcutLink(shortcutKey, payload);
			var historyLink = LinkUtility.GenHistoryLink(shortcutKey, payload);

			var text = GenSingleItemNotification(
				notification: notificationMessage,
				type: NotificationSourceType.ProjectAssigneeChanged,
				name: notificationMessage.CreatorDisplayName,
				msg: NotificationAction.ProjectAssigneeChanged,
				evNoun: string.Empty,
				pageLink: shortcutLink,
				pageName: shortcutName,
				time: evt.CreatedOn,
				message: string.Empty,
				imageUrls: null,
				directLink: historyLink,
				isLocal: false,
				fallBackText: fallback
			);

			return SlackMessageBase(historyLink, shortcutName, text);
		}
		
		
		/// <summary>
		/// evt.ShortcutKey is dereferenced throughout, so it must be non-null here.
		/// </summary>
		private static string GetDiscussionNotification(NotificationEvent evt, NotificationMessage<DiscussionPayload> discuss)
		{
			var action = discuss.Action;

			var isExpo = evt.ShortcutKey.Type.Expo();
			// Offline shortcuts name the source by page: Expo types use PageId, and others use
			// PageFileName or, when that is null, PageName. Online shortcuts use the shortcut's
			// own name.
			var sourceName = !evt.ShortcutKey.Type.Online()
				? isExpo
					? discuss.Payload.PageId
					: discuss.Payload.PageFileName ?? discuss.Payload.PageName
				 : evt.ShortcutKey.Name;

			// An issue is announced as "comment" and anything else as "reply";
			// GetCommentActionText adds the article.
			var evNoun = discuss.Payload.DiscussionType == DiscussionType.Issue ? "comment" : "reply";

			var fallback = GetFallbackText(evt, discuss, evNoun, sourceName, discuss.Message);

			var issueType = discuss.Payload.DiscussionType == DiscussionType.Issue ? "issue" : "comment";
			// Only non-issue threads carry the event's SourceId as code and the issue description
			// as topic. For an issue both are empty, so no "under" clause is added.
			var issueCode = discuss.Payload.DiscussionType == DiscussionType.Issue ? "" : evt.SourceId.ToString();
			var issueDesc = discuss.Payload.DiscussionType == DiscussionType.Issue ? "" : discuss.Payload.IssueDescription;

			// Delete shows "\"old\" Deleted", an edit with a known previous text shows "\"old\" to
			// \"new\"", and everything else shows the current message unchanged.
			var message = action == NotificationAction.Delete ? "\"" + discuss.Payload.PreviousMessage + "\" Deleted" : action == NotificationAction.Edit && discuss.Payload.PreviousMessage != null ? "\"" + discuss.Payload.PreviousMessage + "\" to \"" + discuss.Message + "\"" : discuss.Message;

			// Deleted content gets no images; a null list adds no image attachments.
			var imageUrls = action != NotificationAction.Delete ? GenImageUrls(discuss, discuss.Payload.Images) : null;

			var link = LinkUtility.GenDiscussionLink(evt.ShortcutKey, discuss.Payload, sourceName);
			// linkNew points at the specific thread and becomes the link on the action phrase,
			// while link is the page link placed after "on the page".
			var linkNew = LinkUtility.GenDiscussionLink(evt.ShortcutKey, discuss.Payload, sourceName, issueType, discuss.Payload.IssueCode, issueCode);

			var text = GenSingleItemNotification(discuss, NotificationSourceType.Discussion, discuss.CreatorDisplayName, action, evNoun, link,
				sourceName, evt.CreatedOn, message, imageUrls, linkNew, evt.ShortcutKey == null, issueDesc, fallback);

			// The top-level title carries no link, only the bolded shortcut name.
			return SlackMessageBase(null, evt.ShortcutKey.Name, text);
		}

		/// <summary>
		/// Maps stored screenshot paths to tokened full-size URLs: "x/shot_thumbnail.png" becomes
		/// "x/shot.png", then host + "gss/" + path + "?token=" + GenerateToken of that path. A null
		/// list yields an empty list.
		/// </summary>
		private static List<string> GenImageUrls(NotificationMessage notification, List<string> screenPaths)
		{
			var slackImageUrls = new List<string>();
			if (screenPaths != null)
			{
				foreach (var screenPath in screenPaths)
				{
					var realPath = screenPath.Replace("_thumbnail.", ".");
					slackImageUrls.Add(
						$"{LinkUtility.GetHostUrl(notification.PayloadObject.HostUrl, true)}gss/{realPath}"
						+ $"?token={GenerateToken(realPath)}");
				}
			}

			return slackImageUrls;
		}

		private static string GetShortcutNotification(NotificationEvent evt, NotificationMessage<ShortcutsPayload> notificationMessage)
		{
			// Team shortcuts are called "team project" and others "project", giving a pretext such
			// as "Name created a project: <link|Proj>".
			var sourceType = evt.ShortcutKey.Type.Team() ? "team project" : "project";
			var fallback = GetFallbackText(evt, notificationMessage, sourceType, evt.ShortcutKey.Name, notificationMessage.Message);
			var link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);

			// Passes an empty direct link and an empty topic; the empty topic skips the "under"
			// clause.
			var text = GenSingleItemNotification(notificationMessage, NotificationSourceType.Shortcut, notificationMessage.CreatorDisplayName,
				notificationMessage.Action, sourceType, link, evt.ShortcutKey.Name, evt.CreatedOn, notificationMessage.Message, null, "", false, "", fallback);
			return SlackMessageBase(link, evt.ShortcutKey.Name, text);
		}


		/// <summary>
		/// Notes are stripped of check-in tags and escaped here, so GenSingleItemNotification finds
		/// no tag and leaves them as they are instead of escaping them a second time.
		/// </summary>
		private static string GetVersionsNotification(NotificationEvent evt, NotificationMessage<VersionsPayload> notificationMessage)
		{
			var message = ReplaceSpecialChars(notificationMessage.Message?
				.Replace(CHECKIN_OPEN_TAG, "")
				.Replace(CHECKIN_CLOSE_TAG, "") ?? string.Empty);

			var msgEnries = notificationMessage.Payload.Entries;
			// With entries present, the notes become a multi-line summary: "Check in notes:", the
			// notes, then one titled group per non-empty list. Pages get links where available,
			// while components and properties get names only.
			if (msgEnries != null && msgEnries.Length > 0)
			{
				var sb = new StringBuilder();
				sb.AppendLine("Check in notes:");
				sb.AppendLine(message);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "New pages:", notificationMessage.Payload.AddedPages, true);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "Changed pages:", notificationMessage.Payload.ChangedPages, true);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "Deleted pages:", notificationMessage.Payload.DeletedPages);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "New components:", notificationMessage.Payload.AddedComponents);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "Changed components:", notificationMessage.Payload.ChangedComponents);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "Deleted components:", notificationMessage.Payload.DeletedComponents);
				ProcessVersionItemsInfo(sb, evt, notificationMessage, "Changed properties:", notificationMessage.Payload.ChangedProperties);

				// Real newlines become the two characters \n for JSON. The pieces added above were
				// already escaped, so only the builder's own line breaks are affected.
				message = sb.ToString().Replace("\r", "").Replace("\n", "\\n");
			}
			
			// The first commit is reported as a creation, whatever the message's own action is.
			var action = notificationMessage.Payload.CommitNumber == 1 ? NotificationAction.Create : notificationMessage.Action;
			var fallback = GetFallbackText(evt, notificationMessage, "team project", evt.ShortcutKey.Name, message, action);
			var historyLink = LinkUtility.GenHistoryLink(evt.ShortcutKey, notificationMessage.Payload);
			var link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);

			// historyLink goes into pageLink, but Versions pretexts use directLink, which here is
			// the shortcut link: "Name created a team project <link|Proj>".
			var text = GenSingleItemNotification(notificationMessage, NotificationSourceType.Versions, notificationMessage.CreatorDisplayName,
				action, "team project", historyLink,	evt.ShortcutKey.Name, evt.CreatedOn, message, null, link, false, "", fallback);
			return SlackMessageBase(link, evt.ShortcutKey.Name, text);
		}

		/// <summary>
		/// Appends a blank line, the escaped group title and one line per item. Null or empty lists
		/// add nothing, so an empty group leaves no heading.
		/// </summary>
		private static void ProcessVersionItemsInfo(StringBuilder messageBuilder, NotificationEvent evt, NotificationMessage<VersionsPayload> notificationMessage,
			string groupTitle, IEnumerable<ValdeRo.Shared.Models.ChangesetEntry> items, bool generateLink = false)
		{			
			if (items == null || !items.Any())
			{
				return;
			}
			
			messageBuilder.AppendLine();
			messageBuilder.AppendLine(ReplaceSpecialChars(groupTitle));
			
			foreach (var item in items)
			{
				if (!generateLink)
				{
					messageBuilder.AppendLine(ReplaceSpecialChars(item.PackageName));
				}
				else
				{
					var link = LinkUtility.GetPageVersionLink(
						new NotificationModel() { Event = evt, Message = notificationMessage },
						item
					);

					// When LinkUtility returns an empty string or "#" for an item, the line falls
					// back to the plain escaped name instead of a Slack link.
					if (string.IsNullOrEmpty(link) || link.Equals("#", StringComparison.OrdinalIgnoreCase))
					{
						messageBuilder.AppendLine(ReplaceSpecialChars(item.PackageName));
					}
					else
					{
						// This is Slack link markup <url|label>. Only the label is escaped, so the
						// angle brackets stay live.
						messageBuilder.AppendLine($"<{link}|{ReplaceSpecialChars(item.PackageName)}>");
					}
					
				}
			}
		}
		
		/// <summary>
		/// The general Disko link goes into pageLink and the link carrying note ids into
		/// directLink, which is the one the Disko pretext shows. The empty image list adds no image
		/// attachments.
		/// </summary>
		private static string GetDiskoMentionNotification(NotificationEvent evt, NotificationMessage<DiskoMentionPayload> notificationMessage)
		{
			var action = notificationMessage.Action;
			var sourceName = evt.ShortcutKey.Name;
			var fallback = GetDiskoMentionsFallbackText(evt, notificationMessage, sourceName, notificationMessage.Message);
			// A PageNote mention puts the event's SourceId in pageComponentId, and a WidgetNote
			// mention puts it in pageNoteId; the other id stays empty.
			var pageComponentId = notificationMessage.Payload.MentionType == DiskoMentionType.PageNote ? evt.SourceId.ToString() : "";
			var pageNoteId = notificationMessage.Payload.MentionType == DiskoMentionType.WidgetNote ? evt.SourceId.ToString() : "";

			var message = notificationMessage.Message;

			var text = GenSingleItemNotification(notificationMessage, NotificationSourceType.Disko, notificationMessage.CreatorDisplayName,
				action, string.Empty, LinkUtility.GenDiskoLink(evt.ShortcutKey, notificationMessage.Payload, "", ""), sourceName, evt.CreatedOn, 
				message, new List<string>(), LinkUtility.GenDiskoLink(evt.ShortcutKey, notificationMessage.Payload, pageNoteId, pageComponentId), 
				evt.ShortcutKey == null, string.Empty, fallback, true);

			return SlackMessageBase(null, evt.ShortcutKey.Name, text);
		}

		/// <summary>
		/// Produces, for example, "Name mentioned X and Y in Proj\n&lt;time&gt;: text\n\n". The
		/// message must hold a DiskoMentionPayload, since the as-cast result is dereferenced
		/// without a check.
		/// </summary>
		private static string GetDiskoMentionsFallbackText(NotificationEvent evt, NotificationMessage notificationMessage, string sourceName, string message)
		{
			var discussDm = notificationMessage as NotificationMessage<DiskoMentionPayload>;
			var action = notificationMessage.Action;
				
			string actionString;
			var payload = discussDm.Payload;
			actionString = GetMentionActionText(action, payload.MentionedUsers);

			return $"{notificationMessage.CreatorDisplayName} {actionString} in {sourceName}\n" +
			       $"{evt.CreatedOn:MM/dd/yyyy hh:mm tt}: {message}\n\n";
		}

		/// <summary>
		/// Builds a plain-text status line plus a timestamp in the 12-hour MM/dd/yyyy hh:mm tt
		/// format; OldStatus and NewStatus must be non-null.
		/// </summary>
		private static string GetProjectStatusChangedFallbackText(
			NotificationEvent evt,
			NotificationMessage<ProjectStatusChangedPayload> notificationMessage,
			string shortcutName)
		{
			var payload = notificationMessage.Payload;

			var oldName = payload.OldStatus.Name;
			var newName = payload.NewStatus.Name;

			var when = evt.CreatedOn.ToString("MM/dd/yyyy hh:mm tt");

			return $"{notificationMessage.CreatorDisplayName} changed status of {shortcutName} from {oldName} to {newName}\n" +
				   $"{when}\n\n";
		}

		/// <summary>
		/// Same shape for assignees, with each assignee value written in its default string form.
		/// </summary>
		private static string GetProjectAssigneeChangedFallbackText(
			NotificationEvent evt,
			NotificationMessage<ProjectAssigneeChangedPayload> notificationMessage,
			string shortcutName)
		{
			var payload = notificationMessage.Payload;

			var oldAssignee = payload.OldAssignee;
			var newAssignee = payload.NewAssignee;

			var when = evt.CreatedOn.ToString("MM/dd/yyyy hh:mm tt");

			return $"{notificationMessage.CreatorDisplayName} changed assignee of {shortcutName} from {oldAssignee} to {newAssignee}\n" +
				   $"{when}\n\n";
		}




		/// <summary>
		/// Produces "Creator &lt;action phrase&gt; in|on Source\n&lt;time&gt;: message\n\n", using
		/// "in" for online shortcut types and "on" otherwise. The action defaults to the message's
		/// own when none is given, and the newlines are escaped later by GenSingleItemNotification.
		/// </summary>
		private static string GetFallbackText(NotificationEvent evt, NotificationMessage notificationMessage, string noun, string sourceName, string message, NotificationAction? action = null)
		{
			if (!action.HasValue)
				action = notificationMessage.Action;

			var actionString = GetCommentActionText(action.Value, noun);
			var isOnline = evt.ShortcutKey.Type.Online();
			return $"{notificationMessage.CreatorDisplayName} {actionString} {(isOnline ? "in" : "on")} {sourceName}\n" +
			       $"{evt.CreatedOn:MM/dd/yyyy hh:mm tt}: {message}\n\n";
		}

		/// <summary>
		/// Wraps the attachments fragment into the final object, for example {"text":
		/// "&lt;link|*Proj*&gt;","unfurl_links": false,"attachments": [...]}; without a link the
		/// title is just *Proj*. Only the title is escaped here. The attachment must begin with a
		/// JSON member, since the member before it ends with a comma.
		/// </summary>
		private static string SlackMessageBase(string link, string text, string attachment)
		{
			if (text != null)
			{
				text = ReplaceSpecialChars(text);
			}

			var message = "{";

			if (link != null)
			{
				message += "\"text\": \"<" + link + "|*" + text + "*>\",";
			}
			else
			{ 
				message += "\"text\": \"*" + text + "*\",";
			}

			message += $"\"unfurl_links\": false,";
			message += attachment;
			message += "}";
			return message;
		}	
		
		/// <summary>
		/// Escapes for a JSON string, then for Slack's entity rules. Backslashes are doubled before
		/// newlines and quotes are escaped, so the backslashes those add are not doubled. &amp; is
		/// replaced before &lt; and &gt;, so the produced entities keep their ampersands. Example:
		/// a&lt;b "c" becomes a&amp;lt;b \"c\". A null message throws.
		/// </summary>
		private static string ReplaceSpecialChars(string message, bool containsLink = false)
		{
			message = message.Replace("\r", "");
			message = message.Replace("\\", "\\\\");
			message = message.Replace("\n", "\\n");
			message = message.Replace("\"", "\\\"");
			
			if (!containsLink)
			{
				// necessary escape				
				message = message.Replace("&", "&amp;");
				message = message.Replace("<", "&lt;");
				message = message.Replace(">", "&gt;");
			}
			
			return message;
		}

		/// <summary>
		/// Builds the "attachments" array, whose first object holds fallback, color, pretext, body
		/// text and ts. The pretext is the creator name, an action phrase, a connector, a Slack
		/// link to the page and an optional "under" topic.
		/// </summary>
		private static string GenSingleItemNotification(NotificationMessage notification, NotificationSourceType type, string name, NotificationAction msg, string evNoun,
		string pageLink, string pageName, DateTime time, string message, List<string> imageUrls, string directLink = "", bool isLocal = true, string topic = "", string fallBackText = "", bool isDisko = false)
		{
			// An empty body becomes a single space, so the text field is never empty.
			if (string.IsNullOrEmpty(message))
			{
				message = " ";
			}

			if (message != null)
			{
				
				if (type == NotificationSourceType.Versions)
				{
					
					// Here only Versions messages that still hold check-in tags are cleaned and
					// escaped; Versions text without tags is taken as already escaped.
					if (message.IndexOf(CHECKIN_OPEN_TAG) >= 0)
					{
						message = message.Replace(CHECKIN_OPEN_TAG, "")
							.Replace(CHECKIN_CLOSE_TAG, "");
						message = ReplaceSpecialChars(message);
					}
				}
				else
				{
					message = ReplaceSpecialChars(message);
				}
			}
	
			// The fallback's real newlines become \n escapes here, along with the other JSON and
			// entity escapes.
			fallBackText = ReplaceSpecialChars(fallBackText);

			if (pageName != null)
			{
				pageName = ReplaceSpecialChars(pageName);
			}
			
			// local open only
			directLink = isLocal ? "#" : directLink;
			pageLink = isLocal ? "#" : pageLink;

			var userActivityStr = $"{name} ";

			// Disko lists the mentioned users, and status and assignee changes use fixed verbs.
			// Every other type gets an article phrase from GetCommentActionText, and only
			// Discussion turns that phrase into a link to directLink.
			if (type == NotificationSourceType.Disko)
			{
				var discussion = notification as NotificationMessage<DiskoMentionPayload>;
				userActivityStr += GetMentionActionText(msg, discussion.Payload.MentionedUsers);
			}else if (type == NotificationSourceType.ProjectStatusChanged)
			{
				userActivityStr += "changed status of";
			}
			else if (type == NotificationSourceType.ProjectAssigneeChanged)
			{
				userActivityStr += "changed assignee of";
			}
			else
			{
				userActivityStr += GetCommentActionText(msg, evNoun, type == NotificationSourceType.Discussion ? directLink : null);
			}

			// Sets the connector after the action: Discussion adds " on the page" (or " in" with
			// isDisko) only when a page name exists, Shortcut adds a colon, and Disko adds " in".
			switch (type)
			{
				case NotificationSourceType.Discussion:
					if (!string.IsNullOrEmpty(pageName))
					{
						userActivityStr += isDisko ? " in" : " on the page";
					}
					break;
				case NotificationSourceType.Shortcut:
					userActivityStr += ":";
					break;
				case NotificationSourceType.Versions:
					break;
				case NotificationSourceType.Disko:
					if (!string.IsNullOrEmpty(pageName))
					{
						userActivityStr += " in";
					}
					break;
				default:
					break;
			}
			
			// Versions and Disko link pageName to directLink, and the other types link it to
			// pageLink. Status and assignee changes also append the old and new values in
			// backticks, such as "from `Open` to `Done`".
			switch (type)
			{
				case NotificationSourceType.Versions:
				case NotificationSourceType.Disko:
					userActivityStr += $" <{directLink}|{pageName}>";
					break;
				case NotificationSourceType.Discussion:
				case NotificationSourceType.Shortcut:
					userActivityStr += $" <{pageLink}|{pageName}>";
					break;
				case NotificationSourceType.ProjectStatusChanged:
					var statusNotification = notification as NotificationMessage<ProjectStatusChangedPayload>;
					var oldName = (notification as NotificationMessage<ProjectStatusChangedPayload>)?.Payload?.OldStatus.Name;
					var newName = statusNotification?.Payload?.NewStatus.Name;
					var statusText = $"`{oldName}` to `{newName}`";

					userActivityStr += $" <{pageLink}|{pageName}> from {statusText}";
					break;
				case NotificationSourceType.ProjectAssigneeChanged:
					var assigneeNotification = notification as NotificationMessage<ProjectAssigneeChangedPayload>;
					userActivityStr += $" <{pageLink}|{pageName}> from `{assigneeNotification?.Payload?.OldAssignee}` to `{assigneeNotification?.Payload?.NewAssignee}`";
					break;
				default:
					break;
			}


			// A non-empty topic is escaped and appended in escaped quotes, and for a Resolve
			// action it is linked to directLink. topic must be non-null.
			if (topic.Any())
			{
				topic = ReplaceSpecialChars(topic);
				if (msg == NotificationAction.Resolve)
				{
					userActivityStr += $" under <{directLink}|\\\"{topic}\\\">";
				}
				else
				{
					userActivityStr += $" under \\\"{topic}\\\"";
				}
			}
			
			// Seconds since the Unix epoch for Slack's ts field, computed from time as given,
			// without any time-zone conversion.
			var timeDiff = (time - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
			
			var fields = "\"attachments\": [";
			fields += "{";
			fields += $"\"fallback\": \"{fallBackText}\",";
			fields += "\"color\": \"#42c2f4\",";
			fields += $"\"pretext\": \"{userActivityStr}\",";
			fields += $"\"text\": \"{message}\",";
			fields += $"\"ts\": {timeDiff}";
			
			if (imageUrls != null)
			{
				foreach (var imageItem in imageUrls)
				{
					// Each image closes the current object and opens a new one, so two images give
					// [{...,"ts": n},{"text": " ","image_url": "u1"},{"text": " ","image_url":
					// "u2"}].
					fields += $"}},{{\"text\": \" \",\"image_url\": \"{imageItem}\"";
				}
			}
			
			fields += "}]";
			return fields;
		}

		/// <summary>
		/// Only Create yields text. No mentioned users gives "created mention", one gives
		/// "mentioned X", and three give "mentioned X, Y and Z", each user shown through
		/// RenderingHelpers.GetNameOrTrimmedEmail. Edit, Delete and other actions give an empty
		/// string.
		/// </summary>
		private static string GetMentionActionText(NotificationAction action, List<DiskoMentionUserInfo> mentionedUsers)
		{
			switch(action)
			{
				case NotificationAction.Create:
					if (mentionedUsers == null || !mentionedUsers.Any())
					{
						return "created mention";
					}
					IEnumerable<string> displayNames = mentionedUsers.Select(x => RenderingHelpers.GetNameOrTrimmedEmail(x.Nickname, x.DisplayEmail));
					var count = displayNames.Count();
					string names = count > 1 ? string.Join(", ", displayNames.Take(count - 1)) + " and " + displayNames.Last() : displayNames.FirstOrDefault();
					return $"mentioned {names}";
				case NotificationAction.Edit:
				case NotificationAction.Delete:
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Uses "an" for nouns starting with a, e, i, o or u, except the exact noun "user", and "a"
		/// otherwise, so "issue" becomes "an issue" and "reply" becomes "a reply". Create and Edit
		/// wrap the phrase in a Slack link when one is given. An empty noun or an unlisted action
		/// returns an empty string.
		/// </summary>
		private static string GetCommentActionText(NotificationAction action, string noun, string link = null)
		{
			if (string.IsNullOrEmpty(noun)) return string.Empty;

			var firstLetter = char.ToLower(noun[0]);
			bool needsArticle;
			switch (firstLetter)
			{
				case 'a':
				case 'e':
				case 'i':
				case 'o':
					needsArticle = true;
					break;
				case 'u':
					needsArticle = true;
					break;
				default:
					needsArticle = false;
					break;
			}

			var article = (needsArticle && noun.ToLower() != "user") ? $"an {noun}" : $"a {noun}";

			switch (action)
			{
				case NotificationAction.Create:
					return link == null ? $"created {article}" : $"created <{link}|{article}>";
				case NotificationAction.Edit:
					return link == null ? $"edited {article}" : $"edited <{link}|{article}>";
				case NotificationAction.Delete:
					return $"deleted {article}";
				case NotificationAction.Resolve:
					return $"resolved {article}";
				case NotificationAction.Unresolve:
					return $"unresolved {article}";
				default:
					return "";
			}
		}
		
		/// <summary>
		/// Returns the uppercase hex SHA-256 of the token string formatted from the lowercased path
		/// and a fixed tick count. The token therefore depends only on the path, ignoring case, and
		/// is the same on every call.
		/// </summary>
		private static string GenerateToken(string currentPath)
		{
			var start = new DateTime(2016, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			var timeSeed = start.Ticks;
			
			// Default date for old version
			var txtToEncode = string.Format(
				TOKEN_FORMAT_STRING, currentPath.ToLowerInvariant(), timeSeed);

			var bytes =SHA256.HashData(Encoding.UTF8.GetBytes(txtToEncode));
			return Convert.ToHexString(bytes); 
		}
	}
}
