/*
 * Base for drawable shapes: rectangle and kind, opacity, fills, strokes with pattern and
 * thickness, text with alignment and padding, effects and text shadows, rotations, flips,
 * visibility, masking, a metadata map and lock state.
 */
using System;
using System.Collections.Generic;

namespace Quaratia.Mivitor.Graphics {
    internal class Shape : SceneItem {
        public Rect Rect { get; set; }
        public ShapeType Type { get; set; }

        public double Opacity { get; set; }
        /// <summary>
        /// Fills and strokes are arrays, so one shape can stack several of each.
        /// </summary>
        public Fill[] BackgroundFills { get; set; }

        public Stroke[] Strokes { get; set; }
        public double[] StrokePattern { get; set; }
        public double StrokeThickness { get; set; }

        public AttributedString Text { get; set; }
        public VerticalAlignment TextAlignment { get; set; }
        public double[] TextPadding { get; set; }

        public Effect[] Effects { get; set; }
        public Shadow[] TextShadows { get; set; }

        public double Rotation { get; set; }
        /// <summary>
        /// Text rotation is stored separately from the shape's own Rotation.
        /// </summary>
        public double TextRotation { get; set; }

        public bool FlippedHorizontal { get; set; }
        public bool FlippedVertical { get; set; }

        public bool Visible { get; set; }

        // Shapes are rendered into layers and masked
        public bool IsMask { get; set; }
        public Scene MaskedScene { get; set; }

        // Original IDs can be found in metadata
        public Dictionary<String, String> Meta { get; set; }

        public bool IsLocked { get; set; }
    }
}
