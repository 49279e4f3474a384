/*
 * Reusable symbol definition: an id, a size and the scene it draws.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class SymbolMaster {
        public string Id { get; set; }
        public Size Size { get; set; }
        public Scene Scene { get; set; }
    }
}
