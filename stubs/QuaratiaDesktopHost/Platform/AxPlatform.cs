// Stand-in for the desktop application's platform entry point (not in this repository): the
// application files that the parts read.
namespace Quaratia.Platform
{
    public static partial class AxPlatform
    {
        public static ApplicationFiles ApplicationFiles { get; } = new ApplicationFiles();
    }
}
