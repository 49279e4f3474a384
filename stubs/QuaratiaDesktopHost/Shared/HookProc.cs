// Stand-in for the desktop application's Win32 wrapper hook callback (not in this repository).
using System;

namespace Quaratia.Win32Wrapper.User32
{
    public delegate int HookProc(int nCode, IntPtr wParam, IntPtr lParam);
}
