/*
 * Appends log lines to a per-day text object in the bucket named by
 * AxConfig.Current.LogFileBucket. Each append downloads the current text, adds the line and
 * uploads it again, with retries from RetryAction. When that fails, or when logging re-enters on
 * the same thread, lines go to a dated local file instead.
 */
using System;
using ValdeRo.Config;
using System.IO;
using System.Threading;
using NotificationEmailer;

namespace NotificationEmailer
{
    public static class Utility
    {
        /// <summary>
        /// Per-thread flag, needed because RetryAction calls AddLog. Without it, a failing upload
        /// would log back into storage recursively, so nested calls write to disk instead.
        /// </summary>
        [ThreadStatic] private static bool _addingLog;
        private static readonly object _logLock = new object();

        public static void AddLog(string data)
        {
            if (_addingLog)
            {
                AddLogToDisk(data);
                return;
            }

            _addingLog = true;
            try
            {
                // One append at a time, so parallel senders do not overwrite each other's lines.
                lock (_logLock)
                RetryAction(() =>
                {
                    // The key path is year/month/day with no zero padding, so each UTC day gets
                    // its own object.
                    var fileName = string.Format("notifications/{0}/{1}/{2}", DateTime.UtcNow.Year,
                        DateTime.UtcNow.Month, DateTime.UtcNow.Day);
                    var fileBucket = AxConfig.Current.LogFileBucket;
                    var fileExits = AxStorage.ExistsAsync(fileName, fileBucket).GetAwaiter().GetResult();
                    var currText = fileExits ? AxStorage.DownloadFileToStringAsync(fileBucket, fileName).GetAwaiter().GetResult() : "";


                    // Read-modify-write: the new line is joined with a newline unless the existing
                    // text is empty.
                    AxStorage.UploadStringToFileAsync(currText == "" ? data : $"{currText}\n{data}", fileBucket,
                        fileName).GetAwaiter().GetResult();
                });
            }
            catch (Exception e)
            {
                AddLogToDisk($"[ERROR] Adding log failed! {e}");
            }
            finally
            {
                // Cleared in finally so later calls on this thread go to storage again, even after
                // a failure.
                _addingLog = false;
            }
        }

        public static void AddLogToDisk(string data)
        {
            Console.Write(data);
            var directory = $"{Program.GetCurrentDirectory()}\\logs";
            // The local file is named year_month_day.txt, matching the storage key's day.
            var date = $"\\{DateTime.UtcNow.Year}_{DateTime.UtcNow.Month}_{DateTime.UtcNow.Day}.txt";
            if (!File.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            directory += date;
            StreamWriter sw = new StreamWriter(directory, true);
            sw.WriteLine(data);
            sw.Close();
        }

        public static void RetryAction(Action action, int numRetries = 3, int retryTimeout = 500,
            Func<Exception, bool> retryExhausted = null)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // With the default numRetries of 3, the action runs up to four times and sleeps before
            // each retry. On the last failure, a retryExhausted callback returning true swallows
            // the exception; otherwise it is rethrown.
            do
            {
                try
                {
                    action.Invoke();
                    return;
                }
                catch (Exception ex)
                {
                    if (numRetries <= 0)
                    {
                        AddLog("RetryAction exhausted: " + ex);

                        if (retryExhausted != null)
                        {
                            if (retryExhausted(ex))
                            {
                                return;
                            }
                        }

                        throw;
                    }

                    if (retryTimeout > 0)
                    {
                        Thread.Sleep(retryTimeout);
                    }

                    AddLog("RetryAction: " + numRetries + " " + ex);
                }
            } while (numRetries-- > 0);
        }
    }
}
