/*
 * Turns a recipient address and a typed email model into rendered EmailOptions and sends them.
 * Almost every public method picks an EmailTemplate, sometimes choosing it from
 * context.IsSubInstance, then calls SendEmailBase. SendEmailBase sets the model's context, builds
 * the options through GetEmailOptions and passes them to the injected sender's SendAsync.
 * GetEmailOptions fills an empty subject, description or content header from the model's own
 * defaults before rendering, so the template sees final values. SendTestEmail does not use
 * SendAsync; it sends through SMTP settings carried by the model. The single-notification overload
 * wraps its model into a list model and reuses the list overload.
 */
using Quaratia.Mailer;
using Quaratia.Cloud.Mailer.Templates.Rendering;
using Quaratia.Cloud.Mailer.Templates.Services;
using System.Threading.Tasks;
using Quaratia.Mailer.Utility;
using System;
using System.Collections.Generic;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class EmailService : IEmailService
    {
        private readonly IEmailRenderer _renderer;
        private readonly IEmailSender _sender;
        /// <summary>
        /// Only used to build the List-Unsubscribe URL in GetEmailOptions.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public EmailService(IEmailRenderer renderer, IEmailSender sender, IServiceProvider serviceProvider)
        {
            _renderer = renderer;
            _sender = sender;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Sets the context itself instead of calling SendEmailBase, because the mail must go out
        /// through the SMTP settings under test rather than the injected sender's SendAsync. As a
        /// result, the EmailsEnabled check and retry wrapper in EmailSender.SendAsync are not
        /// applied by this method.
        /// </summary>
        public async Task SendTestEmail(string recipientEmail, SettingsTestEmailModel model, EmailContext context)
        {
            var template = EmailTemplate.SettingsTestEmail;

            model.SetContext(context);

            var emailOptions = await GetEmailOptions(recipientEmail, template, model);

            var srv = new SmtpEmailSenderOptions
            {
                SmtpHost = model.SmtpHost,
                SmtpPort = model.SmtpPort,
                SmtpSsl = model.SmtpSsl,
                SmtpLogin = model.SmtpLogin,
                SmtpPassword = model.SmtpPassword,
                TraceEnabled = model.TraceEnabled
            };
            // Reuses the injected sender when it is an SmtpEmailSender and creates a new one
            // otherwise; in both cases the server comes from srv, which is built from the model.
            var sender = _sender as SmtpEmailSender ?? new SmtpEmailSender();
            await sender.SendEmailAsync(emailOptions, srv);
        }

        public async Task ResetPassword(string recipientEmail, ResetPasswordModel model, EmailContext context)
        {
            // Sub-instance contexts get a separate reset template, and the same model is passed to
            // either template.
            var template = context.IsSubInstance ? EmailTemplate.QuaratiaResetPasswordSubInstance : EmailTemplate.QuaratiaResetPassword;

            await SendEmailBase(recipientEmail, template, model, context);
        }

        public async Task ResetPasswordSaml(string recipientEmail, EmailContext context)
        {
            var template = EmailTemplate.QuaratiaResetPasswordSaml;

            // The SAML variant takes no model from the caller, so an empty ResetPasswordModel
            // carries only the context and that model's default texts.
            await SendEmailBase(recipientEmail, template, new ResetPasswordModel(), context);
        }




        public async Task CreateSubinstance(string recipientEmail, CreateSubInstanceModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.CreateSubinstance, model, context);
        }
        public async Task AddNewAccount(string recipientEmail, AddNewAccountModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.AddNewAccount, model, context);
        }
        public async Task MigrateWorkspacesAccountsNeedActivation(string recipientEmail, MigrateWorkspacesAccountsNeedActivationModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.MigrateWorkspaces_AccountsNeedActivation, model, context);
        }
        public async Task MigrateWorkspacesPublicAccountCreated(string recipientEmail, MigrateWorkspacesPublicAccountCreatedModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.MigrateWorkspaces_PublicAccountCreated, model, context);
        }
        public async Task MigrateWorkspacesMoved(string recipientEmail, MigrateWorkspacesMovedModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.MigrateWorkspaces_WorkspacesMoved, model, context);
        }

        public async Task PasswordChanged(string recipientEmail, PasswordChangedModel model, EmailContext context)
        {
            // As with ResetPassword, context.IsSubInstance selects between two templates that
            // share one model.
            var template = context.IsSubInstance ? EmailTemplate.QuaratiaSubinstancePasswordChangedNotification : EmailTemplate.QuaratiaPasswordChangedNotification;

            await SendEmailBase(recipientEmail, template, model, context);
        }

        #region Admin Panel

        public async Task AdminPanelCreateSubinstance(string recipientEmail, AdminPanelCreateSubinstanceModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.AdminPanelCreateSubinstance, model, context);
        }

        #endregion

        public async Task WorkspaceInvitation(string recipientEmail, WorkspaceInvitationModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.WorkspaceInvitation, model, context);
        }

        public async Task RequestWorkspaceInvite(string recipientEmail, WorkspaceInviteRequestedModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.WorkspaceInviteRequested, model, context);
        }

        public async Task RequestPrivateWorkspaceInvite(string recipientEmail, WorkspaceInviteRequestedModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.PrivateWorkspaceInviteRequested, model, context);
        }

        public async Task WelcomeEmail(string recipientEmail, WelcomeEmailModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.WelcomeEmail, model, context);
        }
        public async Task OrganizationInvitation(string recipientEmail, OrganizationInvitationModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.OrganizationInvitation, model, context);
        }

        #region Phishing 
        public async Task ReportPrototype(string recipientEmail, ReportProrotypeEmailModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.ReportPrototype, model, context);
        }
        #endregion
        #region Freemium Limit Reached

        public async Task FreemiumLimitReached(string recipientEmail, FreemiumLimitReachedEmailModel model, EmailContext context)
        {
            // This passes the context argument, so SetContext receives the caller's context.
            await SendEmailBase(recipientEmail, EmailTemplate.FreemiumLimitReached, model, context);
        }

        #endregion

        #region Notification Templates

        /// <summary>
        /// Wraps one notification into a NotificationsModel holding a one-element list. The
        /// envelope fields (subject, sender, recipient, extra options, description and header) are
        /// copied so the list template and GetEmailOptions see the single model's values.
        /// </summary>
        public async System.Threading.Tasks.Task Notification(string recipientEmail, NotificationModel model, EmailContext context)
        {
            // Fills the inner model's context only when the caller left it null, so a context
            // already set on the notification is kept; the wrapper always takes the argument.
            if (model.Context == null)
            {
                model.Context = context;
            }

            var wrapModel = new NotificationsModel
            {
                Notifications = new List<NotificationModel> { model },
                Context = context,
                ExtraEmailOptions = model.ExtraEmailOptions,
                EmailDescription = model.EmailDescription,
                EmailContentHeader = model.EmailContentHeader,
                RecipientEmail = model.RecipientEmail,
                RecipientUserId = model.RecipientUserId,
                RecipientIsVisitor = model.RecipientIsVisitor,
                EmailSubject = model.EmailSubject,
                SenderName = model.SenderName,
                SenderEmail = model.SenderEmail
            };

            // Resolves to the NotificationsModel overload because wrapModel's static type is
            // NotificationsModel, so this call does not recurse into itself.
            await Notification(recipientEmail, wrapModel, context);
        }

        public async System.Threading.Tasks.Task Notification(string recipientEmail, NotificationsModel model, EmailContext context)
        {
            await SendEmailBase(recipientEmail, EmailTemplate.Notificationtemplate, model, context);
        }

        #endregion Notification Templates


        #region Base functions

        /// <summary>
        /// Each of subject, description and content header is replaced by the model's Get… default
        /// only when it is null or empty, so a value the caller set wins. They are assigned before
        /// rendering so that both the template and the Subject below see the final text.
        /// </summary>
        private async Task<EmailOptions> GetEmailOptions(string recipientEmail, EmailTemplate template, EmailModel model)
        {
            if (string.IsNullOrEmpty(model.EmailSubject))
            {
                model.EmailSubject = model.GetEmailSubject();
            }
            if (string.IsNullOrEmpty(model.EmailDescription))
            {
                model.EmailDescription = model.GetEmailDescription();
            }
            if (string.IsNullOrEmpty(model.EmailContentHeader))
            {
                model.EmailContentHeader = model.GetEmailContentHeader();
            }


            // The rendered result supplies both bodies: Text for the plain part and Html for the
            // HTML part.
            var r = await _renderer.RenderEmail(template, model);
            var options = new EmailOptions
            {
                To = new string[] { recipientEmail },
                Subject = model.EmailSubject,
                Text = r.Text,
                Html = r.Html
            };

            // Models whose AllowUnsubscribeAll is true, such as WelcomeEmailModel and
            // WorkspaceInviteRequestedModel, get a List-Unsubscribe header, with the URL wrapped
            // in angle brackets as that header expects.
            if (model.AllowUnsubscribeAll)
            {
                options.CustomHeaders.Add("List-Unsubscribe", "<" + model.GetUnsubscribeAllUrl(_serviceProvider) + ">");
            }
            // ExtraEmailOptions is applied after the built values and before
            // EnsureRequiredOptions, so the required-options check sees the merged result.
            options.Override(model.ExtraEmailOptions);

            options.EnsureRequiredOptions();
            return options;
        }

        /// <summary>
        /// Common path for most emails. The context is set before GetEmailOptions runs, so
        /// rendering and the default texts see it; the finished options then go to the injected
        /// sender's SendAsync.
        /// </summary>
        private async Task SendEmailBase(string recipientEmail, EmailTemplate template, EmailModel model, EmailContext context)
        {
            model.SetContext(context);

            var emailOptions = await GetEmailOptions(recipientEmail, template, model);
            await _sender.SendAsync(emailOptions);
        }
        #endregion
    }
}
