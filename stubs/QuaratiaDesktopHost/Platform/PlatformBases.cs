// Stand-in for the desktop application's platform base classes (not in this repository) that the
// Windows platform (010) derives from: the windowless control host and its paint nodes, the
// application files, the theme and the shared platform services. Each keeps the state its subclasses
// set and read back; the rest are the plain defaults a subclass overrides.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.WindowlessControls;

namespace Quaratia.Platform
{
    public partial class ApplicationFiles
    {
        public virtual string ExecutingPath => Environment.ProcessPath;
        public string AppTemporaryPath { get; set; }
        public string BackupPath { get; set; }
        public string RunningInstanceTemporaryPath { get; set; }
        public virtual string TrialInfoFilePath => AppTemporaryPath;
        public virtual string AppIPCPath => Path.Combine(AppTemporaryPath ?? Path.GetTempPath(), "IPC");
        public virtual string DownloadsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        protected virtual string LegacyGetTempPath() => Path.GetTempPath();
        protected virtual string GetTempPath() => Path.GetTempPath();

        /// <summary>Sets the temporary, backup and running-instance folders under the temporary path and creates them.</summary>
        public virtual void Initialize()
        {
            AppTemporaryPath = GetTempPath();
            BackupPath = Path.Combine(AppTemporaryPath, "Backup");
            RunningInstanceTemporaryPath = Path.Combine(AppTemporaryPath, Environment.ProcessId.ToString());
            Directory.CreateDirectory(BackupPath);
            Directory.CreateDirectory(RunningInstanceTemporaryPath);
        }

        public virtual void LockInstanceTempFolder() { }
        public virtual void UnlockInstanceTempFolder() { }
    }

    public partial class Theme
    {
        private static readonly Quaratia.Event.AxWeakEvent _ColorModeChanged = new Quaratia.Event.AxWeakEvent();

        protected Theme()
        {
        }

        public Theme(IPlatformServices services)
        {
            Services = services;
            Current = this;
        }

        public static Theme Current { get; set; }
        public IPlatformServices Services { get; }

        public event EventHandler ColorModeChanged { add => _ColorModeChanged.Add(value, false); remove => _ColorModeChanged.Remove(value); }

        public virtual double TEXT_SCALE => 1.0;
        public virtual double AddedMouseOverScrollbarCornerRadius => 0;
        public virtual double ScrollbarWidthMouseOver => 10;
        public virtual double ScrollHotZoneSize => 10;
    }

    /// <summary>Platform services shared by every platform: popups, cursors, prototypes and image conversion.</summary>
    public abstract partial class BaseServices
    {
        private readonly Dictionary<WindowlessControlHost, IPopupWindow> _Popups = new Dictionary<WindowlessControlHost, IPopupWindow>();

        protected abstract IPopupWindow CreatePopup(PopupContainerInfo info, Drawing.AxPoint locationOnScreen);
        protected abstract void ShowPopup(IPopupWindow popup);
        protected abstract void ResizePopup(IPopupWindow popup);
        protected abstract void ResetPopupLocation(IPopupWindow popup);
        public abstract void SetCursor(AxCursor cursor);

        public WindowlessControl CurrentPopupTarget(WindowlessControlHost host) =>
            host != null && _Popups.TryGetValue(host, out var popup) ? popup.ContainerInfo?.TargetControl : null;

        public void ShowPopupWindow(PopupContainerInfo info, Point screenLocation, WindowlessControlHost host)
        {
            var popup = CreatePopup(info, screenLocation);
            if (host != null) _Popups[host] = popup;
            ShowPopup(popup);
        }

        public void HidePopupWindow(WindowlessControlHost host)
        {
            if (host != null && _Popups.Remove(host, out var popup))
                popup.Close();
        }

        public Point GetPopupLocation(PopupContainerInfo info) => info.Location;

        /// <summary>The typeface name without the style words a font file may add to it.</summary>
        public static string CorrectTypefaceName(string name) => name?.Replace(" Regular", "").Trim();

        /// <summary>A PNG image re-encoded at most at the threshold size.</summary>
        protected Quaratia.Platform.ObjectPersistanceContext.HashedImageRef OptimizePng(Quaratia.Platform.ObjectPersistanceContext.HashedImageRef image, Size? resizeThreshold)
        {
            var display = image.DisplayImage;
            if (resizeThreshold is Size limit && (display.Size.Width > limit.Width || display.Size.Height > limit.Height))
            {
                var scale = Math.Min(limit.Width / display.Size.Width, limit.Height / display.Size.Height);
                display = AxPlatform.DrawingServices.ResizeImage(display, display.Size * scale);
            }
            return new Quaratia.Platform.ObjectPersistanceContext.HashedImageRef(display.SaveToStream(AxImageFormat.Png, false), ".png");
        }

        /// <summary>True while a hijacked cursor is shown; SetCursor then ignores other requests.</summary>
        protected bool CursorHijacked { get; private set; }

        public void HijackCursor(AxCursor cursor, bool force)
        {
            if (CursorHijacked && !force) return;
            CursorHijacked = false;
            SetCursor(cursor);
            CursorHijacked = true;
        }

        public void ReleaseCursor(AxCursor cursor)
        {
            CursorHijacked = false;
            SetCursor(AxCursor.Default);
        }

        public double GetSizeSideThreshold() => 4d;

        /// <summary>Opens the url with the program the system has for it.</summary>
        public virtual void OpenPrototype(string url, Browser browser)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public virtual Stream ConvertImage(Stream sourceImageStream, AxImageFormat sourceImageFormat, Size targetSize, AxImageFormat targetImageFormat) =>
            throw new NotSupportedException($"Don't know how to convert from {sourceImageFormat} to {targetImageFormat}");
    }
}

namespace Quaratia.Platform.WindowlessControls
{
    /// <summary>Hosts windowless controls in a native control: scroll state, focus, capture and the routed input.</summary>
    public abstract partial class WindowlessControlHost
    {
        private Size _ScrollFullSize;
        private readonly Quaratia.Event.AxWeakEvent _ScrollFullSizeChanged = new Quaratia.Event.AxWeakEvent();

        public static WindowlessControlHost FocusedHost { get; set; }

        public IWindowlessHostingProvider HostingProvider { get; set; }
        public bool RespondToMouseWheel { get; set; } = true;
        public string DebugSource { get; set; }
        public bool Finding { get; set; }
        public WindowlessControl FocusedControl { get; set; }
        public List<WindowlessControl> Controls { get; } = new List<WindowlessControl>();

        public event EventHandler ScrollFullSizeChanged { add => _ScrollFullSizeChanged.Add(value, false); remove => _ScrollFullSizeChanged.Remove(value); }

        public Size ScrollFullSize
        {
            get => _ScrollFullSize;
            set
            {
                _ScrollFullSize = value;
                _ScrollFullSizeChanged.Invoke(this, EventArgs.Empty);
            }
        }

        public virtual Size ScrollViewSize => Size.EMPTY;
        public virtual Size ContainerSize => Size.EMPTY;
        public virtual Point CurrentMousePosition => Point.EMPTY;
        public virtual bool IsFocusScope { get; set; }
        public virtual Point ScrollLocation { get; set; }

        public virtual void AddNativeControl(NativeControlContainer container) { }
        public virtual void RemoveNativeControl(NativeControlContainer container) { }
        public virtual void SyncNativeControlProperties(NativeControlContainer container) { }
        public virtual IGraphics CreateGraphics(LineHeightOptions lineHeight) => null;
        public virtual void DisappearingAnimation() { }
        public virtual AxDragDropEffects DoDragDrop(AxDataObject data, AxDragDropEffects effects) => AxDragDropEffects.None;
        public virtual void ShowToolTip(WindowlessControl control, Point location, string text) { }
        public virtual void HideToolTip() { }
        public virtual Point ScreenPointToHostPoint(Point rawScreen) => rawScreen;
        public virtual Point HostPointToScreenPoint(Point p) => p;
        public virtual void Invalidate(Rect rect) { }
        public virtual void RegisterPaintNode(PaintNode node) { }
        public virtual void Invalidate(PaintNode node, Rect? rect = null) { }
        public virtual IDisposable SuspendLayout() => null;
        protected virtual void CaptureHost() { }
        protected virtual bool FocusHost() => false;
        protected virtual void ReleaseHostCapture() { }
        protected virtual Point AdjustScrollLocation(Point p) => p;
        protected virtual void ApplyScroll(Point newLoc, Point oldLoc) { }

        /// <summary>Moves the scroll location to p, adjusted by the host, and applies the difference.</summary>
        protected void ScrollToLocation(Point p)
        {
            var oldLoc = ScrollLocation;
            var newLoc = AdjustScrollLocation(p);
            if (newLoc == oldLoc) return;
            ApplyScroll(newLoc, oldLoc);
        }

        public void AddControl(WindowlessControl control) => Controls.Add(control);
        public void RemoveControl(WindowlessControl control) => Controls.Remove(control);
    }
}

namespace Quaratia.Platform.Drawing
{
    /// <summary>A part of a host's drawing that is painted into a surface of its own.</summary>
    public partial class PaintNode
    {
        public string Name { get; set; }

        public virtual void Paint(IGraphics graphics) { }
    }
}
