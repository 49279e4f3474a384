/*
 * Declares how Direct2D text exposes its paragraphs for rendering, and a flag set naming text
 * properties.
 */
using System;
using System.Collections.Generic;
using Quaratia.DocumentModel;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Win32Wrapper.DirectWrite;
using SharpDX;
using SharpDX.Mathematics.Interop;
using RectF = SharpDX.Mathematics.Interop.RawRectangleF;
using Point = Quaratia.Platform.Drawing.Point;
using Size = Quaratia.Platform.Drawing.Size;
using SharpDX.DirectWrite;
using Quaratia.Platform.RichTextServices;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
	/// <summary>
	/// Each paragraph pairs a DirectWrite layout with its measured size, line metrics, vertical
	/// offset, text and list information.
	/// </summary>
	public interface IDxRenderParagraph
	{
		TextLayout1 Layout { get; }
		Size ComputedSize { get; set; }
		LineHeightOptions LineHeightOption { get; }
		ShuntedLineMetrics[] LineMetrics { get; set; }
		double ComputedOffsetY { get; }
		string Text { get; }
		int TextLength { get; }
		TextListInfo ListInfo { get;}
	}

	public interface IDxTextStore
	{
		IEnumerable<IDxRenderParagraph> Paragraphs { get; }
	}

	/// <summary>
	/// Font = 0x13D combines family, size, weight, stretch, style and underline (1 + 4 + 8 + 16 +
	/// 32 + 256 = 317). All = 0x7FFD sets every defined flag; bit 0x2 has no flag and is not in
	/// All.
	/// </summary>
	[Flags]
	public enum DxTextProps
	{
		FontFamilyName		= 0x00000001,
		FontSize			= 0x00000004,
		FontWeight			= 0x00000008,
		FontStretch			= 0x00000010,
		FontStyle			= 0x00000020,
		Color				= 0x00000040,
		Hyperlink			= 0x00000080,
		HasUnderline		= 0x00000100,
		HasStrikethrough	= 0x00000200,
		CharacterSpacing	= 0x00000400,
		TextBaseline		= 0x00000800,
		LineSpacing			= 0x00001000,
		HorizontalAlignment	= 0x00002000,
		ListInfo			= 0x00004000,
		All					= 0x00007FFD,
		None				= 0x00000000,
		Font				= 0x0000013D
	}
}
