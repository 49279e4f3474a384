/*
 * File formats exported to TypeScript, numbered by position from Jpg at 0 to Mivitor at 3.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models.Expo
{
    [TsEnum]
    public enum FileType
    {
        Jpg,
        Png,
        Gif,
        Mivitor
    }
}
