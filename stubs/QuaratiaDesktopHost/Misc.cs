// Stand-in for the desktop application's helper classes (not in this repository) that the Windows
// platform (010) calls: file names, logging, localisation, grid data as CSV, clipboard saving, key
// helpers, brushes, pens, colours and images. Each does its work from its inputs; logging and
// localisation are the plain forms (text as given, errors to standard error).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.IO
{
    public static partial class GetFiles
    {
        private static readonly string[] IMAGE_EXTENSIONS = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".svg", ".tif", ".tiff" };

        public static string Extension(string fileName) => Path.GetExtension(fileName ?? "");
        public static string FileName(string path, bool withExtension) => withExtension ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        public static bool IsImage(string path) => IMAGE_EXTENSIONS.Contains(Extension(path).ToLowerInvariant());
        public static bool IsSvg(string path) => Extension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase);
    }

    public static partial class Logging
    {
        public static string LogPath { get; set; } = Path.Combine(Path.GetTempPath(), "Quaratia.log");

        public static void LogError(string message)
        {
            Console.Error.WriteLine(message);
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine); } catch (IOException) { }
        }
    }

    public static partial class StreamFunctions
    {
        public static void CopyTo(Stream source, Stream destination)
        {
            if (source.CanSeek) source.Position = 0;
            source.CopyTo(destination);
            if (destination.CanSeek) destination.Position = 0;
        }
    }
}

namespace Quaratia.International
{
    public static partial class Local
    {
        public static string GetString(string text) => text;
    }
}

namespace Quaratia.UI
{
    public static partial class Localizations
    {
        public const string TRAINING_LINK = "https://docs.product.example/training";
        public const string TUTORIALS_LINK = "https://docs.product.example/tutorials";
        public const string VIDEOS_LINK = "https://docs.product.example/videos";
        public const string FORUM_LINK = "https://forum.product.example";
        public const string SEARCH_LINK = "https://docs.product.example/search";
    }
}

namespace Quaratia.Diagnostics
{
    public static partial class IanDebug
    {
        public static bool TeamCityTest { get; set; }
    }

    public static partial class TeamCity
    {
        public static void QuitTesting(Exception ex, string message)
        {
            Console.Error.WriteLine(message);
            Environment.Exit(1);
        }
    }

}

namespace Quaratia.Utils
{
    public static partial class AxExtensions
    {
        public static void ReportException(Exception ex) => Quaratia.IO.Logging.LogError(ex.ToString());
    }
}

namespace Quaratia.GarbageCollection
{
    public static partial class AxGC
    {
        public static void FullGCBitmap(GCLevel level)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}

namespace Quaratia.Platform.Configuration
{
    public partial class Configurations
    {
        public static Configurations Active { get; set; } = new Configurations();
        public bool AllowTeamProjects { get; set; }
    }
}

namespace Quaratia.Platform
{
    public static partial class InterfaceSettings
    {
        public static string AppTemporaryPath { get; set; }
        public static string[] KEYS_TO_COPY { get; set; } = new string[0];
    }

    public partial class AxProcessHoldingFileException : IOException
    {
        public AxProcessHoldingFileException(IOException inner, List<string> processIds, string fileName, int ioErrorCode, int win32ErrorCode)
            : base(inner.Message, inner)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    public static partial class StringExtensionsForText
    {
        public static string ToHardReturns(this string text) => text?.Replace("\r\n", "\n").Replace("\n", "\r\n");
        public static string ToSoftReturns(this string text) => text?.Replace("\r\n", "\n").Replace('\r', '\n');
        public static string RemoveTabs(this string text) => text?.Replace("\t", "");
        public static string RemoveNewlines(this string text, string replacement) => text?.Replace("\r\n", replacement).Replace("\n", replacement).Replace("\r", replacement);
        public static string Or(this string text, string fallback) => string.IsNullOrEmpty(text) ? fallback : text;
        public static string ToLetter(this bool value) => value ? "T" : "F";
    }

    public static partial class SavingFunctions
    {
        /// <summary>Puts the attributed string on the data object as plain text.</summary>
        public static void SaveToData(AxAttributedString text, AxDataObject data)
        {
            var plain = string.Join("\n", text.Paragraphs.Select(p => p.GetTextStringBuilder().ToString().TrimEnd('\n')));
            data.Provider.SetData("UnicodeText", plain);
            data.Provider.SetData("Text", plain);
        }
    }


    public static partial class AxKeysFunctions
    {
        public static bool IsKeyPressed(Quaratia.Constants.AxKeys modifiers, Quaratia.Constants.AxKeys key) => (modifiers & key) == key;
    }

    public static partial class Images
    {
        public static IImage cut_16 { get; set; }
        public static IImage copy_16 { get; set; }
        public static IImage paste_16 { get; set; }
    }
}

namespace Quaratia.Constants
{
    public static partial class AxKeysExtensions
    {
        private const AxKeys MODIFIERS = AxKeys.Shift | AxKeys.Control | AxKeys.Alt;

        public static bool Control(this AxKeys keys) => (keys & AxKeys.Control) != 0;
        public static bool Shift(this AxKeys keys) => (keys & AxKeys.Shift) != 0;
        public static bool Alt(this AxKeys keys) => (keys & AxKeys.Alt) != 0;
        public static AxKeys KeyCode(this AxKeys keys) => keys & ~MODIFIERS;

        /// <summary>The Win32 virtual key of the key (the key codes follow the virtual key numbers).</summary>
        public static int VirtualKey(this AxKeys keys) => (int)(keys & ~MODIFIERS) & 0xFFFF;

        public static AxKeys FromVirtualKey(this int virtualKey) => (AxKeys)virtualKey;

        public static string Description(this AxKeys keys) => keys.ToString();
    }
}

namespace Quaratia.DocumentModel.Expressions
{
    public partial class Data
    {
        public Data(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public static partial class CsvParser
    {
        /// <summary>Rows of cells from comma- or tab-separated text; quoted cells keep their separators.</summary>
        public static Data[][] ParseCsvForData(string csv, bool isAxGrid, List<byte[]> images = null)
        {
            if (csv == null) return new Data[0][];
            var separator = csv.Contains('\t') ? '\t' : ',';
            return csv.Replace("\r\n", "\n").Split('\n').Where(line => line.Length > 0).Select(line => SplitLine(line, separator).Select(cell => new Data(cell)).ToArray()).ToArray();
        }

        private static IEnumerable<string> SplitLine(string line, char separator)
        {
            var cell = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = !quoted;
                else if (c == separator && !quoted) { yield return cell.ToString(); cell.Clear(); }
                else cell.Append(c);
            }
            yield return cell.ToString();
        }

        /// <summary>The grid as CSV text (images by their names) and the images' bytes.</summary>
        public static void DataToCvs(Data[][] grid, out string csv, out string axGrid, out List<byte[]> images, out Stream hashedImageJson)
        {
            var imageList = new List<byte[]>();
            csv = string.Join("\r\n", grid.Select(row => string.Join(",", row.Select(cell =>
            {
                if (cell?.Image != null)
                {
                    using (var bytes = new MemoryStream())
                    {
                        cell.Image.ImageBinaryStream.CopyTo(bytes);
                        imageList.Add(bytes.ToArray());
                    }
                    return Quote(cell.Name);
                }
                return Quote(cell?.Text ?? cell?.Name);
            }))));
            axGrid = null;
            images = imageList;
            hashedImageJson = null;
        }

        private static string Quote(string text) => text == null ? "" : text.Contains(',') || text.Contains('"') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}

namespace Quaratia.Client.DiagramEditing.ObjectEditors
{
    public static partial class ImageBoxFunctions
    {
        /// <summary>The image as a hashed image reference in its own format.</summary>
        public static HashedImageRef GetOptimizedHashedImageRef(IImage image, out bool isSvg, string extension)
        {
            isSvg = string.Equals(extension, ".svg", StringComparison.OrdinalIgnoreCase);
            var format = isSvg ? AxImageFormat.Svg : AxImageFormat.Png;
            return new HashedImageRef(image.SaveToStream(format, false), isSvg ? ".svg" : ".png");
        }

        public static Dictionary<string, HashedImageRef> GetOptimizedImagesFromPaths(IEnumerable<string> paths) =>
            paths.ToDictionary(path => path, path => new HashedImageRef(File.OpenRead(path), Path.GetExtension(path)));
    }

}

namespace Quaratia.Client.DiagramEditing
{
    /// <summary>The diagram editor's canvas: its full size and how far it reaches above and left of the origin.</summary>
    public static partial class DiagramEditor
    {
        public static Point GlobalNegativeOffset { get; set; }
        public static Size CanvasFullSize { get; set; }
    }
}

namespace Quaratia.Win32Wrapper.Shell
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>The Windows application activation manager (launches store apps by their id).</summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    public partial class ApplicationActivationManager : IApplicationActivationManager
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public extern int ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId);
    }

    [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public partial interface IApplicationActivationManager
    {
        /// <summary>
        /// Only ActivateApplication, the first method of the Windows IApplicationActivationManager
        /// interface, is declared here, unlike the Windows interface, which also has
        /// ActivateForFile and ActivateForProtocol after it. Because the interface is
        /// IUnknown-based, calls go by vtable slot, and this method still sits in the first slot
        /// after IUnknown's three.
        /// </summary>
        int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string arguments, ActivateOptions options, out uint processId);
    }

    public static partial class RestartManager
    {
        /// <summary>The file an IO error names and its codes; the processes holding it are the Restart Manager's to find.</summary>
        public static List<string> GetFileException(IOException exception, out string fileName, out int ioErrorCode, out int win32ErrorCode)
        {
            ioErrorCode = exception.HResult;
            win32ErrorCode = exception.HResult & 0xFFFF;
            var message = exception.Message;
            var start = message.IndexOf('\'');
            var end = start >= 0 ? message.IndexOf('\'', start + 1) : -1;
            fileName = end > start ? message.Substring(start + 1, end - start - 1) : null;
            return new List<string>();
        }
    }
}
