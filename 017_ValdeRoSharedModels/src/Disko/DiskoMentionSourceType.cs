/*
 * Kinds of mention source, exported to TypeScript: Document 0, DiagramObject 1.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models.Disko;

[TsEnum]
public enum DiskoMentionSourceType
{
    Document,
    DiagramObject
}
