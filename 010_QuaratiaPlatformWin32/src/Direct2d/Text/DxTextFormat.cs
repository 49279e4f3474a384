/*
 * A mutable bundle of text-run settings with defaults for each property. It can be copied whole,
 * either by cloning the instance or by overwriting another instance's properties.
 */
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using SharpDX.DirectWrite;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    /// <summary>
    /// Holds bundle of run formatting settings used by <see cref="DxTextMaskedFormat"/> implementations.
    /// </summary>
    public class DxTextFormat
    {
        public string FontFamilyName { get; set; } = FontProps.DEFAULT_FONT_NAME;
        /// <summary>
        /// The default of 9.75 points passes through PointsToPixels. Sizes and spacings in this
        /// class are held in that converted unit and are turned back with PixelsToPoints when
        /// written to runs and paragraphs.
        /// </summary>
        public double FontSize { get; set; } = 9.75.PointsToPixels();
        public FontWeight FontWeight { get; set; } = FontWeight.Normal;
        public FontStretch FontStretch { get; set; } = FontStretch.Normal;
        public FontStyle FontStyle { get; set; } = AxFontStyle.Normal.ToDWriteFontStyle();
        public AxColor Color { get; set; } = AxColor.Black;
        public object? Hyperlink { get; set; } = null;
        public bool HasUnderline { get; set; } = false;
        public bool HasStrikethrough { get; set; } = false;
        public double CharacterSpacing { get; set; } = 0;
        public SharpDX.DirectWrite.TextAlignment HorizontalAlignment { get; set; } = SharpDX.DirectWrite.TextAlignment.Leading;
        public double LineSpacing { get; set; } = 0;
        /// <summary>
        /// ListInfo has no initializer, so it starts at its type's default value.
        /// </summary>
        public Quaratia.Platform.ObjectPersistanceContext.TextListInfo ListInfo { get; set; }
        public Baseline TextBaseline { get; set; }

        public DxTextFormat Clone()
        {
            // MemberwiseClone is shallow, so the Hyperlink object reference is shared with the
            // original rather than copied.
            return (DxTextFormat)MemberwiseClone();
        }

        /// <summary>
        /// Overwrites every property of the target except ListInfo, which the target keeps as it
        /// was.
        /// </summary>
        public void ApplyToFormat(DxTextFormat target)
        {
            target.FontFamilyName = FontFamilyName;
            target.FontSize = FontSize;
            target.FontWeight  = FontWeight;
            target.FontStretch = FontStretch;
            target.FontStyle   = FontStyle;
            target.Color = Color;
            target.Hyperlink = Hyperlink;
            target.HasUnderline = HasUnderline;
            target.HasStrikethrough = HasStrikethrough;
            target.CharacterSpacing = CharacterSpacing;
            target.HorizontalAlignment = HorizontalAlignment;
            target.LineSpacing = LineSpacing;
            target.TextBaseline = TextBaseline;
        }
    }
}
