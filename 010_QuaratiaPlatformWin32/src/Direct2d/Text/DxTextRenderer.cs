/*
 * Draws DirectWrite text layout output onto a Direct2D render target, serving as the callback
 * object DirectWrite calls for each glyph run, underline, strikethrough and inline object. Each
 * callback picks a drawing effect, either the one attached to the run or the one carried in the
 * context object, then uses its colour for a short-lived brush and its two vertical offsets to
 * shift the baseline. An optional clip rectangle lets runs and decoration lines that cannot be
 * visible be skipped. Create must supply the target before any drawing, and extension helpers
 * convert between colours and drawing effects.
 */
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    public class DxTextRenderer : CallbackBase, global::SharpDX.DirectWrite.TextRenderer
    {
        /// <summary>
        /// Every brush and draw call in this class uses this target, so it must be non-null while
        /// DirectWrite is calling back.
        /// </summary>
        public SharpDX.Direct2D1.RenderTarget Target { get; set; }

        private DxTextRenderer() { }

        public static DxTextRenderer Create(SharpDX.Direct2D1.RenderTarget target)
        {
            var ren = new DxTextRenderer {Target = target};

            return ren;
        }

        protected override void Dispose(bool disposing)
        {
            // Only an explicit dispose drops the target reference, before the base class releases
            // its own resources.
            if (disposing)
                Target = null;

            base.Dispose(disposing);
        }

        class TextRenderContext
        {
            public DxDrawingEffect Effect { get; set; }

            /// <summary>
            /// A null source leaves Effect null; otherwise the effect reference is shared, not
            /// duplicated.
            /// </summary>
            public TextRenderContext(TextRenderContext copy)
            {
                if (copy != null)
                {
                    Effect = copy.Effect;
                }
            }
        }

        /// <summary>
        /// Null disables all culling; a glyph run is skipped only when it starts below the clip's
        /// bottom edge, while lines are tested for intersection.
        /// </summary>
        public Rect? ClipRect { get; set; }

        private DxDrawingEffect GetEffect(object context, ComObject effect)
        {
            // The effect attached to the run wins; a null one falls back to the context's effect,
            // e.g. a run without its own colour inherits the colour set for the enclosing inline
            // object.
            return (DxDrawingEffect)effect ?? ((TextRenderContext)context).Effect;
        }

        public Result DrawGlyphRun(object context, float baselineOriginX, float baselineOriginY, SharpDX.Direct2D1.MeasuringMode measuringMode, GlyphRun glyphRun, GlyphRunDescription glyphRunDescription, ComObject clientDrawingEffect)
        {
            if (ClipRect != null)
            {
                var clip = ClipRect.Value;
                var fontMetric = glyphRun.FontFace.Metrics;
                var scaling = (double)glyphRun.FontSize / fontMetric.DesignUnitsPerEm;
                // Ascent is a positive distance above the baseline, so this is the highest pixel
                // row the run can reach; e.g. FontSize 16 and 2048 units per em give scaling
                // 0.0078125 and a top of baseline minus Ascent times that, floored.
                var top = MathAdditions.Floor((double)baselineOriginY - fontMetric.Ascent * scaling);
                // A run whose highest row is already below the clip bottom cannot show, so it is
                // reported as handled without drawing.
                if (top > clip.Bottom)
                {
                    return Result.Ok;
                }
            }

            var ctx = (TextRenderContext)context;
            var effect = GetEffect(context, clientDrawingEffect);

            MathAdditions.DeltaEqualsZero(effect.VerticalOffset, 1e-5f);

            {
                DefaultRender(baselineOriginX, baselineOriginY, measuringMode, glyphRun, effect);
            }

            return Result.Ok;
        }

        void DefaultRender(float baselineOriginX, float baselineOriginY, SharpDX.Direct2D1.MeasuringMode measuringMode, GlyphRun glyphRun, DxDrawingEffect effect)
        {
            // The brush is built from the effect colour on every call and disposed right after the
            // draw.
            using (var brush = DxHelpers.ToDxBrush(effect.Color, Target))
            {
                Target.DrawGlyphRun(new RawVector2(baselineOriginX, ModifiedBase(baselineOriginY, effect)), glyphRun, brush, measuringMode);
            }
        }

        /// <summary>
        /// Shifts the baseline by both offsets, e.g. baseline 20 with LineVerticalOffset 2 and
        /// VerticalOffset -3 gives 19.
        /// </summary>
        static float ModifiedBase(float baselineOriginY, DxDrawingEffect effect)
        {
            var lineOffset = effect.LineVerticalOffset;
            var ret = baselineOriginY + lineOffset + effect.VerticalOffset;
            return ret;
        }

        public Result DrawInlineObject(object context, float originX, float originY, InlineObject inlineObject, bool isSideways, bool isRightToLeft, ComObject clientDrawingEffect)
        {
            // A fresh context keeps an override below from changing the caller's context.
            var ctx = new TextRenderContext((TextRenderContext)context);
            if (clientDrawingEffect != null)
            {
                ctx.Effect = (DxDrawingEffect)clientDrawingEffect;
            }

            inlineObject.Draw(ctx, this, originX, originY, false, false, ctx.Effect);

            return Result.Ok;
        }

        public Result DrawStrikethrough(object context, float baselineOriginX, float baselineOriginY, ref SharpDX.DirectWrite.Strikethrough strikethrough, ComObject clientDrawingEffect)
        {
            var effect = GetEffect(context, clientDrawingEffect);

            using (var brush = DxHelpers.ToDxBrush(effect.Color, Target))
            {
                // DirectWrite gives the offset relative to the baseline, so adding it to the
                // shifted baseline keeps the line moving together with its glyphs.
                var topLeft = ModifiedBase(baselineOriginY, effect) + strikethrough.Offset;
                var rect = new Rect(baselineOriginX, topLeft, strikethrough.Width, strikethrough.Thickness);

                if (ClipRect == null || ClipRect.Value.Intersects(rect))
                {
                    Target.FillRectangle(DxHelpers.ToRawRectangleF(rect), brush);
                }
            }

            return Result.Ok;
        }

        public Result DrawUnderline(object context, float baselineOriginX, float baselineOriginY, ref SharpDX.DirectWrite.Underline underline,
            ComObject clientDrawingEffect)
        {
            var effect = GetEffect(context, clientDrawingEffect);

            using (var brush = DxHelpers.ToDxBrush(effect.Color, Target))
            {
                var topLeft = ModifiedBase(baselineOriginY, effect) + underline.Offset;

                var rect = new Rect(baselineOriginX, topLeft, underline.Width, underline.Thickness);

                // The rectangle is filled only when no clip is set or it overlaps the clip.
                if (ClipRect == null || ClipRect.Value.Intersects(rect))
                {
                    Target.FillRectangle(DxHelpers.ToRawRectangleF(rect), brush);
                }
            }

            return Result.Ok;
        }

        /// <summary>
        /// Returning the target's own transform lets DirectWrite place glyphs consistently with how
        /// the target will draw them.
        /// </summary>
        public RawMatrix3x2 GetCurrentTransform(object context)
        {
            return Target.Transform;
        }

        public float GetPixelsPerDip(object context)
        {
            // A value of 1 makes DirectWrite treat one device-independent pixel as one pixel.
            return 1.0f;
        }

        public bool IsPixelSnappingDisabled(object context)
        {
            return false;
        }
    }

    public class DxDrawingEffect : ComObject
    {
        public AxColor Color { get; set; }

        public object Hyperlink { get; set; }

        public float VerticalOffset;
        public float LineVerticalOffset;


        /// <summary>
        /// Returns a shallow copy: offsets and colour are copied, but the Hyperlink object
        /// reference is shared.
        /// </summary>
        public DxDrawingEffect Copy()
        {
            return new DxDrawingEffect
            {
                Hyperlink = Hyperlink,
                VerticalOffset = VerticalOffset,
                LineVerticalOffset = LineVerticalOffset,
                Color = Color
            };
        }
    }

    public static class DxTextStorageFunctions
    {
        public static AxColor ToAxColor(this ComObject obj)
        {
            // A non-null object that is not a DxDrawingEffect makes this cast throw.
            return ToAxColor((DxDrawingEffect)obj);
        }

        public static AxColor ToAxColor(this DxDrawingEffect effect)
        {
            // A null effect yields black.
            return effect?.Color ?? AxColor.Black;
        }

        public static DxDrawingEffect ToDrawingEffect(this AxColor color, object hyperlink = null)
        {
            // Both vertical offsets stay at zero, so text drawn with this effect sits on its
            // unshifted baseline.
            return new DxDrawingEffect { Color = color, Hyperlink = hyperlink };
        }
    }
}
