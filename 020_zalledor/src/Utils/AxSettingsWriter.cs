/*
 * Rewrites a JSON settings file while keeping one block comment placed before the JSON. Both
 * public methods read the file if it exists and capture that comment from the raw text. They then
 * parse the JSON, change the object and write the comment followed by the reformatted JSON.
 * WriteSettings replaces the database dialect and connection strings and fails on unparseable
 * JSON. WriteMissingSettings adds a default storage path only when none is known. It returns false
 * without writing if the JSON is invalid.
 */
using ValdeRo.Config;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.IO;
using System.Text.RegularExpressions;

namespace zalledor.Utils
{
    /// <summary>
    /// Custom config file writer that allows for comments
    /// </summary>
    public class AxSettingsWriter
    {
        public static void WriteSettings(DbDialect dbDialect, string connectionString, string settingsFilePath)
        {
            JObject jSettings = null;
            string comment = string.Empty;
            if (File.Exists(settingsFilePath))
            {
                var fileContent = File.ReadAllText(settingsFilePath);
                // The comment is taken from the raw text because JObject.Parse ignores comments by
                // default, so they would be lost on serialization.
                comment = GetInnerDocumentation(fileContent);
                // There is no try here, so an unparseable file throws out of WriteSettings.
                jSettings = JObject.Parse(fileContent);
            }
            else
            {
                jSettings = new JObject();
            }

            WriteDbSettings(jSettings, dbDialect, connectionString);

            File.WriteAllText(settingsFilePath, comment + jSettings.ToString());
        }

        public static bool WriteMissingSettings(string settingsFilePath)
        {
            JObject jSettings = null;
            string comment = string.Empty;
            if (File.Exists(settingsFilePath))
            {
                var fileContent = File.ReadAllText(settingsFilePath);
                comment = GetInnerDocumentation(fileContent);
                try
                {
                    jSettings = JObject.Parse(fileContent);
                }
                catch
                {
                    // Invalid JSON leaves the file exactly as it was.
                    return false;
                }
            }
            else
            {
                jSettings = new JObject();
            }

            var changedFile = false;

            if (WriteRootStoragePath(jSettings))
            {
                changedFile = true;
            }

            if (changedFile)
            {
                // Writing only on change keeps an already complete file from being reformatted.
                File.WriteAllText(settingsFilePath, comment + jSettings.ToString());
            }

            return changedFile;
        }

        private static void WriteDbSettings(JObject jSettings, DbDialect dbDialect, string connectionString)
        {
            // JObject.Add throws on an existing key, so the old value is removed first; the key
            // then moves to the end of the object.
            if (jSettings[nameof(PublicConfiguration.DbDialect)] != null)
            {
                jSettings.Remove(nameof(PublicConfiguration.DbDialect));
            }
            jSettings.Add(nameof(PublicConfiguration.DbDialect), dbDialect.ToString());

            // The whole ConnectionStrings object is replaced, so any entries other than
            // ApplicationServices are dropped.
            if (jSettings["ConnectionStrings"] != null)
            {
                jSettings.Remove("ConnectionStrings");
            }
            JObject jConnectionStrings = new JObject();
            jConnectionStrings.Add("ApplicationServices", connectionString);
            jSettings.Add("ConnectionStrings", jConnectionStrings);
        }

        private static bool WriteRootStoragePath(JObject jConfig)
        {
            // The path is added only when both the live configuration and the file lack it, so a
            // path from another configuration source suppresses the write.
            if (string.IsNullOrEmpty(AxConfig.Current.RootStoragePath) && jConfig[nameof(PublicConfiguration.RootStoragePath)] == null)
            {
                // The default lives under the machine-wide application data folder.
                var storageDir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaratiaShare", "data");
                jConfig.Add(nameof(PublicConfiguration.RootStoragePath), storageDir);

                var tempDir = Path.Combine(storageDir, "temp");
                if (!Directory.Exists(tempDir))
                {
                    // CreateDirectory also creates the missing data folder above temp.
                    Directory.CreateDirectory(tempDir);
                }
                return true;
            }

            return false;
        }

        private static string GetInnerDocumentation(string jsonContent)
        {
            var regexPattern = @"\/\*([^\*\/])*\*\/";
            Match m = Regex.Match(jsonContent, regexPattern);
            if (m.Success)
            {
                int jsonStart = jsonContent.IndexOf('{');
                // Only a comment before the first brace counts; with no brace, IndexOf gives -1
                // and nothing is kept.
                if (m.Index < jsonStart)
                {
                    // The CRLF puts the JSON on the line after the comment.
                    return m.Value + "\r\n";
                }
            }
            return string.Empty;
        }
    }
}
