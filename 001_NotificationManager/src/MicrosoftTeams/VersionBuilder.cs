/*
 * Turns a version check-in notification into the ordered list of Adaptive Card elements for a
 * Teams message. GetItems adds a linked project header and a summary line from
 * GetVersionSummaryMessage, then the check-in notes. When the payload has entries, it also adds
 * one section per change group, each built by ProcessVersionItemsInfo. Display names go through
 * MicrosoftTeamsMessageUtils.ReplaceSpecialChars before they are placed into markdown-style
 * [text](link) strings, and the link targets come from LinkUtility.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using NotificationManager.MicrosoftTeams.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NotificationManager.MicrosoftTeams
{
    public static class VersionBuilder
    {
        public static List<BodyItemBase> GetItems(NotificationEvent evt, NotificationMessage<VersionsPayload> notificationMessage)
        {
            List<BodyItemBase> items = new();
            // add header
            string prjLink = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);
            string message = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(evt.ShortcutKey.Name);
            // Markdown link syntax, so a name Alpha with link L gives "[Alpha](L)" and renders as
            // a clickable heading.
            string header = $"[{message}]({prjLink})";
            items.Add(new BodyItemHeader(header));

            string versionMessage = GetVersionSummaryMessage(evt, notificationMessage);
            items.Add(new BodyItemTextBlock(versionMessage));

            string checkinMessage = string.Empty;
            if (!string.IsNullOrEmpty(notificationMessage.Message))
            {
                // The AXCHECKIN markers are removed before escaping, and the text between them is
                // kept.
                checkinMessage = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(notificationMessage.Message.Replace("<AXCHECKIN>", "").Replace("</AXCHECKIN>", ""));
            }
            // Entries only decides the layout; each group below is read from its own collection
            // and is skipped when that collection is null or empty.
            if (notificationMessage.Payload.Entries is not null && notificationMessage.Payload.Entries.Length > 0)
            {
                // Large spacing on the label and none on the notes keeps the two together as one
                // block.
                items.Add(new BodyItemTextBlock("Check in notes:") { spacing = "large" });
                items.Add(new BodyItemTextBlock(checkinMessage) { spacing = "none" });
                // Only new and changed pages get links (generateLink true), while deleted pages
                // and all component and property groups are plain names. The order of these calls
                // is the order the groups appear in the card.
                var newPageItems = ProcessVersionItemsInfo(evt, notificationMessage, "New pages:", notificationMessage.Payload.AddedPages, true);
                items.AddRange(newPageItems);
                var editedPageItems = ProcessVersionItemsInfo(evt, notificationMessage, "Changed pages:", notificationMessage.Payload.ChangedPages, true);
                items.AddRange(editedPageItems);
                var deletedPageItems = ProcessVersionItemsInfo(evt, notificationMessage, "Deleted pages:", notificationMessage.Payload.DeletedPages, false);
                items.AddRange(deletedPageItems);
                var addedCompItems = ProcessVersionItemsInfo(evt, notificationMessage, "New components:", notificationMessage.Payload.AddedComponents, false);
                items.AddRange(addedCompItems);
                var editedCompItems = ProcessVersionItemsInfo(evt, notificationMessage, "Changed components:", notificationMessage.Payload.ChangedComponents, false);
                items.AddRange(editedCompItems);
                var deletedCompItems = ProcessVersionItemsInfo(evt, notificationMessage, "Deleted components:", notificationMessage.Payload.DeletedComponents, false);
                items.AddRange(deletedCompItems);
                var editedPropertyItems = ProcessVersionItemsInfo(evt, notificationMessage, "Changed properties:", notificationMessage.Payload.ChangedProperties, false);
                items.AddRange(editedPropertyItems);
            }
            else
            {
                // With no entries, the notes appear alone with no label.
                items.Add(new BodyItemTextBlock(checkinMessage) { spacing = "large" });
            }

            return items;
        }

        /// <summary>
        /// Returns an empty list for a null or empty group, so the caller's AddRange adds nothing;
        /// otherwise it returns the title followed by one element per entry.
        /// </summary>
        private static List<BodyItemBase> ProcessVersionItemsInfo(NotificationEvent evt, NotificationMessage<VersionsPayload> notificationMessage, string groupTitle, IEnumerable<ValdeRo.Shared.Models.ChangesetEntry> items, bool generateLink = false)
        {
            List<BodyItemBase> result = new();
            if (items is null || items.Count() == 0)
            {
                return result;
            }
            result.Add(new BodyItemTextBlock(groupTitle) { spacing = "large" });

            foreach (var item in items)
            {
                string message = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(item.PackageName);
                if (generateLink)
                {
                    // NotificationModel is built here only to pass the event and message to
                    // LinkUtility.
                    var link = LinkUtility.GetPageVersionLink(new NotificationModel { Event = evt, Message = notificationMessage }, item);
                    // An empty link or "#" (in any case) means there is no usable target, so the
                    // name is shown without link syntax.
                    if (string.IsNullOrEmpty(link) || link.Equals("#", StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(new BodyItemTextBlock(message) { spacing = "none" });
                    }
                    else
                    {
                        result.Add(new BodyItemTextBlock($"[{message}]({link})") { spacing = "none" });
                    }
                }
                else
                {
                    result.Add(new BodyItemTextBlock($"{message}") { spacing = "none" });
                }
            }

            return result;
        }

        private static string GetVersionSummaryMessage(NotificationEvent evt, NotificationMessage<VersionsPayload> notificationMessage)
        {
            // A first commit is always reported as Added; CommitNumber 1 reads as added whatever
            // Action holds, while any other number uses Action.
            NotificationAction action = notificationMessage.Payload.CommitNumber == 1 ? NotificationAction.Added : notificationMessage.Action;
            string name = evt.ShortcutKey.Name;
            string link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);
            // The name is escaped only when present, and a null name leaves the bracket text empty
            // in the interpolated string.
            if (name is not null)
            {
                name = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(name);
            }
            // Produces "<creator> <action text> [name](link)", with GetCommentActionText given the
            // fixed noun "team project" and null as its third argument.
            return $"{notificationMessage.CreatorDisplayName} {MicrosoftTeamsMessageUtils.GetCommentActionText(action, "team project", null)} [{name}]({link})";
        }
    }
}
