/*
 * Checks end to end that the scheduler program, run in console mode with its test interval, starts
 * the cleanup program. It installs both programs side by side, marks a prototype for deletion ten
 * days ago, and stores one file under that prototype's resource prefix. It then polls for up to
 * about a minute until the file is gone and the row has a CleanupTimestamp. Finally it kills the
 * scheduler and writes its output to the test log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using Xunit;
using Xunit.Abstractions;

namespace AxshareCleanup.Tests
{
    public class SchedulerTests
    {
        private readonly ITestOutputHelper _Output;

        public SchedulerTests(ITestOutputHelper output)
        {
            _Output = output;
        }

        [Fact]
        public async Task SchedulerStartsTheCleanupOnItsTestSchedule()
        {
            using var install = new Installation("t_scheduler");
            // Only the path of the scheduler is kept; the cleanup program just has to sit beside
            // it for the scheduler to find it.
            install.AddProgram("AxshareCleanup");
            var scheduler = install.AddProgram("BelriRen");
            // Written after AddProgram, so it overwrites any appsettings.json copied in from the
            // test output.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(scheduler), "appsettings.json"), "{ \"TEST_INTERVAL\": \"true\" }");
            // Marked ten days ago, so the cleanup should treat the prototype as due.
            var marked = new Prototype { ShortcutId = Guid.NewGuid(), FileName = "home.rp", DeletionRequestTimestamp = DateTime.UtcNow.AddDays(-10) };
            using var conn = new MySqlConnection(DbHelpers.NormalizeConnectionString(install.ConnectionString, DbDialect.MySql));
            conn.Execute("INSERT INTO valdero_Prototype (Id, ShortcutId, FileName, DeletionRequestTimestamp) VALUES (@Id, @ShortcutId, @FileName, @DeletionRequestTimestamp)", marked);
            // The file sits in the "content" bucket under the prototype's S3ResourcePrefix, and
            // its removal is one of the two signs that cleanup ran.
            var file = install.AddFile("content", marked.S3ResourcePrefix + "/page.html");

            var start = new ProcessStartInfo(scheduler, "--console") { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(scheduler) };
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var cleanedUp = false;
            try
            {
                // 120 checks at 500 ms apart give the scheduler about 60 seconds; the loop stops
                // early once both conditions hold.
                for (var i = 0; i < 120 && !cleanedUp; i++)
                {
                    await Task.Delay(500);
                    cleanedUp = !File.Exists(file) && conn.ExecuteScalar<DateTime?>("SELECT CleanupTimestamp FROM valdero_Prototype WHERE Id = @Id", marked) != null;
                }
            }
            finally
            {
                // Done in finally, so the scheduler is killed and its output logged even if a
                // database query in the loop throws.
                process.Kill(true);
                process.WaitForExit();
                _Output.WriteLine(await output);
            }
            Assert.True(cleanedUp);
        }
    }
}
