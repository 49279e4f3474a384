using System.Collections.Generic;
using System.Linq;

namespace Quaratia.PreviewServer;

/// <summary>
/// The listeners of one preview server.
/// </summary>
internal class PreviewServerBindings
{
    private readonly List<PreviewServerBinding> _Items = new();

    public IReadOnlyList<PreviewServerBinding> Items => _Items;

    public bool Empty => _Items.Count == 0;

    public bool Binded => _Items.All(item => item.Binded);

    /// <summary>
    /// The port after the highest one in use, so each endpoint moved to it gets a port of its own.
    /// </summary>
    public int NextPort => _Items.Max(item => item.Endpoint.Port) + 1;

    public void Add(PreviewServerBinding binding)
    {
        _Items.Add(binding);
    }

    public void AddRange(IEnumerable<PreviewServerBinding> bindings)
    {
        _Items.AddRange(bindings);
    }

    public void Clear()
    {
        _Items.Clear();
    }
}
