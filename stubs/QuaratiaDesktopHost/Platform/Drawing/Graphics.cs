// Stand-in for the desktop application's drawing interfaces (not in this repository): a graphics
// surface with a scale-and-offset transform, and the image it draws into.
using System.IO;

namespace Quaratia.Platform.Drawing
{
    public partial interface IGraphicsState
    {
    }

    public partial interface IGraphics : System.IDisposable
    {
        void TranslateTransform(double dx, double dy);
        void ScaleTransform(double sx, double sy);
        // Graphics written before this member (the Windows platform's) map through TransformPoints.
        Point WorldToDevice(Point p)
        {
            var points = new[] { p };
            TransformPoints(AxCoordinateSpace.render, AxCoordinateSpace.local, points);
            return points[0];
        }
        void FillRect(AxBrush brush, double x, double y, double width, double height);
        void DrawRect(AxPen pen, double x, double y, double width, double height);
        IGraphicsState Save();
        void Restore(IGraphicsState state);
        // Only fast graphics hold a bitmap; the Windows platform's graphics are not fast graphics.
        IImage GetBitmapFromFastGraphics() => throw new System.NotSupportedException();
    }

    public partial interface IImage : System.IDisposable
    {
        Size Size { get; }
        void SaveToMyStream(Stream stream, AxImageFormat format, bool closeStream = false);
    }

    public static partial class ImageFunctions
    {
        public static void SaveToFile(this IImage image, string filename, AxImageFormat format)
        {
            using (var fs = File.Create(filename))
                image.SaveToMyStream(fs, format);
        }
    }

    public partial interface IDrawingServices
    {
        // The Windows platform implements the longer form below; each form forwards to the other.
        IImage CreateImageWithGraphics(Size size, Quaratia.Platform.RichTextServices.LineHeightOptions options, out IGraphics graphics) =>
            CreateImageWithGraphics(size, options, out graphics, false, true);
        IGraphics GetPlatformGraphics(Quaratia.Platform.RichTextServices.LineHeightOptions options);
        // Platforms without fast graphics draw into a new image of the size.
        IGraphics GetFastGraphics(Quaratia.Platform.RichTextServices.LineHeightOptions options, Size size)
        {
            CreateImageWithGraphics(size, options, out var graphics);
            return graphics;
        }
    }
}
