using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Quaratia.StringFunctionsParser;

public static partial class Evaluator
{
    /// <summary>
    /// Turns the arguments of a call into STO nodes, in the order they are written.
    /// </summary>
    public static List<STO> parseListHelper(FSharpList<Tokens.expr> exprs)
    {
        var result = new List<STO>();
        foreach (var expr in exprs)
        {
            result.Add(evalExpr(expr));
        }
        return result;
    }
}
