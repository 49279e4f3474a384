// Stand-in for the desktop application's SystemParametersWindowInfo values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.User32
{
    public enum SystemParametersWindowInfo : uint
    {
        SPI_GETCARETWIDTH = 0x2006,
    }
}
