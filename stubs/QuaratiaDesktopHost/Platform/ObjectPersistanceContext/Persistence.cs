// Stand-in for the desktop application's object persistence layer (not in this repository): objects
// with identities, ordered trees of objects (site maps, annotation and interaction trees),
// annotations with named fields, and adaptive views.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class PersistableObject
    {
        public Guid UniqueIdentifier { get; set; } = Guid.NewGuid();
    }

    public partial class Node : PersistableObject
    {
        public List<Node> Children { get; } = new List<Node>();

        public Node Parent { get; private set; }

        internal object Value;

        public int IndexInParent => Parent == null ? -1 : Parent.Children.IndexOf(this);

        internal Node Add(object value)
        {
            var node = new Node { Parent = this, Value = value };
            Children.Add(node);
            return node;
        }

        internal IEnumerable<Node> Descendants()
        {
            foreach (var child in Children)
            {
                yield return child;
                foreach (var d in child.Descendants())
                    yield return d;
            }
        }
    }

    public partial class TreeMap : PersistableObject
    {
        public Node Tree { get; } = new Node();

        /// <summary>Adds the value under the parent node (the top node when null).</summary>
        public virtual Node AddNode(Node parent, object value) => (parent ?? Tree).Add(value);

        public object GetObjectFromNode(Node node) => node?.Value;

        public Node GetNodeFromObject(object value) => Tree.Descendants().FirstOrDefault(n => Equals(n.Value, value));
    }

    public partial class Annotation : PersistableObject
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public PropertyKey EffectivePropertyKey => new PropertyKey(Values.Keys);

        public StaticFieldSet StaticFields { get; } = new StaticFieldSet();

        public Guid OwnerId { get; set; }

        public bool OwnerAssigned => OwnerId != Guid.Empty;

        public bool IsPropertyEmpty(string propertyName) => string.IsNullOrEmpty(GetPropertyTextValue(propertyName));

        public object GetPropertyValue(string propertyName) => Values.TryGetValue(propertyName, out var v) ? v : null;

        public string GetPropertyTextValue(string propertyName) => GetPropertyValue(propertyName)?.ToString() ?? "";
    }

    public partial class StaticFieldSet
    {
        public bool AllowText { get; set; } = true;
        public bool AllowIx { get; set; } = true;

        public bool Text() => AllowText;
        public bool Ix() => AllowIx;
    }

    public partial class AdaptiveView : PersistableObject
    {
        public bool Default { get; set; }
        public string Name { get; set; }
        public string DefaultName => Default ? "Base" : Name;
        public AdaptiveView BaseView { get; set; }
        public Guid Id => UniqueIdentifier;
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext.Annotations
{
    public partial class PropertyName
    {
        public PropertyName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public partial class PropertyKey
    {
        public PropertyKey(IEnumerable<string> names)
        {
            PropertyNames = names.Select(n => new PropertyName(n)).ToList();
        }

        public List<PropertyName> PropertyNames { get; }
    }

    public partial class AnnotationFieldSet
    {
        public List<string> FieldNames { get; } = new List<string>();

        public PropertyKey PropertyKey => new PropertyKey(FieldNames);
    }
}
