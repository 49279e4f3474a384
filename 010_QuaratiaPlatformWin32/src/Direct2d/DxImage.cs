// Written for the build: the Direct2D image class of this platform is not in this repository. It is
// built from what its callers use: a premultiplied BGRA WIC bitmap (decoded from a stream or blank
// at a size), from which Direct2D bitmaps are made for a device context (cached per context until
// ClearDirect2DBitmapCache), resized, cropped or rotated copies, a graphics that draws into it, and
// the streams it is saved to.
using System;
using System.Collections.Generic;
using System.IO;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.WIC;
using Bitmap = SharpDX.Direct2D1.Bitmap;
using PixelFormat = SharpDX.WIC.PixelFormat;
using Size = Quaratia.Platform.Drawing.Size;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxImage : IImage
    {
        /// <summary>The largest bitmap side the device allows; larger images are scaled down.</summary>
        public static int MAX_DIMENSION = 16384;

        private static readonly List<DxImage> CACHED_IMAGES = new List<DxImage>();

        private SharpDX.WIC.Bitmap _WicBitmap;
        private readonly Dictionary<DeviceContext, Bitmap> _D2dBitmaps = new Dictionary<DeviceContext, Bitmap>();
        private readonly byte[] _SavedBytes;
        private readonly Guid _SavedFormat;

        public DxImage(Size size, DeviceContext context)
        {
            Size = size;
            _WicBitmap = new SharpDX.WIC.Bitmap(Dx.WIC.Factory, Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height)),
                PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad);
        }

        public DxImage(Stream stream, bool saveStream)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            if (saveStream) _SavedBytes = bytes.ToArray();
            bytes.Position = 0;
            using (var wicStream = new WICStream(Dx.WIC.Factory, bytes))
            using (var decoder = new BitmapDecoder(Dx.WIC.Factory, wicStream, DecodeOptions.CacheOnLoad))
            using (var frame = decoder.GetFrame(0))
            using (var converter = new FormatConverter(Dx.WIC.Factory))
            {
                _SavedFormat = decoder.ContainerFormat;
                converter.Initialize(frame, PixelFormat.Format32bppPBGRA);
                _WicBitmap = new SharpDX.WIC.Bitmap(Dx.WIC.Factory, converter, BitmapCreateCacheOption.CacheOnLoad);
                frame.GetResolution(out var dpiX, out var dpiY);
                DpiScale = dpiX > 0 ? 96d / dpiX : 1d;
            }
            var pixelSize = _WicBitmap.Size;
            Size = new Size(pixelSize.Width, pixelSize.Height);
            var longest = Math.Max(pixelSize.Width, pixelSize.Height);
            ScaleDown = longest > MAX_DIMENSION ? (double)MAX_DIMENSION / longest : 1d;
        }

        public Size Size { get; private set; }

        /// <summary>Pixels of the device bitmap per pixel of the image (below 1 for oversized images).</summary>
        public double ScaleDown { get; private set; } = 1d;

        public double DpiScale { get; private set; } = 1d;

        public static void ClearDirect2DBitmapCache()
        {
            foreach (var image in CACHED_IMAGES.ToArray())
                image.ClearD2dBitmaps();
            CACHED_IMAGES.Clear();
        }

        private void ClearD2dBitmaps()
        {
            foreach (var bitmap in _D2dBitmaps.Values)
                bitmap.Dispose();
            _D2dBitmaps.Clear();
        }

        /// <summary>A Direct2D bitmap of the whole image for the context; cached unless a target size asks for a new one.</summary>
        public Bitmap GetD2dBitmap(DeviceContext context, out bool cached, Size? targetSize = null)
        {
            if (targetSize == null && _D2dBitmaps.TryGetValue(context, out var bitmap))
            {
                cached = true;
                return bitmap;
            }
            if (targetSize != null)
            {
                cached = false;
                return GetResizedBitmap(context, targetSize.Value, out _);
            }
            bitmap = Bitmap.FromWicBitmap(context, _WicBitmap);
            _D2dBitmaps[context] = bitmap;
            if (!CACHED_IMAGES.Contains(this)) CACHED_IMAGES.Add(this);
            cached = true;
            return bitmap;
        }

        /// <summary>The source rectangle in device bitmap pixels, for images that were scaled down.</summary>
        public Rect SourceRectForOversizedImage(Rect srcRect) => ScaleDown == 1d ? srcRect : srcRect * ScaleDown;

        public Bitmap GetResizedBitmap(DeviceContext context, Size size, out bool cached)
        {
            cached = false;
            using (var scaler = new BitmapScaler(Dx.WIC.Factory))
            {
                scaler.Initialize(_WicBitmap, Math.Max(1, (int)Math.Round(size.Width)), Math.Max(1, (int)Math.Round(size.Height)), SharpDX.WIC.BitmapInterpolationMode.Fant);
                return Bitmap.FromWicBitmap(context, scaler);
            }
        }

        public Bitmap GetCroppedBitmap(DeviceContext context, Rect cropRect)
        {
            using (var clipper = new BitmapClipper(Dx.WIC.Factory))
            {
                clipper.Initialize(_WicBitmap, new SharpDX.Mathematics.Interop.RawBox((int)cropRect.X, (int)cropRect.Y, (int)cropRect.Width, (int)cropRect.Height));
                return Bitmap.FromWicBitmap(context, clipper);
            }
        }

        /// <summary>Rotations by a multiple of 90 degrees; other angles keep the image as it is.</summary>
        public Bitmap GetRotatedBitmap(DeviceContext context, double rotation)
        {
            var quarter = ((int)Math.Round(rotation / 90d) % 4 + 4) % 4;
            var option = quarter switch
            {
                1 => BitmapTransformOptions.Rotate90,
                2 => BitmapTransformOptions.Rotate180,
                3 => BitmapTransformOptions.Rotate270,
                _ => BitmapTransformOptions.Rotate0
            };
            using (var rotator = new BitmapFlipRotator(Dx.WIC.Factory))
            {
                rotator.Initialize(_WicBitmap, option);
                return Bitmap.FromWicBitmap(context, rotator);
            }
        }

        /// <summary>A graphics that draws into this image's WIC bitmap; the drawing is ended when it is disposed.</summary>
        public IGraphics GetGraphics(LineHeightOptions lineHeight)
        {
            // Device bitmaps made before would not show the new drawing.
            ClearD2dBitmaps();
            using (var target = new WicRenderTarget(Dx.D2D.Factory, _WicBitmap, new RenderTargetProperties()))
            {
                var context = target.QueryInterface<DeviceContext>();
                context.BeginDraw();
                return new DxGraphics(context, lineHeight);
            }
        }

        public Stream SaveToOptimizedJpegStream(float quality)
        {
            var stream = new MemoryStream();
            Encode(stream, ContainerFormatGuids.Jpeg, quality);
            stream.Position = 0;
            return stream;
        }

        public void SaveToMyStream(Stream stream, AxImageFormat format, bool closeStream = false)
        {
            if (_SavedBytes != null && format.ToContainerFormat(false) == _SavedFormat)
                stream.Write(_SavedBytes, 0, _SavedBytes.Length);
            else
                Encode(stream, format.ToContainerFormat(), null);
            if (closeStream) stream.Close();
        }

        private void Encode(Stream stream, Guid container, float? quality)
        {
            using (var wicStream = new WICStream(Dx.WIC.Factory, stream))
            using (var encoder = new BitmapEncoder(Dx.WIC.Factory, container))
            {
                encoder.Initialize(wicStream);
                using (var frame = new BitmapFrameEncode(encoder))
                {
                    if (quality != null)
                    {
                        frame.Options.ImageQuality = quality.Value;
                    }
                    frame.Initialize();
                    frame.WriteSource(_WicBitmap);
                    frame.Commit();
                }
                encoder.Commit();
            }
        }

        public void Dispose()
        {
            ClearD2dBitmaps();
            CACHED_IMAGES.Remove(this);
            _WicBitmap?.Dispose();
            _WicBitmap = null;
        }
    }
}
