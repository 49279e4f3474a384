// Stand-in for the desktop application's DwmWindowAttributeType values (not in this repository); the values are the ones the code names.
namespace Quaratia.Win32Wrapper.DwmApi
{
    public enum DwmWindowAttributeType
    {
        NCRenderingPolicy = 2,
    }
}
