/*
 * Scene item for an artboard, holding its rectangle, background fill and shape, and the nested
 * scene it contains.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    class Artboard : SceneItem
    {
        public Rect Rect { get; set; }
        public Fill BackgroundFill { get; set; }
        public Shape BackgroundShape { get; set; }
        public Scene Scene { get; set; }
    }
}
