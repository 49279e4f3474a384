/*
 * Wraps a rich text panel as a text widget and renders its attributed string to HTML.
 */
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentAPI.Internal;
using Quaratia.DocumentModel;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentAPI.Widgets
{
    public class RPTextPanel : RPTextWidget
    {
        /// <summary>
        /// One rendering context is created once and shared by every panel instance and every
        /// GetHtml call.
        /// </summary>
        static readonly Quaratia.DocumentModel.PrototypeGeneration.HtmlRenderingContext _Hrc = new Quaratia.DocumentModel.PrototypeGeneration.HtmlRenderingContext();

        internal RPTextPanel(RichTextPanel rtp) : base(rtp) { }

        public string GetHtml()
        {
            return Quaratia.DocumentModel.PrototypeGeneration.HtmlFunctions.GetHtml(GetObjectTypedAs<RichTextPanel>().AttributedString, _Hrc, null, false, false);
        }
    }
}
