/*
 * Runs a one-second polling scheduler inside the generic host and uses it to launch helper
 * executables on timers. The constructor reads TEST_INTERVAL from appsettings.json and builds the
 * job list, adding the cleanup, delete and subscription jobs only when AxConfig.ON_PREM is set.
 * StartAsync starts Run in the background. On each pass, Run compares every job's last start time
 * with its interval and optional UTC time of day, then starts its Do method without waiting for
 * it. StopAsync sets _Terminated and polls for up to a minute until Run sets _Stopped on exit.
 * Failures go through LogException to Log and, on Windows, to the event log.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Utility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace BelriRen
{
    public class MainHostService : IHostedService, IDisposable
    {
        private const string SERVICE_NAME = "AxShareMaintenanceService";
        /// <summary>
        /// Milliseconds between scheduler passes; StopAsync also uses it as its poll step.
        /// </summary>
        private const int INTERVAL = 1000;
        /// <summary>
        /// Longest time, in milliseconds, that StopAsync waits for Run to finish before returning
        /// anyway.
        /// </summary>
        private const int TIMEOUT = 60000;
        /// <summary>
        /// StopAsync and Dispose set this to end Run's loop; Run sets _Stopped once the loop has
        /// exited.
        /// </summary>
        private bool _Terminated = false;
        private bool _Stopped = false;
        private readonly List<AxTask> _Tasks;
        /// <summary>
        /// UTC start time of each job's latest due pass, keyed by the job instance. AxTask has no
        /// Equals override, so keys compare by reference. A job with no entry counts as never run.
        /// </summary>
        private readonly Dictionary<AxTask, DateTime> _TaskToLastRun = new Dictionary<AxTask, DateTime>();
        // The Windows event log exists only on Windows; elsewhere this stays null and the write in
        // LogException fails into its catch.
        private EventLog _EventLog = OperatingSystem.IsWindows() ? new System.Diagnostics.EventLog() : null;
        /// <summary>
        /// Static and filled from configuration in the constructor; the value "true", in any case,
        /// switches to the test schedule.
        /// </summary>
        private static string TEST_INTERVAL = string.Empty;
        private static IConfigurationRoot _Configuration;

        public MainHostService()
        {
            // Runs first so the event log source is set before the constructor can fail into
            // LogException.
            this.InitLogger();
            // The JSON file is optional and reloads on change. If it is missing, TEST_INTERVAL
            // reads as empty and the production schedule is used. The base folder comes from
            // GetCurrentDirectory.
            _Configuration = new ConfigurationBuilder().SetBasePath(GetCurrentDirectory()).AddJsonFile("appsettings.json", true, true).Build();
            TEST_INTERVAL = _Configuration["TEST_INTERVAL"] ?? string.Empty;
            try
            {
                // Test mode runs every 15 minutes, with no preferred time and no deferral.
                // Otherwise jobs run daily after 02:00 UTC, and their first due pass is skipped.
                bool isTestInterval = TEST_INTERVAL.ToLower() == "true";
                TimeSpan intervalPeriod = isTestInterval ? TimeSpan.FromMinutes(15) : TimeSpan.FromDays(1);
                Time? intervalStart = null;
                if (!isTestInterval) intervalStart = new Time(2, 0);

                _Tasks = new List<AxTask>
                {
                    new AxTask
                    {
                        // In production this job is deferred, so its first real run comes about 30
                        // seconds after start instead of on the first pass.
                        Name = "InstantNotifications",
                        Interval = TimeSpan.FromSeconds(30),
                        Run = DoInstantNotificationEmails,
                        Deferred = !isTestInterval
                    },
                    new AxTask
                    {
                        Name = "DigestNotifications",
                        Interval = intervalPeriod,
                        PreferredTime = intervalStart,
                        Run = DoDigestNotificationEmails,
                        Deferred = !isTestInterval
                    }
                };

                // Holds the same values as intervalPeriod and intervalStart, kept separately for
                // the subscription job.
                TimeSpan subscriptionInterval = isTestInterval ? TimeSpan.FromMinutes(15) : TimeSpan.FromDays(1);
                Time? subscriptionIntervalStart = null;
                if (!isTestInterval) subscriptionIntervalStart = new Time(2, 0);

                if (AxConfig.ON_PREM)
                {
                    // Not deferred, so it runs on the first scheduler pass and then hourly.
                    _Tasks.Add(new AxTask()
                    {
                        Name = "Cleanup",
                        Interval = TimeSpan.FromHours(1),
                        Run = DoCleanup
                    });
                    _Tasks.Add(new AxTask()
                    {
                        Name = "subscriptionExpireSoonNotification",
                        Interval = subscriptionInterval,
                        PreferredTime = subscriptionIntervalStart,
                        Run = DoSubscriptionExpireSoonNotification,
                        Deferred = !isTestInterval
                    });
                    // Both this job and Cleanup start on the first pass; after that, Delete runs
                    // every 67 minutes against Cleanup's 60.
                    _Tasks.Add(new AxTask()
                    {
                        Name = "Delete",
                        Interval = TimeSpan.FromHours(1).Add(TimeSpan.FromMinutes(7)),
                        Run = DoDelete
                    });
                    // Added only when on-premises and the single-page generator is allowed; it
                    // shares the digest schedule but is never deferred.
                    if (AxConfig.Current.AllowSinglePageGenerator)
                    {
                        _Tasks.Add(new AxTask()
                        {
                            Name = "SinglePageCleanup",
                            Interval = intervalPeriod,
                            PreferredTime = intervalStart,
                            Run = DoSinglePageCleanup
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so a failure here stops the service from being constructed.
                LogException(ex);
                throw;
            }
        }

        #region IHostedService implementation

        protected void InitLogger()
        {
            if (OperatingSystem.IsWindows())
            {
                _EventLog.BeginInit();
                _EventLog.EndInit();

                // Creates the source in the Application log the first time; later starts reuse it.
                if (!EventLog.SourceExists(SERVICE_NAME))
                {
                    EventLog.CreateEventSource(SERVICE_NAME, "Application");
                }
                _EventLog.Source = SERVICE_NAME;
            }
            Log.Initialize(SERVICE_NAME);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _Terminated = false;
                // The started task is not kept, so Run reports its end only through _Stopped.
                // StartAsync returns at once and does not hold up host startup.
                Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Run checks this flag at the top of each pass, so it exits after its current pass and
            // delay.
            _Terminated = true;

            var start = DateTime.Now;
            // Polls once a second. After 60000 ms it returns even if Run has not finished, leaving
            // the loop to end on its own.
            while (!_Stopped && (DateTime.Now - start).TotalMilliseconds < TIMEOUT)
            {
                await Task.Delay(INTERVAL);
            }
        }

        public void Dispose()
        {
            // Only stops the scheduler loop; nothing else is released.
            this._Terminated = true;
        }

        #endregion

        private async Task Run()
        {
            while (!_Terminated)
            {
                // An exception ends the remaining jobs of this pass but not the loop; the next
                // pass starts after the delay.
                try
                {
                    // One UTC timestamp per pass is used for every job and is stored as their last
                    // run.
                    var now = DateTime.UtcNow;
                    Log.Debug($"Running, start = {now}");

                    foreach (var task in _Tasks)
                    {
                        // A never-run job gets DateTime.MinValue, so sinceLast exceeds any
                        // interval and only the preferred time can hold it back.
                        var lastRun = _TaskToLastRun.ValueOrDefault(task);
                        var sinceLast = now - lastRun;
                        // now.Time() keeps the UTC hour and minute, so a PreferredTime of 2:00
                        // means 02:00 UTC, and it sets only the earliest time of day. Example: if
                        // the service starts at 10:00 UTC, the daily digest is deferred at 10:00.
                        // It then runs the next day on the first pass after 10:00, once sinceLast
                        // exceeds one day.
                        var isAfterPrefferedTime = !task.PreferredTime.HasValue || (now.Time() > task.PreferredTime.Value);
                        Log.Debug($"Task: {task.Name}; lastRun={lastRun}; sinceLast={sinceLast}; isAfterPrefferedTime={isAfterPrefferedTime}");
                        if (sinceLast > task.Interval && isAfterPrefferedTime)
                        {
                            // Recorded before the deferral check and before the run starts. A
                            // deferred or failing job therefore still waits a full interval,
                            // measured from start rather than completion.
                            if (_TaskToLastRun.ContainsKey(task)) _TaskToLastRun[task] = now;
                            else _TaskToLastRun.Add(task, now);
                            // Deferral skips only the first due pass; clearing the flag lets the
                            // next due pass run.
                            if (task.Deferred)
                            {
                                Log.Info("Task [" + task.Name + "] is deferred!");
                                task.Deferred = false;
                                continue;
                            }
                            // Not awaited: the helper process runs while the loop moves on, and
                            // each Do method logs its own errors.
                            task.Run();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }

                try
                {
                    // Any exception from the delay is ignored so the loop keeps going.
                    await Task.Delay(INTERVAL);
                }
                catch { }
            }

            // Set only after the loop ends, which releases StopAsync's wait.
            _Stopped = true;
        }

        private void LogException(Exception e)
        {
            try
            {
                // The same text goes to Log and to the event log. Every error in here is
                // swallowed, so logging never throws back to the caller.
                var msg = ExceptionFunctions.GetFullExceptionString(e);
                Log.Error(msg);
                lock (_EventLog)
                {
                    _EventLog.WriteEntry(msg, EventLogEntryType.Error);
                }
            }
            catch { }
        }

        private static DirectoryInfo GetExecutablePath()
        {
            // Folder holding the running process's main module, which is the service executable.
            return Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Helpers sit beside this program's folder. For example, X\BelriRen\BelriRen.exe resolves
        /// "AxshareCleanup" to X\AxshareCleanup\AxshareCleanup.exe.
        /// </summary>
        public static string GetExecutable(string name)
        {
            return Path.Combine(GetExecutablePath().Parent.FullName, name, name + ".exe");
        }

        /// <summary>
        /// Each Do method follows the same pattern. It locates a sibling helper with GetExecutable
        /// and runs it with one argument. Its output and error text go to Log, and any exception
        /// from the run is logged and swallowed. Here AxshareCleanup runs with no argument.
        /// </summary>
        private async Task DoCleanup()
        {
            var execFile = GetExecutable("AxshareCleanup");
            Log.Debug("Running " + execFile);
            try
            {
                await ExternalProcessUtil.RunProcessAsync(execFile, null, WriteProcessOutput, WriteProcessError);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Same helper as DoCleanup, with the "delete" argument.
        /// </summary>
        private async Task DoDelete()
        {
            var execFile = GetExecutable("AxshareCleanup");
            Log.Debug("Running " + execFile + " DELETE");
            try
            {
                await ExternalProcessUtil.RunProcessAsync(execFile, "delete", WriteProcessOutput, WriteProcessError);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }
        /// <summary>
        /// Same helper as DoCleanup, with the "SinglePage" argument.
        /// </summary>
        private async Task DoSinglePageCleanup()
        {
            var execFile = GetExecutable("AxshareCleanup");
            Log.Debug("Running " + execFile + " SinglePage");
            try
            {
                await ExternalProcessUtil.RunProcessAsync(execFile, "SinglePage", WriteProcessOutput, WriteProcessError);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }
        /// <summary>
        /// Runs NotificationEmailer with "0" for the instant job; DoDigestNotificationEmails passes
        /// "1" instead.
        /// </summary>
        public async Task DoInstantNotificationEmails()
        {
            var execFile = GetExecutable("NotificationEmailer");
            var args = "0";
            Log.Debug("Running [Instant] " + execFile);
            try
            {
                await ExternalProcessUtil.RunProcessAsync(execFile, args, WriteProcessOutput, WriteProcessError);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        public async Task DoDigestNotificationEmails()
        {
            var execFile = GetExecutable("NotificationEmailer");
            var args = "1";
            Log.Debug("Running [Digest] " + execFile);
            try
            {
                await ExternalProcessUtil.RunProcessAsync(execFile, args, WriteProcessOutput, WriteProcessError);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Runs NotificationEmailer with the "subscription-expire-soon" argument.
        /// </summary>
        public async Task DoSubscriptionExpireSoonNotification()
        {
            var execFile = GetExecutable("NotificationEmailer");
            var args = "subscription-expire-soon";
            Log.Debug("Running [SubscriptionExpireSoonNotification] " + execFile);
            try
            {
                await ExternalProcessUtil.RunProcessAsync(execFile, args, WriteProcessOutput, WriteProcessError);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Helper output text is logged at debug level; WriteProcessError logs error text at error
        /// level.
        /// </summary>
        private void WriteProcessOutput(string output)
        {
            Log.Debug(output);
        }

        private void WriteProcessError(string error)
        {
            Log.Error(error);
        }

        /// <summary>
        /// Base folder for appsettings.json: as a service, the executable's folder; in console
        /// mode, the working directory.
        /// </summary>
        protected static string GetCurrentDirectory()
        {
            if (Program.IsService)
            {
                return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
            else
            {
                return Directory.GetCurrentDirectory();
            }
        }
    }
}
