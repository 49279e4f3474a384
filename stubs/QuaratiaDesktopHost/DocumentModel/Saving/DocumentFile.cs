// Stand-in for the desktop application's document file (not in this repository). It keeps the
// saved form of each package and the loaded packages, and writes and reads the whole document as
// the stand-in's own plain JSON file: the packages with their objects, and the site and master maps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Quaratia.IO;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Saving
{
    public partial class DocumentFile
    {
        private readonly Dictionary<Guid, JsonObject> _Saved = new Dictionary<Guid, JsonObject>();
        private readonly Dictionary<Guid, PackageObject> _Loaded = new Dictionary<Guid, PackageObject>();

        public DocumentFile()
        {
            Document = new DesignDocument { File = this };
        }

        public DesignDocument Document { get; private set; }

        public bool FileLockingEnabled { get; set; } = true;

        public bool Load(string filename, out string message, bool upgrade = true, AccessMode accessMode = AccessMode.ReadWrite)
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(filename)).AsObject();
                var doc = new DesignDocument { File = this, Name = (string)root["Name"] };
                _Saved.Clear();
                _Loaded.Clear();
                foreach (JsonObject p in root["Packages"].AsArray())
                {
                    _Saved[(Guid)p["Id"]] = p;
                    doc.PackageInfos.Add(PackageSerializer.InfoOf(p, doc));
                }
                ReadTree(root["Sitemap"].AsArray(), doc.Sitemap, null);
                ReadTree(root["Mastermap"].AsArray(), doc.MasterMap, null);
                Document = doc;
                message = null;
                return true;
            }
            catch (Exception e)
            {
                message = "Could not load " + filename + ": " + e.Message;
                return false;
            }
        }

        public void SaveTo(string filename, bool asCopy = false)
        {
            var root = new JsonObject
            {
                ["Name"] = Document.Name,
                ["Packages"] = new JsonArray(_Saved.Values.Select(p => p.DeepClone()).ToArray()),
                ["Sitemap"] = WriteTree(Document.Sitemap, Document.Sitemap.Tree),
                ["Mastermap"] = WriteTree(Document.MasterMap, Document.MasterMap.Tree),
            };
            File.WriteAllText(filename, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>The loaded package with that id, else a fresh one from its saved form; null if unknown.</summary>
        public PackageObject LoadPackage(Guid packageId, bool readOnly, object cache, Guid viewId, object progress)
        {
            if (_Loaded.TryGetValue(packageId, out var loaded) && !loaded.IsDisposed)
                return loaded;
            if (!_Saved.TryGetValue(packageId, out var saved))
                return null;
            var pkg = PackageSerializer.ReadPackage(saved, Document);
            _Loaded[packageId] = pkg;
            return pkg;
        }

        /// <summary>Keeps the package's current content; a package new to the document is added to its map.</summary>
        public void SavePackage(PackageObject pkg, object context = null)
        {
            var pf = pkg as PageFragment;
            if (pf == null)
                return;
            var saved = PackageSerializer.WritePackage(pf);
            _Saved[pf.PackageId] = saved;
            _Loaded[pf.PackageId] = pf;
            var info = Document.GetPackageInfo(pf.PackageId);
            if (info != null)
            {
                info.PackageName = pf.Name;
                return;
            }
            Document.PackageInfos.Add(PackageSerializer.InfoOf(saved, Document));
            var map = pf is Master ? Document.MasterMap : Document.Sitemap;
            map.AddNode(null, pf.PackageId);
        }

        private static JsonArray WriteTree(TreeMap map, Node node)
        {
            var items = new JsonArray();
            foreach (var child in node.Children)
            {
                var value = map.GetObjectFromNode(child);
                var item = value is MasterTreeFolder f ? new JsonObject { ["Folder"] = f.Name } : new JsonObject { ["Package"] = (Guid)value };
                item["Children"] = WriteTree(map, child);
                items.Add(item);
            }
            return items;
        }

        private static void ReadTree(JsonArray items, TreeMap map, Node parent)
        {
            foreach (JsonObject item in items)
            {
                object value = item["Folder"] != null ? new MasterTreeFolder { Name = (string)item["Folder"] } : (object)(Guid)item["Package"];
                ReadTree(item["Children"].AsArray(), map, map.AddNode(parent, value));
            }
        }
    }
}
