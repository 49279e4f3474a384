/*
 * API error kinds exported to TypeScript; numbering starts at one, so zero names no member.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models
{
    [TsEnum]
    public enum ApiErrorTypes
    {
        SignInReadOnlyError = 1,
        ReadOnlyError = 2,
    }
}
