/*
 * Plain data holders: one pending delivery of a notification event to a user, and an event's
 * recipients split into instant and daily sets.
 */
using System;
using System.Collections.Generic;
using NH = ValdeRo.Model.NH;

namespace NotificationManager
{
    /// <summary>
    /// A struct, so assigning or passing it copies every property; the debugger shows event, user
    /// and email.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{NotificationEventId} {UserId} {Email}")]
    public struct NotificationToSend
    {
        public string Email { get; set; }
        public string SlackUrl { get; set; }
        public string MsTeamsUrl { get; set; }
        public Guid UserId { get; set; }
        public Guid SubInstanceId { get; set; }
        public Guid NotificationEventId { get; set; }
        public bool IsMention { get; set; }
    }

    public class NotificationRecepients
    {
        /// <summary>
        /// Duplicates are judged by default equality of both tuple parts, status and user together.
        /// </summary>
        public HashSet<(NH.UserStatus status, NH.User user)> InstantUsers { get; set; }
        public HashSet<(NH.UserStatus status, NH.User user)> DailyUsers { get; set; }
        public Guid NotificationEventId { get; set; }
        public Guid ShortcutId { get; set; }
        public Guid FilesystemId { get; set; }
    }
}
