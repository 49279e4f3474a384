using Quaratia.DocumentModel.Objects;

namespace Quaratia.DocumentAPI.Widgets
{
    /// <summary>
    /// Wrapper class for buttons.
    /// </summary>
    public class RPButton : RPTextWidget
    {
        internal RPButton(Button b) : base(b)
        {
        }
    }
}
