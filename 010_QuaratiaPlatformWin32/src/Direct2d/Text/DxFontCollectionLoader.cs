/*
 * Serves DirectWrite as a custom font collection loader by reading an int index from the
 * collection key and enumerating the font file names registered under that index.
 */
using SharpDX;
using SharpDX.DirectWrite;

namespace Quaratia.Platform.Win32.Direct2d.Text
{
    public class DxFontCollectionLoader : CallbackBase, FontCollectionLoader
    {
        public unsafe FontFileEnumerator CreateEnumeratorFromKey(Factory factory, DataPointer collectionKey)
        {
            var index = *((int*)collectionKey.Pointer);
            return new DxFontFileEnumerator(factory, Dx.DWrite.KeyToFilenames[index]);
        }
    }
}
