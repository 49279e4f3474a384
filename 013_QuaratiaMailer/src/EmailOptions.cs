/*
 * Bundles sender, recipient, body, header and image settings for a message. Email reads only
 * FromAddress, FromName and ReplyToAddress, while EmailOptionsExtensions fills in defaults and
 * merges one set into another.
 */
using System.Collections.Generic;

namespace Quaratia.Mailer
{
    public class EmailOptions
    {
        public string FromAddress { get; set; } // Optional, default AxConfig.Current.EmailSenderAddress
        public string FromName { get; set; } // Optional, default AxConfig.Current.EmailSender
        public string ReplyToAddress { get; set; }
        public IEnumerable<string> To { get; set; }
        public Dictionary<string, string> CustomHeaders { get; set; } = new Dictionary<string, string>();
        public string Html { get; set; }
        public string Text { get; set; }
        public string Subject { get; set; }
        public List<EmailImage> Images { get; set; }
    }
}
