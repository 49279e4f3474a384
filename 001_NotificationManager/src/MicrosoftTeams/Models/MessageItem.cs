/*
 * Defines the JSON shape of a Teams message that carries an Adaptive Card. A Message holds
 * MessageItem attachments, and each attachment wraps a MessageItemBody whose body list holds
 * BodyItemBase elements. Fixed values come from expression-bodied properties, so only attachments,
 * content and body vary per message.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NotificationManager.MicrosoftTeams.Models
{
    /// <summary>
    /// System.Text.Json writes one of these names as a type discriminator when an element is
    /// serialized through its BodyItemBase type, which is how entries of MessageItemBody.body are
    /// written.
    /// </summary>
    [JsonDerivedType(typeof(BodyItemBase), "base")]
    [JsonDerivedType(typeof(BodyItemImage), "imageItem")]
    [JsonDerivedType(typeof(BodyItemTextBlock), "textBlockItem")]
    [JsonDerivedType(typeof(BodyItemHeader), "HeaderBlockItem")]
    public class BodyItemBase
    {
        public string type { get; protected set; }

        public BodyItemBase()
        {
            
        }
    }

    /// <summary>
    /// Serializes as a text block plus fixed style and weight values that make it render as a bold
    /// heading.
    /// </summary>
    public class BodyItemHeader : BodyItemTextBlock
    {
        public string style => "heading";

        public string weight => "bolder";

        public BodyItemHeader(string headerText) : base(headerText)
        {
        }
    }

    public class Message
    {
        public string type => "message";

        public List<MessageItem> attachments { get; set; }

        public Message()
        {
            attachments = new List<MessageItem>();
        }
    }

    public class MessageItem
    {
        public string contentType => "application/vnd.microsoft.card.adaptive";

        /// <summary>
        /// JsonPropertyName is needed because a C# identifier cannot start with "$".
        /// </summary>
        [JsonPropertyName("$schema")]
        public string schema => "http://adaptivecards.io/schemas/adaptive-card.json";
        public string version => "1.2";
        public MessageItemBody content { get; set; }
    }

    public class MessageItemBody
    {
        public string type => "AdaptiveCard";

        /// <summary>
        /// Getter-only, so the list reference is fixed at construction, and callers fill the list
        /// they pass in.
        /// </summary>
        public List<BodyItemBase> body { get; }

        public MessageItemBody(List<BodyItemBase> bodyItems)
        {
            this.body = bodyItems;
        }
    }
}
