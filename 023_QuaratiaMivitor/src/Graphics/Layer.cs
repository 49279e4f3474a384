/*
 * Scene item that wraps a nested scene with its own clip path, effects, rotation, flips,
 * visibility, lock state and rectangle, and can serve as a mask over MaskedScene.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class Layer : SceneItem { 
        public Scene Scene { get; set; }
        public Path Clip { get; set; }
        public Effect[] Effects { get; set; }

        public double Rotation { get; set; }
        public bool FlippedHorizontal { get; set; }
        public bool FlippedVertical { get; set; }
        public bool Visible { get; set; }

        // Scenes layers are rendered into layers and masked
        public bool IsMask { get; set; }
        public Scene MaskedScene { get; set; }

        public Rect Rect { get; set; }

        public bool IsLocked { get; set; }
    }
}
