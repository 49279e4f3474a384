using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Quaratia.Constants;
using Quaratia.Win32Wrapper.Kernel32;
using Quaratia.Win32Wrapper;

namespace Quaratia.Platform.Win32
{
    public class W32ApplicationFiles : ApplicationFiles
    {
        public W32ApplicationFiles()
        {
            this.StartupPath = Application.StartupPath;
        }

        public override string ExecutingPath
        {
            get
            {
                return Application.ExecutablePath;
            }
        }

        protected override string LegacyGetTempPath()
        {
            // An app-configured temp path wins; otherwise the system temp folder is used.
            return InterfaceSettings.AppTemporaryPath.Or(Path.GetTempPath());
        }

        protected override string GetTempPath()
        {
            // An app-configured temp path wins; otherwise a Quaratia folder under the user's local
            // application data is used.
            return InterfaceSettings.AppTemporaryPath.Or(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Quaratia");
        }

        public override void Initialize()
        {
            // Create the IPC path so that the instances can communicate with the save files.
            if (!Directory.Exists(AppIPCPath))
                Directory.CreateDirectory(AppIPCPath);

            base.Initialize();

            // Convert the long paths to short windows paths.
            this.AppTemporaryPath = Kernel32Helpers.ToShortPathName(this.AppTemporaryPath);
            this.BackupPath = Kernel32Helpers.ToShortPathName(this.BackupPath);
        }

        /// <summary>
        /// Static, so one lock is held per process no matter how many instances of this class
        /// exist.
        /// </summary>
        private static IntPtr _InstanceTempDirHandle;

        /// <summary>
        /// Closing the handle releases the lock; resetting to zero lets a later Lock call take it
        /// again and makes repeated Unlock calls harmless.
        /// </summary>
        public override void UnlockInstanceTempFolder()
        {
            if (_InstanceTempDirHandle != IntPtr.Zero)
            {
                Kernel32Methods.CloseHandle(_InstanceTempDirHandle);
                _InstanceTempDirHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Holds an open handle with no sharing on the running instance's temp folder for as long
        /// as the process keeps it, so other processes cannot open it while it is in use; a second
        /// call while locked does nothing.
        /// </summary>
        public override void LockInstanceTempFolder()
        {
            if (_InstanceTempDirHandle == IntPtr.Zero)
            {
                // This locks the temporary directory for this instance
                // (0x02000000 is FILE_FLAG_BACKUP_SEMANTICS, needed to open a handle on a directory).
                _InstanceTempDirHandle = Kernel32Methods.CreateFile(RunningInstanceTemporaryPath, Quaratia.Win32Wrapper.Kernel32.FileAccess.GENERIC_ALL, FileShareMode.None, IntPtr.Zero, FileCreationDisposition.OPEN_EXISTING, 0x02000000u, IntPtr.Zero);
            }
        }


        public override string TrialInfoFilePath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
        }

        public override string AppIPCPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "Quaratia" + "\\" + "RP" + "\\IPC"; //NOXLAT
            }
        }

        public override string DownloadsPath
        {
            get
            {
                // The folder name is localized, so the result depends on the current UI language
                // matching the folder on disk.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), International.Local.GetString("Downloads"));
            }
        }

    }

}
