/*
 * Builds a throwaway install for integration tests: a temp folder named after the database, a
 * freshly created and schema-initialised MySQL database, a site settings file that points at it,
 * and an empty storage folder. The constructor does all of this, so it must finish before anything
 * else is used. Tests then copy built programs in with AddProgram, seed stored files with AddFile
 * and launch programs with Run. Root, DbName and ConnectionString are set once in the constructor
 * and shared by every other member, and Dispose drops the database and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using ValdeRo.Admin;
using ValdeRo.Config;

namespace AxshareCleanup.Tests
{
    /// <summary>
    /// An install as the programs expect it: the web site's folder `site` with the shared settings, and
    /// the programs side by side in `services/{Name}` (the scheduler starts `..\{Name}\{Name}.exe`).
    /// Its database is made fresh by DbManager's create path on the MariaDB that .ci/services starts,
    /// and its files live under `storage` (FileStorage).
    /// </summary>
    public sealed class Installation : IDisposable
    {
        public string Root { get; }
        public string DbName { get; }
        public string ConnectionString { get; }
        public string StorageRoot => Path.Combine(Root, "storage");

        public Installation(string dbName)
        {
            DbName = dbName;
            // The folder is derived from the database name, e.g. "t_scheduler" becomes
            // {temp}/t_scheduler, so a folder left by an earlier run with the same name is removed
            // first.
            Root = Path.Combine(Path.GetTempPath(), dbName);
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            // This connection string has no database, so it can drop and create the test database
            // on the server itself.
            var server = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, null, "test", "test");
            using (var conn = new MySqlConnection(server))
            {
                // Drops any leftover database of this name so the create path below starts from
                // nothing.
                conn.Execute($"DROP DATABASE IF EXISTS {dbName}");
            }
            var manager = new DbManager { Dialect = DbDialect.MySql, UserConnectionString = server };
            // The async create is waited on synchronously because a constructor cannot await.
            manager.CreateDatabase(dbName).GetAwaiter().GetResult();
            ConnectionString = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, dbName, "test", "test");
            // The schema has to go into the new database, so the manager is switched to that
            // database's connection string before InitializeSchema runs.
            manager.UserConnectionString = ConnectionString;
            manager.InitializeSchema().GetAwaiter().GetResult();

            // The nested dictionary serialises to a ConnectionStrings section whose
            // ApplicationServices entry holds the test database's connection string.
            var settings = new Dictionary<string, object>
            {
                ["DbDialect"] = "MySql",
                ["ConnectionStrings"] = new Dictionary<string, string> { ["ApplicationServices"] = ConnectionString },
                ["RootStoragePath"] = StorageRoot,
            };
            Directory.CreateDirectory(Path.Combine(Root, "site"));
            File.WriteAllText(Path.Combine(Root, "site", "appsettings.json"), JsonSerializer.Serialize(settings));
            Directory.CreateDirectory(StorageRoot);
        }

        /// <summary>
        /// Points this process's configuration (and so its NHibernate sessions) at the database.
        /// </summary>
        public void UseFromTests()
        {
            AxConfig.Init(new ConfigurationBuilder().AddJsonFile(Path.Combine(Root, "site", "appsettings.json")).Build());
        }

        /// <summary>
        /// Puts the built program (it and its dependencies are in this test's output folder) at
        /// services/{name}/{name}.exe and returns that path.
        /// </summary>
        public string AddProgram(string name)
        {
            var dir = Path.Combine(Root, "services", name);
            // The whole test output folder is copied recursively, so each program folder receives
            // every built assembly, not just the named program's. File.Copy does not overwrite, so
            // adding the same name twice throws.
            Copy(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), dir);
            var exe = Path.Combine(dir, name + ".exe");
            // When the output holds the host only under its bare name, it is duplicated as
            // name.exe so the returned path always exists.
            if (!File.Exists(exe))
            {
                File.Copy(Path.Combine(dir, name), exe);
            }
            return exe;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (var dir in Directory.GetDirectories(from))
            {
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        public string Run(string exe, params string[] args)
        {
            // The working directory is the program's own folder, so the appsettings.json beside it
            // and paths relative to it resolve there.
            var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            args.ToList().ForEach(start.ArgumentList.Add);
            using var process = Process.Start(start);
            // Both streams are drained asynchronously before waiting, so a child that fills one
            // pipe cannot block while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // 120000 ms is two minutes; after that the whole process tree is killed and whatever
            // output was read so far is returned.
            if (!process.WaitForExit(120000))
            {
                process.Kill(true);
            }
            // Standard output comes first and standard error after it, not interleaved in time
            // order.
            return output.Result + error.Result;
        }

        public string AddFile(string bucket, string key, DateTime? lastWrite = null)
        {
            // A key with slashes, e.g. "prefix/page.html", creates nested folders under
            // storage/{bucket}.
            var path = Path.Combine(StorageRoot, bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file's content is its key, which is enough for tests that only check whether the
            // file exists.
            File.WriteAllText(path, key);
            if (lastWrite.HasValue)
            {
                // Setting the last write time lets tests give a file an age without waiting.
                File.SetLastWriteTime(path, lastWrite.Value);
            }
            return path;
        }

        public void Dispose()
        {
            // Connects with the database's own connection string to drop it, then removes the
            // whole install folder, storage included.
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Execute($"DROP DATABASE IF EXISTS {DbName}");
            }
            Directory.Delete(Root, true);
        }
    }
}
