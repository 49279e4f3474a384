using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Quaratia.StringFunctionsParser;

public static partial class Evaluator
{
    /// <summary>
    /// Turns the arguments of a call into STO nodes, in the order they are written.
    /// </summary>
    public static List<STO> parseListHelper(FSharpList<Tokens.expr> exprs) => exprs.Select(evalExpr).ToList();
}
