// Stand-in for the desktop application's platform entry point and client start-up (not in this
// repository), the members the generator part (011) calls: registering the platform it runs on, and
// the application's temporary folders (random work folders, clean-up of this instance's folder).
using System;
using System.IO;

namespace Quaratia.Platform
{
    public static partial class AxPlatform
    {
        public static void RegisterPlatformInformation(IPlatformInformation information)
        {
            Information = information;
        }

        public static void RegisterPlatformServiceProvider(IPlatformServices services)
        {
            Services = services;
        }

        /// <summary>Creates a new, empty folder under this instance's temporary folder.</summary>
        public static string CreateRandomFolder()
        {
            var path = Path.Combine(ApplicationFiles.RunningInstanceTemporaryPath ?? Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public partial class ApplicationFiles
    {
        /// <summary>The stand-in leaves no old files behind to clear.</summary>
        public void PerformMaintenance()
        {
        }

        /// <summary>Removes this instance's temporary folder.</summary>
        public void Cleanup()
        {
            if (RunningInstanceTemporaryPath != null && Directory.Exists(RunningInstanceTemporaryPath))
                Directory.Delete(RunningInstanceTemporaryPath, true);
        }
    }
}

namespace Quaratia.Client
{
    public static partial class AxClient
    {
        /// <summary>Makes sure the client's start-up has run; the stand-in has none.</summary>
        public static void Touch()
        {
        }
    }
}

namespace Quaratia
{
    public static partial class StringAdditions
    {
        /// <summary>True when the text holds anything but white space (a plain call, not an extension, so System.Linq's Any stays as it is).</summary>
        public static bool Any(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
    }
}
