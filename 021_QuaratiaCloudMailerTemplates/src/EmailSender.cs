/*
 * Refuses to send when emails are disabled in the current configuration. Otherwise it hands the
 * options to the subclass's SendEmailAsync through Utility.RetryAction.
 */
using Quaratia.Mailer;
using ValdeRo.Config;
using ValdeRo.Utility;
using System;

namespace Quaratia.Cloud.Mailer.Templates
{
    public abstract class EmailSender : IEmailSender
    {
        protected abstract System.Threading.Tasks.Task SendEmailAsync(EmailOptions emailOptions);

        public async System.Threading.Tasks.Task SendAsync(EmailOptions emailOptions)
        {
            if (!AxConfig.Current.EmailsEnabled)
            {
                throw new System.Exception("Emails are disabled");
            }
            await Utility.RetryAction(async () => await SendEmailAsync(emailOptions));
        }
    }
}
