/*
 * Declares a queue of cancellable asynchronous work items. Producers enqueue delegates, a consumer
 * awaits DequeueAsync, and callers can read the count or call ForceQueue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Services
{
    public interface IBackgroundTaskQueue
    {
        void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem);

        Task<Func<CancellationToken, Task>> DequeueAsync(
            CancellationToken cancellationToken);

        int GetCount();
        void ForceQueue();
    }
}
