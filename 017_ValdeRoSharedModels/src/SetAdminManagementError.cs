/*
 * Admin management failure codes exported to TypeScript, valued 1 and 500, with zero left unnamed.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum SetAdminManagementError
{
    NoPaymentMethod = 1,
    GeneralError = 500,
}
