// Stand-in for the desktop application's document model (not in this repository): what find and
// replace reads from diagrams and their objects. An object's text is the text of the object kinds
// that carry one (IHasText), and a diagram's annotations are those in its annotation tree.
using System.Collections.Generic;
using System.Linq;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel
{
    public partial class DiagramObject
    {
        public string Text
        {
            get { return (this as IHasText)?.Text; }
            set
            {
                if (this is IHasText hasText)
                {
                    hasText.Text = value;
                }
            }
        }

        /// <summary>
        /// The object that selecting this one selects; the stand-in selects objects themselves.
        /// </summary>
        public DiagramObject SelectableObject(bool forEditing)
        {
            return this;
        }
    }

    public partial class Diagram
    {
        public IEnumerable<Annotation> Annotations
        {
            get { return AnnTree.Tree.Descendants().Select(n => AnnTree.GetObjectFromNode(n) as Annotation).Where(a => a != null).ToList(); }
        }
    }

    public static partial class PersistableObjectFunctions
    {
        /// <summary>
        /// The package that holds the object: the object itself if it is one, else the owner of the
        /// diagram or diagram object.
        /// </summary>
        public static PackageObject CurrentPackage(this PersistableObject obj)
        {
            return obj as PackageObject ?? (obj as Diagram)?.Owner ?? (obj as DiagramObject)?.Owner;
        }

        public static PageFragment RootPage(this PersistableObject obj)
        {
            return obj.CurrentPackage() as PageFragment;
        }
    }
}
