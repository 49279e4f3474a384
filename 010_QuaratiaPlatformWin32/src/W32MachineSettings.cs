/*
 * Reads the horizontal screen DPI once, when the class is first used, from the Graphics of a
 * temporary Button, and keeps it in SCREEN_DPI.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Quaratia.Platform.Win32
{
    public static class W32MachineSettings
    {
        public static readonly double SCREEN_DPI;

        static W32MachineSettings()
        {
            using (Button b = new Button())
            using (Graphics graphics = b.CreateGraphics())
            {
                SCREEN_DPI = graphics.DpiX;
            }
        }
    }
}
