using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using ValdeRo.Admin;
using ValdeRo.Config;

namespace AxshareCleanup.Tests
{
    /// <summary>
    /// A fresh database made by DbManager's create path on the MariaDB that .ci/services starts, a
    /// FileStorage root, and the appsettings.json the cleanup program reads pointed at both.
    /// </summary>
    public sealed class CleanupDatabase : IDisposable
    {
        public string Name { get; }
        public string ConnectionString { get; }
        public string StorageRoot { get; }

        public CleanupDatabase(string name)
        {
            Name = name;
            var server = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, null, "test", "test");
            using (var conn = new MySqlConnection(server))
            {
                conn.Execute($"DROP DATABASE IF EXISTS {name}");
            }
            var manager = new DbManager { Dialect = DbDialect.MySql, UserConnectionString = server };
            manager.CreateDatabase(name).GetAwaiter().GetResult();
            ConnectionString = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, name, "test", "test");
            manager.UserConnectionString = ConnectionString;
            manager.InitializeSchema().GetAwaiter().GetResult();

            StorageRoot = Path.Combine(Path.GetTempPath(), name + "_storage");
            if (Directory.Exists(StorageRoot))
            {
                Directory.Delete(StorageRoot, true);
            }
            Directory.CreateDirectory(StorageRoot);
        }

        public void WriteSettings(string dir, IDictionary<string, object> extra = null)
        {
            var settings = new Dictionary<string, object>
            {
                ["DbDialect"] = "MySql",
                ["ConnectionStrings"] = new Dictionary<string, string> { ["ApplicationServices"] = ConnectionString },
                ["RootStoragePath"] = StorageRoot,
            };
            foreach (var pair in extra ?? new Dictionary<string, object>())
            {
                settings[pair.Key] = pair.Value;
            }
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), JsonSerializer.Serialize(settings));
        }

        public string AddFile(string bucket, string key, DateTime? lastWrite = null)
        {
            var path = Path.Combine(StorageRoot, bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, key);
            if (lastWrite.HasValue)
            {
                File.SetLastWriteTime(path, lastWrite.Value);
            }
            return path;
        }

        public void Dispose()
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Execute($"DROP DATABASE IF EXISTS {Name}");
            }
            Directory.Delete(StorageRoot, true);
        }
    }
}
