/*
 * Adapts a Windows Forms data object for drag-and-drop and clipboard use by converting images
 * between the platform's IImage and System.Drawing bitmaps. The base class gets a wrapper around
 * the same object. The raw object is kept here to read drag-image bits, to store images in two
 * formats, and to turn stored bitmaps or streams back into platform images.
 */
using System;
using System.Windows.Forms;

using Quaratia.Platform.Drawing;
using Quaratia.Platform.Win32.Core;

using System.IO;
using IConvertible = System.IConvertible;
using DateTime = System.DateTime;
using Color = System.Drawing.Color;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxDataObjectProvider : DataObjectProviderBase
    {
        /// <summary>
        /// The same object the base class wraps, returned as NativeObject.
        /// </summary>
        private IDataObject _Data;

        public DxDataObjectProvider(IDataObject data)
            : base(new WinFormsDataObjectWrapper(data))
        {
            _Data = data;
        }

        public override object NativeObject
        {
            get { return _Data; }
        }

        protected override object GetDragImageBits()
        {
            MemoryStream s = (MemoryStream)_Data.GetData("DragImageBits");
            // Header of nine 32-bit little-endian fields; width, height, left and top come first,
            // and the rest are read only to move the stream past them.
            int size = 12 + 4 * 6;
            byte[] reader = new byte[size];
            s.Read(reader, 0, size);
            int width = reader[0] + (reader[1] << 8) + (reader[2] << 16) + (reader[3] << 24);
            int height = reader[4] + (reader[5] << 8) + (reader[6] << 16) + (reader[7] << 24);
            // Rejects non-positive sizes and pixel data longer than the bytes left; the long cast
            // keeps the product from overflowing, e.g. width 10 and height 5 need 200 bytes.
            if (width <= 0 || height <= 0 || (long)width * 4 * height > s.Length - s.Position)
            {
                return null;
            }
            int widthData = width * 4;
            int left = reader[8] + (reader[9] << 8) + (reader[10] << 16) + (reader[11] << 24);
            int top = reader[12] + (reader[13] << 8) + (reader[14] << 16) + (reader[15] << 24);

            byte[] buffer = new byte[widthData];
            MemoryStream ms = new MemoryStream();
            // Runs height times, copying each row of four bytes per pixel in the order it was
            // read.
            for (int pos = (height - 1) * (widthData); pos >= 0; pos -= widthData)
            {
                s.Read(buffer, 0, widthData);
                ms.Write(buffer, 0, widthData);
            }

            return AxPlatform.DrawingServices.ImageFromStream(ms, false, true);
        }

        protected override void SetImageData(string format, IImage img)
        {
            // Save image to stream first to avoid save two times.
            AxImageFormat imageFormat = img.RawFormat;
            // Only Bmp keeps its format; any other format is saved as Png.
            if (imageFormat != AxImageFormat.Bmp)
            {
                imageFormat = AxImageFormat.Png;
            }
            using (Stream stream = img.SaveToStream(imageFormat, false))
            {
                stream.Seek(0, SeekOrigin.Begin);

                System.Drawing.Image dotNetImg;
                using (System.Drawing.Image streamImg = System.Drawing.Image.FromStream(stream))
                {
                    // Copying into a new Bitmap lets the result outlive the stream and decoded
                    // image disposed here.
                    dotNetImg = new System.Drawing.Bitmap(streamImg);
                }
                _Data.SetData(DataFormats.Bitmap, dotNetImg);
            }

            // The original image is also stored under the requested format, with automatic
            // conversion allowed.
            _Data.SetData(format, true, img);
        }

        protected override object TryGetPlatformImage(object imageData, bool returnNativeImage)
        {
            System.Drawing.Bitmap dotNetBitmap = imageData as System.Drawing.Bitmap;
            // Bitmaps are encoded to PNG in a memory stream before becoming a platform image.
            if (dotNetBitmap != null)
            {
                object imageFromBitmap;
                using (MemoryStream ms = new MemoryStream())
                {
                    dotNetBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    imageFromBitmap = AxPlatform.DrawingServices.ImageFromStream(ms, false, true);
                }
                return imageFromBitmap;
            }
            else
            {
                MemoryStream stream = imageData as MemoryStream;
                if (stream != null)
                {
                    return AxPlatform.DrawingServices.ImageFromStream(stream, false, true);
                }
            }

            // Data that is neither a Bitmap nor a MemoryStream yields null.
            return null;
        }
    }
}
