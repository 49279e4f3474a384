/*
 * Delegate signature for handlers that receive replace-match event data.
 */
namespace Quaratia.Component
{
    public delegate void ReplaceMatchEventHandler(object sender, ReplaceMatchEventArgs e);
}
