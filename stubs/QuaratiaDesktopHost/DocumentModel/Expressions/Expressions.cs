// Stand-in for the desktop application's interaction expressions (not in this repository): calls,
// literals and the global variables they name.
using System.Collections.Generic;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Expressions
{
    public partial class Expr
    {
        /// <summary>The expressions a compound expression runs in order.</summary>
        public List<Expr> SubExpressions { get; } = new List<Expr>();
    }

    public partial class FCall : Expr
    {
        public string FunctionName { get; set; }

        public List<Expr> Args { get; } = new List<Expr>();

        public int ArgCount => Args.Count;
    }

    public partial class LiteralExpr : Expr
    {
        public object LiteralValue { get; set; }
    }

    public partial class StringLiteral : LiteralExpr
    {
        public StringLiteral(PackageObject owner, string value)
        {
            Owner = owner;
            LiteralValue = value;
        }

        public PackageObject Owner { get; }
    }

    public partial class DiagramObjectPathLiteral : LiteralExpr
    {
    }

    public partial class GlobalVariableLiteral : LiteralExpr
    {
    }

    public partial class GlobalVariable
    {
        public string Name { get; set; }
    }
}
