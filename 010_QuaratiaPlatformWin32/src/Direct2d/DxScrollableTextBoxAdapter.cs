// Written for the build: the scrollable text box adapter of this platform is not in this repository.
// Built from its caller (WxPlatformServices.GetNativeControl): the rich text box adapter of a text
// editor that also serves as text area and password box, with the password flag passed to the editor.
using Quaratia.Platform.Controls;
using Quaratia.Platform.Win32.Direct2d.Text;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxScrollableTextBoxAdapter : DxRichTextBoxAdapter, ITextAreaAdapter, IPasswordTextBoxAdapter
    {
        public DxScrollableTextBoxAdapter(DxTextEditor editor)
            : base(editor)
        {
        }

        public bool IsPasswordField
        {
            get => Editor.IsPasswordField;
            set => Editor.IsPasswordField = value;
        }

        public bool ShowsVerticalScrollbars { get; set; }
    }
}
