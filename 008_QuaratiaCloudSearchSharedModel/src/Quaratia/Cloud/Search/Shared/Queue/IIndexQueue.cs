/*
 * Asynchronous sink that accepts IndexRequest objects one at a time through Push.
 */
using Quaratia.Cloud.Search.Shared.Model;

namespace Quaratia.Cloud.Search.Shared.Queue;

public interface IIndexQueue
{
    Task Push(IndexRequest request);
}
