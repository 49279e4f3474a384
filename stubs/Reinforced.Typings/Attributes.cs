// Stand-in for Reinforced.Typings (not served): the attributes that mark C# types for export to
// TypeScript.
using System;

namespace Reinforced.Typings.Attributes
{
    [AttributeUsage(AttributeTargets.Enum)]
    public class TsEnumAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public class TsInterfaceAttribute : Attribute
    {
    }
}
