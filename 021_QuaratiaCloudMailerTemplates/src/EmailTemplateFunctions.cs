using Quaratia.Cloud.Mailer.Templates;

namespace Quaratia.Mailer.Templates
{
    public static class EmailTemplateFunctions
    {
        /// <summary>
        /// The key names the template's views: "/Templates/{key}.html.cshtml" and ".txt.cshtml".
        /// </summary>
        public static string ToTemplateKey(EmailTemplate template)
        {
            return template.ToString();
        }
    }
}
