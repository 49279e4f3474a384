/*
 * Add, edit and delete operation kinds, exported to TypeScript as 0, 1 and 2.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models
{
    [TsEnum]
    public enum OperationType
    {
        Add,
        Edit,
        Delete
    }
}
