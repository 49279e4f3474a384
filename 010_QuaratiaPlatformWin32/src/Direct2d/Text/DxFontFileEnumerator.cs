/*
 * Steps DirectWrite through a list of font file paths, wrapping each path in a FontFile built with
 * the stored factory each time MoveNext advances.
 */
using System.Collections.Generic;
using SharpDX;
using SharpDX.DirectWrite;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    public class DxFontFileEnumerator : CallbackBase, FontFileEnumerator
    {
        public FontFile CurrentFontFile { get; set; }
        private Factory _Factory;
        private IEnumerator<string> _FontFileEnumerator;

        public DxFontFileEnumerator(Factory f, IEnumerable<string> fileNames)
        {
            _Factory = f;
            _FontFileEnumerator = fileNames.GetEnumerator();
        }

        public bool MoveNext()
        {
            var moveNext = _FontFileEnumerator.MoveNext();
            // Once past the end, CurrentFontFile becomes null, so it never keeps the last file.
            CurrentFontFile = moveNext ? new FontFile(_Factory, _FontFileEnumerator.Current) : null;
            return moveNext;
        }
    }
}
