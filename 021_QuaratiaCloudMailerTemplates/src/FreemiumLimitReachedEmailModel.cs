/*
 * Builds the email sent when an organization reaches a plan limit for one file type. The FileType
 * switches turn the enum into singular and plural words for the subject and template. Organization
 * supplies the name, and its id supplies the billing link built on HostUrl.
 */
using ValdeRo.Model.NH;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class FreemiumLimitReachedEmailModel : EmailModel
    {
        public SubInstance Organization { get; set; }
        public FileType FileType { get; set; }

        public string FileTypeTextPlural
        {
            get
            {
                // Only Document and Whiteboard have words. Any other FileType yields an empty
                // string, which then appears empty in the text.
                return FileType switch
                {
                    FileType.Document => "documents",
                    FileType.Whiteboard => "whiteboards",
                    _ => string.Empty,
                };
            }
        }

        public string FileTypeText
        {
            get
            {
                return FileType switch
                {
                    FileType.Document => "document",
                    FileType.Whiteboard => "whiteboard",
                    _ => string.Empty,
                };
            }
        }

        public override string GetEmailContentHeader()
        {
            return "";
        }

        /// <summary>
        /// Organization must be assigned before this is read; the getter dereferences it with no
        /// null check.
        /// </summary>
        public string OrgName => Organization.Name;

        public string OrganizationId => Organization.Id.ToString();
        /// <summary>
        /// With no Context, HostUrl is empty, so the result is a relative path of the form
        /// /app/orgs/&lt;id&gt;/billing.
        /// </summary>
        public string BillingPageUrl => $"{HostUrl}/app/orgs/{OrganizationId}/billing";

        public override string GetEmailDescription()
        {
           return $"You've reached your plan limit in {OrgName}";
        }

       public override string GetEmailSubject()
       {
           return $"You've reached your {FileTypeText} limit in Quaratia Cloud";
       }
    }
}
