/*
 * Implementers expose a Name string, settable only during object initialisation.
 */
namespace Quaratia.Cloud.Search.Shared.Model;

public interface INamedIndexable
{
    public string Name { get; init; }
}
