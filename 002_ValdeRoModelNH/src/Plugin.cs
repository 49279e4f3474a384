/*
 * Stores a plugin's content and where it is placed, with the placement enum persisted as an
 * integer.
 */
using ValdeRo.Config;

namespace ValdeRo.Model.NH
{
    public class Plugin : IdObject
    {
        public enum PluginLocation
        {
            Head,
            Body,
            Element
        }

        [System.Obsolete("Use Location instead")]
        public virtual int _LocationInt { get; set; }

        /// <summary>
        /// Casts both ways through _LocationInt, so Element reads and writes as 2.
        /// </summary>
        public virtual PluginLocation Location
        {
            get => (PluginLocation) _LocationInt;
            set => _LocationInt = (int) value;
        }

        public virtual string LocationElementLabel { get; set; }

        public virtual string Content { get; set; }
    }
}
