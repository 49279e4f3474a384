/*
 * Asynchronously renders one EmailTemplate value with a model of any type into an
 * EmailRenderResult.
 */
using System.Threading.Tasks;
using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Cloud.Mailer.Templates.Rendering
{
    public interface IEmailRenderer
    {
        Task<EmailRenderResult> RenderEmail<T>(EmailTemplate template, T model);
    }
}
