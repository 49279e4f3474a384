using System;
using System.Threading.Tasks;

namespace ValdeRo.Utility
{
    /// <summary>
    /// Runs an async call to completion from synchronous code. The call runs on the thread pool, so
    /// a caller's synchronization context cannot deadlock it.
    /// </summary>
    public static class AsyncHelper
    {
        public static T RunSync<T>(Func<Task<T>> func) => Task.Run(func).GetAwaiter().GetResult();

        public static void RunSync(Func<Task> func) => Task.Run(func).GetAwaiter().GetResult();
    }
}
