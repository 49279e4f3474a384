/*
 * Converts a packed device-independent bitmap from the clipboard into a GDI+ Bitmap, with
 * endian-aware integer helpers for reading and writing header fields. ImageFromClipboardDib checks
 * the 40-byte header, picks a pixel format, skips the header and any colour masks, and computes
 * the row stride aligned to four bytes. It then hands the pixels to BuildImage, which copies them
 * row by row into a locked bitmap. Rows are taken in stored order, bottom-up for a positive
 * height, so the result is flipped vertically before it is returned, and any failure yields null.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Quaratia.Platform.Win32.Core
{
	public static class DibHelper
	{
		/// <summary>
		/// Copies height rows from sourceData, each starting at a multiple of the absolute stride,
		/// into a new bitmap whose own stride may differ. A negative stride marks the source as
		/// upside down and triggers a vertical flip after copying. For indexed formats the palette
		/// is filled from palette and then from defaultColor; without a default, filling stops
		/// after the last palette entry.
		/// </summary>
		public static Bitmap BuildImage(byte[] sourceData, int width, int height, int stride, PixelFormat pixelFormat, Color[] palette, Color? defaultColor)
		{
			var newBmp = new Bitmap(width, height, pixelFormat);
			var lockMode = System.Drawing.Imaging.ImageLockMode.WriteOnly;
			var pixelFormatSize = Image.GetPixelFormatSize(pixelFormat);

			BitmapData bitmapData = newBmp.LockBits(new Rectangle(0, 0, newBmp.Width, newBmp.Height), lockMode, newBmp.PixelFormat);
			// Bytes of real pixel data per row, rounded up: 24 bpp at width 5 gives (120 + 7) / 8
			// = 15, so source row padding is never copied.
			int pixelsDataWidth = (pixelFormatSize * width + 7) / 8;

			bool isFlipped = stride < 0;
			stride = Math.Abs(stride); // flip bitmap if it have negative stride
			var ptrOffset = bitmapData.Stride;
			var scan0 = bitmapData.Scan0.ToInt64();
			for (int y = 0; y < height; y++)
			{
				// Source offsets use the caller's stride and destination offsets use the bitmap's,
				// so rows line up even when their padding differs.
				Marshal.Copy(sourceData, y * stride, new IntPtr(scan0 + y * ptrOffset), pixelsDataWidth);
			}

			newBmp.UnlockBits(bitmapData);
			if (isFlipped)
			{
				// Rotate180FlipX amounts to a pure vertical flip.
				newBmp.RotateFlip(RotateFlipType.Rotate180FlipX);
			}

			if ((pixelFormat & PixelFormat.Indexed) != 0 && palette != null)
			{
				ColorPalette pal = newBmp.Palette;
				for (int i = 0; i < pal.Entries.Length; ++i)
				{
					if (i < palette.Length)
					{
						pal.Entries[i] = palette[i];
					}
					else
					{
						if (defaultColor == null)
						{
							break;
						}

						pal.Entries[i] = defaultColor.Value;
					}
				}

				// Bitmap.Palette returns a copy, so the edited palette must be assigned back to
				// take effect.
				newBmp.Palette = pal;
			}

			return newBmp;
		}


		public static Bitmap ImageFromClipboardDib(byte[] dibBytes)
		{
			if (dibBytes == null || dibBytes.Length < 4)
			{
				return null;
			}

			try
			{
				var bitmapInfoSize = (int)DibHelper.ReadIntFromByteArray(dibBytes, 0, 4, true);

				// BITMAPINFOHEADER must be 40 bytes
				if (bitmapInfoSize != 40)
				{
					return null;
				}

				byte[] bitmapInfoHeader = new byte[bitmapInfoSize];

				// Get BITMAPINFOHEADER (https://msdn.microsoft.com/en-us/library/windows/desktop/dd183376.aspx)
				Array.Copy(dibBytes, bitmapInfoHeader, bitmapInfoSize);

				var size = bitmapInfoSize;

				// Header fields sit at fixed little-endian offsets: width at 4, height at 8,
				// planes at 12, bit count at 14 and compression at 16.
				var biWidth = (int)DibHelper.ReadIntFromByteArray(bitmapInfoHeader, 4, 4, true);
				var biHeight = (int)DibHelper.ReadIntFromByteArray(bitmapInfoHeader, 8, 4, true);
				var biPlanes = (short)DibHelper.ReadIntFromByteArray(bitmapInfoHeader, 12, 2, true);
				var biBitCount = (short)DibHelper.ReadIntFromByteArray(bitmapInfoHeader, 14, 2, true);
				var biCompression = (int)DibHelper.ReadIntFromByteArray(bitmapInfoHeader, 16, 4, true);

				// sanity check:
				if (biPlanes != 1)
				{
					return null;
				}

				if (biCompression != 0 && //BI_RGB
					biCompression != 3) //BI_BITFIELDS
				{
					return null;
				}

				// get pixel_format
				PixelFormat pixel_format;

				// Only 16, 24 and 32 bits per pixel are handled; palettized depths return null.
				switch (biBitCount)
				{
					case 16: // 16bpp format
					pixel_format = PixelFormat.Format16bppRgb555;
					break;
					case 24: // 24bpp format
					pixel_format = PixelFormat.Format24bppRgb;
					break;
					case 32: // 32bpp format
					pixel_format = PixelFormat.Format32bppRgb;
					break;
					default:
					return null;
				}

				if (biCompression == 3) // for BI_BITFIELDS, there is an array after BITMAPINFOHEADER
				{
					// Three 4-byte colour masks follow the header, so the pixel data starts at
					// offset 52 instead of 40.
					size += 12;
				}

				if (dibBytes.Length < size)
				{
					return null;
				}

				byte[] dibBits = new byte[dibBytes.Length - size];

				// Everything after the header and masks is pixel data. For example, 24 bpp at
				// width 5 needs 15 bytes per row, which the stride below pads to 16.
				Array.Copy(dibBytes, size, dibBits, 0, dibBits.Length);


				// The rows of bitmaps in formats compatible with GDI are always 32-bits aligned, but the clipboard is platform independent.
				int stride = ((biBitCount * biWidth + 7) / 8 + 3) / 4 * 4; //(alignment is 32 bits)

				if (biCompression == 3)
				{
					uint r = DibHelper.ReadIntFromByteArray(dibBytes, size - 12, 4, true);   // red mask
					uint g = DibHelper.ReadIntFromByteArray(dibBytes, size - 8, 4, true);   // green mask
					uint b = DibHelper.ReadIntFromByteArray(dibBytes, size - 4, 4, true);   // blue mask

					if (biBitCount == 32 && r == 0x00ff0000 && g == 0x0000ff00 && b == 0x000000ff) // BGRA
					{
						// Check if contains alpha
						for (int i = 3; i < dibBits.Length; i += 4) // dibBits[i] is an alpha
						{
							// One non-zero alpha byte switches to premultiplied ARGB; when all
							// alpha bytes are zero, the image stays Format32bppRgb and is drawn
							// opaque.
							if (dibBits[i] != 0)
							{
								pixel_format = PixelFormat.Format32bppPArgb;
								break;
							}
						}
					}
					else
					{
						return null;
					}
				}

				Bitmap newBmp = BuildImage(dibBits, (int)biWidth, (int)biHeight, stride, pixel_format, null, null);
				// BuildImage gets a positive stride and does not flip, so this flip turns the
				// bottom-up rows right side up.
				newBmp.RotateFlip(RotateFlipType.Rotate180FlipX);
				return newBmp;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Writes the low "bytes" bytes of value, least significant first when little-endian and
		/// last otherwise; 40 over four bytes little-endian gives 28 00 00 00 hex. A range past the
		/// array end throws ArgumentOutOfRangeException.
		/// </summary>
		public static void WriteIntToByteArray(byte[] data, int startIndex, int bytes, bool littleEndian, uint value)
		{
			int lastByte = bytes - 1;

			if (data.Length < startIndex + bytes)
			{
				throw new ArgumentOutOfRangeException("startIndex", "Data array is too small to write a " +
					bytes.ToString() + "-byte value at offset " + startIndex.ToString() + ".");
			}

			for (int i = 0; i < bytes; i++)
			{
				int offs = startIndex + (littleEndian ? i : lastByte - i);
				data[offs] = (byte)((value >> (8 * i)) & 0xff);
			}
		}

		/// <summary>
		/// Inverse of WriteIntToByteArray: bytes 28 00 00 00 read little-endian give 40, and read
		/// big-endian give 0x28000000. Overruns throw, which ImageFromClipboardDib turns into null.
		/// </summary>
		public static uint ReadIntFromByteArray(byte[] data, int startIndex, int bytes, bool littleEndian)
		{
			int lastByte = bytes - 1;

			if (data.Length < startIndex + bytes)
			{
				throw new ArgumentOutOfRangeException("startIndex", "Data array is too small to read a " +
					bytes.ToString() + "-byte value at offset " + startIndex.ToString() + ".");
			}

			uint value = 0;
			for (int i = 0; i < bytes; i++)
			{
				int offs = startIndex + (littleEndian ? i : lastByte - i);
				value += (((uint)data[offs]) << (8 * i));
			}
			return value;
		}
	}
}
