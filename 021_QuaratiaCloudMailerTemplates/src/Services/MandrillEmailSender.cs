/*
 * Sends one email through the Mandrill API, mapping the generic email options onto a Mandrill
 * message with open tracking and merging enabled. The API client is created once per sender from
 * the configured key and reused by every send. A send succeeds only when the first result entry
 * reports Sent or Queued. Any other status raises an exception whose message masks the first
 * recipient's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Config;
using Mandrill;
using Mandrill.Models;
using Mandrill.Requests.Messages;
using Quaratia.Mailer;
using Quaratia.Mailer.Utility;

namespace Quaratia.Cloud.Mailer.Templates.Services
{
    public class MandrillEmailSender : EmailSender
    {
        private readonly MandrillApi _api;

        public MandrillEmailSender()
        {
            _api = new MandrillApi(AxConfig.Current.MandrillApiKey, async: true);
        }

        protected override async Task SendEmailAsync(EmailOptions emailOptions)
        {
            // Runs before any mapping or network call, so a rejection here leaves nothing sent.
            emailOptions.EnsureRequiredOptions();
            var emailAddressList = new List<EmailAddress>();
            emailAddressList.AddRange(emailOptions.To.Select(x => new EmailAddress(x)));
            var emailMessage = new EmailMessage
            {
                To = emailAddressList.ToArray(),
                InlineCss = false,
                TrackOpens = true,
                Merge = true,
                PreserveRecipients = true,
                Html = emailOptions.Html,
                Text = emailOptions.Text,
                Subject = emailOptions.Subject,
                FromEmail = emailOptions.FromAddress,
                FromName = emailOptions.FromName,
            };
            // Mailchimp won't allow setting the Reply-To header to empty
            // and then also setting FromEmail to the same as the Reply-To.
            // If we do both it ends up missing both headers.
            if (!string.IsNullOrEmpty(emailOptions.ReplyToAddress))
            {
                emailMessage.AddHeader("Reply-To", emailOptions.ReplyToAddress);
            }
            foreach (var header in emailOptions.CustomHeaders)
            {
                emailMessage.AddHeader(header.Key, header.Value);
            }

            // Null Images leaves the message without images; otherwise each image is copied field
            // by field through a lazy projection.
            emailMessage.Images = emailOptions.Images?.Select(x => new Mandrill.Models.Image
            {
                Content = x.Content,
                Name = x.Name,
                Type = x.Type
            });
            var result = await _api.SendMessage(new SendMessageRequest(emailMessage));
            // Only the status of the first entry in the result is read.
            var status = result[0].Status;

            if (status != EmailResultStatus.Sent && status != EmailResultStatus.Queued)
            {
                var email = emailMessage.To.First().Email;
                var maskedEmail = $"{email[0]}***{email.Substring(email.IndexOf("@"))}";
                var exception = new Exception($"Message Failed to Send. Status: {status}. Subject: {emailOptions.Subject}, To: {maskedEmail}");
                // Tags the exception in its Data dictionary so that handlers can recognise this
                // failure without parsing the message.
                exception.Data.Add("QuaratiaError", "MandrilEmailSendFailed");
                throw exception;
            }
        }
    }
}
