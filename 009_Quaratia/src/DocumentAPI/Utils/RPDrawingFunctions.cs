/*
 * Renders diagram objects to images in two ways. The first draws one object alone into a bitmap
 * sized to its bounds. The second hands the object to its parent diagram's renderer, which also
 * takes the footnote setting.
 */
using System;
using System.Drawing;
using Quaratia.Platform;
using Quaratia.Platform.RichTextServices;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Composite;
using Constants = Quaratia.DocumentModel.Constants;
using Quaratia.DocumentModel.Interaction;
using Quaratia.Platform.Drawing;

namespace Quaratia.DocumentAPI.Utils
{
    static class RPDrawingFunctions
    {
        public static IImage RenderSimpleObjectBitmap(DiagramObject obj)
        {
            // The rounded size plus one in each dimension, e.g. a 10.4 x 20.6 box gives 10 + 1 by
            // 21 + 1, that is 11 x 22.
            var bits_sz = (obj.BoundingRect.Size.Round() + 1.0F);

            IGraphics g;
            var img = AxPlatform.DrawingServices.CreateImageWithGraphics(bits_sz, LineHeightOptions.NoExtraSpace, out g);
            // Shifts drawing so the object's Location lands at the image origin; without it the
            // object would be drawn at its diagram position, outside the small bitmap.
            g.TranslateTransform(-obj.Location.X, -obj.Location.Y);

            var ctx = new DiagramRenderingContext(g, false, false, null);
            obj.Render(ctx);
            g.Dispose();
            
            return img;
        }

        public static IImage RenderObjectBitmap(this DiagramObject dObj, Boolean showFootnotes)
        {
            return dObj.ParentDiagram.RenderDiagramObjectToImage(dObj, showFootnotes);
        }
    }
}
