// Stand-in for Reinforced.Typings (not served): the TypeScript type name a C# type is substituted by.
namespace Reinforced.Typings.Ast.TypeNames
{
    public abstract class RtTypeName
    {
    }
}
