/*
 * Declares one awaitable method per kind of outgoing email, and none of them returns a result.
 * Each takes the recipient address, a model type specific to that kind, and an EmailContext.
 * Callers learn of completion or failure only by awaiting the returned Task.
 */
using System.Threading.Tasks;

namespace Quaratia.Cloud.Mailer.Templates
{
    public interface IEmailService
    {
        Task ResetPassword(string recipientEmail, ResetPasswordModel data, EmailContext context);
        Task CreateSubinstance(string recipientEmail, CreateSubInstanceModel model, EmailContext context);
        Task AddNewAccount(string recipientEmail, AddNewAccountModel model, EmailContext context);
        Task MigrateWorkspacesAccountsNeedActivation(string recipientEmail,
            MigrateWorkspacesAccountsNeedActivationModel model, EmailContext context);

        Task MigrateWorkspacesPublicAccountCreated(string recipientEmail,
            MigrateWorkspacesPublicAccountCreatedModel model, EmailContext context);

        Task MigrateWorkspacesMoved(string recipientEmail, MigrateWorkspacesMovedModel model,
            EmailContext context);

        Task PasswordChanged(string recipientEmail, PasswordChangedModel model, EmailContext context);
        Task AdminPanelCreateSubinstance(string recipientEmail, AdminPanelCreateSubinstanceModel model, EmailContext context);
        Task WorkspaceInvitation(string recipientEmail, WorkspaceInvitationModel model, EmailContext context);
        /// <summary>
        /// Notification is overloaded. The compiler picks between the singular NotificationModel
        /// and the plural NotificationsModel by the static type of the argument.
        /// </summary>
        Task Notification(string recipientEmail, NotificationModel model, EmailContext context);
        Task Notification(string recipientEmail, NotificationsModel model, EmailContext context);
        Task SendTestEmail(string recipientEmail, SettingsTestEmailModel model, EmailContext context);
        Task RequestWorkspaceInvite(string recipientEmail, WorkspaceInviteRequestedModel model, EmailContext context);
        /// <summary>
        /// This method takes the same model type as RequestWorkspaceInvite, so the method chosen,
        /// not the model, separates public from private requests.
        /// </summary>
        Task RequestPrivateWorkspaceInvite(string recipientEmail, WorkspaceInviteRequestedModel model, EmailContext context);
        Task WelcomeEmail(string recipientEmail, WelcomeEmailModel model, EmailContext context);
        Task ReportPrototype(string recipientEmail, ReportProrotypeEmailModel model, EmailContext context);
        /// <summary>
        /// Unlike the others, this method takes no model, only an address and a context.
        /// </summary>
        Task ResetPasswordSaml(string email, EmailContext emailContext);
        Task OrganizationInvitation(string recipientEmail, OrganizationInvitationModel model, EmailContext context);
        Task FreemiumLimitReached(string recipientEmail, FreemiumLimitReachedEmailModel model, EmailContext context);
    }
}
