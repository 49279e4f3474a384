// Stand-in for the desktop application's object paths (not in this repository): an object on a
// page, reached through the master instances on the way to it.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Utils;

namespace Quaratia.DocumentModel
{
    public partial class DiagramObjectPath
    {
        public DiagramObjectPath(PackageObject owner, List<Guid> rdoPath, List<int> itemIds, Guid diagramObjectId)
        {
            Owner = owner;
            RdoPath = rdoPath ?? new List<Guid>();
            DiagramObjectId = diagramObjectId;
        }

        public PackageObject Owner { get; }

        /// <summary>Ids of the master instances passed through, outermost first.</summary>
        public List<Guid> RdoPath { get; }

        public Guid DiagramObjectId { get; set; }

        public object Copy() => new DiagramObjectPath(Owner, new List<Guid>(RdoPath), null, DiagramObjectId);

        public bool IsSameAs(DiagramObjectPath other)
        {
            return !ReferenceEquals(other, null) && other.Owner == Owner && other.DiagramObjectId == DiagramObjectId && other.RdoPath.SequenceEqual(RdoPath);
        }

        /// <summary>Adds a master instance to the path until disposed.</summary>
        public IDisposable TrapRdo(Guid rdoId)
        {
            RdoPath.Add(rdoId);
            return new Trapper(new AxAction(() => RdoPath.RemoveAt(RdoPath.Count - 1)));
        }

        public DiagramObject GetDiagramObjectFromPath(Diagram topDiagram)
        {
            var diagram = topDiagram ?? (Owner as PageFragment)?.Diagram;
            foreach (var rdoId in RdoPath)
            {
                var rdo = Find(diagram, rdoId) as ReferenceDiagramObject;
                if (rdo == null || rdo.IsNullOrBadMaster)
                    return null;
                diagram = rdo.Diagram;
            }
            return Find(diagram, DiagramObjectId);
        }

        private static DiagramObject Find(Diagram diagram, Guid id) => diagram?.ObjectsOfType<DiagramObject>(false, true, true).FirstOrDefault(o => o.UniqueIdentifier == id);

        public static bool operator ==(DiagramObjectPath path, DiagramObject obj)
        {
            if (ReferenceEquals(obj, null))
                return ReferenceEquals(path, null);
            return !ReferenceEquals(path, null) && path.DiagramObjectId == obj.UniqueIdentifier;
        }

        public static bool operator !=(DiagramObjectPath path, DiagramObject obj) => !(path == obj);

        public override bool Equals(object obj) => ReferenceEquals(this, obj);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static readonly IEqualityComparer<DiagramObjectPath> EqualityComparer = new PathComparer();

        class PathComparer : IEqualityComparer<DiagramObjectPath>
        {
            public bool Equals(DiagramObjectPath a, DiagramObjectPath b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.IsSameAs(b);

            public int GetHashCode(DiagramObjectPath p) => p.DiagramObjectId.GetHashCode() ^ p.RdoPath.Count;
        }
    }
}
