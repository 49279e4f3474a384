/*
 * Payload naming the organization for an authorization error; required forces OrganizationId to be
 * set at creation.
 */
namespace ValdeRo.Shared.Models
{
    public class AuthorizationErrorPayload
    {
        public required string OrganizationId { get; set; }
    }
}
