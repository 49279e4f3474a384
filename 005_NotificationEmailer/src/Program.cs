/*
 * Runs one notification batch from the command line. For a time window taken from a new batch log,
 * it loads notification events, works out which users get each event by email, Slack or Microsoft
 * Teams, and sends them. Main drives the steps in order: configuration and services, then the
 * batch log and time range, then GetNotificationsToSend for recipient rows, then grouping of those
 * rows into three static user-to-events maps, then ParseEvent to decode each event into
 * per-channel message maps, and finally the senders. Instant runs post to Slack and Teams
 * webhooks, and digest runs send one combined email per user. The static maps, counters,
 * stopwatches and metric list are filled by earlier steps and read by later ones, so the steps
 * must keep this order.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Amazon.CloudWatch.Model;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Mailer.Templates.Rendering;
using Quaratia.Cloud.Mailer.Templates.Services;
using Quaratia.Cloud.Shared.Utils;
using Quaratia.DataProtection;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NHibernate;
using NotificationManager.MicrosoftTeams;
using static ValdeRo.Model.NH.Notification;

namespace NotificationEmailer
{
    class Program
    {
        /// <summary>
        /// Raw configuration value behind IsTestMod; it stays empty when the key is missing, so
        /// IsTestMod is then false.
        /// </summary>
        private static string TEST_INTERVAL = string.Empty;
        /// <summary>
        /// YEAR, MONTH and DAY are captured once, in UTC, when the class is first initialised, so a
        /// run that crosses midnight still uses the starting day in Path.
        /// </summary>
        protected static string YEAR = DateTime.UtcNow.Year.ToString();
        protected static string MONTH = DateTime.UtcNow.Month.ToString();
        protected static string DAY = DateTime.UtcNow.Day.ToString();
        /// <summary>
        /// Log path prefix of the form notifications/year/month/day/; Main appends the batch log id
        /// and ".txt" once that log exists.
        /// </summary>
        protected static string Path = string.Format("notifications/{0}/{1}/{2}/", YEAR, MONTH, DAY);

        protected static int TIMEOUT;
        /// <summary>
        /// Upper bound on parallel sends per loop; every loop wraps it in Math.Max(1, ...), so a
        /// zero or negative setting still gives one worker.
        /// </summary>
        protected static int MAX_PARALLEL_EMAILS;
        /// <summary>
        /// _Rate and _SubType are set to the same parsed rate; _Rate picks the branch in Main and
        /// _SubType labels every metric datum.
        /// </summary>
        private static SubscriptionRate _Rate;
        /// <summary>
        /// Start and end of the processing window computed from the batch log; it bounds both the
        /// event query and the recipient queries.
        /// </summary>
        private static Tuple<DateTime, DateTime> _TimeRange;

        /// <summary>
        /// Email recipients: the key is (email address, user id) and the value is the set of events
        /// that recipient should get; built in Main, read by the email senders.
        /// </summary>
        public static Dictionary<Tuple<string, Guid>, HashSet<NotificationEvent>> _UserToEvents;
        /// <summary>
        /// Decoded message per event, holding only events that at least one email row needs; filled
        /// by ParseEvent.
        /// </summary>
        private static Dictionary<NotificationEvent, NotificationMessage> _EventToEmailMessage;

        /// <summary>
        /// Same shape as the email map, but the key's string is the Slack webhook URL, so one user
        /// with two webhooks has two entries.
        /// </summary>
        public static Dictionary<Tuple<string, Guid>, HashSet<NotificationEvent>> _Slack_UserToEvents;
        private static Dictionary<NotificationEvent, NotificationMessage> _EventToSlackMessage;

        /// <summary>
        /// Teams counterpart, keyed by (Teams webhook URL, user id).
        /// </summary>
        public static Dictionary<Tuple<string, Guid>, HashSet<NotificationEvent>> _MsTeams_UserToEvents;
        private static Dictionary<NotificationEvent, NotificationMessage> _EventToMsTeamsMessage;

        /// <summary>
        /// All recipient rows from GetNotificationsToSend; the email senders scan it to tell
        /// whether a user reached an event through a mention row.
        /// </summary>
        private static IEnumerable<NotificationManager.NotificationToSend> _NotificationsToSend;

        private static Stopwatch _WatchFullProcess;
        private static Stopwatch _WatchFirstQuery;
        private static Stopwatch _WatchAllQueries;
        private static Stopwatch _WatchEmailTime;
        private static Stopwatch _WatchSlackTime;
        private static Stopwatch _WatchMsTeamsTime;
        private static SubscriptionRate _SubType;
        /// <summary>
        /// The sent and failed counters are bumped with Interlocked inside parallel loops and
        /// reported as metrics once each sender finishes.
        /// </summary>
        private static int _TotalSentEmails;
        private static int _TotalSentSlack;
        private static int _TotalSentMsTeams;
        private static int _TotalFailedEmails;
        private static int _TotalFailedSlack;
        private static int _TotalFailedMsTeams;

        // Cloudwatch Metrics to log
        private enum CwMetric { FirstQueryTime, AllQueryTime, Query1Time, Query2Time, Query3Time, Query4Time, QueryUserEventsTime,
            QuerySummaryVisitorNotificationsTime, QueryMentionedUsersNotificationsTime, QueryGetUsersDataTime, EmailSendTime, SlackSendTime,
            MsTeamsSendTime, QueryResultCount, TotalProcessTime, TotalSentEmailCount, TotalFailedEmailCount, TotalEmailEventsCount,
            TotalSlackEventsCount, TotalMsTeamsEventsCount, TotalSentSlackCount, TotalFailedSlackCount, TotalSentMsTeamsCount, TotalFailedMsTeamsCount }

        /// <summary>
        /// List is not thread-safe; every AddMetricData call in this class runs outside the
        /// parallel loops, and Main sends the whole list in one call at the end.
        /// </summary>
        private static List<MetricDatum> _MetricsToSend = new List<MetricDatum>();

        /// <summary>
        /// True only when TEST_INTERVAL equals "true" in any letter case; it is passed to
        /// NotificationDigestBatchLog.Create.
        /// </summary>
        private static bool IsTestMod => TEST_INTERVAL.ToLower() == "true";

        /// <summary>
        /// Read from configuration in Main and handed to the data-protection setup when the host is
        /// built, so it must be set before CreateHostBuilder.
        /// </summary>
        private static bool IsTestEnvironment { get; set; }

        /// <summary>
        /// Webhook URLs whose reply marked them not found or gone; concurrent because Slack posts
        /// add to it from parallel workers. After sending, Main deletes the notifications
        /// registered for these URLs.
        /// </summary>
        private static readonly ConcurrentBag<string> _ExpiredUrls = new ConcurrentBag<string>();

        private static IConfigurationRoot _Configuration;

        /// <summary>
        /// Must be set before GetCurrentDirectory is first called, since that decides where
        /// appsettings.json is read from.
        /// </summary>
        private static bool _IsService = false;
        private static IEmailService _EmailService;
        private static IMetricsService _MetricsService;
        /// <summary>
        /// One client shared by every webhook post in the process.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient();

        /// <summary>
        /// Configuration, logging, AxConfig, storage and the DI host are set up in that order
        /// because each later step reads AxConfig.Current or the host. Failures after that land in
        /// one of two catch blocks, and the metrics gathered so far are still pushed at the end;
        /// the help, argument-count, config-failure and emails-disabled returns leave Main before
        /// that point.
        /// </summary>
        private static async Task Main(string[] args)
        {
            // Service mode is assumed unless a debugger is attached or "--console" is among the
            // arguments.
            _IsService = !Debugger.IsAttached && !args.Contains("--console");

            _Configuration = new ConfigurationBuilder()
                .SetBasePath(GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .Build();

            TEST_INTERVAL = _Configuration["TEST_INTERVAL"] ?? string.Empty;
            // Any letter case of "true" switches the test environment on; a missing key counts as
            // false.
            IsTestEnvironment = (_Configuration["IsTestEnvironment"] ?? string.Empty).Equals("true", StringComparison.InvariantCultureIgnoreCase);

            ValdeRo.Utility.Log.Initialize("NotificationEmailer");

            Console.WriteLine($"-----------------------------------------------");
            Console.WriteLine($"Notification Emailer Begin!\t{DateTime.UtcNow}");

            // A false return from Init ends the run with nothing logged or sent.
            if (!AxConfig.Init(_Configuration, false))
            {
                return;
            }

            // GetStorageProvider reads AxConfig.Current, so this must follow Init.
            AxStorage.Init(GetStorageProvider());

            IHost host = CreateHostBuilder();
            _EmailService = host.Services.GetService<IEmailService>();
            _MetricsService = host.Services.GetService<IMetricsService>();

            TIMEOUT = AxConfig.Current.NHibernateTimeout;
            MAX_PARALLEL_EMAILS = AxConfig.Current.MaxParallelEmails;

            // When emails are disabled the run stops here, before any Slack or Teams posting too.
            if (!AxConfig.Current.EmailsEnabled)
            {
                return;
            }

            try
            {
                // No arguments, or "help", prints usage and exits before any batch log is created.
                if (args.Length == 0 || args[0] == "help")
                {
                    Console.Write("\r\nAxShare Notification Emailer\r\n\r\nWelcome! \r\n\r\nTo start running this program please use 1, 2, or 3 arguments:\r\narg[0]: Subscription rate\r\n    '0': Instant/ASAP Notification\r\n    '1': Daily/Digest Notification (Runs from last finished date to end of today)\r\n    '2': Daily/Digest Notification to specified end time (REQUIRES 3 ARGS)\r\n\r\narg[1]: AxShare Host (DEPRICATED PLEASE USE app.config SETTINGS)\r\n    '0': https://notifications.example\r\n    Or use a url of host of your choice\r\n\r\narg[2]: (OPT) Requires arg[0] = 2, Ending time to run digest up to.\r\n[last completed digest, arg[2]]\r\n    MM/DD/YYYY_HH:MM (in 24 hr, UTC time)\r\n");
                    return;
                }

                // Counts other than 1 to 3 are rejected; mode '2' also reads args[2], so it needs
                // all three.
                if (args.Length is not (1 or 2 or 3))
                {
                    Console.WriteLine("Incorrect number of Arguments Used! Expecting 1, 2, or 3 args but recieved: " + args.Length);
                    return;
                }

                // "0", "single" or "instant" give Instant; "1", "2", "digest" or "daily" give
                // Digest, with word forms compared in lower case. Anything else yields null, and
                // the .Value below then throws InvalidOperationException, which the outer catch
                // writes to disk.
                var subType = args[0] == "0" || args[0].ToLower() is "single" or "instant" ? SubscriptionRate.Instant : args[0] is "1" or "2" || args[0].ToLower() is "digest" or "daily" ? SubscriptionRate.Digest : (SubscriptionRate?)null;

                _SubType = subType.Value;
                _Rate = subType.Value;

                NotificationBatchLog currentLog = null;
                NotificationDigestBatchLog currentDigestLog = null;
                // Stopwatches are created only here, after argument parsing, so an earlier throw
                // leaves _WatchFullProcess null; the end of Main guards for that with ?.
                _WatchFullProcess = new Stopwatch();
                _WatchAllQueries = new Stopwatch();
                _WatchFirstQuery = new Stopwatch();
                _WatchEmailTime = new Stopwatch();
                _WatchSlackTime = new Stopwatch();
                _WatchMsTeamsTime = new Stopwatch();

                _WatchFullProcess.Restart();

                if (_Rate == SubscriptionRate.Instant)
                {
                    // The batch log is created in one session and reloaded by id in a fresh one
                    // before its processing range is computed.
                    using (ISession session = Db.CreateSession())
                    {
                        currentLog = NotificationBatchLog.Create(session);
                    }

                    using (ISession session = Db.CreateSession())
                    {
                        currentLog = NotificationBatchLog.GetLogFromGuid(currentLog.Id, session);
                        _TimeRange = NotificationBatchLog.GetProcessingTimeRange(currentLog, session);
                    }

                    // Instant runs end Path in the instant batch log's id.
                    Path += string.Format("{0}.txt", currentLog.Id);
                }
                else
                {
                    using (ISession session = Db.CreateSession())
                    {
                        // Mode '2' parses a fixed layout MM/DD/YYYY_HH:MM by position: characters
                        // 0-1 month, 3-4 day, 6-9 year, 11-12 hour, 14-15 minute, with seconds
                        // zero. A string too short or not numeric throws from Substring or
                        // Int32.Parse into the outer catch.
                        if (args[0] == "2" && args[2] != "")
                        {
                            DateTime customTime = new DateTime(Int32.Parse(args[2].Substring(6, 4)), Int32.Parse(args[2].Substring(0, 2)), Int32.Parse(args[2].Substring(3, 2)), Int32.Parse(args[2].Substring(11, 2)), Int32.Parse(args[2].Substring(14, 2)), 0);
                            currentDigestLog = NotificationDigestBatchLog.Create(session, customTime, IsTestMod);
                        }
                        else
                        {
                            // Without a custom end time the digest log works out its own range;
                            // IsTestMod is passed through either way.
                            currentDigestLog = NotificationDigestBatchLog.Create(session, null, IsTestMod);
                        }
                    }

                    using (ISession session = Db.CreateSession())
                    {
                        currentDigestLog = NotificationDigestBatchLog.GetLogFromGuid(currentDigestLog.Id, session);
                        _TimeRange = NotificationDigestBatchLog.GetProcessingTimeRange(currentDigestLog, session);
                    }

                    // Digest runs end Path in the digest log's id.
                    Path += string.Format("{0}.txt", currentDigestLog.Id);
                }

                try
                {
                    // The message maps start empty each run; ParseEvent fills them only after the
                    // recipient rows are known.
                    _EventToEmailMessage = new Dictionary<NotificationEvent, NotificationMessage>();
                    _EventToSlackMessage = new Dictionary<NotificationEvent, NotificationMessage>();
                    _EventToMsTeamsMessage = new Dictionary<NotificationEvent, NotificationMessage>();

                    _WatchAllQueries.Restart();
                    _WatchFirstQuery.Restart();
                    IList<NotificationEvent> notificationEvents;

                    using (var session = Db.CreateSession())
                    {
                        notificationEvents = NotificationEvent.GetNotificationEventsInTimeRange(_TimeRange.Item1, _TimeRange.Item2, session);
                    }

                    // Lookup by event id; ToDictionary throws if the query returned the same id
                    // twice.
                    var idToEvent = notificationEvents.ToDictionary(x => x.Id);

                    _WatchFirstQuery.Stop();
                    // Event ids needed per channel; ParseEvent decodes messages only into the maps
                    // of channels that have at least one recipient row for that event.
                    var emailEvents = new HashSet<Guid>();
                    var slackEvents = new HashSet<Guid>();
                    var msTeamsEvents = new HashSet<Guid>();

                    // Subscription Notification
                    using (var session = Db.CreateSession())
                    {
                        // Recipient maps are rebuilt inside the session that
                        // GetNotificationsToSend uses for its queries.
                        _UserToEvents = new Dictionary<Tuple<string, Guid>, HashSet<NotificationEvent>>();
                        _Slack_UserToEvents = new Dictionary<Tuple<string, Guid>, HashSet<NotificationEvent>>();
                        _MsTeams_UserToEvents = new Dictionary<Tuple<string, Guid>, HashSet<NotificationEvent>>();

                        // For instant runs only the base executor query feeds this; digest runs
                        // also add direct event-to-user rows, summary visitor rows and mention
                        // rows.
                        _NotificationsToSend = await GetNotificationsToSend(session, subType.GetValueOrDefault(), AxConfig.Current.SendSlack, AxConfig.Current.SendMsTeams, idToEvent);

                        foreach (var notification in _NotificationsToSend)
                        {
                            Tuple<string, Guid> urlUserIdPair;
                            HashSet<NotificationEvent> events;

                            // Channel choice per row: no webhook URL means email, a Slack URL wins
                            // over a Teams URL when both are set, and otherwise Teams. Rows with
                            // the same address or URL and user share one event set.
                            if (notification.SlackUrl == null && notification.MsTeamsUrl == null)
                            {
                                urlUserIdPair = Tuple.Create(notification.Email, notification.UserId);
                                events = _UserToEvents.ValueOrDefault(urlUserIdPair);
                                emailEvents.Add(notification.NotificationEventId);
                            }
                            else if (notification.SlackUrl != null)
                            {
                                urlUserIdPair = Tuple.Create(notification.SlackUrl, notification.UserId);
                                events = _Slack_UserToEvents.ValueOrDefault(urlUserIdPair);
                                slackEvents.Add(notification.NotificationEventId);
                            }
                            else
                            {
                                urlUserIdPair = Tuple.Create(notification.MsTeamsUrl, notification.UserId);
                                events = _MsTeams_UserToEvents.ValueOrDefault(urlUserIdPair);
                                msTeamsEvents.Add(notification.NotificationEventId);
                            }

                            // A new set is stored in the same map the lookup above used, chosen by
                            // the same condition.
                            if (events == null)
                            {
                                events = new HashSet<NotificationEvent>();
                                if (notification.SlackUrl == null && notification.MsTeamsUrl == null)
                                {
                                    _UserToEvents[urlUserIdPair] = events;
                                }
                                else if (notification.SlackUrl != null)
                                {
                                    _Slack_UserToEvents[urlUserIdPair] = events;
                                }
                                else
                                {
                                    _MsTeams_UserToEvents[urlUserIdPair] = events;
                                }
                            }

                            // Every row's event id must be among the events loaded for the range;
                            // otherwise this indexer throws and the run ends in the catch below
                            // without sending anything.
                            events.Add(idToEvent[notification.NotificationEventId]);
                        }
                    }

                    _WatchAllQueries.Stop();

                    // Report CW Metrics
                    AddMetricData(CwMetric.FirstQueryTime, _WatchFirstQuery.ElapsedMilliseconds);
                    AddMetricData(CwMetric.AllQueryTime, _WatchAllQueries.ElapsedMilliseconds);
                    // QueryResultCount is the number of events in the range, not the number of
                    // recipient rows.
                    AddMetricData(CwMetric.QueryResultCount, notificationEvents.Count);
                    AddMetricData(CwMetric.TotalEmailEventsCount, emailEvents.Count);
                    AddMetricData(CwMetric.TotalSlackEventsCount, slackEvents.Count);
                    AddMetricData(CwMetric.TotalMsTeamsEventsCount, msTeamsEvents.Count);

                    // A bad event is logged and skipped so the rest can still be sent; it simply
                    // gets no entry in the message maps, and the senders treat it as missing.
                    foreach (var notificationEvent in notificationEvents)
                    {
                        try
                        {
                            ParseEvent(notificationEvent, emailEvents.Contains(notificationEvent.Id), slackEvents.Contains(notificationEvent.Id), msTeamsEvents.Contains(notificationEvent.Id));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"NotificationEmail Failed trying to parse an event! {notificationEvent.Id}");

                            // For JSON read errors on messages over 1000 characters only the
                            // length is logged, instead of the full exception.
                            if (notificationEvent.MessageLong.Length > 1000 && ex is Newtonsoft.Json.JsonReaderException)
                            {
                                string messageLong = $"NotificationEmail. Long message length: {notificationEvent.MessageLong.Length}.";
                                Console.WriteLine(messageLong);
                                Utility.AddLog(messageLong + "\n");
                            }
                            else
                            {
                                Console.WriteLine(ex);
                            }

                            Utility.AddLog($"@[ERROR] NotificationEmail Failed to parse an event! id: {notificationEvent.Id}\n");
                        }
                    }

                    // Slack and Teams times are reported only on instant runs, because only those
                    // runs start the Slack and Teams stopwatches.
                    bool reportSlackTeamsTime = false;

                    using (var session = Db.CreateSession())
                    {
                        // Each branch marks its batch log complete with the current UTC time, and
                        // only after its senders have returned.
                        if (subType == SubscriptionRate.Instant)
                        {
                            reportSlackTeamsTime = true;

                            _WatchSlackTime.Restart();
                            await SingleSubscriptionSlackSender();
                            _WatchSlackTime.Stop();

                            _WatchMsTeamsTime.Restart();
                            await SingleSubscriptionMsTeamsSender();
                            _WatchMsTeamsTime.Stop();

                            NotificationBatchLog.Complete(currentLog, DateTime.UtcNow, session);
                        }
                        else
                        {
                            _WatchEmailTime.Restart();
                            DigestSubscriptionEmailer();
                            _WatchEmailTime.Stop();

                            NotificationDigestBatchLog.Complete(currentDigestLog, DateTime.UtcNow, session);
                        }
                    }

                    try
                    {
                        // Runs after the senders so every expired URL gathered while posting is
                        // included; a failure here is logged and does not undo the completed batch
                        // log.
                        DeleteInvalidNotifications(_ExpiredUrls);
                    }
                    catch (Exception e)
                    {
                        Utility.AddLog("ERROR DELETING INVALID NOTIFICATIONS: " + e.ToString() + "\n");
                    }

                    // Report CW Metrics
                    AddMetricData(CwMetric.EmailSendTime, _WatchEmailTime.ElapsedMilliseconds);
                    // EmailSendTime above is reported on every run; on instant runs the email
                    // stopwatch never started, so it reports zero.
                    if (reportSlackTeamsTime)
                    {
                        AddMetricData(CwMetric.SlackSendTime, _WatchSlackTime.ElapsedMilliseconds);
                        AddMetricData(CwMetric.MsTeamsSendTime, _WatchMsTeamsTime.ElapsedMilliseconds);
                    }

                    Console.Write("Emailer Done! Elapsed Time: {0}", _WatchFullProcess.ElapsedMilliseconds);
                }
                catch (Exception e)
                {
                    // Covers everything after the batch log was created; the log is not marked
                    // complete on this path, because Complete is reached only on success.
                    Console.WriteLine("Main function crashed!");
                    Console.WriteLine(e);

                    Utility.AddLog($"[FATAL] NotificationEmail Main Function Crashed After Creating log! \\n{e}\\n ");
                    Console.WriteLine(e.Message);
                }
            }
            catch (Exception e)
            {
                // Failures before the inner try, such as bad arguments or log creation, are
                // written to disk with AddLogToDisk.
                Console.WriteLine(e.Message);
                Utility.AddLogToDisk($"[FATAL] NotificationEmailer Main Function Crashed Before Creating Log! \\n{e}\\n ");
            }

            // Null only when the run failed before the stopwatches were created; TotalProcessTime
            // is then reported as 0.
            _WatchFullProcess?.Stop();

            // Report CW Metrics
            AddMetricData(CwMetric.TotalProcessTime, _WatchFullProcess?.ElapsedMilliseconds ?? 0);
            // Metrics are pushed only outside on-premises mode and only when the host resolved a
            // metrics service, with everything collected during the run in one call.
            if (!AxConfig.ON_PREM && _MetricsService != null)
            {
                await _MetricsService.LogMetricAsync(Metrics.EmailerNamespace, _MetricsToSend.ToArray());
            }
        }

        /// <summary>
        /// Builds the recipient rows. The shared executor query gives the base rows and four query
        /// timings; digest runs add more rows in three timed steps. Outside on-premises mode each
        /// row's email is then replaced by the address from the SSO user lookup wherever one is
        /// found.
        /// </summary>
        private static async Task<IEnumerable<NotificationManager.NotificationToSend>> GetNotificationsToSend(ISession session, SubscriptionRate rate, bool includeSlack, bool includeMsTeams, Dictionary<Guid, NotificationEvent> idToEvents)
        {
            var (notifications, queryTimes) = NotificationManager.NotificationQueryExecutor.GetNotificationsToSend(session, rate, includeSlack, includeMsTeams, _TimeRange);
            Stopwatch sw = new Stopwatch();

            // queryTimes is indexed 0 to 3 only here, so the four timings are reported only for
            // digest runs.
            if (rate == SubscriptionRate.Digest)
            {
                // Report individual query CW Metrics
                AddMetricData(CwMetric.Query1Time, queryTimes[0]);
                AddMetricData(CwMetric.Query2Time, queryTimes[1]);
                AddMetricData(CwMetric.Query3Time, queryTimes[2]);
                AddMetricData(CwMetric.Query4Time, queryTimes[3]);

                sw.Restart();

                // Direct event-to-user links for every event in the range, with every user status
                // included. A row whose user or event can't be resolved is logged and skipped
                // rather than ending the run.
                foreach (var eventToUser in NotificationEventToUser.GetNotificationToUserEventsByEventIds(idToEvents.Keys.ToList(), session, false, false, Enum.GetValues<UserStatus>()))
                {
                    try
                    {
                        notifications.Add(new NotificationManager.NotificationToSend
                        {
                            Email = eventToUser.User.Email,
                            UserId = eventToUser.User.Id,
                            SubInstanceId = idToEvents[eventToUser.EventId].ShortcutKey.SubInstanceId,
                            NotificationEventId = eventToUser.EventId
                        });
                    }
                    catch (Exception ex)
                    {
                        Utility.AddLog("Exception occured when parsing NotificationEventToUser and creating NotificationToSend: " + ex + "\n");
                    }
                }

                sw.Stop();
                AddMetricData(CwMetric.QueryUserEventsTime, (int)sw.Elapsed.TotalMilliseconds);
                sw.Restart();

                var summaryVisitorNotifications = NotificationManager.NotificationQueryExecutor.GetSummaryVisitorNotifications(session, _TimeRange);
                // UnionWith adds into the same set; whether a row counts as a duplicate depends on
                // NotificationToSend's equality.
                notifications.UnionWith(summaryVisitorNotifications);
                sw.Stop();
                AddMetricData(CwMetric.QuerySummaryVisitorNotificationsTime, (int)sw.Elapsed.TotalMilliseconds);
                sw.Restart();

                // Mention rows are derived from the rows gathered so far, so this must come after
                // the two additions above.
                var notificationsForMentionedUsers = GetNotificationsForMentionedUsers(notifications, idToEvents, session);
                notifications.UnionWith(notificationsForMentionedUsers);

                sw.Stop();
                AddMetricData(CwMetric.QueryMentionedUsersNotificationsTime, (int)sw.Elapsed.TotalMilliseconds);
            }

            HashSet<NotificationManager.NotificationToSend> retVal = new HashSet<NotificationManager.NotificationToSend>();

            if (!AxConfig.ON_PREM && notifications.Count > 0)
            {
                sw.Restart();

                // Only rows in the AXSHARE sub-instance are looked up; rows elsewhere keep their
                // stored email.
                var distinctUserIds = notifications.Where(x => x.SubInstanceId == SubInstance.AXSHARE_SUBINSTANCE_ID).Select(x => x.UserId).Distinct().ToList();

                var userIdToSsoResponse = new Dictionary<Guid, ValdeRo.Utility.Utility.SsoResponseCore>();
                // Lookups go in batches of up to 1000 ids, so 2500 ids make three calls of 1000,
                // 1000 and 500. A later response for the same user id overwrites the earlier one.
                var chunks = distinctUserIds.Chunk(1000);
                foreach (var chunk in chunks)
                {
                    var userDatas = await ValdeRo.Utility.Utility.GetQuaratiaUser(chunk);
                    foreach (var userData in userDatas)
                    {
                        userIdToSsoResponse[userData.userId] = userData;
                    }
                }

                sw.Stop();
                AddMetricData(CwMetric.QueryGetUsersDataTime, (int)sw.Elapsed.TotalMilliseconds);

                // Rows are copied into a new set with the email swapped when a lookup matched;
                // each copy carries the email, both webhook URLs, user, event and mention flag.
                foreach (var notification in notifications)
                {
                    retVal.Add(new NotificationManager.NotificationToSend
                    {
                        Email = userIdToSsoResponse.TryGetValue(notification.UserId, out var matchedUser) ? matchedUser.userEmail : notification.Email,
                        SlackUrl = notification.SlackUrl,
                        MsTeamsUrl = notification.MsTeamsUrl,
                        UserId = notification.UserId,
                        NotificationEventId = notification.NotificationEventId,
                        IsMention = notification.IsMention
                    });
                }
            }
            else
            {
                // On premises, or with no rows, the original set is returned unchanged.
                retVal = notifications;
            }

            return retVal;
        }

        /// <summary>
        /// Finds users mentioned in the publish notes behind discussion events. It returns one
        /// mention row per (user, event) for users whose email settings allow project comments and
        /// who are not deactivated. Only events already present in the rows and in idToEvents are
        /// considered.
        /// </summary>
        private static List<NotificationManager.NotificationToSend> GetNotificationsForMentionedUsers(IEnumerable<NotificationManager.NotificationToSend> existingNotifications, Dictionary<Guid, NotificationEvent> idToEvents, ISession session)
        {
            var result = new List<NotificationManager.NotificationToSend>();
            // Keeps discussion events whose decoded payload is a shortcuts payload with a
            // PublishNoteId. The query is lazy, so Any and ToDictionary below each run it and
            // decode again.
            var events = existingNotifications
                .Select(x => x.NotificationEventId).Distinct()
                .Select(eventId =>
                {
                    if (idToEvents.TryGetValue(eventId, out var @event))
                    {
                        return @event;
                    }

                    return null;
                }).Where(x => x != null && x.SourceTypeId == NotificationSourceType.Discussions)
                .Select(x => (x.Id, x.ShortcutKey.SubInstanceId, MessageJson.Decode(x) as NotificationMessage<ShortcutsPayload>)).Where(x => x.Item3 != null && x.Item3.Payload.PublishNoteId.HasValue);

            if (!events.Any())
            {
                return result;
            }

            // Maps publish note id to (event id, sub-instance id); two events pointing at the same
            // publish note would make ToDictionary throw.
            var publishNoteDictionary = events.ToDictionary(k => k.Item3.Payload.PublishNoteId.Value, v => (v.Item1, v.Item2));
            var publishNotes = publishNoteDictionary.Keys.ToList();
            var loaded = new List<PublishNote>();
            var loadedGuids = new List<Guid>();
            int counter = 0;

            // Notes load in batches: a query fires at every 1000th id and at the last id, so 2500
            // ids query at counts 1000, 2000 and 2500. Notes with an empty description are
            // dropped, since there is nothing to parse for mentions.
            foreach (var publishNoteId in publishNotes)
            {
                loadedGuids.Add(publishNoteId);
                counter++;
                if (counter % 1000 == 0 || counter == publishNotes.Count)
                {
                    var someNotes = PublishNote.GetFromIds(loadedGuids, session).Where(p => !string.IsNullOrEmpty(p.Description));
                    if (someNotes.Any())
                    {
                        loaded.AddRange(someNotes);
                    }

                    loadedGuids.Clear();
                }
            }

            // Each note's description is parsed for mentioned user ids, with duplicates removed.
            var publishNotesMentions = loaded.Select(p => (p.Id, p.Description.GetMentionedUsersIds(false).Distinct()));

            // Shape is sub-instance id to event id to the set of mentioned user ids; the lookups
            // and write-backs below create each level on first use.
            var eventUserMentions = new Dictionary<Guid, Dictionary<Guid, HashSet<Guid>>>();
            foreach (var mentionPair in publishNotesMentions)
            {
                var publishNoteId = mentionPair.Id;
                var mentionedUsers = mentionPair.Item2;
                var (eventId, subInstanceId) = publishNoteDictionary[publishNoteId];

                if (!eventUserMentions.TryGetValue(subInstanceId, out var userToEvents))
                {
                    userToEvents = new Dictionary<Guid, HashSet<Guid>>();
                }
                if (!userToEvents.TryGetValue(eventId, out var mentionedSet))
                {
                    mentionedSet = new HashSet<Guid>();
                }

                mentionedSet.UnionWith(mentionedUsers);
                userToEvents[eventId] = mentionedSet;
                eventUserMentions[subInstanceId] = userToEvents;
            }

            // check if the users allow notification for mentions
            foreach (var eventMentions in eventUserMentions)
            {
                // Each user is checked once per sub-instance even when mentioned in several
                // events; loading uses the same 1000-per-query batching as the notes.
                var uniqueUsers = eventMentions.Value.SelectMany(x => x.Value).Distinct().ToList();
                var loadedAll = new List<User>();
                var loadedIds = new List<Guid>();
                counter = 0;

                foreach (var userId in uniqueUsers)
                {
                    loadedIds.Add(userId);
                    counter++;
                    if (counter % 1000 == 0 || counter == uniqueUsers.Count)
                    {
                        var loadedUsers = User.GetUsersByGuid(loadedIds, session, false, false);
                        if (loadedUsers.Any())
                        {
                            // Eligibility comes from the email notification settings: the project
                            // comments setting must not be None, and the user must have no
                            // DeactivatedOn value.
                            var allowsMentions = NotificationSetting.GetNotificationsSettings(loadedUsers, Notification.NotificationMethod.Email, session)
                                .Where(kv => kv.Value.ProjectCommentsType != NotificationSetting.ProjectCommentsMethod.None && !kv.Key.DeactivatedOn.HasValue)
                                .Select(x => x.Key);
                            loadedAll.AddRange(allowsMentions);
                        }

                        loadedIds.Clear();
                    }
                }

                // uniqueUsers is distinct, so ids here are unique within the sub-instance and
                // ToDictionary does not collide.
                var allowedUsersPerId = loadedAll.ToDictionary(k => k.Id);

                foreach (var eventUserMentionPair in eventMentions.Value)
                {
                    var eligibleUsers = eventUserMentionPair.Value.Where(u => allowedUsersPerId.ContainsKey(u)).Select(x => allowedUsersPerId[x]);
                    if (eligibleUsers.Any())
                    {
                        foreach (var user in eligibleUsers)
                        {
                            var eventId = eventUserMentionPair.Key;
                            var notification = new NotificationManager.NotificationToSend
                            {
                                Email = user.Email,
                                UserId = user.Id,
                                SubInstanceId = eventMentions.Key,
                                NotificationEventId = eventId,
                                IsMention = true
                            };

                            // Skips a (user, event) pair already in result; the check scans the
                            // whole list for each candidate.
                            if (!result.Any(x => x.UserId == user.Id && x.NotificationEventId == eventId))
                            {
                                result.Add(notification);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes the event's message once and stores the same object in the map of each channel
        /// flagged true; with no flags it is decoded but stored nowhere. A decode failure
        /// propagates to the caller's per-event catch.
        /// </summary>
        private static void ParseEvent(NotificationEvent evt, bool genEmail, bool genSlack, bool genMsTeams)
        {
            NotificationMessage message = MessageJson.Decode(evt);
            if (genEmail)
            {
                // The ContainsKey checks keep a repeated call for the same event from throwing on
                // a duplicate key.
                if (!_EventToEmailMessage.ContainsKey(evt))
                {
                    _EventToEmailMessage.Add(evt, message);
                }
            }

            if (genSlack)
            {
                if (!_EventToSlackMessage.ContainsKey(evt))
                {
                    _EventToSlackMessage.Add(evt, message);
                }
            }

            if (genMsTeams)
            {
                if (!_EventToMsTeamsMessage.ContainsKey(evt))
                {
                    _EventToMsTeamsMessage.Add(evt, message);
                }
            }
        }

        /// <summary>
        /// Sends one email per event to each email recipient, skipping events the recipient
        /// created. Users are handled one after another, and each user's events go out in parallel,
        /// with each worker blocking on the async calls.
        /// </summary>
        private static void SingleSubscriptionEmailer()
        {
            // Both lines print the same sum, the total number of (user, event) pairs.
            Console.WriteLine("Total # of emails to be sent: {0}", _UserToEvents.Sum(p => p.Value.Count));
            Console.WriteLine("Total # of events processed:  {0}", _UserToEvents.Sum(p => p.Value.Count));

            foreach (var userAndEvents in _UserToEvents)
            {
                var (email, userId) = userAndEvents.Key;
                // Events without a decoded email message, or created by this recipient, are
                // dropped before any database work.
                var events = userAndEvents.Value.Where(x => _EventToEmailMessage.ContainsKey(x) && _EventToEmailMessage[x].CreatorId != userId).ToList();
                if (events.Count == 0)
                {
                    continue;
                }

                bool isVisitorUser = false;
                User userObj;

                using (var session = Db.CreateSession())
                {
                    // The user record is loaded once per user, outside the parallel loop, and its
                    // time zone and visitor flag are shared by all of that user's emails.
                    userObj = User.GetUserByGuid(userId, session, false);
                    isVisitorUser = userObj.IsVisitor;
                }

                Parallel.ForEach(events, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MAX_PARALLEL_EMAILS) }, (evt) =>
                {
                    try
                    {
                        if (!_EventToEmailMessage.ContainsKey(evt))
                        {
                            throw new Exception("Event could not be found!");
                        }

                        var messageEvt = _EventToEmailMessage[evt];

                        // The user counts as mentioned only if one of their rows for this event
                        // came from the mention step.
                        bool isMentioned = _NotificationsToSend.Any(x => x.UserId == userId && x.NotificationEventId == evt.Id && x.IsMention);
                        var emailModel = new NotificationModel
                        {
                            Event = evt,
                            Message = messageEvt,
                            IsUserMentioned = isMentioned,
                            InReplyToItemOwner = DiscussionPayload.IsReplyToItemOwner(userId, email, messageEvt.PayloadObject),
                            IsUserThreadMember = DiscussionPayload.IsUserThreadMember(userId, messageEvt.PayloadObject),
                            RecipientUserId = userId,
                            RecipientEmail = email,
                            RecipientIsVisitor = isVisitorUser,
                            ExtraEmailOptions = new Quaratia.Mailer.EmailOptions
                            {
                                ReplyToAddress = AxConfig.Current.EmailReplyAddress
                            },
                        };
                        emailModel.SetTimeZone(userObj.LocalTimeZone);
                        emailModel.SetSenderAvatar(messageEvt.CreatorAvatarUrl).GetAwaiter().GetResult();
                        emailModel.BuildEmailImages().GetAwaiter().GetResult();

                        var emailContext = GetEmailContext(evt, messageEvt);
                        _EmailService.Notification(email, emailModel, emailContext).Wait();

                        // Counted as sent once the email service call returns without throwing.
                        Interlocked.Increment(ref _TotalSentEmails);

                        // On premises each delivered (event, user) pair is recorded in its own
                        // session.
                        if (AxConfig.ON_PREM)
                        {
                            using (var session = Db.CreateSession())
                            {
                                UserNotificationDelivery.Create(evt.Id, userId, session);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one event is counted and logged, and other events for the
                        // same user continue.
                        Interlocked.Increment(ref _TotalFailedEmails);
                        Utility.AddLog($"{email}\\temail\\tsingle\\t{ex.ToString()}\\n");
                    }
                });
            }

            // Report CW Metrics
            AddMetricData(CwMetric.TotalSentEmailCount, _TotalSentEmails);
            AddMetricData(CwMetric.TotalFailedEmailCount, _TotalFailedEmails);
        }

        /// <summary>
        /// Sends one combined daily email per (address, user) key, with users processed in
        /// parallel. Within a user the events become item models one after another, their images
        /// are gathered into the digest's options, and the subject and header are set from the
        /// items before the single send.
        /// </summary>
        private static void DigestSubscriptionEmailer()
        {
            // The first line counts recipients, one email each; the second counts (user, event)
            // pairs.
            Console.WriteLine("Total # of emails to be sent: {0}", _UserToEvents.Count);
            Console.WriteLine("Total # of events processed:  {0}", _UserToEvents.Sum(p => p.Value.Count));

            Parallel.ForEach(_UserToEvents, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MAX_PARALLEL_EMAILS) }, userAndEvent =>
            {
                var (email, userId) = userAndEvent.Key;
                var events = userAndEvent.Value;

                if (events.Count == 0)
                {
                    return;
                }

                try
                {
                    using (var session = Db.CreateSession())
                    {
                        var userObj = User.GetUserByGuid(userId, session, false);
                        bool isVisitorUser = userObj.IsVisitor;
                        // Visitors receive only viewer-sourced events; if none remain, the user
                        // gets no email and nothing is counted.
                        if (isVisitorUser)
                        {
                            events = events.Where(e => e.SourceTypeId == NotificationSourceType.Viewer).ToHashSet();
                            if (events.Count == 0)
                                return;
                        }

                        var digestItems = new List<NotificationModel>();
                        var images = new List<Quaratia.Mailer.EmailImage>();
                        foreach (var evt in events)
                        {
                            // An event with no decoded email message is skipped with a console
                            // line, and the digest goes out with the rest.
                            if (!_EventToEmailMessage.ContainsKey(evt))
                            {
                                Console.WriteLine("Event could not be found!");
                                continue;
                            }

                            var messageEvt = _EventToEmailMessage[evt];

                            bool isMentioned = _NotificationsToSend.Any(x => x.UserId == userId && x.NotificationEventId == evt.Id && x.IsMention);
                            var emailModel = new NotificationModel
                            {
                                Event = evt,
                                Message = messageEvt,
                                IsUserMentioned = isMentioned,
                                InReplyToItemOwner = DiscussionPayload.IsReplyToItemOwner(userId, email, messageEvt.PayloadObject),
                                IsUserThreadMember = DiscussionPayload.IsUserThreadMember(userId, messageEvt.PayloadObject),
                                Context = GetEmailContext(evt, messageEvt),
                                RecipientUserId = userId,
                                RecipientEmail = email,
                                RecipientIsVisitor = isVisitorUser
                            };
                            emailModel.SetTimeZone(userObj.LocalTimeZone);
                            emailModel.SetSenderAvatar(messageEvt.CreatorAvatarUrl).GetAwaiter().GetResult();
                            emailModel.BuildEmailImages().GetAwaiter().GetResult();

                            // Each item's images are gathered so that the one digest email carries
                            // all of them.
                            if (emailModel.ExtraEmailOptions != null && emailModel.ExtraEmailOptions.Images != null)
                            {
                                images.AddRange(emailModel.ExtraEmailOptions.Images);
                            }

                            digestItems.Add(emailModel);
                        }

                        var digestModel = new NotificationsModel
                        {
                            Notifications = digestItems,
                            IsDigest = true,
                            EmailSubject = "Daily summary",
                            EmailDescription = "See the latest activity in Quaratia Cloud",
                            EmailContentHeader = "Daily summary",
                            RecipientUserId = userId,
                            RecipientEmail = email,
                            RecipientIsVisitor = isVisitorUser,
                            ExtraEmailOptions = new Quaratia.Mailer.EmailOptions
                            {
                                Images = images,
                                ReplyToAddress = AxConfig.Current.EmailReplyAddress
                            },
                        };

                        // Replaces the default subject and header only when the first ordered item
                        // has a time zone.
                        UpdateSubjectAndHeader(digestModel);

                        try
                        {
                            // The first notification's context sets host and sub-instance for the
                            // whole digest; with no items it is null.
                            _EmailService.Notification(email, digestModel, digestModel.FirstNotification?.Context).Wait();
                            Interlocked.Increment(ref _TotalSentEmails);
                        }
                        catch (Exception ex)
                        {
                            // A send failure whose inner exceptions include one tagged
                            // "QuaratiaError" is only printed. It is neither counted as sent nor
                            // as failed, and the on-premises delivery records below are still
                            // written. Any other failure is rethrown to the outer catch and
                            // counted as failed.
                            if (ex is AggregateException aggregateException)
                            {
                                bool shouldThrow = true;
                                foreach (var inner in aggregateException.InnerExceptions)
                                {
                                    if (inner.Data.Contains("QuaratiaError"))
                                    {
                                        Console.WriteLine(inner.Message);
                                        shouldThrow = false;
                                    }
                                }

                                if (shouldThrow)
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }

                        // Delivery records use the full event set from the map, not the
                        // visitor-filtered one, and the session opened for this user.
                        if (AxConfig.ON_PREM)
                        {
                            foreach (var evt in _UserToEvents[userAndEvent.Key])
                            {
                                UserNotificationDelivery.Create(evt.Id, userId, session);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure for the user, including a rethrown send failure, counts as one
                    // failed email.
                    Interlocked.Increment(ref _TotalFailedEmails);
                    Console.WriteLine(ex);
                    Utility.AddLog($"{email}\\temail\\tdigest\\t{ex.ToString()}\\n");
                }
            });

            // Report CW Metrics
            AddMetricData(CwMetric.TotalSentEmailCount, _TotalSentEmails);
            AddMetricData(CwMetric.TotalFailedEmailCount, _TotalFailedEmails);
        }

        /// <summary>
        /// Builds "New activity from &lt;names&gt; - &lt;local date&gt;" from up to three distinct
        /// creator names, in the items' order, using the first item's time zone for today's date.
        /// With names A, B and C the loop yields "A, B, and C"; with A and B it yields "A and B"; a
        /// single name stands alone. Without a first item or a time zone, the model's subject and
        /// header stay as set.
        /// </summary>
        private static void UpdateSubjectAndHeader(NotificationsModel emailModel)
        {
            var lastEvent = emailModel.OrderedNotifications.FirstOrDefault();
            if (lastEvent != null && lastEvent.TIME_ZONE != null)
            {
                var timeZone = lastEvent.TIME_ZONE;
                var localCurrentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                var localTodayDateText = localCurrentTime.ToString("MMMM d, yyyy");

                StringBuilder subject = new StringBuilder();
                subject.Append("New activity from ");
                var culpritNames = new List<string>();
                foreach (var evt in emailModel.OrderedNotifications)
                {
                    var currentName = evt.CreatorDisplayName;
                    // A creator already listed is skipped, and collection stops at three distinct
                    // names, so further creators go unnamed.
                    if (!culpritNames.Contains(currentName))
                    {
                        culpritNames.Add(currentName);
                        if (culpritNames.Count == 3)
                            break;
                    }
                }
                // A comma goes before every name after the first only when there are three. The
                // last of several names gets "and", with a leading space only in the two-name
                // case, where no comma came before it.
                for (int i = 0; i < culpritNames.Count; i++)
                {
                    if (i > 0 && culpritNames.Count > 2)
                        subject.Append(", ");

                    if (i == culpritNames.Count - 1 && culpritNames.Count > 1)
                    {
                        if (i == 1)
                            subject.Append(" and ");
                        else
                            subject.Append("and ");
                    }
                    subject.Append(culpritNames[i]);
                }
                subject.Append(" - ");
                subject.Append(localTodayDateText);
                // The header uses the same local date as the subject.
                emailModel.EmailContentHeader = "Daily summary - " + localTodayDateText;
                emailModel.EmailSubject = subject.ToString();
            }
        }

        /// <summary>
        /// Posts each instant event to each Slack webhook; webhooks are handled one after another.
        /// </summary>
        private static async Task SingleSubscriptionSlackSender()
        {
            // Sum of events across all webhook keys; both lines print it.
            var totalMessages = _Slack_UserToEvents.Sum(p => p.Value.Count);
            Console.WriteLine("Total # of slack messages to be sent: {0}", totalMessages);
            Console.WriteLine("Total # of slack events processed:  {0}", totalMessages);

            foreach (var userAndEvents in _Slack_UserToEvents)
            {
                var (slackUrl, userId) = userAndEvents.Key;
                var events = userAndEvents.Value.ToList();
                if (events.Count == 0)
                {
                    continue;
                }

                // Posts for one webhook URL go out in parallel up to MaxParallelEmails. The lookup
                // of the message sits inside the try, so an event without a Slack message is
                // counted as failed.
                await Parallel.ForEachAsync(events, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MAX_PARALLEL_EMAILS) }, async (evt, _) =>
                {
                    try
                    {
                        var messageEvt = _EventToSlackMessage[evt];
                        string message = NotificationManager.SlackMessageBuilder.GetSlackMessage(evt, messageEvt);
                        var result = await WebSender(slackUrl, message);
                        // The returned text is either the response body or an exception message.
                        // If it holds the "(404) Not Found" or "(410) Gone" marker, the URL is
                        // queued for deletion, and the post still counts as sent.
                        if (result != null)
                        {
                            if (result.Contains("(404) Not Found") || result.Contains("(410) Gone"))
                            {
                                if (!_ExpiredUrls.Contains(slackUrl))
                                {
                                    _ExpiredUrls.Add(slackUrl);
                                }
                            }
                        }
                        Interlocked.Increment(ref _TotalSentSlack);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref _TotalFailedSlack);
                        Utility.AddLog($"{userId}\\t{slackUrl}\\tslackurl\\tsingle\\t{ex}\\n");
                    }
                });
            }

            // Report CW Metrics
            AddMetricData(CwMetric.TotalSentSlackCount, _TotalSentSlack);
            AddMetricData(CwMetric.TotalFailedSlackCount, _TotalFailedSlack);
        }

        /// <summary>
        /// Deletes every stored notification whose URL is in the bag, within one transaction, so
        /// either all deletions are committed or, if anything throws before Commit, none are. An
        /// empty bag commits an empty transaction.
        /// </summary>
        private static void DeleteInvalidNotifications(ConcurrentBag<string> urls)
        {
            using (var session = Db.CreateSession())
            using (var transaction = session.BeginTransaction())
            {
                foreach (var expiredUrl in urls)
                {
                    foreach (var notification in Notification.GetNotificationsByUrl(expiredUrl, session))
                    {
                        session.Delete(notification);
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Posts the JSON text and returns the response body whatever the status code. Any
        /// exception from the post or the read is caught and its message returned instead, so
        /// callers never see a throw from here.
        /// </summary>
        private static async Task<string> WebSender(string url, string message)
        {
            try
            {
                var content = new StringContent(message, Encoding.UTF8, "application/json");
                var response = await s_httpClient.PostAsync(url, content);
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Same shape as the Slack sender: webhooks one after another, each webhook's events in
        /// parallel. The post's returned text is ignored, so only an exception in the message
        /// lookup or build counts as a failure, and Teams URLs are never queued for deletion.
        /// </summary>
        private static async Task SingleSubscriptionMsTeamsSender()
        {
            var totalMessages = _MsTeams_UserToEvents.Sum(p => p.Value.Count);
            Console.WriteLine("Total # of MsTeams messages to be sent: {0}", totalMessages);
            Console.WriteLine("Total # of MsTeams events processed:  {0}", totalMessages);

            foreach (var userAndEvents in _MsTeams_UserToEvents)
            {
                var (msTeamsUrl, userId) = userAndEvents.Key;
                var events = userAndEvents.Value.ToList();
                if (events.Count == 0)
                {
                    continue;
                }

                await Parallel.ForEachAsync(events, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MAX_PARALLEL_EMAILS) }, async (evt, _) =>
                {
                    try
                    {
                        // Throws KeyNotFoundException when ParseEvent stored no Teams message for
                        // the event, and that is counted as failed.
                        var messageEvt = _EventToMsTeamsMessage[evt];
                        string message = MicrosoftTeamsMessageBuilder.GetMsTeamsMessage(evt, messageEvt);
                        await WebSender(msTeamsUrl, message);
                        Interlocked.Increment(ref _TotalSentMsTeams);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref _TotalFailedMsTeams);
                        Utility.AddLog($"{userId}\\t{msTeamsUrl}\\tmsteamsurl\\tsingle\\t{ex}\\n");
                    }
                });
            }

            // Report CW Metrics
            AddMetricData(CwMetric.TotalSentMsTeamsCount, _TotalSentMsTeams);
            AddMetricData(CwMetric.TotalFailedMsTeamsCount, _TotalFailedMsTeams);
        }

        /// <summary>
        /// Context for the default sub-instance, rooted at the host built by GetRootAxShareHost.
        /// </summary>
        private static EmailContext GetBaseEmailContext()
        {
            return new EmailContext
            {
                HostUrl = GetRootAxShareHost(),
                CdnUrl = AxConfig.Current.CdnUrl,
                SubInstanceId = SubInstance.DEFAULT_SUBINSTANCE_ID,
                IsSubInstance = true
            };
        }

        /// <summary>
        /// Uses the last used host if it is set, and the configured host otherwise.
        /// </summary>
        private static string GetRootAxShareHost()
        {
            var host = !string.IsNullOrEmpty(AxConfig.Current.LastUsedHost)
                ? AxConfig.Current.LastUsedHost
                : AxConfig.Current.AxShareHost;

            if (AxConfig.Current.MatchProtocolMode && !AxConfig.Current.HttpsPortDefined)
            {
                host = "http://" + host;
                if (AxConfig.Current.HttpPortDefined && AxConfig.Current.HttpPort != 80)
                {
                    host += $":{AxConfig.Current.HttpPort}";
                }
            }
            else
            {
                host = "https://" + host;
                if (AxConfig.Current.HttpsPortDefined && AxConfig.Current.HttpsPort != 443)
                {
                    host += $":{AxConfig.Current.HttpsPort}";
                }
            }

            return host;
        }


        /// <summary>
        /// Every datum is tagged with _SubType's name; a datum added before _SubType is set, in a
        /// run that fails early, carries the enum's default value.
        /// </summary>
        private static void AddMetricData(CwMetric metric, long amount)
        {
            var metricDatum = Metrics.GetEmailerMetricData(metric.ToString(), amount, _SubType.ToString());
            _MetricsToSend.Add(metricDatum);
        }

        /// <summary>
        /// Picks the storage backend from configuration. An unknown type throws, and since Main
        /// calls this outside its try blocks, the exception ends the process.
        /// </summary>
        private static IStorageProvider GetStorageProvider()
        {
            switch (AxConfig.Current.AxStorageType)
            {
                case StorageType.FileSystem:
                    return new FileStorage();
                case StorageType.S3:
                    return new S3Storage(null);
                case StorageType.Database:
                    return new DbStorage();
                default:
                    throw new NotImplementedException($"Storage type {AxConfig.Current.AxStorageType} is not supported.");
            }
        }

        /// <summary>
        /// In service mode returns the executable's directory, so appsettings.json is found beside
        /// the program rather than in whatever directory the process started in; console mode uses
        /// the working directory.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            if (_IsService)
            {
                return System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }

            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Registers the email pipeline and the metrics service. The host is built but never
        /// started; Main only resolves services from it.
        /// </summary>
        private static IHost CreateHostBuilder()
        {
            var hostBuilder = new HostBuilder().UseEnvironment(Environments.Production)
            .ConfigureServices((services) =>
            {
                // The provider name is compared ignoring case: the two named values choose those
                // senders, and anything else, including an unset value, falls back to SMTP. The
                // switch result is discarded; the switch is there only for its registration side
                // effect.
                _ = (AxConfig.Current.EmailProvider ?? "") switch
                {
                    var val when val.Equals("MandrillApi", StringComparison.OrdinalIgnoreCase) => services.AddSingleton<IEmailSender, MandrillEmailSender>(),
                    var val when val.Equals("Stub", StringComparison.OrdinalIgnoreCase) => services.AddSingleton<IEmailSender, StubEmailSender>(),
                    _ => services.AddSingleton<IEmailSender, SmtpEmailSender>(),
                };

                services.AddSingleton<IEmailRenderer, EmailRenderer>();
                services.AddSingleton<IEmailService, EmailService>();
                services.AddSingleton<IMetricsService, CloudWatchMetricsService>();

                // IsTestEnvironment has already been read from configuration by the time Main
                // builds the host.
                DataProtectionHelpers.AddQuaratiaDataProtection(services, IsTestEnvironment);
            });

            return hostBuilder.Build();
        }

        /// <summary>
        /// Context for one event: the host comes from the message payload and the sub-instance from
        /// the event's shortcut key, and IsSubInstance is false only for the AXSHARE sub-instance.
        /// </summary>
        private static EmailContext GetEmailContext(NotificationEvent evt, NotificationMessage notificationMessage)
        {
            var hostUrl = LinkUtility.GetHostUrl(notificationMessage.PayloadObject, true);
            return new EmailContext
            {
                HostUrl = hostUrl,
                CdnUrl = AxConfig.Current.CdnUrl,
                SubInstanceId = evt.ShortcutKey.SubInstanceId,
                IsSubInstance = evt.ShortcutKey.SubInstanceId != SubInstance.AXSHARE_SUBINSTANCE_ID
            };
        }
    }
}
