/*
 * Keeps a text box's paragraphs as an ordered list of DxParagraph objects and places each one
 * vertically by stacking their computed heights. Changing Width or Height lays every paragraph out
 * again at the new width and then restacks the vertical offsets from the top. Insert and remove
 * operations change the list and then restack only from the changed index down. Format queries and
 * format changes work on (paragraph index, character range) pairs. A query folds each range's
 * formats into one format plus a mask of the properties that agree everywhere. A change sets
 * properties on each range, re-lays-out each touched paragraph and then restacks all offsets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quaratia.Linq;
using Quaratia.Core.Utils;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;
using Quaratia.Win32Wrapper;
using SharpDX.DirectWrite;

using IntRange = Quaratia.Core.Utils.Range;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    public class DxTextStorage : IDxTextStore, IDisposable
    {
        /// <summary>
        /// Instances are created only through Blank and Get, so every paragraph is built with this
        /// storage as its owner.
        /// </summary>
        private DxTextStorage() { }
        public LineHeightOptions LineHeightOption { get; set; }

        public bool IsPassword { get; set; }

        public int ParagraphCount => this.Paragraphs.Count;
        public DxParagraph LastParagraph => this.Paragraphs[this.Paragraphs.Count - 1];
        /// <summary>
        /// True only for exactly one paragraph with no text. LastParagraph and End need at least
        /// one paragraph; with none, the index -1 is out of range.
        /// </summary>
        public bool IsEmpty => this.Paragraphs.Count == 1 && this.Paragraphs[0].TextLength == 0;

        /// <summary>
        /// Holds the layout box. It starts at 500 by 500 until Get or a Width or Height setter
        /// replaces it.
        /// </summary>
        Size _Size = new Size(500, 500);
        public Size Size
        {
            get => this._Size;
            // Each size change lays out every paragraph at the new width and restacks all offsets
            // from zero. During construction the list is still empty, so both steps do nothing.
            private set
            {
                this._Size = value;
                this.UpdateParagraphSizes();
                this.UpdateParagraphOffsets();
            }
        }

        public double Width
        {
            get => this.Size.Width;
            // Setting Width or Height builds a new Size, so each assignment goes through the
            // private setter and triggers a full relayout.
            set => this.Size = new Size(value, this.Size.Height);
        }

        public double Height
        {
            get => this.Size.Height;
            set => this.Size = new Size(this.Size.Width, value);
        }

        public DxParagraphCollection Paragraphs { get; } = new DxParagraphCollection();
            

        IEnumerable<IDxRenderParagraph> IDxTextStore.Paragraphs => this.Paragraphs;

        /// <summary>
        /// The end position is the last paragraph's index paired with that paragraph's text length,
        /// for example (2, 7) for three paragraphs whose last one holds 7 characters.
        /// </summary>
        public TextPosition End => (this.Paragraphs.Count - 1, this.LastParagraph.TextLength);

        private void UpdateParagraphSizes()
        {
            foreach (DxParagraph par in this.Paragraphs)
                DxRichTextGraphics.UpdateParagraphSize(par, (float)this.Width);
        }

        public DxParagraph this[int index] => this.Paragraphs[index];
        
        public static DxTextStorage Blank(LineHeightOptions lineHeightOption)
        {
            // Builds a store with one empty paragraph, width 500 and no owner.
            return DxTextStorage.Get(new AxAttributedString(new[] { new AxParagraph("") }), 500, null, lineHeightOption);
        }

        /// <summary>
        /// Width is set before Height in the initializer, and each assignment runs the size setter
        /// on an empty list. The offsets are stacked once, after all paragraphs have been added.
        /// </summary>
        public static DxTextStorage Get(AxAttributedString attrString, double width, PackageObject owner, LineHeightOptions lineHeightOption, double height = float.MaxValue)
        {
            DxTextStorage storage = new DxTextStorage
            {
                Width = width,
                Height = height,
                LineHeightOption = lineHeightOption
            };

            // The input is cloned before trailing newlines are stripped, so the caller's string is
            // left unchanged.
            AxAttributedString trimmed = attrString.Clone();
            trimmed.RemoveTrailingNewlines();

            foreach (AxParagraph axPar in trimmed.Paragraphs)
            {
                DxParagraph par = new DxParagraph(storage);
                par.SetAxParagraph(axPar, new Quaratia.Platform.Drawing.Size());
                storage.Paragraphs.Add(par);
            }

            storage.UpdateParagraphOffsets();

            return storage;
        }

        /// <summary>
        /// Disposes each paragraph in [index, index + count) before removing it from the list.
        /// Offsets are then restacked from index, because every later paragraph moves up by the
        /// removed heights.
        /// </summary>
        public void RemoveParagraphs(int index, int count)
        {
            for (int i = 0; i < count; i++)
            {
                DxParagraph par = this.Paragraphs[i + index];
                par.GetAxParagraph(null, false, null, false);
                par.Dispose();
            }
                

            this.Paragraphs.RemoveRange(index, count);
            this.UpdateParagraphOffsets(index);
        }

        /// <summary>
        /// A null existingData inserts a blank paragraph. Only paragraphs from index onward are
        /// restacked, because those above keep their positions.
        /// </summary>
        public void InsertParagraph(int index, AxParagraph? existingData, Quaratia.Platform.Drawing.Size size = default(Quaratia.Platform.Drawing.Size))
        {
            DxParagraph par = new DxParagraph(this);
            if(existingData != null)
                par.SetAxParagraph((AxParagraph)existingData, size);
            this.Paragraphs.Insert(index, par);

            this.UpdateParagraphOffsets(index);
        }

        /// <summary>
        /// Builds all new paragraphs first and inserts them in one call, so offsets are restacked
        /// only once.
        /// </summary>
        public void InsertParagraphs(int index, IEnumerable<AxParagraph> pars)
        {
            List<DxParagraph> dxPars = new List<DxParagraph>();
            foreach(AxParagraph axPar in pars)
            {
                DxParagraph newPar = new DxParagraph(this);
                newPar.SetAxParagraph(axPar, new Quaratia.Platform.Drawing.Size());
                dxPars.Add(newPar);
            }

            this.Paragraphs.InsertRange(index, dxPars);

            this.UpdateParagraphOffsets(index);
        }

        public int IndexOf(DxParagraph par) => this.Paragraphs.IndexOf(par);

        /// <summary>
        ///     This will update the y offsets of all paragraphs, based on their layout positions.
        /// </summary>
        public void UpdateParagraphOffsets(int startParIndex = 0)
        {
            double offsetY = 0;

            if (startParIndex > 0)
            {
                DxParagraph prevPar = this.Paragraphs[startParIndex - 1];
                offsetY = prevPar.ComputedOffsetY + prevPar.ComputedSize.Height;
            }
  
            for (int i = startParIndex; i < this.Paragraphs.Count; i++)
            {
                DxParagraph par = this.Paragraphs[i];
                par.ComputedOffsetY = (float)offsetY;
                offsetY += par.ComputedSize.Height;
            }
        }

        /// <summary>
        ///     Gets the format of the text (the common format, of all ranges specified)
        /// </summary>
        public DxTextMaskedFormat GetFormatOverRanges(IEnumerable<(int ParIndex, IntRange Range)> ranges)
        {
            DxTextFormat format = null;
            DxTextProps mask = DxTextProps.All;
            foreach ((int parIndex, IntRange range) in ranges)
            {
                DxParagraph par = this[parIndex];

                IntRange modRange = range;
                // A zero-length range, such as a caret, takes the format of the character before
                // it: (5, 0) becomes (4, 0). At the start of a paragraph, (0, 0) stays (0, 0).
                if (modRange.Length == 0)
                    modRange = (Math.Max(modRange.Start - 1, 0), 0);
                
                (format, mask) = DxTextStorage.CombineFormats(
                    par.GetPropertyRanges(modRange)
                        .Select(x =>
                        {
                            DxTextFormat y = x.Item2;
                            // The paragraph's list info is copied onto each format, so paragraphs
                            // whose list info differs clear the ListInfo bit.
                            y.ListInfo = par.ListInfo;
                            return y;
                        }), format, mask);

                if (DxTextPropFunctions.None(mask))
                    return (format, DxTextProps.None);
            }

            return (format, mask);
        }

        /// <summary>
        ///     Combine to format/mask. Values conflicting will be unmasked, indicating that there is not a consistent
        ///     value that is represented across all the formats.
        /// </summary>
        public static (DxTextFormat? Format, DxTextProps) CombineFormats(IEnumerable<DxTextFormat> formats, DxTextFormat? startFormat = null, DxTextProps startMask = DxTextProps.All)
        {
            DxTextProps mask = startMask;
            DxTextFormat? combinedFormat = startFormat;
            bool isFormatNull = startFormat == null;

            foreach (DxTextFormat newFormat in formats)
            {
                if (isFormatNull)
                {
                    combinedFormat = newFormat;
                    isFormatNull = false;
                    continue;
                }

                if (DxTextPropFunctions.FontFamilyName(mask) && newFormat.FontFamilyName != combinedFormat.FontFamilyName)
                    mask = DxTextPropFunctions.RemoveFontFamilyName(mask);

                // Floating-point properties are compared within a tolerance rather than exactly,
                // so rounding noise does not clear their bits.
                if (DxTextPropFunctions.FontSize(mask) && !MathLib.MathAdditions.DeltaEquals(newFormat.FontSize, combinedFormat.FontSize))
                    mask = DxTextPropFunctions.RemoveFontSize(mask);

                if (DxTextPropFunctions.FontWeight(mask) && newFormat.FontWeight != combinedFormat.FontWeight)
                    mask = DxTextPropFunctions.RemoveFontWeight(mask);

                if (DxTextPropFunctions.FontStretch(mask) && newFormat.FontStretch != combinedFormat.FontStretch)
                    mask = DxTextPropFunctions.RemoveFontStretch(mask);

                if (DxTextPropFunctions.FontStyle(mask) && newFormat.FontStyle != combinedFormat.FontStyle)
                    mask = DxTextPropFunctions.RemoveFontStyle(mask);

                if (DxTextPropFunctions.Color(mask) && newFormat.Color != combinedFormat.Color)
                    mask = DxTextPropFunctions.RemoveColor(mask);

                if (DxTextPropFunctions.Hyperlink(mask) && newFormat.Hyperlink != combinedFormat.Hyperlink)
                    mask = DxTextPropFunctions.RemoveHyperlink(mask);

                if (DxTextPropFunctions.HasUnderline(mask) && newFormat.HasUnderline != combinedFormat.HasUnderline)
                    mask = DxTextPropFunctions.RemoveHasUnderline(mask);

                if (DxTextPropFunctions.HasStrikethrough(mask) && newFormat.HasStrikethrough != combinedFormat.HasStrikethrough)
                    mask = DxTextPropFunctions.RemoveHasStrikethrough(mask);

                if (DxTextPropFunctions.CharacterSpacing(mask) && !MathLib.MathAdditions.DeltaEquals(newFormat.CharacterSpacing, combinedFormat.CharacterSpacing, 0.00001))
                    mask = DxTextPropFunctions.RemoveCharacterSpacing(mask);

                if (DxTextPropFunctions.TextBaseline(mask) && newFormat.TextBaseline != combinedFormat.TextBaseline)
                    mask = DxTextPropFunctions.RemoveTextBaseline(mask);

                if (DxTextPropFunctions.LineSpacing(mask) && !MathLib.MathAdditions.DeltaEquals(newFormat.LineSpacing, combinedFormat.LineSpacing, 0.00001))
                    mask = DxTextPropFunctions.RemoveLineSpacing(mask);

                if (DxTextPropFunctions.HorizontalAlignment(mask) && newFormat.HorizontalAlignment != combinedFormat.HorizontalAlignment)
                    mask = DxTextPropFunctions.RemoveHorizontalAlignment(mask);

                if (DxTextPropFunctions.ListInfo(mask) && newFormat.ListInfo != combinedFormat.ListInfo)
                    mask = DxTextPropFunctions.RemoveListInfo(mask);

                // Once every bit is cleared, later formats cannot change the result, so the loop
                // returns at once.
                if (DxTextPropFunctions.None(mask))
                    return (combinedFormat, DxTextProps.None);
            }

            return (combinedFormat, mask);
        }

        /// <summary>
        /// With ranges, only those paragraphs change. Without ranges, the format is applied to the
        /// whole store. Either way, every offset is restacked from the top at the end, because any
        /// changed height moves everything below it.
        /// </summary>
        public void ApplyFormat(DxTextMaskedFormat maskedFormat, IEnumerable<(int ParIndex, IntRange Range)>? ranges = null)
        {
            if (ranges != null)
            {
                foreach ((int parIndex, IntRange range) in ranges)
                {
                    DxParagraph par = this.Paragraphs[parIndex];

                    // Each range is split into subranges that share a single run of properties
                    // before the masked format is set on each one.
                    foreach (IntRange subRange in par.GetUniqueRanges(range))
                        par.SetProps(maskedFormat, subRange.ToTextRange());
                    
                    DxRichTextGraphics.UpdateParagraphSize(par, (float)this.Width);
                }
            }
            else
            {
                foreach (DxParagraph par in this.Paragraphs)
                {
                    if (par.TextLength == 0)
                    {
                        // An empty paragraph has no runs to split, so the format is set on the
                        // empty range (0, 0). Its format still changes and later typed text picks
                        // it up.
                        par.SetProps(maskedFormat, new TextRange(0, 0));
                    }
                    else
                    {
                        foreach (IntRange subRange in par.GetUniqueRanges())
                            par.SetProps(maskedFormat, subRange.ToTextRange());
                    }

                    DxRichTextGraphics.UpdateParagraphSize(par, (float)this.Width);
                }
            }
            
            this.UpdateParagraphOffsets();
        }

        /// <summary>
        /// The paragraph must be in the list; otherwise IndexOf gives -1 and the lookup of the
        /// previous paragraph goes out of range.
        /// </summary>
        public void UpdateParagraphOffsets(DxParagraph par) => this.UpdateParagraphOffsets(this.Paragraphs.IndexOf(par));

        public void RecreateLayoutsIfNeeded()
        {
            foreach (DxParagraph par in this.Paragraphs)
                par.RecreateLayoutIfNeeded();
        }

        public const int BIG_VAL = 1048576;

        /// <summary>
        /// Owns the paragraphs it holds. Replacing a paragraph by index, clearing with the default
        /// argument and removing a range all dispose the paragraphs that are dropped.
        /// </summary>
        public class DxParagraphCollection : IEnumerable<DxParagraph>
        {
            private readonly List<DxParagraph> _Values = new List<DxParagraph>();

            public DxParagraph this[int index]
            {
                get => this._Values[index];
                set
                {
                    this._Values[index]?.Dispose();
                    this._Values[index] = value;
                }
            }
            
            public int Count => this._Values.Count;

            /// <summary>
            /// Passing false only empties the list, leaving the paragraphs undisposed for the
            /// caller.
            /// </summary>
            public void Clear(bool disposeCollection = true)
            {
                if(disposeCollection) this._Values.DisposeAll();

                this._Values.Clear();
            }
            public void Add(DxParagraph par) => this._Values.Add(par);

            public void AddRange(IEnumerable<DxParagraph> pars) => this._Values.AddRange(pars);

            public IEnumerator<DxParagraph> GetEnumerator() => this._Values.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

            internal void Insert(int index, DxParagraph newPar) => this._Values.Insert(index, newPar);

            internal void InsertRange(int index, List<DxParagraph> newDxPars) => this._Values.InsertRange(index, newDxPars);

            internal void RemoveRange(int index, int count)
            {
                for (int i = 0; i < count; i++)
                    this._Values[index + i].Dispose();

                this._Values.RemoveRange(index, count);
            }
        }

        public void Dispose()
        {
            // Clear is called with its default, so every paragraph is disposed along with the
            // list.
            this.Paragraphs.Clear();
        }
    }
}
