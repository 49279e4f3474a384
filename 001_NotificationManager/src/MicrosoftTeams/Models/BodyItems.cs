using System.Text.Json.Serialization;

namespace NotificationManager.MicrosoftTeams.Models
{
    /// <summary>
    /// Adaptive Card text block; long text wraps. Spacing is left out unless set.
    /// </summary>
    public class BodyItemTextBlock : BodyItemBase
    {
        public string text { get; set; }

        public bool wrap => true;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string spacing { get; set; }

        public BodyItemTextBlock(string text)
        {
            type = "TextBlock";
            this.text = text;
        }
    }

    /// <summary>
    /// Adaptive Card image shown from its URL.
    /// </summary>
    public class BodyItemImage : BodyItemBase
    {
        public string url { get; set; }

        public BodyItemImage(string url)
        {
            type = "Image";
            this.url = url;
        }
    }
}
