/*
 * Holds one paragraph's text in a StringBuilder alongside a DirectWrite TextLayout1 that carries
 * its per-range formatting, and converts between that layout and the AxParagraph model.
 * SetAxParagraph builds the layout from an AxParagraph's runs through GetTextLayout and SetRun.
 * GetAxParagraph walks the layout's formatting ranges back into runs and hyperlinks, and caches a
 * frozen result for whole-paragraph requests. InsertTextAt and DeleteRange build a new layout from
 * the edited text, copy formatting from the old layout range by range with shifted positions, then
 * have the owning storage resize this paragraph and re-offset the ones after it. InsertTextAt,
 * DeleteRange and SetProps clear the cached AxParagraph; SetAxParagraph replaces it with the
 * paragraph it was given.
 */
using Quaratia.Core.Utils;
using Quaratia.Linq;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Win32.Direct2d;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Text;
using static Quaratia.Linq.Quaratia;
using Factory = SharpDX.DirectWrite.Factory;
using FontProps = Quaratia.Platform.Drawing.FontProps;
using FontStyle = SharpDX.DirectWrite.FontStyle;
using Range = Quaratia.Core.Utils.Range;
using RawBool = SharpDX.Mathematics.Interop.RawBool;
using TextLayout = SharpDX.DirectWrite.TextLayout;
using static Quaratia.MathLib.MathAdditions;
using Quaratia.RichTextServices;

namespace Quaratia.Platform.Win32.Direct2d.Text;

public class DxParagraph : IDxRenderParagraph, IDisposable
{
	/// <summary>
	/// Used by TextToDisplay so a password paragraph shows one bullet per character, which keeps
	/// the displayed text the same length as Text so layout positions still match character
	/// indices.
	/// </summary>
	public const char PASSWORD_CHAR = '•';

	string IDxRenderParagraph.Text => Text.ToString();
	/// <summary>
	/// Layouts are built from this rather than from Text, so for password storage the layout holds
	/// bullets while Text keeps the real characters; both are TextLength long.
	/// </summary>
	public string TextToDisplay
	{
		get
		{
			if (Storage?.IsPassword == true)
			{
				// we can swap in NBSP if the // character seems funny
				return new string(PASSWORD_CHAR, TextLength);
			}

			return Text.ToString();
		}
	}

	public int TextLength => Text.Length;

	TextLayout1 _Layout;
	/// <summary>
	/// Frozen paragraph returned by GetAxParagraph for whole-paragraph requests; null means it must
	/// be rebuilt from Layout.
	/// </summary>
	AxParagraph _CachedAxParagraph;
	/// <summary>
	/// The setter disposes the previous layout before storing the new one, so this paragraph owns
	/// whatever layout is assigned here.
	/// </summary>
	public TextLayout1 Layout
	{
		get => _Layout;
		set
		{
			_Layout?.Dispose();
			_Layout = value;
		}
	}

	public DxTextStorage Storage { get; private set; }
	public StringBuilder Text { get; private set; }
	public TextListInfo ListInfo { get; set; }
	public double ComputedOffsetY { get; set; }
	/// <summary>
	/// Read through Storage, so the storage must be set before SetAxParagraph is called.
	/// </summary>
	public LineHeightOptions LineHeightOption => Storage.LineHeightOption;

	/// <summary>
	/// Only filled by SetAxParagraph when the storage centres text in its line height; otherwise it
	/// keeps its earlier value.
	/// </summary>
	public ShuntedLineMetrics[] LineMetrics { get; set; }

	public Size ComputedSize { get; set; }

	public bool IsEditing { get; private set; }

	public DxParagraph(DxTextStorage storage)
	{
		Storage = storage;
	}

	/// <summary>
	/// Releases the DirectWrite layout and leaves Layout null; RecreateLayoutIfNeeded can later
	/// rebuild it from the cached AxParagraph.
	/// </summary>
	public void Dispose()
	{
		Layout?.Dispose();
		Layout = null;
	}

	// when editing begins, we can no longer cache the paragraph
	public void StartEdit()
	{
		IsEditing = true;
		_CachedAxParagraph = null;
	}

	// when editing ends, we can start caching the result
	public void FinishEdit()
	{
		IsEditing = false;
	}

	/// <summary>
	/// Splits Layout's formatting over rangeToUse (the whole text by default) into AxRuns and
	/// groups consecutive runs that share one Hyperlink object into an AxHyperlink. With killLink
	/// the linked runs are added directly instead of being wrapped, though their props still carry
	/// the link.
	/// </summary>
	public AxParagraph GetAxParagraph(Range? rangeToUse = null, bool forEditing = false, DxTextFormat defaultProps = null, bool killLink = false)
	{
		// start caching at finish edit call
		if (null != _CachedAxParagraph && !forEditing)
		{
			return _CachedAxParagraph;
		}

		// The tuple converts to a Range of (start, length); for text "Hello" it is (0, 5).
		var range = rangeToUse ?? (0, TextLength);
		var propertyRanges = GetPropertyRanges(Layout, TextLength, range).ToList();

		var inlines = new List<Inline>();
		List<AxRun> hyperLinkInlines = null;
		object lastHyperLink = null;

		AxRun lastRun = null;
		foreach (var (r, props) in propertyRanges)
		{
			if (r.Length == 0)
			{
				continue;
			}

			// Example: ranges A and B linked to L, then C without a link; A and B are collected,
			// and at C the link differs, so AxHyperlink(A, B) is emitted before C is added. The
			// comparison uses != on object, so two different link objects split the group.
			if (null != hyperLinkInlines && props.Hyperlink != lastHyperLink)
			{
				// we need to close current hyperlink.
				inlines.Add(new AxHyperlink(hyperLinkInlines, lastHyperLink, null));
				hyperLinkInlines = null;
				lastHyperLink = null;
			}

			var length = r.Length;
			// The range indexes Text, not TextToDisplay, so a password paragraph still yields its
			// real characters.
			lastRun = new AxRun(Text.ToString(r.Start, length));
			lastRun.SetProps(props);
			if (props.Hyperlink != null && !killLink)
			{
				if (hyperLinkInlines == null)
				{
					var list = new List<AxRun>();
					lastHyperLink = props.Hyperlink;
					hyperLinkInlines = list;
				}
				hyperLinkInlines.Add(lastRun);
			}
			else
			{
				inlines.Add(lastRun);
			}
		}

		// Empty text gives a single zero-length range from GetPropertyRanges, which the loop
		// skips, so this branch supplies the one run.
		if (lastRun == null)
		{
			// we need to generate a default run at the very least so we can do line height math
			lastRun = new("");
			// We used to just pick up props from "Layout" here. The trouble is that
			// the default properties can change over time. For instance SetTextDefaults
			// can be called many many times during editing and whivh results in calls
			// to SetEditingDefaults that can change this. As much as possible, we
			// should track deafult formatting here.
			var p = defaultProps ?? GetProps(0);
			// When defaultProps is supplied, clearing the link here changes the caller's own
			// object.
			if (killLink && p.Hyperlink != null)
			{
				// we remove the link if we are figuring out the paragraph properties
				// when checking the range of the undo
				p.Hyperlink = null;
			}

			if (p != null)
			{
				lastRun.SetProps(p);
			}

			inlines.Add(lastRun);
		}

		// Closes a hyperlink still open after the loop, as happens when the last range is linked.
		if (lastHyperLink != null)
		{
			inlines.Add(new AxHyperlink(hyperLinkInlines, lastHyperLink, null));
			hyperLinkInlines = null;
			lastHyperLink = null;
		}

		var par = new AxParagraph(inlines);

		// Only Uniform spacing is carried back, converted from DirectWrite pixels to points;
		// Default spacing leaves par.LineSpacing unset.
		Layout.GetLineSpacing(out var method, out var spacing, out var baseline);
		if (method == LineSpacingMethod.Uniform)
		{
			par.LineSpacing = ((double)spacing).PixelsToPoints();
		}

		par.HorizontalAlignment = Layout.TextAlignment.ToAxStringAlignment();
		// Only whole-paragraph results built outside editing and with links kept are frozen and
		// cached, so partial or link-stripped paragraphs never come back from the cache.
		if (!forEditing && rangeToUse == null && !killLink)
		{
			par.Freeze();
			_CachedAxParagraph = par;
		}

		par.ListInfo = ListInfo;

		return par;
	}

	/// <summary>
	/// Applies one run's font, size, decorations and drawing effect to the characters from
	/// currentIndex for run.Length, then advances currentIndex, so runs must be passed in text
	/// order.
	/// </summary>
	private static void SetRun(TextLayout1 layout, IRun run, object link, ref int currentIndex, bool isLast)
	{
		var textRange = new TextRange(currentIndex, run.Length);

		if (isLast)
		{
			// we have observed an occasional out of bounds exception
			// last run is run left edge to right edge inclusive, but there is one extra position in the text
			// so we must mess with the range length here
			textRange.Length = DxTextStorage.BIG_VAL;
		}

		var fc = Dx.DWrite.GetFontCollection(run.Family, run.Weight, run.Stretch, run.Style);

		layout.SetFontCollection(fc, textRange);

		layout.SetFontFamilyName(run.Family, textRange);
		// Run sizes are in points while DirectWrite takes pixels, hence PointsToPixels here and
		// for character spacing.
		var fontSize = (float)run.Size.PointsToPixels();
		layout.SetFontSize(fontSize, textRange);
		layout.SetFontWeight((FontWeight)run.Weight, textRange);
		layout.SetFontStyle(run.Style.ToDWriteFontStyle(), textRange);
		layout.SetFontStretch((FontStretch)run.Stretch, textRange);
		layout.SetUnderline(run.Underline.ToRawBool(), textRange);
		layout.SetCharacterSpacing(0, (float)run.CharacterSpacing.PointsToPixels(), 0, textRange);
		layout.SetStrikethrough(run.Strikethrough.ToRawBool(), textRange);

		using var effect = new DxDrawingEffect();
		var offsetMod = run.TextBaseline.ToFloat();
		// The baseline factor scales the strikethrough height into a vertical shift; GetProps
		// later reads a negative shift as superscript and a positive one as subscript.
		float offset = offsetMod * StrikethroughHeight(layout, textRange.StartPosition);
		effect.VerticalOffset = offset;
		effect.Color = run.Color;
		effect.Hyperlink = link;
		layout.SetDrawingEffect(effect, textRange);

		currentIndex += run.Length;
	}

	/// <summary>
	/// Replaces text, layout and list info from par and caches par itself. Text must be set first
	/// because TextToDisplay, used to build the layout, reads it.
	/// </summary>
	public void SetAxParagraph(AxParagraph par, Size computedSize = default)
	{
		Text = par.GetTextStringBuilder();

		string displayText = TextToDisplay.ToString();
		Layout = GetTextLayout(par, displayText, Storage.Size);
		ListInfo = par.ListInfo;

		var adjust = 0f;
		// When text is centred in its line height, adjust is extra height from AdjustForBaseline
		// that is added to the measured layout height below.
		if (LineHeightOption is LineHeightOptions.PutTextAtCenter)
		{
			adjust = DxRichTextGraphics.AdjustForBaseline(Layout,
				par.LineSpacing.DeltaEqualsZero(), out var metrics);

			LineMetrics = metrics;
		}

		// A caller-supplied size is used as is; otherwise, for example, a measured 120.5 by 18
		// with adjust 4 gives (120.5, 22).
		if (computedSize != default)
		{
			ComputedSize = computedSize;
		}
		else
		{
			var textMetrics = Layout.Metrics;
			ComputedSize = ((double)textMetrics.Width, (double)(textMetrics.Height + adjust));
		}

		_CachedAxParagraph = par;
	}

	/// <summary>
	/// Builds a base TextFormat from the first run and paragraph settings, creates the layout with
	/// the size clamped below by Size.EMPTY, then applies each run in order through the shared
	/// currentIndex. Top-level runs carry no link; runs inside an AxHyperlink carry its InlineLink.
	/// The caller owns the returned layout.
	/// </summary>
	public static TextLayout1 GetTextLayout(IParagraph par, string text, Size size)
	{
		var firstRun = par.FirstRun;
		int currentIndex = 0;
		size = size.Max(Size.EMPTY);

		using var tf = GetTextFormat(par, firstRun);
		using var layoutTemp = new TextLayout(Dx.DWrite.Factory, text, tf, (float)size.Width, (float)size.Height);
		// QueryInterface is polymorphic, so knowing res is of type TextLayout1 is the key.
		TextLayout1 layout = layoutTemp.QueryInterface<TextLayout1>();
		foreach (var run in par.Inlines)
		{
			if (run is IRun r)
			{
				// Example: text of 10 characters with runs of 4 and 6; for the second run 4 + 6 ==
				// 10, so SetRun stretches its range to BIG_VAL, covering the position past the
				// last character.
				bool isLast = currentIndex + r.Length == text.Length;
				SetRun(layout, r, null, ref currentIndex, isLast);
			}
			if (run is AxHyperlink inl)
			{
				foreach (var run2 in run.Runs)
				{
					bool isLast = currentIndex + run2.Length == text.Length;
					SetRun(layout, run2, inl.InlineLink, ref currentIndex, isLast);
				}
			}
		}

		return layout;
	}

	/// <summary>
	/// Format values are used as given, with no point-to-pixel conversion. Example: size 16 with
	/// spacing 24 gives ratio 0.667; with spacing 0 the ratio is infinite, but SetLineSpacing
	/// ignores the ratio in that case.
	/// </summary>
	public static TextFormat GetTextFormat(DxTextFormat format)
	{
		var fontSize = format.FontSize;
		var lineSpacing = format.LineSpacing;

		var textFormat = new TextFormat(
			Dx.DWrite.Factory,
			format.FontFamilyName,
			format.FontWeight,
			format.FontStyle,
			format.FontStretch,
			(float)fontSize);

		SetLineSpacing(lineSpacing, textFormat, fontSize / lineSpacing);

		textFormat.TextAlignment = format.HorizontalAlignment;

		textFormat.SetEmergencyBreak();

		return textFormat;
	}

	/// <summary>
	/// Zero spacing selects Default, the font's own spacing. Otherwise spacing is Uniform with the
	/// baseline at baselineRatio * val. Example: ratio 0.667 and ascent plus descent 2400 over 2048
	/// units gives 0.781, so baselineRatio is 0.891 and val 32 puts the baseline at 28.5.
	/// </summary>
	private static void SetLineSpacing(double val, TextFormat format, double ratio)
	{
		if (val.DeltaEquals(0.0))
		{
			format.SetLineSpacing(LineSpacingMethod.Default, 0, 0);
		}
		else
		{
			if (GetFontMetrics(format, out var metrics))
			{
				ratio *= ((double)metrics.Ascent + metrics.Descent) / metrics.DesignUnitsPerEm;
			}

			// the >.5< and >1< below are magic numbers I found on a blog somewhere
			var baselineRatio = .5f * (1f + (float)ratio);
			format.SetLineSpacing(LineSpacingMethod.Uniform, (float)val, (float)(baselineRatio * val));
		}
	}

	/// <summary>
	/// The spacing value is converted to pixels, but the ratio divides run size by line spacing,
	/// both in points, so the units cancel.
	/// </summary>
	private static TextFormat GetTextFormat(IParagraph par, IRun run)
	{
		var fontSize = run.Size.PointsToPixels();
		var textFormat = new TextFormat(
			Dx.DWrite.Factory,
			run.Family,
			(FontWeight)run.Weight,
			run.Style.ToDWriteFontStyle(),
			(FontStretch)run.Stretch,
			(float)fontSize);


		if (!par.LineSpacing.DeltaEquals(0.0))
		{
			double val = par.LineSpacing.PointsToPixels();
			var ratio = run.Size / par.LineSpacing;
			SetLineSpacing(val, textFormat, ratio);
		}

		textFormat.TextAlignment = par.HorizontalAlignment.ToDWriteTextAlignment();
		textFormat.WordWrapping = par.Wrapping.ToDWriteWordWrapping();

		// An EllipsisTrimming sign is created only when the trimming asks for an ellipsis;
		// otherwise null is passed. The local reference is disposed after SetTrimming.
		if (par.Trimming != AxStringTrimming.None)
		{
			using var ellipse = par.Trimming.Ellipsis() ? new EllipsisTrimming(Dx.DWrite.Factory, textFormat) : null;
			textFormat.SetTrimming(par.Trimming.ToDWriteTrimming(), ellipse);
		}

		textFormat.SetEmergencyBreak();

		return textFormat;
	}

	/// <summary>
	/// Passing current as the TextFormat gives the new layout current's format-level defaults and
	/// maximum size; ranged formatting is not carried over, so callers copy it afterwards.
	/// </summary>
	private static TextLayout1 RecreateLayout(TextLayout1 current, string text)
	{
		using var newLayout = new TextLayout(Dx.DWrite.Factory, text, current, current.MaxWidth, current.MaxHeight);
		return newLayout.QueryInterface<TextLayout1>();
	}

	/// <summary>
	/// Removes r from Text, then rebuilds the layout and copies formatting around the gap. Example:
	/// deleting (3, 2) from 10 characters copies [0, 3) unchanged, old [5, 10) to new [3, 8), and
	/// old position 10 onward to new position 8 onward.
	/// </summary>
	public void DeleteRange(Range r)
	{
		if (r.Length == 0)
		{
			return;
		}

		_CachedAxParagraph = null;

		var origLayout = Layout;
		// Captures the pre-delete length, which is the position past the old last character.
		var locationForEnd = Text.Length;
		TextLayout1 newLayout = null;
		try
		{
			Text.Remove(r.Start, r.Length);
			newLayout = RecreateLayout(origLayout, TextToDisplay);
			CopyGlobalProperties(origLayout, newLayout);

			if (r.Start == 0)
			{
				CopyRangedProperties(origLayout, startPos: r.Length, endPos: locationForEnd, newLayoutTextOffset: r.Length, newLayout, true);
			}
			else
			{
				CopyRangedProperties(origLayout, startPos: 0, endPos: r.Start, newLayoutTextOffset: 0, newLayout, true);
				CopyRangedProperties(origLayout, startPos: r.Start + r.Length, endPos: locationForEnd, newLayoutTextOffset: r.Length, newLayout, true);
			}

			var trailingPos = TextLength;
			// The position past the last character holds the formatting given to the end-of-text
			// stretch, so it is copied to the new end to keep that formatting for text typed
			// there.
			CopySinglePropertyRange(origLayout, startPosForOld: locationForEnd, newLayout, startPosForNew: trailingPos, length: DxTextStorage.BIG_VAL);

			// The layout is swapped only after every copy succeeds; the setter disposes
			// origLayout.
			Layout = newLayout;
			DxRichTextGraphics.UpdateParagraphSize(this, (float)Storage.Width);
			Storage.UpdateParagraphOffsets(Storage.IndexOf(this) + 1);
		}
		catch (Exception)
		{
			// On failure the new layout is disposed unless it was already installed, and the old
			// layout stays as Layout.
			if (Layout != newLayout)
			{
				newLayout?.Dispose();
			}
			throw;
		}
	}

	/// <summary>
	/// Copy all the properties of the old layout into the new one for the specified positions.
	/// </summary>
	private static void CopySinglePropertyRange(TextLayout1 oldLayout,
		int startPosForOld, TextLayout1 newLayout, int startPosForNew, int length, DxTextFormat props = null)
	{
		// The length is clamped so start plus length never passes BIG_VAL; a start of 8 with
		// length BIG_VAL gives BIG_VAL - 8.
		TextRange newRange = new(startPosForNew, Math.Min(length, DxTextStorage.BIG_VAL - startPosForNew));

		using var fc = oldLayout.GetFontCollection(startPosForOld);
		newLayout.SetFontCollection(fc, newRange);

		// A missing effect is replaced by a fresh DxDrawingEffect, so every copied range carries
		// one.
		using var effect = oldLayout.GetDrawingEffect(startPosForOld);
		if (effect != null)
		{
			newLayout.SetDrawingEffect(effect, newRange);
		}
		else
		{
			using var newEffect = new DxDrawingEffect();
			newLayout.SetDrawingEffect(newEffect, newRange);
		}

		// Given props (the format for inserted text) are applied with every mask bit set;
		// otherwise each property is read from the old layout at startPosForOld.
		if (props != null)
		{
			SetProps(newLayout, props, newRange);
		}
		else
		{
			newLayout.SetFontCollection(oldLayout.GetFontCollection(startPosForOld), newRange);
			newLayout.SetFontFamilyName(oldLayout.GetFontFamilyName(startPosForOld), newRange);
			newLayout.SetLocaleName(oldLayout.GetLocaleName(startPosForOld), newRange);
			newLayout.SetFontWeight(oldLayout.GetFontWeight(startPosForOld), newRange);
			newLayout.SetFontStyle(oldLayout.GetFontStyle(startPosForOld), newRange);
			newLayout.SetFontStretch(oldLayout.GetFontStretch(startPosForOld), newRange);
			newLayout.SetFontSize(oldLayout.GetFontSize(startPosForOld), newRange);
			newLayout.SetUnderline(oldLayout.HasUnderline(startPosForOld), newRange);
			// we want the default height to be the same as when making a new
			// DxTextBox, so we just extract the character spacing, not the height
			oldLayout.GetCharacterSpacing(startPosForOld, out _, out var characterSpacing, out _, out _);
			newLayout.SetCharacterSpacing(0, characterSpacing, 0, newRange);
			newLayout.SetStrikethrough(oldLayout.HasStrikethrough(startPosForOld), newRange);

			// Line spacing and text alignment are layout-wide, so they are set again on every
			// call.
			oldLayout.GetLineSpacing(out var lsm, out var lsl, out var lsB);
			newLayout.SetLineSpacing(lsm, lsl, lsB);

			newLayout.TextAlignment = oldLayout.TextAlignment;
		}

		// Inline objects and typography are copied in both cases.
		using var inlineObject = oldLayout.GetInlineObject(startPosForOld);
		newLayout.SetInlineObject(inlineObject, newRange);

		using var typography = oldLayout.GetTypography(startPosForOld);
		newLayout.SetTypography(typography, newRange);
	}

	/// <summary>
	/// A range ending at the text end is widened by one so the position past the last character
	/// gets the same format; for 5 characters, (2, 3) becomes (2, 4).
	/// </summary>
	public void SetProps(DxTextMaskedFormat format, TextRange range)
	{
		if (range.StartPosition + range.Length == TextLength)
		{
			range.Length = range.Length + 1;
		}

		SetProps(Layout, format, range);

		// ListInfo is a property of the paragraph, not the layout so we set here,
		// not in the utilities above.
		if (format.ListInfo is { } lf)
		{
			// the first character determines the real value
			ListInfo = lf;
		}

		// bust cache
		_CachedAxParagraph = null;
	}

	public void GetProps(DxTextFormat format, int loc)
	{
		GetProps(format, Layout, loc);
	}

	/// <summary>
	/// Returns a new DxTextFormat filled from Layout at loc.
	/// </summary>
	public DxTextFormat GetProps(int loc)
	{
		var p = new DxTextFormat();
		this.GetProps(p, loc);
		return p;
	}

	/// <summary>
	/// Applies only the fields selected by the mask. A single drawing effect covers the whole
	/// range, so color, link and offset not in the mask are taken from the effect at the range
	/// start and applied across the range.
	/// </summary>
	private static void SetProps(TextLayout1 layout, DxTextMaskedFormat props, TextRange range)
	{
		float fontSizeToUse = float.NaN;

		if (props.Mask.FontFamilyName())
		{
			var v = props.Format.FontFamilyName;
			// The font collection is set along with the family name so the name is resolved in the
			// collection that holds it.
			var fc = Dx.DWrite.GetFontCollection(v);
			layout.SetFontCollection(fc, range);
			layout.SetFontFamilyName(v, range);
		}
		if (props.Mask.FontWeight())
		{
			var v = props.Format.FontWeight;
			layout.SetFontWeight(v, range);
		}

		if (props.Mask.FontStyle())
		{
			layout.SetFontStyle(props.Format.FontStyle, range);
		}
		if (props.Mask.FontStretch())
		{
			layout.SetFontStretch(props.Format.FontStretch, range);
		}

		if (props.Mask.FontSize())
		{
			var v = (float)props.Format.FontSize;
			layout.SetFontSize(v, range);
			fontSizeToUse = v;
		}
		if (props.Mask.HasUnderline())
		{
			layout.SetUnderline(props.Format.HasUnderline, range);
		}
		if (props.Mask.HasStrikethrough())
		{
			layout.SetStrikethrough(props.Format.HasStrikethrough, range);
		}
		if (props.Mask.CharacterSpacing())
		{
			layout.SetCharacterSpacing(0, (float)props.Format.CharacterSpacing, 0, range);
		}
		if (props.Mask.Color() || props.Mask.Hyperlink() || props.Mask.TextBaseline())
		{
			using var eff = (DxDrawingEffect)layout.GetDrawingEffect(range.StartPosition);
			using var effect = new DxDrawingEffect();
			if (eff != null)
			{
				// carry forward any properties not mentioned here
				effect.Color = eff.Color;
				effect.Hyperlink = eff.Hyperlink;
				effect.VerticalOffset = eff.VerticalOffset;
			}
			if (props.Mask.Color())
			{
				effect.Color = props.Format.Color;
			}
			if (props.Mask.Hyperlink())
			{
				effect.Hyperlink = props.Format.Hyperlink;
			}

			if (props.Mask.TextBaseline())
			{
				var offsetMod = props.Format.TextBaseline.ToFloat();
				float offset = offsetMod * StrikethroughHeight(layout, range.StartPosition);
				effect.VerticalOffset = offset;
			}
			layout.SetDrawingEffect(effect, range);
		}

		if (props.Mask.LineSpacing())
		{
			double val = props.Format.LineSpacing;
			// The ratio uses a font size only when this call also sets one; size 16 with spacing
			// 24 gives 0.667, otherwise 1.0. Line spacing here applies to the whole layout.
			var ratio = val.DeltaEqualsZero() || float.IsNaN(fontSizeToUse) ?
				1.0 : fontSizeToUse / val;
			SetLineSpacing(val, layout, ratio);
		}
		if (props.Mask.HorizontalAlignment())
		{
			layout.TextAlignment = props.Format.HorizontalAlignment;
		}
	}

	private static void SetProps(TextLayout1 layout, DxTextFormat format, TextRange range)
	{
		SetProps(layout, (format, DxTextProps.All), range);
	}

	/// <summary>
	/// Reads the formatting at loc into propsToSet. Line spacing and alignment are layout-wide, and
	/// the baseline comes only from the sign of the effect's vertical offset.
	/// </summary>
	public static void GetProps(DxTextFormat propsToSet, TextLayout1 layout, int loc)
	{
		propsToSet.FontFamilyName = layout.GetFontFamilyName(loc);
		propsToSet.FontWeight = layout.GetFontWeight(loc);
		propsToSet.FontStyle = layout.GetFontStyle(loc);
		propsToSet.FontStretch = layout.GetFontStretch(loc);
		propsToSet.FontSize = layout.GetFontSize(loc);
		propsToSet.HasUnderline = layout.HasUnderline(loc);
		propsToSet.HasStrikethrough = layout.HasStrikethrough(loc);
		layout.GetCharacterSpacing(loc, out _, out float charSpacing, out _, out _);
		propsToSet.CharacterSpacing = charSpacing;

		layout.GetLineSpacing(out _, out var spacing, out _);
		propsToSet.LineSpacing = spacing;

		using var effect = (DxDrawingEffect)layout.GetDrawingEffect(loc);
		propsToSet.Color = effect.ToAxColor();
		propsToSet.Hyperlink = effect?.Hyperlink;
		var offsetMod = Baseline.Normal;
		if (effect != null && !effect.VerticalOffset.DeltaEqualsZero())
		{
			offsetMod = effect.VerticalOffset < 0 ? Baseline.Superscript : Baseline.Subscript;
		}
		propsToSet.TextBaseline = offsetMod;
		propsToSet.HorizontalAlignment = layout.TextAlignment;
	}

	/// <summary>
	/// Copy all the properties of the old layout into the new one, but with modified text position.
	/// </summary>
	private static void CopyRangedProperties(TextLayout1 oldLayout,
		int startPos, int endPos, int newLayoutTextOffset, TextLayout1 newLayout, bool isOffsetNegative = false)
	{

		int position = startPos;
		while (position < endPos)
		{
			int length = CalculateRangeLengthAt(oldLayout, position);

			// range length can’t be longer than the endPosition
			length = Math.Min(length, endPos - position);

			int newPosition = isOffsetNegative ? position - newLayoutTextOffset : position + newLayoutTextOffset;
			CopySinglePropertyRange(oldLayout, position, newLayout, startPosForNew: newPosition, length);

			position += length;
		}
	}

	public IEnumerable<(Range r, DxTextFormat)> GetPropertyRanges(Range? r = null) => GetPropertyRanges(Layout, TextLength, r);

	public IEnumerable<Range> GetUniqueRanges(Range? r = null) => GetUniqueRanges(Layout, TextLength, r);

	/// <summary>
	/// Splits [start, min(textLength, start + length)) at the range boundaries the layout reports.
	/// A zero length returns one empty entry holding the props at start. With getFormat false, the
	/// props are null.
	/// </summary>
	public static IEnumerable<(Range r, DxTextFormat)> GetPropertyRanges(TextLayout1 layout,
		int textLength, Range? range = null, bool getFormat = true)
	{
		var ranges = new List<(Range r, DxTextFormat)>();
		// With no range the length is BIG_VAL, so end is clamped to textLength.
		var (start, length) = range ?? (0, DxTextStorage.BIG_VAL);
		var end = Math.Min(textLength, start + length);
		if (length == 0)
		{
			DxTextFormat props = new();
			GetProps(props, layout, start);
			ranges.Add(((start, 0), props));
			return ranges;
		}

		for (int position = start; position < end; /**/)
		{
			int length2 = CalculateRangeLengthAt(layout, position);

			// range length can’t be longer than the endPosition
			length2 = Math.Min(length2, end - position);

			DxTextFormat props = null;
			if (getFormat)
			{
				props = new();
				GetProps(props, layout, position);
			}

			ranges.Add(((position, length2), props));

			position += length2;
		}

		return ranges;
	}

	public static IEnumerable<Range> GetUniqueRanges(TextLayout1 layout,
		int textLength, Range? range = null)
	{
		return GetPropertyRanges(layout, textLength, range, false).Select(x => x.r).ToList();
	}

	/// <summary>
	/// Uses the range DirectWrite reports for the font weight at pos and returns what is left of it
	/// from pos; range (4, 6) at position 7 gives 3.
	/// </summary>
	private static int CalculateRangeLengthAt(TextLayout1 oldLayout, int pos)
	{
		oldLayout.GetFontWeight(pos, out TextRange styleRange);
		return styleRange.Length - (pos - styleRange.StartPosition);
	}

	/// <summary>
	/// Copies layout-wide settings; the trimming sign returned by GetTrimming is released after it
	/// is handed to the new layout.
	/// </summary>
	private static void CopyGlobalProperties(TextLayout1 oldLayout, TextLayout1 newLayout)
	{
		newLayout.TextAlignment = oldLayout.TextAlignment;
		newLayout.ParagraphAlignment = oldLayout.ParagraphAlignment;
		newLayout.WordWrapping = oldLayout.WordWrapping;
		newLayout.ReadingDirection = oldLayout.ReadingDirection;
		newLayout.FlowDirection = oldLayout.FlowDirection;
		newLayout.IncrementalTabStop = oldLayout.IncrementalTabStop;

		oldLayout.GetTrimming(out var trim, out var inlineObject);
		newLayout.SetTrimming(trim, inlineObject);
		inlineObject?.Dispose();

		oldLayout.GetLineSpacing(out var lsm, out var lsl, out var lsh);
		newLayout.SetLineSpacing(lsm, lsl, lsh);
	}

	/// <summary>
	/// Rebuilds a layout released by Dispose from the cached AxParagraph, measuring its size
	/// because no computed size is passed.
	/// </summary>
	public void RecreateLayoutIfNeeded()
	{
		if (Layout == null)
		{
			var par = _CachedAxParagraph;
			SetAxParagraph(par);
		}
	}

	/// <summary>
	/// Example: inserting "XY" at 2 into "abcd" copies [0, 2) unchanged, gives new [2, 4) the given
	/// format or else that of old position 1, shifts old [2, 4) to [4, 6), and copies old position
	/// 4 onward to new position 6 onward. At location 0 the inserted text takes its format from old
	/// position 0.
	/// </summary>
	public void InsertTextAt(int location, string textToInsert, DxTextFormat format)
	{
		_CachedAxParagraph = null;
		TextLayout1 oldLayout = Layout;
		var locationForEnd = TextLength;
		Text.Insert(location, textToInsert);

		TextLayout1 newLayout = RecreateLayout(oldLayout, TextToDisplay);

		CopyGlobalProperties(oldLayout, newLayout);

		if (location == 0)
		{
			CopySinglePropertyRange(oldLayout, startPosForOld: 0, newLayout, startPosForNew: 0, textToInsert.Length, format);
			CopyRangedProperties(oldLayout, startPos: 0, endPos: locationForEnd, newLayoutTextOffset: textToInsert.Length, newLayout);
		}
		else
		{
			CopyRangedProperties(oldLayout, 0, location, newLayoutTextOffset: 0, newLayout);
			// Inserted text continues the formatting of the character before it unless format is
			// supplied.
			CopySinglePropertyRange(oldLayout, startPosForOld: location - 1, newLayout, startPosForNew: location, textToInsert.Length, format);
			CopyRangedProperties(oldLayout, location, locationForEnd, newLayoutTextOffset: textToInsert.Length, newLayout);
		}

		var trailingPos = TextLength;
		CopySinglePropertyRange(oldLayout, startPosForOld: locationForEnd, newLayout, startPosForNew: trailingPos, length: DxTextStorage.BIG_VAL);

		Layout = newLayout;
		DxRichTextGraphics.UpdateParagraphSize(this, (float)Storage.Width);
		Storage.UpdateParagraphOffsets(Storage.IndexOf(this) + 1);
	}

	/// <summary>
	/// Offset the strike through depending on the font size
	/// </summary>
	private static float StrikethroughHeight(TextLayout1 layout, int position)
	{
		var fontSize = layout.GetFontSize(position);
		if (!GetFontMetrics(layout, position, out var metrics))
		{
			return fontSize * .5f;
		}

		return fontSize * metrics.StrikethroughPosition / metrics.DesignUnitsPerEm;
	}


	/// <summary>
	/// Searches the families found for the layout's family name for the first font whose weight is
	/// within DuplicationThreshold of the normalised weight and whose style and stretch match
	/// exactly. Returns false with default metrics when none match.
	/// </summary>
	public static bool GetFontMetrics(TextLayout1 layout, int position,
		out FontMetrics metrics)
	{
		// primary and secondary fonts
		var fam = layout.GetFontFamilyName(position);
		foreach (var sysFamily in Dx.DWrite.GetFamilies(fam))
		{
			// Each family is disposed after its iteration, whether or not it matched.
			using var font = sysFamily;
			if (font is null)
			{
				continue;
			}

			var weight = NearestNormalFontWeight(layout.GetFontWeight(position));
			var str = layout.GetFontStretch(position);
			var st = layout.GetFontStyle(position);

			using var matchingFont = font.GetFirstMatchingFont(weight, str, st);

			if (IsAcceptableWeightMatch(matchingFont.Weight, weight)
				&& matchingFont.Style == st
				&& matchingFont.Stretch == str)
			{
				metrics = matchingFont.Metrics;
				return true;
			}
		}

		metrics = default;
		return false;
	}


	private static FontWeight NearestNormalFontWeight(FontWeight weight)
	{
		return (FontWeight)FontProps.FixWeightForDuplicates((int)weight);
	}

	private static bool IsAcceptableWeightMatch(FontWeight weight1, FontWeight weight2)
	{
		return Math.Abs((int)weight1 - (int)weight2) <= FontProps.DuplicationThreshold;
	}

	/// <summary>
	/// Does the same as the layout overload, but reads from format-level defaults; SetLineSpacing
	/// calls it for both TextFormat and TextLayout1.
	/// </summary>
	public static bool GetFontMetrics(TextFormat layout, out FontMetrics metrics)
	{
		// primary and secondary fonts
		var fam = layout.FontFamilyName;
		foreach (var sysFamily in Dx.DWrite.GetFamilies(fam))
		{
			using var font = sysFamily;
			if (font is null)
			{
				continue;
			}

			var weight = NearestNormalFontWeight(layout.FontWeight);
			var str = layout.FontStretch;
			var st = layout.FontStyle;

			using var matchingFont = font.GetFirstMatchingFont(weight, str, st);

			if (IsAcceptableWeightMatch(matchingFont.Weight, weight)
				&& matchingFont.Style == st
				&& matchingFont.Stretch == str)
			{
				metrics = matchingFont.Metrics;
				return true;
			}
		}

		metrics = default;
		return false;
	}
}
