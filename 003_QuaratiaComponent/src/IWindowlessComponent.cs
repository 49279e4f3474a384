/*
 * Declares a contract for components exposing a readable and writable windowless host container.
 */
using Quaratia.Platform.WindowlessControls;

namespace Quaratia.Component
{
    public interface IWindowlessComponent
    {
        IWindowlessHostContainer HostContainer
        {
            get;
            set;
        }
    }
}
