/*
 * Stateless extension helpers: an awaitable wait for a process to exit, an app-settings write that
 * adds, updates or removes a key, and lenient string conversions to bool, int, DbDialect and a
 * length-capped prefix, plus small dictionary and set helpers. Each one works on its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using ValdeRo.Config;
namespace ValdeRo.Admin
{
    public static class Extensions
    {
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
        {
            var tcs = new TaskCompletionSource<object>();
            // Exited is only raised when this is enabled; without it the task would never
            // complete. The handler is attached first, and a process that has already exited
            // (whose Exited may have been raised before) completes the task at once.
            process.Exited += (sender, args) => tcs.TrySetResult(null);
            process.EnableRaisingEvents = true;
            if (process.HasExited)
                tcs.TrySetResult(null);
            // The default token can never be cancelled, so no registration is made for it. Once
            // the process has exited, TrySetCanceled does nothing because the task is already
            // complete.
            if (cancellationToken != default)
                cancellationToken.Register(() => tcs.TrySetCanceled());

            return tcs.Task;
        }
        
        /// <summary>
        /// A null value removes an existing key, a non-null value overwrites or adds it, and a null
        /// value for a missing key changes nothing. Changes stay in the Configuration object until
        /// it is saved.
        /// </summary>
        public static void SetValue(this System.Configuration.Configuration config, string key, string value)
        {
            var currentValue = config.AppSettings.Settings[key];
            if (value == null && currentValue != null)
            {
                config.AppSettings.Settings.Remove(key);
                return;
            }

            if (currentValue != null)
            {
                currentValue.Value = value;
                return;
            }

            if (value != null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
        }

        public static bool ToBool(this string val, bool defaultVal = false)
        {
            if (val == null)
                return defaultVal;
            // Only "True" (bool's own ToString) and "true" count as true. Any other text, such as
            // "TRUE" or "1", gives false, and defaultVal applies only to null.
            return val == true.ToString() || val == "true";
        }
        
        public static int? ToInt(this string val)
        {
            // Null, non-numeric text and numbers outside the int range all give null instead of
            // throwing.
            if (!int.TryParse(val, out var parsedValue))
                return null;
            return parsedValue;
        }

        public static DbDialect ToDbDialect(this string val)
        {
            // Only the exact enum name of SqlServer selects it; any other string, including null,
            // gives MySql.
            return val == DbDialect.SqlServer.ToString() ? DbDialect.SqlServer : DbDialect.MySql;
        }
        
        public static TVal ValueOrDefault<TKey, TVal>(this Dictionary<TKey, TVal> dict, TKey key, TVal defVal = default)
        {
            // A missing key returns defVal, which is the type's default unless a value is passed.
            return dict.TryGetValue(key, out var val) ? val : defVal;
        }

        public static HashSet<TVal> ToSet<TVal>(this IEnumerable<TVal> list)
        {
            // Duplicate items collapse into one entry.
            return new HashSet<TVal>(list);
        }
        
        public static string Left(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // A negative length is treated as its absolute value, so Left("abcdef", -3) gives
            // "abc". Null and empty strings come back unchanged.
            maxLength = Math.Abs(maxLength);
            return (value.Length <= maxLength 
                ? value 
                : value.Substring(0, maxLength));
        }
    }
}
