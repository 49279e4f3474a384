/*
 * Subscription terms exported to TypeScript, numbered by position from Perpetual at 0 to Year3 at
 * 5.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum CloudSubscriptionTerm
{
    Perpetual,
    Monthly,
    Annual,
    Manual,
    Year2,
    Year3,
}
