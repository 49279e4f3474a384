/*
 * Wraps a Windows data object so that clipboard and drag-and-drop content can be read and written
 * through the platform data interface. GetData, GetDataPresent and SetData first handle the
 * pseudo-formats and otherwise pass the format straight to the wrapped object. Image reads try an
 * ordered chain of sources: browser data, dropped image files, native bitmap formats (decoded
 * through DibHelper or the subclass), a text URL and finally an Explorer file name. Spreadsheet
 * reads combine plain text, the AxGridData serialization and a hashed image list through
 * CsvParser, and SetExcelData writes those three formats back. Subclasses supply the native
 * object, native image conversion, image writing and drag image bits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Quaratia.Components.Drawing;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Expressions;
using Quaratia.IO;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.Win32.WinApi;
using Quaratia.Tools;
using System.Linq;
using System.Text;
using Image = System.Drawing.Image;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Point = Quaratia.Platform.Drawing.Point;
using Size = Quaratia.Platform.Drawing.Size;

namespace Quaratia.Platform.Win32.Core
{
	public interface IWindowsDataObject
	{
		string[] GetFormats();
		object GetData(string format);
		bool GetDataPresent(string format);
		void SetData(string format, object data);
	}

	/// <summary>
	/// Adapts a raw Windows data object to the platform data interface, mapping pseudo-formats such
	/// as "Excel", "AdobeSvg", "Quaratia" and the image formats onto the real clipboard formats
	/// behind them.
	/// </summary>
	public abstract class DataObjectProviderBase : IDataObjectProvider, IPlatformObject
	{
		#region Constructor
		/// <summary>
		/// Private, so subclasses reach the wrapped object only through the members of this class.
		/// </summary>
		private readonly IWindowsDataObject _Data;

		protected DataObjectProviderBase(IWindowsDataObject data)
		{
			_Data = data;
		}
		#endregion

		#region Constants
		private const string TYPE = "Type:";
		private const string VALUE = "Value:";
		private const string TEMPLATE = TYPE + "{0} " + VALUE + "{1}";
		private const string AX_DATA_FORMAT = "AxGridData";
		/// <summary>
		/// "Excel" reads prefer UnicodeText and fall back to Text; "Excel" writes go to
		/// UnicodeText.
		/// </summary>
		private const string EXCEL_FORMAT = "UnicodeText";
		private const string EXCEL_SECONDARY_FORMAT = "Text";
		private const string IMAGE_LIST = "HashedImageList";
		private const string ADOBE_SVG = "Scalable Vector Graphics";
		#endregion

		#region Data
		/// <summary>
		/// GetData is called only when GetDataPresent accepts the format; otherwise the getter
		/// returns null.
		/// </summary>
		public object this[string dataformat]
		{
			get
			{
				return !GetDataPresent(dataformat) ? null : GetData(dataformat);
			}
			set
			{
				SetData(dataformat, value);
			}
		}

		/// <summary>
		/// Keyed by the type's full name, which matches the key that SetData(object) derives from
		/// an item's runtime type.
		/// </summary>
		public object this[Type type]
		{
			get
			{
				return this[type.FullName];
			}
			set
			{
				this[type.FullName] = value;
			}
		}

		public object GetData(Type type)
		{
			return GetData(type.FullName);
		}

		public virtual object GetData(string dataformat)
		{
			if (dataformat == "Quaratia.Platform.AxBitmap"
				|| dataformat == "HashedImageRef")
			{
				try
				{
					// "Quaratia.Platform.AxBitmap" asks for an IImage and "HashedImageRef" asks
					// for a stream, which is why the helpers receive the negation as returnStream.
					var returnPlatformImage = (dataformat == "Quaratia.Platform.AxBitmap");

					// Order is important.  First, check PNG, because most apps have an alpha channel or transparency.  Then go for other formats.
					var formats = new[] { "PNG", "DeviceIndependentBitmap", "System.Drawing.Bitmap", "Bitmap" };

					string[] dataFormats = _Data.GetFormats();
					if (dataFormats.Contains("msSourceUrl"))
					{
						// A null result from the browser helper is not final here; the search
						// continues with the other sources.
						object imageFromBrowser = GetImageFromBrowser(!returnPlatformImage);
						if (imageFromBrowser != null)
						{
							return imageFromBrowser;
						}
					}

					if (dataFormats.Contains("text/x-moz-url"))
					{
						// Unlike msSourceUrl, a Firefox URL ends the search, even when the
						// download gives null.
						return GetImageFromBrowser(!returnPlatformImage);
					}

					if (dataFormats.Contains("FileDrop"))
					{
						// Only two or more dropped images return the list of paths; a single image
						// file falls through to the bitmap formats.
						var results = ((string[])_Data.GetData("FileDrop")).Where(x=> GetFiles.IsImage(x)).ToList();
						if (results.Count > 1)
						{
							return results;
						}
					}

					var hasPowerPoint = dataFormats.Any(format => format.Contains("PowerPoint"));

					foreach (string format in formats)
					{
						// When any format name contains "PowerPoint", the plain Bitmap format is
						// skipped.
						if (format == "Bitmap" && hasPowerPoint)
						{
							continue;
						}

						// A MemoryStream is first decoded as a packed DIB and re-encoded as PNG,
						// rewound so the consumer reads from byte zero. If the DIB header check
						// fails, the same object goes on to TryGetPlatformImage.
						object img = _Data.GetData(format);
						var ms = img as MemoryStream;
						if (ms != null)
						{
							var bitmap = DibHelper.ImageFromClipboardDib(ms.ToBytes());
							if (bitmap != null)
							{
								var memStream = new MemoryStream();
								bitmap.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
								memStream.Seek(0, SeekOrigin.Begin);
								return returnPlatformImage ? (object)AxPlatform.DrawingServices.ImageFromStream(memStream) : memStream;
							}
						}

						var value = TryGetPlatformImage(img, returnPlatformImage);
						if (value != null)
						{
							return value;
						}
					}

					//Now, try browser link
					if (dataFormats.Contains(EXCEL_SECONDARY_FORMAT))
					{
						return GetImageFromBrowser(!returnPlatformImage);
					}

					if (dataFormats.Contains("FileNameW"))
					{
						return GetImageFromExplorer(!returnPlatformImage);
					}

					return null;
				}
				catch (Exception)
				{
					return null;
				}
			}

			if (dataformat == "AdobeSvg")
			{
				var adobeStream = _Data.GetData(ADOBE_SVG) as Stream;

				if (adobeStream != null)
				{
					// Trailing '\0' characters left in the clipboard buffer are stripped from the
					// SVG text.
					return new StreamReader(adobeStream).ReadToEnd().Trim('\0');
				}

				return null;
			}

			if (dataformat == "Quaratia")
			{
				// Assumes FileNameW is present with at least one entry; GetDataPresent("Quaratia")
				// checks this along with the .rp extension.
				var data = ((string[])_Data.GetData("FileNameW"))[0];
				return data;
			}

			if (dataformat == "Excel")
			{
				// Any Text or UnicodeText format counts as a spreadsheet, so plain text takes this
				// branch ahead of images.
				if (GetDataIsSpeadsheet())
				{
					string excel = _Data.GetDataPresent(EXCEL_FORMAT) ? (string)_Data.GetData(EXCEL_FORMAT) : ((string)_Data.GetData(EXCEL_SECONDARY_FORMAT));

					// All trailing CR and LF characters are removed; for example "a\tb\r\n\r\n"
					// becomes "a\tb".
					if (excel.EndsWith("\r\n"))
					{
						excel = excel.TrimEnd(new[] { '\r', '\n' });
					}

					// Quaratia copy area serializes it:
					//            Type:Quaratia.DocumentModel.Expressions.StringLiteral[] Value: System.String
					// Just taking too long to load, so we're going to not parse this if we don't have to
					var axGrid = (string)_Data.GetData(AX_DATA_FORMAT);
					var excelImages = (List<byte[]>)_Data.GetData(IMAGE_LIST);

					// A null or StringLiteral-bearing grid is passed as null, so GetExcelData
					// parses the plain text instead.
					return GetExcelData(axGrid == null || axGrid.Contains(typeof(StringLiteral).FullName) ? null : axGrid, excel, excelImages);
				}

				// For a non-spreadsheet, the image is fetched by calling back into GetData with
				// "HashedImageRef" and then wrapped as a one-by-one grid.
				var msStream = GetData("HashedImageRef") as Stream;
				if (msStream != null)
				{
					//We know we're getting an image, try to get its file extension
					string axFileExt = "";
					// Defaults used when no usable file name is found: name "image" with an empty
					// extension.
					string axFileName = "image";

					if (_Data.GetDataPresent("Filename") || _Data.GetDataPresent("FilenameW"))
					{
						object file = _Data.GetDataPresent("Filename") ? _Data.GetData("Filename") : _Data.GetData("FilenameW");
						string filename = "";
						var data = file as Stream;
						if (data != null)
						{
							var block = new byte[data.Length];
							data.Read(block, 0, block.Length);
							filename = Encoding.ASCII.GetString(block);
						}
						else if (file is string[])
						{
							filename = ((string[])file)[0];
						}
						else if (file is string)
						{
							filename = (string)file;
						}

						if (!String.IsNullOrEmpty(filename))
						{
							// A single trailing NUL from a native string buffer is cut before the
							// name and extension are taken.
							if (filename.Last() == '\0')
							{
								filename = filename.Substring(0, filename.Length - 1);
							}
							axFileName = GetFiles.FileName(filename, true);
							axFileExt = GetFiles.Extension(axFileName);
						}
					}

					Data[][] returnData = { new Data[1] };

					var referenceHashed = new HashedImageRef(msStream, axFileExt);

					bool isSvg;

					// The reference is rebuilt from its display image; the isSvg result is not
					// used.
					referenceHashed = Client.DiagramEditing.ObjectEditors.ImageBoxFunctions.GetOptimizedHashedImageRef(referenceHashed.DisplayImage, out isSvg, axFileExt);

					returnData[0][0] = new Data(referenceHashed, axFileName);

					return returnData;
				}

				if (_Data.GetFormats().Contains("FileDrop"))
				{
					var filenames = ((string[])_Data.GetData("FileDrop"));

					// Each image becomes its own row with one cell holding the optimized image and
					// its file name. An empty drop list also passes All and gives zero rows.
					if (filenames.All(path => GetFiles.IsImage(path)))
					{
						var imageRefs = Client.DiagramEditing.ObjectEditors.ImageBoxFunctions.GetOptimizedImagesFromPaths(filenames);

						var hashedImages = new Data[imageRefs.Count][];

						int i = 0;
						foreach (var imagePair in imageRefs)
						{
							hashedImages[i] = new Data[1];
							hashedImages[i][0] = new Data(imagePair.Value, GetFiles.FileName(imagePair.Key, true));
							i++;
						}

						return hashedImages;
					}

					// Otherwise the dropped file names are joined with newlines and parsed as CSV,
					// one row per file.
					return
						CsvParser.ParseCsvForData(
							String.Join(Environment.NewLine, ((string[])_Data.GetData("FileDrop")).Select(f => GetFiles.FileName(f, true))), false);
				}
			}

			try
			{
				if (dataformat == "DragImageBits")
				{
					return GetDragImageBits();
				}

				// Formats not handled above, including "Excel" when no branch returned, go to the
				// wrapped object. Failures give null.
				return _Data.GetData(dataformat);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static object GetExcelData(string axGrid, string excel, List<byte[]> images)
		{

			// The AxGrid serialization wins over plain text, and the flag tells the parser which
			// of the two it received.
			excel = axGrid ?? excel;

			var data = CsvParser.ParseCsvForData(excel, !String.IsNullOrEmpty(axGrid), images);

			return data;
		}

		private void SetExcelData(Data[][] dataGrid)
		{
			string csv, axGrid;
			List<byte[]> images;
			Stream hashedImageJson;

			// The one conversion produces both the plain CSV for other applications and the AxGrid
			// text; the image list is written only when it has entries.
			CsvParser.DataToCvs(dataGrid, out csv, out axGrid, out images, out hashedImageJson);

			_Data.SetData(EXCEL_FORMAT, csv);
			_Data.SetData(AX_DATA_FORMAT, axGrid);

			if (images.Any())
			{
				_Data.SetData(IMAGE_LIST, images);
			}
		}

		private object GetImageFromExplorer(bool returnStream)
		{
			var files = (string[])_Data.GetData("FileNameW");
			// Only the first file name is used.
			string file = files[0];

			if (!GetFiles.IsImage(file))
			{
				return null;
			}

			// SVG files are returned as their path, not opened.
			if (GetFiles.IsSvg(file))
				return file;

			using (var imgStream = new FileStream(file, FileMode.Open))
			{
				if (returnStream)
				{
					// In stream mode the file is copied into a large memory stream, so nothing
					// depends on the file staying open.
					Stream memoryStream = AxPlatform.Services.CreateLargeMemoryStream();
					StreamFunctions.CopyTo(imgStream, memoryStream);
					return memoryStream;
				}

				try
				{
					IImage img = AxPlatform.DrawingServices.ImageFromStream(imgStream);
					// The image keeps the source path as its name.
					img.Name = file;
					return img;
				}
				catch (ArgumentException)
				{
					// sometimes PowerPoint stubs out a file path to the clipboard, but it doesn't exist because the
					// temp files were cleared up when the app closed.
					return GetFiles.IsImage(file) ? file : null;
				}
			}
		}

		private object GetImageFromBrowser(bool returnStream)
		{
			// IE:  FileName saves a temporary file with the image data and maps it onto the clipboard.  It
			//	isn't cleaned up though so the temp directory may accumulate them over time.
			// Otherwise the image is downloaded from the URL found in the text or URL formats.
			WebResponse webResponse = null;

			try
			{
				if (_Data.GetFormats().Contains("msSourceUrl"))
				{
					string[] files = (string[])_Data.GetData("FileName");
					if ((files != null) && files.Any())
					{
						FileStream imgStream = System.IO.File.OpenRead(files[0]);

						if (returnStream)
						{
							// In stream mode the open FileStream itself is returned, and the
							// caller must close it.
							return imgStream;
						}

						IImage i = AxPlatform.DrawingServices.ImageFromStream(imgStream);
						imgStream.Close();
						return i;
					}
				}

				// The Text format is taken as the image URL.
				string url = (string)_Data.GetData(EXCEL_SECONDARY_FORMAT);

				if (url == null)
				{
					if ((_Data.GetData("UniformResourceLocatorW") is MemoryStream stream))
					{
						byte[] dataDump = new byte[stream.Length];

						stream.Read(dataDump, 0, dataDump.Length);

						url = Encoding.Unicode.GetString(dataDump);
						url = url.Substring(url.IndexOf("http://")).TrimEnd('\0');
					}
				}

				if (url == null)
				{
					return null;
				}

				// The whole response is buffered into a byte array before the response is closed;
				// the finally block closes it again on every path.
				webResponse = System.Net.WebRequest.Create(url).GetResponse();

				byte[] image;

				using (var reader = new BinaryReader(webResponse.GetResponseStream()))
				{
					// Reads the whole response, whatever its size.
					using (var buffer = new MemoryStream())
					{
						reader.BaseStream.CopyTo(buffer);
						image = buffer.ToArray();
					}
					reader.Close();
				}

				webResponse.Close();

				using (var imgStream = new MemoryStream(image, 0, image.Length))
				{
					imgStream.Write(image, 0, image.Length);
					// Writing moved the position to the end, so it is reset for decoding.
					imgStream.Seek(0, SeekOrigin.Begin);

					if (returnStream)
					{
						// Stream mode returns a fresh stream over the same bytes, positioned at
						// zero and independent of the disposed one.
						return new MemoryStream(image, 0, image.Length);
					}

					IImage img = AxPlatform.DrawingServices.ImageFromStream(imgStream);
					imgStream.Close();
					return img;
				}
			}
			catch
			{
				return null;
			}
			finally
			{
				if (webResponse != null)
				{
					webResponse.Close();
				}
			}
		}

		private bool GetDataIsSpeadsheet()
		{
			return _Data.GetDataPresent(AX_DATA_FORMAT) ||
				_Data.GetDataPresent(EXCEL_SECONDARY_FORMAT) ||
				_Data.GetDataPresent(EXCEL_FORMAT);
		}

		public bool GetDataPresent(string dataFormat)
		{
			if (dataFormat == "Quaratia.Platform.AxBitmap")
			{
				// Image presence is claimed when any bitmap format, plain text or an Explorer file
				// name exists; the actual GetData read may still return null.
				if (!(new[] { "Bitmap", "System.Drawing.Bitmap", "DeviceIndependentBitmap", EXCEL_SECONDARY_FORMAT, "FileNameW" }.Any(imgFormat => _Data.GetDataPresent(imgFormat))))
				{
					return false;
				}

				return true;
			}

			if (dataFormat == "Quaratia")
			{
				if (!_Data.GetDataPresent("FileNameW"))
				{
					return false;
				}

				var multiFile = (string[])_Data.GetData("FileNameW");
				if (multiFile.Length == 0)
				{
					return false;
				}
				string firstFile = multiFile[0];
				int extDot = firstFile.LastIndexOf('.');
				if (extDot == -1)
				{
					return false;
				}
				string ext = firstFile.Substring(extDot + 1);
				// Case-sensitive: "plan.rp" matches, while "plan.RP" and a name with no dot do
				// not.
				return ext == "rp";
			}

			if (dataFormat == "AdobeSvg")
			{
				return _Data.GetDataPresent(ADOBE_SVG);
			}

			if (dataFormat == "Excel")
			{
				// "Excel" is offered for any spreadsheet data and also for anything that could
				// yield an image.
				return GetDataIsSpeadsheet() || GetDataPresent("Quaratia.Platform.AxBitmap");
			}

			return _Data.GetDataPresent(dataFormat);
		}

		/// <summary>
		/// The item must not be null, because its runtime type names the format.
		/// </summary>
		public void SetData(object item)
		{
			SetData(item.GetType().FullName, item);
		}

		/// <summary>
		/// Null items are ignored, and "Quaratia.Platform.AxBitmap" is written only through an
		/// IImage, never as a raw object.
		/// </summary>
		public void SetData(string dataformat, object item)
		{
			if (item == null)
			{
				return;
			}

			// An IImage always goes to the subclass, whatever the format, including "Excel".
			if (item is IImage)
			{
				SetImageData(dataformat, (IImage)item);
				return;
			}
			else if (dataformat == EXCEL_SECONDARY_FORMAT)
			{
				// Text is stored after ToHardReturns converts its line breaks; the cast requires a
				// string.
				_Data.SetData(dataformat, ((string)item).ToHardReturns());
			}
			else if (dataformat == "Excel")
			{
				// "Excel" expects a Data[][] grid.
				SetExcelData(item as Data[][]);
			}
			else if (dataformat != "Quaratia.Platform.AxBitmap")
			{
				_Data.SetData(dataformat, item);
			}
		}

		public void SetData(Type type, object item)
		{
			SetData(type.FullName, item);
		}

		public IEnumerable<string> GetFormats()
		{
			// Returns only the formats of the wrapped object; pseudo-formats are not listed.
			return _Data.GetFormats();
		}
		#endregion

		#region Platform specific implementation

		public abstract object NativeObject { get; }
		protected abstract object TryGetPlatformImage(object imageData, bool returnNativeImage);
		protected abstract void SetImageData(string format, IImage img);
		protected abstract object GetDragImageBits();

		#endregion
	}
}
