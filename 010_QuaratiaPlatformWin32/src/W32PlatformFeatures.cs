/*
 * Reports which features and shortcut conventions the Windows platform supports. These are mostly
 * fixed flags, plus one value read from the active configuration, the modifier keys for editing
 * gestures, and the text used to show shortcuts. Shortcuts are not remapped here, so keys are
 * compared exactly as given.
 */
using System.Text;
using Quaratia.Constants;
using Quaratia.Platform.Component.Commands;
using System.Windows.Forms;
using System.Globalization;

namespace Quaratia.Platform.Win32
{
    public class W32PlatformFeatures : IPlatformFeatures
    {
        public bool SupportsCsv
        {
            get { return true; }
        }

        public bool SupportsTeamProjects
        {
            // Read from the active configuration on every call, so the result follows a
            // configuration change without any caching.
            get { return Platform.Configuration.Configurations.Active.AllowTeamProjects; }
        }

        public bool SupportsSpellCheck
        {
            get { return true; }
        }

        public bool SupportsFindReplace
        {
            get { return true; }
        }

        public bool SupportsMultipleDocuments
        {
            get { return false; }
        }

        public bool SupportsDpi
        {
            get { return true; }
        }

        public bool SupportsBackgroundRendering
        {
            get { return false; }
        }

        public bool SupportsUNCPath
        {
            get { return true; }
        }

        public bool SupportsDropper
        {
            get { return true; }
        }

        public bool SupportsFullScreen
        {
            get { return false; }
        }

        public void RemapShortcut(AxKeys modifiers, AxKeys key, out AxKeys newModifier, out AxKeys newKey)
        {
            newModifier = modifiers;
            newKey = key;
        }

        public bool KeysMatchRemapedShortcut(AxKeys keyData, AxKeys shortcut)
        {
            // Plain equality: extra or missing modifiers fail the match, so Ctrl+Shift+S does not
            // match a Ctrl+S shortcut.
            return keyData == shortcut;
        }

        public AxKeys DragToCopyShortcutKey
        {
            // Ctrl is also the key returned for scroll-to-zoom and for the alternative snap nudge,
            // while Ctrl+Alt is returned for both the adaptive move and the edit panel.
            get { return AxKeys.None | AxKeys.Control; }
        }

        public AxKeys DisableSnapShortcutKey
        {
            get { return AxKeys.None | AxKeys.Alt; }
        }

        public AxKeys ScrollToZoomShortcutKey
        {
            get { return AxKeys.None | AxKeys.Control; }
        }

        public AxKeys MoveAdaptiveShortcutKey
        {
            get { return AxKeys.None | AxKeys.Control | AxKeys.Alt; }
        }

        public AxKeys AlternativeSnapNudgeShortcutKey
        {
            get { return AxKeys.None | AxKeys.Control; }
        }

        public AxKeys EditPanelShortcutKey
        {
            get { return AxKeys.None | AxKeys.Control | AxKeys.Alt; }
        }

        public string SystemListSeparator
        {
            // Comes from the current culture, for example "," for en-US and ";" for de-DE.
            get { return CultureInfo.CurrentCulture.TextInfo.ListSeparator; }
        }

        /// <summary>
        /// Builds the label from the localized key, always putting the modifiers in Ctrl, Shift,
        /// Alt order. For example, Control|Shift plus S gives "Ctrl+Shift+" followed by the
        /// description of S. A null shortcut gives an empty string.
        /// </summary>
        public string GetShortcutDescription(CommandShortcut shortcut)
        {
            if (shortcut == null)
                return "";

            string prefix = "";
            AxKeys key = shortcut.Localized;
            if (key.Control())
                prefix += "Ctrl+";
            if (key.Shift())
                prefix += "Shift+";
            if (key.Alt())
                prefix += "Alt+";
            return prefix + key.KeyCode().Description();
        }

        public string AnnotationsTabShortcutString
        {
            // The shortcut text goes through the localization table, so a translation can change
            // how it is shown. The keys that actually switch tabs are not set here.
            get { return International.Local.GetString("Ctrl+1"); }
        }

        public string InteractionsTabShortcutString
        {
            get { return International.Local.GetString("Ctrl+2"); }
        }

        public string FormattingTabShortcutString
        {
            get { return International.Local.GetString("Ctrl+3"); }
        }

        public bool DefaultShowHalo
        {
            get
            {
                return true;
            }
        }

        public bool DefaultShowFileIcons
        {
            get
            {
                return true;
            }
        }
    }
}
