// Stand-in for the desktop application's package persistence (not in this repository): the plain
// JSON form of pages, masters and their objects that the stand-in's DocumentFile stores.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Saving
{
    internal static class PackageSerializer
    {
        public static JsonObject WritePackage(PageFragment pf)
        {
            return new JsonObject
            {
                ["Id"] = pf.PackageId,
                ["Type"] = pf is Master ? "Quaratia:Master" : "Quaratia:Page",
                ["Name"] = pf.Name,
                ["Objects"] = new JsonArray(pf.Diagram.DiagramObjects.Select(o => (JsonNode)WriteObject(o)).ToArray()),
            };
        }

        public static PageFragment ReadPackage(JsonObject p, DesignDocument doc)
        {
            PageFragment pf = (string)p["Type"] == "Quaratia:Master" ? new Master(doc) : (PageFragment)new Page(doc);
            pf.PackageId = (Guid)p["Id"];
            pf.Name = (string)p["Name"];
            foreach (JsonObject o in p["Objects"].AsArray())
                pf.Diagram.DiagramObjects.Add(ReadObject(o, pf, false));
            return pf;
        }

        public static PackageInfo InfoOf(JsonObject p, DesignDocument doc)
        {
            var type = (string)p["Type"];
            var info = type == "Quaratia:Master" ? new MasterPackageInfo() : new PackageInfo();
            info.PackageId = (Guid)p["Id"];
            info.PackageName = (string)p["Name"];
            info.PackageTypeName = type;
            info.ParentDocument = doc;
            return info;
        }

        public static JsonObject WriteObject(DiagramObject obj)
        {
            var o = new JsonObject
            {
                ["Type"] = obj.GetType().FullName,
                ["Id"] = obj.UniqueIdentifier,
                ["Name"] = obj.Name,
                ["Rect"] = new JsonArray(obj.Rect.X, obj.Rect.Y, obj.Rect.Width, obj.Rect.Height),
                ["Visible"] = obj.PrototypeVisible,
            };
            if (obj is IHasText t)
                o["Text"] = t.Text;
            if (obj is VectorShape vs)
            {
                o["Shape"] = (int)vs.Shape;
                o["Points"] = new JsonArray(vs.MultipleControlPoints().Select(loop => (JsonNode)new JsonArray(loop.Select(p => (JsonNode)new JsonArray(
                    WritePoint(p.PathPoint), WritePoint(p.LowerHandle), WritePoint(p.HigherHandle), p.HigherSegmentExists)).ToArray())).ToArray());
            }
            if (obj is ReferenceDiagramObject rdo)
                o["Master"] = rdo.ReferredMasterId;
            if (obj is IDiagramObjectContainer c)
                o["Children"] = new JsonArray(c.DiagramObjects.Select(child => (JsonNode)WriteObject(child)).ToArray());
            if (obj is DynamicPanel dp)
                o["States"] = new JsonArray(dp.PanelDiagrams.Select(pd => (JsonNode)new JsonObject
                {
                    ["Id"] = pd.UniqueIdentifier,
                    ["Name"] = pd.Name,
                    ["Objects"] = new JsonArray(pd.DiagramObjects.Select(child => (JsonNode)WriteObject(child)).ToArray()),
                }).ToArray());
            return o;
        }

        public static DiagramObject ReadObject(JsonObject o, PackageObject owner, bool newIds)
        {
            var obj = (DiagramObject)Activator.CreateInstance(typeof(DiagramObject).Assembly.GetType((string)o["Type"], true));
            obj.Owner = owner;
            obj.UniqueIdentifier = newIds ? Guid.NewGuid() : (Guid)o["Id"];
            obj.Name = (string)o["Name"];
            var r = o["Rect"].AsArray();
            obj.Rect = new Rect((double)r[0], (double)r[1], (double)r[2], (double)r[3]);
            obj.PrototypeVisible = (bool)o["Visible"];
            if (obj is IHasText t)
                t.Text = (string)o["Text"];
            if (obj is VectorShape vs)
            {
                vs.Shape = (Shape)(int)o["Shape"];
                vs.SetControlPoints(o["Points"].AsArray().Select(loop => loop.AsArray().Select(p => new AxBezierPoint(
                    ReadPoint(p[0]), ReadPoint(p[1]), ReadPoint(p[2]), (bool)p[3])).ToList()).ToList());
            }
            if (obj is ReferenceDiagramObject rdo)
                rdo.ReferredMasterId = (Guid)o["Master"];
            if (obj is IDiagramObjectContainer c)
                foreach (JsonObject child in o["Children"].AsArray())
                    c.DiagramObjects.Add(ReadObject(child, owner, newIds));
            if (obj is DynamicPanel dp)
                foreach (JsonObject s in o["States"].AsArray())
                {
                    var pd = new PanelDiagram(owner) { Name = (string)s["Name"] };
                    pd.UniqueIdentifier = newIds ? Guid.NewGuid() : (Guid)s["Id"];
                    foreach (JsonObject child in s["Objects"].AsArray())
                        pd.DiagramObjects.Add(ReadObject(child, owner, newIds));
                    dp.AddPanelState(new PanelState { PanelDiagram = pd });
                }
            return obj;
        }

        // A missing handle (Point.INVALID) is null: JSON has no NaN.
        private static JsonArray WritePoint(Point p) => p.IsInvalid ? null : new JsonArray(p.X, p.Y);

        private static Point ReadPoint(JsonNode p) => p == null ? Point.INVALID : new Point((double)p[0], (double)p[1]);
    }
}
