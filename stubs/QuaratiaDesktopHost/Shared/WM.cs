// Stand-in for the desktop application's WM values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper
{
    public enum WM : uint
    {
        NCPAINT = 0x0085,
        CONTEXTMENU = 0x007B,
        GETICON = 0x007F,
        INPUTLANGCHANGE = 0x0051,
        IME_STARTCOMPOSITION = 0x010D,
        IME_ENDCOMPOSITION = 0x010E,
        IME_COMPOSITION = 0x010F,
        IME_CONTROL = 0x0283,
        DPICHANGED = 0x02E0,
        GETDPISCALEDSIZE = 0x02E4,
        EM_GETCHARFORMAT = 0x043A,
    }
}
