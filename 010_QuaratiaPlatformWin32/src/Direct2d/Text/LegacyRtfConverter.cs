/*
 * Turns RTF into paragraphs of styled runs by loading it into a hidden Windows Forms RichTextBox
 * that is kept across calls. It then asks the box for each character's format with
 * EM_GETCHARFORMAT. The plain text is split on newlines, and the text is walked one character at a
 * time. A new run starts whenever the font name, size, bold, italic, underline or color differs
 * from the open run. Each paragraph takes the alignment that the box reports at the point where
 * the paragraph ends. Font names are stored in a shared table so that equal names reuse one
 * string.
 */
using Quaratia.Linq.Collections;
using Quaratia.Core.Utils;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Win32Wrapper;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using AlignType = Quaratia.Platform.RichTextServices.AlignType;
using Rectangle = System.Drawing.Rectangle;

namespace Quaratia.Platform.Win32.Direct2d.Text 
{
    public static class LegacyRtfConverter
    {
        /// <summary>
        /// The box, its window handle and the font-name table are created together on the first
        /// call and reused by every later call.
        /// </summary>
        private static RichTextBox CONVERTER;
        private static IntPtr hWndCON;
        private const int FORMAT_MASK = unchecked((int)0b11100000_00000000_00000000_00000111);

        private static TypedHashtable<string, string> _InterrnedFontNames;

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern uint SendMessage(IntPtr hWnd, int Msg, int wParam, ref CHARFORMAT2 lParam);

        /// <summary>
        /// The table lookup returns null for a name it has not seen. In that case the name is
        /// stored and returned, so later runs with the same face share that string.
        /// </summary>
        private static string GetInterrnedFontName(string name)
        {
            string found = _InterrnedFontNames[name];
            if (found == null)
            {
                return _InterrnedFontNames[name] = name;
            }
            else
            {
                return found;
            }
        }

        /// <summary>
        ///	Converts an rtf.
        /// </summary>
        /// <param name="rtf">A rtf representation</param>
        /// <param name="dpi">Dots per inch of the current system.</param>
        public static AxAttributedString Convert(string rtf, double dpi)
        {
            if (CONVERTER == null)
            {
                CONVERTER = new RichTextBox();
                hWndCON = CONVERTER.Handle;
                _InterrnedFontNames = new TypedHashtable<string, string>();
            }

            // The text is read after conversion to soft returns and split on '\n', so split[j] is
            // paragraph j without its newline.
            CONVERTER.Rtf = rtf;
            string converterText = CONVERTER.Text.ToSoftReturns();
            string[] split = converterText.Split('\n');

            if (converterText.Length == 0)
                return AxAttributedString.FromText("");

            CHARFORMAT2 cf = new CHARFORMAT2()
            {
                cbSize = (short)Marshal.SizeOf(typeof(CHARFORMAT2)),
                dwMask = FORMAT_MASK
            };

            List<AxRun> runs = new List<AxRun>();
            List<AxParagraph> pars = new List<AxParagraph>();

            int i = 0;		// Index of converterText
            int j = 0;		// Index of par
            int runStart = 0;
            int indexInPar = 0;

            AxRun createdRun = null;
            string txt;

            for (; i < converterText.Length; i++)
            {
                // Selecting one character makes EM_GETCHARFORMAT with SCF_SELECTION report that
                // character's format into cf.
                CONVERTER.Select(i, 1);
                SendMessage(hWndCON, (int)WM.EM_GETCHARFORMAT, (int)SCF.SCF_SELECTION, ref cf);

                // This indicates we are on the first run
                if (createdRun == null)
                {
                    // The first run of each paragraph starts with a bullet prefix when the box
                    // reports a bullet at this character.
                    createdRun = new AxRun(CONVERTER.SelectionBullet ? "• " : "");
                    SetRunPropertiesFromCharFormat(createdRun, cf, dpi);
                }
                else if (!DoHaveSameProperties(createdRun, cf, dpi))
                {
                    // The text from runStart up to, but not including, the current character
                    // closes the old run. The new run takes the current character's format.
                    txt = split[j].Substring(runStart, indexInPar - runStart);
                    createdRun.Text += txt;
                    runStart = indexInPar;

                    runs.Add(createdRun);
                    createdRun = new AxRun("");
                    SetRunPropertiesFromCharFormat(createdRun, cf, dpi);
                }

                // Determine if at the end of the paragraph. a \n or the last character
                if (indexInPar >= split[j].Length - 1)
                {
                    bool isEmptyParagraph = split[j].Length <= 0;	// indicates there is no text at all in the paragraph (but with possibly a bullet)

                    // If the paragraph isn't completely empty, add the rest of the paragraph's text to the current run
                    if (!isEmptyParagraph)
                    {
                        txt = split[j].Substring(runStart, indexInPar - runStart + 1);
                        createdRun.Text += txt;
                    }

                    // Create a new paragraph. We are finished with this one.
                    runs.Add(createdRun);
                    pars.Add(new AxParagraph(
                                runs,
                                W32PlatformConverter.ToAxStringAlignment(CONVERTER.SelectionAlignment)
                    ));

                    runs.Clear();
                    createdRun = null;

                    // Go on to the next paragraph!
                    j++;
                    runStart = 0;
                    indexInPar = 0;

                    // We should move past the newline, unless the paragraph had 0 length
                    if (!isEmptyParagraph)
                        i++;
                }
                else
                {
                    indexInPar++;
                }
            }

            // A trailing newline leaves an empty last paragraph that the loop never visits. Its
            // format and bullet are read from a caret placed at the end of the text.
            if (split[split.Length - 1].Length == 0)
            {
                // The last paragraph is empty

                CONVERTER.Select(converterText.Length, 0);
                SendMessage(hWndCON, (int)WM.EM_GETCHARFORMAT, (int)SCF.SCF_SELECTION, ref cf);

                AxRun newRun = new AxRun(CONVERTER.SelectionBullet ? "• " : "");
                SetRunPropertiesFromCharFormat(newRun, cf, dpi);
                runs.Add(newRun);
                pars.Add(new AxParagraph(
                            runs,
                            W32PlatformConverter.ToAxStringAlignment(CONVERTER.SelectionAlignment)
                ));
                runs.Clear();
            }

            AxAttributedString ret = new AxAttributedString(pars);
            ret.AddNewlines(false);
            return ret;
        }

        private static bool IsBold(this CHARFORMAT2 cf) => (cf.dwEffects & 1) > 0;
        private static bool IsItalic(this CHARFORMAT2 cf) => (cf.dwEffects & 2) > 0;
        private static bool IsUnderlined(this CHARFORMAT2 cf) => (cf.dwEffects & 4) > 0;
        private static AxColor GetColor(this CHARFORMAT2 cf)
        {
            // A COLORREF keeps red in its lowest byte, then green and then blue, so bytes[0..2]
            // are passed in that order.
            byte[] bytes = BitConverter.GetBytes(cf.crTextColor);
            return AxColor.FromArgb(bytes[0], bytes[1], bytes[2]);
        }
        /// <summary>
        /// A point is 20 twips, so a yHeight of 240 twips is 12 points.
        /// </summary>
        public static double TwipsToPoints(double twips) => twips / 20;

        private static bool DoHaveSameProperties(AxRun run, CHARFORMAT2 cf, double dpi)
        {
            FontProps typeface = run.Typeface;

            // Size is compared as a DPI-independent size within a tolerance, matching how
            // SetRunPropertiesFromCharFormat stores it.
            return (typeface.Family == cf.szFaceName &&
                MathLib.MathAdditions.DeltaEquals(run.Size, AxFont.SizeIndependent(TwipsToPoints(cf.yHeight), dpi)) &&
                typeface.Bold == cf.IsBold() &&
                typeface.Italic == cf.IsItalic() &&
                run.Underline == cf.IsUnderlined() &&
                run.Color == cf.GetColor()
            );
        }

        private static void SetRunPropertiesFromCharFormat(AxRun run, CHARFORMAT2 cf, double dpi)
        {
            run.Family = GetInterrnedFontName(cf.szFaceName);
            run.Size = AxFont.SizeIndependent(LegacyRtfConverter.TwipsToPoints(cf.yHeight), dpi);
            run.Underline = cf.IsUnderlined();
            run.Color = cf.GetColor();
            run.LegacyInferTypeface(cf.IsBold(), cf.IsItalic());
        }
    }
}
