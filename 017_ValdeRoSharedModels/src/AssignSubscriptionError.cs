/*
 * Codes for failed subscription assignment, exported to TypeScript; zero names no member, and
 * GeneralError sits apart at 500.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum AssignSubscriptionError
{
    SubscriptionInvalid = 1,
    SubscriptionInUse = 2,
    SubscriptionExpired = 3,
    SubscriptionNoOp = 4,
    GeneralError = 500
}
