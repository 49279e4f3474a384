using Quaratia.Platform.WindowlessControls;

namespace Quaratia.Component
{
    public interface IActiveComponent
    {
        /// <summary>
        /// Return the active host for this component.
        /// </summary>
        WindowlessControlHost ActiveHost { get; }
        
        /// <summary>
        /// Asks the component to reset its current editor.
        /// </summary>
        void RequestResetEditor();
    }
}
