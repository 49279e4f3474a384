using ValdeRo.Utility;

namespace zalledor.Services;

public class QueuedEmailSendingHostedService : QueuedHostedService {
    public QueuedEmailSendingHostedService(IBackgroundEmailSendingQueue emailSendingQueue) : base(emailSendingQueue) { }
}

public class QueuedHostedService : BackgroundService {
    public QueuedHostedService(IBackgroundTaskQueue taskQueue) {
        TaskQueue = taskQueue;
    }

    public IBackgroundTaskQueue TaskQueue { get; }

    /// <summary>
    /// On shutdown the background loop is stopped first, then the queue is drained: ForceQueue is
    /// called each round before processing, until GetCount reaches zero. The token passed in is the
    /// stop token, so the drain can be cut short.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken) {
        await base.StopAsync(cancellationToken);
        while (TaskQueue.GetCount() > 0 && !cancellationToken.IsCancellationRequested) {
            TaskQueue.ForceQueue();
            await ProcessQueue(cancellationToken);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken) {
        Log.Info("Queued Hosted Service is starting.");
        while (!cancellationToken.IsCancellationRequested) {
            await ProcessQueue(cancellationToken);
        }
        Log.Info("Queued Hosted Service is stopping.");
    }

    /// <summary>
    /// A null work item is skipped. A failing work item is logged and the loop goes on.
    /// </summary>
    protected virtual async Task ProcessQueue(CancellationToken cancellationToken) {
        var workItem = await TaskQueue.DequeueAsync(cancellationToken);

        if (workItem != null) {
            try {
                await workItem(cancellationToken);
            }
            catch (Exception e) {
                Log.Error("Error occurred executing workItem.", e);
            }
        }
    }
}
