/*
 * Retry helpers run a synchronous or asynchronous delegate, catch any exception, optionally wait,
 * and try again until the retry count runs out, then either let a callback swallow the last error
 * or rethrow it. The cancellable async variant backs a batch runner that limits how many items run
 * at once and cancels a shared token source when one item fails for good. The account-service
 * lookups post user ids through these helpers. The asynchronous lookup uses a lazily built
 * HttpClient that is shared by every call; the synchronous lookup builds its own request on each
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.IO;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using ValdeRo.Config;

namespace ValdeRo.Utility
{
    public static class Utility
    {
        /// <summary>
        /// Makes up to numRetries + 1 attempts and blocks the calling thread while it waits between
        /// them. With numRetries = 3, failures log "RetryAction:3", ":2" and ":1", and the fourth
        /// failure is treated as exhausted.
        /// </summary>
        public static void RetryAction(Action action, int numRetries = 3, int retryTimeout = 500, Func<Exception, bool>? retryExhausted = null, bool silenceLog = false)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            do
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception exc)
                {
                    // numRetries holds the retries still left; the loop condition decrements it
                    // only after a failed attempt. A value of zero or less sends the first failure
                    // straight to the exhausted branch.
                    if (numRetries > 0)
                    {
                        if (retryTimeout > 0)
                        {
                            Thread.Sleep(retryTimeout);
                        }
                        if (!silenceLog)
                        {
                            Log.Debug("RetryAction:" + numRetries, exc);
                        }
                    }
                    else
                    {
                        if (!silenceLog)
                        {
                            Log.Error("RetryAction exhausted", exc);
                        }
                        // A retryExhausted callback that returns true swallows the final
                        // exception, and the method returns normally; a null callback or a false
                        // result rethrows it.
                        if (retryExhausted != null && retryExhausted(exc))
                            break;
                        throw;
                    }
                }
            } while (numRetries-- > 0);
        }

        /// <summary>
        /// Unlike the synchronous overload, this one awaits the delay instead of blocking, and runs
        /// the optional failAction before each retry.
        /// </summary>
        public static async Task RetryAction(Func<Task> action, int numRetries = 3, int retryTimeout = 500, Func<Exception, bool>? retryExhausted = null, bool silenceLog = false, Func<Task>? failAction = null)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            do
            {
                try
                {
                    await action();
                    break;
                }
                catch (Exception exc)
                {
                    if (numRetries <= 0)
                    {
                        if (!silenceLog)
                        {
                            Log.Error("RetryAction exhausted", exc);
                        }
                        if (retryExhausted != null && retryExhausted(exc))
                            break;
                        // Rethrows the caught exception with its original stack trace kept, so
                        // callers see where the action failed rather than this line.
                        ExceptionDispatchInfo.Capture(exc).Throw();
                        break;
                    }
                    if (retryTimeout > 0)
                    {
                        await Task.Delay(retryTimeout);
                    }

                    // failAction runs only when another attempt follows, after the delay. An
                    // exception thrown by failAction leaves the method at once, and no further
                    // attempts are made.
                    if (failAction != null)
                    {
                        await failAction();
                    }

                    if (!silenceLog)
                    {
                        Log.Debug("RetryAction:" + numRetries, exc);
                    }
                }
            } while (numRetries-- > 0);
        }

        /// <summary>
        /// Same retry pattern, but retryExhausted is awaited, and the token can stop the loop. Once
        /// the token is cancelled, the method returns normally instead of throwing.
        /// </summary>
        public static async Task RetryActionAsync(Func<Task> action, int numRetries = 3, int retryTimeout = 500, Func<Exception, Task<bool>>? retryExhausted = null, bool silenceLog = false, Func<Task>? failAction = null, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            do
            {
                try
                {
                    // The token is checked before every attempt, so a cancelled token prevents the
                    // action from starting at all.
                    token.ThrowIfCancellationRequested();
                    await action();
                    break;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    if (!silenceLog)
                    {
                        Log.Info("Operation canceled");
                    }
                    break;
                }
                catch (Exception exc)
                {
                    if (numRetries <= 0)
                    {
                        if (!silenceLog)
                        {
                            Log.Error("RetryAction exhausted", exc);
                        }
                        if (retryExhausted != null && await retryExhausted(exc))
                            break;
                        ExceptionDispatchInfo.Capture(exc).Throw();
                        break;
                    }
                    // The delay is not tied to the token, so it always runs in full. If the token
                    // was cancelled in the meantime, the loop condition then ends the method
                    // quietly, even though the last attempt failed.
                    if (retryTimeout > 0)
                    {
                        await Task.Delay(retryTimeout);
                    }

                    if (failAction != null)
                    {
                        await failAction();
                    }

                    if (!silenceLog)
                    {
                        Log.Debug("RetryAction:" + numRetries, exc);
                    }
                }
            } while (!token.IsCancellationRequested && numRetries-- > 0);
        }

        /// <summary>
        /// Executes the specified awaitable and retries a few times should it fail
        /// </summary>
        /// <typeparam name="T">The type returned from the specified task</typeparam>
        /// <param name="action">If an exception is not thrown then result of this delegate is returned from this <see cref="Task{TResult}"/> method</param>
        /// <param name="numRetries">The number of retries</param>
        /// <param name="retryTimeout">The amount of time between retries</param>
        /// <returns>Returns on first success or if retries are exhausted the last exception</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="action"/> is null</exception>
        /// <exception cref="Exception">If <paramref name="numRetries"/> are exhausted the last error is thrown</exception>
        public static async Task<T?> RetryFunc<T>(Func<Task<T>> action, int numRetries = 3, int retryTimeout = 500)
        {
            // Returns the first successful result. With the default of 3 retries, the fourth
            // failure is logged as exhausted and rethrown.
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            do
            {
                try
                {
                    return await action();
                }
                catch (Exception exc)
                {
                    if (numRetries <= 0)
                    {
                        Log.Error("RetryAction exhausted", exc);
                        ExceptionDispatchInfo.Capture(exc).Throw();
                    }
                    if (retryTimeout > 0)
                    {
                        await Task.Delay(retryTimeout);
                    }

                    Log.Debug("RetryAction:" + numRetries, exc);
                }
            } while (numRetries-- > 0);

            return default;
        }

        /// <summary>
        /// Executes the specified awaitable and retries a few times should it fail
        /// </summary>
        /// <typeparam name="T">The type returned from the specified task</typeparam>
        /// <param name="action">If an exception is not thrown then result of this delegate is returned from this <see cref="Task{TResult}"/> method</param>
        /// <param name="cancelToken">CancellationToken for stopping retries if task has been canceled</param>
        /// <param name="numRetries">The number of retries</param>
        /// <param name="retryTimeout">The amount of time between retries</param>
        /// <returns>Returns on first success or if retries are exhausted the last exception</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="action"/> is null</exception>
        /// <exception cref="Exception">If <paramref name="numRetries"/> are exhausted the last error is thrown</exception>
        public static async Task<T?> RetryFuncCancellable<T>(Func<Task<T>> action, CancellationToken cancelToken, int numRetries = 3, int retryTimeout = 500)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            do
            {
                try
                {
                    // The token is not passed to the action; cancellation is only observed between
                    // attempts. When it is seen there, the loop stops and the method returns
                    // default(T) instead of throwing.
                    return await action();
                }
                catch (Exception exc)
                {
                    if (numRetries <= 0)
                    {
                        Log.Error("RetryAction exhausted", exc);
                        ExceptionDispatchInfo.Capture(exc).Throw();
                    }
                    if (retryTimeout > 0)
                    {
                        // If the token is cancelled during this wait, Task.Delay throws an
                        // OperationCanceledException from inside the catch block, and it
                        // propagates to the caller.
                        await Task.Delay(retryTimeout, cancelToken);
                    }

                    Log.Debug("RetryAction:" + numRetries, exc);
                }
            } while (!cancelToken.IsCancellationRequested && numRetries-- > 0);

            return default;
        }

        /// <summary>
        /// Runs func on every item with at most batchSize running at once; an item that still fails
        /// after its retries cancels the shared source, so items that have not started yet are
        /// skipped, and its error is thrown.
        /// </summary>
        public static async Task BatchFuncWithRetries<T>(Func<T, Task> func, IEnumerable<T> items, int batchSize,
            CancellationTokenSource tokenSource, int numRetries = 5, int timeOut = 1000)
        {
            // batchSize caps how many calls to func run at once. SemaphoreSlim rejects a maximum
            // count below 1, so batchSize must be at least 1.
            var taskSemaphore = new SemaphoreSlim(batchSize, batchSize);
            var allTasks = new List<Task>();
            CancellationToken token = tokenSource.Token;
            foreach (T item in items)
            {
                // A retrying task is started for every item as the loop enumerates them. The
                // semaphore is acquired inside the retried delegate, so each attempt waits for a
                // free slot again.
                allTasks.Add(RetryActionAsync(async () =>
                {
                    await taskSemaphore.WaitAsync();
                    try
                    {
                        // Cancellation is checked again after the slot is acquired, because the
                        // source may have been cancelled while this item waited. Waiting items
                        // then return without calling func.
                        if (tokenSource.IsCancellationRequested)
                        {
                            return;
                        }
                        await func(item);
                    }
                    catch
                    {
                        // The batch is cancelled only once this item's retries are exhausted, in
                        // the retryExhausted callback passed below.
                        throw;
                    }
                    finally
                    {
                        // The slot is released even when func throws, so an item that is waiting
                        // out its retry delay does not keep other items from running.
                        taskSemaphore.Release();
                    }
                }, numRetries, timeOut, exc => { tokenSource.Cancel(); return Task.FromResult(false); }, false, null, token));
            }

            // Awaiting WhenAll surfaces the exhausted item's exception. Items that were skipped or
            // stopped by the cancellation complete normally.
            await Task.WhenAll(allTasks);
        }

        /// <summary>
        /// The client is created on first use, and the configured user agent and security token are
        /// read only once at that moment. Later configuration changes do not reach its headers.
        /// </summary>
        private static readonly Lazy<HttpClient> s_httpClient = new Lazy<HttpClient>(() =>
        {
            var httpClient = new HttpClient
            {
                DefaultRequestHeaders =
                {
                    { "User-Agent", AxConfig.Current.InternalUserAgent },
                    { "axshare-security-token", AxConfig.Current.SecurityToken },
                }
            };
            return httpClient;
        });

        public class SsoResponseCore
        {
            public Guid userId { get; set; }
            public string? userEmail { get; set; }
        };

        /// <summary>
        /// Returns null for a null or empty id list. Otherwise it posts the ids with RetryFunc's
        /// defaults, so up to four attempts are made.
        /// </summary>
        public static async Task<List<SsoResponseCore?>?> GetQuaratiaUser(IEnumerable<Guid> quaratiaIds)
        {
            if (quaratiaIds == null || !quaratiaIds.Any())
            {
                return null;
            }

            // Duplicate ids are removed, and each remaining id becomes its own "ids" form field.
            // For example, ids a, a, b encode as ids=a&ids=b&includeProfile=true.
            var idsQueryParam = quaratiaIds
                .Distinct()
                .Select(id => new KeyValuePair<string, string>("ids", id.ToString()))
                .Append(new KeyValuePair<string, string>("includeProfile", "true"));

            // The form content is built once, outside the retry, and the same instance is sent on
            // every attempt.
            var content = new FormUrlEncodedContent(idsQueryParam);

            var httpClient = s_httpClient.Value;
            return await RetryFunc(async () =>
            {
                var response = await httpClient.PostAsync(AxConfig.Current.AccountServiceSecureUrl + "/user/getbyids", content);
                // A non-success status throws, which makes RetryFunc try again.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<List<SsoResponseCore?>>();
            });
        }

#pragma warning disable SYSLIB0014 // Type or member is obsolete
        [Obsolete("Use asynchronous GetQuaratiaUser instead")]
        public static List<object>? GetQuaratiaUserSync(IEnumerable<Guid> quaratiaIds)
        {
            if (quaratiaIds == null || !quaratiaIds.Any())
            {
                return null;
            }

            // The seed is never empty, so every id is appended with "&ids=". For example, ids a
            // and b give "includeProfile=true&ids=a&ids=b". Unlike the async version, duplicate
            // ids are not removed.
            string httpParams = quaratiaIds.Aggregate("includeProfile=true", (s, quaratiaId) =>
                !string.IsNullOrEmpty(s) ? s + "&ids=" + quaratiaId : "ids=" + quaratiaId);
            string responseText = "";
            RetryAction(() =>
            {
                var request = (HttpWebRequest)WebRequest.Create(AxConfig.Current.AccountServiceSecureUrl + "/user/getbyids");
                request.UserAgent = AxConfig.Current.InternalUserAgent;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers.Add("axshare-security-token", AxConfig.Current.SecurityToken);
                var streamWriter = new StreamWriter(request.GetRequestStream());
                streamWriter.Write(httpParams);
                streamWriter.Flush();
                streamWriter.Close();
                var response = request.GetResponse();

                var responseStream = new StreamReader(response.GetResponseStream());
                responseText = responseStream.ReadToEnd();
                response.Close();
            });

            // Any response whose text lacks the substring "success" yields null rather than an
            // error.
            if (string.IsNullOrEmpty(responseText) || !responseText.Contains("success"))
            {
                return null;
            }

            // Items deserialized as object stay untyped Json.NET values; callers must read their
            // fields themselves.
            return JsonConvert.DeserializeObject<List<object>>(responseText);
        }
#pragma warning restore SYSLIB0014 // Type or member is obsolete
    }
}
