/*
 * The four lifecycle states a preview server can be in.
 */
namespace Quaratia.PreviewServer;

public enum PreviewServerStatus
{
    Stopped,
    Starting,
    Started,
    Stopping
}
