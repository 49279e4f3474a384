// Written for the build: the shell thumbnail provider of this platform is not in this repository.
// Built from its caller (DxDrawingServices): the file's image, read by the drawing services and
// scaled to fit the requested size; shell thumbnails of other kinds of file are not rebuilt here.
using System;
using System.IO;
using Quaratia.Platform.Drawing;

namespace Quaratia.Platform.Win32.WinApi
{
    public static class WindowsThumbnailProvider
    {
        public static IImage GetThumbnail(string fileName, int width, int height, ThumbnailOptions options)
        {
            using (var stream = File.OpenRead(fileName))
            {
                var image = AxPlatform.DrawingServices.ImageFromStream(stream);
                var scale = Math.Min(width / image.Size.Width, height / image.Size.Height);
                return scale >= 1 ? image : AxPlatform.DrawingServices.ResizeImage(image, image.Size * scale);
            }
        }
    }
}
