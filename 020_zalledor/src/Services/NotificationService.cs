/*
 * Sends notification and account emails, mostly after the current HTTP response has completed and
 * then on a background email queue. Each event-specific Send method hands
 * SendInstantEmailInBackground a lambda that runs in its own NHibernate session and transaction.
 * That lambda loads the shortcut and related entities, builds a NotificationMessage, records a
 * NotificationEvent, resolves recipients, stores daily-digest recipients and mails instant
 * recipients through SendNotificationEmail. A counter on NotificationMonitorService is incremented
 * when work is registered and decremented when that work finishes or is skipped. A sampled timing
 * metric is also logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Amazon.CloudWatch.Model;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Http;
using NHibernate;
using Notification = ValdeRo.Model.NH.Notification;

namespace zalledor.Services;

public class NotificationService
{
  private readonly IBackgroundEmailSendingQueue _EmailsQueue;
  private readonly IEmailService _EmailService;
  /// <summary>
  /// Holds the InQueueOnRequestCompleted counter; each Increment in SendInstantEmailInBackground is
  /// balanced by exactly one Decrement on either the skip path or the finally block.
  /// </summary>
  private readonly NotificationMonitorService _NotificationMonitorService;
  private readonly IMetricsService _MetricsService;
  private readonly IHttpContextAccessor _HttpContextAccessor;
  private readonly IPortalService _PortalService;

  public NotificationService(
    IBackgroundEmailSendingQueue emailsQueue,
    IEmailService emailService,
    NotificationMonitorService notificationMonitorService,
    IMetricsService metricsService,
    IHttpContextAccessor httpContextAccessor,
    IPortalService portalService)
  {
    this._EmailsQueue = emailsQueue;
    this._EmailService = emailService;
    this._NotificationMonitorService = notificationMonitorService;
    this._MetricsService = metricsService;
    this._HttpContextAccessor = httpContextAccessor;
    this._PortalService = portalService;
  }

  /// <summary>
  /// Must be called while a request is active, because HttpContext is read immediately and its
  /// Response is used without a null check. The HttpContext is captured in a local so the
  /// completion callback still has it after this method returns. The action runs only after the
  /// response has been sent. If the request marked itself with RESPONSE_FAILED, no email work is
  /// queued.
  /// </summary>
  private void SendInstantEmailInBackground(
    Func<ISession, Task> action,
    string metricName)
  {
    HttpContext context = this._HttpContextAccessor.HttpContext;
    context.Response.OnCompleted(() =>
    {
      // The skip path decrements here because the queued work item, which would otherwise
      // decrement in its finally block, is never created.
      if (context.Items.ContainsKey("RESPONSE_FAILED"))
      {
        this._NotificationMonitorService.InQueueOnRequestCompleted.Decrement();
        return Task.CompletedTask;
      }

      // The callback only enqueues the work and returns at once, so sending never holds up the
      // completion of the response.
      this.SendEmailInBackground(async () =>
      {
        Stopwatch stopwatch = null;
        try
        {
          stopwatch = Stopwatch.StartNew();
          // A new session is opened because the request's session may no longer be usable once the
          // response has completed. Any entities the action needs are reloaded inside it.
          using (ISession session = Db.CreateSession())
          {
            using (ITransaction tx = session.BeginTransaction())
            {
              // The commit runs only if the action completes without an exception; an exception
              // disposes the uncommitted transaction. An early return inside an action still
              // commits whatever that action has already written.
              await action(session);
              tx.Commit();
            }
          }
        }
        finally
        {
          // This runs whether the action succeeded or threw, so the monitor counter cannot drift
          // upward on failures.
          this._NotificationMonitorService.InQueueOnRequestCompleted.Decrement();
          stopwatch?.Stop();
          // Random.Shared.Next(1, 100) returns a value from 1 to 99, so the timing metric is
          // logged on about one run in 99.
          int num = Random.Shared.Next(1, 100);
          if (num == 1)
          {
            // ElapsedMilliseconds falls back to -1 when no stopwatch was started.
            MetricDatum metricData = Metrics.GetEmailerMetricData(metricName, stopwatch?.ElapsedMilliseconds ?? -1L, Notification.SubscriptionRate.Instant.ToString());
            await this._MetricsService.LogMetricAsync(Metrics.EmailerNamespace, metricData);
          }
        }
      });
      return Task.CompletedTask;
    });
    // The increment happens at registration, before the completion callback can run, so the count
    // covers work that is still waiting for its response to finish.
    this._NotificationMonitorService.InQueueOnRequestCompleted.Increment();
  }

  /// <summary>
  /// Notifies subscribers of a status change. If the shortcut no longer exists, nothing is recorded
  /// and no mail is sent.
  /// </summary>
  public void SendProjectStatusChangedEmailInBackground(
    ProjectStatusChangedNotificationOptions notificationOptions)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      ShortcutKey shortcutKey = ShortcutKey.GetFromId(notificationOptions.ShortcutId, session);
      if (shortcutKey == null)
        return;
      NotificationMessage<ProjectStatusChangedPayload> messageModel = new NotificationMessage<ProjectStatusChangedPayload>()
      {
        Action = Quaratia.Cloud.Mailer.Templates.NotificationAction.StatusUpdated,
        CreatorEmail = notificationOptions.Creator.DisplayEmail,
        CreatorName = notificationOptions.CreatorSso?.nickname,
        CreatorAvatarUrl = notificationOptions.CreatorSso?.profileImageUrl,
        CreatorId = notificationOptions.Creator.Id,
        Message = notificationOptions.Message,
        Payload = new ProjectStatusChangedPayload()
        {
          HostUrl = notificationOptions.HostUrl,
          OldStatus = notificationOptions.OldStatus,
          NewStatus = notificationOptions.NewStatus
        }
      };
      // The event's source id is the shortcut's own id, since a status change has no separate
      // source entity.
      NotificationEvent evt = NotificationEvent.Create(shortcutKey, NotificationSourceType.Project, shortcutKey.Id, MessageJson.ToJson(messageModel), session);
      // Null is passed as the extra-user list, so recipients come only from the recipient query's
      // own rules.
      NotificationManager.NotificationRecepients recepients = NotificationManager.NotificationQueryExecutor.GetRecipientsForPublishNotesNotifications(session, evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, null);
      // Daily-digest recipients are stored in the same transaction as the event. If
      // SendNotificationEmail throws afterwards, neither the event nor the digest rows are
      // committed.
      this.StoreDailyNotificationEvents(recepients, session);
      // Each InstantUsers entry pairs a status with a user; only the User is needed for mailing.
      IEnumerable<User> users = recepients.InstantUsers.Select(x => x.Item2);
      if (users.Any())
        await this.SendNotificationEmail(evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, users);
    }, "InstantProjectStatusChangedEmailTime");
  }

  /// <summary>
  /// Like the status notification, except that the new assignee is passed as an extra recipient.
  /// </summary>
  public void SendProjectAssigneeChangedEmailInBackground(
    ProjectAssigneeChangedNotificationOptions notificationOptions)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      ShortcutKey shortcutKey = ShortcutKey.GetFromId(notificationOptions.ShortcutId, session);
      if (shortcutKey == null)
        return;
      NotificationMessage<ProjectAssigneeChangedPayload> messageModel = new NotificationMessage<ProjectAssigneeChangedPayload>()
      {
        Action = Quaratia.Cloud.Mailer.Templates.NotificationAction.AssigneeUpdated,
        CreatorEmail = notificationOptions.Creator.DisplayEmail,
        CreatorName = notificationOptions.CreatorSso?.nickname,
        CreatorAvatarUrl = notificationOptions.CreatorSso?.profileImageUrl,
        CreatorId = notificationOptions.Creator.Id,
        Message = notificationOptions.Message,
        Payload = new ProjectAssigneeChangedPayload()
        {
          HostUrl = notificationOptions.HostUrl,
          OldAssignee = notificationOptions.OldAssignee,
          NewAssignee = notificationOptions.NewAssignee,
          OldAssigneeAvatar = notificationOptions.OldAssigneeAvatar,
          NewAssigneeAvatar = notificationOptions.NewAssigneeAvatar
        }
      };
      NotificationEvent evt = NotificationEvent.Create(shortcutKey, NotificationSourceType.Assignee, shortcutKey.Id, MessageJson.ToJson(messageModel), session);
      // The new assignee, when present, goes both to the recipient query and to
      // SendNotificationEmail as the mentioned list. That list sets IsUserMentioned for that user.
      // When no assignee is set, an empty list is passed.
      List<User> assigneeUsers = notificationOptions.NewAssigneeUser != null ? new List<User>(1)
      {
        notificationOptions.NewAssigneeUser
      } : new List<User>();
      NotificationManager.NotificationRecepients recepients = NotificationManager.NotificationQueryExecutor.GetRecipientsForPublishNotesNotifications(session, evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, (IList<User>) assigneeUsers);
      this.StoreDailyNotificationEvents(recepients, session);
      IEnumerable<User> users = recepients.InstantUsers.Select(x => x.Item2);
      if (users.Any())
        await this.SendNotificationEmail(evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, users, assigneeUsers);
    }, "InstantProjectAssigneeChangedEmailTime");
  }

  /// <summary>
  /// Records a publish-note event and, unless SkipInstantNotification is set, mails the resolved
  /// recipients, including any mentioned users.
  /// </summary>
  public void SendPublishInfoEmail(ShortcutNotificationOptions notificationOptions)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      ShortcutKey shortcutKey = ShortcutKey.GetFromId(notificationOptions.ShortcutId, session);
      if (shortcutKey == null)
        return;
      NotificationMessage<ShortcutsPayload> messageModel = new NotificationMessage<ShortcutsPayload>()
      {
        Action = notificationOptions.Action,
        CreatorEmail = notificationOptions.Creator.DisplayEmail,
        CreatorName = notificationOptions.CreatorSso?.nickname,
        CreatorAvatarUrl = notificationOptions.CreatorSso?.profileImageUrl,
        CreatorId = notificationOptions.Creator.Id,
        Message = notificationOptions.Message,
        Payload = new ShortcutsPayload()
        {
          TargetPrototypeId = notificationOptions.TargetPrototypeId,
          HostUrl = notificationOptions.HostUrl,
          PublishNoteId = notificationOptions.PublishNoteId
        }
      };
      // The event is created before the skip check. With SkipInstantNotification the event is
      // still committed, but no daily or instant recipients are processed.
      NotificationEvent evt = NotificationEvent.Create(shortcutKey, NotificationSourceType.PublishNote, Guid.Empty, MessageJson.ToJson(messageModel), session);
      if (notificationOptions.SkipInstantNotification)
        return;
      NotificationManager.NotificationRecepients recepients = NotificationManager.NotificationQueryExecutor.GetRecipientsForPublishNotesNotifications(session, evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, notificationOptions.MentionedUsers);
      this.StoreDailyNotificationEvents(recepients, session);
      IEnumerable<User> users = recepients.InstantUsers.Select(x => x.Item2);
      if (users.Any())
        await this.SendNotificationEmail(evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, users, notificationOptions.MentionedUsers);
    }, "InstantPublishInfoEmailTime");
  }

  /// <summary>
  /// Notifies about a new revision. Both the shortcut and the revision must exist, otherwise the
  /// work ends without writing anything.
  /// </summary>
  public void SendCommitEmailInBackground(CommitNotificationOptions notificationOptions)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      ShortcutKey shortcutKey = ShortcutKey.GetFromId(notificationOptions.ShortcutId, session);
      Revision rev = Revision.GetById(notificationOptions.RevisionId, session);
      if (shortcutKey == null || rev == null)
        return;
      Changeset cs;
      // The result of TryParse is not checked. The code below instead tests cs for null: when it
      // is null, the revision's own message is used and Entries stays null.
      ChangesetExtensions.TryParse(rev.Changeset, out cs);
      NotificationMessage<VersionsPayload> messageModel = new NotificationMessage<VersionsPayload>()
      {
        Action = rev.IsInitial ? Quaratia.Cloud.Mailer.Templates.NotificationAction.CreateVersion : Quaratia.Cloud.Mailer.Templates.NotificationAction.NewVersion,
        CreatorEmail = rev.User.DisplayEmail,
        CreatorName = notificationOptions.CreatorSso?.nickname,
        CreatorAvatarUrl = notificationOptions.CreatorSso?.profileImageUrl,
        CreatorId = rev.User.Id,
        Message = cs != null ? cs.Message : rev.Message,
        Payload = new VersionsPayload()
        {
          ShortcutName = shortcutKey.Name,
          CommitNumber = rev.Number,
          HostUrl = notificationOptions.HostUrl,
          Entries = cs?.Entries
        }
      };
      NotificationEvent evt = NotificationEvent.Create(shortcutKey, NotificationSourceType.Commit, rev.Id, MessageJson.ToJson(messageModel), session);
      NotificationManager.NotificationRecepients recepients = NotificationManager.NotificationQueryExecutor.GetRecipientsForPublishNotesNotifications(session, evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, null);
      this.StoreDailyNotificationEvents(recepients, session);
      IEnumerable<User> users = recepients.InstantUsers.Select(x => x.Item2);
      if (users.Any())
        await this.SendNotificationEmail(evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, users);
    }, "InstantCommitEmailTime");
  }

  /// <summary>
  /// Handles comments on issues. A CommentId makes this a reply and the parent issue is taken from
  /// the comment. Without one, the issue itself is the new discussion item.
  /// </summary>
  public void SendCommentEmailInBackground(CommentNotificationOptions notificationOptions)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(notificationOptions.Shortcut, session);
      if (shortcutKey == null)
        return;
      IssueComment comment = null;
      Issue parentIssue;
      if (notificationOptions.CommentId.HasValue)
      {
        comment = IssueComment.GetFromId(notificationOptions.CommentId.Value, session);
        if (comment == null)
          return;
        parentIssue = comment.Issue;
      }
      else
        parentIssue = Issue.GetById(notificationOptions.IssueId, session);
      if (parentIssue == null)
        return;
      PrototypePackageInfo packageInfo = parentIssue.PackageInfo;
      // Thread members are gathered only for replies; a new issue starts with an empty member
      // list.
      IList<Guid> source = comment != null ? Issue.GetThreadMemberIds(parentIssue, session) : (IList<Guid>) new List<Guid>();
      DiscussionType discussionMessageType = comment != null ? DiscussionType.Reply : DiscussionType.Original;
      bool isOnlineShortcut = ShortcutFunctions.Online(shortcutKey.Type);
      // Quoted text is produced only for online shortcut types whose issue holds rich text;
      // otherwise it is empty.
      string quoted = isOnlineShortcut && parentIssue.IsRichText ? parentIssue.DescriptionRichText.GetQuotedText() : string.Empty;
      NotificationMessage<DiscussionPayload> messageModel = new NotificationMessage<DiscussionPayload>()
      {
        Action = notificationOptions.Action,
        Message = notificationOptions.Message,
        CreatorName = notificationOptions.CommenterName,
        CreatorEmail = notificationOptions.Creator?.DisplayEmail,
        CreatorId = notificationOptions.Creator?.Id ?? Guid.Empty,
        CreatorAvatarUrl = notificationOptions.CreatorSso?.profileImageUrl,
        Payload = new DiscussionPayload()
        {
          DiscussionType = discussionMessageType,
          IssueCode = parentIssue.IssueCode,
          IssueDescription = notificationOptions.IssueText,
          QuotedText = quoted,
          IssueCreator = parentIssue.Creator,
          IssueCreatorId = parentIssue.UserId,
          ShortcutName = packageInfo.ShortcutKey.Name,
          PageName = packageInfo.PageName,
          PageFileName = packageInfo.FileName,
          PageId = packageInfo.PackageId.ToString(),
          PreviousMessage = notificationOptions.PreviousMessage,
          Images = notificationOptions.ImgList?.ToList() ?? new List<string>(),
          HostUrl = notificationOptions.HostUrl,
          ThreadMemberIds = source != null ? source.ToList() : new List<Guid>()
        }
      };
      // The event source is the comment for a reply and the issue for an original post.
      NotificationEvent evt = NotificationEvent.Create(shortcutKey, NotificationSourceType.Discussion, comment != null ? comment.Id : parentIssue.Id, MessageJson.ToJson(messageModel), session);
      // A missing MentionsResult gives empty mentioned and visitor lists, so the recipient query
      // and SendNotificationEmail both receive non-null lists.
      IList<User> mentionedUsers = notificationOptions.MentionsResult?.MentionedUsers ?? (IList<User>) new List<User>();
      IList<User> visitorUsers = notificationOptions.MentionsResult?.VisitorUsers ?? (IList<User>) new List<User>();
      NotificationManager.NotificationRecepients recepients = NotificationManager.NotificationQueryExecutor.GetRecipientsForCommentNotifications(session, evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, mentionedUsers, visitorUsers, parentIssue);
      this.StoreDailyNotificationEvents(recepients, session);
      IEnumerable<User> users = recepients.InstantUsers.Select(x => x.Item2);
      if (users.Any())
        await this.SendNotificationEmail(evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, users, mentionedUsers);
    }, "InstantCommentEmailTime");
  }

  /// <summary>
  /// Notifies users mentioned in a Disko item. The event is keyed by the options' SourceId.
  /// </summary>
  public void SendDiskoMentionEmailInBackground(DiskoMentionNotificationOptions notificationOptions)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(notificationOptions.Shortcut, session);
      if (shortcutKey == null)
        return;
      // The projection to DiskoMentionUserInfo is lazy and is materialised once by ToList when the
      // payload is built.
      IEnumerable<DiskoMentionUserInfo> mentionedUsersInfo = notificationOptions.MentionsResult.MentionedUsers.Select(x => DiskoMentionUserInfo.FromUser(x));
      NotificationMessage<DiskoMentionPayload> messageModel = new NotificationMessage<DiskoMentionPayload>()
      {
        Action = notificationOptions.Action,
        Message = notificationOptions.Message,
        CreatorName = notificationOptions.MentionerName,
        CreatorEmail = notificationOptions.Creator?.DisplayEmail,
        CreatorId = notificationOptions.Creator?.Id ?? Guid.Empty,
        CreatorAvatarUrl = notificationOptions.CreatorSso?.profileImageUrl,
        Payload = new DiskoMentionPayload()
        {
          MentionType = notificationOptions.MentionType,
          SourceId = notificationOptions.SourceId,
          Content = notificationOptions.Message,
          ShortcutName = shortcutKey.Name,
          HostUrl = notificationOptions.HostUrl,
          MentionedUsers = mentionedUsersInfo.ToList()
        }
      };
      NotificationEvent evt = NotificationEvent.Create(shortcutKey, NotificationSourceType.Disko, notificationOptions.SourceId, MessageJson.ToJson(messageModel), session);
      IList<User> mentionedUsers = notificationOptions.MentionsResult?.MentionedUsers ?? (IList<User>) new List<User>();
      NotificationManager.NotificationRecepients recepients = NotificationManager.NotificationQueryExecutor.GetRecipientsForDiskoMentionsNotifications(session, evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, mentionedUsers);
      this.StoreDailyNotificationEvents(recepients, session);
      IEnumerable<User> users = recepients.InstantUsers.Select(x => x.Item2);
      if (users.Any())
        await this.SendNotificationEmail(evt, (Quaratia.Cloud.Mailer.Templates.NotificationMessage) messageModel, users, mentionedUsers);
    }, "InstantDiskoMentionEmailTime");
  }

  /// <summary>
  /// Mails the freemium users of an organization when its count of files of this type reaches the
  /// free limit.
  /// </summary>
  public void SendFreemiumLimitReachedEmail(User user, ShortcutKey shortcutKey, EmailContext emailContext)
  {
    this.SendInstantEmailInBackground(async session =>
    {
      // Only prototypes and Disko types are counted against a limit.
      if (shortcutKey.Type != FileType.Prototype && !shortcutKey.Type.Disko())
        return;
      Filesystem dbContainer = Filesystem.GetByShortcut(shortcutKey, session);
      // Shared asset filesystems are not counted, so they never trigger the email.
      if (dbContainer.IsSharedAssetFilesystem())
        return;
      SubInstance organization = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session, false);
      // The work stops for a missing organization, an empty id, a sub-instance or a subscribed
      // organization. Because of short-circuiting, the portal subscription call is made only when
      // the cheaper checks pass.
      if (organization == null || organization.Id == Guid.Empty || organization.IsSubInstance || await this._PortalService.IsSubscribedAsync(organization))
        return;
      List<UserToSubInstance> all = UserToSubInstance.GetUserToSubInstancesBySubId(organization.Id, session);
      // First throws InvalidOperationException when the user has no membership record in the
      // organization. That ends the work, rolls back and sends no mail.
      UserToSubInstance recipUserSubRecord = all.First<UserToSubInstance>((Func<UserToSubInstance, bool>) (u => u.UserId == user.Id));
      // Recipients are the organization members of type FreemiumUser or FreemiumAdmin, looked up
      // as users by their ids.
      IEnumerable<User> users = User.GetUsersByGuid((IList<Guid>) all.Where<UserToSubInstance>((Func<UserToSubInstance, bool>) (u => u.Type == User.UserType.FreemiumUser || u.Type == User.UserType.FreemiumAdmin)).Select<UserToSubInstance, Guid>((Func<UserToSubInstance, Guid>) (a => a.UserId)).ToList<Guid>(), session, false, false);
      List<string> recipients = users.Select<User, string>((Func<User, string>) (a => a.Email)).ToList<string>();
      // A Publisher is not among the freemium types above, so the triggering user is added
      // separately in that case.
      if (recipUserSubRecord.Type == User.UserType.Publisher)
        recipients.Add(user.Email);
      // For example, a prototype has a limit of 10 and a Disko file a limit of 3.
      int limit = shortcutKey.Type == FileType.Prototype ? 10 : 3;
      int currentCount = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, shortcutKey.Type);
      // Only an exact match sends. With 10 prototypes the mail goes out; with 9 or 11 it does not,
      // so later files do not repeat it.
      if (currentCount != limit)
        return;
      FreemiumLimitReachedEmailModel messageModel = new FreemiumLimitReachedEmailModel()
      {
        Organization = organization,
        FileType = shortcutKey.Type,
        Context = emailContext
      };
      // Emails are sent one after another. An exception ends the loop, and the remaining addresses
      // are not mailed.
      foreach (string email in recipients)
        await this._EmailService.FreemiumLimitReached(email, messageModel, messageModel.Context);
    }, "InstantFreemiumLimitReachedEmailTime");
  }

  /// <summary>
  /// Links the event to each daily-subscription user so that the event can be included in a later
  /// digest. Null recipients, a null list or an empty list write nothing.
  /// </summary>
  private void StoreDailyNotificationEvents(
    NotificationManager.NotificationRecepients recepients,
    ISession session)
  {
    if (recepients == null || recepients.DailyUsers == null || !recepients.DailyUsers.Any<(UserStatus, User)>())
      return;
    NotificationEventToUser.Create(recepients.NotificationEventId, recepients.ShortcutId, recepients.FilesystemId, recepients.DailyUsers, session);
  }

  /// <summary>
  /// The welcome mail goes straight to the background queue without waiting for the response to
  /// complete. It does not touch the monitor counter and logs no timing metric.
  /// </summary>
  public void SendWelcomeEmail(string email, EmailContext emailContext)
  {
    this.SendEmailInBackground(async () => await this._EmailService.WelcomeEmail(email, new WelcomeEmailModel() { IsSubInstance = emailContext.IsSubInstance }, emailContext));
  }

  /// <summary>
  /// The argument the queue passes to the work item is discarded; the action runs unchanged.
  /// </summary>
  public void SendEmailInBackground(Func<Task> action)
  {
    this._EmailsQueue.QueueBackgroundWorkItem(async _ => await action());
  }

  /// <summary>
  /// Mails one notification to each distinct recipient. The avatar, images and email context are
  /// prepared once, and only the per-recipient fields change inside the loop. For each recipient it
  /// sets the time zone, address, visitor flag and mention and thread flags before sending.
  /// </summary>
  public async Task SendNotificationEmail(
    NotificationEvent notificationEvent,
    Quaratia.Cloud.Mailer.Templates.NotificationMessage notificationMessage,
    IEnumerable<User> allRecipients,
    IEnumerable<User> mentionedUsers = null)
  {
    // A null or empty recipient set returns before any model work or metrics are logged.
    if (allRecipients == null || !allRecipients.Any())
      return;
    // Duplicates are removed with IdObjectComparer, so a user who comes from several lists gets
    // one email.
    IEnumerable<User> users = allRecipients.Distinct<User>(IdObjectComparer<User>.Instance);
    NotificationModel model = new NotificationModel()
    {
      Event = notificationEvent,
      Message = notificationMessage
    };
    await model.SetSenderAvatar(notificationMessage.CreatorAvatarUrl);
    await model.BuildEmailImages();
    // The context depends only on the event and message, so one instance serves every recipient.
    EmailContext emailContext = NotificationService.GetEmailContext(notificationEvent, notificationMessage);
    int successCount = 0;
    int failCount = 0;
    foreach (User recipient in users)
    {
      try
      {
        // The model is reused between recipients, and Cleanup runs first so state from the
        // previous recipient does not carry over.
        model.Cleanup();
        model.SetTimeZone(recipient.LocalTimeZone);
        model.RecipientEmail = recipient.Email;
        model.RecipientUserId = recipient.Id;
        model.RecipientIsVisitor = recipient.IsVisitor;
        // A recipient counts as mentioned when their Id appears in mentionedUsers; a null list
        // means no one is mentioned.
        model.IsUserMentioned = mentionedUsers != null && mentionedUsers.Any<User>(x => x.Id == recipient.Id);
        model.InReplyToItemOwner = DiscussionPayload.IsReplyToItemOwner(recipient, notificationMessage.PayloadObject);
        model.IsUserThreadMember = DiscussionPayload.IsUserThreadMember(recipient, notificationMessage.PayloadObject);
        // A failed send is logged and counted, and the loop continues with the next recipient.
        await this._EmailService.Notification(recipient.Email, model, emailContext);
        ++successCount;
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        ++failCount;
      }
    }
    // Both counts are logged once per call. For example, five recipients with one failure log
    // AsapEmailSuccess 4 and AsapEmailFail 1.
    await this._MetricsService.LogMetricAsync("AxShare/Notifications", (metricName: "AsapEmailSuccess", value: successCount), (metricName: "AsapEmailFail", value: failCount));
  }

  /// <summary>
  /// The host URL comes from the message payload and the CDN URL from the current configuration.
  /// The sub-instance values come from the event's shortcut.
  /// </summary>
  private static EmailContext GetEmailContext(
    NotificationEvent evt,
    Quaratia.Cloud.Mailer.Templates.NotificationMessage notificationMessage)
  {
    EmailContext emailContext = new EmailContext()
    {
      HostUrl = LinkUtility.GetHostUrl(notificationMessage.PayloadObject, true),
      CdnUrl = AxConfig.Current.CdnUrl,
      SubInstanceId = evt.ShortcutKey.SubInstanceId,
      IsSubInstance = evt.ShortcutKey.SubInstanceId != SubInstance.AXSHARE_SUBINSTANCE_ID
    };
    return emailContext;
  }
}
