/*
 * Provides the Windows implementation of the platform services: file and directory locks held as
 * Win32 CreateFile handles, message boxes and common dialogs through Windows Forms, popup
 * placement, cursors, browser and shell launching, image optimization, SVG-to-PNG conversion, and
 * translation of a key to its character. Most members are thin wrappers over Win32, Windows Forms,
 * the registry or ImageMagick. They share three pieces of state: the static cursor table that the
 * constructor fills and SetCursor reads, the name-to-handle map that LockDocument and
 * LockTeamStore fill and ReleaseDocument empties, and the Space flag that ModifierKeys folds into
 * the modifier set. Popups are built through BaseServices overrides, which place the window before
 * adding content and showing it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Quaratia.GarbageCollection;
using Quaratia.Constants;
using Quaratia.Diagnostics;
using Quaratia.International;
using Quaratia.Linq;
using Quaratia.Linq.Collections;
using Quaratia.MathLib;
using Quaratia.Platform.CommonDialogs;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Win32.Direct2d;
using Quaratia.Platform.Win32.Direct2d.Text;
using Quaratia.Platform.Win32.Theme;
using Quaratia.Platform.Win32.WinApi;
using Quaratia.Platform.WindowlessControls;
using Quaratia.UI;
using Quaratia.Utils;
using Quaratia.Win32Wrapper;
using Quaratia.Win32Wrapper.Gdi32;
using Quaratia.Win32Wrapper.Kernel32;
using Quaratia.Win32Wrapper.Shell;
using Quaratia.Win32Wrapper.User32;
using Microsoft.Win32;
using ImageMagick;
using FileAccess = Quaratia.Win32Wrapper.Kernel32.FileAccess;
using FileAttributes = Quaratia.Win32Wrapper.Kernel32.FileAttributes;

namespace Quaratia.Platform.Win32
{
    /// <summary>
    /// Popup showing and hiding, cursor hijacking and the non-Edge prototype path come from
    /// BaseServices; the explicit interface members at the end of the class forward to those base
    /// methods.
    /// </summary>
    public class WxPlatformServices : BaseServices, IPlatformServices
    {
        /// <summary>
        /// Created once per services instance and returned unchanged by the ApplicationFiles
        /// property.
        /// </summary>
        private readonly W32ApplicationFiles _ApplicationFiles = new W32ApplicationFiles();
        private readonly W32RichTextServices _RichTextServices = new W32RichTextServices();
        private readonly W32PlatformFeatures _Features = new W32PlatformFeatures();
        private readonly W32Theme _Theme;
        /// <summary>
        /// Backs the public DrawingServices property; the Direct2D-based DxDrawingServices is what
        /// callers receive as IDrawingServices.
        /// </summary>
        private readonly DxDrawingServices _WPFDrawingServices = new DxDrawingServices();

        public ISettingsProvider SettingsProvider { get; } = new W32StringSettings();

        public IClipboard Clipboard { get; } = new WxClipboard();
        public PlatformHelp Help { get; } = new PlatformHelp();

        // Magic numbers for ToUnicode
        public enum MapType : uint
        {
            /// <summary>
            /// Values passed as the uMapType argument of MapVirtualKey; GetCharFromKey uses only
            /// MAPVK_VK_TO_VSC, to turn a virtual key into a scan code for ToUnicode.
            /// </summary>
            MAPVK_VK_TO_VSC = 0x0,
            MAPVK_VSC_TO_VK = 0x1,
            MAPVK_VK_TO_CHAR = 0x2,
            MAPVK_VSC_TO_VK_EX = 0x3,
        }

        /// <summary>
        /// Used by GetCharFromKey; it writes the translated characters into pwszBuff and returns -1
        /// for a dead key, 0 for no translation, or the character count.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int ToUnicode(uint wVirtKey, uint wScanCode,
             byte[] lpKeyState,
             [Out, MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pwszBuff,
             int cchBuff,
             uint wFlags);

        /// <summary>
        /// Fills a 256-byte array with the state of every virtual key; GetCharFromKey edits a copy
        /// of it before translating.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, MapType uMapType);

        /// <summary>
        /// Static and shared by all instances: LoadCursors fills it from embedded .cur resources,
        /// and SetCursor reads it for custom cursor types by CursorResourceName.
        /// </summary>
        private static readonly Dictionary<string, System.Windows.Forms.Cursor> CURSORS_DICTIONARY = new Dictionary<string, System.Windows.Forms.Cursor>();

        /// <summary>
        /// The cursor table is filled before the theme is built, and W32Theme receives this
        /// instance.
        /// </summary>
        public WxPlatformServices()
        {
            LoadCursors();
            _Theme = new W32Theme(this);
        }

        public IDrawingServices DrawingServices => _WPFDrawingServices;
        public ApplicationFiles ApplicationFiles => _ApplicationFiles;
        public IRichTextServices RichTextServices => _RichTextServices;
        public IPlatformFeatures Features => _Features;
        public Quaratia.Platform.Theme Theme => _Theme;

        public RichTextGraphics GetRichTextGraphics(AxAttrStringRenderData renderString, LineHeightOptions lineHeight) => new DxRichTextGraphics(renderString, lineHeight);

        /// <summary>
        /// Maps a document path to the handle opened by LockDocument or LockTeamStore, so
        /// ReleaseDocument can close that handle later by name alone.
        /// </summary>
        readonly TypedHashtable<string, IntPtr> _DocumentNameToHandle = new TypedHashtable<string, IntPtr>();

        /// <summary>
        /// Holds the file open with write access while letting other processes read it, which keeps
        /// others from writing it until ReleaseDocument closes the handle.
        /// </summary>
        public bool LockDocument(string documentName)
        {
            var handle = Kernel32Methods.CreateFile(documentName, FileAccess.GENERIC_WRITE, FileShareMode.FILE_SHARE_READ, IntPtr.Zero, FileCreationDisposition.OPEN_EXISTING, 33554432, IntPtr.Zero); //FILE_FLAG_BACKUP_SEMANTICS
            // The handle is stored even when CreateFile failed, and a later lock on the same name
            // replaces the stored handle.
            _DocumentNameToHandle[documentName] = handle;
            var handleValue = handle.ToInt32();
            // CreateFile reports failure as INVALID_HANDLE_VALUE, which is -1, so both -1 and 0
            // count as not locked.
            return handleValue != 0 && handleValue != -1;
        }

        /// <summary>
        /// Unlike LockDocument, this asks for all access with share mode 0, so no other process can
        /// open the path at all while the handle is held.
        /// </summary>
        public bool LockTeamStore(string documentName)
        {
            // The backup-semantics flag is what lets CreateFile open a directory as well as a
            // file, so a team store folder can be locked this way.
            var handle = Kernel32Methods.CreateFile(documentName,
                FileAccess.GENERIC_ALL, 0, IntPtr.Zero,
                FileCreationDisposition.OPEN_EXISTING, 33554432, IntPtr.Zero); //FILE_FLAG_BACKUP_SEMANTICS

            _DocumentNameToHandle[documentName] = handle;

            try
            {
                // For a directory, adds the not-content-indexed attribute so the indexing service
                // leaves the store alone; the existing attributes are read first and OR-ed, so
                // nothing else is cleared.
                var di = new DirectoryInfo(documentName);
                if (di.Exists)
                {
                    // Attributes are read and written through the short 8.3 form of the path.
                    var shortName = Kernel32Helpers.ToShortPathName(documentName);
                    var attrs = Kernel32Methods.GetFileAttributes(shortName);
                    Kernel32Methods.SetFileAttributes(shortName, attrs | FileAttributes.NotContentIndexed); //FILE_ATTRIBUTE_NOT_CONTENT_INDEXED
                }
            }
            catch
            {
                // if we can't set the attributes don't worry about it (somebody might be using it)
            }

            // The same 0 or -1 failure test as LockDocument; the attribute step above does not
            // affect the result.
            var handleValue = handle.ToInt32();
            return handleValue != 0 && handleValue != -1;
        }

        public void ReleaseDocument(string documentName)
        {
            // Only a non-zero stored handle is closed; after closing, the entry is removed so a
            // second release of the same name finds nothing to close.
            var handle = _DocumentNameToHandle[documentName];
            if (handle != IntPtr.Zero)
            {
                Kernel32Methods.CloseHandle(handle);
                _DocumentNameToHandle.Remove(documentName);
            }
        }

        /// <summary>
        /// Attempt to open a specific file in write mode.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>true if we could open it</returns>
        public bool IsFileClosed(string fileName)
        {
            try
            {
                // File.OpenWrite creates the file when it does not exist, so a missing path
                // returns true and leaves an empty file behind; any failure, such as a sharing
                // violation or a bad path, returns false.
                System.IO.File.OpenWrite(fileName).Close(); //does not get used
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds and shows the popup in one pass: it places the window for its startup mode, sizes
        /// the scroll area to the content, adds the content, shows the window, and raises
        /// OnBeforeShown only after the window is already on screen.
        /// </summary>
        protected override IPopupWindow CreatePopup(PopupContainerInfo info, AxPoint locationOnScreen)
        {
            var popup = WxPopupWindow.Create(info, locationOnScreen);

            var popupSize = popup.Size;

            // The location is computed from the popup window's own size before the content is
            // added.
            popup.AxLocation = GetPopupStartupLocation(popup, locationOnScreen);
            popup.Host.ScrollFullSize = info.PopupContent.Size;
            popup.Host.AddControl(info.PopupContent);
            popup.ShowPopup();
            info.OnBeforeShown(EventArgs.Empty);
            info.Visible = true;
            return popup;
        }

        /// <summary>
        /// Left empty because CreatePopup already shows the window.
        /// </summary>
        protected override void ShowPopup(IPopupWindow popup)
        {
        }

        /// <summary>
        /// Applies the popup's content scale to both the scroll area and the window size; for
        /// example, content of 200x100 at scale 1.5 gives a 300x150 window.
        /// </summary>
        protected override void ResizePopup(IPopupWindow popup)
        {
            var window = (WxPopupWindow)popup;
            var contentSize = popup.ContainerInfo.PopupContent.Size * window.ContentScale;
            window.WindowlessControlHost.ScrollFullSize = contentSize;
            window.Size = contentSize.ToW32Size();
        }

        /// <summary>
        /// Only WxPopupWindow instances are repositioned; the current location is fed back in as
        /// the starting point, so the default mode re-clamps it to the working area.
        /// </summary>
        protected override void ResetPopupLocation(IPopupWindow popup)
        {
            if (popup is WxPopupWindow window)
                popup.AxLocation = GetPopupStartupLocation(window, window.AxLocation);
        }

        /// <summary>
        /// Picks the screen position for a popup from its StartupLocation mode. Owner-relative
        /// modes need a non-null owner; without one they fall through to the clamping branch at the
        /// end. Modes reached with an owner that the switch does not list, such as AtMouseLocation,
        /// return the location as passed in.
        /// </summary>
        private AxPoint GetPopupStartupLocation(WxPopupWindow popup, AxPoint locationOnScreen)
        {
            var info = popup.ContainerInfo;
            var popupSize = popup.Size;
            if (info.StartupLocation != StartupLocationMode.Default && info.StartupLocation != StartupLocationMode.CenterPrimaryScreen && info.Owner != null)
            {
                var startupRect = ((WxWindow)info.Owner).Rect;
                switch (info.StartupLocation)
                {
                    case StartupLocationMode.CenterOwner:
                        // Centers on the owner, then applies the offset and an 8-pixel shift;
                        // owner center (500,400) with a 200x100 popup and zero offset gives
                        // (392,342).
                        locationOnScreen.X = startupRect.Center.X - popupSize.Width / 2 + info.StartupOffset.X - 8;
                        locationOnScreen.Y = startupRect.Center.Y - popupSize.Height / 2 + info.StartupOffset.Y - 8;
                        break;
                    case StartupLocationMode.RightTopOwner:
                        // The right edges line up and the tops line up; only X takes the 8-pixel
                        // shift here.
                        locationOnScreen.X = startupRect.Right - popupSize.Width + info.StartupOffset.X - 8;
                        locationOnScreen.Y = startupRect.Top + info.StartupOffset.Y;
                        break;
                    case StartupLocationMode.RightBottomOwner:
                        locationOnScreen.X = startupRect.Right - popupSize.Width + info.StartupOffset.X - 8;
                        locationOnScreen.Y = startupRect.Bottom - popupSize.Height + info.StartupOffset.Y - 8;
                        break;
                    case StartupLocationMode.BottomOwner:
                        locationOnScreen.X = startupRect.Center.X - popupSize.Width / 2 + info.StartupOffset.X - 8;
                        locationOnScreen.Y = startupRect.Bottom - popupSize.Height + info.StartupOffset.Y - 8;
                        break;
                }
            }
            else if (info.StartupLocation == StartupLocationMode.CenterPrimaryScreen)
            {
                // Uses the screen that holds the popup's owner control and centers on its full
                // bounds, not its working area, with no 8-pixel shift.
                var bounds = System.Windows.Forms.Screen.FromControl((System.Windows.Forms.Control)popup.Owner).Bounds.ToAxRect();
                locationOnScreen.X = bounds.Center.X - popupSize.Width / 2 + info.StartupOffset.X;
                locationOnScreen.Y = bounds.Center.Y - popupSize.Height / 2 + info.StartupOffset.Y;
            }
            else if (info.StartupLocation == StartupLocationMode.AtMouseLocation)
            {
                // The cursor position sets the spot, but the working area is chosen from the
                // passed-in location, not from the cursor.
                var cursorPos = System.Windows.Forms.Cursor.Position.ToAxPoint();
                var workingArea = AxPlatform.Services.ScreenRectFromPoint(locationOnScreen);
                // The value is clamped so the popup stays inside the working area: the upper bound
                // keeps the right edge in, and the lower bound wins if the popup is wider than the
                // area.
                locationOnScreen.X = Math.Max(Math.Min(cursorPos.X + info.StartupOffset.X, workingArea.Right - popupSize.Width), workingArea.Left);
                // The bottom bound keeps an extra 10 pixels clear of the working area's bottom
                // edge.
                locationOnScreen.Y = Math.Max(Math.Min(cursorPos.Y + info.StartupOffset.Y, workingArea.Bottom - popupSize.Height - 10), workingArea.Top);
            }
            else
            {
                var workingArea = AxPlatform.Services.ScreenRectFromPoint(locationOnScreen);
                // With a working area from 0 to 1920, a 300-wide popup and X of 1800, Min gives
                // 1620 and Max keeps 1620, so the popup's right edge stays on screen.
                locationOnScreen.X = Math.Max(Math.Min(locationOnScreen.X + info.StartupOffset.X, workingArea.Right - popupSize.Width), workingArea.Left);
                locationOnScreen.Y = Math.Max(Math.Min(locationOnScreen.Y + info.StartupOffset.Y, workingArea.Bottom - popupSize.Height - 10), workingArea.Top);
            }

            return locationOnScreen;

        }

        public void ShowModalDebugWindow(string defaultCode, params object[] args)
        {
        }

        public void PrintLiveObjects()
        {
        }

        /// <summary>
        /// Under test automation this reports the message to TeamCity and quits testing instead of
        /// waiting for input.
        /// </summary>
        public AxDialogResult ShowMessageBox(string message, string title, AxMessageBoxButtons buttons, AxMessageBoxIcon icon)
        {
            if (IanDebug.TeamCityTest)
                TeamCity.QuitTesting(null, "WPF ShowMessageBox: " + title + ". " + message);
            
            // Only OkCancel and YesNo are mapped by name; any other value is cast by number, so it
            // depends on the two enums sharing numeric values.
            var buttons2 = (buttons == AxMessageBoxButtons.OkCancel) ? System.Windows.Forms.MessageBoxButtons.OKCancel : (buttons == AxMessageBoxButtons.YesNo) ? System.Windows.Forms.MessageBoxButtons.YesNo : (System.Windows.Forms.MessageBoxButtons)buttons;
            // The owner is the active form, else the current modal window if it is a Form, else
            // the main window.
            var owner = System.Windows.Forms.Form.ActiveForm ?? AxPlatform.CurrentModalWindow as System.Windows.Forms.Form ?? WxApp.Current.MainWindow;

            // With no owner the box is shown with DefaultDesktopOnly so it still appears; the
            // Windows Forms result is cast straight to AxDialogResult by number.
            return owner == null ?
                (AxDialogResult)System.Windows.Forms.MessageBox.Show(message, title, buttons2, (System.Windows.Forms.MessageBoxIcon)icon, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly) :
                (AxDialogResult)System.Windows.Forms.MessageBox.Show(owner, message, title, buttons2, (System.Windows.Forms.MessageBoxIcon)icon);
        }

        /// <summary>
        /// Fields left null in info keep the dialog's defaults; FileName and FilterIndex are copied
        /// back after the dialog closes, even when it was cancelled.
        /// </summary>
        private static AxDialogResult ShowSaveFileDialog(AxSaveFileDialogInfo info)
        {
            var dialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = info.Filter,
                FilterIndex = info.FilterIndex,
                InitialDirectory = info.InitialDirectory,
            };
            if (info.FileName != null)
            {
                dialog.FileName = info.FileName;
            }
            if (info.DefaultExt != null)
            {
                dialog.DefaultExt = info.DefaultExt;
            }
            if (info.Title != null)
            {
                dialog.Title = info.Title;
            }

            var result = (AxDialogResult)dialog.ShowDialog();

            info.FileName = dialog.FileName;
            info.FilterIndex = dialog.FilterIndex;

            dialog.Dispose();
            return result;
        }

        private static AxDialogResult ShowOpenFileDialog(AxOpenFileDialogInfo info)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = info.Filter,
                FilterIndex = info.FilterIndex,
                Multiselect = info.Multiselect,
            };
            // Results are copied into info only in FileOk, which fires when the user confirms, so
            // a cancelled dialog leaves info unchanged.
            dialog.FileOk += (sender, args) =>
            {
                // Only one of FileNames or FileName is filled, depending on Multiselect.
                if (info.Multiselect)
                    info.FileNames = dialog.FileNames;
                else
                    info.FileName = dialog.FileName;
                info.FilterIndex = dialog.FilterIndex;

                var e = new AxCancelEventArgs();
                // Handlers of info's FileOk can veto the choice: setting Handled cancels the
                // close, and the dialog stays open for another pick.
                info.FireFileOk(e);
                args.Cancel = e.Handled;
            };
            var result = (AxDialogResult)dialog.ShowDialog();
            dialog.Dispose();
            return result;
        }

        private static AxDialogResult ShowOpenFolderDialog(AxOpenFolderDialogInfo info)
        {
            // SelectedPath is copied into FolderName whatever the result, so a cancel can store an
            // empty or unchanged path.
            var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = info.Description };
            var result = (AxDialogResult)dialog.ShowDialog();
            info.FolderName = dialog.SelectedPath;

            return result;
        }

        /// <summary>
        /// Dispatches on the runtime type of info; an unknown type returns the value -1 cast to
        /// AxDialogResult.
        /// </summary>
        public AxDialogResult ShowCommonDialog(CommonDialogInfo info)
        {
            // The main window is captured first and refocused in the finally block, so focus
            // returns to it even if a dialog throws.
            var owner = WxApp.Current.MainWindow;
            try
            {
                if (info is AxSaveFileDialogInfo)
                {
                    return ShowSaveFileDialog((AxSaveFileDialogInfo)info);
                }
                else if (info is AxOpenFileDialogInfo)
                {
                    return ShowOpenFileDialog((AxOpenFileDialogInfo)info);
                }
                else if (info is AxOpenFolderDialogInfo)
                {
                    return ShowOpenFolderDialog((AxOpenFolderDialogInfo)info);
                }
                else
                {
                    return (AxDialogResult)(-1);
                }
            }
            finally
            {
                owner?.Focus();
            }
        }

        /// <summary>
        /// Tests the key against the current modifier set, which includes the Space flag.
        /// </summary>
        public bool IsKeyPressed(AxKeys key) => AxKeysFunctions.IsKeyPressed(ModifierKeys, key);

        /// <summary>
        /// Space is not part of the modifiers reported by DxHelpers, so it is OR-ed in from the
        /// Space property, which callers set and clear themselves.
        /// </summary>
        public AxKeys ModifierKeys {
            get {
                var modifiers = DxHelpers.Modifiers;
                if (Space) modifiers |= AxKeys.Space;
                return modifiers;
            }
        }

        public bool Space { get; set; }

        /// <summary>
        /// Attempt to open a directory for writing so that we can hold a handle to it.
        /// the share mode is FILE_SHARE_DELETE.
        /// 
        /// Caller must use this handle to release the directory when finished.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="handle"></param>
        /// <returns>true if we could lock the directory</returns>
        public bool LockDirectoryWrite(string path, out IntPtr handle)
        {
            handle = Kernel32Methods.CreateFile(path, FileAccess.GENERIC_WRITE, FileShareMode.FILE_SHARE_DELETE, IntPtr.Zero, FileCreationDisposition.OPEN_EXISTING, 33554432, IntPtr.Zero); //FILE_FLAG_BACKUP_SEMANTICS, 
            // Unlike the document locks, these use ToInt64 for the 0 and -1 test.
            var h = handle.ToInt64();
            return h != 0 && h != -1;
        }

        /// <summary>
        /// Attempt to open a directory for reading so that we can hold a handle to it.
        /// the share mode is FILE_SHARE_READ -> allow others to read, but not write.
        /// 
        /// Caller must use this handle to release the directory when finished.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="handle"></param>
        /// <returns>true if we could lock the directory</returns>
        public bool LockDirectoryRead(string path, out IntPtr handle)
        {
            handle = Kernel32Methods.CreateFile(path, FileAccess.GENERIC_READ, FileShareMode.FILE_SHARE_READ, IntPtr.Zero, FileCreationDisposition.OPEN_EXISTING, 33554432, IntPtr.Zero); //FILE_FLAG_BACKUP_SEMANTICS, 
            var h = handle.ToInt64();
            return h != 0 && h != -1;
        }

        /// <summary>
        /// Release the directory.
        /// </summary>
        /// <param name="handle"></param>
        public void ReleaseDirectoryLock(IntPtr handle) => Kernel32Methods.CloseHandle(handle);

        /// <summary>
        /// This gives windows a chance to perform any necessary tasks for controls that are updating besides
        /// the normal message pump. It is needed for example when a WebBrowser control on one Document completes
        /// a background load when a DocumentOperation is active on another Document.
        /// </summary>
        public void DoEvents() => System.Windows.Forms.Application.DoEvents();

        /// <summary>
        /// Runs the action on the main window's UI thread: Invoke blocks until it finishes, and
        /// BeginInvoke queues it and returns. If the main window's handle is not created yet, the
        /// action is dropped without running.
        /// </summary>
        public void InvokeUiAction(AxAction action, bool wait = true)
        {
            if (WxApp.Current.MainWindow.IsHandleCreated)
            {
                if (wait)
                {
                    WxApp.Current.MainWindow.Invoke(action);
                }
                else
                {
                    WxApp.Current.MainWindow.BeginInvoke(action);
                }
            }
        }

        public string ToLongPathName(string pathName)
        {
            return Kernel32Helpers.ToLongPathName(pathName);
        }

        public string ToShortPathName(string pathName)
        {
            return Kernel32Helpers.ToShortPathName(pathName);
        }

        public ITimer GetTimer(string source = "") => new WxTimer(source);

        /// <summary>
        /// Chooses the adapter by exact type match, not assignability. Editor controls use
        /// font-height line spacing, and other controls use first-line-only spacing. The
        /// command-key handler is attached only for the rich-text, scrollable and text-area kinds.
        /// Date chooser and progress indicator go through AxPlatform.NotImplemented, and any other
        /// type throws NotSupportedException.
        /// </summary>
        public T GetNativeControl<T>(bool isRichText = false, string source = null, bool forEditor = false, EventHandler<AxKeyEventArgs> commandKeyPressed = null)
            where T : class, INativeControlAdapter
        {
            var lhOption = forEditor ? LineHeightOptions.FontHeight : LineHeightOptions.FirstLineOnly;
            if (typeof(T) == typeof(IRichTextBoxAdapter))
            {
                var editor = new DxTextEditor(lhOption);
                if (commandKeyPressed != null) editor.CommandKeyPressed += commandKeyPressed;
                return (T)(object)new DxRichTextBoxAdapter(editor) { IsRichText = isRichText, OffsetPoint = new Point(0, 0), OffsetSize = new Size(0, 0) };
            }
            if (typeof(T) == typeof(IScrollableTextBoxAdapter) || typeof(T) == typeof(ITextAreaAdapter))
            {
                var textBox = new DxTextEditor(lhOption);
                if (commandKeyPressed != null) textBox.CommandKeyPressed += commandKeyPressed;
                var adapter = new DxScrollableTextBoxAdapter(textBox) { IsRichText = isRichText, OffsetPoint = new Point(0, 0), OffsetSize = new Size(0, 0) };
                // A text area is the same scrollable adapter with vertical scrollbars turned on.
                if (typeof(T) == typeof(ITextAreaAdapter))
                {
                    adapter.IsRichText = isRichText;
                    adapter.ShowsVerticalScrollbars = true;
                }
                return (T)(object)adapter;
            }
            if (typeof(T) == typeof(IPasswordTextBoxAdapter))
                return (T)(object)new DxScrollableTextBoxAdapter(new DxTextEditor(lhOption)) { IsPasswordField = true, OffsetPoint = new Point(0, 0), OffsetSize = new Size(0, 0) };
            if (typeof(T) == typeof(IScrollControlAdapter))
                return (T)(object)new DxEditorScrollControlAdapter(false) { Host = { DebugSource = source } };
            if (typeof(T) == typeof(IDateChooserAdapter))
                return AxPlatform.NotImplemented<T>(default(T));
            if (typeof(T) == typeof(IProgressIndicatorAdapter))
                return AxPlatform.NotImplemented<T>(default(T));
            
            throw new NotSupportedException("Unknown adapter " + typeof(T).FullName);
        }

        /// <summary>
        /// A non-null form that is not a WxWindow makes the cast throw InvalidCastException;
        /// otherwise the form has no effect on the returned adapter.
        /// </summary>
        public IScrollControlAdapter GetScrollAdapterForDiagramEditor(IWindow form = null)
        {
            _ = (WxWindow)form;
            return new DxEditorScrollControlAdapter(true);
        }

        public IHooksAdapter GetNativeHooks() => new W32HooksAdapter();
        
        /// <summary>
        /// Reads one pixel from the whole-screen device context and releases it at once. GetPixel
        /// returns a COLORREF laid out as 0x00BBGGRR, so on little-endian hardware the bytes are
        /// red, green and blue in order: 0x00FF8040 gives R=0x40, G=0x80, B=0xFF.
        /// </summary>
        public AxColor GetColorAtPoint(Point point) 
        {
            var dc = User32Methods.GetWindowDC(IntPtr.Zero);
            var pixel =  Gdi32Methods.GetPixel(dc, (int)point.X, (int)point.Y);
            User32Methods.ReleaseDC(IntPtr.Zero, dc);
            var bytes = BitConverter.GetBytes(pixel);
            return AxColor.FromArgb(bytes[0], bytes[1], bytes[2]);
        }

        public IDataObjectProvider GetDataObjectProvider(bool forEditor = false) => new DxDataObjectProvider(new System.Windows.Forms.DataObject());

        /// <summary>
        /// Converts the image to a bitmap and disposes the input, so callers must not use the
        /// passed image afterwards.
        /// </summary>
        public IImage MacDragImageHack(IImage image)
        {
            using (image)
            {
                return image.ToBitmap();
            }
        }

        /// <summary>
        /// Only PNG goes to the base optimizer; every other format is treated as JPEG.
        /// </summary>
        public HashedImageRef OptimizeImage(HashedImageRef image, Size? resizeThreshold)
        {
            if (image.RawFormat == AxImageFormat.Png)
                return base.OptimizePng(image, resizeThreshold);

            return OptimizeJpeg(image, resizeThreshold);
        }

        //jpeg can only be rendered and written in native library.
        private HashedImageRef OptimizeJpeg(HashedImageRef image, Size? resizeThreshold)
        {
            // Scales down to fit the threshold, or 4096 on each side when none is given, keeping
            // the aspect ratio. For 8192x4096 with no threshold, the width step scales by
            // 4096/8192 = 0.5 to 4096x2048, and the height step then does nothing.
            var resultSize = image.Size;
            var useWidthSize = resizeThreshold.HasValue ? resizeThreshold.Value.Width : 4096;
            if (resultSize.Width > useWidthSize)
                resultSize = (resultSize * (useWidthSize / resultSize.Width)).Floor();
            var useHeightSize = resizeThreshold.HasValue ? resizeThreshold.Value.Height : 4096;
            if (resultSize.Height > useHeightSize)
                resultSize = (resultSize * (useHeightSize / resultSize.Height)).Floor();
            
            Stream stream;
            // Only a size change forces a resize; otherwise a DxImage is re-encoded at 0.5
            // quality, and any other image is saved as plain JPEG.
            if (image.Size != resultSize)
            {
                var resizedImage = (DxImage)AxPlatform.DrawingServices.ResizeImage(image.DisplayImage, resultSize);
                stream = resizedImage.SaveToOptimizedJpegStream(0.5f);
            }
            else  if (image.DisplayImage is DxImage currentImage)
            {
                stream = currentImage.SaveToOptimizedJpegStream(0.5f);
            }
            else
            {
                stream = image.DisplayImage.SaveToStream(AxImageFormat.Jpeg);
            }

            //WARNING! Although we have optimized the image reference some streams that directly reference it may not be optimized.
            //To be certain that reference streams are optimized we need to call OptimizeUsageRecords to add special streams.
            // that said, we still believe that old documents using the jpegs will not be opened by older code unless forced.
            if (image.Length - stream.Length >= 1500)
            {
                return new HashedImageRef(stream, ".jpg");
            }

            //don't bother putting back the converted image ref, leave it alone :)
            return HashedImageRef.EMPTY_IMAGE;
        }

        public void Exit()
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// The folder name is localized through Local.GetString and placed under the user's
        /// Documents folder.
        /// </summary>
        public string DefaultFoldersPath => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), Local.GetString("Quaratia"));

        /// <summary>
        /// Opens the URL through the microsoft-edge: protocol. If that throws, it retries through
        /// cmd start with the URL escaped for the command line.
        /// </summary>
        private static void ShowUrlInEdgeBrowser(string url)
        {
            try
            {
                Process.Start("microsoft-edge:" + url);
            }
            catch
            {
                //yet another round of Edge insanity. can't believe this is really necessary 
                //although purposeful, we also can decide to open https url in default browser https://docs.microsoft.com/en-us/microsoft-edge/deploy/available-policies#allow-urls-with-unknown-protocol-handlers-to-open-in-default-browsers
                url = url.Replace("\"", "%22").Replace("^", "^^").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>");
                Process.Start(new ProcessStartInfo("cmd", ("/c start microsoft-edge:" + url)) { CreateNoWindow = true });
            }
        }


        /// <summary>
        /// Shell-executes the URL with its default handler. If that throws, cmd start is tried; the
        /// empty quoted title is needed because start takes the first quoted argument as a window
        /// title.
        /// </summary>
        public void ShowUrlInDefaultBrowser(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch
            {
                try
                {
                    //this is just some weird bug, even though it says CreateNoWindow, still pops up a console window
                    //but it works (link does get opened) so leave it
                    Process.Start(new ProcessStartInfo("cmd", "/c start \"\" \"" + url.Replace("\"", "%22") + "\"") { CreateNoWindow = true });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Only a Win32Exception from the fallback is rewrapped, with the URL in its
                    // message; other exceptions propagate unchanged.
                    throw new Exception("url:" + url);
                }
            }
        }

        /// <summary>
        /// A path with an extension is passed with /select so Explorer opens the parent folder and
        /// highlights the file; a path without one is opened as a folder. An empty string opens
        /// Explorer's default view.
        /// </summary>
        public void ShowFileBrowser(string fileToSelect = "")
        {
            try
            {
                if (fileToSelect.Any())
                {
                    var fileArg = (Path.HasExtension(fileToSelect) ? "/select,\"" + fileToSelect + "\"" : fileToSelect);
                    Process.Start("explorer.exe", fileArg);
                }
                else
                    Process.Start("explorer.exe");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Wraps the Win32Exception with its codes, base exception, target site and data so
                // the failing path shows in the report; the original stays attached as the inner
                // exception.
                throw new Exception($"Win32Exception starting: {fileToSelect}\n Error Code: {ex.ErrorCode}, NativeErrorCode: {ex.NativeErrorCode}" +
                                    $"\n BaseException: {ex.GetBaseException()}" +
                                    $"\n TargetSite: {ex.TargetSite}" +
                                    $"\n Data: {ex.Data}", ex);
            }
        }

        /// <summary>
        /// UseShellExecute is false, so the path must name an executable, not a document or URL;
        /// the started Process is not returned.
        /// </summary>
        public void RunApplication(string pathToApplication, string arguments)
        {
            var psi = new ProcessStartInfo() { Arguments = arguments, FileName = pathToApplication, UseShellExecute = false };
            Process.Start(psi);
        }
        
        //should this go in a worker thread and invoke the action
        public Trapper TrapAutoreleasePool(GCLevel gcLevel)
        {
            var result = new Trapper(() => AxGC.FullGCBitmap(gcLevel));
            return result;
        }

        public bool IsFileReadOnly(FileInfo fileInfo) => fileInfo.IsReadOnly;

        public Stream CreateLargeMemoryStream() => new MemoryStream();

        /// <summary>
        /// Does nothing while the cursor is hijacked. Null selects the default cursor, and Arrow
        /// and Default both map to the arrow. Grab, resize and custom types are looked up by
        /// CursorResourceName in the table from LoadCursors, and a name not loaded there makes the
        /// Dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public override void SetCursor(AxCursor cursor)
        {
            if (CursorHijacked) return;

            if (cursor == null)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return;
            }

            switch (cursor.CursorType)
            {
                case AxCursorType.Arrow:
                case AxCursorType.Default:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;
                    break;
                case AxCursorType.Cross:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Cross;
                    break;
                case AxCursorType.Wait:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    break;
                case AxCursorType.IBeam:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.IBeam;
                    break;
                case AxCursorType.Hand:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Hand;
                    break;
                case AxCursorType.SizeNWSE:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeNWSE;
                    break;
                case AxCursorType.SizeNS:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeNS;
                    break;
                case AxCursorType.SizeNESW:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeNESW;
                    break;
                case AxCursorType.SizeWE:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeWE;
                    break;
                case AxCursorType.SizeAll:
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeAll;
                    break;
                case AxCursorType.GrabHand:
                case AxCursorType.GrabHandClosed:
                case AxCursorType.ResizeLeft:
                case AxCursorType.ResizeRight:
                case AxCursorType.ResizeUp:
                case AxCursorType.ResizeDown:
                case AxCursorType.Custom:
                    System.Windows.Forms.Cursor.Current = CURSORS_DICTIONARY[cursor.CursorResourceName];
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads cursor resources from the assembly that defines AxPlatform, not from this one.
        /// </summary>
        private void LoadCursors()
        {
            var assembly = Assembly.GetAssembly(typeof(AxPlatform));
            const string prefix = "Quaratia.Platform.Resources.Cursors.";
            // Resources are keyed by name after the prefix.
            // "Quaratia.Platform.Resources.Cursors.X.cur" is stored as "X.cur". The dictionary is
            // static, so a later instance overwrites the same keys.
            foreach (string manifestResourceName in assembly.GetManifestResourceNames().Where(x => x.StartsWith(prefix) && x.EndsWith(".cur")).ToList())
            {
                string resName = manifestResourceName.Replace(prefix, "");
                System.Windows.Forms.Cursor newCursor = new System.Windows.Forms.Cursor(assembly.GetManifestResourceStream(manifestResourceName));
                CURSORS_DICTIONARY[resName] = newCursor;
            }
        }

        /// <summary>
        /// Adds the query string only when it is non-empty; "a=1" gives the training link followed
        /// by "?a=1".
        /// </summary>
        public string GetOnlineTrainingUrl(string querystring = "") =>
            Localizations.TRAINING_LINK + (string.IsNullOrEmpty(querystring) ? "" : "?" + querystring);

        public string GetOnlineTutorialsUrl() => Localizations.TUTORIALS_LINK; 

        public string GetOnlineVideosUrl() => Localizations.VIDEOS_LINK;

        public string GetOnlineForumUrl() => Localizations.FORUM_LINK;

        public string GetOnlineSearchUrl() => Localizations.SEARCH_LINK;

        /// <summary>
        /// Lists browsers registered under StartMenuInternet, trying the 32-bit registry view first
        /// and then the native one. Each entry's default value is matched, ignoring case, against
        /// firefox, then safari, then chrome, and other browsers are skipped. Any exception ends
        /// the scan and returns what was collected so far.
        /// </summary>
        public Dictionary<Browser, string> GetInstalledBrowsers()
        {
            var results = new Dictionary<Browser, string>();
            try
            {
                RegistryKey browsers = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Clients\StartMenuInternet")
                                       ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");
                if (browsers == null)
                {
                    return results;
                }
                foreach (string browser in browsers.GetSubKeyNames())
                {
                    RegistryKey browserKey = browsers.OpenSubKey(browser);
                    string value = (string)browserKey?.GetValue(null);
                    if (!string.IsNullOrEmpty(value))
                    {
                        Browser browserType;
                        if (value.ToLower().Contains("firefox"))
                        {
                            browserType = Browser.Firefox;
                        }
                        else if (value.ToLower().Contains("safari"))
                        {
                            browserType = Browser.Safari;
                        }
                        else if (value.ToLower().Contains("chrome"))
                        {
                            browserType = Browser.Chrome;
                        }
                        else
                        {
                            continue;
                        }

                        // The launch command comes from the entry's shell\open\command default
                        // value; a later entry of the same type overwrites an earlier one.
                        string browserPath = (string)browserKey.OpenSubKey(@"shell\open\command")?.GetValue(null);
                        if (browserPath.Any())
                        {
                            results[browserType] = browserPath;
                        }
                    }
                }
                // Edge is checked only on Windows 10 or later, by the presence of the
                // microsoft-edge protocol class; its value is a fixed placeholder, because
                // OpenPrototype launches Edge without a path.
                if (AxPlatform.Information.GetOSVersion() < W32PlatformInformation.OSVersionWindows10)
                    return results;
                //detect Windows 10 Edge: https://support.microsoft.com/en-us/help/16197/microsoft-edge-what-causes-it
                if (Registry.ClassesRoot.OpenSubKey("microsoft-edge") != null)
                    results[Browser.MicrosoftEdge] = "ValueNotNeeded";
            }
            catch {}
            return results;
        }


        public override void OpenPrototype(string url, Browser browser)
        {
            if (browser != Browser.None)
            {
                var browsers = AxPlatform.Services.GetInstalledBrowsers();
                if (!browsers.ContainsKey(browser))
                    browser = Browser.Default;

                if (browser == Browser.MicrosoftEdge)
                {
                    if (url.StartsWith("file://"))
                    {
                        var manager = new ApplicationActivationManager();
                        string appId = "Microsoft.MicrosoftEdge_8wekyb3d8bbwe!MicrosoftEdge";
                        uint pid;
                        manager.ActivateApplication(appId, url, ActivateOptions.AO_NONE, out pid);
                    }
                    else
                    {
                        ShowUrlInEdgeBrowser(url);
                    }
                }
                else
                {
                    base.OpenPrototype(url, browser);
                }
            }
        }

        public void CheckMemory()
        {   
            //not available on W32
        }

        /// <summary>
        /// Adds up the area of the rect that overlaps each screen's working area and needs more
        /// than 95% coverage; a 100x100 rect with 9,600 visible pixels gives 0.96 and passes.
        /// </summary>
        public bool IsRectOnScreens(Rect rect) => System.Windows.Forms.Screen.AllScreens.Sum(screen => rect.Intersection(screen.WorkingArea.ToAxRect()).Area) / rect.Area > 0.95;

        /// <summary>
        /// Returns the working area, which excludes the taskbar, of the screen nearest the point.
        /// </summary>
        public Rect ScreenRectFromPoint(Point point) => System.Windows.Forms.Screen.FromPoint(point.ToW32Point()).WorkingArea.ToAxRect();

        /// <summary>
        /// Converts the pixels below y into host units by dividing by the host's scale, which is 1
        /// for a host that is not a DxHost; a working-area height of 1040, y of 240 and scale of 2
        /// give 400.
        /// </summary>
        public double GetAvailableScreenBelow(Point screenPoint, double y, WindowlessControlHost host)
        {
            float scale = (host as DxHost)?.Control.Scale() ?? 1.0f;
            var result = Math.Round((ScreenRectFromPoint(screenPoint).Height - y) / scale);
            return result;
        }

        public double GetScreenScale(WindowlessControlHost host)
        {
            return (host as DxHost)?.Control.Scale() ?? 1.0f;
        }

        /// <summary>
        /// Restart Manager needs Windows Vista (version 6.0) or later, so older systems, and
        /// exceptions that are not IOException, are returned unchanged. When Restart Manager names
        /// the file, the exception is replaced with one that carries the ids of the processes
        /// holding it and the error codes.
        /// </summary>
        public Exception CheckForFileException(Exception e)
        {
            if (Environment.OSVersion.Version.ToAxVersion() < new AxVersion(6, 0, 0, 0))
                return e;

            var ioex = e as IOException;
            if (ioex == null)
                return e;

            List<string> processIDHoldingLock = RestartManager.GetFileException(ioex, out string fileName, out int ioErrorCode, out int win32ErrorCode);
            if (!fileName.IsEmpty())
                return new AxProcessHoldingFileException(ioex, processIDHoldingLock, fileName, ioErrorCode, win32ErrorCode);

            return e;
        }

        /// <summary>
        /// NAT traversal is turned off only on Vista or later; earlier systems leave the listener
        /// untouched.
        /// </summary>
        public void DisallowNatTraversal(TcpListener listener)
        {
            if (AxPlatform.Information.GetOSVersion() >= W32PlatformInformation.OSVersionWindowsVista) //Windows2000, XP not supported
            {
                listener.AllowNatTraversal(false);
            }
        }

        /// <summary>
        /// Translates a key into the character it types on the current keyboard layout, returning a
        /// space for a dead key or a key with no translation. When two or more characters come
        /// back, only the first is kept.
        /// </summary>
        public char GetCharFromKey(AxKeys axKey)
        {
            var vKey = axKey.VirtualKey();
            var result = ' ';

            var kbState = new byte[256];
            GetKeyboardState(kbState);
            //clear control keys since we want the basic letter
            kbState[17] = 0; //VK_CONTROL
            kbState[18] = 0; //VK_MENU
            var scanCode = MapVirtualKey((uint)vKey, MapType.MAPVK_VK_TO_VSC);
            // The buffer capacity of 2 is passed as cchBuff, so ToUnicode writes at most two
            // characters.
            var cc = new StringBuilder(2);
            
            switch (ToUnicode((uint)vKey, scanCode, kbState, cc, cc.Capacity, 0))
            {
                case -1: // Dead key, do nothing, maybe?
                    break;
                case 0: // No translation, do nothing
                    break;
                case 1: // Translation (1 character)
                    result = cc[0];
                    break;
                default: // Translation (2 characters), print the base character
                    result = cc[0];
                    break;
            };

            return result;
        }

        /// <summary>
        /// Only SVG to PNG is supported. When a target size is given, each side is raised to at
        /// least 2. A size of 2 or less on either side is applied by resizing after reading;
        /// otherwise the SVG is rendered directly at the target size. A target of 100x50 renders at
        /// 100x50, and 1x50 becomes 2x50 through Resize.
        /// </summary>
        public override Stream ConvertImage(Stream sourceImageStream, AxImageFormat sourceImageFormat, Size targetSize, AxImageFormat targetImageFormat)
        {
            if (sourceImageFormat != AxImageFormat.Svg || targetImageFormat != AxImageFormat.Png)
                throw new NotSupportedException($"Don't know how to convert from {sourceImageFormat} to {targetImageFormat}");

            var pngWidth = 0;
            var pngHeight = 0;
            var resizeAfterRead = false;
            if (!targetSize.IsEmptySize)
            {
                pngWidth = (int)targetSize.Width.Max(2);
                pngHeight = (int)targetSize.Height.Max(2);
                resizeAfterRead = pngWidth <= 2 || pngHeight <= 2;
            }

            // The transparent background keeps SVG areas without fill transparent in the PNG.
            var readSettings = new MagickReadSettings { BackgroundColor = MagickColors.None };
            if (!resizeAfterRead)
            {
                readSettings.Width = pngWidth;
                readSettings.Height = pngHeight;
            }

            var pngStream = new MemoryStream();
            // The source is rewound because it may already have been read; the output is rewound
            // before returning, and the caller owns the new MemoryStream.
            sourceImageStream.Seek(0, SeekOrigin.Begin);
            using (var magickImage = new MagickImage(sourceImageStream, readSettings))
            {
                if (resizeAfterRead)
                    magickImage.Resize(pngWidth, pngHeight);
                magickImage.Format = MagickFormat.Png;
                magickImage.Write(pngStream);
            }
            pngStream.Seek(0, SeekOrigin.Begin);

            return pngStream;
        }

        public AxFont GetThemeFont(string family, double sizeInPoints) => new AxFont(family, sizeInPoints);

        [DllImport("AxImageMagick.dll", CallingConvention= CallingConvention.Cdecl)]
        public static extern void AxConvertSvgToPng(byte[] svgData, int svgDataLength, int pngHeight, int pngWidth, out IntPtr pngPtr, out int pngDataLength);
        
        //pass null to get current
        [DllImport("CORE_RL_magick_.dll",  CallingConvention = CallingConvention.Cdecl)]
        public static extern string GetMagickVersion(IntPtr setToNull);

        /// <summary>
        /// Lists processes whose name matches the entry assembly's file name and checks whether
        /// this process started first among them; when two instances run, only the one started
        /// earlier gets true.
        /// </summary>
        public bool IsPrimaryProcess
        {
            get
            {
                var entryAssembly = Assembly.GetEntryAssembly();

                var fileName = Path.GetFileNameWithoutExtension(entryAssembly.Location);
                var currentProcessList = Process.GetProcessesByName(fileName);
                var firstProcess = currentProcessList.MinimumItem(p => p.StartTime);
                return Process.GetCurrentProcess().Id == firstProcess.Id;
            }
        }

        /// <summary>
        /// Only a modal window that is a Windows Forms Form is activated; any other kind is left
        /// alone.
        /// </summary>
        public void ActivateCurrentDialog()
        {
            var modalWindow = AxPlatform.CurrentModalWindow;
            if (modalWindow is System.Windows.Forms.Form)
            {
                ((System.Windows.Forms.Form)modalWindow).Activate();
            }
        }

        public string EscapeFilePathToOpenInBrowser(string path) => "file:///" + path.Replace("\\", "/").Replace(" ", "%20");

        /// <summary>
        /// These explicit interface members map IPlatformServices calls directly onto the
        /// BaseServices implementations, adding no behavior of their own.
        /// </summary>
        WindowlessControl IPlatformServices.CurrentPopupTarget(WindowlessControlHost host) =>
            base.CurrentPopupTarget(host);

        void IPlatformServices.ShowPopupWindow(PopupContainerInfo info, Point screenLocation,
            WindowlessControlHost host) => base.ShowPopupWindow(info, screenLocation, host);

        void IPlatformServices.HidePopupWindow(WindowlessControlHost host) =>
            base.HidePopupWindow(host);

        Point IPlatformServices.GetPopupLocation(PopupContainerInfo info) => base.GetPopupLocation(info);

        void IPlatformServices.HijackCursor(AxCursor cursor, bool force) =>
            base.HijackCursor(cursor, force);

        void IPlatformServices.ReleaseCursor(AxCursor cursor) => base.ReleaseCursor(cursor);

        double IPlatformServices.GetSizeSideThreshold() => base.GetSizeSideThreshold();
    }
}
