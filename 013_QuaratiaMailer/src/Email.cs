/*
 * Sends mail through the SMTP server named in configuration. Each public method passes the private
 * SendEmailDefaultSmtp a factory that builds the MailMessage. That method returns early when
 * emails are disabled. Otherwise it runs the build-and-send step through RetryAction with a new
 * SmtpClient whose host, port, credentials and SSL flag all come from AxConfig.Current. The static
 * Sender gives callers a ready instance, and the virtual methods can be overridden.
 */
using System;
using ValdeRo.Config;
using System.Net;
using System.Net.Mail;
using ValdeRo.Utility;
using Quaratia.Mailer.Utility;

namespace Quaratia.Mailer
{
    public class Email
    {
        /// <summary>
        /// Default Email Sender, no dependancies
        /// </summary>
        public static Email Sender { get; private set; }

        /// <summary>
        /// Runs before any static member of Email is first used, so callers always find Sender set.
        /// </summary>
        static Email()
        {
            Sender = new Email();
        }

        public virtual void SendEmailWithDefaultSmtp(string to, string subject, string body, string bcc = "", EmailOptions options = null, Format format = Format.PlainText)
        {
            // Null options become an empty set, and EnsureRequiredOptions then fills in the From
            // address and name. When the caller passes an options object, those values are written
            // into it.
            if (options == null)
            {
                options = new EmailOptions();
            }
            options.EnsureRequiredOptions();
            SendEmailDefaultSmtp(() =>
            {
                var mailMessage = new MailMessage
                {
                    From = new MailAddress(options.FromAddress, options.FromName),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = format == Format.Html
                };

                mailMessage.To.Add(to);
                if (!string.IsNullOrEmpty(options.ReplyToAddress))
                {
                    mailMessage.ReplyTo = new MailAddress(options.ReplyToAddress);
                }

                // The empty-string default means no Bcc recipient is added.
                if (bcc.Length > 0)
                {
                    mailMessage.Bcc.Add(bcc);
                }

                return mailMessage;
            });
        }

        public virtual void SendEmailToFogbugz(string subject, string body)
        {
            SendEmailDefaultSmtp(() =>
            {
                // Tags the sender address with a random non-negative number, so the From address
                // changes from message to message.
                var support = $"support+{Random.Shared.Next()}@company.example";
                    
                return new MailMessage
                {
                    From = new MailAddress(support, "Example Software"),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = false,
                    To =
                        {
                            "bugz@company.example"
                        }
                };
            });
        }

        private MailMessage SendEmailDefaultSmtp(Func<MailMessage> makeMessage)
        {
            // When emails are disabled, no message is built or sent and null is returned.
            if (!AxConfig.Current.EmailsEnabled)
            {
                return null;
            }

            MailMessage successfulMailMessage = null;
            ValdeRo.Utility.Utility.RetryAction(() =>
            {
                // Cleared at the start of each run of the action and set only after Send returns,
                // so it holds a message only when a send completed.
                successfulMailMessage = null;
                var mailMessage = makeMessage();
                var smtpClient = new SmtpClient(AxConfig.Current.SmtpHost, AxConfig.Current.SmtpPort.Value)
                {
                    Credentials = new NetworkCredential(AxConfig.Current.SmtpLogin, AxConfig.Current.SmtpPassword),
                    EnableSsl = AxConfig.Current.SmtpSsl
                };

                smtpClient.Send(mailMessage);
                successfulMailMessage = mailMessage;
            });
            return successfulMailMessage;
        }
    }
}
