/*
 * Requires every payload to expose a readable and writable HostUrl string.
 */
namespace Quaratia.Cloud.Mailer.Templates
{
    public interface IPayload
    {
        string HostUrl { get; set; }
    }
}
