using Quaratia.DocumentModel.Objects;

namespace Quaratia.DocumentAPI.Widgets
{
    /// <summary>
    /// Wrapper class for checkboxes.
    /// </summary>
    public class RPCheckbox : RPTextWidget
    {
        internal RPCheckbox(Checkbox cb) : base(cb)
        {
        }

        /// <summary>
        /// Gets a System.Boolean indicating whether the checkbox is checked.
        /// </summary>
        public bool IsChecked => GetObjectTypedAs<Checkbox>().Selected;
    }
}
