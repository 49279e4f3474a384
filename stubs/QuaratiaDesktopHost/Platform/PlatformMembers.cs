// Stand-in for the desktop application's platform layer (not in this repository), continued: the
// members of the platform entry point, services, popups, windowless controls, commands, menus,
// dialogs and event arguments that the Windows platform (010) calls. Each keeps what is set on it
// and hands on what it is given; showing, hosting, routing and painting controls beyond their
// backgrounds are the application's own work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.WindowlessControls;

namespace Quaratia.Platform
{
    public static partial class AxPlatform
    {
        public static IPlatformServices Services { get; set; }
        public static IPlatformInformation Information { get; set; }
        public static Theme Theme => Theme.Current;
        public static object CurrentModalWindow { get; set; }

        /// <summary>Marks a feature the platform does not offer: the given value stands for it.</summary>
        public static T NotImplemented<T>(T value = default) => value;
        public static void NotImplemented() { }
    }

    public partial interface IPlatformServices
    {
        ApplicationFiles ApplicationFiles { get; }
        IClipboard Clipboard { get; }
        void SetCursor(AxCursor cursor);
        Rect ScreenRectFromPoint(Point point);
        AxDialogResult ShowMessageBox(string message, string title, AxMessageBoxButtons buttons, AxMessageBoxIcon icon);
        WindowlessControls.ITimer GetTimer(string source = "");
        Dictionary<Browser, string> GetInstalledBrowsers();
        Stream CreateLargeMemoryStream();
        IDataObjectProvider GetDataObjectProvider(bool forEditor = false);
        Stream ConvertImage(Stream sourceImageStream, AxImageFormat sourceImageFormat, Size targetSize, AxImageFormat targetImageFormat);
    }

    public partial interface IPlatformInformation
    {
        AxVersion GetOSVersion();
        int HorizontalScrollBarHeight { get; }
        string GetTypefaceFullName(FontProps props);
    }

    public partial interface IClipboard
    {
        void SetDataObject(AxDataObject dataObject);
        AxDataObject GetDataObject();
    }

    public partial interface IDataObjectProvider
    {
        object NativeObject { get; }
        object GetData(string format);
        bool GetDataPresent(string format);
        void SetData(string format, object data);
    }

    public partial interface IPlatformObject
    {
        object NativeObject { get; }
    }

    /// <summary>Data handed between the clipboard, drag and drop and the editors, kept by its platform provider.</summary>
    public partial class AxDataObject
    {
        /// <summary>An empty data object of the platform.</summary>
        public AxDataObject()
            : this(AxPlatform.Services.GetDataObjectProvider())
        {
        }

        public AxDataObject(IDataObjectProvider provider)
        {
            Provider = provider;
        }

        public IDataObjectProvider Provider { get; }
        public object GetData(string format) => Provider.GetData(format);
        public bool GetDataPresent(string format) => Provider.GetDataPresent(format);

        /// <summary>The attributed string stored as text in the data, or null when there is none.</summary>
        public AxAttributedString LoadAttrStringFromData(object owner)
        {
            var text = (GetDataPresent("UnicodeText") ? GetData("UnicodeText") : GetData("Text")) as string;
            return text == null ? null : AxAttributedString.FromText(text);
        }
    }

    public partial class AxVersion : IComparable<AxVersion>
    {
        public AxVersion(int major, int minor, int build, int revision)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Build { get; }
        public int Revision { get; }

        public int CompareTo(AxVersion other)
        {
            if (other is null) return 1;
            var c = Major.CompareTo(other.Major);
            if (c == 0) c = Minor.CompareTo(other.Minor);
            if (c == 0) c = Build.CompareTo(other.Build);
            if (c == 0) c = Revision.CompareTo(other.Revision);
            return c;
        }

        public static bool operator <(AxVersion a, AxVersion b) => a.CompareTo(b) < 0;
        public static bool operator >(AxVersion a, AxVersion b) => a.CompareTo(b) > 0;
        public static bool operator <=(AxVersion a, AxVersion b) => a.CompareTo(b) <= 0;
        public static bool operator >=(AxVersion a, AxVersion b) => a.CompareTo(b) >= 0;
        public override string ToString() => $"{Major}.{Minor}.{Build}.{Revision}";
    }

    public static partial class AxVersionFunctions
    {
        public static AxVersion ToAxVersion(this Version version) =>
            new AxVersion(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    public partial class AxCursor
    {
        public AxCursor(AxCursorType cursorType, string cursorResourceName = null)
        {
            CursorType = cursorType;
            CursorResourceName = cursorResourceName;
        }

        public static AxCursor Default { get; } = new AxCursor(AxCursorType.Default);
        public static AxCursor IBeam { get; } = new AxCursor(AxCursorType.IBeam);

        public AxCursorType CursorType { get; }
        public string CursorResourceName { get; }
    }

    public partial class Capabilities
    {
        public static Capabilities None { get; } = new Capabilities();

        public bool AllowLinks { get; set; }

        public bool Links() => AllowLinks;
    }

    public partial class AxCancelEventArgs
    {
        public AxCancelEventArgs()
        {
        }

        public AxCancelEventArgs(bool handled)
        {
            Handled = handled;
        }

        public bool Handled { get; set; }
    }

    public partial class AxKeyEventArgs
    {
        public AxKeyEventArgs(Quaratia.Constants.AxKeys keyData)
        {
            KeyData = keyData;
        }

        public Quaratia.Constants.AxKeys KeyData { get; }
        public Quaratia.Constants.AxKeys KeyCode => KeyData & ~(Quaratia.Constants.AxKeys.Shift | Quaratia.Constants.AxKeys.Control | Quaratia.Constants.AxKeys.Alt);
        public bool Shift { get; set; }
        public bool Control { get; set; }
        public bool Alt { get; set; }
        public bool Handled { get; set; }
        public bool IsFromTextEditor { get; set; }
    }

    public partial class AxTextInputEventArgs
    {
        public AxTextInputEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; }
        public bool Handled { get; set; }
    }

    public partial class AxPointEventArgs
    {
        public AxPointEventArgs(Point point)
        {
            Point = point;
        }

        public Point Point { get; }
    }

    public partial class AxDragEventArgs : EventArgs
    {
        public AxDragEventArgs(AxDataObject data, AxDragDropEffects allowedEffect, AxDragDropEffects effect, Point location)
        {
            Data = data;
            AllowedEffect = allowedEffect;
            Effect = effect;
            Location = location;
        }

        public AxDataObject Data { get; }
        public AxDragDropEffects AllowedEffect { get; }
        public AxDragDropEffects Effect { get; set; }
        public Point Location { get; set; }
    }

    public partial class MouseEventArgs
    {
        public MouseEventArgs(AxMouseButtons button, int clicks, Point location, double deltaX, int deltaY, int timestamp, double magnification = 0, bool finishGesture = false)
        {
            Button = button;
            Clicks = clicks;
            Location = location;
            DeltaX = deltaX;
            Delta = deltaY;
            Timestamp = timestamp;
            Magnification = magnification;
            FinishGesture = finishGesture;
        }

        public AxMouseButtons Button { get; }
        public int Clicks { get; }
        public Point Location { get; set; }
        public double DeltaX { get; }
        public int Delta { get; }
        public int Timestamp { get; }
        public double Magnification { get; }
        public bool FinishGesture { get; }
        public bool Handled { get; set; }

        /// <summary>Moves the location to the given one until disposed.</summary>
        public IDisposable TrapLocation(Point location)
        {
            var old = Location;
            Location = location;
            return new Quaratia.Utils.Trapper(() => Location = old);
        }

        /// <summary>Scales the location by the factor until disposed.</summary>
        public IDisposable TrapScale(double scale) => TrapLocation(Location * scale);
    }

    public partial class CancelableMouseEventArgs
    {
        public CancelableMouseEventArgs(System.Drawing.Point location, MouseEventArgs mouseArgs)
            : base(mouseArgs.Button, mouseArgs.Clicks, mouseArgs.Location, mouseArgs.DeltaX, mouseArgs.Delta, mouseArgs.Timestamp)
        {
            MouseArgs = new PlainMouseArgs(location);
        }

        public PlainMouseArgs MouseArgs { get; }
        public bool Cancel { get; set; }

        public partial class PlainMouseArgs
        {
            public PlainMouseArgs(System.Drawing.Point location) { Location = location; }
            public System.Drawing.Point Location { get; }
        }
    }

    /// <summary>Global low-level mouse hooks: raises the events for mouse input anywhere while bound.</summary>
    public partial class Hooks
    {
        public event EventHandler<CancelableMouseEventArgs> MouseDown;
        public event EventHandler<CancelableMouseEventArgs> MouseUp;
        public event EventHandler<CancelableMouseEventArgs> MouseMove;

        public void BindHooks() { }
        public void UnbindHooks() { }

        public void OnMouseDown(CancelableMouseEventArgs e) => MouseDown?.Invoke(this, e);
        public void OnMouseUp(CancelableMouseEventArgs e) => MouseUp?.Invoke(this, e);
        public void OnMouseMove(CancelableMouseEventArgs e) => MouseMove?.Invoke(this, e);
    }

    public partial interface IRichTextServices
    {
    }
}

namespace Quaratia.Platform.CommonDialogs
{
    public partial class CommonDialogInfo
    {
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }
    }

    public partial class AxSaveFileDialogInfo
    {
        public string InitialDirectory { get; set; }
        public string DefaultExt { get; set; }
    }

    public partial class AxOpenFileDialogInfo
    {
        public bool Multiselect { get; set; }
        public string[] FileNames { get; set; }
        public event EventHandler<AxCancelEventArgs> FileOk;
        public void FireFileOk(AxCancelEventArgs e) => FileOk?.Invoke(this, e);
    }

    public partial class AxOpenFolderDialogInfo
    {
        public string Description { get; set; }
        public string FolderName { get; set; }
    }
}

namespace Quaratia.Platform.WindowlessControls
{
    public partial interface ITimer : IDisposable
    {
        bool Repeats { get; set; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }

    public partial interface IPopupWindow
    {
        PopupContainerInfo ContainerInfo { get; }
        Point AxLocation { get; set; }
        void Close();
    }

    public partial interface IWindowlessHostingProvider
    {
        void ShowContextMenu(Quaratia.Platform.Component.Menus.MenuItem menu, Rect rect);
    }

    /// <summary>What a popup shows and how: its content, owner, placement and closing rules.</summary>
    public partial class PopupContainerInfo
    {
        public WindowlessControl PopupContent { get; set; }
        public IWindow Owner { get; set; }
        public WindowlessControl TargetControl { get; set; }
        public WindowlessControl DragControl { get; set; }
        public AxCursor DragCursor { get; set; }
        public StartupLocationMode StartupLocation { get; set; }
        public Point StartupOffset { get; set; }
        public Point Location { get; set; }
        public Size DisplaySize { get; set; }
        public bool Visible { get; set; }
        public bool AllowsFocus { get; set; }
        public double Opacity { get; set; } = 1;
        public bool ShowInTaskbar { get; set; }
        public bool HideShadow { get; set; }
        public bool TransparentBackground { get; set; }
        public bool CaptureMouseEvents { get; set; }
        public bool CloseOnOuterMouseClick { get; set; } = true;
        public bool CloseOnOuterMouseWheel { get; set; } = true;
        public bool DisposeContentOnClose { get; set; }
        public bool MaintainLocationOnResize { get; set; }

        public void OnBeforeShown(EventArgs e) { }

        public bool IsInTargetControl(Point screenPoint, bool includeDeadZone) =>
            TargetControl?.Host != null && new Rect(TargetControl.Host.HostPointToScreenPoint(TargetControl.Location), TargetControl.Size).Contains(screenPoint);

        public bool CaptureMouseEventsAtPoint(Point screenPoint, bool includeDeadZone = false) => CaptureMouseEvents;
    }

    public partial class WindowlessControl
    {
        public WindowlessControlHost Host { get; set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public event EventHandler HostBound;
        public event EventHandler<MouseEventArgs> MouseDown;

        public void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);

        public bool Focus()
        {
            if (Host == null) return false;
            Host.FocusedControl = this;
            return true;
        }

        public Point PointToScreen(Point p) => Host?.HostPointToScreenPoint(Location + p) ?? Location + p;

        /// <summary>The screen rectangles in which clicks do not count as outside the control.</summary>
        public List<Rect> DeadZone() => new List<Rect>();
    }

    public partial class NativeControlContainer : WindowlessControl
    {
        public INativeControlAdapter Adapter { get; set; }
        public Point OffsetPoint { get; set; }
        public Size OffsetSize { get; set; }
        public bool Visible { get; set; } = true;

        public Point PointToHost(Point p, bool includeScroll) => Location + p;
        public void SyncNativeControlProperties() => Host?.SyncNativeControlProperties(this);

        // The native control's input is handed to the container's listeners; no part listens.
        public void DoNativeControlCommandKeyPressed(AxKeyEventArgs e) { }
        public void DoNativeControlKeyUp(AxKeyEventArgs e) { }
        public void DoNativeControlTextInput(AxTextInputEventArgs e) { }
        public void DoNativeControlPreviewGotFocus(AxCancelEventArgs e) { }
        public void DoNativeControlGotFocus(EventArgs e) { }
        public void DoNativeControlPreviewLostFocus(AxCancelEventArgs e) { }
        public void DoNativeControlLostFocus(EventArgs e) { }
    }

    public abstract partial class WindowlessControlHost
    {
        private WindowlessControl _CapturedControl;

        /// <summary>The control under the point, the last added first.</summary>
        protected WindowlessControl ControlAt(Point p) => Controls.LastOrDefault(c => new Rect(c.Location, c.Size).Contains(p));

        private void Route(MouseEventArgs e, Action<WindowlessControl> action)
        {
            var target = _CapturedControl ?? ControlAt(e.Location);
            if (target != null) action(target);
        }

        public void DoHost_MouseDown(MouseEventArgs e) => Route(e, c => { _CapturedControl = c; c.OnMouseDown(e); });
        public void DoHost_MouseUp(MouseEventArgs e) => _CapturedControl = null;
        public void DoHost_MouseMove(MouseEventArgs e) { }
        public void DoHost_MouseDoubleClick(MouseEventArgs e) => Route(e, c => c.OnMouseDown(e));
        public void DoHost_MouseWheel(MouseEventArgs e) { }
        public void DoHost_MouseLeave() { }
        public void DoHost_PinchZoom(MouseEventArgs e) { }
        public void DoHost_ReleaseCapture() => _CapturedControl = null;
        public void DoHost_Resize() => OnContainerResize();
        // Only the controls' backgrounds, in the theme's background colour; what they draw is the application's.
        public void DoHost_Paint(IGraphics graphics) => Controls.ForEach(c => graphics.FillRect(new AxSolidBrush(Theme.ColorProfile.PrimaryBackgroundColor), new Rect(c.Location, c.Size)));
        public void OnContainerResize() { }
        public void DoHost_KeyUp(AxKeyEventArgs e) { }
        public void DoHost_CommandKeyPressed(AxKeyEventArgs e, object source) { }
        public void DoHost_TextInput(AxTextInputEventArgs e, object source) { }
        public void DoHost_DragOver(AxDragEventArgs e) { }
        public void DoHost_DragDrop(AxDragEventArgs e) { }
        public void DoHost_DragLeave() { }
        public void RequestEditableUpdate() { }

        public void RemoveControl(WindowlessControl control, bool dispose)
        {
            Controls.Remove(control);
            if (dispose) (control as IDisposable)?.Dispose();
        }
    }
}

namespace Quaratia.Platform.Controls
{
    public partial interface IControlledEditor
    {
    }
}

namespace Quaratia.Platform.Component.Commands
{
    /// <summary>The state of a button command: its shortcut, its value and the Fired event.</summary>
    public partial class ButtonCommandInfo
    {
        public ButtonCommandInfo()
        {
        }

        public ButtonCommandInfo(CommandShortcut shortcut)
        {
            Shortcut = shortcut;
        }

        public CommandShortcut Shortcut { get; }
        public object Value { get; set; }
        public event EventHandler Fired;
        public void Fire() => Fired?.Invoke(this, EventArgs.Empty);
    }

    public partial class Command
    {
        public Command(string name, ButtonCommandInfo info)
        {
            Name = name;
            Info = info;
        }

        public string Name { get; }
        public ButtonCommandInfo Info { get; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public partial class CommandShortcut
    {
        public CommandShortcut(Quaratia.Constants.AxKeys modifiers, Quaratia.Constants.AxKeys key)
        {
            Localized = modifiers | key;
        }

        public CommandShortcut(Quaratia.Constants.AxKeys keys)
        {
            Localized = keys;
        }

        public Quaratia.Constants.AxKeys Localized { get; }
    }

    public partial class Controller
    {
        public static Command InsertLink { get; } = new Command(nameof(InsertLink), new ButtonCommandInfo());
    }
}

namespace Quaratia.Platform.Component.Menus
{
    public partial class MenuItem
    {
        public MenuItem()
        {
        }

        public MenuItem(string text, Quaratia.Platform.Component.Commands.Command command = null, IImage icon = null)
        {
            Text = text;
            Command = command;
            Icon = icon;
        }

        public string Name { get; set; }
        public string Text { get; set; }
        public IImage Icon { get; set; }
        public Quaratia.Platform.Component.Commands.Command Command { get; }
        public List<MenuItem> Items { get; } = new List<MenuItem>();
        public bool IsSeparator => Text == "-";
        public bool Enabled => Command?.Enabled ?? true;
        public bool Visible => Command?.Visible ?? true;

        public void PerformClick() => Command?.Info.Fire();
    }

    public partial class ContextMenu : MenuItem
    {
        /// <summary>A menu of one item a name; a name with no command ("-") is a separator.</summary>
        public static ContextMenu CreateContextMenu(string name, string[] itemNames, Dictionary<string, Quaratia.Platform.Component.Commands.Command> commands, string[] commandNames, IImage[] icons)
        {
            var menu = new ContextMenu { Name = name };
            for (var i = 0; i < itemNames.Length; i++)
            {
                var commandName = i < commandNames.Length ? commandNames[i] : null;
                commands.TryGetValue(commandName ?? "", out var command);
                menu.Items.Add(new MenuItem(itemNames[i], command, icons != null && i < icons.Length ? icons[i] : null));
            }
            return menu;
        }
    }
}
