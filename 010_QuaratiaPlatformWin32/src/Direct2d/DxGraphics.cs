/*
 * Implements the IGraphics drawing surface on a Direct2D device context through SharpDX. Each
 * drawing call converts the program's pens, brushes, paths and images into Direct2D resources,
 * draws them on the current context, and disposes the temporary resources before it returns.
 * Clipping and opacity are kept on a stack of StateInfo entries; each entry is pushed as a
 * Direct2D layer and popped in reverse order. Save and Restore pair a Direct2D drawing-state block
 * with the stack depth, so Restore can pop layers back to the depth recorded at Save. Shadow and
 * blur go through DirectEffects: BeginEffectsGroup swaps _Context for an offscreen bitmap target,
 * and EndEffectsGroup draws the effect chain onto the outer context and swaps it back, so every
 * call made between them lands on the offscreen bitmap.
 */
using System;
using System.Collections.Generic;
using Quaratia.Client;
using Quaratia.Client.DiagramEditing;
using Quaratia.HashedImages;
using Quaratia.InformationDriven.Core;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Win32.Direct2d.Text;
using Quaratia.Utils;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;
using Point = Quaratia.Platform.Drawing.Point;
using Rect = Quaratia.Platform.Drawing.Rect;
using Size = Quaratia.Platform.Drawing.Size;
using Vector2 = SharpDX.Vector2;
using DrawingStateBlock = SharpDX.Direct2D1.DrawingStateBlock;
using CombineMode = Quaratia.Platform.Drawing.CombineMode;

namespace Quaratia.Platform.Win32.Direct2d
{
    /// <summary>
    /// Wraps one DeviceContext, but _Context can be replaced for a while by an effects render
    /// target. Code that must reach the real surface, such as effect and bitmap creation, therefore
    /// goes through OgContext instead of Context.
    /// </summary>
    public class DxGraphics : IGraphics
    {
        /// <summary>
        /// The current draw target. BeginEffectsGroup replaces it with an offscreen context, and
        /// EndEffectsGroup puts back the context that was current when the group began.
        /// </summary>
        private DeviceContext _Context;
        public DeviceContext Context
        {
            get { return this._Context; }
            private set { this._Context = value; }
        }
        /// <summary>
        /// The absolute opacity of the innermost layer. PushState divides a new opacity by this
        /// value, so nested layers multiply back to the requested absolute value.
        /// </summary>
        public float CurrentOpacity { get; private set; } = 1f;
        /// <summary>
        /// Null when the constructor received no rectangles; ClipRects then falls back to
        /// ClipBounds. The stored rectangles are treated as device coordinates and are mapped
        /// through the inverse of the current transform on every read.
        /// </summary>
        private List<Rect> _ClipRects;
        /// <summary>
        /// Changed only by ScaleTransform with baseTransform set. ResetTransform returns to it, and
        /// TransformPoints treats it as the origin of render space.
        /// </summary>
        public Matrix3x2 BaseTransform { get; private set; } = Matrix3x2.Identity;

        /// <summary>
        /// Starting clip area when DrawingSurfaceRect is null. It spans -65000 to 65000 on both
        /// axes.
        /// </summary>
        public static readonly Rect BIG_RECT = new Rect(-65000, -65000, 130000, 130000);
        /// <summary>
        /// Initial bounds of a StateInfo whose geometry has not been built, or that has no clip. It
        /// covers -1000 to 65000 on both axes.
        /// </summary>
        public static Rect LargeClipBound = new Rect(-1000, -1000, 66000, 66000);

        /// <summary>
        /// Default layout width for MeasureString, so text measured without a width wraps only at
        /// 65000 units.
        /// </summary>
        private const double BIG_RECT_SIZE = 65000d;

        /// <summary>
        /// When set, PushState gives each layer a finite content bound built from DiagramEditor
        /// values instead of an infinite rectangle.
        /// </summary>
        private bool _ForPrint;
        public LineHeightOptions LineHeightOption { get; set; }
        public double MagnificationHint { get; set; } = 1.0;
        /// <summary>
        /// Used as a stack through Push, Pop and Peek. Each entry matches one PushLayer call on the
        /// context recorded in its AssociatedContext, and the entries are popped in reverse order.
        /// </summary>
        private List<StateInfo> _StateStack = new List<StateInfo>();
        /// <summary>
        /// Current shadow and blur settings, plus the offscreen resources while a group is open.
        /// Restore replaces this object with the settings-only copy taken at Save.
        /// </summary>
        private DirectEffects _Effects; 
        private bool IsLayerApplied { get; set; }
        /// <summary>
        /// When true, Dispose ends drawing on the context and disposes it. When false, the context
        /// is left untouched for its owner.
        /// </summary>
        public bool DisposeContext { get; private set; }
       
        /// <summary>
        /// The clip rectangles are copied into a new list, so later changes to the caller's
        /// sequence have no effect here. When disposeContext is true, Dispose calls EndDraw on ctx,
        /// so the caller is expected to have begun drawing on it.
        /// </summary>
        public DxGraphics(DeviceContext ctx, LineHeightOptions lineHeight, IEnumerable<Rect> clipRects = null, Rect? drawingSurfaceRect = null, bool disposeContext = true, bool forPrint = false)
        {
            _ClipRects = clipRects?.ToList();
            DrawingSurfaceRect = drawingSurfaceRect;
            this.LineHeightOption = lineHeight;
            this._Context = ctx;
            this.DisposeContext = disposeContext;
            this._Effects = new DirectEffects();
            this._ForPrint = forPrint;
        }
        
        /// <summary>
        /// Device-space bound from which ClipBounds starts. Null means BIG_RECT is used instead.
        /// </summary>
        public Rect? DrawingSurfaceRect { get; set; }

        /// <summary>
        /// Intersects the surface rect with every pushed entry's geometry bounds, each mapped
        /// through the transform that was active when it was pushed. The device-space result is
        /// then mapped into current local coordinates through the inverse of the current transform.
        /// Example: a clip (0,0,100,100) pushed under a translation of (10,10) gives the device
        /// rect (10,10,100,100); with a current scale of 2 the result is (5,5,50,50).
        /// </summary>
        public Rect ClipBounds
        {
            get
            {
                var result = this.DrawingSurfaceRect ?? BIG_RECT;

                foreach (var state in this._StateStack)
                {
                    var elemBounds = state.ComputedBoundingRect;
                    // Skips the mapping for identity transforms, since the rect would come out
                    // unchanged.
                    if (!state.AppliedTransform.IsIdentity)
                    {
                        elemBounds = DxHelpers.TransformRect(state.AppliedTransform, elemBounds);
                    }

                    result = result.Intersection(elemBounds);
                }

                // Maps the device-space intersection back into the caller's current local
                // coordinates.
                var ctm = this.Context.Transform;
                var ctm_inv = Matrix3x2.Invert(ctm);
                return DxHelpers.TransformRect(ctm_inv, result);
            }
        }

        /// <summary>
        /// Returns the constructor's rectangles mapped into current local coordinates. Without them
        /// it returns the single ClipBounds rectangle.
        /// </summary>
        public IEnumerable<Rect> ClipRects
        {
            get
            {
                if (this._ClipRects == null)
                {
                    return ClipBounds.ToEnumList();
                }
                var ctm = this.Context.Transform;
                var ctm_inv = Matrix3x2.Invert(ctm);
                return _ClipRects.Select(x => DxHelpers.TransformRect(ctm_inv, x));
            }
        }

        /// <summary>
        /// Reports a fixed 72 on both axes, whatever the device's real resolution.
        /// </summary>
        public double DpiX
        {
            get
            {
                return 72;
            }
        }
        public double DpiY
        {
            get
            {
                return 72;
            }
        }

        public bool IgnoreSketchFactor { get; set; }
        /// <summary>
        /// Returns this object itself, since there is no separate backing surface.
        /// </summary>
        public IGraphics BackingGraphics =>
            this;
        public bool IgnoreOpacity { get; set; }

        // Effects machinery

        public void BeginEffectsGroup(Rect rect = new Rect())
        {
            // A zero width or height, including the default Rect, is replaced by a 2000 by 2000
            // area centred on the origin, running from -1000 to 1000.
            if ((rect.Height.DeltaEqualsZero() || rect.Width.DeltaEqualsZero()))
            {
                rect = new Rect(-1000, -1000, 2000, 2000);
            }
            // OuterContext must be set before GetRenderTarget, because the offscreen target and
            // all effects are created from it.
            this._Effects.OuterContext = this._Context;
            this._Effects.ViewRectangle = rect;
            // Wraps the native pointer of the offscreen target. All drawing goes offscreen until
            // EndEffectsGroup. The target's transform is shifted by minus the view rect's
            // location, so callers keep using outer coordinates.
            this._Context = new DeviceContext(this._Effects.GetRenderTarget().NativePointer);

            this._Context.BeginDraw();
            // Clears to transparent so that undrawn areas contribute nothing to the shadow or
            // blur.
            this._Context.Clear(DxHelpers.ToRawColor4(AxColor.Transparent));
        }

        /// <summary>
        /// Subtracts x and y from the translation part of ctx's transform, which shifts later
        /// drawing by (-x, -y) in device space.
        /// </summary>
        private void Nudge(DeviceContext ctx, float x, float y)
        {
            var txfm = ctx.Transform;
            txfm.M31 -= x;
            txfm.M32 -= y;
            ctx.Transform = txfm;
        }

        /// <summary>
        /// When M21 is nonzero (rotation or shear), returns the square root of the absolute
        /// determinant, the mean linear scale. Otherwise it returns the absolute x scale. Example:
        /// a 90 degree rotation with scale 2 has M12=2 and M21=-2, so the determinant is 4 and the
        /// result is 2. A plain scale of (2,3) returns 2.
        /// </summary>
        private double Magnification(RawMatrix3x2 transform)
        {
            if (!transform.M21.DeltaEqualsZero())
            {
                return Math.Sqrt((double)Math.Abs(transform.M11 * transform.M22 - transform.M21 * transform.M12));
            }
            else
            {
                return (double)Math.Abs(transform.M11);
            }
        }
        
        public void Clear(AxColor color)
        {
            this._Context.Clear(color.ToRawColor4());
        }

        /// <summary>
        /// Finalization is suppressed whether or not the context is owned. EndDraw precedes
        /// Dispose, so any pending drawing is submitted first.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            if (this.DisposeContext)
            {
                this.Context.EndDraw();
                this.Context.Dispose();
                this.Context = null;
            }
        }

        /// <summary>
        /// When the brush conversion yields a gradient transform, the ellipse cannot be drawn
        /// through this route and an ArgumentException is thrown. The brush and the stroke style
        /// are disposed on every path.
        /// </summary>
        public void DrawEllipse(AxPen pen, Rect rect)
        {
            using (var brush = pen.Brush.ToDxBrush(this.Context, out var rgTransform))
            using (var strokeStyle = pen.ToStrokeStyle())
            {
                if (rgTransform.HasValue)
                {
                    throw new ArgumentException("Using Radial Gradient on DrawEllipse");
                }
                else
                {
                    this._Context.DrawEllipse(rect.ToEllipse(), brush, (float)pen.Width, strokeStyle);
                }
            }
        }

        /// <summary>
        /// When set and not default, the DrawImage overloads route images through a color-matrix
        /// effect built from its ColorMatrix.
        /// </summary>
        public ColorFilter ColorFilter { get; set; }

        public void DrawImage(IImage image, Point point)
        {
            DrawImage(image, new Rect(point, image.Size));
        }

        /// <summary>
        /// Transposes the program's matrix, indexed [output channel][input channel, with index 4 as
        /// the offset], into Direct2D's 5x4 layout, where M(r,c) takes colorMatrix[c-1][r-1]. Only
        /// the first four rows are read, and each of them needs five entries. Example:
        /// colorMatrix[3][3], which the opacity overload sets, becomes M44, the alpha-to-alpha
        /// scale.
        /// </summary>
        public RawMatrix5x4 Get(double[][] colorMatrix)
        {
            return new RawMatrix5x4
            {
                M11 = (float)colorMatrix[0][0],
                M12 = (float)colorMatrix[1][0],
                M13 = (float)colorMatrix[2][0],
                M14 = (float)colorMatrix[3][0],
                M21 = (float)colorMatrix[0][1],
                M22 = (float)colorMatrix[1][1],
                M23 = (float)colorMatrix[2][1],
                M24 = (float)colorMatrix[3][1],
                M31 = (float)colorMatrix[0][2],
                M32 = (float)colorMatrix[1][2],
                M33 = (float)colorMatrix[2][2],
                M34 = (float)colorMatrix[3][2],
                M41 = (float)colorMatrix[0][3],
                M42 = (float)colorMatrix[1][3],
                M43 = (float)colorMatrix[2][3],
                M44 = (float)colorMatrix[3][3],
                M51 = (float)colorMatrix[0][4],
                M52 = (float)colorMatrix[1][4],
                M53 = (float)colorMatrix[2][4],
                M54 = (float)colorMatrix[3][4],
            };
        }
        /// <summary>
        /// With an active shadow or blur, the whole bitmap is drawn into the offscreen target at
        /// the size of rect, and the color effect is wired into the group's chain. Otherwise one
        /// chain of scale, crop and color effects draws the image directly.
        /// </summary>
        public void DrawImage(IImage image, Rect rect, double[][] colorMatrix)
        {
            DxImage dxImage = (DxImage)image;
            using (var colorEffect = ColorMatrixEffect(colorMatrix))
            {
                if (this._Effects != null && this._Effects.HasEffect)
                {
                    var drawPoint = rect.Location.ToRawVector2();
                    using (this.TrapD2dBitmap(dxImage, null, out var bitmap))
                    {
                        this.DrawImageWithShadowAndFilter(bitmap, drawPoint, rect.Size, colorEffect);
                    }
                }
                else
                {
                    // The source size is the image size multiplied by ScaleDown, so the ratios map
                    // that size onto rect.
                    using (var scaleEffect = this.ScaleEffect(rect.Size, dxImage.Size * dxImage.ScaleDown, out var xRatio, out var yRatio))
                    {
                        var drawPoint = rect.Location.ToRawVector2();
                        // The source rect covers the whole image, placed at the origin.
                        this.DrawFilteredResizedImage(dxImage, new Rect(Point.EMPTY, image.Size), xRatio, yRatio, drawPoint, scaleEffect, colorEffect);
                    }
                }
            }
        }

        /// <summary>
        /// ImageFunctions gets the first chance to draw the image. A non-default ColorFilter then
        /// takes the color-matrix route, with the alpha scale set to opacity. Otherwise the bitmap
        /// is drawn directly with the given opacity.
        /// </summary>
        public void DrawImage(IImage image, Rect rect, double opacity)
        {
            if (ImageFunctions.HandleAxGraphicsImage(this, image, rect, opacity, null))
            {
                return;
            }
            DxImage dxImage = (DxImage)image;
            if (this.ColorFilter != null && !this.ColorFilter.IsDefault())
            {
                var colorTransform = this.ColorFilter.ColorMatrix();
                colorTransform[3][3] = opacity;
                this.DrawImage(image, rect, colorTransform);
                return;
            }
            // Requests the bitmap at the rect size multiplied by the image's DpiScale, then draws
            // it into rect, so Direct2D scales it to fit.
            using (TrapD2dBitmap(dxImage, rect.Size * dxImage.DpiScale, out var bitmap))
            {
                this._Context.DrawBitmap(bitmap, rect.ToRawRectangleF(), (float)opacity, BitmapInterpolationMode.Linear);
            }
        }

        /// <summary>
        /// Creates the bitmap against OgContext, so it is made for the real surface even while an
        /// effects group is open. The returned Trapper disposes the bitmap only when it was not
        /// cached; a cached bitmap stays alive for later calls. Callers keep the Trapper in a using
        /// block until drawing has been issued.
        /// </summary>
        private Trapper TrapD2dBitmap(DxImage dxImage, Size? targetSize, out SharpDX.Direct2D1.Bitmap d2dBitmap)
        {
            SharpDX.Direct2D1.Bitmap bitmap = dxImage.GetD2dBitmap(this.OgContext, out var cached, targetSize);
            d2dBitmap = bitmap;
            return new Trapper(() =>
            {
                if (cached)
                {
                    return;
                }
                bitmap?.Dispose();
            });
        }

        public void DrawImage(IImage image, Rect rect)
        {
            this.DrawImage(image, rect, 1.0);
        }

        /// <summary>
        /// A non-default ColorFilter replaces any colorMatrix passed in. Without a color matrix,
        /// the image goes through the scale-then-crop chain without a color effect.
        /// </summary>
        public void DrawImage(IImage image, Rect destRect, Rect srcRect, double[][] colorMatrix = null)
        {
            DxImage dxImage = (DxImage)image;
            var adjustedSrcRect = dxImage.SourceRectForOversizedImage(srcRect);
            if (this.ColorFilter != null && !this.ColorFilter.IsDefault())
            {
                colorMatrix = this.ColorFilter.ColorMatrix();
            }
            if (colorMatrix != null)
            {
                // Because dxImage is typed DxImage, this call resolves to the private overload
                // rather than calling itself again. The private overload adjusts srcRect for
                // oversized images on its own.
                this.DrawImage(dxImage, destRect, srcRect, colorMatrix);
                return;
            }
            using (var effect = this.ScaleEffect(destRect.Size, adjustedSrcRect.Size, out var xRatio, out var yRatio))
            {
                var drawPoint = RectToRectLocation(destRect, adjustedSrcRect, xRatio, yRatio);
                this.DrawFilteredResizedImage(dxImage, adjustedSrcRect, xRatio, yRatio, drawPoint, effect);
            }
        }

        public void PrepareForBlurredImage()
        {
            
        }

        /// <summary>
        /// The bounding rect is larger than the rect by a margin; half of the difference is added
        /// on each side. Example: size 100x50 with a 120x70 bounding rect at (10,10) gives a margin
        /// of (10,10) and a location of (20,20) plus offset. Drawing happens at the origin after
        /// the translation, clipped to the rect. For an image that is not a DxImage, only the save,
        /// translate, clip and restore steps run.
        /// </summary>
        public void DrawBlurredImage(IImage image, IRect rect, double blurRadius, Point offset)
        {
            var drawingRect = rect.IRectAtOrigin;
            var savedState = this.Save();
            var blurBarrier = (rect.BoundingRect.Size - rect.Size) / 2;
            Point location = rect.BoundingRect.Location + blurBarrier + offset;
            var contentRect = drawingRect.BoundingRect;
            this.TranslateTransform(location);
            this.SetClip(AxGraphicsPath.GetRect(drawingRect, 0), CombineMode.replace);

            if (image is DxImage dxImage)
            {
                using (this.TrapD2dBitmap(dxImage, contentRect.Size * dxImage.DpiScale, out var bitmap))
                using (var blur = new Effect(this.Context, Effect.GaussianBlur))
                {
                    blur.SetValue((int)GaussianBlurProperties.StandardDeviation, (float)blurRadius);
                    // Hard border mode keeps the blurred output within the bitmap's bounds.
                    blur.SetEnumValue((int)GaussianBlurProperties.BorderMode, BorderMode.Hard);
                    blur.SetInput(0, bitmap, false);

                    this.Context.DrawImage(blur, contentRect.Location.ToRawVector2(), SharpDX.Direct2D1.InterpolationMode.Linear, CompositeMode.SourceOver);
                }
            }
            // Pops the clip layer and undoes the translation set above.
            this.Restore(savedState);
        }

        /// <summary>
        /// Places the scaled whole bitmap so that the scaled top-left of srcRect lands on the
        /// top-left of destRect, rounded to whole units. Example: dest (100,50), src left and top
        /// (20,10), ratios 2 give (60,30).
        /// </summary>
        private static RawVector2 RectToRectLocation(Rect destRect, Rect srcRect, float xRatio, float yRatio)
        {
            return new RawVector2((float)Math.Round(destRect.Left - srcRect.Left * xRatio),
                (float)Math.Round(destRect.Top - srcRect.Top * yRatio));
        }

        /// <summary>
        /// Shares the scaling and placement of the public overload, and adds a color effect either
        /// to the group chain or to the direct chain.
        /// </summary>
        private void DrawImage(DxImage dxImage, Rect destRect, Rect srcRect, double[][] colorMatrix)
        {
            var adjustedSrcRect = dxImage.SourceRectForOversizedImage(srcRect);
            using (var scaleEffect = this.ScaleEffect(destRect.Size, adjustedSrcRect.Size, out var xRatio, out var yRatio))
            {
                var drawPoint = RectToRectLocation(destRect, adjustedSrcRect, xRatio, yRatio);
                using (var colorEffect = this.ColorMatrixEffect(colorMatrix))
                {
                    if (this._Effects != null && this._Effects.HasEffect)
                    {
                        using (this.TrapD2dBitmap(dxImage, null, out var bitmap))
                        {
                            this.DrawImageWithShadowAndFilter(bitmap, drawPoint, destRect.Size, colorEffect);

                        }
                    }
                    else
                    {
                        this.DrawFilteredResizedImage(dxImage, adjustedSrcRect, xRatio, yRatio, drawPoint, scaleEffect, colorEffect);
                    }
                }
            }
        }

        /// <summary>
        /// Chains bitmap, then scale, then crop, then the optional effect. The crop rect is srcRect
        /// scaled by the ratios and rounded outward, because the crop runs after the scale. When
        /// srcRect covers the whole image, the bitmap is requested at that size; otherwise no
        /// target size is passed.
        /// </summary>
        private void DrawFilteredResizedImage(DxImage dxImage, Rect srcRect, float xRatio, float yRatio, RawVector2 drawPoint, Effect scaleEffect, Effect effect = null)
        {
            // Example: src (10,10,50,50) with ratios of 1.5 becomes (15,15,75,75), and RoundOut
            // then extends it to whole units.
            var scaledSrcRect = new Rect(srcRect.X * xRatio, srcRect.Y * yRatio, srcRect.Width * xRatio, srcRect.Height * yRatio).RoundOut();
            using (var cropEffect = this.CropEffect(scaledSrcRect))
            {
                Size? uncachedImageSize = (srcRect.Size == dxImage.Size) ? srcRect.Size : (Size?) null;
                using (this.TrapD2dBitmap(dxImage, uncachedImageSize, out var bitmap))
                {
                    if (effect == null)
                    {
                        this.DrawImage(bitmap, drawPoint, scaleEffect, cropEffect);
                    }
                    else
                    {
                        this.DrawImage(bitmap, drawPoint, scaleEffect, cropEffect, effect);
                    }
                }

            }
        }

        /// <summary>
        /// Feeds the bitmap into the first effect, makes each effect the input of the next, and
        /// draws the last one. At least one effect is required. With scale, crop and color, the
        /// color applies to the already cropped and scaled image.
        /// </summary>
        private void DrawImage(Bitmap bitmap, RawVector2 drawPoint, params Effect[] effects)
        {
            effects[0].SetInput(0, bitmap, false);
            var end = effects.Length - 1;
            for (int i = 0; i < end; i++)
            {
                effects[i + 1].SetInputEffect(0, effects[i]);
            }
            
            
            this.Context.DrawImage(effects[end], drawPoint, SharpDX.Direct2D1.InterpolationMode.Linear, CompositeMode.SourceOver);
        }

        /// <summary>
        /// The bitmap is drawn unfiltered into the current, offscreen, context at the given size.
        /// The filter is instead placed in the group's effect chain, so it applies to the whole
        /// offscreen bitmap when EndEffectsGroup composites it.
        /// </summary>
        private void DrawImageWithShadowAndFilter(Bitmap bitmap, RawVector2 drawPoint, Size size, Effect colorEffect)
        {

            _Effects.AddColorFilterToEffects(colorEffect); 
            var drawRect = new RawRectangleF(drawPoint.X, drawPoint.Y, drawPoint.X + (float)size.Width, drawPoint.Y + (float)size.Height);
            this.Context.DrawBitmap(bitmap, drawRect, 1.0f, BitmapInterpolationMode.Linear);
        }

        public void DrawImage(IImage image, double x, double y, double width, double height)
        {
            DrawImage(image, new Rect(x, y, width, height));
        }

        /// <summary>
        /// Uses the context that was current when the last effects group began, or Context when
        /// none was recorded. A copy made by Save has no OuterContext, so after Restore this falls
        /// back to Context.
        /// </summary>
        private DeviceContext OgContext => this._Effects?.OuterContext ?? this.Context;

        /// <summary>
        /// Ratios are destination over source on each axis. Example: 200x100 onto 100x100 gives
        /// xRatio 2 and yRatio 1. A zero source dimension gives an infinite or NaN ratio. The
        /// caller disposes the effect.
        /// </summary>
        private Effect ScaleEffect(Size destination, Size source, out float xRatio, out float yRatio)
        {
            var scaleEffect = new Effect(this.OgContext, Effect.AffineTransform2D);
            xRatio = (float)(destination.Width / source.Width);
            yRatio = (float)(destination.Height / source.Height);
            var scaleMatrix = new RawMatrix3x2(xRatio, 0, 0, yRatio, 0, 0);
            scaleEffect.SetValue((int)AffineTransform2DProperties.TransformMatrix, scaleMatrix);
            return scaleEffect;
            
        }

        /// <summary>
        /// Builds a Direct2D color-matrix effect from the transposed matrix. The caller disposes
        /// it.
        /// </summary>
        private Effect ColorMatrixEffect(double[][] colorMatrix)
        {
            var colorEffect = new Effect(this.OgContext, Effect.ColorMatrix);
            colorEffect.SetValue((int)ColorMatrixProperties.ColorMatrix, this.Get(colorMatrix));
            return colorEffect;
        }

        /// <summary>
        /// The rectangle is in the coordinates of the effect's input. The caller disposes the
        /// effect.
        /// </summary>
        private Effect CropEffect(Rect rect)
        {
            Effect cropEffect = new Effect(this.OgContext, Effect.Crop);
            cropEffect.SetValue((int)CropProperties.Rectangle, rect.ToRawRectangleF());
            return cropEffect;
        }
        
        /// <summary>
        /// Fills the paths in the shadow color into an offscreen target sized to rect, then dilates
        /// the result by the spread, blurs it, and draws it at rect's location on Context.
        /// </summary>
        public void DrawInnerShadow(Rect rect, List<AxGraphicsPath> renderPaths, double pathWidth, Shadow shadow)
        {
            var pathColor = new AxSolidBrush(shadow.Color);

            // Add the shadow drawing to a render target
            var innerShadow = new InnerShadow();
            innerShadow.SetShadow(pathWidth, shadow.BlurRadius);
            innerShadow.OuterContext = this.Context;
            innerShadow.Rectangle = rect;
            // Wraps the target's native pointer so it can be drawn on like any device context.
            var shadowRT = new DeviceContext(innerShadow.GetRenderTarget().NativePointer);

            using (DxHelpers.TrapDraw(shadowRT))
            {
                shadowRT.Clear(DxHelpers.ToRawColor4(AxColor.Transparent));
                using (var pathGeom = new PathGeometry(Dx.D2D.Factory))
                using (var dxBrush = DxHelpers.ToDxBrush(pathColor, shadowRT, out var rgTransform))
                {
                    if (!rgTransform.HasValue)
                    {
                        // Alternate fill, so overlapping figures among the paths leave holes.
                        DxHelpers.AddPaths(pathGeom, renderPaths, null, true, fillMode: FillMode.Alternate);
                        shadowRT.FillGeometry(pathGeom, dxBrush);
                    }
                    else
                    {
                        this.FillPathTransform(rgTransform.Value, renderPaths, dxBrush);
                    }
                }
                // Composites the dilated and blurred result onto the outer context.
                innerShadow.Draw();
            }
            // Releases the effects and the offscreen target created by GetRenderTarget.
            innerShadow.Dispose();
           
        }

        /// <summary>
        /// Any gradient transform from the brush conversion is discarded; the line is drawn with
        /// the brush as converted.
        /// </summary>
        public void DrawLine(AxPen pen, Point pt1, Point pt2)
        {
            using (var brush = pen.Brush.ToDxBrush(this.Context, out var _))
            using (var strokeStyle = pen.ToStrokeStyle())
            {

                this.DrawAdjustedLine(pen, pt1, pt2, brush, strokeStyle);
            }
    }

    /// <summary>
    /// The endpoints are adjusted by AxGraphicsPath.PixelAlignLineSegment, which takes the pen
    /// width into account, before the line is drawn.
    /// </summary>
    private void DrawAdjustedLine(AxPen pen, Point pt1, Point pt2, Brush brush, StrokeStyle style)
    {
        Point axPt1, axPt2;
        AxGraphicsPath.PixelAlignLineSegment(pt1, pt2, pen.Width, out axPt1, out axPt2);
        this._Context.DrawLine(axPt1.ToRawVector2(), axPt2.ToRawVector2(), brush, (float)pen.Width, style);
    }

    public void DrawLine(AxPen pen, double x1, double y1, double x2, double y2)
        {
            DrawLine(pen, new Point(x1, y1), new Point(x2, y2));
        }

        /// <summary>
        /// Draws nothing for fewer than two points, and nothing when the brush conversion yields a
        /// gradient transform.
        /// </summary>
        public void DrawLines(AxPen pen, Point[] points, bool isCheck = false)
        {
            if (points.Length < 2)
            {
                return;
            }
            using (var brush = pen.Brush.ToDxBrush(this.Context, out var rgTransform))
            {
                if (!rgTransform.HasValue)
                {
                    var rawVectors = points.Select(point => point.ToRawVector2());
                    this.DrawLines(pen, rawVectors, brush);
                }
            }
        }
        
        public void StrokeAndFillSolid(AxPen stroke, AxColor fill, List<AxGraphicsPath> paths)
        {

        }

        /// <summary>
        /// Builds one open, hollow figure, so the ends are not joined and nothing is filled, then
        /// strokes it with the pen's width and style. At least one vector is required.
        /// </summary>
        private void DrawLines(AxPen pen, IEnumerable<RawVector2> rawVectors, Brush brush)
        {
            var vectors = rawVectors.ToList();

            using (var pathGeometry = new PathGeometry(Dx.D2D.Factory))
            using (var sink = pathGeometry.Open())
            using (var strokeStyle = pen.ToStrokeStyle())
            {
                sink.BeginFigure(vectors[0], FigureBegin.Hollow);
                sink.AddLines(vectors.Skip(1).ToArray());
                sink.EndFigure(FigureEnd.Open);
                sink.Close();
                sink.Dispose();
                this.Context.DrawGeometry(pathGeometry, brush, (float)pen.Width, strokeStyle);
            }
        }

        // Transforms Context to do the exact same as last skew of ellipseTransform
        private RawMatrix3x2 DoRadialGradientTransform(Matrix2D rgTransform, out Matrix2D inverse)
        {
            // Prepends rgTransform to the context's transform and returns the previous transform,
            // which the caller must put back. The out matrix combines rgTransform's linear part
            // with the inverse of its translation, and callers pass it to AddPaths for the path
            // points.
            var oldTransform = this._Context.Transform;
            this._Context.Transform = rgTransform.ToMatrix() * this._Context.Transform;
            // Zero out translations
            var skewTransform = rgTransform;
            skewTransform.Tx = 0.0;
            skewTransform.Ty = 0.0;
            var translation = Matrix2D.Translation(rgTransform.Tx, rgTransform.Ty);
            inverse = skewTransform * translation.Inverse();
            return oldTransform;
        }
        
        /// <summary>
        /// All paths go into one geometry and are stroked with a single call. In the gradient
        /// branch, the context transform is changed only for the duration of the stroke.
        /// </summary>
        public void DrawMultiplePath(AxPen pen, List<AxGraphicsPath> paths)
        {
            using (var pathGeometry = new PathGeometry(Dx.D2D.Factory))
            using (var brush = pen.Brush.ToDxBrush(this.Context, out var rgTransform))
            using (var strokeStyle = pen.ToStrokeStyle())
            {
                if (!rgTransform.HasValue)
                {
                    DxHelpers.AddPaths(pathGeometry, paths, null, false);
                    this._Context.DrawGeometry(pathGeometry, brush, (float)pen.Width, strokeStyle);
                }
                else
                {
                    var oldTransform = this.DoRadialGradientTransform(rgTransform.Value, out var inner);
                    DxHelpers.AddPaths(pathGeometry, paths, null, false, inner);
                    this._Context.DrawGeometry(pathGeometry, brush, (float)pen.Width, strokeStyle);
                    this._Context.Transform = oldTransform;

                }
            }
        }
        /// <summary>
        /// Strokes a single path through the multi-path route.
        /// </summary>
        public void DrawPath(AxPen pen, AxGraphicsPath path)
        {
            this.DrawMultiplePath(pen, path.ToEnumList());
        }

        public void DrawRect(AxPen pen, Rect rect)
        {
            DrawRect(pen, rect.ToRawRectangleF());
        }

        /// <summary>
        /// Strokes the rectangle through the path route rather than DrawRectangle, carrying the pen
        /// width in Borders.
        /// </summary>
        private void DrawRect(AxPen pen, RawRectangleF rect)
        {
            AxGraphicsPath rectPath = new AxGraphicsPath();
            rectPath.Borders = new Borders(pen.Width);
            rectPath.AddRect(rect.ToAxRect());
            rectPath.CloseFigure();
            this.DrawPath(pen, rectPath);
        }

        /// <summary>
        /// Converts x, y, width and height into left, top, right and bottom.
        /// </summary>
        public void DrawRect(AxPen pen, double x, double y, double width, double height)
        {
            DrawRect(pen, new RawRectangleF((float)x, (float)y, (float)(x + width), (float)(y + height)));
        }

        public void DrawRect(AxPen pen, int x, int y, int width, int height)
        {
            DrawRect(pen, new RawRectangleF(x, y, x + width, y + height));
        }

        public void DrawString(string text, AxFont font, AxBrush brush, Rect layoutRectangle)
        {
            this.DrawString(text, font, brush, layoutRectangle, AxStringFormat.Default);
        }

        /// <summary>
        /// A non-positive width, or untrimmed near-aligned text, gets a width of 10000 so the rect
        /// does not wrap it. The rect is a copy, so the caller's value is unchanged. Ellipsis
        /// trimming turns wrapping off; otherwise words wrap on Windows 8.1 or later and all break
        /// points are used on earlier versions.
        /// </summary>
        public void DrawString(string text, AxFont font, AxBrush brush, Rect layoutRectangle, AxStringFormat format)
        {
            if (layoutRectangle.Width <= 0 ||
            (format.Trimming == AxStringTrimming.none && format.HorizontalAlignment == AxStringAlignment.near))
            {
                layoutRectangle.Width = 10000;
            }

            bool lastLineEllipsiss = format.Trimming != AxStringTrimming.none;
            AxWordWrapping wrap = DxHelpers.Ellipsis(format.Trimming) ? AxWordWrapping.noWrap :
                W32PlatformInformation.IS_WINDOWS8_1_OR_ABOVE ? AxWordWrapping.wordWrap : AxWordWrapping.allPossible;

            // Only the brush's Color is passed, so every brush draws text as a solid color.
            var data = new AxAttrStringRenderData(text, font, brush.Color, format.HorizontalAlignment, wrap, format.Trimming);
            var richGfx = new DxRichTextGraphics(data, LineHeightOption);
            richGfx.DrawRichText(this, layoutRectangle, format.VerticalAlignment, lastLineEllipsiss, format.Trimming);
        }

        /// <summary>
        /// The text graphics object is built from the delegate, and drawing happens inside
        /// TrapEffects with the rect grown by the shadow and blur. Alignment and trimming are fixed
        /// to near and fromModelEllipsis.
        /// </summary>
        public void DrawRichText(AxAttributedString str, Rect textRect, LetterCasing casing, Blur blur, Shadow shadow, Func<RichTextGraphics> getTextGfx)
        {
            var textGfx = getTextGfx();
            using (this.TrapEffects(shadow, blur, textRect.ExpandedByEffects(shadow, blur)))
            {
                textGfx.DrawRichText(this, textRect, AxStringAlignment.near, false, AxStringTrimming.fromModelEllipsis);
            }
        }

        /// <summary>
        /// First pops every layer pushed on the offscreen context, that is, the top entries whose
        /// AssociatedContext is that context, since each layer must be popped on the context that
        /// pushed it before EndDraw. Then it composites, ends drawing offscreen, and switches back.
        /// Shadow and blur are off afterwards, so they must be set again to draw another group.
        /// </summary>
        public void EndEffectsGroup()
        {
            while (this._StateStack.Any() && this._StateStack.Peek().AssociatedContext == this._Context)
            {
                this.PopStateStack();
            }
            // Draw must run before Dispose, because it reads the effect chain and the offscreen
            // bitmap that Dispose releases.
            this._Effects.Draw();
            this._Context.EndDraw();
            this._Context = this._Effects.OuterContext;
            this._Effects.Dispose();
            this._Effects.ShadowOn = false;
            this._Effects.BlurOn = false;
        }

        /// <summary>
        /// Like DrawEllipse, a brush that yields a gradient transform raises an ArgumentException.
        /// </summary>
        public void FillEllipse(AxBrush brush, Rect rect)
        {
            using (var dxBrush = brush.ToDxBrush(this.Context, out var rgTransform))
            {
                if (rgTransform.HasValue)
                {
                    throw new ArgumentException("Using Radial Gradient on FillEllipse");
                }
                else
                {
                    this._Context.FillEllipse(rect.ToEllipse(), dxBrush);
                }
            }
        }

        public void FillArrowHeads(AxBrush brush, List<AxGraphicsPath> paths)
        {
            this.FillMultiplePath(brush, paths);
        }
        /// <summary>
        /// All paths are filled as one geometry with a single brush. A gradient transform sends
        /// them through FillPathTransform instead.
        /// </summary>
        public void FillMultiplePath(AxBrush brush, List<AxGraphicsPath> paths, bool isCheck = false)
        {
            using (var pathGeometry = new PathGeometry(Dx.D2D.Factory))
            using (var dxBrush = brush.ToDxBrush(this.Context, out var rgTransform))
            {
                if (!rgTransform.HasValue)
                {
                    DxHelpers.AddPaths(pathGeometry, paths, null, true);
                    this._Context.FillGeometry(pathGeometry, dxBrush);
                    return;
                }
                else
                {
                    this.FillPathTransform(rgTransform.Value, paths, dxBrush);
                }
            }
        }
        public void FillPath(AxBrush brush, AxGraphicsPath path)
        {
            this.FillMultiplePath(brush, path.ToEnumList());

        }
        /// <summary>
        /// With a gradient transform, the rect becomes a closed four-corner path filled through
        /// FillPathTransform. Otherwise a plain rectangle is filled.
        /// </summary>
        public void FillRect(AxBrush brush, Rect rect)
        {
            using (var dxBrush = brush.ToDxBrush(this.Context, out var rgTransform))
            {
                if (rgTransform.HasValue)
                {
                    var path = AxGraphicsPath.GetClosedPath(rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft);
                    this.FillPathTransform(rgTransform.Value, path.ToEnumList(), dxBrush);
                }
                else
                {
                    this._Context.FillRectangle(rect.ToRawRectangleF(), dxBrush);
                }
            }
        }

        /// <summary>
        /// Each rect is filled separately, so the brush is converted once per rect.
        /// </summary>
        public void FillRects(AxBrush brush, params Rect[] rects)
        {
            foreach (var rect in rects)
            {
                FillRect(brush, rect);
            }
        }

        /// <summary>
        /// Fills the paths with the context temporarily transformed by the gradient's matrix, then
        /// restores the previous transform.
        /// </summary>
        private void FillPathTransform(Matrix2D ellipseTransform, IEnumerable<AxGraphicsPath> transformedPath, Brush b)
        {
            var oldTransform = this.DoRadialGradientTransform(ellipseTransform, out var inner);
            using (var path = new PathGeometry(Dx.D2D.Factory))
            {
                DxHelpers.AddPaths(path, transformedPath, null, true, inner);
                this._Context.FillGeometry(path, b);
            }
            this._Context.Transform = oldTransform;
        }

        public void FillRect(AxBrush brush, double x, double y, double width, double height)
        {
            this.FillRect(brush, new Rect(x, y, width, height));
        }

        public void FillRect(AxBrush brush, int x, int y, int width, int height)
        {
            this.FillRect(brush, new Rect(x, y, width, height));
        }

        /// <summary>
        /// Grows the rect for the blur and the offset. Example: (0,0,100,50) with blur 4 and offset
        /// (-3,5) becomes (-4,-4,112,62), then (-10,-4,115,62) for the x offset, then
        /// (-10,-4,115,67) for the y offset. An empty rect is reset to the default Rect before it
        /// is grown.
        /// </summary>
        public Rect GetRectWithShadow(Rect rect, Shadow shadow)
        {
            var result = rect;
            if (result.IsEmpty())
            {
                result = new Rect();
            }

            result.X -= shadow.BlurRadius;
            result.Y -= shadow.BlurRadius;
            result.Width += 3 * shadow.BlurRadius;
            result.Height += 3 * shadow.BlurRadius;

            if (shadow.OffsetX < 0)
            {
                result.X += 2 * shadow.OffsetX;
                result.Width -= shadow.OffsetX;
            }
            else
            {
                result.Width += shadow.OffsetX;
            }

            if (shadow.OffsetY < 0)
            {
                result.Y += 2 * shadow.OffsetY;
                result.Height -= shadow.OffsetY;
            }
            else
            {
                result.Height += shadow.OffsetY;
            }

            return result;
        }

        /// <summary>
        /// Measures with black text, near alignment, wrapping at all possible break points and no
        /// trimming. Only the size is returned.
        /// </summary>
        public Size MeasureString(string text, AxFont font, double width = BIG_RECT_SIZE, bool cache = true)
        {
            var data = new AxAttrStringRenderData(text, font, AxColor.Black, AxStringAlignment.near, AxWordWrapping.allPossible, AxStringTrimming.none);
            var richGfx = new DxRichTextGraphics(data, this.LineHeightOption);
            return richGfx.GetSizeAndBounds(width).Size;
        }

        /// <summary>
        /// Any active effects group is ended and composited first. The drawing state is then
        /// restored on the outer context, and the saved effect settings are taken back; if they
        /// were active, a new group opens over the same view rect. The state block is disposed
        /// here, so a state can be restored only once.
        /// </summary>
        public void Restore(IGraphicsState state)
        {
            if (this._Effects.HasEffect)
            {
                this.EndEffectsGroup();
            }

            var this_state = (GraphicsState)state;
            this._Context.RestoreDrawingState(this_state.StateBlock);
            _Effects = this_state.Effects;
            if (_Effects.HasEffect)
            {
                this.BeginEffectsGroup(_Effects.ViewRectangle); 
            }
            this_state.StateBlock.Dispose();
            // Pops the remaining layers down to the saved depth. Layers pushed on an offscreen
            // context were already popped by EndEffectsGroup.
            while (_StateStack.Count > this_state.ClipStackLength)
            {
                this.PopStateStack();
            }
        }

        /// <summary>
        /// Captures the Direct2D drawing state in a new block, the current layer depth and a
        /// settings-only copy of the effects that holds no Direct2D resources. The block is
        /// disposed only by Restore.
        /// </summary>
        public IGraphicsState Save()
        {
            DrawingStateBlock state = new DrawingStateBlock(Dx.D2D.Factory);
            this._Context.SaveDrawingState(state);
            return new GraphicsState{ StateBlock = state, ClipStackLength = _StateStack.Count, Effects = this._Effects.Copy()};
        }

        /// <summary>
        /// Creates an offscreen target the size of rect, fills it with indigo, then fills rect on
        /// Context with a bitmap brush made from that target. No layer is pushed.
        /// </summary>
        public void SetClipOptimized(Rect rect, CombineMode combineMode)
        {
            Size2F size = new Size2F((float)rect.Size.Width, (float)rect.Size.Height);
            using (var bitmapRenderTarget = new BitmapRenderTarget(this._Context, CompatibleRenderTargetOptions.None, size))
            {
                using (DxHelpers.TrapDraw(bitmapRenderTarget))
                using (var dxBrush = new AxSolidBrush(AxColor.Indigo).ToDxBrush(bitmapRenderTarget, out var _))
                {
                    bitmapRenderTarget.FillRectangle(new RawRectangleF(0, 0, 10000, 10000), dxBrush);
                }
                using (BitmapBrush brush = new BitmapBrush(this._Context, bitmapRenderTarget.Bitmap))
                {
                    AxGraphicsPath path = new AxGraphicsPath(rect);
                    path.CloseFigure();
                    using (var pathGeometry = new PathGeometry(Dx.D2D.Factory))
                    {
                        DxHelpers.AddPaths(pathGeometry, new[] { path }, null, true);
                        this._Context.FillGeometry(pathGeometry, brush);
                    }
                }
            }
        }
        
        /// <summary>
        /// Ignored when IgnoreOpacity is set or when the opacity is unchanged. Otherwise it pushes
        /// a layer with no clip that carries the opacity, and the layer stays until PopClip or
        /// Restore pops it.
        /// </summary>
        public void SetOpacity(double opacity)
        {
            if (this.IgnoreOpacity) { return; }
            if (opacity.DeltaEquals(this.CurrentOpacity)) { return; }
            PushState(new StateInfo { Opacity = (float)opacity });
            this.CurrentOpacity = (float)opacity;
        }

        /// <summary>
        /// An open shadow group is ended first, so it composites with the old settings, and then
        /// the new settings are stored. A group starts only when startEffects is set. Example:
        /// offset (4,6) with blur 5 gives a padding of 100 + 6 + 10 = 116 around a small clip. A
        /// large or invalid clip gets the default 2000 by 2000 area.
        /// </summary>
        public void SetShadow(double offsetX, double offsetY, double blurRadius, AxColor color, bool startEffects = false)
        {
            if (this._Effects.ShadowOn)
            {
                this.EndEffectsGroup();
            }
            this._Effects.SetShadow(offsetX, offsetY, blurRadius, color);
            if (this._Effects.ShadowOn && startEffects)
            {
                var bounds = this.ClipBounds;
                if (!bounds.IsInvalid && bounds.Height < 2000 && bounds.Width < 2000)
                {

                    // If our clip is small, we can be more accurate, otherwise the bitmaps may be too big
                    var padding = 100 + Math.Max(offsetX, offsetY) + blurRadius * 2;
                    this.BeginEffectsGroup(ClipBounds + padding);
                }
                else
                {
                    this.BeginEffectsGroup(new Rect());
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as SetShadow, with a padding of 100 plus twice the radius.
        /// Example: radius 8 gives 116.
        /// </summary>
        public void SetBlur(double radius, bool startEffects = false)
        {
            if (this._Effects.BlurOn)
            {
                this.EndEffectsGroup();
            }
            this._Effects.SetBlur(radius);
            if (this._Effects.BlurOn && startEffects)
            {
                var bounds = this.ClipBounds;
                if (!bounds.IsInvalid && bounds.Height < 2000 && bounds.Width < 2000)
                {

                    // If our clip is small, we can be more accurate, otherwise the bitmaps may be too big
                    var padding = 100 + radius * 2;
                    this.BeginEffectsGroup(ClipBounds + padding);
                }
                else
                {
                    this.BeginEffectsGroup(new Rect());
                }
            }
        }

        /// <summary>
        /// Resets to BaseTransform, not to the identity.
        /// </summary>
        void IGraphics.ResetTransform()
        {
            this.ResetTransform();
        }

        /// <summary>
        /// Sets the ctm to the graphic base transform
        /// </summary>
        /// <param name="resetBaseTransform">Sets the ctm to the identity instead of the base transform</param>
        public void ResetTransform(bool resetBaseTransform = false)
        {
            this.Context.Transform = resetBaseTransform ? Matrix3x2.Identity : BaseTransform;
        }

        /// <summary>
        /// Converts the points in place. From render to local, it applies BaseTransform and then
        /// the inverse of the current transform. Any other unequal pair of spaces takes the reverse
        /// route. Example: with an identity base and a current translation of (10,5), local (0,0)
        /// becomes render (10,5).
        /// </summary>
        public void TransformPoints(AxCoordinateSpace destSpace, AxCoordinateSpace srcSpace, Point[] pts)
        {
            const AxCoordinateSpace local = AxCoordinateSpace.local;
            const AxCoordinateSpace render = AxCoordinateSpace.render;
            if (destSpace == srcSpace)
            {
                return;
            }
            Matrix3x2 txfm = this._Context.Transform;
            if (srcSpace == render && destSpace == local)
            {
                var inv = Matrix3x2.Invert(txfm);
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = inv.TransformPoint(BaseTransform.TransformPoint(pts[i]));
                }
            }
            else
            {
                var baseInv = Matrix3x2.Invert(BaseTransform);
                for (int i = 0; i < pts.Length; i++)
                {
                    pts[i] = baseInv.TransformPoint(txfm.TransformPoint(pts[i]));
                }
            }
        }

        /// <summary>
        /// Prepends the translation, so it applies in the current local coordinates. Offsets that
        /// are zero on both axes within tolerance are skipped.
        /// </summary>
        public void TranslateTransform(double dx, double dy)
        {
            if (dx.DeltaEqualsZero() && dy.DeltaEqualsZero())
            {
                return;
            }
            var final = Matrix3x2.Translation((float)dx, (float)dy) * this._Context.Transform;
            this._Context.Transform = final;
        }

        public void TranslateTransform(Point point)
        {
            this.TranslateTransform(point.X, point.Y);
        }

        /// <summary>
        /// Converts the angle from degrees to radians and prepends the rotation to the current
        /// transform.
        /// </summary>
        public void RotateTransform(double angle)
        {
            var final = Matrix3x2.Rotation((float)angle.ToRadian()) * this._Context.Transform;
            this._Context.Transform = final;
        }

        void IGraphics.ScaleTransform(double sx, double sy)
        {
            this.ScaleTransform(sx, sy);
        }

        /// <summary>
        /// Skipped when both factors equal one within tolerance. With baseTransform set, the new
        /// transform is also stored as BaseTransform, so ResetTransform returns to it.
        /// </summary>
        public void ScaleTransform(double sx, double sy, bool baseTransform = false)
        {
            if (sx.DeltaEqualsOne() && sy.DeltaEqualsOne())
            {
                return;
            }
            var scale = Matrix3x2.Scaling((float)sx, (float)sy);
            if (baseTransform)
            {
                this.BaseTransform = this._Context.Transform = scale * this._Context.Transform;
            }
            else
            {
                this._Context.Transform = scale * this._Context.Transform;
            }
        }
        // --
        // These two set their geometries to the user defined clipping region
        // then the renderer will only be allowed to render to those regions 
        // --
        public void ExcludeClip(IRect rect, IRect outer)
        {

            // Pushes the path from GetExcludeClip with the exclude mode and alternate fill.
            this.SetClip(AxGraphicsPath.GetExcludeClip(rect, outer), CombineMode.exclude, false);
        }

        // FillMode winding or not 
        public void SetClip(IEnumerable<AxGraphicsPath> paths, CombineMode combineMode, bool winding)
        {
            // The winding flag picks the fill rule used to build the mask geometry.
            this.PushState(new StateInfo
            {
                ClipPaths = paths.ToArray(),
                Combine = combineMode,
            }, winding);
        }
        
        public void SetClip(IEnumerable<Rect> rects, CombineMode combineMode)
        {
            this.PushState(new StateInfo { ClipRects = rects.ToArray(), Combine = combineMode });
        }

        public void SetClip(Rect rect, CombineMode combineMode)
        {
            this.PushState(new StateInfo { ClipRects = new[] { rect }, Combine = combineMode });
        }

        /// <summary>
        /// Pushes the entry, tags it with the current context and pushes a layer masked by its
        /// geometry; a null geometry gives an opacity-only layer. Example: a current opacity of 0.5
        /// and a new opacity of 0.25 give a layer opacity of 0.5, and 0.5 times 0.5 equals 0.25.
        /// Every push is matched by PopStateStack.
        /// </summary>
        private void PushState(StateInfo clipInfo, bool winding = true)
        {
            _StateStack.Push(clipInfo);
            clipInfo.AssociatedContext = this.Context;
            var rule = winding ? FillMode.Winding : FillMode.Alternate;
            using (DxPerfTool.Log(DxEvent.PushLayer))
            using (var geom = clipInfo.GetGeometry(this, rule))
            {
                var opacity = 1.0f; // Opacity is applied to the current layer, we only apply the delta between increasing/decreasing opacities 
                if (clipInfo.Opacity != null)
                {
                    opacity = clipInfo.Opacity.Value / this.CurrentOpacity;
                    this.CurrentOpacity = clipInfo.Opacity.Value;
                }
                // Printing uses a finite content bound; other targets use an infinite one.
                RawRectangleF box = _ForPrint
                    ? new Rect(DiagramEditor.GlobalNegativeOffset, DiagramEditor.CanvasFullSize).ToRawRectangleF()
                    : SharpDX.RectangleF.Infinite;
                var layerParams = new LayerParameters
                {
                    ContentBounds = box,
                    GeometricMask = geom,
                    MaskTransform = Matrix3x2.Identity,
                    Opacity = opacity,
                };
                this._Context.PushLayer(ref layerParams, null);
            }
            this.IsLayerApplied = true;
        }

        public void SetClip(AxGraphicsPath path, CombineMode combineMode)
        {
            this.PushState(new StateInfo { ClipPaths = new[] { path }, Combine = combineMode });
        }

        public void PopClip()
        {
            PopStateStack();
        }
        /// <summary>
        /// Pops the entry and its layer. CurrentOpacity is taken only from the new top entry when
        /// that entry has an opacity, and is 1 otherwise.
        /// </summary>
        private void PopStateStack()
        {
            var state = _StateStack.Pop();
            float opacity = 1f;
            if (_StateStack.Any()
                && _StateStack.Peek().Opacity is float peek_opacity)
            {
                opacity = peek_opacity;
            }
            this.CurrentOpacity = opacity;
            this._Context.PopLayer();
            state.Dispose();
        }
        /// <summary>
        /// Lets the image draw itself at full opacity.
        /// </summary>
        public void DrawSvgImage(HashedImageRef image, Rect rect, bool optimize)
        {
            image.Draw(this, rect, 1d, optimize);
        }

        /// <summary>
        /// Draws the resized bitmap at its own size at the current origin, and disposes it only
        /// when it was not cached.
        /// </summary>
        public void DrawResizedImage(IImage image, Size size)
        {
            var bitmap = ((DxImage)image).GetResizedBitmap(this.Context, size, out var cached);
            this.Context.DrawBitmap(bitmap, 1.0f, BitmapInterpolationMode.Linear);
            if (!cached)
            {
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Draws the cropped area at the origin at its own size.
        /// </summary>
        public void DrawCroppedImage(IImage image, Rect cropRect)
        {
            DrawCroppedImage(image, cropRect, new Rect(0,0,cropRect.Size));
        }

        public void DrawCroppedImage(IImage image, Rect cropRect, Rect drawRect)
        {
            var bitmap = ((DxImage)image).GetCroppedBitmap(this.Context, cropRect);
            this.Context.DrawBitmap(bitmap, drawRect.ToRawRectangleF(), 1.0f, BitmapInterpolationMode.Linear);
        }

        /// <summary>
        /// Draws the rotated bitmap into the bounding box of the rotated image rect, placed at the
        /// origin.
        /// </summary>
        public void DrawRotatedImage(IImage image, double rotation)
        {
            var bitmap = ((DxImage)image).GetRotatedBitmap(Context, rotation);
            var boundingBox = RotatableRect.GetIrect(new Rect(Point.EMPTY, image.Size), rotation).BoundingRect;
            Context.DrawBitmap(bitmap, new Rect(0,0, boundingBox.Width, boundingBox.Height).ToRawRectangleF(), 1.0f, BitmapInterpolationMode.Linear);
        }


        /// <summary>
        /// Returned by Save. It holds the Direct2D state block, the layer depth and a settings-only
        /// copy of the effects.
        /// </summary>
        private class GraphicsState : IGraphicsState
        {
            internal SharpDX.Direct2D1.DrawingStateBlock StateBlock;
            public int ClipStackLength { get; set; }

            public object NativeObject
            {
                get { return this.StateBlock; }
            }

            internal double Opacity;
            internal DirectEffects Effects;
        }

        /// <summary>
        /// With blur only, the chain is target, then blur. With shadow, the shadow of the target or
        /// of the blur is offset by the affine effect and placed as input 0 of the composite, and
        /// the unshadowed image is input 1, so it is drawn over its shadow. The composite is drawn
        /// when shadow is on; otherwise the blur is drawn.
        /// </summary>
        private class DirectEffects : IDisposable
        {
            private Effect _ShadowEffect;
            private Effect _AffineEffect;
            private Effect _CompositeEffect;
            private Effect _BlurEffect;
            private Effect _EffectToDraw;
            private SharpDX.Direct2D1.BitmapRenderTarget _ShadowRenderTarget;

            internal DeviceContext OuterContext;
            internal Rect ViewRectangle;
            private double _ShadowOffsetX;
            private double _ShadowOffsetY;
            private double _ShadowBlurRadius;
            private double _BlurRadius;
            private AxColor _Color = AxColor.Transparent;
            internal bool ShadowOn;
            internal bool BlurOn;
            internal bool HasEffect
            {
                get { return this.ShadowOn || this.BlurOn; }
            }

            internal void SetShadow(double offsetX, double offsetY, double blurRadius, AxColor color)
            {
                this._ShadowOffsetX = offsetX;
                this._ShadowOffsetY = offsetY;
                this._ShadowBlurRadius = blurRadius;
                this._Color = color;
                this.ShadowOn = true;
            }

            internal void SetBlur(double radius)
            {
                this._BlurRadius = radius;
                this.BlurOn = true;
            }

            /// <summary>
            /// Creates an offscreen premultiplied BGRA target sized to ViewRectangle, builds the
            /// effect chain on it and shifts its transform by minus the view location. Example:
            /// with a view at (-1000,-1000), drawing at outer point (-1000,-1000) lands on bitmap
            /// pixel (0,0), and Draw places the bitmap back at (-1000,-1000).
            /// </summary>
            internal RenderTarget GetRenderTarget()
            {
                // Pass in the full fat outer context as a target
                this._ShadowRenderTarget = new BitmapRenderTarget(this.OuterContext, CompatibleRenderTargetOptions.None, ViewRectangle.Size.ToSize2F(),
                    null, new PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied));
                
                using (var bitmap = this._ShadowRenderTarget.Bitmap)
                {
                    this._CompositeEffect = new Effect(this.OuterContext, Effect.Composite);
                    if (this.BlurOn)
                    {
                        this._BlurEffect = new Effect(this.OuterContext, Effect.GaussianBlur);
                        this._BlurEffect.SetValue((int)GaussianBlurProperties.StandardDeviation, (float)_BlurRadius);
                        this._BlurEffect.SetInput(0, bitmap, false);
                        this._EffectToDraw = _BlurEffect;
                    }

                    if (this.ShadowOn)
                    {
                        this._ShadowEffect = new Effect(this.OuterContext, Effect.Shadow);
                        this._ShadowEffect.SetValue((int)ShadowProperties.Color, this._Color.ToRawColor4());
                        // The shadow's standard deviation is half of the shadow blur radius.
                        this._ShadowEffect.SetValue((int)ShadowProperties.BlurStandardDeviation, (float)_ShadowBlurRadius * 0.5f);

                        if (this.BlurOn)
                        {
                            this._ShadowEffect.SetInputEffect(0, _BlurEffect, false);
                            this._CompositeEffect.SetInputEffect(1, _BlurEffect, false);
                        }
                        else
                        {
                            this._ShadowEffect.SetInput(0, bitmap, false);
                            this._CompositeEffect.SetInput(1, bitmap, false);
                        }
                        this._AffineEffect = new Effect(this.OuterContext, Effect.AffineTransform2D);
                        // The shadow is moved by the stored offsets before it is composited.
                        RawMatrix3x2 currentShadowTransform = Matrix3x2.Translation((float)this._ShadowOffsetX, (float)this._ShadowOffsetY);
                        
                        this._AffineEffect.SetValue((int)AffineTransform2DProperties.TransformMatrix, currentShadowTransform);
                        this._AffineEffect.SetInputEffect(0, _ShadowEffect, false);
                        this._CompositeEffect.SetInputEffect(0, _AffineEffect);
                        this._EffectToDraw = _CompositeEffect;
                    }
                }
                // Undo the ToBitmapRenderTargetTranslation so we can pick the whole thing up at once with no trouble
                _ShadowRenderTarget.Transform *= Matrix3x2.Translation(-(float) ViewRectangle.X, -(float) ViewRectangle.Y);
                return this._ShadowRenderTarget;
            }

            /// <summary>
            /// The filter reads the offscreen bitmap. It replaces the blur's input when blur is on,
            /// or the composite's foreground input when only the shadow is on. With neither on, the
            /// filter is left unconnected.
            /// </summary>
            internal void AddColorFilterToEffects(Effect colorFilter)
            {
                using (var bitmap = this._ShadowRenderTarget?.Bitmap)
                {
                    colorFilter.SetInput(0, bitmap, false);
                    // The order for the blur effect is Blur(ColorFilter(Image))
                    // For the shadow effect, it's Composite(Shadow(Image), ColorFilter(Image))
                    // To apply both, we reuse Shadow(Image), so Composite(Shadow(Image), Blur(ColorFilter(Image)))
                    if (this.BlurOn)
                    {
                        this._BlurEffect.SetInputEffect(0, colorFilter, false);
                    }
                    else if (this.ShadowOn)
                    {
                        this._CompositeEffect.SetInputEffect(1, colorFilter, false);
                    }
                }
            }

            /// <summary>
            /// Draws the chain at the view rect's location on the outer context. It draws nothing
            /// when no chain has been built.
            /// </summary>
            internal void Draw()
            {
                if (this._EffectToDraw != null)
                {
                    this.OuterContext.DrawImage(this._EffectToDraw, ViewRectangle.Location.ToRawVector2(),
                        SharpDX.Direct2D1.InterpolationMode.Linear, CompositeMode.SourceOver);
                }
            }

            /// <summary>
            /// Copies only the view rect and the settings. OuterContext and all Direct2D resources
            /// are left out, so the copy has no OuterContext.
            /// </summary>
            internal DirectEffects Copy()
            {
                var copy = new DirectEffects();
                copy.ViewRectangle = this.ViewRectangle;
                if (this.BlurOn)
                {
                    copy.SetBlur(this._BlurRadius);
                }
                if (this.ShadowOn)
                {
                    copy.SetShadow(this._ShadowOffsetX, this._ShadowOffsetY, this._ShadowBlurRadius, this._Color);
                }
                return copy;
            }

            /// <summary>
            /// Resets the settings to zero and transparent but leaves ShadowOn and BlurOn as they
            /// are; EndEffectsGroup clears those afterwards. The target is dereferenced without a
            /// check, so GetRenderTarget must have run first.
            /// </summary>
            public void Dispose()
            {
                this._ShadowOffsetX = this._ShadowOffsetY = this._ShadowBlurRadius = this._BlurRadius = 0;
                this._Color = AxColor.Transparent;

                this._EffectToDraw = null;

                this._ShadowEffect?.Dispose();
                this._ShadowEffect = null;

                this._AffineEffect?.Dispose();
                this._AffineEffect = null;

                this._BlurEffect?.Dispose();
                this._BlurEffect = null;

                this._CompositeEffect?.Dispose();
                this._CompositeEffect = null;

                this._ShadowRenderTarget.Bitmap.Dispose(); 
                _ShadowRenderTarget.Dispose();
                this._ShadowRenderTarget = null;
            }
        }


        /// <summary>
        /// Chains the offscreen target through a dilate morphology and a Gaussian blur, and draws
        /// the result at Rectangle's location.
        /// </summary>
        private class InnerShadow : IDisposable
        {
            private Effect _MorphologyEffect;
            private Effect _BlurEffect;
            private BitmapRenderTarget _ShadowRenderTarget;

            internal DeviceContext OuterContext;
            internal Rect Rectangle;
            private double _Spread;
            private double _BlurRadius;

            /// <summary>
            /// Example: a spread of 3 and a blur radius of 8 give a dilation of 6 and a standard
            /// deviation of 4.
            /// </summary>
            internal void SetShadow(double spread, double blurRadius)
            {
                this._Spread = spread * 2 ; // WPF Spread is half the size of the other two implementations, 
                this._BlurRadius = blurRadius / 2; // WPF Blur is two times the size of the other two implementations      
            }

            /// <summary>
            /// SetShadow must run first, since both effects read _Spread and _BlurRadius when they
            /// are created. The morphology reads the target's bitmap, and the blur reads the
            /// morphology's output. The target transform is shifted by minus Rectangle's location,
            /// as in DirectEffects.
            /// </summary>
            internal RenderTarget GetRenderTarget()
            {
                this._MorphologyEffect = this.MorphologyEffect();
                this._ShadowRenderTarget = new BitmapRenderTarget(this.OuterContext, CompatibleRenderTargetOptions.None, Rectangle.Size.ToSize2F());
                using (var bitmap = this._ShadowRenderTarget.Bitmap) {
                    this._MorphologyEffect.SetInput(0, bitmap, false);
                    this._BlurEffect = this.BlurEffect();
                    using (var finalMorphology = this._MorphologyEffect.Output) {
                        this._BlurEffect.SetInput(0, finalMorphology, false);
                    }
                }
                _ShadowRenderTarget.Transform *= Matrix3x2.Translation(-(float)Rectangle.X, -(float)Rectangle.Y);
                return this._ShadowRenderTarget;
            }
            
            internal void Draw()
            {
                this.OuterContext.DrawImage(this._BlurEffect, Rectangle.Location.ToRawVector2(), SharpDX.Direct2D1.InterpolationMode.Linear, CompositeMode.SourceOver);
            }

            public void Dispose()
            {
                this._MorphologyEffect.Dispose();
                this._MorphologyEffect = null;
                this._BlurEffect.Dispose();
                this._BlurEffect = null;

                this._ShadowRenderTarget.Bitmap.Dispose();
                this._ShadowRenderTarget.Dispose();
                this._ShadowRenderTarget = null;
            }

            private Effect MorphologyEffect()
            {
                var morphology = new Effect(this.OuterContext, Effect.Morphology);
                // The uint cast truncates. Example: a spread of 1.75, doubled to 3.5, becomes a
                // dilation of 3.
                morphology.SetValue((int) MorphologyProperties.Width, (uint)_Spread);
                morphology.SetValue((int) MorphologyProperties.Height, (uint)_Spread);
                morphology.SetEnumValue((int) MorphologyProperties.Mode, MorphologyMode.Dilate);
                return morphology;
            }

            private Effect BlurEffect()
            {
                var blur = new Effect(this.OuterContext, Effect.GaussianBlur);
                blur.SetValue((int)GaussianBlurProperties.StandardDeviation, (float)_BlurRadius);
                return blur;
            }
        }
        
        /// <summary>
        /// One layer's clip paths or rectangles and its optional opacity. GetGeometry records the
        /// bounds and transform that ClipBounds reads.
        /// </summary>
        public class StateInfo : IDisposable
        {
            public AxGraphicsPath[] ClipPaths { get; set; } = EMPTY_PATHS;
            public Rect[] ClipRects { get; set; } = EMPTY_RECTS;
            public CombineMode Combine { get; set; }
            public float? Opacity { get; set; } // Single layer opacity, distinct from transparency
            /// <summary>
            /// Bounds of the clip geometry in the local coordinates at push time. ClipBounds maps
            /// them through AppliedTransform.
            /// </summary>
            public Rect ComputedBoundingRect { get; private set; } = LargeClipBound; //set by the getGeometry call



            // values set by calling geometry and collected by the new geometry (after the clip is applied, but right before it's popped)
            public Matrix3x2 AppliedTransform { get; private set; } = Matrix3x2.Identity;
            /// <summary>
            /// The context the layer was pushed on, so EndEffectsGroup pops only the layers that
            /// belong to the offscreen context.
            /// </summary>
            public DeviceContext AssociatedContext;
            public void Dispose()
            {
            }

            private static readonly AxGraphicsPath[] EMPTY_PATHS = new AxGraphicsPath[] { };
            private static readonly Rect[] EMPTY_RECTS = new Rect[] { };
            /// <summary>
            /// True when the entry holds at least one clip path or clip rectangle.
            /// </summary>
            public bool HasClip => this.ClipPaths.Length > 0 || this.ClipRects.Length > 0;

            /// <summary>
            /// Must dispose after use
            /// </summary>
            public SharpDX.Direct2D1.Geometry GetGeometry(DxGraphics gfx, FillMode rule)
            {
                // With no clip, the layer has no mask, the bounds stay LargeClipBound and the
                // transform stays the identity.
                if (!this.HasClip)
                {
                    return null;
                }

                // The path geometry is disposed at the end of this block. The returned
                // TransformedGeometry, built with an identity transform, must be disposed by the
                // caller. Its bounds and the current transform are recorded as side effects of the
                // call.
                using (var pathGeometry = new PathGeometry(Dx.D2D.Factory))
                {
                    DxHelpers.AddPaths(pathGeometry, this.ClipPaths, this.ClipRects, true, fillMode: rule);
                    var transform = new TransformedGeometry(Dx.D2D.Factory, pathGeometry, Matrix3x2.Identity);
                    this.ComputedBoundingRect = transform.GetBounds().ToAxRect();
                    this.AppliedTransform = gfx.Context.Transform;
                    return transform;
                }
            }
        }
    }
}
