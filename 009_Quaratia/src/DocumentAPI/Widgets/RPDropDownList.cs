using Quaratia.Linq;
using Quaratia.DocumentModel.Objects;

namespace Quaratia.DocumentAPI.Widgets
{
    /// <summary>
    /// Wrapper class for drop-down lists.
    /// </summary>
    public class RPDropDownList : RPListObject
    {
        /// <summary>
        /// Exposes the selected index of a combo box.
        /// </summary>
        internal RPDropDownList(ComboBox cb) : base(cb)
        {
        }

        /// <summary>
        /// Gets an integer value indicating the selected index of the drop-down list.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                var cb = GetObjectTypedAs<ComboBox>();
                // Uses only the first selected option; returns -1 when the selection is null or
                // empty, and also whatever IndexOf gives if the option is not found.
                return (cb.SelectedObjects?.Count() ?? 0) != 0
                    ? cb.Options.IndexOf(cb.SelectedObjects.First())
                    : -1;
            }
        }
    }
}
