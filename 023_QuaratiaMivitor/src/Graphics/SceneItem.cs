/*
 * Base for everything placed in a scene: its item kind, id, name, resizing constraints, and a flag
 * marking the name as dynamic.
 */
using Newtonsoft.Json;


namespace Quaratia.Mivitor.Graphics {
    internal class SceneItem {
        public SceneItemType ItemType { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public ResizingConstraints ResizingConstraints { get; set; }
        public bool IsNameDynamic { get; set; }
    }
}
