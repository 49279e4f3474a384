/*
 * Pairs a concurrent queue of work delegates with a counting semaphore so consumers can await
 * work. Each enqueue adds one permit, and each dequeue takes one permit before taking an item.
 */
using System.Collections.Concurrent;
using ValdeRo.Utility;

namespace zalledor.Services;

public interface IBackgroundTaskQueue
{
    void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem);
    Task<Func<CancellationToken, Task>?> DequeueAsync(CancellationToken cancellationToken);
    int GetCount();

    void ForceQueue();
}

public class BackgroundTaskQueue : IBackgroundTaskQueue
{
    private ConcurrentQueue<Func<CancellationToken, Task>> _workItems = new();
    private SemaphoreSlim _signal = new(0);

    public void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
    {
        ArgumentNullException.ThrowIfNull(workItem);
        _workItems.Enqueue(workItem);
        _signal.Release();
    }

    public async Task<Func<CancellationToken, Task>?> DequeueAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _signal.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Wait operation was canceled in BackgroundTaskQueue");
            return null;
        }

        // A permit added by ForceQueue has no item behind it, so TryDequeue fails and null is
        // returned, as on cancellation.
        _workItems.TryDequeue(out var workItem);

        return workItem;
    }

    public int GetCount()
    {
        // Counts queued items only, not pending semaphore permits.
        return _workItems.Count;
    }

    public void ForceQueue()
    {
        _signal.Release();
    }
}
