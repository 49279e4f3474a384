/*
 * Declares one awaitable operation that sends an already built EmailOptions message.
 */
using System.Threading.Tasks;
using Quaratia.Mailer;

namespace Quaratia.Cloud.Mailer.Templates
{
    public interface IEmailSender
    {
        Task SendAsync(EmailOptions emailOptions);
    }
}
