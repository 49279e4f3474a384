namespace zalledor.Services;

/// <summary>
/// Counts the notification e-mails that wait for their request to complete before they are queued
/// (NotificationService increments on registering and decrements when the work ends).
/// </summary>
public class NotificationMonitorService
{
    public InQueueCounter InQueueOnRequestCompleted { get; } = new InQueueCounter();

    public class InQueueCounter
    {
        private long _Value;

        public long Value => Interlocked.Read(ref _Value);

        public void Increment() => Interlocked.Increment(ref _Value);

        public void Decrement() => Interlocked.Decrement(ref _Value);
    }
}
