/*
 * Scene item holding just a rectangle and a URL string.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class InlineFrame : SceneItem {
        public Rect Rect { get; set; }
        public string Url { get; set; }
    };
}
