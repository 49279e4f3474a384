// Stand-in for the desktop application's Win32 window framework (Quaratia.Win32Wrapper.Windows, not
// in this repository): a native child window whose messages arrive as typed packets, observers that
// see those packets first, and the packets themselves. Part 010 derives its drawing control and
// text editor from these types. Window creation and the message loop are the application's and are
// not rebuilt: the bodies here are the plain defaults a subclass falls back on.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Quaratia.Win32Wrapper.Core;
using Quaratia.Win32Wrapper.Drawing;
using Quaratia.Win32Wrapper.User32;

namespace Quaratia.Win32Wrapper.Windows
{
    public partial interface IHwndObserver
    {
        bool OnKey(EventedWindowCore window, ref KeyPacket packet);
        bool OnKeyChar(EventedWindowCore window, ref KeyCharPacket packet);
        bool OnIME(EventedWindowCore window, ref ImeCompositionPacket packet);
        bool OnMouseDoubleClick(EventedWindowCore window, ref MouseDoubleClickPacket packet);
        bool OnMouseButton(EventedWindowCore window, ref MouseButtonPacket packet);
        bool OnMouseMove(EventedWindowCore window, ref MousePacket packet);
        bool OnMouseWheel(EventedWindowCore window, ref MouseWheelPacket packet);
    }

    /// <summary>An observer that lets every packet through unless a subclass handles it.</summary>
    public partial class HwndObserverBase : IHwndObserver
    {
        public virtual bool OnKey(EventedWindowCore window, ref KeyPacket packet) => false;
        public virtual bool OnKeyChar(EventedWindowCore window, ref KeyCharPacket packet) => false;
        public virtual bool OnIME(EventedWindowCore window, ref ImeCompositionPacket packet) => false;
        public virtual bool OnMouseDoubleClick(EventedWindowCore window, ref MouseDoubleClickPacket packet) => false;
        public virtual bool OnMouseButton(EventedWindowCore window, ref MouseButtonPacket packet) => false;
        public virtual bool OnMouseMove(EventedWindowCore window, ref MousePacket packet) => false;
        public virtual bool OnMouseWheel(EventedWindowCore window, ref MouseWheelPacket packet) => false;
    }

    /// <summary>Registers a window class and creates windows of it.</summary>
    public partial class WindowFactory
    {
        public static WindowFactory Create(string className, WindowClassStyles styles = WindowClassStyles.None, IntPtr? icon = null, IntPtr? cursor = null, IntPtr background = default, string menuName = null, object procedure = null) =>
            new WindowFactory();

        public T CreateWindow<T>(Func<T> create, string text = null, IntPtr parent = default, WindowStyles styles = WindowStyles.None, WindowExStyles exStyles = WindowExStyles.None, object constructionParams = null)
            where T : EventedWindowCore
        {
            return create();
        }
    }

    public partial class VisibleChildConstructionParams
    {
    }

    /// <summary>A native window whose messages are split into packets and offered to observers.</summary>
    public abstract partial class EventedWindowCore : IDisposable
    {
        private readonly List<IHwndObserver> _Observers = new List<IHwndObserver>();

        public IntPtr Handle { get; protected set; }

        public void AddObserver(IHwndObserver observer) => _Observers.Add(observer);
        public void RemoveObserver(IHwndObserver observer) => _Observers.Remove(observer);
        protected IEnumerable<IHwndObserver> Observers => _Observers;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected virtual void OnSize(ref SizePacket packet) { }
        protected virtual void OnPaint(ref PaintPacket packet) { }
        protected virtual void OnMouseDoubleClick(ref MouseDoubleClickPacket packet) { }
        protected virtual void OnMouseButton(ref MouseButtonPacket packet) { }
        protected virtual void OnMouseMove(ref MousePacket packet) { }
        protected virtual void OnMouseWheel(ref MouseWheelPacket packet) { }
        protected virtual void OnMouseLeave(ref Packet packet) { }
        protected virtual void OnGesture(ref GesturePacket packet) { }
        protected virtual void OnKey(ref KeyPacket packet) { }
        protected virtual void OnKeyChar(ref KeyCharPacket packet) { }
        public virtual void ReleaseCapture() { }
    }

    public unsafe partial struct Packet
    {
        public IntPtr Hwnd;
        public Message* Message;
        public IntPtr Result { get => Message->Result; set => Message->Result = value; }
    }

    public unsafe partial struct SizePacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public Quaratia.Win32Wrapper.Drawing.Size Size;
    }

    public unsafe partial struct PaintPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
    }

    public unsafe partial struct DpiPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public int DpiX;
        public int DpiY;
    }

    public unsafe partial struct KeyPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public VirtualKey Key;
        public bool IsKeyDown;
        public VirtualKey? ImePreProcessKey;
    }

    public unsafe partial struct KeyCharPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public VirtualKey Key;
        public int CharCode;
        public bool IsDeadChar;
    }

    public unsafe partial struct MousePacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public Quaratia.Win32Wrapper.Drawing.Point Point;
        public MouseInputKeyStateFlags InputState;
        public bool IsButtonDown;
    }

    public unsafe partial struct MouseButtonPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public Quaratia.Win32Wrapper.Drawing.Point Point;
        public MouseInputKeyStateFlags InputState;
        public MouseButton Button;
        public bool IsButtonDown;
        public MouseButtonResult Result;
    }

    public unsafe partial struct MouseDoubleClickPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public Quaratia.Win32Wrapper.Drawing.Point Point;
        public MouseInputKeyStateFlags InputState;
        public MouseButton Button;
    }

    public unsafe partial struct MouseWheelPacket
    {
        public IntPtr Hwnd;
        public Message* Message;
        public Quaratia.Win32Wrapper.Drawing.Point Point;
        public MouseInputKeyStateFlags InputState;
        public int WheelDelta;
        public bool IsVertical;
    }

    public unsafe partial struct GesturePacket
    {
        public IntPtr Hwnd;
        public Message* Message;

        [DllImport("user32.dll")]
        private static extern bool GetGestureInfo(IntPtr gestureInfo, ref GestureInfo info);

        /// <summary>Reads the gesture the message's lParam names.</summary>
        public void GetInfo(ref GestureInfo info)
        {
            info.cbSize = (uint)Marshal.SizeOf<GestureInfo>();
            GetGestureInfo(Message->LParam, ref info);
        }
    }

    public unsafe partial struct ImeCompositionPacket
    {
        private const int GCS_COMPATTR = 0x0010, GCS_COMPCLAUSE = 0x0020, GCS_COMPSTR = 0x0008, GCS_CURSORPOS = 0x0080,
            GCS_RESULTSTR = 0x0800, CS_INSERTCHAR = 0x2000, CS_NOMOVECARET = 0x4000;

        public IntPtr Hwnd;
        public Message* Message;

        private long Flags => Message->LParam.ToInt64();
        public bool IsCompAttr => (Flags & GCS_COMPATTR) != 0;
        public bool IsCompClause => (Flags & GCS_COMPCLAUSE) != 0;
        public bool IsCompString => (Flags & GCS_COMPSTR) != 0;
        public bool IsCursorPos => (Flags & GCS_CURSORPOS) != 0;
        public bool IsCompResult => (Flags & GCS_RESULTSTR) != 0;
        public bool IsInsertChar => (Flags & CS_INSERTCHAR) != 0;
        public bool IsNoMoveCaret => (Flags & CS_NOMOVECARET) != 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct GestureInfo
    {
        public uint cbSize;
        public uint dwFlags;
        public GestureId dwID;
        public IntPtr hwndTarget;
        public Points ptsLocation;
        public uint dwInstanceID;
        public uint dwSequenceID;
        public long ullArguments;
        public uint cbExtraArgs;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct Points
    {
        public short X;
        public short Y;
    }
}

namespace Quaratia.Win32Wrapper.Ole32
{
    [ComImport, Guid("00000121-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public partial interface IDropSource
    {
        [PreserveSig]
        uint QueryContinueDrag(int fEscapePressed, [In, MarshalAs(UnmanagedType.U4)] int grfKeyState);
        [PreserveSig]
        uint GiveFeedback([In, MarshalAs(UnmanagedType.U4)] int dwEffect);
    }

    [ComImport, Guid("00000122-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public partial interface IDropTarget
    {
        [PreserveSig]
        uint DragEnter(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, int grfKeyState, Quaratia.Win32Wrapper.Drawing.Point pt, ref int pdwEffect);
        [PreserveSig]
        uint DragOver(int grfKeyState, Quaratia.Win32Wrapper.Drawing.Point pt, ref int pdwEffect);
        [PreserveSig]
        uint DragLeave();
        [PreserveSig]
        uint Drop(object pDataObj, int grfKeyState, Quaratia.Win32Wrapper.Drawing.Point pt, ref int pdwEffect);
    }

    public static partial class Ole32Methods
    {
        [DllImport("ole32.dll")] public static extern Quaratia.Win32Wrapper.Core.HResult RegisterDragDrop(IntPtr hwnd, IDropTarget target);
        [DllImport("ole32.dll")] public static extern Quaratia.Win32Wrapper.Core.HResult RevokeDragDrop(IntPtr hwnd);
    }
}

namespace Quaratia.DragDrop
{
    public static partial class DragDropResults
    {
        public const uint S_OK = 0;
        public const uint DRAGDROP_S_DROP = 0x00040100;
        public const uint DRAGDROP_S_CANCEL = 0x00040101;
    }
}

namespace Quaratia.Win32Wrapper.Windows
{
    public abstract partial class EventedWindowCore
    {
        [DllImport("user32.dll", EntryPoint = "SetCapture")]
        private static extern IntPtr SetCaptureNative(IntPtr hwnd);

        public void SetCapture() => SetCaptureNative(Handle);
    }
}

namespace Quaratia.Win32Wrapper.Windows
{
    public abstract partial class EventedWindowCore
    {
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetClientRect")] private static extern bool GetClientRectNative(IntPtr hwnd, out Rectangle rect);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr hwnd, ref Rectangle rect, bool erase);
        [DllImport("user32.dll", EntryPoint = "InvalidateRect")] private static extern bool InvalidateAll(IntPtr hwnd, IntPtr rect, bool erase);
        [DllImport("user32.dll")] private static extern int MapWindowPoints(IntPtr from, IntPtr to, ref Rectangle rect, int count);
        [DllImport("user32.dll", EntryPoint = "SetFocus")] private static extern IntPtr SetFocusNative(IntPtr hwnd);

        private const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;

        public bool IsVisible() => IsWindowVisible(Handle);

        public Rectangle GetClientRect()
        {
            GetClientRectNative(Handle, out var rect);
            return rect;
        }

        public Quaratia.Win32Wrapper.Drawing.Size GetClientSize() => GetClientRect().Size;

        public void SetPosition(Rectangle rect) =>
            SetWindowPos(Handle, IntPtr.Zero, rect.Left, rect.Top, rect.Width, rect.Height, SWP_NOZORDER | SWP_NOACTIVATE);

        public void SetSize(Quaratia.Win32Wrapper.Drawing.Size size) =>
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, size.Width, size.Height, SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);

        public void Invalidate(ref Rectangle rect) => InvalidateRect(Handle, ref rect, false);

        public void Invalidate(bool erase = false) => InvalidateAll(Handle, IntPtr.Zero, erase);

        /// <summary>The rectangle in screen coordinates.</summary>
        public Rectangle ClientToScreen(ref Rectangle rect)
        {
            MapWindowPoints(Handle, IntPtr.Zero, ref rect, 2);
            return rect;
        }

        /// <summary>The screen rectangle in client coordinates.</summary>
        public Rectangle ScreenToClient(ref Rectangle rect)
        {
            MapWindowPoints(IntPtr.Zero, Handle, ref rect, 2);
            return rect;
        }

        public void SetFocus() => SetFocusNative(Handle);
    }

    public unsafe partial struct ImeCompositionPacket
    {
        /// <summary>Takes the result string flag off the message, so the default handling does not insert it again.</summary>
        public void ClearCompResult() => Message->LParam = new IntPtr(Message->LParam.ToInt64() & ~GCS_RESULTSTR);
    }
}
