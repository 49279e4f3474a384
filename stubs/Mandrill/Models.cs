// Stands in for the models of the Mandrill package (not served here): the message, addresses,
// inline images and per-recipient results that MandrillApi.SendMessage takes and gives back.
using System.Collections.Generic;

namespace Mandrill.Models
{
    public class EmailAddress
    {
        public EmailAddress(string email)
        {
            Email = email;
        }

        public string Email { get; set; }
    }

    public class Image
    {
        public string Content { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class EmailMessage
    {
        public EmailAddress[] To { get; set; }
        /// <summary>
        /// These four flags are only stored: the SendMessage of this stub never reads them, while
        /// the Mandrill service acts on them (inlining CSS, tracking opens, merging tags, showing
        /// every recipient to the others).
        /// </summary>
        public bool InlineCss { get; set; }
        public bool TrackOpens { get; set; }
        public bool Merge { get; set; }
        public bool PreserveRecipients { get; set; }
        public string Html { get; set; }
        public string Text { get; set; }
        public string Subject { get; set; }
        public string FromEmail { get; set; }
        public string FromName { get; set; }
        public IEnumerable<Image> Images { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();

        public void AddHeader(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    public enum EmailResultStatus
    {
        Sent,
        Queued,
        Rejected,
        Invalid,
    }

    public class EmailResult
    {
        public string Email { get; set; }
        public EmailResultStatus Status { get; set; }
    }
}

namespace Mandrill.Requests.Messages
{
    public class SendMessageRequest
    {
        public SendMessageRequest(Mandrill.Models.EmailMessage message)
        {
            Message = message;
        }

        public Mandrill.Models.EmailMessage Message { get; }
    }
}
