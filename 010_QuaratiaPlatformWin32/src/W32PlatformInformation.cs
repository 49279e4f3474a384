/*
 * Reports Windows machine, display, input and font facts to the rest of the program through
 * IPlatformInformation. Most values are either fixed constants or passed straight through from
 * WinForms SystemInformation. The OS version is read once into a static field and compared against
 * the named version constants. The OS description, machine id and .NET release are read from the
 * registry on first use and then cached in instance fields. Font queries enumerate DirectWrite
 * families through Direct2d.Dx.DWrite and convert each font to FontProps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Quaratia.Linq;
using Quaratia.Linq.Collections;
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.Win32.Direct2d;

namespace Quaratia.Platform.Win32
{
    public class W32PlatformInformation : IPlatformInformation
    {
        // http://msdn.microsoft.com/en-us/library/ms724448(v=vs.85).aspx

        public static readonly AxVersion OSVersionWindowsVista = new AxVersion(6, 0, 0, 0);
        public static readonly AxVersion OSVersionWindows7 = new AxVersion(6, 1, 0, 0);
        public static readonly AxVersion OSVersionWindows8 = new AxVersion(6, 2, 0, 0);
        public static readonly AxVersion OSVersionWindows8_1 = new AxVersion(6, 3, 0, 0);
        public static readonly AxVersion OSVersionWindows10 = new AxVersion(10, 0, 0, 0);
        public static readonly AxVersion OSVersionWindows10_1507 = new AxVersion(10, 0, 10240, 0);
        public static readonly AxVersion OSVersionWindows10_1511 = new AxVersion(10, 0, 10586, 0);
        public static readonly AxVersion OSVersionWindows10_1607 = new AxVersion(10, 0, 14393, 0);
        public static readonly AxVersion OSVersionWindows10_1703 = new AxVersion(10, 0, 15063, 0);
        public static readonly AxVersion OSVersionWindows10_1709 = new AxVersion(10, 0, 16299, 0);
        public static readonly AxVersion OSVersionWindows10_1803 = new AxVersion(10, 0, 17134, 0);

        /// <summary>
        /// Read once at type initialization. Every version check in this class compares against
        /// this cached value, except IS_WINDOWS7, which reads Environment directly and matches any
        /// 6.1 build.
        /// </summary>
        private static readonly AxVersion _OsVersion = Environment.OSVersion.Version.ToAxVersion();

        public static readonly bool IS_WINDOWS8_1_OR_ABOVE = _OsVersion >= OSVersionWindows8_1;
        public static readonly bool IS_WINDOWS8_OR_ABOVE = _OsVersion >= OSVersionWindows8;
        public static readonly bool IS_WINDOWS7 = Environment.OSVersion.Version is { Major: 6, Minor: 1 };

        /// <summary>
        /// Matches from the first letter to the end of the string, so a typeface name such as "55
        /// Roman" yields "Roman". A name with no letter yields an empty Value.
        /// </summary>
        private static readonly Regex MATCH_FIRST_LETTERS = new Regex("[a-z].*", RegexOptions.IgnoreCase);

        private string _ImageOptimizerExe;
        private string _VersionConverterExe;
        private string _OsInfo;
        private string _MachineId;
        /// <summary>
        /// -1 means the registry has not been read yet; see DotNetRelease for the 0 and -4 results.
        /// </summary>
        private int _DotNetRelease = -1;

        public W32PlatformInformation()
        {
            // Gives the enum name of the OS architecture, such as "X64". It can differ from
            // CodeArchitecture both in casing and in value.
            MachineArchitecture = RuntimeInformation.OSArchitecture.ToString();
        }

        public Size DoubleClickSize { get { return SystemInformation.DoubleClickSize.ToAxSize(); } }
        public double ScreenDPI { get { return W32MachineSettings.SCREEN_DPI; } }
        public int VerticalScrollBarWidth { get { return SystemInformation.VerticalScrollBarWidth; } }
        public int HorizontalScrollBarHeight { get { return SystemInformation.HorizontalScrollBarHeight; } }
        public int MouseWheelScrollDelta { get { return SystemInformation.MouseWheelScrollDelta; } }
        public int DoubleClickTime { get { return SystemInformation.DoubleClickTime; } }
        public LockingModel LockingModel { get { return LockingModel.Greedy; } }
        public bool SupportsMultipleDocuments { get { return false; } }
        public bool TransformTextShadow => false;

        public OS OS { get { return OS.Windows; } }
        public string MachineArchitecture { get; }
        public string CodeArchitecture => "x64"; // This must be updated when compiling as x86 or anycpu, risky because x64 needed for WebView2 interop to avoid registry redirect issue.

        public AxVersion GetOSVersion()
        {
            return _OsVersion;
        }

        /// <summary>
        /// Builds the text only on the first call and returns the cached string afterwards. The
        /// result has three lines: the OS version string, the current culture name, and "64bit" or
        /// "32bit". SetMachineId also runs only during that first build.
        /// </summary>
        public string GetSystemInformation()
        {
            if(_OsInfo == null)
            {
                _OsInfo = Environment.OSVersion.VersionString;
                // Applies strictly between the Vista and Windows 8 constants, so Vista with a
                // nonzero build and all 6.1 versions qualify. On those versions, " PU" is appended
                // when a servicing package whose name starts with Microsoft-Windows-PlatformUpdate
                // is installed.
                if(_OsVersion > OSVersionWindowsVista && _OsVersion < OSVersionWindows8)
                {
                    var platformUpdate = false;
                    try
                    {
                        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\"))
                        {
                            // Any registry failure is swallowed by the empty catch, which leaves
                            // platformUpdate false, so the suffix is simply omitted.
                            platformUpdate = key.GetSubKeyNames().Where(x => x.StartsWith("Microsoft-Windows-PlatformUpdate")).ToList().Any();
                        }

                    }
                    catch
                    {
                    }

                    if(platformUpdate)
                    {
                        _OsInfo += " PU";
                    }
                }
                _OsInfo += Environment.NewLine;
                try
                {
                    _OsInfo += CultureInfo.CurrentCulture?.ToString();
                }
                catch (Exception)
                {
                    _OsInfo += "Couldn't get the current culture.";
                }
                _OsInfo += Environment.NewLine;
                if (Environment.Is64BitOperatingSystem)
                {
                    _OsInfo += "64bit";
                }
                else
                {
                    _OsInfo += "32bit";
                }

                // MachineId depends on this call, which is why its getter calls
                // GetSystemInformation first.
                SetMachineId();
            }
            return _OsInfo;
        }

        private void SetMachineId()
        {
            // Reads ProductId, looking in the 64-bit registry view first, and removes the dashes,
            // so "AAAAA-BBBBB" is stored as "AAAAABBBBB".
            var val = (string)GetHKLMKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").GetValue("ProductId", null);
            _MachineId = val.Replace("-", "");
        }

        /// <summary>
        /// Falls back to the 32-bit registry view only when the 64-bit view has no such subkey. It
        /// returns null if neither view has it.
        /// </summary>
        private static RegistryKey GetHKLMKey(string registryPath)
        {
            var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(registryPath);
            if(key != null)
            {
                return key;
            }
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(registryPath);
        }

        public string ImageOptimizerExe
        {
            get
            {
                // The path is built from the startup folder on first access and cached. Its
                // existence is not checked here.
                return _ImageOptimizerExe ?? (_ImageOptimizerExe = Path.Combine(AxPlatform.ApplicationFiles.StartupPath, "optipng.exe"));
            }
        }

        public string VersionConverterExe
        {
            get
            {
                // Only the path is cached. Existence is checked on every call, so the property
                // returns null while the file is missing and the real path once it appears.
                if(_VersionConverterExe == null)
                {
                    _VersionConverterExe = Path.Combine(AxPlatform.ApplicationFiles.StartupPath, "VersionConverter", "VersionConverter.exe");
                }
                if(!File.Exists(_VersionConverterExe))
                {
                    return null;
                }
                return _VersionConverterExe;
            }
        }

        public IEnumerable<string> InstalledFonts
        {
            get
            {
                return Direct2d.Dx.DWrite.GetFontFamilies(false);
            }
        }

        public string DefaultFont { get { return "Arial"; } }

        public IEnumerable<FontProps> TypeFacesFor(string familyName)
        {
            var fonts = new AxSet<FontProps>();
            // Adds every font of every non-null matching family to the AxSet, disposing each font
            // and family once it has been converted.
            foreach (var family in Direct2d.Dx.DWrite.GetFamilies(familyName))
            {
                if(family != null)
                {
                    using (family)
                    {
                        var count = family.FontCount;
                        for (var i = 0; i < count; i++)
                        {
                            using (var typeface = family.GetFont(i))
                            {
                                fonts.Add(typeface.ToAxFontProps());
                            }
                        }
                    }
                }
            }

            return fonts;
        }

        public string GetTypefaceName(FontProps props)
        {
            using (var w32Props = props.ToDWriteTypeface())
            {
                // Returns an empty string when the props cannot be mapped to a DirectWrite
                // typeface.
                return w32Props?.FaceNames.Name() ?? "";
            }
        }

        public string GetTypefaceFullName(FontProps props)
        {
            // Joins the family and the corrected typeface name with a space. For example, family
            // "Arial" with the name "Bold" gives "Arial Bold"; an empty name gives just the
            // family.
            var typefaceName = BaseServices.CorrectTypefaceName(GetTypefaceName(props));
            if (typefaceName.IsNullOrEmpty())
            {
                return props.Family;
            }
            return props.Family + " " + typefaceName;
        }

        public int GetFontMatchScore(FontProps reference, FontProps candidate)
        {
            // Higher means closer. Stretch counts ten times as much per unit as weight. For
            // example, reference weight 400 against candidate 700, with stretch off by 1, scores
            // int.MaxValue - 300000 - 10000 - the style difference.
            return int.MaxValue - ((reference.Weight - candidate.Weight).Abs() * 1000) - reference.Style.Difference(candidate.Style) - ((reference.Stretch - candidate.Stretch).Abs() * 10000);
        }

        public void AppendForCssHack(List<string> css, FontProps props)
        {
            // Only this one family gets extra CSS names: a fixed alternate family name and the
            // letters-onward part of its typeface name.
            if (props.Family == "Helvetica Neue LT Std")
            {
                css.Add("HelveticaNeueLT Std");
                css.Add(MATCH_FIRST_LETTERS.Match(GetTypefaceName(props)).Value);
            }
        }

        public bool IsSymbolFont(string family)
        {
            foreach (var fontFamily in Direct2d.Dx.DWrite.GetFamilies(family))
            {
                using (fontFamily)
                {
                    if(fontFamily == null)
                    {
                        continue;
                    }
                    var count = fontFamily.FontCount;
                    for (var i = 0; i < count; i++)
                    {
                        // Stops at the first font flagged as a symbol font in any matching family.
                        // It returns false when no family matches.
                        if (fontFamily.GetFont(i).IsSymbolFont)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void LoadProxySettings(string targetUrl)
        {
        }

        /// <summary>
        /// Ignores forHttpClient and builds a proxy from the given address alone.
        /// </summary>
        public IWebProxy GetProxy(string serverAddress, bool forHttpClient)
        {
            return new WebProxy(serverAddress);
        }

        public bool SupportsSystemDarkMode => false;

        public bool IsSystemDarkMode => false;

        public int DotNetRelease
        {
            get
            {
                // Reads the Release value from the 32-bit registry view once. The result is 0 when
                // the key or value is absent, the stored number when it casts to int, and -4 when
                // the cast fails.
                if (_DotNetRelease == -1)
                {
                    _DotNetRelease = 0;
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                    {
                        if (key?.GetValue("Release") != null)
                        {
                            try
                            {
                                _DotNetRelease = (int)key.GetValue("Release");
                            }
                            catch
                            {
                                _DotNetRelease = -4; //extreme case of issues, parsing, etc..
                            }
                        }
                    }
                }
                return _DotNetRelease;
            }
        }

        public bool SupportsScreenRecordingPermission => false;

        /// <summary>
        /// Tied to the cached Windows 8 or later flag.
        /// </summary>
        public bool SupportsTransparentWindow => IS_WINDOWS8_OR_ABOVE;

        // Flipped when cropping images. This is only necessary on OSX, as it flips the Y after cropping.
        public bool MacCropImageFlipHack => false;

        public bool UseMagickNet => true;

        public string MachineId 
        { 
            get
            {
                // Ensures SetMachineId has run before the cached field is read.
                GetSystemInformation(); 
                return _MachineId;
            } 
        }
    }
}
