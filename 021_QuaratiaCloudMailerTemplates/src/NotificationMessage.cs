/*
 * Defines the message that a notification email describes. It holds the action, the text, the
 * creator details and a payload. The non-generic base lets code read PayloadObject and creator
 * fields without knowing the payload type. The generic subclass stores the typed payload that gets
 * serialized.
 */
using Newtonsoft.Json;
using System;

namespace Quaratia.Cloud.Mailer.Templates
{
    public abstract class NotificationMessage
    {
        /// <summary>
        /// Excluded from JSON, because the typed Payload property of the generic subclass already
        /// carries the same object.
        /// </summary>
        [JsonIgnore]
        public abstract IPayload PayloadObject { get; }

        public NotificationAction Action { get; set; }
        public string Message { get; set; }
        private string _creatorEmail;

        /// <summary>
        /// Falls back to Creator while no email was stored. For example, with only Creator set,
        /// both properties return the same string.
        /// </summary>
        public string CreatorEmail
        {
            get
            {
                if(string.IsNullOrEmpty(_creatorEmail))
                    return Creator;
                return _creatorEmail;
            }
            set
            {
                _creatorEmail = value;
            }
        }

        public string CreatorName { get; set; }

        /// <summary>
        /// Uses the fallback-aware CreatorEmail, so a message with only Creator set still gets a
        /// display name.
        /// </summary>
        public string CreatorDisplayName => RenderingHelpers.GetNameOrTrimmedEmail(CreatorName, CreatorEmail);

        public string Creator { get; set; }
        public Guid CreatorId { get; set; }
        public string CreatorAvatarUrl { get; set; }
    }

    public class NotificationMessage<TPayload> : NotificationMessage
        where TPayload : IPayload
    {
        [JsonIgnore]
        public override IPayload PayloadObject { get => Payload; }

        public TPayload Payload { get; set; }
    }
}
