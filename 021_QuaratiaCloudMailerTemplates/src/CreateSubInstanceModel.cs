/*
 * Supplies constant header, description and subject texts for the instance-created email. Unlike
 * the admin-panel variant, it carries no password link.
 */
namespace Quaratia.Cloud.Mailer.Templates
{
    public class CreateSubInstanceModel : EmailModel
    {
        public override string GetEmailContentHeader()
        {
            return $"Quaratia Cloud for Business instance created";
        }

        public override string GetEmailDescription()
        {
            return $"Quaratia Cloud for Business instance created";
        }

        public override string GetEmailSubject()
        {
            return $"Your Quaratia Cloud for Business instance has been created";
        }
    }
}
