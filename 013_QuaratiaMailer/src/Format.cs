/*
 * Chooses the body format; Html sets MailMessage.IsBodyHtml when Email sends.
 */
namespace Quaratia.Mailer
{
    public enum Format
    {
        PlainText,
        Html
    }
}
