namespace zalledor.Services;

/// <summary>
/// Access a background mail queue received through Dependency Injection.
/// </summary>
public class BackgroundEmailSendingQueue : BackgroundTaskQueue, IBackgroundEmailSendingQueue
{
}
