using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum SsoId
{
    /// <summary>
    /// Quaratia is 0, so an unset value reads as Quaratia.
    /// </summary>
    Quaratia,
    ValdeRo,
    Portal,
    Disko,
}
