/*
 * Ordered list of scene items; layers, shapes' masked scenes and symbol masters each hold one.
 */
using Newtonsoft.Json;


namespace Quaratia.Mivitor.Graphics {
    internal class Scene {
        public SceneItem[] Items { get; set; }
    }
}
