/*
 * Builds a rich-text tree from plain text: the string constructor nests one text node inside one
 * paragraph inside a doc node.
 */
namespace ValdeRo.Shared.Models
{
    public class RichText : RichTextNode
    {
        /// <summary>
        /// Leaves type and content null, for callers or deserializers that fill the tree
        /// themselves.
        /// </summary>
        public RichText()
        {
        }

        public RichText(string content)
        {
            type = RichTextNodeTypes.Doc;
            this.content = [
                new RichTextNode
                {
                    type = RichTextNodeTypes.Paragraph,
                    content =
                    [
                        new RichTextNode
                        {
                            // In the initializer, the right-hand content is the constructor's
                            // string parameter, which shadows the inherited list property.
                            type = RichTextNodeTypes.Text,
                            text = content
                        }
                    ],
                }
            ];
        }
    }

    public class RichTextComment
    {
        public RichText Content { get; set; }
    }
}
