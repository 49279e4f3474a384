/*
 * Extension methods that translate the platform's own geometry, colour, brush, alignment and
 * print-setting types to and from their System.Drawing and Windows Forms counterparts. Each method
 * builds a new value from the fields of its argument and keeps no state.
 */
using System;
using System.Drawing;

namespace Quaratia.Platform.Win32
{
    public static class W32PlatformConverter
    {
        /// <summary>
        /// Each coordinate is cast to int, so a fractional value is truncated toward zero rather
        /// than rounded: 3.9 becomes 3 and -3.9 becomes -3.
        /// </summary>
        public static Point ToW32Point(this Drawing.Point axpoint)
        {
            return new Point((int)axpoint.X, (int)axpoint.Y);
        }

        public static Size ToW32Size(this Drawing.Size s)
        {
            return new Size((int)s.Width, (int)s.Height);
        }

        /// <summary>
        /// The four fields are truncated separately. X 0.5 with Width 0.6 maps to X 0 and Width 0,
        /// even though the original right edge was at 1.1.
        /// </summary>
        public static Rectangle ToW32Rect(this Drawing.Rect rect)
        {
            return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        }

        public static System.Drawing.Printing.Margins ToW32Margins(this DocumentModel.Settings.PrintSettings.AxMargins axmargins)
        {
            return new System.Drawing.Printing.Margins()
            {
                Left = axmargins.Left,
                Right = axmargins.Right,
                Bottom = axmargins.Bottom,
                Top = axmargins.Top
            };
        }

        public static System.Drawing.Printing.PaperSource ToW32PaperSource(this DocumentModel.Settings.PrintSettings.AxPaperSource axsource)
        {
            return new System.Drawing.Printing.PaperSource()
            {
                RawKind = axsource.RawKind,
                SourceName = axsource.SourceName
            };
        }


        /// <summary>
        /// Only a SolidBrush yields a result. Any other brush type, or a null brush, returns null,
        /// so callers must check the result.
        /// </summary>
        public static Drawing.AxBrush ToAxBrush(this Brush brush)
        {
            Drawing.AxBrush newbrush = null;
            
            if (brush is SolidBrush)
            {
                newbrush = new Drawing.AxSolidBrush(((SolidBrush)brush).Color.ToAxColor());
            }

            return newbrush;
        }


        /// <summary>
        /// Color.FromArgb(int) reads its argument as 0xAARRGGBB, so this conversion relies on
        /// ToArgb packing its bytes in that layout.
        /// </summary>
        public static Color ToWinColor(this Drawing.AxColor color)
        {
            return Color.FromArgb(color.ToArgb());
        }

        /// <summary>
        /// Pen and SolidBrush wrap GDI+ resources, so the caller owns the returned object and
        /// should dispose it.
        /// </summary>
        public static Pen ToWinPen(this Drawing.AxColor color)
        {
            return new Pen(color.ToWinColor());
        }

        public static SolidBrush ToWinBrush(this Drawing.AxColor color)
        {
            return new SolidBrush(color.ToWinColor());
        }

        public static Drawing.AxColor ToAxColor(this Color color)
        {
            return Drawing.AxColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static Drawing.Point ToAxPoint(this System.Drawing.Point point)
        {
            return new Drawing.Point(point.X, point.Y);
        }

        public static Drawing.Rect ToAxRect(this System.Drawing.Rectangle rect)
        {
            return new Drawing.Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static Drawing.Size ToAxSize(this System.Drawing.Size s)
        {
            return new Drawing.Size(s.Width, s.Height);
        }

        /// <summary>
        /// Left maps to Near, Right to Far and Center to Center. An out-of-range value, such as one
        /// cast from an arbitrary int, throws.
        /// </summary>
        public static AxStringAlignment ToAxStringAlignment(this System.Windows.Forms.HorizontalAlignment halign)
        {
            switch (halign)
            {
                case System.Windows.Forms.HorizontalAlignment.Left:
                    return AxStringAlignment.Near;
                case System.Windows.Forms.HorizontalAlignment.Right:
                    return AxStringAlignment.Far;
                case System.Windows.Forms.HorizontalAlignment.Center:
                    return AxStringAlignment.Center;
                default:
                    throw new ArgumentOutOfRangeException("halign");
            }
        }

        /// <summary>
        /// Copies the four margin values one to one. ToW32Margins does the reverse.
        /// </summary>
        public static DocumentModel.Settings.PrintSettings.AxMargins ToAxMargins(this System.Drawing.Printing.Margins margins)
        {
            return new DocumentModel.Settings.PrintSettings.AxMargins()
            {
                Left = margins.Left,
                Right = margins.Right,
                Bottom = margins.Bottom,
                Top = margins.Top
            };
        }

        public static DocumentModel.Settings.PrintSettings.AxPaperSource ToAxPaperSource(this System.Drawing.Printing.PaperSource papersource)
        {
            return new DocumentModel.Settings.PrintSettings.AxPaperSource()
            {
                RawKind = papersource.RawKind,
                SourceName = papersource.SourceName
            };
        }

    }

}
