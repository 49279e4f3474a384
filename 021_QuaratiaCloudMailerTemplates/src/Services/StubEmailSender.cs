/*
 * Email sender that accepts every message and does nothing, completing immediately.
 */
using System.Threading.Tasks;
using Quaratia.Mailer;

namespace Quaratia.Cloud.Mailer.Templates.Services
{
    public class StubEmailSender : IEmailSender
    {
        public Task SendAsync(EmailOptions emailOptions) => Task.CompletedTask;
    }
}
