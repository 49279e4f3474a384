// Stand-in for the desktop application's prototype generation settings and HTML output (not in this
// repository).
using System.Net;
using Quaratia.Platform;

namespace Quaratia.DocumentModel.SpecGen
{
    public partial class GeneratorSpecOptions
    {
        public bool DisableBackgroundStyles { get; set; }
        public bool DisableSketchOptions { get; set; }
        public bool ShowFootnotesOnScreenshot { get; set; }
        public bool LoadInlineFrameDefaults { get; set; }
        public bool CheckForPanelInteractions { get; set; }
    }
}

namespace Quaratia.DocumentModel.PrototypeGeneration
{
    public partial class HtmlRenderingContext
    {
    }

    public static partial class HtmlFunctions
    {
        /// <summary>The text as one HTML-encoded paragraph.</summary>
        public static string GetHtml(AxAttributedString text, HtmlRenderingContext context, object styles, bool inline, bool editable)
        {
            return "<p>" + WebUtility.HtmlEncode(text?.Text ?? "") + "</p>";
        }
    }
}
