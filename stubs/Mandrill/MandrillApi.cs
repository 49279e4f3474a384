// Stands in for the Mandrill package's API client (not served here; the Mandrill service cannot be
// reached from this machine). SendMessage hands the message on to an outbox folder on this machine:
// each accepted message is written there as an .eml file (MIME, with its inline images). The folder
// is MANDRILL_OUTBOX, or "mandrill-outbox" under the temp folder. Each recipient gets the status the
// hand-over gave: Sent, Invalid for an address that does not parse, Rejected when no API key is set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mandrill.Models;
using Mandrill.Requests.Messages;
using MimeKit;

namespace Mandrill
{
    public class MandrillApi
    {
        private readonly string _ApiKey;

        public MandrillApi(string apiKey, bool async = false)
        {
            _ApiKey = apiKey;
        }

        public static string OutboxFolder =>
            Environment.GetEnvironmentVariable("MANDRILL_OUTBOX") is { Length: > 0 } folder ? folder : Path.Combine(Path.GetTempPath(), "mandrill-outbox");

        public async Task<List<EmailResult>> SendMessage(SendMessageRequest request)
        {
            var message = request.Message;
            var results = new List<EmailResult>();
            var mime = new MimeMessage { Subject = message.Subject };
            mime.From.Add(new MailboxAddress(message.FromName, message.FromEmail));
            foreach (var to in message.To)
            {
                var status = !MailboxAddress.TryParse(to.Email, out var address) ? EmailResultStatus.Invalid
                    : string.IsNullOrEmpty(_ApiKey) ? EmailResultStatus.Rejected : EmailResultStatus.Sent;
                if (status == EmailResultStatus.Sent)
                {
                    mime.To.Add(address);
                }
                results.Add(new EmailResult { Email = to.Email, Status = status });
            }
            if (mime.To.Count == 0)
            {
                return results;
            }

            foreach (var header in message.Headers)
            {
                mime.Headers.Add(header.Key, header.Value);
            }
            var body = new BodyBuilder { HtmlBody = message.Html, TextBody = message.Text };
            foreach (var image in message.Images ?? Enumerable.Empty<Image>())
            {
                var resource = body.LinkedResources.Add(image.Name, Convert.FromBase64String(image.Content), ContentType.Parse(image.Type));
                resource.ContentId = image.Name;
            }
            mime.Body = body.ToMessageBody();

            Directory.CreateDirectory(OutboxFolder);
            await mime.WriteToAsync(Path.Combine(OutboxFolder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml"));
            return results;
        }
    }
}
