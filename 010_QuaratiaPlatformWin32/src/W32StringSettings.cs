/*
 * Reads and writes per-user string settings as registry values under one subkey, which is kept
 * open for the lifetime of the instance. On first use it imports settings from older keys. The
 * constructor must finish before the indexer, GetEntriesForPrefix or Remove are used, because they
 * all go through the key it opens.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Quaratia.IO;

namespace Quaratia.Platform.Win32
{
    /// <summary>
    /// Per-user string settings stored as values under HKCU\Software\Quaratia\RP11.
    /// </summary>
    public class W32StringSettings: ISettingsProvider
    {
        public const string CURRENT_KEY = "RP11";
        private readonly RegistryKey _QuaratiaRpKey;
        public bool LegacyRP { get; private set; }
        public bool FirstRun { get; private set; }

        public W32StringSettings()
        {
            // Opens Software writable and creates the Quaratia subkey if needed. Any exception
            // from the import below is logged rather than thrown, so construction still succeeds.
            using (var parent = Registry.CurrentUser.OpenSubKey("Software", true))
            using (var key = parent.CreateSubKey("Quaratia"))
            {
                _QuaratiaRpKey = key.OpenSubKey(CURRENT_KEY, true);
                try
                {
                    if(_QuaratiaRpKey == null)
                    {
                        _QuaratiaRpKey = key.CreateSubKey(CURRENT_KEY);
                    }

                    // The import runs only while FirstRunDate is absent from the current key.
                    if(this["FirstRunDate"] == null)
                    {
                        // Newest source wins. RP10, then RP9 and RP8 under Quaratia, then the two
                        // older keys directly under Software.
                        using (var rp10 = key.OpenSubKey("RP10"))
                        using (var legacy = rp10 ?? key.OpenSubKey("RP9") ?? key.OpenSubKey("RP8") ?? parent.OpenSubKey("Quaratia RP 6.5 Std") ?? parent.OpenSubKey("Quaratia RP 4"))
                        {
                            // True when any one of the older keys exists. Only that newest
                            // existing key supplies the KEYS_TO_COPY values; entries it lacks are
                            // skipped.
                            LegacyRP = legacy != null;
                            if(legacy != null)
                            {
                                foreach (var entry in InterfaceSettings.KEYS_TO_COPY)
                                {
                                    var val = (string)legacy.GetValue(entry);
                                    if(val != null)
                                    {
                                        this[entry] = val;
                                    }
                                }
                            }

                            if(rp10 != null)
                            {
                                // Copies LoginB0, LoginB1 and so on from RP10 until the first
                                // missing or empty value. If LoginB0 and LoginB1 exist but LoginB2
                                // does not, two values are copied.
                                var i = 0;
                                while (true)
                                {
                                    var idx = "LoginB" + i++;
                                    var curVal = (string)rp10.GetValue(idx);
                                    if(string.IsNullOrEmpty(curVal))
                                    {
                                        break;
                                    }
                                    this[idx] = curVal;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError("Import InterfaceSettings failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// For finding a subset of settings.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetEntriesForPrefix(string prefix)
        {
            // Evaluated lazily while enumerating. The prefix match is case-sensitive, and values
            // that are not strings come back as null.
            foreach(var name in _QuaratiaRpKey.GetValueNames())
            {
                if(name.StartsWith(prefix)) 
                {
                    yield return new KeyValuePair<string, string>(name, _QuaratiaRpKey.GetValue(name) as string);
                }
            }
        }

        public string this[string key]
        {
            get
            {
                // Returns null when the value does not exist.
                return (string)_QuaratiaRpKey.GetValue(key, null);
            }
            set
            {
                _QuaratiaRpKey.SetValue(key, value);
            }
        }

        public void Remove(string key)
        {
            // A missing value makes this a no-op.
            if(_QuaratiaRpKey.GetValue(key) != null)
            {
                _QuaratiaRpKey.DeleteValue(key, false);
            }
        }
    }
}
