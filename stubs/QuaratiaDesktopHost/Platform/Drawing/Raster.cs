// Stand-in for the desktop application's drawing services (not in this repository): a plain
// in-memory ARGB raster that fills and outlines rectangles. Saving writes a PNG whatever format is
// asked for.
using System;
using System.IO;
using System.IO.Compression;
using Quaratia.Platform.RichTextServices;

namespace Quaratia.Platform.Drawing
{
    public partial class RasterImage : IImage
    {
        internal readonly int PixelWidth, PixelHeight;
        internal readonly uint[] Pixels;

        public RasterImage(int width, int height)
        {
            PixelWidth = Math.Max(1, width);
            PixelHeight = Math.Max(1, height);
            Pixels = new uint[PixelWidth * PixelHeight];
        }

        public Size Size => new Size(PixelWidth, PixelHeight);

        public uint GetPixel(int x, int y) => Pixels[y * PixelWidth + x];

        public void SaveToMyStream(Stream stream, AxImageFormat format, bool closeStream = false)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                for (int y = 0; y < PixelHeight; y++)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < PixelWidth; x++)
                    {
                        var p = GetPixel(x, y);
                        z.Write(new[] { (byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24) }, 0, 4);
                    }
                }
            var header = new byte[13];
            WriteInt(header, 0, PixelWidth);
            WriteInt(header, 4, PixelHeight);
            header[8] = 8;
            header[9] = 6;
            stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            WriteChunk(stream, "IHDR", header);
            WriteChunk(stream, "IDAT", raw.ToArray());
            WriteChunk(stream, "IEND", new byte[0]);
            if (closeStream)
                stream.Dispose();
        }

        private static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            WriteInt(chunk, 0, data.Length);
            for (int i = 0; i < 4; i++)
                chunk[4 + i] = (byte)type[i];
            Array.Copy(data, 0, chunk, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < data.Length + 8; i++)
            {
                crc ^= chunk[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteInt(chunk, data.Length + 8, (int)~crc);
            s.Write(chunk, 0, chunk.Length);
        }

        public void Dispose() { }
    }

    public partial class RasterGraphics : IGraphics
    {
        class State : IGraphicsState
        {
            public double Sx, Sy, Dx, Dy;
        }

        private readonly RasterImage _Image;
        private double _Sx = 1, _Sy = 1, _Dx, _Dy;

        public RasterGraphics(RasterImage image)
        {
            _Image = image;
        }

        public void TranslateTransform(double dx, double dy)
        {
            _Dx += dx * _Sx;
            _Dy += dy * _Sy;
        }

        public void ScaleTransform(double sx, double sy)
        {
            _Sx *= sx;
            _Sy *= sy;
        }

        public Point WorldToDevice(Point p) => new Point(p.X * _Sx + _Dx, p.Y * _Sy + _Dy);

        public void FillRect(AxBrush brush, double x, double y, double width, double height)
        {
            var a = WorldToDevice(new Point(x, y));
            var b = WorldToDevice(new Point(x + width, y + height));
            Fill(brush.Color, (int)Math.Round(a.X), (int)Math.Round(a.Y), (int)Math.Round(b.X), (int)Math.Round(b.Y));
        }

        public void DrawRect(AxPen pen, double x, double y, double width, double height)
        {
            var a = WorldToDevice(new Point(x, y));
            var b = WorldToDevice(new Point(x + width, y + height));
            int x0 = (int)Math.Round(a.X), y0 = (int)Math.Round(a.Y), x1 = (int)Math.Round(b.X), y1 = (int)Math.Round(b.Y);
            var c = pen.Brush.Color;
            Fill(c, x0, y0, x1, y0 + 1);
            Fill(c, x0, y1 - 1, x1, y1);
            Fill(c, x0, y0, x0 + 1, y1);
            Fill(c, x1 - 1, y0, x1, y1);
        }

        private void Fill(AxColor color, int x0, int y0, int x1, int y1)
        {
            if (_Image == null)
                return;
            uint argb = (uint)color.ToArgb();
            for (int y = Math.Max(0, y0); y < Math.Min(_Image.PixelHeight, y1); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(_Image.PixelWidth, x1); x++)
                    _Image.Pixels[y * _Image.PixelWidth + x] = argb;
        }

        public IGraphicsState Save() => new State { Sx = _Sx, Sy = _Sy, Dx = _Dx, Dy = _Dy };

        public void Restore(IGraphicsState state)
        {
            var s = (State)state;
            _Sx = s.Sx; _Sy = s.Sy; _Dx = s.Dx; _Dy = s.Dy;
        }

        public IImage GetBitmapFromFastGraphics() => _Image;

        public void Dispose() { }
    }

    public partial class RasterDrawingServices : IDrawingServices
    {
        public IImage CreateImageWithGraphics(Size size, LineHeightOptions options, out IGraphics graphics)
        {
            var img = new RasterImage((int)size.Width, (int)size.Height);
            graphics = new RasterGraphics(img);
            return img;
        }

        public IGraphics GetPlatformGraphics(LineHeightOptions options) => new RasterGraphics(null);

        public IGraphics GetFastGraphics(LineHeightOptions options, Size size) => new RasterGraphics(new RasterImage((int)size.Width, (int)size.Height));
    }
}
