// Stand-in for the desktop application's Win32 wrapper library (Quaratia.Win32Wrapper, not in this
// repository): the structs, handles and native entry points that the Windows platform (010) calls.
// The entry points are declared as the plain user32/gdi32/kernel32/imm32/ole32/dwmapi imports they
// wrap; they only work on Windows, which is the only place 010 runs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using Quaratia.Win32Wrapper.Drawing;
using Quaratia.Win32Wrapper.User32;

namespace Quaratia.Win32Wrapper
{
    [StructLayout(LayoutKind.Sequential)]
    public partial struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public partial struct CHARFORMAT2
    {
        public short cbSize;
        public int dwMask;
        public int dwEffects;
        public int yHeight;
        public int yOffset;
        public int crTextColor;
        public byte bCharSet;
        public byte bPitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szFaceName;
        public short wWeight;
        public short sSpacing;
        public int crBackColor;
        public int lcid;
        public int dwReserved;
        public short sStyle;
        public short wKerning;
        public byte bUnderlineType;
        public byte bAnimation;
        public byte bRevAuthor;
        public byte bReserved1;
    }
}

namespace Quaratia.Win32Wrapper.Core
{
    /// <summary>A window message as the message loop hands it on.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct Message
    {
        public IntPtr Hwnd;
        public WM Id;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public Quaratia.Win32Wrapper.Drawing.Point Point;
        public IntPtr Result;
    }
}

namespace Quaratia.Win32Wrapper.Drawing
{
    [StructLayout(LayoutKind.Sequential)]
    public partial struct Point
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public Size Size => new Size(Width, Height);
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}

namespace Quaratia.Win32Wrapper.User32
{
    [StructLayout(LayoutKind.Sequential)]
    public partial struct KeyState
    {
        public short Value;

        public bool IsPressed => (Value & 0x8000) != 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct MonitorInfo
    {
        public MonitorInfo()
        {
            Size = (uint)Marshal.SizeOf<MonitorInfo>();
        }

        public uint Size;
        public Rectangle MonitorRect;
        public Rectangle WorkRect;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct WindowPlacement
    {
        public WindowPlacement()
        {
            Length = (uint)Marshal.SizeOf<WindowPlacement>();
        }

        public uint Length;
        public uint Flags;
        public ShowWindowCommands ShowCmd;
        public Quaratia.Win32Wrapper.Drawing.Point MinPosition;
        public Quaratia.Win32Wrapper.Drawing.Point MaxPosition;
        public Rectangle NormalPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct TrackMouseEventOptions
    {
        public uint Size;
        public TrackMouseEventFlags Flags;
        public IntPtr TrackedHwnd;
        public uint HoverTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public partial class MSLLHOOKSTRUCT
    {
        public POINT pt;
        public int mouseData;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    public static partial class User32Methods
    {
        private const string USER32 = "user32.dll";

        [DllImport(USER32)] public static extern KeyState GetKeyState(VirtualKey key);
        [DllImport(USER32)] public static extern int GetMessageTime();
        [DllImport(USER32)] public static extern bool GetCursorPos(ref Quaratia.Win32Wrapper.Drawing.Point point);
        [DllImport(USER32)] public static extern IntPtr SetWindowsHookEx(HookType hookType, HookProc hookProc, IntPtr module, uint threadId);
        [DllImport(USER32)] public static extern int CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport(USER32)] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport(USER32)] public static extern IntPtr GetWindowDC(IntPtr hwnd);
        [DllImport(USER32)] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport(USER32)] public static extern bool ShowWindow(IntPtr hwnd, ShowWindowCommands command);
        [DllImport(USER32)] public static extern int GetDpiForWindow(IntPtr hwnd);
        [DllImport(USER32)] public static extern int GetDpiForSystem();
        [DllImport(USER32)] public static extern int GetUpdateRgn(IntPtr hwnd, IntPtr region, bool erase);
        [DllImport(USER32)] public static extern bool GetUpdateRect(IntPtr hwnd, ref Rectangle rect, bool erase);
        [DllImport(USER32)] public static extern bool TrackMouseEvent(ref TrackMouseEventOptions options);
        [DllImport(USER32, CharSet = CharSet.Unicode)] public static extern bool PeekMessage(ref Quaratia.Win32Wrapper.Core.Message message, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);
        [DllImport(USER32)] public static extern uint GetCaretBlinkTime();
        [DllImport(USER32)] public static extern IntPtr GetKeyboardLayout(uint threadId);
        [DllImport(USER32, CharSet = CharSet.Unicode)] public static extern IntPtr DefWindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport(USER32)] public static extern IntPtr GetFocus();
        [DllImport(USER32)] public static extern bool CreateCaret(IntPtr hwnd, IntPtr bitmap, int width, int height);
        [DllImport(USER32)] public static extern bool SetCaretPos(int x, int y);
        [DllImport(USER32)] public static extern IntPtr SetActiveWindow(IntPtr hwnd);
        [DllImport(USER32)] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, MonitorFlag flag);
        [DllImport(USER32)] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, WindowPositionFlags flags);
        [DllImport(USER32)] public static extern bool GetWindowPlacement(IntPtr hwnd, ref WindowPlacement placement);
        [DllImport(USER32)] public static extern bool SetWindowPlacement(IntPtr hwnd, ref WindowPlacement placement);
    }

    public static partial class User32Helpers
    {
        [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
        private static extern IntPtr GetClassLongPtr64(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetClassLongW")]
        private static extern uint GetClassLong32(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
        private static extern bool GetMonitorInfoNative(IntPtr monitor, ref MonitorInfo info);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
        private static extern bool SystemParametersInfoNative(uint action, uint param, IntPtr value, uint flags);

        public static IntPtr GetClassLongPtr(IntPtr hwnd, ClassLongFlags index) =>
            IntPtr.Size == 8 ? GetClassLongPtr64(hwnd, (int)index) : new IntPtr(GetClassLong32(hwnd, (int)index));

        public static int GetDpi(IntPtr hwnd) => User32Methods.GetDpiForWindow(hwnd);

        public static bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info) => GetMonitorInfoNative(monitor, ref info);

        public static bool SystemParametersInfo(SystemParametersWindowInfo action, uint param, IntPtr value, SystemParamtersInfoFlags flags) =>
            SystemParametersInfoNative((uint)action, param, value, (uint)flags);
    }
}

namespace Quaratia.Win32Wrapper.Gdi32
{
    public static partial class Gdi32Methods
    {
        private const string GDI32 = "gdi32.dll";

        [DllImport(GDI32)] public static extern IntPtr CreateSolidBrush(uint color);
        [DllImport(GDI32)] public static extern uint GetPixel(IntPtr dc, int x, int y);
        [DllImport(GDI32, EntryPoint = "GetObjectW")] public static extern int GetObject(IntPtr handle, int size, IntPtr buffer);
        [DllImport(GDI32)] public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
        [DllImport(GDI32)] public static extern bool DeleteObject(IntPtr handle);
        [DllImport(GDI32)] public static extern uint GetRegionData(IntPtr region, uint count, IntPtr data);
    }

    public static partial class Gdi32Helpers
    {
        /// <summary>Packs the three channels the way a COLORREF holds them (0x00BBGGRR).</summary>
        public static uint Bgr32(byte r, byte g, byte b) => (uint)(r | (g << 8) | (b << 16));

        /// <summary>Reads the rectangles that make up a region from its RGNDATA.</summary>
        public static IEnumerable<Rectangle> GetRectsFromRegion(IntPtr region)
        {
            var size = Gdi32Methods.GetRegionData(region, 0, IntPtr.Zero);
            if (size == 0) return Array.Empty<Rectangle>();
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                Gdi32Methods.GetRegionData(region, size, buffer);
                // RGNDATAHEADER: dwSize, iType, nCount, nRgnSize, rcBound (16 bytes) = 32 bytes.
                var count = Marshal.ReadInt32(buffer, 8);
                var result = new List<Rectangle>(count);
                for (var i = 0; i < count; i++)
                    result.Add(Marshal.PtrToStructure<Rectangle>(buffer + 32 + i * 16));
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}

namespace Quaratia.Win32Wrapper.Kernel32
{
    public static partial class Kernel32Methods
    {
        private const string KERNEL32 = "kernel32.dll";

        [DllImport(KERNEL32, EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateFile(string fileName, FileAccess access, FileShareMode shareMode, IntPtr securityAttributes, FileCreationDisposition creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
        [DllImport(KERNEL32, SetLastError = true)] public static extern bool CloseHandle(IntPtr handle);
        [DllImport(KERNEL32, EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode)] public static extern FileAttributes GetFileAttributes(string fileName);
        [DllImport(KERNEL32, EntryPoint = "SetFileAttributesW", CharSet = CharSet.Unicode)] public static extern bool SetFileAttributes(string fileName, FileAttributes attributes);
        [DllImport(KERNEL32, EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)] public static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint size);
        [DllImport(KERNEL32, EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode)] public static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint size);
    }

    public static partial class Kernel32Helpers
    {
        public static string ToShortPathName(string path)
        {
            var builder = new StringBuilder(1024);
            var length = Kernel32Methods.GetShortPathName(path, builder, (uint)builder.Capacity);
            return length == 0 ? path : builder.ToString();
        }

        public static string ToLongPathName(string path)
        {
            var builder = new StringBuilder(1024);
            var length = Kernel32Methods.GetLongPathName(path, builder, (uint)builder.Capacity);
            return length == 0 ? path : builder.ToString();
        }
    }
}

namespace Quaratia.Win32Wrapper.Imm32
{
    public static partial class Imm32Methods
    {
        private const string IMM32 = "imm32.dll";

        [DllImport(IMM32)] public static extern IntPtr ImmAssociateContext(IntPtr hwnd, IntPtr context);
        [DllImport(IMM32)] public static extern IntPtr ImmGetContext(IntPtr hwnd);
        [DllImport(IMM32)] public static extern bool ImmReleaseContext(IntPtr hwnd, IntPtr context);
        [DllImport(IMM32)] public static extern IntPtr ImmGetProperty(IntPtr keyboardLayout, uint index);
        [DllImport(IMM32)] public static extern bool ImmNotifyIME(IntPtr context, NotifyIMEAction action, int index, int value);
        [DllImport(IMM32, EntryPoint = "ImmGetCompositionStringW")] public static extern int ImmGetCompositionString(IntPtr context, uint index, IntPtr buffer, int length);
        [DllImport(IMM32)] public static extern bool ImmGetOpenStatus(IntPtr context);
        [DllImport(IMM32)] public static extern bool ImmSetOpenStatus(IntPtr context, bool open);
    }

    public static partial class Imm32Helpers
    {
        private const uint GCS_COMPATTR = 0x0010, GCS_COMPCLAUSE = 0x0020, GCS_COMPSTR = 0x0008, GCS_RESULTSTR = 0x0800;
        private const byte ATTR_TARGET_CONVERTED = 0x01, ATTR_TARGET_NOTCONVERTED = 0x03;

        /// <summary>Completes the composition in progress in the window's input context.</summary>
        public static void FinishEditIme(IntPtr hwnd)
        {
            var context = Imm32Methods.ImmGetContext(hwnd);
            if (context == IntPtr.Zero) return;
            Imm32Methods.ImmNotifyIME(context, NotifyIMEAction.CompleteComp, 0, 0);
            Imm32Methods.ImmReleaseContext(hwnd, context);
        }

        public static int GetCompositionStringSize(IntPtr context, CompositionValues value) =>
            Imm32Methods.ImmGetCompositionString(context, (uint)value, IntPtr.Zero, 0);

        private static byte[] GetCompositionBytes(IntPtr context, uint index)
        {
            var size = Imm32Methods.ImmGetCompositionString(context, index, IntPtr.Zero, 0);
            if (size <= 0) return null;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                Imm32Methods.ImmGetCompositionString(context, index, buffer, size);
                var bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>The result string when <paramref name="result"/> is set, else the composition string.</summary>
        public static string GetCurrentCompositionString(IntPtr context, bool result)
        {
            var bytes = GetCompositionBytes(context, result ? GCS_RESULTSTR : GCS_COMPSTR);
            return bytes == null ? null : Encoding.Unicode.GetString(bytes);
        }

        /// <summary>The clauses of the composition string, from its clause offsets.</summary>
        public static List<Quaratia.Core.Utils.Range> GetImeClauses(IntPtr context)
        {
            var bytes = GetCompositionBytes(context, GCS_COMPCLAUSE);
            var result = new List<Quaratia.Core.Utils.Range>();
            if (bytes == null) return result;
            for (var i = 0; i + 8 <= bytes.Length; i += 4)
            {
                var start = BitConverter.ToInt32(bytes, i);
                var end = BitConverter.ToInt32(bytes, i + 4);
                result.Add(new Quaratia.Core.Utils.Range(start, end - start));
            }
            return result;
        }

        /// <summary>The run of characters marked as the target clause, or Range.EMPTY.</summary>
        public static Quaratia.Core.Utils.Range GetImeSelectedRange(IntPtr context)
        {
            var bytes = GetCompositionBytes(context, GCS_COMPATTR);
            if (bytes == null) return Quaratia.Core.Utils.Range.EMPTY;
            var start = Array.FindIndex(bytes, b => b == ATTR_TARGET_CONVERTED || b == ATTR_TARGET_NOTCONVERTED);
            if (start < 0) return Quaratia.Core.Utils.Range.EMPTY;
            var end = start;
            while (end < bytes.Length && (bytes[end] == ATTR_TARGET_CONVERTED || bytes[end] == ATTR_TARGET_NOTCONVERTED)) end++;
            return new Quaratia.Core.Utils.Range(start, end - start);
        }

        /// <summary>Opens the window's IME until the returned object is disposed.</summary>
        public static IDisposable TrapOpenedIme(IntPtr hwnd)
        {
            var context = Imm32Methods.ImmGetContext(hwnd);
            var wasOpen = Imm32Methods.ImmGetOpenStatus(context);
            Imm32Methods.ImmSetOpenStatus(context, true);
            return new Quaratia.Utils.Trapper(() =>
            {
                Imm32Methods.ImmSetOpenStatus(context, wasOpen);
                Imm32Methods.ImmReleaseContext(hwnd, context);
            });
        }
    }
}

namespace Quaratia.Win32Wrapper.DwmApi
{
    public static partial class DwmApiMethods
    {
        [DllImport("dwmapi.dll")] public static extern int DwmIsCompositionEnabled(out bool enabled);
        [DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);
    }

    public static partial class DwmApiHelpers
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttributeNative(IntPtr hwnd, int attribute, ref int value, int size);

        public static int DwmSetWindowAttribute(IntPtr hwnd, DwmWindowAttributeType attribute, ref int value) =>
            DwmSetWindowAttributeNative(hwnd, (int)attribute, ref value, sizeof(int));
    }
}
