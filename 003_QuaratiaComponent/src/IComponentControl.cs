/*
 * Lets a control expose the component it belongs to.
 */
namespace Quaratia.Component
{
    public interface IComponentControl
    {
        IComponent Component { get; }
    }
}
