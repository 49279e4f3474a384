/*
 * Provides Direct2D and DirectWrite drawing services: image resizing, resampling, cropping,
 * rotating and clipping, font lookup, swap chains for windows, and a scroll adapter for an editor
 * control. Each image operation has the same shape: CreateImageWithGraphics makes a blank DxImage
 * with its graphics, the graphics draws the source into it inside a using block, and the new image
 * is returned after the graphics is disposed. DxDWriteContainer keeps one DirectWrite factory with
 * a registered font loader, the system font collection and a lookup of collections built from font
 * files; its font queries try those collections by family name. DxDXGIHwndContainer builds a swap
 * chain for a window and, when transparency is wanted, attaches it through DirectComposition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quaratia.Linq;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.Drawing.Text;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.Drawing.Controls;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Win32.Direct2d.Text;
using Quaratia.Platform.Win32.WinApi;
using AxSize = Quaratia.Platform.Drawing.Size;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxDrawingServices : IDrawingServices
    {
        /// <summary>
        /// Sizes are floored before the check, so a request of 99.7 x 0.4 becomes 99 x 0 and
        /// returns null instead of an image. The graphics must be a DxGraphics, because the cast
        /// inside the block throws otherwise.
        /// </summary>
        public IImage ResizeImage(IImage image, AxSize size, bool optimizeFormat = true)
        {
            size = size.Floor();
            if (size.Width <= 0 || size.Height <= 0)
            {
                return null;
            }
            IGraphics graphics;
            var resized = CreateImageWithGraphics(size, LineHeightOptions.WysiwygLineSpacing, out graphics);
            using ((IDisposable)graphics)
            {
                ((DxGraphics)graphics).DrawResizedImage(image, size);
            }
            return resized;
        }

        private bool isFirst = true;


        public static bool UseWPF;

        /// <summary>
        /// The canvas keeps the source image's size, not the requested one, and the scale factor is
        /// source over the floored target. For example, a 200x100 image resampled to 50x50 gets a
        /// scale of 4 by 2 before DrawResizedImage runs.
        /// </summary>
        public IImage ResampleImage(IImage image, AxSize size)
        {
            size = size.Floor();
            if (size.Width <= 0 || size.Height <= 0)
            {
                return null;
            }
            IGraphics graphics;
            var resampled = CreateImageWithGraphics(image.Size, LineHeightOptions.WysiwygLineSpacing, out graphics);
            using ((IDisposable)graphics)
            {
                graphics.ScaleTransform(image.Width / size.Width, image.Height / size.Height);
                ((DxGraphics)graphics).DrawResizedImage(image, size);
            }
            return resampled;
        }

        /// <summary>
        /// The withHack and forEditor arguments are not read. The DxImage is built with a null
        /// device context, and the caller receives both the image and its graphics; every caller in
        /// this class disposes the graphics before returning the image.
        /// </summary>
        public IImage CreateImageWithGraphics(AxSize size, LineHeightOptions lineHeight, out IGraphics graphics, bool withHack = false,  bool forEditor = true)
        {
            var dlg = new DxImage(size, (SharpDX.Direct2D1.DeviceContext)null);
            graphics = dlg.GetGraphics(lineHeight);
            return dlg;
        }

        /// <summary>
        /// The forEditor argument is not read; saveStream goes to the DxImage constructor
        /// unchanged.
        /// </summary>
        public IImage ImageFromStream(Stream stream, bool saveStream = false,bool forEditor = true)
        {
           
            return new DxImage(stream, saveStream);
        }

        /// <summary>
        /// The image must be a DxImage, or the cast throws InvalidCastException; translation,
        /// withHack and forEditor are not read.
        /// </summary>
        public IGraphics GraphicsFromImage(IImage image, LineHeightOptions lineHeight, Point translation = default(Point), bool withHack = false, bool forEditor = true)
        {

            return ((DxImage)image).GetGraphics(lineHeight);
            
        }

        /// <summary>
        /// Returns an SvgGraphics that is not bound to any image, using only the line-height
        /// setting.
        /// </summary>
        public IGraphics GetPlatformGraphics(LineHeightOptions lineHeight)
        {
            return new SvgGraphics(lineHeight);
        }

        public void ClearCache()
        {

        }

        /// <summary>
        /// The extension test is case-insensitive through ToLower. An SVG file is copied into
        /// memory and rewound to position 0, so the converter reads from the start. It is then
        /// rendered to a pixel buffer at the requested size and loaded as an image. Any other file
        /// goes to the Windows thumbnail provider, with the size truncated to whole pixels.
        /// </summary>
        public IImage GetThumbnail(string filename, AxSize size)
        {
            if (IO.GetFiles.Extension(filename).ToLower() == ".svg")
            {
                var memStream = new MemoryStream();
                using (var fs = File.OpenRead(filename))
                    fs.CopyTo(memStream);
                memStream.Seek(0,SeekOrigin.Begin);
                var s = AxPlatform.Services.ConvertImage(memStream, AxImageFormat.Svg, size, AxImageFormat.PixelBuffer);
                return AxPlatform.DrawingServices.ImageFromStream(s);
            }
            return WindowsThumbnailProvider.GetThumbnail(filename, (int)size.Width, (int)size.Height, ThumbnailOptions.None);
        }

        /// <summary>
        /// The output size comes from the floored crop rect. For example, a rect of 40.9 x 20.2
        /// yields a 40x20 image, and a rect under one pixel in either dimension returns null. The
        /// display image of the reference is the source that gets drawn.
        /// </summary>
        public IImage CropImage(HashedImageRef image, Rect rect)
        {
            AxSize newSize = rect.Size.Floor();
            if (newSize.Width <= 0 || newSize.Height <= 0)
            {
                return null;
            }

            IGraphics graphics;
            var dlg = CreateImageWithGraphics(newSize, LineHeightOptions.WysiwygLineSpacing, out graphics);
            using ((IDisposable)graphics)
            {
                ((DxGraphics)graphics).DrawCroppedImage(image.DisplayImage, rect);
            }
            return dlg;
        }

        /// <summary>
        /// The canvas is sized to the bounding rect of the source rect turned by the rotation, so
        /// it can be larger than the source. Only the source size is checked for emptiness.
        /// </summary>
        public IImage RotateImage(HashedImageRef image, double rotation)
        {
            AxSize exSize = image.Size.Floor();
            if (exSize.Width <= 0 || exSize.Height <= 0)
            {
                return null;
            }

            Rect rect = RotatableRect.GetIrect(new Rect(Quaratia.Platform.Drawing.Point.EMPTY, exSize),
                                                    rotation).BoundingRect;


            IGraphics graphics;
            var dlg = CreateImageWithGraphics(rect.Size, LineHeightOptions.WysiwygLineSpacing, out graphics);
            using ((IDisposable)graphics)
            {
                ((DxGraphics)graphics).DrawRotatedImage(image.DisplayImage, rotation);
            }
            return dlg;
        }

        /// <summary>
        /// Builds a copy of the image that leaves out excludeRect by copying the four regions
        /// around it onto a canvas of the source size. An empty floored rect returns the input
        /// instance itself, not a copy. A rect matching the image in both dimensions leaves the new
        /// canvas undrawn.
        /// </summary>
        public IImage GetClippedImage(IImage image, Rect excludeRect)
        {
            var imageSize = image.Size.Floor();
            var cropRect = excludeRect.Floor();
            AxSize newSize = cropRect.Size;
            if (newSize.Width <= 0 || newSize.Height <= 0)
            {
                return image;
            }
            IGraphics gfx;
            var dlg = CreateImageWithGraphics(imageSize, LineHeightOptions.WysiwygLineSpacing, out gfx);
            using ((IDisposable)gfx)
            {
                if (imageSize.Width > 0 && imageSize.Height > 0) // additional guard against empty images
                {
                    if (newSize.Height != image.Height || newSize.Width != image.Width)
                    {
                        var dgfx = (DxGraphics)gfx;
                        // The variable names don't match the shapes. "top" is the full-height
                        // strip left of the hole and "middle" lies above it. For an image of
                        // 100x80 and a hole of (20,10,30,40), the strips are left (0,0,20,80),
                        // above (20,0,30,10), right (50,0,50,80) and below (20,50,30,30).
                        var top = new Rect(0, 0, cropRect.Left, image.Height);
                        var middle = new Rect(cropRect.Left, 0, cropRect.Width, cropRect.Top);
                        var right = new Rect(cropRect.Right, 0, image.Width - cropRect.Right, image.Height);
                        var bottom = new Rect(cropRect.Left, cropRect.Bottom, cropRect.Width, image.Height - cropRect.Bottom);
                        // The whole canvas is filled with a transparent brush before the strips
                        // are copied over it.
                        dgfx.FillRect(AxColor.Transparent.ToAxBrush(), 0d, 0d, imageSize.Width, imageSize.Height);
                        ClipHelper(dgfx, image, top);
                        ClipHelper(dgfx, image, middle);
                        ClipHelper(dgfx, image, right);
                        ClipHelper(dgfx, image, bottom);
                    }
                }
            }
            
            return dlg;
        }

        /// <summary>
        /// Copies one region to the same place on the canvas, since source and destination rects
        /// are equal. A region with zero or negative width or height is skipped; for example, the
        /// left strip has width 0 when the hole touches the image's left edge.
        /// </summary>
        static void ClipHelper(DxGraphics dgfx, IImage image,
                               Rect sectionRect)
        {
            if (sectionRect.Width <= 0 || sectionRect.Height <= 0) return;
            dgfx.DrawCroppedImage(image, sectionRect, sectionRect);
        }
    }

    /// <summary>
    /// Factory is set by its property initializer, which runs before the constructor body, so Init
    /// can already use it.
    /// </summary>
    public class DxDWriteContainer
    {
        public DxDWriteContainer()
        {
            Init();
        }
        public DxFontCollectionLoader FontLoader
        {
            get;
            private set;
        }

        public SharpDX.DirectWrite.Factory1 Factory { get; } = new SharpDX.DirectWrite.Factory1(SharpDX.DirectWrite.FactoryType.Shared);
        
        public SharpDX.DirectWrite.FontCollection SystemFontCollection
        {
            get;
            private set;
        }
        /// <summary>
        /// Each key maps a family name to that family's index in its collection. The key
        /// dictionaries compare by reference, so lookups by family name walk every pair instead of
        /// hashing.
        /// </summary>
        private readonly Dictionary<Dictionary<string, int>, SharpDX.DirectWrite.FontCollection> _PrivateFontLookup = new Dictionary<Dictionary<string, int>, SharpDX.DirectWrite.FontCollection>();
        /// <summary>
        /// Each LoadFonts call takes the next key, starting at 1. The matching KeyToFilenames entry
        /// is removed once the collection is built, so it holds a file list only while a collection
        /// is being created.
        /// </summary>
        public int _CurrentKey = 1;
        public  Dictionary<int, string[]> KeyToFilenames = new Dictionary<int, string[]>();
        /// <summary>
        /// Holds the system family names gathered in Init; GetFamilies uses it to decide whether
        /// the system collection is queried for a name.
        /// </summary>
        private readonly HashSet<string> _SystemFamilies = new HashSet<string>();

        /// <summary>
        /// The loader is registered before any custom collection can be created with it. The system
        /// collection is taken without checking for updates. GetFontFamilies runs with its default
        /// argument, so only system names are stored.
        /// </summary>
        public void Init()
        {
            FontLoader = new DxFontCollectionLoader();
            Factory.RegisterFontCollectionLoader(FontLoader);
            SystemFontCollection = Factory.GetSystemFontCollection(false);
            GetFontFamilies().ForEach((family) => _SystemFamilies.Add(family));
        }

        /// <summary>
        /// The local key's address is passed as a 4-byte collection key, so it is only valid during
        /// the FontCollection constructor call. Two families with the same name in one batch make
        /// the dictionary Add throw ArgumentException, which leaves the collection out of the
        /// lookup and the key still in KeyToFilenames.
        /// </summary>
        public unsafe void LoadFonts(string[] fileNames)
        {
            
            int key = _CurrentKey++;
            KeyToFilenames[key] = fileNames;
            var loaded = new SharpDX.DirectWrite.FontCollection(Factory, FontLoader, new SharpDX.DataPointer((void*)&key, 4));
            var dict = new Dictionary<string,int>();
            AddFontFamiliesFromCollection(loaded, dict);
            _PrivateFontLookup.Add(dict, loaded);
            KeyToFilenames.Remove(key);
        }

        /// <summary>
        /// Each family is named in the current UI culture when that locale exists, otherwise by its
        /// first name at index 0. Families with no names are skipped, and the stored value is the
        /// family's index within the collection.
        /// </summary>
        private static void AddFontFamiliesFromCollection(SharpDX.DirectWrite.FontCollection collection, Dictionary<string, int> familyDict)
        {
            var current = System.Globalization.CultureInfo.CurrentUICulture.Name;
            for (int i = 0; i < collection.FontFamilyCount; i++)
            {
                using (var family = collection.GetFontFamily(i))
                {
                    var names = family.FamilyNames;
                    if (names.Count == 0)
                    {
                        continue;
                    }
                    int index;
                    if (!names.FindLocaleName(current, out index))
                        index = 0;
                    var name = names.GetString(index);
                    familyDict.Add(name, i);
                }
            }
        }

        /// <summary>
        /// Uses weight 400, stretch 5 and normal style as the defaults.
        /// </summary>
        public SharpDX.DirectWrite.FontCollection GetFontCollection(string family)
        {
             return GetFontCollection(family, 400, 5, AxFontStyle.Normal);
        }

        /// <summary>
        /// A packaged collection is returned only when its first matching face fits weight, stretch
        /// and style exactly (score 3). The "Quaratia handwriting" family is returned on any fit.
        /// Every other case falls back to the system collection, even when the family name is found
        /// in a batch.
        /// </summary>
        public SharpDX.DirectWrite.FontCollection GetFontCollection(string family, int axWeight, int axStretch, AxFontStyle axStyle)
        {
            // The weight is adjusted before the cast to DirectWrite's weight type, which is why
            // the match score compares against the adjusted value.
            axWeight = FontProps.FixWeightForDuplicates(axWeight);
            foreach (var pair in _PrivateFontLookup)
            {
                int index;
                if (pair.Key.TryGetValue(family, out index))
                {
                    var weight = (SharpDX.DirectWrite.FontWeight) axWeight;
                    var stretch = (SharpDX.DirectWrite.FontStretch) axStretch;
                    var style = axStyle.ToDWriteFontStyle();
                    // The family and font are disposed here, but the collection returned is the
                    // instance held in the lookup, not a new object.
                    using (var dwriteFamily = pair.Value.GetFontFamily(index))
                    {
                        using (var font = dwriteFamily.GetFirstMatchingFont(weight, stretch, style))
                        {
                            if (family == "Quaratia handwriting" || GetFontMatchScore(font, weight, stretch, style) == 3)
                            {
                                return pair.Value;
                            }
                        }   
                    }
                }
            }
            return SystemFontCollection;
        }

        /// <summary>
        /// Gives one point per exact match of weight, stretch and style, from 0 to 3. For example,
        /// a bold upright face asked for as bold italic matches weight and stretch but not style,
        /// so it scores 2.
        /// </summary>
        private static int GetFontMatchScore(SharpDX.DirectWrite.Font font, SharpDX.DirectWrite.FontWeight weight, SharpDX.DirectWrite.FontStretch stretch, 
                                            SharpDX.DirectWrite.FontStyle style)
        {
            var score = 0;
            if (font.Weight == weight)
                score += 1;
            if (font.Stretch == stretch)
                score += 1;
            if (font.Style == style)
                score += 1;
            return score;
        }

        /// <summary>
        /// Names are produced lazily. Families from packaged collections come first when requested,
        /// then system families, each named in the current UI culture or by its first name. A name
        /// present in several collections is yielded more than once.
        /// </summary>
        public IEnumerable<string> GetFontFamilies(bool includePackagedFonts = false)
        {
            if (includePackagedFonts)
            {
                foreach (var privateFont in _PrivateFontLookup.Keys)
                {
                    foreach (var fname in privateFont.Keys)
                    {
                        yield return fname;    
                    }
                }
            }
            string locale = System.Globalization.CultureInfo.CurrentUICulture.Name;
            int count = SystemFontCollection.FontFamilyCount;
            for (int i = 0; i < count; ++i)
            {
                SharpDX.DirectWrite.LocalizedStrings family;
                using (var sfamily = SystemFontCollection.GetFontFamily(i))
                {
                    if (sfamily.FamilyNames.Count > 0)
                    {
                        family = sfamily.FamilyNames;
                        int index;
                        if (!family.FindLocaleName(locale, out index))
                            index = 0;

                        yield return family.GetString(index);
                    }
                }
            }
        }

        /// <summary>
        /// The system collection is tried first when the name is known there, then each packaged
        /// collection that contains the name. Each yielded FontFamily is a new object the caller
        /// disposes, as GetDWriteTypeface does.
        /// </summary>
        public IEnumerable<SharpDX.DirectWrite.FontFamily> GetFamilies(string name)
        {
            if (_SystemFamilies.Contains(name))
            {
                yield return GetFamilyFromCollection(SystemFontCollection, name); 
            }
            foreach (var pair in _PrivateFontLookup)
            {
                int index;
                if (pair.Key.TryGetValue(name, out index))
                {
                    yield return pair.Value.GetFontFamily(index);
                }
            }
        }

        /// <summary>
        /// A name that FindFamilyName does not locate falls back to the family at index 0, not
        /// null.
        /// </summary>
        private static SharpDX.DirectWrite.FontFamily GetFamilyFromCollection(SharpDX.DirectWrite.FontCollection collection, string name)
        {
            int index;
            if (!collection.FindFamilyName(name, out index))
                return collection.GetFontFamily(0);

            return collection.GetFontFamily(index);
        }

        /// <summary>
        /// Only files directly in the folder with the extension exactly ".ttf" or ".otf" are taken,
        /// so ".TTF" is skipped. They all go into one collection. An empty folder still calls
        /// LoadFonts with an empty array.
        /// </summary>
        public void CacheThemeFonts(string fontsDir)
        {
            var files = new List<string>();
            var dirInfo = new DirectoryInfo(fontsDir);
            var fileArr = dirInfo.GetFiles();
            foreach (var fileInfo in fileArr)
            {
                if (fileInfo.Extension == ".ttf" || fileInfo.Extension == ".otf")
                {
                    files.Add(fileInfo.FullName);
                }
            }
            LoadFonts(files.ToArray());
        }

        /// <summary>
        /// Weights outside 1 to 999 throw. When faceName is given, the first matching font with
        /// that face name in any candidate family is returned at once. Otherwise the first matching
        /// font of each family is scored, and the first perfect score ends the search. For example,
        /// with scores of 2 for the system family and 3 for a packaged one, the packaged font is
        /// returned. On equal scores the earlier family wins, and null comes back when no family is
        /// found or every score is 0.
        /// </summary>
        public SharpDX.DirectWrite.Font GetDWriteTypeface(string familyName, AxFontStyle style, int weight, int stretch, string faceName = null)
        {
            if (weight < 1 || weight > 999)
            {
                throw new Exception( $"Bad FontWeight:  {weight}");
            }
            else
            {
                weight = FontProps.FixWeightForDuplicates(weight);
            }
            SharpDX.DirectWrite.FontWeight dWeight = (SharpDX.DirectWrite.FontWeight) weight;
            SharpDX.DirectWrite.FontStretch dStretch = (SharpDX.DirectWrite.FontStretch) stretch;
            SharpDX.DirectWrite.FontStyle dStyle = style.ToDWriteFontStyle();
            SharpDX.DirectWrite.Font bestFit = null;
            int bestScore = 0;
            foreach (var family in GetFamilies(familyName))
            {
                // Each family is disposed when its block ends, even on an early return; the
                // returned Font is the caller's to dispose.
                using (family)
                {
                    if (family == null)
                        continue;
                    
                    if (faceName != null)
                    {
                        using (var fonts = family.GetMatchingFonts(dWeight, dStretch, dStyle))
                        {
                            for (var i = 0; i < fonts.FontCount; i++)
                            {
                                var font =  fonts.GetFont(i);
                                if (font.FaceNames.Name() == faceName)
                                {
                                    bestFit?.Dispose();
                                    return font;
                                }
                                font.Dispose();
                            }
                        }
                    }
                    var current = family.GetFirstMatchingFont(dWeight, dStretch, dStyle);
                    int curScore = GetFontMatchScore(current, dWeight, dStretch, dStyle);
                    if (curScore > bestScore)
                    {
                        bestFit?.Dispose();
                        bestFit = current;
                        bestScore = curScore;
                        if (bestScore == 3)
                            return bestFit;
                    }
                    else
                    {
                        current.Dispose();
                    }
                }
            }
            return bestFit;
        }
    }

    public class DxDXGIContainer
    {
        public SharpDX.DXGI.Factory2 Factory
        {
            get; private set;
        }

        public DxDXGIContainer()
        {
            // Force load of device
            var current = Dx.D3D.Device.FeatureLevel; 
            // Factory stays null below Windows 8.
            if (W32PlatformInformation.IS_WINDOWS8_OR_ABOVE)
            {
                Factory = new SharpDX.DXGI.Factory2();
            }
        }
    }

    /// <summary>
    /// Owns a swap chain for one window and, with transparency, the DirectComposition device,
    /// target and visual that present it.
    /// </summary>
    public class DxDXGIHwndContainer: IDisposable
    {

        public SharpDX.DXGI.SwapChain1 Chain
        {
            get; private set;
        }


        private SharpDX.DirectComposition.Device _Device;
        private SharpDX.DirectComposition.Target _Target;
        private SharpDX.DirectComposition.Visual _Visual;
        
        public void Init(IntPtr hwnd, Quaratia.Win32Wrapper.Drawing.Size size, bool supportTransparency)
        {
            // Without transparency on feature level 10.0 or 10.1, Init returns with Chain still
            // null. Resize and Dispose handle that through their null checks.
            var level = Dx.D3D.Device.FeatureLevel;
            if (!supportTransparency)
            {
                if (level == SharpDX.Direct3D.FeatureLevel.Level_10_0 || level == SharpDX.Direct3D.FeatureLevel.Level_10_1)
                {
                    return;
                }
            }

            // Two buffers with flip-sequential presentation in 8-bit BGRA. Alpha is premultiplied
            // only for the transparent case and is ignored otherwise.
            var cd = new SharpDX.DXGI.SwapChainDescription1()
            {
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = SharpDX.DXGI.Usage.RenderTargetOutput,
                BufferCount = 2,
                SwapEffect = SharpDX.DXGI.SwapEffect.FlipSequential,
                Scaling = SharpDX.DXGI.Scaling.Stretch,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                AlphaMode = supportTransparency ? SharpDX.DXGI.AlphaMode.Premultiplied : SharpDX.DXGI.AlphaMode.Ignore,
                Width = size.Width,
                Height = size.Height,
                Stereo = false
                
            };
            // A transparent chain is created for composition without a window and shown through
            // DirectComposition; an opaque chain is bound straight to the window.
            Chain = supportTransparency
                        ? new SharpDX.DXGI.SwapChain1(Dx.DXGI.Factory, Dx.D3D.Device, ref cd)
                        : new SharpDX.DXGI.SwapChain1(Dx.DXGI.Factory, Dx.D3D.Device, hwnd, ref cd);

            if (!supportTransparency)
                return;

            _Device = new SharpDX.DirectComposition.Device(Chain.GetDevice<SharpDX.DXGI.Device>());
            // The final argument asks for a topmost target. The visual is then given the chain as
            // content and made the root, and Commit applies the tree.
            _Target = SharpDX.DirectComposition.Target.FromHwnd(_Device, hwnd, true);
            _Visual = new SharpDX.DirectComposition.Visual(_Device);
            _Visual.Content = Chain;
            _Target.Root = _Visual;
            _Device.Commit();
        }


        /// <summary>
        /// Each field is set to null after disposal, so a second Dispose call does nothing.
        /// </summary>
        public void Dispose()
        {
            Chain?.Dispose();
            Chain = null;
            _Device?.Dispose();
            _Device = null;
            _Target?.Dispose();
            _Target = null;
            _Visual?.Dispose();
            _Visual = null;
        }

        /// <summary>
        /// The buffer count, format and flags are kept from the current chain, and a null chain
        /// makes this a no-op. DXGI requires references to the back buffers to be released before
        /// buffers are resized.
        /// </summary>
        public void Resize(int width, int height)
        {
            Chain?.ResizeBuffers(Chain.Description.BufferCount, width, height, Chain.Description1.Format, Chain.Description1.Flags);
        }
    }
    /// <summary>
    /// The constructor links a new DxHost and DxSubControl in both directions. The size and scroll
    /// properties forward to that host, and the scrollbar members act only when the native control
    /// is a DxSubControl.
    /// </summary>
    public class DxEditorScrollControlAdapter : DxNativeControlAdapter, WindowlessControls.IScrollControlAdapter
    {
        WindowlessControls.WindowlessControlHost
            WindowlessControls.IScrollControlAdapter.WindowlessControlHost
        {
            get { return NativeControl.Host; }
        }

        public DxHost WindowlessControlHost
        {
            get { return NativeControl.Host; }
        }

        public AxSize ContainerSize
        {
            get { return WindowlessControlHost.ContainerSize; }
        }

        public AxSize ScrollViewSize
        {
            get { return WindowlessControlHost.ScrollViewSize; }
        }

        public DxEditorScrollControlAdapter(bool withoutScrollbars = false)
        {
            Host = new DxHost();
            Host.Control = new DxSubControl {Host = Host, AllowScrollbars = !withoutScrollbars};
            NativeControl = Host.Control;
        }

        public AxSize ScrollFullSize
        {
            get { return WindowlessControlHost.ScrollFullSize; }
            set { WindowlessControlHost.ScrollFullSize = value; }
        }

        public Point ScrollLocation
        {
            get { return WindowlessControlHost.ScrollLocation; }
            set { WindowlessControlHost.ScrollLocation = value; }
        }

        /// <summary>
        /// Always reports false, and assignments are ignored.
        /// </summary>
        public bool ReserveSpaceForResizeArea
        {
            get { return false; }
            set { }
        }

        public bool AllowScrollbars
        {
            // Reports false when the native control is not a DxSubControl.
            get { return (NativeControl as DxSubControl)?.AllowScrollbars ?? false; }
            set
            {
                var ctrl = NativeControl as DxSubControl;
                if (ctrl != null)
                    ctrl.AllowScrollbars = value;
            }
        }

        public void HideScrollbars()
        {
            var ctrl = NativeControl as DxSubControl;
            ctrl?.HideScrollBars();
        }

        public void ShowScrollbars()
        {
            var ctrl = NativeControl as DxSubControl;
            ctrl?.ShowScrollBars();
        }
    }
}
