/*
 * Defines the string names of rich-text node types, the attribute keys read from a node's attrs
 * dictionary, and the node shape itself: a type, optional text, child nodes and string attributes.
 * Nodes are told apart by comparing RichTextNode.type with these constants.
 */
namespace ValdeRo.Shared.Models;

public class RichTextNodeTypes
{
    public const string Doc = "doc";
    public const string Paragraph = "paragraph";
    public const string Text = "text";
    public const string Mention = "mention";
    public const string Emoji = "emoji";
    public const string QuotedText = "quotedText";

    public const string InlineCard = "inlineCard";
    public const string BlockCard = "blockCard";
    public const string LinkNode = "linkNode";

    /// <summary>
    /// Groups the three link-style node kinds, so a single membership check covers all of them.
    /// </summary>
    public static readonly string[] LinkTypes = [InlineCard, BlockCard, LinkNode];
}

public class RichTextNodeTypesAttributes
{
    public class Mention
    {
        /// <summary>
        /// Mention and Emoji share the key "id", so the same attrs entry is read for either node
        /// kind.
        /// </summary>
        public const string Id = "id";
        public const string Label = "label";
    }
    public class Emoji
    {
        public const string Id = "id";
        public const string Native = "native";
        public const string ShortName = "shortName";
    }
    public class QuotedText
    {
        public const string Text = "text";
    }
    public class Link
    {
        /// <summary>
        /// The same "url" key serves all three node kinds listed in LinkTypes.
        /// </summary>
        public const string Url = "url";
    }

}
public class RichTextNodeAttributes
{
    public string id { get; set; }
    public string label { get; set; }
}

public class RichTextNode
{
    public string type { get; set; }

    public string text { get; set; }

    /// <summary>
    /// Null on the leaf text node built by RichText, where the string sits in text instead.
    /// </summary>
    public List<RichTextNode> content { get; set; }

    /// <summary>
    /// Possible properties of nodes
    /// </summary>
    public Dictionary<string, string> attrs { get; set; }
}
