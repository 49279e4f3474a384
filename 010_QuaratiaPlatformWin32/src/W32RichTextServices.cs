/*
 * Passes the PC RTF through unchanged on load, ignoring the other RTF and the saved version, and
 * hands legacy RTF to LegacyRtfConverter.
 */
using Quaratia.Platform.Win32.Direct2d.Text;

namespace Quaratia.Platform.Win32
{
    public class W32RichTextServices : IRichTextServices
    {
        public string ProcessRtfLoad(string pcRtf, string macRtf, AxVersion savedVersion)
        {
            return pcRtf;
        }

        public AxAttributedString ConvertLegacyQuaratiaRtfToAttributedString(string rtf, double dpi)
        {
            return LegacyRtfConverter.Convert(rtf, dpi);
        }
    }
}
