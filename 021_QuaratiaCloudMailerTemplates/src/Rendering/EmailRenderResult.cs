/*
 * Holds the HTML and plain-text bodies rendered for one email.
 */
namespace Quaratia.Cloud.Mailer.Templates.Rendering
{
    public class EmailRenderResult
    {
        public string Html { get; set; }
        public string Text { get; set; }
    }
}
