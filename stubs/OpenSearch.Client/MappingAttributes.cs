// Stands in for the mapping attributes of the OpenSearch.Client package, which is not served here.
// They only carry the mapping settings that the search documents (part 008) declare on their
// properties; whatever builds an index mapping reads them from there.
using System;

namespace OpenSearch.Client
{
    public enum IndexOptions
    {
        Offsets
    }

    /// <summary>A string field stored as a single exact term.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KeywordAttribute : Attribute
    {
        public bool Index { get; set; } = true;

        public string Normalizer { get; set; }
    }

    /// <summary>A string field analysed as full text.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TextAttribute : Attribute
    {
        public string Name { get; set; }

        public IndexOptions IndexOptions { get; set; }
    }

    /// <summary>An array of objects indexed as separate nested documents.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NestedAttribute : Attribute
    {
        public string Name { get; set; }
    }

    /// <summary>A property left out of the stored document.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
    }
}
