namespace Quaratia.Mailer.Templates
{
    /// <summary>
    /// Marks a model that an e-mail view renders; its assembly holds the compiled views.
    /// </summary>
    public interface IEmailModel
    {
    }
}
