// Stand-in for the desktop application's CompositionValues values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Imm32
{
    public enum CompositionValues
    {
        CursorPosition = 0x0080,
    }
}
