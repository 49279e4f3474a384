// Stand-in for the desktop application's stored text blocks (not in this repository): a view over
// a stored dictionary that carries an object's text ("text") and its block properties
// ("text-properties", e.g. "type": "plain-text-object", "rich-text-object", "label",
// "annotation-field-value"). Rich text also keeps its formatting runs under "runs".
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Saving
{
    public partial class TextBlock
    {
        protected TextBlock(KeyedDictionary dictionary)
        {
            AssociatedDictionary = dictionary;
        }

        public KeyedDictionary AssociatedDictionary { get; }

        public KeyedDictionary Properties
        {
            get { return (KeyedDictionary)AssociatedDictionary["text-properties"]; }
        }

        public virtual string Text
        {
            get { return (string)AssociatedDictionary["text"] ?? string.Empty; }
            set { AssociatedDictionary["text"] = value; }
        }

        public static bool IsTextBlock(Saveable saveable)
        {
            var dictionary = saveable as KeyedDictionary;
            return dictionary != null && dictionary["text-properties"] is KeyedDictionary;
        }

        public static TextBlock GetTextBlock(KeyedDictionary dictionary)
        {
            if ((string)((KeyedDictionary)dictionary["text-properties"])["type"] == "rich-text-object")
            {
                return new RichTextBlock(dictionary);
            }

            return new TextBlock(dictionary);
        }
    }
}
