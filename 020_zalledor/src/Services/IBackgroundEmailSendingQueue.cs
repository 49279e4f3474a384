namespace zalledor.Services;

/// <summary>
/// The queue of e-mail sending work; QueuedEmailSendingHostedService runs what is put in it.
/// </summary>
public interface IBackgroundEmailSendingQueue : IBackgroundTaskQueue
{
}
