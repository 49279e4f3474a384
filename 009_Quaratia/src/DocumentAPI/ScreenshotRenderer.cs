/*
 * Renders a set of widgets into one bitmap. Each widget is turned into its model object, and the
 * diagram comes from the first one. The union of their bounding rectangles is padded for
 * footnotes, scaled by the diagram's magnification and converted to pixels to size a white
 * offscreen image. Each object is then drawn with the bounding rectangle's top-left corner moved
 * to the origin.
 */
using System.Collections.Generic;
using Quaratia.Linq;
using Quaratia.Document;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.DocumentModel;
using Quaratia.Platform.Drawing;
using Quaratia.Platform;
using Quaratia.Platform.RichTextServices;
using DiagramRenderingContext = Quaratia.DocumentModel.DiagramRenderingContext;

namespace Quaratia.DocumentAPI
{
    public class ScreenshotRenderer
    {
        private const double FOOTNOTE_WIDTH = 0.14;
        private const double FOOTNOTE_HEIGHT = 0.14;

        public static IImage Render(IEnumerable<Pair<RPWidget, ScreenShotOptions>> toRender, bool disableSketchOptions)
        {
            disableSketchOptions = true;

            var objsToRender = toRender.Select(renderPair => new { renderPair, dObj = renderPair.First.GetObjectTypedAs<DiagramObject>() }
                ).Select(a => new Pair<DiagramObject, ScreenShotOptions>(a.dObj, a.renderPair.Second));

            // First() throws on empty input, so at least one widget is required.
            var diag = objsToRender.First().First.ParentDiagram;
            // A square 0.14 inches on each side, converted into the document's measurement units.
            var footnoteSize = DiagramUnits.Inches.ConvertTo(diag.ParentDocument.MeasurementUnits, new Size(FOOTNOTE_WIDTH, FOOTNOTE_HEIGHT));

            var boundRect = CalculateBoundingRect(objsToRender);

            // Adds half the footnote size to the bounding rectangle.
            boundRect = PadForFootnotes(boundRect, footnoteSize);

            var gfx = AxPlatform.DrawingServices.GetPlatformGraphics(LineHeightOptions.Exact);

            ApplyCurrentTransform(gfx, diag);
            var boundingRect = boundRect.WorldToDevice(gfx);

            if (diag.ParentDocument.BoxModel.Pre7())
            {
                boundingRect.Size += 1;
            }

            // Keeps each side at least 1 and then rounds down, so 0.4 by 120.7 becomes 1 by 120.
            var rt = boundingRect.Size.Max(Size.ONE).Floor();

            var offscreen = AxPlatform.DrawingServices.GetFastGraphics(LineHeightOptions.Exact, rt);

            using (var bgBrush = new AxSolidBrush(AxColor.White))
            using (var bgPen = new AxPen(bgBrush))
            {
                offscreen.FillRect(bgBrush, 0, 0, rt.Width, rt.Height);
                offscreen.DrawRect(bgPen, 0, 0, rt.Width, rt.Height);
            }

            // Scaling is applied after the background fill, so the fill covers the whole pixel
            // area.
            ApplyCurrentTransform(offscreen, diag);

            var rc = new DiagramRenderingContext(disableSketchOptions ? offscreen : offscreen.Get(((PageFragment)diag.Owner).Chain, true), false, false);

            // Moves the bounding rectangle's top-left corner to the bitmap's origin.
            offscreen.TranslateTransform(-boundRect.X, -boundRect.Y);

            foreach (var dObjPair in objsToRender)
            {
                var dObj = dObjPair.First;

                IGraphicsState? state = null;
                // For a nested object, the shift from the bounding rectangle is undone and
                // replaced by the parent's diagram location relative to that rectangle, plus half
                // the footnote height. The saved state is restored after drawing so the next
                // object starts from the shared transform.
                if (dObj.Parent is DiagramObject parent)
                {
                    state = offscreen.Save();

                    var diff = parent.LocationInDiagram - boundRect.Location;

                    offscreen.TranslateTransform(boundRect.X, boundRect.Y);

                    offscreen.TranslateTransform(diff.X, diff.Y + footnoteSize.Height / 2);
                }

                dObj.Render(rc);

                if (state != null)
                {
                    offscreen.Restore(state);
                }
            }
            // The measuring graphics is needed only for the device-size conversion; the offscreen
            // image is returned.
            gfx.Dispose();
            return offscreen.GetBitmapFromFastGraphics();
        }

        private static void ApplyCurrentTransform(IGraphics gfx, Diagram diag)
        {
            gfx.ScaleTransform(diag.Magnification, diag.Magnification);
        }

        private static Rect PadForFootnotes(Rect boundRect, Size footnoteSize)
        {
            return boundRect + footnoteSize / 2.0;
        }

        private static Rect CalculateBoundingRect(IEnumerable<Pair<DiagramObject, ScreenShotOptions>> toRender)
        {
            return toRender.Select(pair => pair.First.BoundingRect).BoundingRect();
        }
    }
}
