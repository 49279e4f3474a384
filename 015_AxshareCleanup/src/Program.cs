/*
 * Runs a batch job that purges deleted content from the database and from storage, in one of two
 * modes chosen on the command line. Without "delete", it takes prototypes whose deletion request
 * is older than a cutoff, removes their storage files and stamps them with a cleanup time. With
 * "delete", it permanently removes stamped prototypes, deleted shortcuts with their dependent
 * rows, filesystems, nodes, organizations and old notification events, then prunes caches,
 * sessions, recents and stranded EFS directories. The main purges run in repeated fixed-size
 * batches, each in its own NHibernate session and transaction. Shared static counters feed the log
 * and CloudWatch.
 */
using System.Globalization;
using System.Diagnostics;
using NLog;
using NHibernate;
using NHibernate.Criterion;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using NHibernate.Linq;
using Amazon.CloudWatch.Model;
using Microsoft.Extensions.Configuration;
using Amazon.S3.Model;
using static ValdeRo.Model.NH.PublishNote;
using static NHibernate.Linq.LinqExtensionMethods;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace AxshareCleanup
{
    /// <summary>
    /// Holds the whole job as static state. Configuration, logger, counters and the optional
    /// deleted-object log are fields shared by all batch methods, so batches run one after another,
    /// and the batches that report file counts reset those counters first.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Set from the ShowDebug setting in Main; when true, progress lines are also written to
        /// the console alongside the NLog output.
        /// </summary>
        static bool SHOW_DEBUG = false;

        /// <summary>
        /// Environment dimension for CloudWatch metrics, of the form dev-&lt;region&gt; or
        /// live-&lt;region&gt;, filled in Main before any metric is sent.
        /// </summary>
        static string _EnvName = string.Empty;
        /// <summary>
        /// Used only by CleanUpBatchAsync, which resets and restarts it at the start of each batch,
        /// so its elapsed time covers one batch.
        /// </summary>
        static readonly Stopwatch STOPWATCH = new ();
        /// <summary>
        /// Loads nlog.config when the class is first used.
        /// </summary>
        private static readonly Logger LOGGER = LogManager.Setup().LoadConfigurationFromFile("nlog.config", true).GetCurrentClassLogger();
        /// <summary>
        /// Database access used only for the expo project tables in DeleteExpoForShortcut, separate
        /// from the NHibernate sessions used everywhere else.
        /// </summary>
        private static readonly DbDapperBase _DapperDb = new ();
        /// <summary>
        /// True when the first command-line argument is "delete"; it selects the branch in Main and
        /// adds the Delete_ prefix to metric names.
        /// </summary>
        private static bool _DeleteMode = false;
        /// <summary>
        /// Opened only in delete mode when DeletedObjectLogPath ends in .txt; every writer uses ?.
        /// so a null writer just skips the logging.
        /// </summary>
        private static StreamWriter _DeleteObjLog = null;
        /// <summary>
        /// Files and delete requests done in the current batch; updated with Interlocked because
        /// partition deletes run concurrently.
        /// </summary>
        private static int _FilesDone = 0;
        private static int _RequestsDone = 0;
        /// <summary>
        /// Local files removed by DeleteOldFiles; each on-premises sweep resets it before running
        /// and reads it back for its log line.
        /// </summary>
        private static int _FilesCleaned = 0;
        /// <summary>
        /// Counts inner exceptions logged through LogAggregateException and is sent as the
        /// ExceptionCount metric; only CleanUpBatchAsync resets it.
        /// </summary>
        private static int _ExceptionsEncountered = 0;
        /// <summary>
        /// Settings from appsettings.json, read in Main for ShowDebug, the log path and the two EFS
        /// cleanup switches.
        /// </summary>
        private static IConfigurationRoot _Configuration;

        /// <summary>
        /// Loads settings, sets up config and storage, picks the mode and date range, and runs the
        /// batch loops. In finally it uploads the deleted-object log and reports the total time.
        /// </summary>
        static async Task Main(string[] args)
        {
            // Running under a debugger or with --console counts as console mode, which changes the
            // folder where appsettings.json is looked up (see GetCurrentDirectory).
            var isService = !Debugger.IsAttached && !args.Contains("--console");

            NLogLayoutRenderers.RegisterAll();

            var builder = new ConfigurationBuilder()
                .SetBasePath(GetCurrentDirectory(isService))
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            _Configuration = builder.Build();
            // A missing or unparsable value leaves SHOW_DEBUG false, because TryParse writes false
            // when it fails.
            bool.TryParse(_Configuration["ShowDebug"], out SHOW_DEBUG);

            // Ends the job without doing anything when configuration setup fails.
            if (!AxConfig.Init(_Configuration, false))
            {
                return;
            }

            // Storage must be set up before any delete helper calls AxStorage; the provider comes
            // from the configured storage type.
            AxStorage.Init(GetStorageProvider());

            // A content bucket whose name starts with dev marks a dev environment; for example,
            // region us-east-1 then gives dev-us-east-1, and any other bucket gives
            // live-us-east-1.
            _EnvName = (AxConfig.Current.S3ContentBucket.StartsWith("dev") ? "dev" : "live") + "-" + AxConfig.Current.AwsRegion;

            // Compared case-insensitively; any other first argument, or none at all, runs the
            // non-deleting cleanup mode.
            _DeleteMode = args.Length > 0 && args[0].ToLowerInvariant() == "delete";
            
            // Get range if exists
            DateTime startRange, endRange;
            // An explicit range is read only when delete mode gets exactly two more arguments,
            // each in yyyy-MM-dd form; a malformed date throws here, before the try block.
            if (_DeleteMode && args.Length == 3) {
                var startRangeStr = args[1];
                var endRangeStr = args[2];
                // AssumeUniversal reads the date as UTC but returns it as local time, so
                // ToUniversalTime turns it back into UTC midnight of that day.
                startRange = DateTime.ParseExact(startRangeStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                startRange = startRange.ToUniversalTime();
                endRange = DateTime.ParseExact(endRangeStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                endRange = endRange.ToUniversalTime();
            } else {
                // Cleanup mode never reads startRange; its query in CleanUpBatchAsync has its own
                // lower bound.
                startRange = DateTime.UtcNow.AddYears(-10); // To cover DBs with prototypes deleted almost 10 years ago.
                // Cleanup mode cuts off at CleanupDaysBack days plus 14 hours ago, e.g. 30 gives
                // 30 days and 14 hours before now; delete mode cuts off at FullDeleteDaysBack days
                // ago.
                endRange = !_DeleteMode ? DateTime.UtcNow.AddDays(-1 * AxConfig.Current.CleanupDaysBack).AddHours(-14) : DateTime.UtcNow.AddDays(-1 * AxConfig.Current.FullDeleteDaysBack);
            }
            
            
            var totalJobTime = new Stopwatch();
            totalJobTime.Restart();
            // Stays null unless delete mode finds a configured path; the finally block uses it to
            // decide whether to upload the log file.
            string deleteFilePath = null;
            // Set by either catch so the finally block skips the job-time metric for a failed run.
            var exception = false;

            try
            {
                if (_DeleteMode)
                {
                    deleteFilePath = _Configuration["DeletedObjectLogPath"];
                    if (!string.IsNullOrEmpty(deleteFilePath) && deleteFilePath.EndsWith(".txt"))
                    {
                        // Puts today's UTC date before the .txt extension, so deleted.txt becomes
                        // deleted-yyyy-MM-dd.txt; AppendText adds to that file if the job already
                        // ran that day.
                        deleteFilePath = deleteFilePath.Insert(deleteFilePath.Length - 4, "-" + DateTime.UtcNow.ToString("yyyy-MM-dd"));
                        _DeleteObjLog = File.AppendText(deleteFilePath);
                    }

                    int notificationEventsProcessed = 0;
                    int prototypesProcessed = 0;
                    int shortcutsProcessed = 0;
                    int filesystemsProcessed = 0;
                    int filesystemNodesProcessed = 0;
                    int organizationsProcessed = 0;

                    // Each loop below repeats while a batch returns exactly its configured size:
                    // the rows it handled are gone, so the next query returns fresh ones. A short
                    // batch ends the loop.
                    int count;
                    do
                    {
                        // Notification event cleanup
                        count = DeleteOldNotificationEvents(AxConfig.Current.NotificationEventDeleteBatchSize);
                        notificationEventsProcessed += count;
                    }
                    while (count == AxConfig.Current.NotificationEventDeleteBatchSize);
                    
                    // Prototypes are picked by CleanupTimestamp, so only those already stamped by
                    // an earlier cleanup-mode run are removed here.
                    do
                    {
                        // Prototype cleanup
                        count = await CleanupPrototypesActionAsync(startRange, endRange, AxConfig.Current.PrototypeDeleteBatchSize);
                        prototypesProcessed += count;
                    }
                    while (count == AxConfig.Current.PrototypeDeleteBatchSize);

                    // Shortcuts are picked by DeletedOn within the range, and each one takes its
                    // dependent rows, repository and storage files with it.
                    do
                    {
                        // Shortcut cleanup
                        count = await CleanupShortcutsActionAsync(startRange, endRange, AxConfig.Current.ShortcutDeleteBatchSize);
                        shortcutsProcessed += count;
                    }
                    while (count == AxConfig.Current.ShortcutDeleteBatchSize);

                    do
                    {
                        // Filesystem cleanup
                        count = CleanupFilesystemsActionAsync(startRange, endRange, AxConfig.Current.FilesystemDeleteBatchSize);
                        filesystemsProcessed += count;
                    }
                    while (count == AxConfig.Current.FilesystemDeleteBatchSize);
                    
                    do
                    {
                        // FilesystemNode cleanup
                        count = CleanupFilesystemNodesActionAsync(startRange, endRange, AxConfig.Current.FilesystemNodeDeleteBatchSize);
                        filesystemNodesProcessed += count;
                    }
                    while (count == AxConfig.Current.FilesystemNodeDeleteBatchSize);

                    // Organization (SubInstance) rows are purged only outside on-premises
                    // installs.
                    if (!AxConfig.ON_PREM)
                    {
                        do
                        {
                            // SubInstance (org) cleanup
                            count = DeleteOrganizationsActionAsync(startRange, endRange, AxConfig.Current.OrganizationDeleteBatchSize);
                            organizationsProcessed += count;
                        }
                        while (count == AxConfig.Current.OrganizationDeleteBatchSize);
                    }

                    // Closed here because none of the later steps write to it; the finally block
                    // uploads the file afterwards.
                    _DeleteObjLog?.Dispose();
                    LOGGER.Info("Finished removing files and db rows for prototypes and shortcuts {0} days and older (deleted before {1} UTC).", AxConfig.Current.FullDeleteDaysBack, endRange);
                    LOGGER.Info("There were {0} notification events deleted.", notificationEventsProcessed);
                    LOGGER.Info("There were {0} prototypes and {1} shortcuts deleted.", prototypesProcessed, shortcutsProcessed);
                    LOGGER.Info("There were {0} filesystems deleted.", filesystemsProcessed);
                    LOGGER.Info("There were {0} filesystemNodes deleted.", filesystemNodesProcessed);
                    if (!AxConfig.ON_PREM)
                    {
                        LOGGER.Info("There were {0} organizations deleted.", organizationsProcessed);
                    }
                    // The logged time is read here, but the stopwatch keeps running through the
                    // steps below, so the CloudWatch job time also covers them.
                    LOGGER.Info("Total job time was {0} seconds.", totalJobTime.Elapsed.TotalSeconds);

                    // Clean up cached responses.
                    DeleteOldCachedResponses();

                    // Clean up user sessions.
                    DeleteExpiredUserSessions();

                    // Clean up recents list.
                    CleanUpRecentsList();

                    // Clean up stranded EFS directories (cloud-only).
                    if (!AxConfig.ON_PREM)
                    {
                        // The dry run and the real run are switched separately, each with its own
                        // session; with both on, the dry run lists directories first and the real
                        // run then deletes them.
                        if (_Configuration.GetValue<bool>("CleanupStrandedEfsDirectoriesDryRun")) {
                            using var session = Db.CreateSession();
                            CleanupStrandedEfsDirectories(true, session);
                        }
                    }
                    if (!AxConfig.ON_PREM)
                    {
                        if (_Configuration.GetValue<bool>("CleanupStrandedEfsDirectories")) 
                        {
                            using var session = Db.CreateSession();
                            CleanupStrandedEfsDirectories(false, session);
                        }                    
                    }

                    // Stopped only after the cache, session, recents and EFS steps, so the
                    // reported job time includes them.
                    totalJobTime.Stop();
                }
                else
                {            
                    // In this branch the variable named organizationsProcessed counts batch runs
                    // and filesystemNodesProcessed counts prototypes; both go into the final log
                    // line.
                    int count;
                    var organizationsProcessed = 0;
                    var filesystemNodesProcessed = 0;
                    do
                    {
                        // Each pass stamps CleanupTimestamp on the prototypes it took, so the next
                        // query skips them; a pass returning fewer than BatchSize ends the loop.
                        count = await CleanUpBatchAsync(endRange);

                        filesystemNodesProcessed += count;

                        LOGGER.Debug("Made {0} successful runs.", ++organizationsProcessed);

                    } while (count == AxConfig.Current.BatchSize);

                    // Local preupload, cache and generator temp folders are swept only on
                    // premises, after the prototype batches.
                    if (AxConfig.ON_PREM)
                    {
                        DeleteOldPreUploadFiles();
                        DeleteGeneratorTempFiles();
                    }

                    totalJobTime.Stop();
                    LOGGER.Info("Finished removing Content/Static files for prototypes {0} days and older (deleted before {1} UTC). There were {2} prototypes cleaned in {3} runs. Total job time was {4} seconds.", AxConfig.Current.CleanupDaysBack, endRange, filesystemNodesProcessed, organizationsProcessed, totalJobTime.Elapsed.TotalSeconds);
                }
            }
            catch (AggregateException ae)
            {
                // An exception from anywhere in the batch loops ends the job here; the finally
                // block still uploads the log.
                LogAggregateException(ae);
                exception = true;
            }
            catch (Exception e)
            {
                LogException(e, "Main WhenAll");
                exception = true;
            }
            finally
            {
                // Outside on-premises installs the dated log file is copied to the log bucket and
                // then removed from disk.
                if (!AxConfig.ON_PREM && deleteFilePath != null) 
                {
                    await UploadLogFileToS3(deleteFilePath);
                    File.Delete(deleteFilePath);
                }
                if (!AxConfig.ON_PREM && !exception)
                {
                    // Sent only for runs that finished without an exception.
                    await ReportJobTimeToCloudwatchAsync(totalJobTime.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Builds a key such as axsharecleanup-dev/deleted-&lt;ticks&gt;.txt. The tick count keeps
        /// each upload's key distinct, and the object is uploaded without public read.
        /// </summary>
        static async Task UploadLogFileToS3(string filePath)
        {
            var baseName = "axsharecleanup-" + (AxConfig.Current.LogFileBucket.StartsWith("dev") ? "dev" : "live");
            var fileName = $"deleted-{DateTime.UtcNow.Ticks}.txt";
            var fileKey = $"{baseName}/{fileName}";

            await AxStorage.UploadFileAsync(filePath, AxConfig.Current.LogFileBucket, fileKey, publicRead: false);
        }

        /// <summary>
        /// Sends one datum with the whole job's milliseconds; the name carries the Delete_ prefix
        /// in delete mode, so the two modes form separate metrics.
        /// </summary>
        static async Task ReportJobTimeToCloudwatchAsync(long milliseconds)
        {
            var metricData = new MetricDatum
            {
                MetricName = _DeleteMode ? "Delete_TotalProcessTime" : "TotalProcessTime",
                Timestamp = DateTime.UtcNow,
                Dimensions = new List<Dimension>
                {
                    new Dimension()
                    {
                        Name = "Environment",
                        Value = _EnvName
                    }
                },
                Unit = "Milliseconds",
                Value = milliseconds,
            };

            var dataToSend = new List<MetricDatum>
            {
                metricData,
            };

            await SendToCloudwatchAsync(dataToSend);
        }

        /// <summary>
        /// Sends the per-batch figures tagged with the environment. Prototype, file, batch time and
        /// exception data are always included even when zero; the shortcut datum is optional, so
        /// one call sends four or five points.
        /// </summary>
        static async Task ReportCountsToCloudwatchAsync(int prototypes, int shortcuts, int files, long milliseconds, int numExceptions)
        {
            var prefix = _DeleteMode ? "Delete_" : "";
            var prototypeMetricData = new MetricDatum
            {
                MetricName = $"{prefix}PrototypesCleaned",
                Timestamp = DateTime.UtcNow,
                Dimensions = new List<Dimension>
                {
                    new Dimension()
                    {
                        Name = "Environment",
                        Value = _EnvName
                    }
                },
                Unit = "Count",
                Value = prototypes,
            };

            var filesMetricData = new MetricDatum
            {
                MetricName = $"{prefix}FilesRemoved",
                Timestamp = DateTime.UtcNow,
                Dimensions = new List<Dimension>
                {
                    new Dimension()
                    {
                        Name = "Environment",
                        Value = _EnvName
                    }
                },
                Unit = "Count",
                Value = files,
            };

            var batchProcessTime = new MetricDatum
            {
                MetricName = $"{prefix}BatchProcessTime",
                Timestamp = DateTime.UtcNow,
                Dimensions = new List<Dimension>
                {
                    new Dimension()
                    {
                        Name = "Environment",
                        Value = _EnvName
                    }
                },
                Unit = "Milliseconds",
                Value = milliseconds,
            };

            var exceptionCount = new MetricDatum
            {
                MetricName = $"{prefix}ExceptionCount",
                Timestamp = DateTime.UtcNow,
                Dimensions = new List<Dimension>
                {
                    new Dimension()
                    {
                        Name = "Environment",
                        Value = _EnvName,
                    },
                },
                Unit = "Count",
                Value = numExceptions,
            };

            var dataToSend = new List<MetricDatum>
            {
                prototypeMetricData,
                filesMetricData,
                batchProcessTime,
                exceptionCount,
            };

            // Added only when nonzero, so prototype batches, which pass 0, send no shortcut datum.
            if (shortcuts != 0) {
                var shortcutMetricData = new MetricDatum
                {
                    MetricName = $"{prefix}ShortcutsCleaned",
                    Timestamp = DateTime.UtcNow,
                    Dimensions = new List<Dimension>
                    {
                        new Dimension()
                        {
                            Name = "Environment",
                            Value = _EnvName
                        }
                    },
                    Unit = "Count",
                    Value = shortcuts,
                };

                dataToSend.Add(shortcutMetricData);
            }

            await SendToCloudwatchAsync(dataToSend);
        }

        /// <summary>
        /// Does nothing on premises; any failure to send is logged and swallowed, so metrics do not
        /// stop the cleanup.
        /// </summary>
        static async Task SendToCloudwatchAsync(List<MetricDatum> dataToSend)
        {
            try
            {
                if (!AxConfig.ON_PREM)
                {
                    using (var cwClient = AwsHelpers.CloudWatchClient())
                    {
                        // All data goes into one request under the AxShare/Cleanup namespace, with
                        // a client created and disposed for each call.
                        var request = new Amazon.CloudWatch.Model.PutMetricDataRequest
                        {
                            Namespace = "AxShare/Cleanup",
                            MetricData = new List<MetricDatum>(),
                        };

                        request.MetricData.AddRange(dataToSend);

                        await cwClient.PutMetricDataAsync(request);
                    }
                }
            }
            catch (Exception e)
            {
                LOGGER.Error("Error pushing metrics to cloudwatch: {0}", e.Message);
            }
        }

        /// <summary>
        /// Called from concurrent partition deletes, hence the atomic add.
        /// </summary>
        static void IncreaseFilesDoneBy(int deletedCount)
        {
            Interlocked.Add(ref _FilesDone, deletedCount);
        }

        /// <summary>
        /// A plain write is enough because every caller resets before starting its delete tasks.
        /// </summary>
        static void ResetFilesDone()
        {
            _FilesDone = 0;
        }

        static void IncreaseRequestsDone()
        {
            Interlocked.Increment(ref _RequestsDone);
        }

        static void ResetRequestsDone()
        {
            _RequestsDone = 0;
        }

        /* Returns the number of prototypes cleaned up in this batch. */
        static async Task<int> CleanUpBatchAsync (DateTime deleteThreshold)
        {
            // Selects up to BatchSize prototypes whose deletion request is older than the
            // threshold and that have no cleanup stamp. It deletes their storage files
            // concurrently, then stamps all of them and commits.
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Start of CleanupBatch call.");
            }
            using (var session = Db.CreateSession())
            {
                session.BeginTransaction();

                IList<Prototype> prototypeList;
                // On premises every old request qualifies. In the cloud the request must also fall
                // within CleanupQueryDaysWindow days before the threshold; a window of 7 limits it
                // to the 7 days up to the threshold. SetTimeout gives the query 400 seconds.
                if (AxConfig.ON_PREM)
                {
                    prototypeList = session.QueryOver<Prototype>().Where(proto => 
                    proto.DeletionRequestTimestamp != null &&
                    proto.DeletionRequestTimestamp < deleteThreshold && 
                    proto.CleanupTimestamp == null)
                    .Take(AxConfig.Current.BatchSize)
                    .UnderlyingCriteria.SetTimeout(400).List<Prototype>();
                }
                else
                {
                    prototypeList = session.QueryOver<Prototype>().Where(proto => 
                    proto.DeletionRequestTimestamp != null && 
                    proto.DeletionRequestTimestamp > deleteThreshold.AddDays(-1 * AxConfig.Current.CleanupQueryDaysWindow) && 
                    proto.DeletionRequestTimestamp < deleteThreshold && 
                    proto.CleanupTimestamp == null)
                    .Take(AxConfig.Current.BatchSize)
                    .UnderlyingCriteria.SetTimeout(400).List<Prototype>();
                }
                LOGGER.Debug("Start of batch of " + prototypeList.Count + " prototypes. Partition size is " + AxConfig.Current.PartitionSize + ".");
                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Prototype list fetched. Beginning batch of " + prototypeList.Count + " prototypes.");
                }
                // The shared stopwatch and counters are reset so the log and metrics describe this
                // batch alone.
                STOPWATCH.Reset();
                STOPWATCH.Start();
                ResetFilesDone();
                ResetRequestsDone();
                _ExceptionsEncountered = 0;

                List<Task> tasks = null;
                try
                {
                    // All prototypes' deletions start at once; each DeleteFromBucketAsync call
                    // keeps itself to three concurrent requests.
                    tasks = prototypeList
                        .Select(prototype => DeleteForOnePrototypeAsync(prototype))
                        .ToList();
                    await Task.WhenAll(tasks);
                }
                catch (AggregateException ae)
                {
                    // A failure in any prototype's deletion is logged here and does not stop the
                    // stamping below.
                    LogAggregateException(ae);
                }
                catch (Exception e)
                {
                    LogException(e, "CleanUpBatchAsync WhenAll");
                }

                // Every fetched prototype is stamped, even one whose file deletion failed. The
                // changed entities are written at commit; the stamp keeps them out of the next
                // query and makes them eligible for CleanupPrototypesActionAsync later.
                foreach (var proto in prototypeList)
                {
                    proto.CleanupTimestamp = DateTime.UtcNow;
                }

                session.GetCurrentTransaction().Commit();

                STOPWATCH.Stop();

                LOGGER.Info("{0} files for {1} prototypes deleted in {2} seconds, using {3} delete requests", _FilesDone, tasks.Count(), STOPWATCH.Elapsed, _RequestsDone);
                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Batch of " + prototypeList.Count + " prototypes finished in " + STOPWATCH.Elapsed + " seconds.");
                }

                if (!AxConfig.ON_PREM)
                {
                    // Report to Cloudwatch
                    await ReportCountsToCloudwatchAsync(tasks.Count(), 0, _FilesDone, STOPWATCH.ElapsedMilliseconds, _ExceptionsEncountered);
                }

                // Returns the fetched count, which Main compares with BatchSize to decide whether
                // to run again.
                return prototypeList.Count;
            }
        }

        /// <summary>
        /// Removes a prototype's content and static folders and, on premises for a non-team
        /// prototype, its RP file folder too; all folders share the same prefix and are deleted
        /// concurrently.
        /// </summary>
        static async Task DeleteForOnePrototypeAsync (Prototype prototype)
        {
            var isTeamPrototype = prototype.IsTeamPrototype;
            var tasks = new List<Task>();

            tasks.Add(DeleteFromBucketAsync(AxConfig.Current.S3ContentBucket, prototype.S3ResourcePrefix));
            tasks.Add(DeleteFromBucketAsync(AxConfig.Current.S3StaticBucket, prototype.S3ResourcePrefix));

            if (AxConfig.ON_PREM && !isTeamPrototype)
            {
                tasks.Add(DeleteFromBucketAsync(AxConfig.Current.S3RpFileBucket, prototype.S3ResourcePrefix));
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Permanently removes prototypes stamped by cleanup mode: shortcut mappings first, then
        /// the prototype row, then its RP file folder. The commit comes after all file tasks
        /// finish.
        /// </summary>
        static async Task<int> CleanupPrototypesActionAsync (DateTime startRange, DateTime endRange, int batchSize)
        {
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Start of CleanupPrototypes call.");
            }
            using (var session = Db.CreateSession())
            {
                session.BeginTransaction();

                var stopWatch = new Stopwatch();
                stopWatch.Restart();

                // The range is shifted forward by CleanupDaysBack, because a stamp is set at least
                // that many days after the deletion request. With FullDeleteDaysBack 90 and
                // CleanupDaysBack 30, endRange is 90 days ago and the query takes stamps older
                // than 60 days.
                var toDelete = session.QueryOver<Prototype>().Where(s =>
                    s.CleanupTimestamp >= startRange.AddDays(AxConfig.Current.CleanupDaysBack) &&
                    s.CleanupTimestamp < endRange.AddDays(AxConfig.Current.CleanupDaysBack))
                    .Take(batchSize)
                    .List();

                LOGGER.Debug("Starting delete of batch of " + toDelete.Count + " prototypes.");
                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Prototypes-to-delete list fetched. Beginning batch of " + toDelete.Count + " prototypes.");
                }

                ResetFilesDone();
                var tasks = new List<Task>();
                var counter = 0;
                foreach (var prototype in toDelete)
                {
                    counter++;
                    // Mappings are removed by a bulk HQL delete before the prototype row; such
                    // deletes run straight in the database and do not cascade from the entity.
                    var shortcutMappings = ShortcutMapping.GetAllForPrototype(prototype, session, true);

                    DeleteHelper("ShortcutMapping", shortcutMappings.Select(x => x.Id).ToList(), session);

                    session.Delete(prototype);

                    LOGGER.Trace($"{counter} DELETED PROTO IN DB, AND {shortcutMappings.Count} MAPPINGS. ProtoId: {prototype.Id}");

                    // File deletion starts now but is awaited only after the loop, so all
                    // prototypes' files are removed concurrently while the transaction is still
                    // open.
                    tasks.Add(DeleteFilesForPrototype(prototype));

                    LOGGER.Trace("...FINISHED.");

                    // Each prototype id goes to the deleted-object log when one is open.
                    _DeleteObjLog?.WriteLine(prototype.Id);
                }

                // DeleteFilesForPrototype logs its own errors, so a storage failure does not keep
                // the rows from being committed.
                await Task.WhenAll(tasks);

                session.GetCurrentTransaction().Commit();

                stopWatch.Stop();

                _DeleteObjLog?.Flush();

                LOGGER.Info("{0} files for {1} prototypes deleted in {2} seconds.", _FilesDone, toDelete.Count, stopWatch.Elapsed);

                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Batch of " + toDelete.Count + " prototypes finished in " + stopWatch.Elapsed + " seconds; Time per prototype (ms): " + (toDelete.Count > 0 ? stopWatch.ElapsedMilliseconds / toDelete.Count : 0));
                }

                if (!AxConfig.ON_PREM)
                {
                    // Report to Cloudwatch
                    await ReportCountsToCloudwatchAsync(toDelete.Count, 0, _FilesDone, stopWatch.ElapsedMilliseconds, _ExceptionsEncountered);
                }

                return toDelete.Count;
            }
        }

        /// <summary>
        /// Deletes shortcuts in two phases. In one transaction it removes each shortcut's dependent
        /// rows, expo project, EFS directory and repository data, and collects screenshot paths.
        /// After the commit it deletes the matching storage files concurrently.
        /// </summary>
        static async Task<int> CleanupShortcutsActionAsync(DateTime startRange, DateTime endRange, int batchSize)
        {
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Start of CleanupShortcuts call.");
            }

            var stopWatch = new Stopwatch();
            stopWatch.Restart();

            // Per shortcut, holds the key, its collected screenshot paths and the removed expo
            // project id for the storage phase after commit.
            var shortcutTuples = new List<(ShortcutKey, List<string>, Guid?)>();

            using (var session = Db.CreateSession())
            {
                session.BeginTransaction();

                var shortcutList = session.QueryOver<ShortcutKey>()
                    .Where(s => s.DeletedOn >= startRange && s.DeletedOn < endRange)
                    .Take(batchSize)
                    .List();

                LOGGER.Debug("Starting delete of batch of " + shortcutList.Count + " shortcuts.");
                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Shortcuts-to-delete list fetched. Beginning batch of " + shortcutList.Count + " shortcuts.");
                }

                ResetFilesDone();
                var counter = 0;
                foreach (var shortcutKey in shortcutList)
                {
                    counter++;

                    // Dependent rows are removed before the shortcut row; each DeleteHelper call
                    // returns at once for an empty id list.
                    var redirects = Redirect.GetRedirectsForShortcut(shortcutKey, session);
                    DeleteHelper("Redirect", redirects.Select(x => x.Id).ToList(), session);

                    var recents = Recent.GetAllForShortcut(shortcutKey, session);
                    DeleteHelperInt("Recent", recents.Select(x => x.Identity).ToList(), session);

                    var mutedItems = NotificationMuteItem.GetNotificationMuteItemsByShortcut(shortcutKey, session);
                    DeleteHelper("NotificationMuteItem", mutedItems.Select(x => x.Id).ToList(), session);

                    var notificationEventsToUser = NotificationEventToUser.GetNotificationToUserEventsByShortcut(shortcutKey.Id, session);
                    DeleteHelper("NotificationEventToUser", notificationEventsToUser.Select(x => x.Id).ToList(), session);

                    var userIssuesRead = UserIssueRead.GetAllForShortcut(shortcutKey.Id, session);
                    DeleteHelperInt("UserIssueRead", userIssuesRead.Select(x => x.Identity).ToList(), session);

                    var mentions = Mention.GetByShortcut(shortcutKey, session);
                    DeleteHelper("Mention", mentions.Select(x => x.Id).ToList(), session);

                    var bookmark = Bookmark.GetFromTargetShortcut(shortcutKey, session);
                    if (bookmark != null)
                    {
                        DeleteHelperInt("Bookmark", [bookmark.Identity], session);
                    }

                    var template = Template.GetFromShortcut(shortcutKey, session);
                    if (template != null)
                    {
                        DeleteHelperInt("Template", [template.Identity], session);
                    }

                    // Expo rows are removed through the Dapper helper, not this session. The
                    // returned id, or null when there is no expo project, later selects the expo
                    // storage folder.
                    var expoProjId = await DeleteExpoForShortcut(shortcutKey);

                    if (shortcutKey.Repository == null)
                    {
                        // Delete all publish notes only for non-repo shortcuts. Repo shortcut has separate publish notes.
                        var publishNotes = PublishNote.GetPaginatedPublishNotes(session, shortcutKey, 0, 1000, PublishNote.SortByColumn.CreatedOn, false, null);
                        // Each page is deleted before the next read, so reading again at offset 0
                        // gets new rows. A full page of 1000 triggers another read: 2500 notes go
                        // as 1000, 1000 and 500, and exactly 2000 end when the third read is
                        // empty.
                        while (publishNotes.Any())
                        {
                            DeleteHelper("PublishNote", publishNotes.Select(x => x.Id).ToList(), session);
                            if (publishNotes.Count() == 1000) // Get next 1000.
                            {
                                publishNotes = PublishNote.GetPaginatedPublishNotes(session, shortcutKey, 0, 1000, PublishNote.SortByColumn.CreatedOn, false, null);
                            } else {
                                break;
                            }
                        }
                    }

                    var pluginPageMappings = PluginPageMapping.GetAllForShortcut(shortcutKey, session);
                    DeleteHelper("PluginPageMapping", pluginPageMappings.Select(x => x.Id).ToList(), session);

                    var shortcutPluginMappings = ShortcutPluginMapping.GetForShortcut(shortcutKey, session);
                    DeleteHelper("ShortcutPluginMapping", shortcutPluginMappings.Select(x => x.Id).ToList(), session);

                    // Screenshot storage paths are gathered while their rows are deleted, because
                    // the keys are built from row ids that are gone after the commit.
                    var screenshotPaths = new List<string>();
                    // Issues are paged 1000 at a time like the publish notes. Comment screenshots
                    // and comments go first, then issue screenshots, then the issues, with a new
                    // read at offset 0 after each page.
                    var issueList = Issue.GetIssuesByShortcut(shortcutKey, session, 0, 1000, Issue.SortByColumn.ModifiedOn, false, true).ToList();
                    while (issueList.Any())
                    {
                        var commentList = IssueComment.GetIssueCommentsByIssues(issueList, session);
                        foreach (var comment in commentList)
                        {
                            var comScreenshots = IssueCommentScreenshot.GetCommentScreenshotsByIssueComment(comment, session);
                            foreach (var record in comScreenshots)
                            {
                                // Each screenshot has two stored objects, a thumbnail and a full
                                // image, both keyed by the record id.
                                var fbiPath = IssueScreenshot.BuildFbThumbnailPath(record.Id.ToString());
                                var fbPath = IssueScreenshot.BuildFbImgPath(record.Id.ToString());
                                screenshotPaths.Add(fbiPath);
                                screenshotPaths.Add(fbPath);
                            }
                            DeleteHelper("IssueCommentScreenshot", comScreenshots.Select(x => x.Id).ToList(), session);
                        }
                        DeleteHelper("IssueComment", commentList.Select(x => x.Id).ToList(), session);

                        foreach (var issue in issueList)
                        {
                            var screenshots = IssueScreenshot.GetIssueScreenshotsByIssue(issue, session);
                            foreach (var record in screenshots)
                            {
                                var fbiPath = IssueScreenshot.BuildFbThumbnailPath(record.Id.ToString());
                                var fbPath = IssueScreenshot.BuildFbImgPath(record.Id.ToString());
                                screenshotPaths.Add(fbiPath);
                                screenshotPaths.Add(fbPath);
                            }
                            DeleteHelper("IssueScreenshot", screenshots.Select(x => x.Id).ToList(), session);
                        }
                        DeleteHelper("Issue", issueList.Select(x => x.Id).ToList(), session);

                        // Feedback can have more than 1k issues, and we need to delete them all. 
                        if (issueList.Count == 1000) // Get next 1000.
                        {
                            issueList = Issue.GetIssuesByShortcut(shortcutKey, session, 0, 1000, Issue.SortByColumn.ModifiedOn, false, true).ToList();
                        } else {
                            break;
                        }
                    }

                    var packageInfos = PrototypePackageInfo.GetFromShortcut(shortcutKey, session);
                    DeleteHelper("PrototypePackageInfo", packageInfos.Select(x => x.Id).ToList(), session);

                    // ShortcutMapping rows are removed before the shortcut row; their count is
                    // reported in the trace line below.
                    var mappings = ShortcutMapping.GetAllForShortcut(shortcutKey, session, true);
                    DeleteHelper("ShortcutMapping", mappings.Select(x => x.Id).ToList(), session);

                    var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                    // This should be null (done in c# in project create) or cascade deleted by above call when corresponding shortcut record deleted,
                    // but explicitly deleting it before the shortcut may be good extra precaution
                    if (fsNode != null)
                    {
                        if (SHOW_DEBUG)
                        {
                            Console.WriteLine($"Deleting FilesystemNode {fsNode.Identity}");
                        }
                        DeleteFilesystemNodes([fsNode], session);
                    }

                    // Only online shortcuts in the cloud have an EFS directory to remove; a
                    // failure is logged inside and does not stop the shortcut delete.
                    if (TryDeleteEfsDirectoryForShortcut(shortcutKey)) {
                        LOGGER.Info("Deleted EFS directory for shortcut {shortcut}", shortcutKey.Shortcut);
                    }

                    // The shortcut and, for a repository shortcut, its repository are deleted
                    // through the session; their dependent rows go through bulk deletes.
                    session.Delete(shortcutKey);
                    if (shortcutKey.Repository != null)
                    {
                        // Delete all revisions, locks and transactions for this repo. 
                        // Doing this in a loop to avoid memory issues.
                        var revs = Revision.GetAllRevisionsSince(session, shortcutKey.Repository.Id, 1, 1000);
                        // Revisions are paged 1000 at a time, read again with the same arguments
                        // after each page is deleted, until a short or empty page.
                        while (revs.Any())
                        {
                            DeleteHelper("Revision", revs.Select(x => x.Id).ToList(), session);
                            if (revs.Count() == 1000) // Get next 1000.
                            {
                                revs = Revision.GetAllRevisionsSince(session, shortcutKey.Repository.Id, 1, 1000);
                            } else {
                                break;
                            }
                        }

                        var locks = RepoLock.GetAllLocksOfRepo(session, shortcutKey.Repository.Id);
                        DeleteHelper("RepoLock", locks.Select(x => x.Id).ToList(), session);

                        var transactions = RepoTransaction.GetAllRepoTransactions(session, shortcutKey.Repository.Id);
                        DeleteHelper("RepoTransaction", transactions.Select(x => x.Id).ToList(), session);

                        session.Delete(shortcutKey.Repository);
                    }
                    LOGGER.Trace($"{counter} DELETED SHORTCUT AND ASSOCIATED ROWS IN DB, AND {mappings.Count} MAPPINGS. Shortcut: {shortcutKey.Shortcut}");

                    shortcutTuples.Add((shortcutKey, screenshotPaths, expoProjId));
                }

                // All row deletes for the batch commit together; the storage deletes below start
                // only after this.
                session.GetCurrentTransaction().Commit();
            }

            var tasks = new List<Task>();
            // Each shortcut's storage deletion runs concurrently, and its name goes to the
            // deleted-object log.
            foreach (var tuple in shortcutTuples)
            {
                tasks.Add(DeleteFilesForShortcutAsync(tuple.Item1, tuple.Item2, tuple.Item3));

                LOGGER.Trace(tuple.Item1.Shortcut);

                _DeleteObjLog?.WriteLine(tuple.Item1.Shortcut);
            }

            // DeleteFilesForShortcutAsync catches and logs its own errors, so storage failures do
            // not surface from this wait.
            await Task.WhenAll(tasks);

            stopWatch.Stop();

            _DeleteObjLog?.Flush();

            var shortcutCount = shortcutTuples.Count;
            LOGGER.Info("{0} files for {1} shortcuts deleted in {2} seconds.", _FilesDone, shortcutCount, stopWatch.Elapsed);

            if (SHOW_DEBUG)
            {
                Console.WriteLine("Batch of " + shortcutCount + " shortcuts finished in " + stopWatch.Elapsed + " seconds; Time per shortcut (ms): " + (shortcutCount > 0 ? stopWatch.ElapsedMilliseconds / shortcutCount : 0));
            }

            if (!AxConfig.ON_PREM)
            {
                // Report to Cloudwatch
                await ReportCountsToCloudwatchAsync(0, shortcutCount, _FilesDone, stopWatch.ElapsedMilliseconds, _ExceptionsEncountered);
            }

            return shortcutCount;
        }

        /// <summary>
        /// Deletes up to batchSize filesystems deleted within the range, together with their user
        /// properties, shared mappings, nodes and notification links, in one transaction. It
        /// returns the count fetched.
        /// </summary>
        static int CleanupFilesystemsActionAsync(DateTime startRange, DateTime endRange, int batchSize)
        {
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Start of CleanupFilesystems call.");
            }

            var filesystemCount = 0;

            var stopWatch = new Stopwatch();
            stopWatch.Restart();

            using (var session = Db.CreateSession())
            {
                using var transaction = session.BeginTransaction();

                var filesystemList = session.QueryOver<Filesystem>()
                    .Where(s => s.DeletedOn >= startRange && s.DeletedOn < endRange)
                    .Take(batchSize)
                    .List();

                filesystemCount = filesystemList.Count;
                LOGGER.Debug("Starting delete of batch of " + filesystemCount + " filesystems.");
                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Filesystems-to-delete list fetched. Beginning batch of " + filesystemCount + " filesystems.");
                }

                // Distinct ids give one entry per filesystem in each IN list.
                var filesystemIdlist = filesystemList.Select(x => x.Id).Distinct().ToList();

                var propertiesToDelete = UserFilesystemProperty.GetAllPropertiesForFilesystems(filesystemIdlist, session);
                var sharedMappings  = SharedFilesystemMapping.GetMappingsForFilesystems(filesystemIdlist, session);

                // Rows that refer to the filesystems go first: properties, shared mappings, all
                // their nodes (leaf first, through CascadeDeleteFilesystemNodes), then
                // notification links. The filesystem rows go last.
                DeleteHelperInt("UserFilesystemProperty", propertiesToDelete.Select(x => x.Identity).ToList(), session);
                DeleteHelper("SharedFilesystemMapping", sharedMappings.Select(x => x.Id).ToList(), session);

                // Remove all nodes for the given set of filesystems.
                CascadeDeleteFilesystemNodes(FilesystemNode.GetNodesForFilesystems(filesystemIdlist, true, session), session);

                var notificationEvents = NotificationEventToUser.GetNotificationToUserEventsForFilesystems(filesystemIdlist, session);
                DeleteHelper("NotificationEventToUser", notificationEvents.Select(x => x.Id).ToList(), session);

                DeleteHelper("Filesystem", filesystemIdlist, session);

                transaction.Commit();
            }

            stopWatch.Stop();

            LOGGER.Info("{0} filesystems were deleted in {1} seconds.", filesystemCount, stopWatch.Elapsed);

            if (SHOW_DEBUG)
            {
                Console.WriteLine("Batch of " + filesystemCount + " filesystems finished in " + stopWatch.Elapsed + " seconds; Time per filesystem (ms): " + (filesystemCount > 0 ? stopWatch.ElapsedMilliseconds / filesystemCount : 0));
            }

            return filesystemCount;
        }

        /// <summary>
        /// Deletes up to batchSize nodes deleted within the range, plus all their descendants
        /// through DeleteFilesystemNodes. The returned count includes those descendants.
        /// </summary>
        static int CleanupFilesystemNodesActionAsync(DateTime startRange, DateTime endRange, int batchSize)
        {
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Start of CleanupFilesystemNodes call.");
            }

            var stopWatch = new Stopwatch();
            stopWatch.Restart();

            using (var session = Db.CreateSession())
            {
                using var transaction = session.BeginTransaction();

                var filesystemNodeList = session.QueryOver<FilesystemNode>()
                    .Where(s => s.DeletedOn >= startRange && s.DeletedOn < endRange)
                    .Take(batchSize)
                    .List();

                var deleted = DeleteFilesystemNodes(filesystemNodeList, session);
                var filesystemNodeCount = deleted.Count;

                transaction.Commit();

                stopWatch.Stop();

                LOGGER.Info("{0} filesystemNodes were deleted in {1} seconds.", filesystemNodeCount, stopWatch.Elapsed);

                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Batch of " + filesystemNodeCount + " filesystemNodes finished in " + stopWatch.Elapsed + " seconds; Time per filesystem (ms): " + (filesystemNodeCount > 0 ? stopWatch.ElapsedMilliseconds / filesystemNodeCount : 0));
                }

                return filesystemNodeCount;
            }
        }

        /// <summary>
        /// Deletes up to batchSize organizations deleted within the range; feature-flag rows for
        /// them are removed before the SubInstance rows.
        /// </summary>
        static int DeleteOrganizationsActionAsync(DateTime startRange, DateTime endRange, int batchSize)
        {
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Start of DeleteOrganizations call.");
            }

            var organizationCount = 0;

            var stopWatch = new Stopwatch();
            stopWatch.Restart();

            using (var session = Db.CreateSession())
            {
                using var transaction = session.BeginTransaction();

                var subInstanceList = session.QueryOver<SubInstance>()
                    .Where(s => s.DeletedOn >= startRange && s.DeletedOn < endRange)
                    .Take(batchSize)
                    .List();

                organizationCount = subInstanceList.Count;
                var organizationIdList = subInstanceList.Select(x => x.Id).ToList();
                LOGGER.Debug("Starting delete of batch of " + organizationCount + " organizations.");
                if (SHOW_DEBUG)
                {
                    Console.WriteLine("Organizations-to-delete list fetched: " + string.Join(",", organizationIdList));
                }

                DeleteSubInstanceFeatureFlagsIfExists(organizationIdList, session);
                DeleteHelper("SubInstance", organizationIdList, session);
                transaction.Commit();
            }

            stopWatch.Stop();
            LOGGER.Info("{0} organizations were deleted in {1} seconds.", organizationCount, stopWatch.Elapsed);
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Batch of " + organizationCount + " organizations finished in " 
                    + stopWatch.Elapsed + " seconds; Time per organization (ms): " 
                    + (organizationCount > 0 ? stopWatch.ElapsedMilliseconds / organizationCount : 0));
            }

            return organizationCount;
        }

        /// <summary>
        /// Removes a shortcut's expo project in this order: masters, each artboard's actions,
        /// artboards, then the project. It returns the project id so its storage folder can be
        /// deleted, or null when the shortcut has none.
        /// </summary>
        static async Task<Guid?> DeleteExpoForShortcut(ShortcutKey shortcutKey) 
        {
            var expoProj = await ExpoProject.GetByShortcut(_DapperDb, shortcutKey.Id);
            if (expoProj == null) {
                return null;
            }

            var expoMasters = (await ExpoMaster.GetByProject(_DapperDb, expoProj.Id)).ToList();
            var expoArtboards = (await ExpoArtboard.GetByProject(_DapperDb, expoProj.Id)).ToList();

            foreach (var expoMaster in expoMasters) {
                await ExpoMaster.Delete(_DapperDb, expoMaster.Id);
            }

            foreach (var expoArtboard in expoArtboards) {
                await ExpoAction.DeleteFromArtboard(_DapperDb, expoArtboard.Id);
            }
            
            // The artboard delete is skipped when the project had no artboards.
            if (expoArtboards.Any()) {
                await ExpoArtboard.DeleteAllForProject(_DapperDb, expoProj.Id); 
            }

            await ExpoProject.Delete(_DapperDb, expoProj.Id);
            return expoProj.Id;
        }

        /// <summary>
        /// Bulk HQL delete of rows by Guid id, where tableName is the mapped entity name; it runs
        /// in the database without loading entities or cascading. An empty list returns early, so
        /// no empty IN clause is sent.
        /// </summary>
        private static void DeleteHelper(string tableName, IList<Guid> ids, ISession session)
        {
            if (ids.Count == 0) {
                return;
            }
            
            var hql = $"DELETE FROM {tableName} t WHERE t.id in (:idList)";
            session.CreateQuery(hql)
                .SetParameterList("idList", ids)
                .ExecuteUpdate();
        }

        /// <summary>
        /// Same as DeleteHelper, for entities keyed by an integer Identity property.
        /// </summary>
        private static void DeleteHelperInt(string tableName, IList<int> identities, ISession session)
        {
            if (identities.Count == 0) {
                return;
            }
            
            var hql = $"DELETE FROM {tableName} t WHERE t.Identity in (:idList)";
            session.CreateQuery(hql)
                .SetParameterList("idList", identities)
                .ExecuteUpdate();
        }

        /// <summary>
        /// Deletes feature-flag rows keyed by the organization ids; any exception from this delete
        /// is ignored so the SubInstance delete still runs.
        /// </summary>
        private static void DeleteSubInstanceFeatureFlagsIfExists(List<Guid> ids, ISession session)
        {
            if (ids.Count == 0)
            {
                return;
            }
            
            try
            {
                var hql = $"DELETE FROM SubInstanceFeatureFlags t WHERE t.id in (:idList)";
                session.CreateQuery(hql)
                       .SetParameterList("idList", ids)
                       .ExecuteUpdate();
            }
            catch
            {
                // The SubInstance exists, but SubInstanceFeatureFlags for that SubInstance does not exists
            }
        }

        /// <summary>
        /// Starts concurrent deletes for a shortcut's repository folders, expo folder, issue
        /// screenshots and custom icon folder, and logs any failure instead of throwing.
        /// </summary>
        static async Task DeleteFilesForShortcutAsync (ShortcutKey sKey, List<string> screenshotPaths, Guid? expoProjectId)
        {
            var tasks = new List<Task>();

            try {
                // A repository shortcut also loses its version data and manifest folders under the
                // repository's triplet base path.
                if (sKey.Repository != null)
                {
                    tasks.Add(DeleteFromBucketAsync(AxConfig.Current.VersionsDataBucket, sKey.Repository.S3TripletBasePath));
                    tasks.Add(DeleteFromBucketAsync(AxConfig.Current.VersionsManifestBucket, sKey.Repository.S3TripletBasePath));
                }
                if (expoProjectId != null)
                {
                    var paths = new ExpoProjectPaths(expoProjectId.Value);
                    tasks.Add(DeleteFromBucketAsync(AxConfig.Current.S3ContentBucket, paths.S3BasePath));
                }
                // Delete issue screenshots: regular and thumbnail.
                if (screenshotPaths.Any())
                {
                    // Screenshot paths are deleted as one list, with 3 retries starting at a 20 ms
                    // wait, rather than listed and partitioned like a folder.
                    tasks.Add(DeleteObjectsPartitionAsync(screenshotPaths, AxConfig.Current.S3FbImgPersist, 3, 20));
                }
    
                // Icon bucket path for custom icon
                var shortcut_lower = sKey.Shortcut.ToLowerInvariant();
                // Icons are sharded by the lowercase shortcut, so abcdef maps to
                // icons/ab/cd/abcdef. A shortcut shorter than four characters throws here, and the
                // catch below logs it.
                var iconBucketPath = $"icons/{shortcut_lower.Substring(0, 2)}/{shortcut_lower.Substring(2, 2)}/{shortcut_lower}";
                tasks.Add(DeleteFromBucketAsync(AxConfig.Current.S3UserContentBucket, iconBucketPath));
    
                await Task.WhenAll(tasks.ToArray());
            } catch (AggregateException ae) {
                LogAggregateException(ae);
            } catch (Exception e) {
                LogException(e, "DeleteFilesForShortcut WhenAll");
            }
        }

        static async Task DeleteFilesForPrototype (Prototype prototype)
        {
            // A repo prototype's file name starts with repo_ and ends with @; such prototypes keep
            // their RP file folder untouched, the others lose it. Errors are logged, not thrown.
            bool isRepoPrototype = prototype.FileName.StartsWith("repo_") && prototype.FileName.EndsWith("@");
            try
            {
                if (!isRepoPrototype) {
                    await DeleteFromBucketAsync(AxConfig.Current.S3RpFileBucket, prototype.S3ResourcePrefix);
                }
            } catch (AggregateException ae) {
                LogAggregateException(ae);
            } catch (Exception e) {
                LogException(e, "DeleteFilesForPrototype WhenAll");
            }
        }

        /// <summary>
        /// Lists every object under the prefix, splits the list into PartitionSize chunks and
        /// deletes them with at most three requests in flight, then removes empty folders. A null
        /// bucket means that storage is not configured, and nothing happens.
        /// </summary>
        static async Task DeleteFromBucketAsync(string bucket, string prefix)
        {
            if (bucket == null) {
                return; // no bucket specified
            }

            var deletelist = await AxStorage.ListAllFilesForPrefixAsync(bucket, prefix);
            var partitions = deletelist.Partition(AxConfig.Current.PartitionSize).ToList();

            var activeTasks = new List<Task>();
            var requestLimit = 3;
            var retryWaitTime = 2000;

            foreach (var partition in partitions)
            {
                // With three requests running, it waits for one to finish and frees its slot
                // before starting the next; ten partitions thus start as 3, then one more per
                // completion.
                if (activeTasks.Count == requestLimit)
                {
                    var completedTask = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(completedTask);
                }

                // Bucket deletes get six retries, with the wait starting at 2 seconds.
                activeTasks.Add(DeleteObjectsPartitionAsync(partition, bucket, 6, retryWaitTime));
            }

            await Task.WhenAll(activeTasks);
            await AxStorage.CleanupEmptyFoldersAsync(bucket, prefix);
        }

        /// <summary>
        /// Deletes one list of objects, retrying after a doubling wait. numRetries counts extra
        /// attempts: 6 with 2000 ms means up to 7 tries, waiting 2, 4, 8, 16, 32 and 64 seconds.
        /// After the last failure it logs per-object S3 errors and rethrows. Counters change only
        /// on success.
        /// </summary>
        static async Task DeleteObjectsPartitionAsync (IList<string> items, string bucketName, int numRetries = 3, int retryTimeout = 20)
        {
            do
            {
                try
                {
                    await AxStorage.DeleteFilesAsync(bucketName, items);
                    // Zero makes the loop condition false, so a success ends the loop.
                    numRetries = 0;
                }
                catch (Exception e)
                {
                    if (numRetries <= 0)
                    {
                        LOGGER.Error("Exhausted retries inside of delete objects");
                        LOGGER.Error(e);
                        var doe = e as Amazon.S3.DeleteObjectsException;
                        if (doe != null)
                        {
                            foreach (DeleteError err in doe.Response.DeleteErrors)
                            {
                                LOGGER.Error("Error deleting item " + err.Key);
                                LOGGER.Error(" Code - " + err.Code);
                                LOGGER.Error(" Message - " + err.Message);
                            }
                        }

                        throw;
                    }

                    // A timeout of 0 or less retries with no wait.
                    if (retryTimeout > 0)
                    {
                        await Task.Delay(retryTimeout);
                        retryTimeout *= 2;
                    }
                }
            } while (numRetries-- > 0);

            IncreaseFilesDoneBy(items.Count);
            IncreaseRequestsDone();
        }

        /// <summary>
        /// On premises only, removes old files from the local preupload, cache and image preupload
        /// folders; each folder is RootStoragePath joined with the matching bucket name.
        /// </summary>
        static void DeleteOldPreUploadFiles ()
        {
            // Only for onprem
            if (!AxConfig.ON_PREM)
            {
                return;
            }

            var uploadDir = Path.Combine(AxConfig.Current.RootStoragePath, AxConfig.Current.VersionsPreUploadBucket);
            var cacheDir = Path.Combine(AxConfig.Current.RootStoragePath, AxConfig.Current.S3CacheBucket);
            var imgPreDir = Path.Combine(AxConfig.Current.RootStoragePath, AxConfig.Current.S3FbImgPreupload);
            _FilesCleaned = 0;

            LOGGER.Debug("Starting preupload file clean up");
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Starting preupload file clean up");
            }

            DeleteOldFiles(uploadDir, AxConfig.Current.PreUploadCleanupDaysBack);
            DeleteOldFiles(cacheDir, AxConfig.Current.PreUploadCleanupDaysBack);
            DeleteOldFiles(imgPreDir, AxConfig.Current.PreUploadCleanupDaysBack);
            LOGGER.Debug("DONE: {0} preupload files cleaned up", _FilesCleaned);
            if (SHOW_DEBUG)
            {
                Console.WriteLine("DONE: {0} preupload files cleaned up", _FilesCleaned);
            }
        }

        /// <summary>
        /// Removes old files from the generator temp output folder; Main calls it only on premises.
        /// </summary>
        static void DeleteGeneratorTempFiles ()
        {
            _FilesCleaned = 0;

            LOGGER.Debug("Starting generator temp files clean up");
            if (SHOW_DEBUG)
            {
                Console.WriteLine("Starting generator temp files clean up");
            }

            DeleteOldFiles(AxConfig.Current.GeneratorTempOutput, AxConfig.Current.GeneratorTempCleanupDaysBack);

            LOGGER.Debug("DONE: {0} generator temp files cleaned up", _FilesCleaned);
            if (SHOW_DEBUG)
            {
                Console.WriteLine("DONE: {0} generator temp files cleaned up", _FilesCleaned);
            }
        }

        /// <summary>
        /// Recursively deletes files older than daysBack days and old empty subfolders. It returns
        /// true only when no file was kept anywhere below, which lets the parent try to remove this
        /// folder. The folder passed in is never removed by its own call.
        /// </summary>
        static bool DeleteOldFiles (string dirPath, int daysBack)
        {
            if (!Directory.Exists(dirPath))
            {
                return false;
            }

            try
            {
                var allFilesDeleted = true;
                string[] files = Directory.GetFiles(dirPath);
                foreach (string file in files)
                {
                    FileInfo info = new FileInfo(file);
                    // Both sides use local time; with daysBack 7, a file written 10 days ago is
                    // deleted and one written 3 days ago is kept.
                    if (info.LastWriteTime.AddDays(daysBack) < DateTime.Now)
                    {
                        File.Delete(file);
                        _FilesCleaned++;
                    }
                    else
                    {
                        allFilesDeleted = false;
                    }
                }

                string[] dirs = Directory.GetDirectories(dirPath);
                foreach (string dir in dirs)
                {
                    DirectoryInfo info = new DirectoryInfo(dir);
                    // Read before recursing, because deleting the folder's contents changes its
                    // last-write time.
                    var dateModified = info.LastWriteTime;

                    if (DeleteOldFiles(dir, daysBack))
                    {
                        if (dateModified.AddDays(daysBack) < DateTime.Now)
                        {
                            // Non-recursive, so it works only on an empty folder; an error goes to
                            // the catch below, which logs it and makes the call return false.
                            Directory.Delete(dir);
                        }
                    }
                    else
                    {
                        allFilesDeleted = false;
                    }
                }

                return allFilesDeleted;
            }
            catch (Exception e)
            {
                LogException(e, "DeleteOldFiles");
            }

            return false;
        }

        /// <summary>
        /// Deletes every user session whose expiration is before now in one bulk statement, then
        /// commits.
        /// </summary>
        static void DeleteExpiredUserSessions()
        {
            using var session = Db.CreateSession();
            session.BeginTransaction();

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            string hql = $"DELETE FROM UserSession t WHERE t.Expiration < :currTime";
            var query = session.CreateQuery(hql).SetParameter("currTime", DateTime.UtcNow);
            int count = query.ExecuteUpdate();

            stopWatch.Stop();
            LOGGER.Info($"{nameof(DeleteExpiredUserSessions)} {count} in {stopWatch.Elapsed.TotalSeconds:0.00}s");

            session.GetCurrentTransaction().Commit();
        }

        /// <summary>
        /// Deletes up to batchSize notification events created more than 14 days ago, their
        /// per-user links first, and returns the number fetched for Main's loop.
        /// </summary>
        static int DeleteOldNotificationEvents(int batchSize)
        {
            int count;
            DateTime threshold = DateTime.UtcNow.AddDays(-14);

            using (var session = Db.CreateSession())
            {
                using var transaction = session.BeginTransaction();

                var stopWatch = new Stopwatch();
                stopWatch.Start();

                var events = session.CreateCriteria<NotificationEvent>()
                    .Add(Restrictions.Lt("CreatedOn", threshold))
                    .SetMaxResults(batchSize)
                    .List<NotificationEvent>()
                    .ToList();

                count = events.Count;
                if (count == 0)
                {
                    // With nothing to delete, returning disposes the transaction without a commit.
                    return count;
                }

                var eventItemIds = events.Select(x => x.Id);

                string hqlEventToUser = $"DELETE FROM NotificationEventToUser t WHERE t.EventId in (:idList)"; // Must delete event to user first.
                var queryEventToUser = session.CreateQuery(hqlEventToUser).SetParameterList("idList", eventItemIds);
                int eventToUserCount = queryEventToUser.ExecuteUpdate();

                string hqlEvent = $"DELETE FROM NotificationEvent t WHERE t.id in (:idList)";
                var queryEvent = session.CreateQuery(hqlEvent).SetParameterList("idList", eventItemIds);
                int eventCount = queryEvent.ExecuteUpdate();

                stopWatch.Stop();
                LOGGER.Info($"{nameof(DeleteOldNotificationEvents)} {eventToUserCount}|{eventCount} in {stopWatch.Elapsed.TotalSeconds:0.00}s");
                transaction.Commit();
            }

            return count;
        }

        /// <summary>
        /// Removes, in one bulk statement, cached responses created more than 7 days ago.
        /// </summary>
        static void DeleteOldCachedResponses()
        {
            var threshold = DateTime.UtcNow.AddDays(-7);
            using var session = Db.CreateSession();
            session.BeginTransaction();
            
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            string hql = $"DELETE FROM CachedResponse t WHERE t.CreatedOn < :thresholdTime";
            var query = session.CreateQuery(hql).SetParameter("thresholdTime", threshold);
            int count = query.ExecuteUpdate();

            stopWatch.Stop();
            LOGGER.Info($"{nameof(DeleteOldCachedResponses)} {count} in {stopWatch.Elapsed.TotalSeconds:0.00}s");
            session.GetCurrentTransaction().Commit();
        }

        /// <summary>
        /// Removes, in one bulk statement, recents entries dated more than 60 days ago.
        /// </summary>
        static void CleanUpRecentsList()
        {
            var threshold = DateTime.UtcNow.AddDays(-60);
            using var session = Db.CreateSession();
            session.BeginTransaction();
            
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            string hql = $"DELETE FROM Recent t WHERE t.Date < :thresholdTime";
            var query = session.CreateQuery(hql).SetParameter("thresholdTime", threshold);
            int count = query.ExecuteUpdate();

            stopWatch.Stop();
            LOGGER.Info($"{nameof(CleanUpRecentsList)} {count} in {stopWatch.Elapsed.TotalSeconds:0.00}s");
            session.GetCurrentTransaction().Commit();
        }

        /// <summary>
        /// Delete given list of <see cref="FilesystemNode"/>s and the full resulting subtree from the database. The nodes
        /// may or may not represent the entire filesystem subtree for the corresponding filesystem(s). This call makes sure
        /// that the complete subtrees are contained in the final delete list and the references to the parent nodes
        /// are cleaned up appropriately. Runs in linear time, linear with the number of total nodes present in the
        /// filesystems that the given nodes belong to.
        /// </summary>
        /// <param name="fsNodes">List of <see cref="FilesystemNode"/>s to delete in the database. This method will search for
        ///                       all direct and indirect children of given <see cref="FilesystemNode"/>s and delete them all
        ///                       in the same call. These can come from arbitrary number of <see cref="Filesystem"/>s.
        /// </param>
        /// <param name="session">Database session to use for the database lookup and delete operations.</param>
        private static IList<int> DeleteFilesystemNodes(IList<FilesystemNode> fsNodes, ISession session)
        {
            if (fsNodes.Count == 0)
            {
                return new List<int>();
            }
            // Loads every node of the filesystems involved, so children of the given nodes can be
            // found even when they are not in the input list.
            var fsList = FilesystemNode.GetNodesForFilesystems(fsNodes.Select(x => x.Filesystem.Id).ToList(), true, session);

            // Maps each parent identity to its direct children; root nodes, which have no parent,
            // appear only as keys.
            var parentTochildren = new Dictionary<int, HashSet<FilesystemNode>>();
            foreach (var node in fsList)
            {
                if (node.Parent != null)
                {
                    if (!parentTochildren.ContainsKey(node.Parent.Identity))
                    {
                        parentTochildren.Add(node.Parent.Identity, new HashSet<FilesystemNode>());
                    }
                    parentTochildren[node.Parent.Identity].Add(node);
                }
            }

            var allNodesToDelete = new List<FilesystemNode>();
            // Breadth-first walk from the given nodes; the visited set keeps each node once, even
            // if it is given twice or reached again. Given node 5 with children 7 and 8, where 8
            // has child 9, the list becomes 5, 7, 8, 9.
            var queue = new Queue<FilesystemNode>(fsNodes);
            var visited = new HashSet<int>();
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!visited.Contains(current.Identity))
                {
                    allNodesToDelete.Add(current);
                    visited.Add(current.Identity);

                    if (parentTochildren.TryGetValue(current.Identity, out var childList))
                    {
                        foreach (var child in childList)
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            return CascadeDeleteFilesystemNodes(allNodesToDelete, session);
        }

        /// <summary>
        /// Cascade delete a given set of nodes. Assumes that the caller has already checked that this delete list
        /// does not cause any referential integrity problem in the database.
        /// </summary>
        /// <param name="nodesToDelete">The subtree of nodes that should be deleted from the database.</param>
        private static List<int> CascadeDeleteFilesystemNodes(IList<FilesystemNode> nodesToDelete, ISession session)
        {
            // Deletes in rounds: each round removes the nodes that no remaining node names as its
            // parent, so children go before parents. A chain 5 → 8 → 9 takes three rounds: 9, then
            // 8, then 5.
            var workingNodestack = new List<FilesystemNode>(nodesToDelete);

            var toBeDeleted = workingNodestack.Select(x => x.Identity).ToList();
            var itemsToDelete = toBeDeleted.Count;
            while (workingNodestack.Count > 0)
            {
                var parentIdentities = workingNodestack.Where(p => p.Parent != null).Select(p => p.Parent.Identity).ToHashSet();
                var deletionList = workingNodestack.Where(c => !parentIdentities.Contains(c.Identity)).Distinct(IdObjectComparer<FilesystemNode>.Instance).ToList();

                DeleteHelperInt("FilesystemNode", deletionList.Select(x => x.Identity).ToList(), session);

                foreach (var node in deletionList)
                {
                    workingNodestack.Remove(node);
                }

                // The counter starts at the node count and drops by one each round. A tree never
                // needs more rounds than it has nodes, so going below zero with nodes left throws;
                // a parent cycle causes this, since it never yields a leaf.
                itemsToDelete--;
                if (itemsToDelete < 0 && workingNodestack.Count > 0)
                {
                    throw new Exception("Endless loop during FilesystemNode deletion");
                }
            }

            LOGGER.Info($"{toBeDeleted.Count} filesystemNodes were deleted.");

            // Returns the identities of all nodes passed in; CleanupFilesystemNodesActionAsync
            // uses their count.
            return toBeDeleted;
        }

        /// <summary>
        /// Check if there is an EFS directory associated with the given <paramref name="shortcutKey"/>, if the storage platform is on-cloud and the
        /// shortcut is an online app shortcut. If so, delete that directory and return true. If there is no EFS directory, just return false. 
        /// If there is an error, log the error and return false.
        /// </summary>
        /// <param name="shortcutKey">The shortcut whose EFS directory should be deleted.</param>
        private static bool TryDeleteEfsDirectoryForShortcut(ShortcutKey shortcutKey) {
            try {
                if (shortcutKey.Type.Online() && !AxConfig.ON_PREM)
                {
                    // Parses the shortcut into the form used to build its EFS path and always
                    // deletes for real, never as a dry run.
                    return DeleteEfsDirectoryForShortcut(ShortcutParameter.Parse(shortcutKey.Shortcut), false);
                }
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "Error deleting EFS directory for shortcut {shortcut}", shortcutKey.Shortcut);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Delete the EFS directory associated with the given <paramref name="shortcutParam"/> if such an EFS directory exists.
        /// </summary>
        /// <param name="shortcutParam">The shortcut whose EFS directory should be deleted.</param>
        private static bool DeleteEfsDirectoryForShortcut(ShortcutParameter shortcutParam, bool dryRun)
        {
            // The path comes from the EFS root and the shortcut's own layout; a dry run only
            // prints, but still returns true, so callers treat the directory as found.
            var shortcutPath = shortcutParam.GetDiskoRootStoragePath(AxConfig.Current.EfsRootStoragePath);
            if (Directory.Exists(shortcutPath)) {
                if (dryRun) {
                    Console.WriteLine("DRY RUN " + shortcutPath + " will be deleted");
                } else {
                    // Recursive, so all contents go with it.
                    Directory.Delete(shortcutPath, true);
                }
                return true;
            } 
            return false;
        }

        /// <summary>
        /// Clean up any stranded EFS directories. "Stranded" just means that there is no shortcut associated with their directory,
        /// which can happen if the directory or corresponding resources fail to get deleted properly for whatever reason.
        /// This runs from the Cleanup service. It does not require any functions from a deployed App Server; it just accesses EFS and the DB
        /// directly.
        /// </summary>
        /// <param name="dryRun">Whether or not the process should actually delete the directories or just log that they would be deleted.</param>
        private static void CleanupStrandedEfsDirectories(bool dryRun, ISession session)
        {
            if (SHOW_DEBUG) {
                Console.WriteLine($"{(dryRun ? "DRY RUN " : "")}Cleaning up stranded EFS directories");
            }

            // Iterate over the EFS root directory batched by ShortcutDeleteBatchSize items
            foreach (var batch in GetAllShortcutsFromEfsRoot(AxConfig.Current.EfsRootStoragePath).Chunk(AxConfig.Current.ShortcutDeleteBatchSize))
            {
                // Directories are streamed lazily and checked in chunks of
                // ShortcutDeleteBatchSize, so each database lookup covers one chunk.
                CleanupStrandedEfsBatch(batch, dryRun, session);
            }
        }

        /// <summary>
        /// Keeps only the directories whose shortcut has no row in the database, comparing
        /// case-insensitively, and deletes each one; a failing directory is logged and the rest
        /// continue.
        /// </summary>
        private static void CleanupStrandedEfsBatch(IEnumerable<ShortcutParameter> shortcuts, bool dryRun, ISession session)
        {
            // Get the list of shortcut keys that exist in the database
            var shortcutKeys = ShortcutKey.GetFromShortcut(shortcuts, session).Select(k => k.Shortcut.ToLowerInvariant());

            // Filter the EFS roots to those that don't exist in the database
            var dirsToDelete = shortcuts.Where(s => !shortcutKeys.Contains(s.Value.ToLowerInvariant())).ToList();

            if (dirsToDelete.Count == 0)
            {
                return;
            }

            if (SHOW_DEBUG) {
                Console.WriteLine($"{(dryRun ? "DRY RUN " : "")}Stranded EFS projects: " + string.Join(",", dirsToDelete));
            }

            // Delete those directories if not dry run
            foreach (var dirToDelete in dirsToDelete)
            {
                if (SHOW_DEBUG) {
                    Console.WriteLine($"{(dryRun ? "DRY RUN " : "")}Deleting stranded EFS directory for shortcut {dirToDelete}");
                }
                try
                {
                    if (DeleteEfsDirectoryForShortcut(dirToDelete, dryRun))
                    {
                        if (SHOW_DEBUG) {
                            Console.WriteLine($"{(dryRun ? "DRY RUN " : "")}Deleted stranded EFS directory for shortcut {dirToDelete}");
                        }
                    }
                    else
                    {
                        if (SHOW_DEBUG) {
                            Console.WriteLine($"{(dryRun ? "DRY RUN " : "")}Did not delete stranded EFS directory for shortcut {dirToDelete}");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Something went wrong deleting the directory or the directory is nonempty
                    // However, if we throw an exception now, the Cleanup process will stop, so log it
                    LOGGER.Error(e, "{dryRunStr}Error deleting stranded EFS directory for shortcut {shortcut}", dryRun ? "DRY RUN " : "", dirToDelete.ToString());
                }
            }
        }

        /// <summary>
        /// Walks the root/xx/yy/&lt;shortcut&gt; layout. Only first- and second-level folders with
        /// two-character names are entered, and third-level names that parse as a shortcut are
        /// yielded lazily.
        /// </summary>
        private static IEnumerable<ShortcutParameter> GetAllShortcutsFromEfsRoot(string efsRoot)
        {
            if (!Directory.Exists(efsRoot)) {
                yield break;
            }

            if (SHOW_DEBUG) {
                Console.WriteLine("Getting all shortcut directories from " + efsRoot);
            }

            // We need three nested loops because the directory structure is optimized for performance
            foreach (var dl1 in Directory.EnumerateDirectories(efsRoot))
            {
                if (Path.GetFileName(dl1).Length == 2)
                {
                    foreach (var dl2 in Directory.EnumerateDirectories(dl1))
                    {
                        if (Path.GetFileName(dl2).Length == 2)
                        {
                            foreach (var dl3 in Directory.EnumerateDirectories(dl2))
                            {
                                ShortcutParameter r = default;
                                if (ShortcutParameter.TryParse(Path.GetFileName(dl3), out r)) {
                                    yield return r;
                                }
                            }
                        }
                    }
                }  
            }
        }

        /// <summary>
        /// Logs each inner exception and counts it toward the ExceptionCount metric.
        /// </summary>
        private static void LogAggregateException(AggregateException e)
        {
            foreach (var ex in e.InnerExceptions)
            {
                Interlocked.Increment(ref _ExceptionsEncountered);
                LOGGER.Error(ex);
            }
        }

        private static void LogException(Exception e, string name)
        {
            LOGGER.Error(e, "Error at " + name);
        }

        /// <summary>
        /// Chooses the storage backend from the configured type; any type other than file, S3 or
        /// database throws.
        /// </summary>
        private static IStorageProvider GetStorageProvider()
        {
            switch (AxConfig.Current.AxStorageType)
            {
                case StorageType.File:
                    return new FileStorage();
                case StorageType.S3:
                    return new S3Storage(null);
                case StorageType.Database:
                    return new DbStorage();
            }

            throw new NotImplementedException(
                $"Storage type {AxConfig.Current.AxStorageType} is not supported.");
        }

        /// <summary>
        /// As a service, it uses the folder of the running executable rather than the process
        /// working directory; in console mode it uses the current directory.
        /// </summary>
        protected static string GetCurrentDirectory(bool isService)
        {
            if (isService)
            {
                var path = Process.GetCurrentProcess().MainModule.FileName;
                return Path.GetDirectoryName(path);
            }

            return Directory.GetCurrentDirectory();
        }
    }
}
