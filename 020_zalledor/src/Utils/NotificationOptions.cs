/*
 * Property bags that describe notifications. The abstract base holds the action, the shortcut, the
 * creator, the host URL and the message shared by every kind. Each subclass adds the data for one
 * kind: project status, assignee change, shortcut, commit, comment, or Disko mention. The comment
 * and Disko mention options carry the MentionsResult produced by MentionsService.
 */
using System;
using System.Collections.Generic;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Services;
using Quaratia.Cloud.Mailer.Templates;
using zalledor.Utils;
using NHibernate;
using MentionsResult = zalledor.Services.MentionsResult;
using Newtonsoft.Json;

namespace zalledor.Utils
{
    /// <summary>
    /// Abstract, so only a concrete subclass can be created.
    /// </summary>
    public abstract class NotificationOptions
    {
        public NotificationAction Action { get; set; }

        public Guid ShortcutId { get; set; }

        public string Shortcut { get; set; }

        public User Creator { get; set; }

        public SsoResponse CreatorSso { get; set; }

        public string HostUrl { get; set; }

        public string Message { get; set; }
    }

    public class ProjectStatusChangedNotificationOptions : NotificationOptions
    {
        public ShortcutStatus OldStatus { get; set; }

        public ShortcutStatus NewStatus { get; set; }
    }

    public class ProjectAssigneeChangedNotificationOptions : NotificationOptions
    {
        /// <summary>
        /// Because these are required members, an object initializer that omits either one fails to
        /// compile.
        /// </summary>
        public required string OldAssignee { get; set; }

        public required string NewAssignee { get; set; }

        public User NewAssigneeUser { get; set; }

        public string OldAssigneeAvatar { get; set; }

        public string NewAssigneeAvatar { get; set; }
    }

    public class ShortcutNotificationOptions : NotificationOptions
    {
        /// <summary>
        /// Nullable, so a shortcut notification can carry no publish note id.
        /// </summary>
        public Guid? PublishNoteId { get; set; } 

        public IList<User> MentionedUsers { get; set; }

        /// <summary>
        /// Defaults to Guid.Empty when the initializer does not set it.
        /// </summary>
        public Guid TargetPrototypeId { get; set; } = Guid.Empty;

        public bool SkipInstantNotification { get; set; }
    }

    public class CommitNotificationOptions : NotificationOptions
    {
        public Guid RevisionId { get; set; }
    }

    public class CommentNotificationOptions : NotificationOptions
    {
        public string CommenterName { get; set; }

        public Guid IssueId { get; set; }

        /// <summary>
        /// Nullable, unlike IssueId, so the comment id may be absent while the issue id is always
        /// present.
        /// </summary>
        public Guid? CommentId { get; set; }

        public IEnumerable<string> ImgList { get; set; }

        public string PreviousMessage { get; set; }

        public string IssueText { get; set; }
        
        /// <summary>
        /// Resolves to zalledor.Services.MentionsResult through the using alias at the top of this
        /// file.
        /// </summary>
        public MentionsResult MentionsResult { get; set; }
    }

    public class DiskoMentionNotificationOptions : NotificationOptions
    {
        public Guid SourceId { get; set; }

        /// <summary>
        /// Fully qualified, so it names the mailer templates' DiskoMentionType.
        /// </summary>
        public Quaratia.Cloud.Mailer.Templates.DiskoMentionType MentionType { get; set; }

        public string MentionerName { get; set; }

        public MentionsResult MentionsResult { get; set; }
    }
}
