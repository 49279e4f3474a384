namespace zalledor.Services;

/// <summary>
/// Runs up to _MaxTasks queued work items at once instead of one at a time; subclasses can raise
/// the limit or turn off draining on stop.
/// </summary>
public class ParallelQueuedHostedService : QueuedHostedService
{
    protected virtual int _MaxTasks => 2;
    protected readonly List<Task> _RunningTasks = [];

    public ParallelQueuedHostedService(IBackgroundTaskQueue taskQueue) : base(taskQueue)
    {
        
    }
    
    /// <summary>
    /// One call prunes finished tasks, waits for a free slot if full, then dequeues and starts at
    /// most one work item.
    /// </summary>
    protected override async Task ProcessQueue(CancellationToken cancellationToken)
    {
        // Remove any finished tasks, potentially awaiting their results
        for (var i = 0; i < _RunningTasks.Count; ++i)
        {
            var finishedTask = _RunningTasks[i];
            if (finishedTask.IsCompleted)
            {
                RemoveAndLog(_RunningTasks, i);
                // Step back after removal so the element shifted into this index is not skipped.
                --i;
            }
        }
        
        // Handle completion of a task if we're at full capacity, then proceed to launch the next task
        if (_RunningTasks.Count >= _MaxTasks)
        {
            // Blocks the thread until a running task finishes or the token is cancelled, in which
            // case this throws and nothing is dequeued.
            var completedTaskIndex = Task.WaitAny(_RunningTasks.ToArray(), cancellationToken);
            RemoveAndLog(_RunningTasks, completedTaskIndex);
        }
        
        // Launch the task
        var workItem = await TaskQueue.DequeueAsync(cancellationToken);
        if (workItem is not null)
        {
            // The work item is started but not awaited here; its task is kept so failures can be
            // logged when it is removed.
            var task = workItem(cancellationToken);
            _RunningTasks.Add(task);
        }
    }

    private void RemoveAndLog(List<Task> tasks, int index)
    {
        var task = _RunningTasks[index];
        // Only faulted tasks carry an Exception; cancelled and successful ones are removed without
        // logging.
        if (task?.Exception is not null)
        {
            ValdeRo.Utility.Log.Error($"{GetType()} Error running parallel queue task", task.Exception);
        }
        
        _RunningTasks.RemoveAt(index);
    }
    
    protected virtual bool DrainOnStop => true;
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // First stop the background loop, so it takes no more items while the queue is drained
        await base.StopAsync(cancellationToken);

        // Then handle any remaining queued work, if required
        if (DrainOnStop)
        {
            // Keeps starting queued items until the queue is empty or the stop token is cancelled, still limited to _MaxTasks
            // running at once.
            while (TaskQueue.GetCount() > 0 && !cancellationToken.IsCancellationRequested)
            {
                await ProcessQueue(cancellationToken);
            }
            
            try
            {
                // Await the completion of running tasks, if required
                await Task.WhenAll(_RunningTasks);
            }
            catch (Exception e)
            {
                if (e is AggregateException ae)
                {
                    foreach (var ex in ae.InnerExceptions)
                    {
                        ValdeRo.Utility.Log.Error($"Error occurred stopping {GetType()}", ex);
                    }
                }
                else
                {
                    ValdeRo.Utility.Log.Error($"Error occurred stopping {GetType()}", e);
                }
            }
        }
    }
}
