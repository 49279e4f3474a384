/*
 * A DxTextFormat is paired with a DxTextProps bit mask so that only the flagged properties count.
 * Extension methods test and clear single bits of that mask. Masked formats are built from an
 * AxFont, from the props a WidgetStyle has set, or from the Bold, Italic and Underline helpers.
 * ApplyToFormat writes just the masked properties onto a target format, and AreMaskedPropsEqual
 * compares just those. HasChanges tells whether applying another masked format would alter this
 * one. Other helpers turn a DxTextFormat back into AxRun and AxParagraph values, converting pixel
 * sizes back to points.
 */
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using SharpDX.DirectWrite;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    public static class DxTextPropFunctions
    {
        /// <summary>
        /// All needs every bit of DxTextProps.All to be set, and None needs all of them clear. Bits
        /// outside DxTextProps.All are ignored by both.
        /// </summary>
        public static bool All(this DxTextProps props) => (props & DxTextProps.All) == DxTextProps.All;
        public static bool None(this DxTextProps props) => (props & DxTextProps.All) == 0;
        /// <summary>
        /// Each single-property test is true when its flag's bit is set in props, whatever the
        /// other bits are.
        /// </summary>
        public static bool FontFamilyName(this DxTextProps props) => (props & DxTextProps.FontFamilyName) > 0;
        public static bool FontSize(this DxTextProps props) => (props & DxTextProps.FontSize) > 0;
        public static bool FontWeight(this DxTextProps props) => (props & DxTextProps.FontWeight) > 0;
        public static bool FontStretch(this DxTextProps props) => (props & DxTextProps.FontStretch) > 0;
        public static bool FontStyle(this DxTextProps props) => (props & DxTextProps.FontStyle) > 0;
        public static bool Color(this DxTextProps props) => (props & DxTextProps.Color) > 0;
        public static bool Hyperlink(this DxTextProps props) => (props & DxTextProps.Hyperlink) > 0;
        public static bool HasUnderline(this DxTextProps props) => (props & DxTextProps.HasUnderline) > 0;
        public static bool HasStrikethrough(this DxTextProps props) => (props & DxTextProps.HasStrikethrough) > 0;
        public static bool CharacterSpacing(this DxTextProps props) => (props & DxTextProps.CharacterSpacing) > 0;
        public static bool HorizontalAlignment(this DxTextProps props) => (props & DxTextProps.HorizontalAlignment) > 0;
        public static bool LineSpacing(this DxTextProps props) => (props & DxTextProps.LineSpacing) > 0;
        public static bool ListInfo(this DxTextProps props) => (props & DxTextProps.ListInfo) > 0;
        public static bool TextBaseline(this DxTextProps props) => (props & DxTextProps.TextBaseline) > 0;

        /// <summary>
        /// Each Remove method returns props with one flag cleared and the rest unchanged. Clearing
        /// a flag that is already clear returns the same value. The result must be assigned back,
        /// because the enum is passed by value.
        /// </summary>
        public static DxTextProps RemoveFontFamilyName(this DxTextProps props) => props & ~DxTextProps.FontFamilyName;
        public static DxTextProps RemoveFontSize(this DxTextProps props) => props & ~DxTextProps.FontSize;
        public static DxTextProps RemoveFontWeight(this DxTextProps props) => props & ~DxTextProps.FontWeight;
        public static DxTextProps RemoveFontStretch(this DxTextProps props) => props & ~DxTextProps.FontStretch;
        public static DxTextProps RemoveFontStyle(this DxTextProps props) => props & ~DxTextProps.FontStyle;
        public static DxTextProps RemoveColor(this DxTextProps props) => props & ~DxTextProps.Color;
        public static DxTextProps RemoveHyperlink(this DxTextProps props) => props & ~DxTextProps.Hyperlink;
        public static DxTextProps RemoveHasUnderline(this DxTextProps props) => props & ~DxTextProps.HasUnderline;
        public static DxTextProps RemoveHasStrikethrough(this DxTextProps props) => props & ~DxTextProps.HasStrikethrough;
        public static DxTextProps RemoveCharacterSpacing(this DxTextProps props) => props & ~DxTextProps.CharacterSpacing;
        public static DxTextProps RemoveTextBaseline(this DxTextProps props) => props & ~DxTextProps.TextBaseline;
        public static DxTextProps RemoveLineSpacing(this DxTextProps props) => props & ~DxTextProps.LineSpacing;
        public static DxTextProps RemoveListInfo(this DxTextProps props) => props & ~DxTextProps.ListInfo;
        public static DxTextProps RemoveHorizontalAlignment(this DxTextProps props) => props & ~DxTextProps.HorizontalAlignment;

        /// <summary>
        /// Fills family, size converted to pixels, weight, style, stretch and underline from the
        /// font, and tags the result with the DxTextProps.Font mask. Unset fields such as Color
        /// keep the DxTextFormat defaults.
        /// </summary>
        public static DxTextMaskedFormat ToDxTextMaskedFormat(this AxFont font) =>
            (new DxTextFormat()
            {
                FontFamilyName = font.Family,
                FontSize = font.SizeInPoints.PointsToPixels(),
                FontWeight = (FontWeight)font.Weight,
                FontStyle = DxHelpers.ToDWriteFontStyle(font.Style),
                FontStretch = (FontStretch)font.Stretch,
                HasUnderline = font.Underline,
            }, DxTextProps.Font);

        /// <summary>
        /// For each WidgetStyle prop whose OD() check passes, the value is copied and its bit is
        /// added to the mask. Props that fail keep the DxTextFormat default but stay out of the
        /// mask. For example, a style with only a font size of 12 and underline set yields mask
        /// FontSize|HasUnderline and Format.FontSize = PointsToPixels(12). Hyperlink is never taken
        /// from the style.
        /// </summary>
        public static DxTextMaskedFormat ToDxTextMaskedFormat(this WidgetStyle style)
        {
            DxTextFormat? format = new DxTextFormat();
            // f refers to the same object as format, so every assignment below fills the format
            // that is returned.
            DxTextFormat? f = format;
            DxTextProps props = DxTextProps.None;

            if (style.FontNameProp.OD())
            {
                props |= DxTextProps.FontFamilyName;
                f.FontFamilyName = style.FontNameProp.Value;
            }
            if (style.FontSizeProp.OD())
            {
                props |= DxTextProps.FontSize;
                // Font size, line spacing and character spacing all go through PointsToPixels,
                // matching the unit DxTextFormat keeps.
                f.FontSize = style.FontSizeProp.Value.PointsToPixels();
            }
            if (style.FontWeightProp.OD())
            {
                props |= DxTextProps.FontWeight;
                f.FontWeight = (FontWeight)style.FontWeightProp.Value;
            }
            if (style.FontStyleProp.OD())
            {
                props |= DxTextProps.FontStyle;
                f.FontStyle = style.FontStyleProp.Value.ToDWriteFontStyle();
            }
            if (style.FontStretchProp.OD())
            {
                props |= DxTextProps.FontStretch;
                f.FontStretch = (FontStretch)style.FontStretchProp.Value;
            }
            if (style.UnderlineProp.OD())
            {
                props |= DxTextProps.HasUnderline;
                f.HasUnderline = style.UnderlineProp.Value;
            }
            if (style.ForeGroundFillProp.OD())
            {
                props |= DxTextProps.Color;
                f.Color = style.ForeGroundFillProp.Value.Color;
            }
            if (style.HorizontalAlignmentProp.OD())
            {
                props |= DxTextProps.HorizontalAlignment;
                f.HorizontalAlignment = style.HorizontalAlignmentProp.Value.ToDWriteTextAlignment();
            }
            if (style.LineSpacingProp.OD())
            {
                props |= DxTextProps.LineSpacing;
                f.LineSpacing = style.LineSpacingProp.Value.PointsToPixels();
            }
            if (style.CharacterSpacingProp.OD())
            {
                props |= DxTextProps.CharacterSpacing;
                f.CharacterSpacing = style.CharacterSpacingProp.Value.PointsToPixels();
            }
            if (style.StrikethroughProp.OD())
            {
                props |= DxTextProps.HasStrikethrough;
                f.HasStrikethrough = style.StrikethroughProp.Value;
            }
            if (style.ListInfoProp.OD())
            {
                props |= DxTextProps.ListInfo;
                f.ListInfo = style.ListInfoProp.Value;
            }
            if (style.TextBaselineProp.OD())
            {
                props |= DxTextProps.TextBaseline;
                f.TextBaseline = style.TextBaselineProp.Value;
            }

            // The (format, props) tuple becomes a DxTextMaskedFormat through the implicit
            // conversion operator.
            return (format, props);
        }
        /// <summary>
        /// Builds a paragraph holding a single run with empty text, so the format survives even
        /// when there is no text. Run-level settings come from SetProps. Alignment, line spacing
        /// (converted back to points) and list info are set on the paragraph itself.
        /// </summary>
        public static AxParagraph GetEmptyAxParagraph(this DxTextFormat format)
        {
            AxRun run = new AxRun("");
            run.SetProps(format);
            return new AxParagraph([run])
            {
                HorizontalAlignment = format.HorizontalAlignment.ToAxStringAlignment(),
                LineSpacing = format.LineSpacing.PixelsToPoints(),
                ListInfo = format.ListInfo
            };
        }

        /// <summary>
        /// Writes only run-level settings, converting FontSize and CharacterSpacing back to points.
        /// Hyperlink, alignment, line spacing and list info are not written to the run.
        /// </summary>
        public static void SetProps(this AxRun lastRun, DxTextFormat props)
        {
            lastRun.Family = props.FontFamilyName;
            lastRun.Weight = (int)props.FontWeight;
            lastRun.Style = props.FontStyle.ToAxFontStyle();
            lastRun.Stretch = (int)props.FontStretch;
            lastRun.Size = props.FontSize.PixelsToPoints();
            lastRun.Underline = props.HasUnderline;
            lastRun.Strikethrough = props.HasStrikethrough;
            lastRun.Color = props.Color;
            lastRun.CharacterSpacing = props.CharacterSpacing.PixelsToPoints();
            lastRun.TextBaseline = props.TextBaseline;
        }
    }

    /// <summary>
    /// Because this is a struct holding a class reference, copying a DxTextMaskedFormat shares the
    /// same DxTextFormat. Changes through one copy's Format show in the other; Clone gives an
    /// independent Format.
    /// </summary>
    public struct DxTextMaskedFormat
    {
        public DxTextFormat Format { get; set; }
        public DxTextProps Mask { get; set; }

        /// <summary>
        /// Each helper sets one flag only. With val false the value is explicitly reset:
        /// Bold(false) masks FontWeight with Normal, so applying it removes bold rather than
        /// leaving the weight untouched.
        /// </summary>
        public static DxTextMaskedFormat Bold(bool val = true) => new(new() { FontWeight = val ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal }, DxTextProps.FontWeight);
        public static DxTextMaskedFormat Italic(bool val = true) => new(new() { FontStyle = val ? SharpDX.DirectWrite.FontStyle.Italic : SharpDX.DirectWrite.FontStyle.Normal }, DxTextProps.FontStyle);
        public static DxTextMaskedFormat Underline(bool val = true) => new(new() { HasUnderline = val }, DxTextProps.HasUnderline);

        public DxTextMaskedFormat(DxTextFormat format, DxTextProps mask) { Format = format; Mask = mask; }
        /// <summary>
        /// Clones the format shallowly and copies the mask by value.
        /// </summary>
        public DxTextMaskedFormat Clone() { return (Format.Clone(), Mask); }

        public static implicit operator DxTextMaskedFormat((DxTextFormat, DxTextProps) val) => new DxTextMaskedFormat(val.Item1, val.Item2);
        /// <summary>
        /// Lets callers write var (format, mask) = masked.
        /// </summary>
        public void Deconstruct(out DxTextFormat format, out DxTextProps mask) { format = Format; mask = Mask; }

        /// <summary>
        /// Each getter returns the stored value only when its bit is set, so null here means the
        /// property is not part of this format.
        /// </summary>
        public string? FontFamilyName => Mask.FontFamilyName() ? Format.FontFamilyName : null;
        public double? FontSize => Mask.FontSize() ? Format.FontSize : null;
        public FontWeight? FontWeight => Mask.FontWeight() ? Format.FontWeight : null;
        /// <summary>
        /// The Ax variants convert to the platform-neutral types under the same bit. For example,
        /// FontWeight.Bold with the bit set gives its integer value, and without the bit gives
        /// null.
        /// </summary>
        public int? AxFontWeight => Mask.FontWeight() ? (int?)Format.FontWeight : null;
        public FontStretch? FontStretch => Mask.FontStretch() ? Format.FontStretch : null;
        public int? AxFontStretch => Mask.FontStretch() ? (int?)Format.FontStretch : null;
        public FontStyle? FontStyle => Mask.FontStyle() ? Format.FontStyle : null;
        public AxFontStyle? AxFontStyle => Mask.FontStyle() ? Format.FontStyle.ToAxFontStyle() : null;
        public AxColor? Color => Mask.Color() ? Format.Color : null;
        /// <summary>
        /// Wraps the masked color in a solid fill, or gives null when Color is not masked.
        /// </summary>
        public Fill? Fill => Mask.Color() ? Format.Color.ToSolidFill() : null;
        /// <summary>
        /// For Hyperlink, null is ambiguous: it is returned both when the bit is clear and when the
        /// bit is set with a null link.
        /// </summary>
        public object? Hyperlink => Mask.Hyperlink() ? Format.Hyperlink : null;
        public bool? HasUnderline => Mask.HasUnderline() ? Format.HasUnderline : null;
        public bool? HasStrikethrough => Mask.HasStrikethrough() ? Format.HasStrikethrough : null;
        public double? CharacterSpacing => Mask.CharacterSpacing() ? Format.CharacterSpacing : null;
        public TextAlignment? HorizontalAlignment => Mask.HorizontalAlignment() ? Format.HorizontalAlignment : null;
        public AxStringAlignment? AxHorizontalAlignment => Mask.HorizontalAlignment() ? Format.HorizontalAlignment.ToAxStringAlignment() : null;
        public double? LineSpacing => Mask.LineSpacing() ? Format.LineSpacing : null;
        public TextListInfo? ListInfo => Mask.ListInfo() ? Format.ListInfo : null;
        public Baseline? TextBaseline => Mask.TextBaseline() ? Format.TextBaseline : null;

        /// <summary>
        /// Copies only the flagged properties onto the target and leaves the rest as they were; an
        /// empty mask makes this a no-op. Unlike DxTextFormat.ApplyToFormat, ListInfo is copied
        /// here when its bit is set.
        /// </summary>
        public void ApplyToFormat(DxTextFormat format)
        {
            if (Mask.FontFamilyName()) format.FontFamilyName = Format.FontFamilyName;
            if (Mask.FontSize()) format.FontSize = Format.FontSize;
            if (Mask.FontWeight()) format.FontWeight = Format.FontWeight;
            if (Mask.FontStretch()) format.FontStretch = Format.FontStretch;
            if (Mask.FontStyle()) format.FontStyle = Format.FontStyle;
            if (Mask.Color()) format.Color = Format.Color;
            if (Mask.Hyperlink()) format.Hyperlink = Format.Hyperlink;
            if (Mask.HasUnderline()) format.HasUnderline = Format.HasUnderline;
            if (Mask.HasStrikethrough()) format.HasStrikethrough = Format.HasStrikethrough;
            if (Mask.CharacterSpacing()) format.CharacterSpacing = Format.CharacterSpacing;
            if (Mask.HorizontalAlignment()) format.HorizontalAlignment = Format.HorizontalAlignment;
            if (Mask.LineSpacing()) format.LineSpacing = Format.LineSpacing;
            if (Mask.ListInfo()) format.ListInfo = Format.ListInfo;
            if (Mask.TextBaseline()) format.TextBaseline = Format.TextBaseline;
        }

        /// <summary>
        /// Only flagged properties are compared, so an empty mask returns true for any other
        /// format. The double values use a tolerance of 0.00001, so font sizes 13.0 and 13.000001
        /// count as equal. Hyperlink is compared as object references.
        /// </summary>
        public bool AreMaskedPropsEqual(DxTextFormat other)
        {
            if (Mask.FontFamilyName() && Format.FontFamilyName != other.FontFamilyName) return false;
            if (Mask.FontSize() && !Format.FontSize.DeltaEquals(other.FontSize, 0.00001)) return false;
            if (Mask.FontWeight() && Format.FontWeight != other.FontWeight) return false;
            if (Mask.FontStretch() && Format.FontStretch != other.FontStretch) return false;
            if (Mask.FontStyle() && Format.FontStyle != other.FontStyle) return false;
            if (Mask.Color() && Format.Color != other.Color) return false;
            if (Mask.Hyperlink() && Format.Hyperlink != other.Hyperlink) return false;
            if (Mask.HasUnderline() && Format.HasUnderline != other.HasUnderline) return false;
            if (Mask.HasStrikethrough() && Format.HasStrikethrough != other.HasStrikethrough) return false;
            if (Mask.CharacterSpacing() && !Format.CharacterSpacing.DeltaEquals(other.CharacterSpacing, 0.00001)) return false;
            if (Mask.HorizontalAlignment() && Format.HorizontalAlignment != other.HorizontalAlignment) return false;
            if (Mask.LineSpacing() && !Format.LineSpacing.DeltaEquals(other.LineSpacing, 0.00001)) return false;
            if (Mask.ListInfo() && Format.ListInfo != other.ListInfo) return false;
            if (Mask.TextBaseline() && Format.TextBaseline != other.TextBaseline) return false;
            return true;
        }

        /// <summary>
        /// For each property flagged in toApply, a change is reported when this mask lacks that
        /// flag or when the values differ (doubles within 0.00001). Flags set only in this mask are
        /// ignored. For example, with this = Bold(), toApply = Italic() returns true because
        /// FontStyle is unflagged here, while toApply = Bold() returns false.
        /// </summary>
        public bool HasChanges(DxTextMaskedFormat toApply)
        {
            if (toApply.Mask.FontFamilyName() && (Format.FontFamilyName != toApply.Format.FontFamilyName || !Mask.FontFamilyName())) return true;
            if (toApply.Mask.FontSize() && (!Format.FontSize.DeltaEquals(toApply.Format.FontSize, 0.00001) || !Mask.FontSize())) return true;
            if (toApply.Mask.FontWeight() && (Format.FontWeight != toApply.Format.FontWeight || !Mask.FontWeight())) return true;
            if (toApply.Mask.FontStretch() && (Format.FontStretch != toApply.Format.FontStretch || !Mask.FontStretch())) return true;
            if (toApply.Mask.FontStyle() && (Format.FontStyle != toApply.Format.FontStyle || !Mask.FontStyle())) return true;
            if (toApply.Mask.Color() && (Format.Color != toApply.Format.Color || !Mask.Color())) return true;
            if (toApply.Mask.Hyperlink() && (Format.Hyperlink != toApply.Format.Hyperlink || !Mask.Hyperlink())) return true;
            if (toApply.Mask.HasUnderline() && (Format.HasUnderline != toApply.Format.HasUnderline || !Mask.HasUnderline())) return true;
            if (toApply.Mask.HasStrikethrough() && (Format.HasStrikethrough != toApply.Format.HasStrikethrough || !Mask.HasStrikethrough())) return true;
            if (toApply.Mask.CharacterSpacing() && (!Format.CharacterSpacing.DeltaEquals(toApply.Format.CharacterSpacing, 0.00001) || !Mask.CharacterSpacing())) return true;
            if (toApply.Mask.HorizontalAlignment() && (Format.HorizontalAlignment != toApply.Format.HorizontalAlignment || !Mask.HorizontalAlignment())) return true;
            if (toApply.Mask.LineSpacing() && (!Format.LineSpacing.DeltaEquals(toApply.Format.LineSpacing, 0.00001) || !Mask.LineSpacing())) return true;
            if (toApply.Mask.ListInfo() && (Format.ListInfo != toApply.Format.ListInfo || !Mask.ListInfo())) return true;
            if (toApply.Mask.TextBaseline() && (Format.TextBaseline != toApply.Format.TextBaseline || !Mask.TextBaseline())) return true;
            return false;
        }
    }
}
