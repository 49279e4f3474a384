/*
 * Sends email over SMTP with MailKit, building a MIME message from the generic options and from
 * sender settings read from configuration. The overridden entry point reads host, port, SSL and
 * credentials from configuration and passes them to the public overload. That overload builds the
 * message and either sends it on a fresh client or, when tracing is on, runs a diagnostic send.
 * The traced path records the SMTP conversation and the server capabilities, masks the credentials
 * in that record, and always ends by throwing it as an exception message, even after a successful
 * send.
 */
using ValdeRo.Config;
using Quaratia.Mailer;
using Quaratia.Mailer.Templates;
using Quaratia.Mailer.Utility;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Quaratia.Cloud.Mailer.Templates.Services
{
    public class SmtpEmailSender : EmailSender
    {
        public SmtpEmailSender()
        {
        }

        protected override async Task SendEmailAsync(EmailOptions emailOptions)
        {
            // TraceEnabled is not set here, so this path never traces; only callers of the public
            // overload that set TraceEnabled get the diagnostic send.
            var smtpOptions = new SmtpEmailSenderOptions
            {
                SmtpHost = AxConfig.Current.SmtpHost,
                SmtpPort = AxConfig.Current.SmtpPort,
                SmtpSsl = AxConfig.Current.SmtpSsl,
                SmtpLogin = AxConfig.Current.SmtpLogin,
                SmtpPassword = AxConfig.Current.SmtpPassword
            };

            await SendEmailAsync(emailOptions, smtpOptions);
        }
        public async Task SendEmailAsync(EmailOptions emailOptions, SmtpEmailSenderOptions smtpOptions)
        {
            emailOptions.EnsureRequiredOptions();

            var senderAddress = AxConfig.Current.EmailSenderAddress;
            var sender = AxConfig.Current.EmailSender;
            // The Sender header comes from configuration while From comes from the options, so the
            // two can name different mailboxes.
            var message = new MimeMessage
            {
                Subject = emailOptions.Subject,
                Sender = new MailboxAddress(sender, senderAddress)
            };

            message.From.Add(new MailboxAddress(emailOptions.FromName, emailOptions.FromAddress));
            // Reply-To always repeats the From address here, unlike the Mandrill sender, which
            // takes it from ReplyToAddress.
            message.Headers.Add("Reply-To", emailOptions.FromAddress);
            foreach (var header in emailOptions.CustomHeaders)
            {
                message.Headers.Add(header.Key, header.Value);
            }

            foreach (var address in emailOptions.To)
            {
                // MailboxAddress.Parse throws on an address it cannot parse, which aborts the send
                // before any connection is opened.
                message.To.Add(MailboxAddress.Parse(address));
            }

            var builder = new BodyBuilder { HtmlBody = emailOptions.Html, TextBody = emailOptions.Text };
            if (emailOptions.Images != null)
            {
                foreach (var image in emailOptions.Images)
                {
                    // Image content must be Base64; anything else makes FromBase64String throw
                    // FormatException.
                    var bytes = Convert.FromBase64String(image.Content);
                    ContentType.TryParse(image.Type, out var contentType);
                    var linkedResource = builder.LinkedResources.Add(image.Name, bytes, contentType);
                    // The content ID is the image name, so the HTML body refers to an image named
                    // logo.png as cid:logo.png.
                    linkedResource.ContentId = image.Name;
                    linkedResource.ContentLocation = new Uri("cid:" + image.Name);
                }
            }

            message.Body = builder.ToMessageBody();

            // The traced path throws in every case, so a traced call never returns normally.
            if (smtpOptions.TraceEnabled)
            {
                await FailWithProtocolTracing(smtpOptions, message);
            }
            else
            {
                using (var client = new SmtpClient())
                {
                    await SendEmail(client, smtpOptions, message);
                }
            }
        }

        /// <summary>
        /// Connects, checks the connection security, authenticates when both credentials are
        /// present, sends, and disconnects unless leaveConnected is set. onConnected runs before
        /// the security check, so the trace records the connection state even when that check
        /// throws.
        /// </summary>
        private static async Task SendEmail(
            SmtpClient client, SmtpEmailSenderOptions smtpOptions, MimeMessage message,
            bool leaveConnected = false, Action<SmtpClient> onConnected = null)
        {
            // The configured timeout is in seconds and MailKit expects milliseconds, so 30 becomes
            // 30000.
            client.Timeout = AxConfig.Current.SmtpTimeoutSeconds * 1000;
            // With SSL requested, Auto lets MailKit choose SSL or STARTTLS for the port and
            // server, while None forces a plain connection. A null port becomes 0, which MailKit
            // treats as the default port for the chosen option.
            var secureOption = smtpOptions.SmtpSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None;
            await client.ConnectAsync(smtpOptions.SmtpHost, smtpOptions.SmtpPort.GetValueOrDefault(), secureOption);

            onConnected?.Invoke(client);

            // Rejects any mismatch, for example SSL requested but Auto ending on a plain
            // connection because the server offered no STARTTLS.
            if (client.IsSecure != smtpOptions.SmtpSsl) {
                throw new Exception(
                    $"Expected {(smtpOptions.SmtpSsl ? "secure" : "non-secure")} SMTP connection, " +
                    $"but established connection was {(client.IsSecure ? "secure" : "non-secure")}."
                );
            }

            // Authentication is skipped when either the login or the password is empty.
            if (!string.IsNullOrEmpty(smtpOptions.SmtpLogin) && !string.IsNullOrEmpty(smtpOptions.SmtpPassword))
            {
                await client.AuthenticateAsync(smtpOptions.SmtpLogin, smtpOptions.SmtpPassword);
            }

            await client.SendAsync(message);

            if (!leaveConnected)
            {
                await client.DisconnectAsync(quit: true);
            }
        }

        /// <summary>
        /// Runs a full send on a logging client, writes a summary of the outcome, the settings and
        /// the server capabilities, then throws the whole log as an exception message whether the
        /// send worked or not. A send exception is captured rather than rethrown so the summary is
        /// always written, and its text is appended last.
        /// </summary>
        private async Task FailWithProtocolTracing(SmtpEmailSenderOptions smtpOptions, MimeMessage message)
        {
            var log = await WithTracedClient(async (client, logger) =>
            {
                bool success = false;
                Exception capturedException = null;

                try
                {
                    // leaveConnected keeps the session open so that the capabilities can still be
                    // read in the finally block, which closes the connection itself.
                    await SendEmail(client, smtpOptions, message, leaveConnected: true, onConnected: (_) =>
                    {
                        logger.WriteLine($"The SMTP server connection was {(client.IsSecure ? "secure" : "non-secure")}.");
                    });

                    success = true;
                }
                catch (Exception e)
                {
                    capturedException = e;
                }
                finally
                {
                    logger.WriteLine($"Send Email Result: {(success ? "Success" : "Failure")}.");
                    logger.WriteLine($"SMTP Host: {smtpOptions.SmtpHost}");
                    logger.WriteLine($"SMTP Port: {smtpOptions.SmtpPort}");
                    logger.WriteLine($"SMTP SSL Enabled: {smtpOptions.SmtpSsl}");
                    // Only whether the login and password are empty is logged here, not their
                    // values.
                    logger.WriteLine($"SMTP Login Empty: {string.IsNullOrEmpty(smtpOptions.SmtpLogin)}");
                    logger.WriteLine($"SMTP Password Empty: {string.IsNullOrEmpty(smtpOptions.SmtpPassword)}");
                    logger.WriteLine($"Authentication Result: {(client.IsAuthenticated ? "Success" : "Failure")}.");

                    // Each capability check adds a line only when the server announced that
                    // extension.
                    if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                    {
                        foreach (var mechanism in client.AuthenticationMechanisms)
                        {
                            logger.WriteLine($"The SMTP server supports the following SASL mechanisms: {mechanism}");
                        }
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.RequireTLS))
                    {
                        logger.WriteLine("The SMTP server supports REQUIRETLS extension.");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.EnhancedStatusCodes))
                    {
                        logger.WriteLine("The SMTP server supports ENHANCEDSTATUSCODES extension.");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.Chunking))
                    {
                        logger.WriteLine("The SMTP server supports CHUNKING extension.");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.Pipelining))
                    {
                        logger.WriteLine("The SMTP server supports PIPELINING extension.");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.Size))
                    {
                        logger.WriteLine($"The SMTP server has a size restriction on messages: {client.MaxSize}");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.Dsn))
                    {
                        logger.WriteLine("The SMTP server supports delivery-status notifications");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.EightBitMime))
                    {
                        logger.WriteLine("The SMTP server supports Content-Transfer-Encoding: 8bit");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.BinaryMime))
                    {
                        logger.WriteLine("The SMTP server supports Content-Transfer-Encoding: binary");
                    }

                    if (client.Capabilities.HasFlag(SmtpCapabilities.UTF8))
                    {
                        logger.WriteLine("The SMTP server supports UTF-8 in message headers");
                    }

                    await client.DisconnectAsync(quit: true);

                    if (capturedException != null)
                    {
                        logger.WriteLine(capturedException.ToString());
                    }
                }
            });

            // The protocol log can contain the raw credentials, so both are masked before the log
            // leaves this method.
            log = SanitizeLog(log, smtpOptions.SmtpLogin);
            log = SanitizeLog(log, smtpOptions.SmtpPassword);

            try
            {
                // AUTH PLAIN sends the login and password as one Base64 string that the plain
                // masks above would not match; computing the same string locally lets it be masked
                // as well. Failures here are ignored, leaving the earlier masks in place.
                var plain = new SaslMechanismPlain(new NetworkCredential(smtpOptions.SmtpLogin, smtpOptions.SmtpPassword));
                var response = plain.Challenge(String.Empty);
                log = SanitizeLog(log, response);
            }
            catch
            {
                // Do nothing ...
            }

            // The log becomes the exception message, so the caller sees the trace as the failure
            // text.
            throw new Exception(log);
        }

        /// <summary>
        /// Replaces every occurrence of the token with five asterisks. A null or empty log or token
        /// returns the log unchanged, which also avoids the exception String.Replace throws for an
        /// empty search string.
        /// </summary>
        private string SanitizeLog(string log, string token)
        {
            if (!string.IsNullOrEmpty(log) && !string.IsNullOrEmpty(token))
            {
                log = log.Replace(token, "*****");
            }

            return log;
        }

        /// <summary>
        /// Runs the action on a client whose protocol logger writes to one memory stream while the
        /// action writes its own lines to another, then returns the protocol text followed by those
        /// lines. leaveOpen keeps both streams usable after the client and writer are disposed, and
        /// disposing the writer flushes its buffered lines. Both positions are reset to 0 so that
        /// the reads start from the beginning.
        /// </summary>
        private async Task<string> WithTracedClient(Func<SmtpClient, StreamWriter, Task> sendAction)
        {
            using (var protocolStream = new MemoryStream())
            using (var loggerStream = new MemoryStream())
            {
                using (var logWriter = new StreamWriter(loggerStream, leaveOpen: true))
                using (var client = new SmtpClient(new ProtocolLogger(protocolStream, leaveOpen: true)))
                {
                    await sendAction(client, logWriter);
                }

                using (var protocolReader = new StreamReader(protocolStream))
                using (var logReader = new StreamReader(loggerStream))
                {
                    protocolStream.Position = 0;
                    loggerStream.Position = 0;

                    var protocolLog = await protocolReader.ReadToEndAsync();
                    var log = await logReader.ReadToEndAsync();

                    return $"{protocolLog}{log}";
                }
            }
        }
    }
}
