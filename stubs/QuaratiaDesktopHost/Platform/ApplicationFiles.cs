// Stand-in for the desktop application's installed-files locations (not in this repository): the
// application's own folder and the fonts it ships in a "Fonts" folder beside it.
using System;
using System.IO;

namespace Quaratia.Platform
{
    public partial class ApplicationFiles
    {
        public string StartupPath { get; set; } = AppContext.BaseDirectory;

        public virtual string ApplicationFonts
        {
            get { return Path.Combine(StartupPath, "Fonts"); }
        }
    }
}
