// Stand-in for the desktop application's NotifyIMEAction values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.Imm32
{
    public enum NotifyIMEAction
    {
        CompleteComp = 1,
    }
}
