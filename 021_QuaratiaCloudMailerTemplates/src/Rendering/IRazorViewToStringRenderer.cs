using System.Threading.Tasks;

namespace Quaratia.Mailer.Templates.Rendering
{
    public interface IRazorViewToStringRenderer
    {
        /// <summary>
        /// Renders the view at the given path (e.g. "/Templates/X.html.cshtml") with the model.
        /// </summary>
        Task<string> RenderViewToStringAsync<TModel>(string viewName, TModel model);
    }
}
