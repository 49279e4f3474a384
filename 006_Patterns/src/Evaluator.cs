/*
 * Evaluates expression text into an STO and uses that result to rewrite bracketed spans in a
 * larger string. eval lexes the text through TokenFunction, which wraps Lexer.token, and parses it
 * with the parser tables into a Tokens.expr tree. It then hands the tree to evalExpr, which builds
 * each node through MyParser. Any exception on that path becomes an error STO rather than
 * escaping. generateMatch and refactorMatch are match evaluators for EXPR_REGEX: each takes the
 * text between the double brackets and returns the replacement for the whole match.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Quaratia.StringFunctionsParser;
using Microsoft.FSharp.Core;
using RTC = Microsoft.FSharp.Core.ExtraTopLevelOperators;
using PC = Microsoft.FSharp.Core.PrintfModule;
using Microsoft.FSharp.Collections;
using FSharp.Text.Lexing;
using Type = Quaratia.StringFunctionsParser.Type;

public static partial class Evaluator
{
    /// <summary>
    /// Child nodes are evaluated first, so operands are built before the operation that joins them;
    /// for a + b * c the Times node is built inside the Plus node's right operand. Item and
    /// TargetItem share one builder and differ only in the flag, and pos_cnum is the node's
    /// character offset in the lexed text. Int literals are widened to double. A node kind with no
    /// arm here makes the switch throw, which eval turns into an error STO.
    /// </summary>
    public static STO evalExpr(Tokens.expr expr) => expr switch
    {
        Tokens.expr.Item itemExpr => MyParser.Item(itemExpr.item1, itemExpr.item2.pos_cnum, false),
        Tokens.expr.TargetItem itemExpr => MyParser.Item(itemExpr.item1, itemExpr.item2.pos_cnum, true),
        Tokens.expr.Val valExpr => MyParser.ID(valExpr.item1, valExpr.item2.pos_cnum),
        Tokens.expr.Int intExpr => new LiteralSTO(Type.INT32, (double)intExpr.item),
        Tokens.expr.Float floatExpr => new LiteralSTO(Type.FLOAT, floatExpr.item),
        Tokens.expr.Boolean booleanExpr => new LiteralSTO(Type.BOOLEAN, booleanExpr.item),
        Tokens.expr.String stringExpr => MyParser.String(stringExpr.item),
        Tokens.expr.Paren parenthesizedExpr => MyParser.Paren(evalExpr(parenthesizedExpr.item)),
        Tokens.expr.Positive unaryExpr => MyParser.UnaryOperation(evalExpr(unaryExpr.item), UnaryOperator.POSITIVE),
        Tokens.expr.Negative unaryExpr => MyParser.UnaryOperation(evalExpr(unaryExpr.item), UnaryOperator.NEGATIVE),
        Tokens.expr.Not unaryExpr => MyParser.UnaryOperation(evalExpr(unaryExpr.item), UnaryOperator.NOT),
        Tokens.expr.Plus binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.ADDITION),
        Tokens.expr.Minus binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.SUBTRACTION),
        Tokens.expr.Times binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.MULTIPLICATION),
        Tokens.expr.Divide binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.DIVISION),
        Tokens.expr.Modulo binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.MODULUS),
        Tokens.expr.Equal binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.EQUAL),
        Tokens.expr.NotEqual binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.NOT_EQUAL),
        Tokens.expr.LessThan binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.LESS_THAN),
        Tokens.expr.LessThanEqual binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.LESS_THAN_EQUAL),
        Tokens.expr.GreaterThan binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.GREATER_THAN),
        Tokens.expr.GreaterThanEqual binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.GREATER_THAN_EQUAL),
        Tokens.expr.And binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.AND),
        Tokens.expr.Or binaryExpr => MyParser.BinaryOperation(evalExpr(binaryExpr.item1), evalExpr(binaryExpr.item2), BinaryOperator.OR),
        Tokens.expr.FuncCall funcCall => MyParser.FuncCall(evalExpr(funcCall.item1), MyParser.GetFunc(funcCall.item2), parseListHelper(funcCall.item3)),
        Tokens.expr.PropCall propCall => MyParser.PropCall(evalExpr(propCall.item1), MyParser.GetProp(propCall.item2)),
    };

    public static STO eval(string str)
    {
        // Lexing, parsing and evalExpr all run inside the try, so a bad token, a syntax error or a
        // failing builder all end in the catch.
        try
        {
            var lexbuf = LexBuffer<char>.FromString(str);
            // Parsing starts from table state 0 and pulls tokens one at a time from TokenFunction.
            Tokens.expr e = ((Tokens.expr)Parser.tables().Interpret<char>(TokenFunction.Instance, lexbuf, 0));

            return evalExpr(e);
        }
        catch (Exception e)
        {
            return ErrorSTO.GetOverallErrorSTO(e);
        }
    }

    public static string generateMatch(Match m)
    {
        // Group 1 holds the text between the brackets.
        STO result = eval(m.Groups[1].ToString());

        if (result is ErrorSTO)
        {
            // On error the whole match, brackets included, is returned, so that span of the source
            // is left as it was.
            return m.ToString();
        }

        // The replacement closes a quoted string, concatenates the value and reopens the quote: a
        // result whose text is x gives ' + (x) + '. With null text only the close and reopen
        // remain.
        if (result.ToString() == null)
        {
            return "\' + \'";
        }
        else
        {
            return "\' + (" + result.ToString() + ") + \'";
        }
    }

    public static string refactorMatch(Match m)
    {
        MyParser.ClearRefactorerInstances();
        String inside_text = m.Groups[1].ToString();
        STO result = eval(inside_text);
        // The refactored text is wrapped back in double brackets, so the replacement keeps the
        // shape of the match.
        return "[[" + MyParser.Refactor(inside_text) + "]]";
    }

    public static Regex EXPR_REGEX => Patterns.ExpressionPatterns.ExprRegex;

    /// <summary>
    /// Adapts Lexer.token to the FSharpFunc form that Interpret expects; it holds no state, so one
    /// shared Instance serves every parse.
    /// </summary>
    internal sealed class TokenFunction : FSharpFunc<LexBuffer<char>, Parser.token>
    {
        internal static readonly TokenFunction Instance = new TokenFunction();

        internal TokenFunction()
        {
        }

        public override Parser.token Invoke(LexBuffer<char> lexbuf)
        {
            return Lexer.token(lexbuf);
        }
    }
}
