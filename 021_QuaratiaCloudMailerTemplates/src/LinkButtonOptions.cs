/*
 * Holds styling and content settings for a link button. Every property has a default, so callers
 * set only what differs.
 */
namespace Quaratia.Cloud.Mailer.Templates
{
    public class LinkButtonOptions
    {
        public string Url { get; set; } = "#";
        public string Color { get; set; } = "#009CD9";
        public string BackgroundColor { get; set; } = "#FFFFFF";
        private string _borderColor;
        /// <summary>
        /// Falls back to Color while no border colour is stored or an empty string was set. This
        /// lets the border follow any later change to Color until one is set explicitly.
        /// </summary>
        public string BorderColor {
            get
            {
                if(string.IsNullOrEmpty(_borderColor))
                    return Color;
                return _borderColor;
            }
            set
            {
                _borderColor = value;
            }
        }
        public string Text { get; set; } = "Quaratia";
        public string TextAlign { get; set; } = "left";
        public string Align { get; set; } = "left";
        public bool Wide { get; set; } = false;
        public bool Block { get; set; } = false;
    }
}
