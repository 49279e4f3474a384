using System;

namespace Quaratia.Mivitor
{
    /// <summary>
    /// Marks a graphics type as part of the format that TypescriptGenerationConfiguration exports.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    internal class TsExportAttribute : Attribute
    {
    }
}
