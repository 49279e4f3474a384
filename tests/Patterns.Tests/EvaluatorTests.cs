/*
 * Tests the string-expression evaluator. Evaluator.eval returns a typed result whose text is one
 * of three things: a folded constant, the expression written back with full parentheses when it
 * names unknown values, or an ErrorSTO for bad syntax or types. Other tests run the [[...]]
 * template regex with generateMatch and refactorMatch, and check that parse trees from Parser and
 * Lexer compare by structure. The rename test writes to the static MyParser.RefactorNames, which
 * every caller shares.
 */
using System.Text.RegularExpressions;
using FSharp.Text.Lexing;
using Microsoft.FSharp.Core;
using Quaratia.StringFunctionsParser;
using Xunit;
using Type = Quaratia.StringFunctionsParser.Type;

public class EvaluatorTests
{
    /// <summary>
    /// Compares type and text as one tuple, so a failure shows both values together.
    /// </summary>
    private static void AssertSto(string expr, Type type, string value)
    {
        var sto = Evaluator.eval(expr);
        Assert.Equal((type, value), (sto.Type, sto.ToString()));
    }

    [Fact]
    public void ArithmeticFollowsPrecedenceAndFoldsConstants()
    {
        // Folds to a constant: 2 * 3 binds first, giving 6, then 1 + 6 gives 7.
        AssertSto("1 + 2 * 3", Type.INT32, "7");
        AssertSto("(1 + 2) * 3", Type.INT32, "9");
        // Subtraction groups to the left: (10 - 4) - 3 is 3, where 10 - (4 - 3) would be 9.
        AssertSto("10 - 4 - 3", Type.INT32, "3");
        // 7 % 4 is 3 and -2 - 3 is -5; adding the float 1.5 gives -3.5, so one float operand makes
        // the whole result FLOAT.
        AssertSto("-2 - 7 % 4 + 1.5", Type.FLOAT, "-3.5");
        // Dividing two integers is not truncated: the result is FLOAT 3.5, not 3.
        AssertSto("7 / 2", Type.FLOAT, "3.5");
    }

    [Fact]
    public void ComparisonAndLogic()
    {
        AssertSto("1 < 2 && !(3 >= 4)", Type.BOOLEAN, "true");
        // Equality holds across int and float, so 2 == 2.0 is true.
        AssertSto("2 == 2.0 && true != false", Type.BOOLEAN, "true");
        // && and || share one level, left to right, and the JavaScript keeps that grouping.
        AssertSto("true || false && false", Type.BOOLEAN, "false");
        // With unknown names nothing folds, and the text shows the grouping: the || pair is built
        // first, then && joins it with the negation.
        AssertSto("a == 'x' || b <= 2 && !(c.length == 0)", Type.BOOLEAN, "(((a == 'x') || (b <= 2)) && (!(c.length == 0)))");
        // Type errors: + on a boolean, and && with an integer operand.
        Assert.IsType<ErrorSTO>(Evaluator.eval("true + 1"));
        Assert.IsType<ErrorSTO>(Evaluator.eval("1 && true"));
    }

    [Fact]
    public void StringsJoinWithPlus()
    {
        // A string on the left makes + a join, and grouping goes left to right, so the 1 is
        // appended to the text rather than added.
        AssertSto("'Hi ' + TargetItem.name + 1", Type.STRING, "(('Hi ' + TargetItem.name) + 1)");
        // The inner integer sum folds to 3 before the join, and the literal keeps its double
        // quotes.
        AssertSto("\"a\" + (1 + 2)", Type.STRING, "(\"a\" + 3)");
    }

    [Fact]
    public void FunctionsAndPropertiesOfValues()
    {
        // Calls and properties on unknown values are still type-checked: substring yields a
        // string, and length on it yields INT32.
        AssertSto("name.substring(0, 2).length", Type.INT32, "name.substring(0, 2).length");
        AssertSto("'abc'.replace('b', x).trim()", Type.STRING, "'abc'.replace('b', x).trim()");
        // An unknown method, an unknown property, a call with missing arguments, and a property on
        // a number each give ErrorSTO.
        Assert.IsType<ErrorSTO>(Evaluator.eval("name.shout()"));
        Assert.IsType<ErrorSTO>(Evaluator.eval("name.size"));
        Assert.IsType<ErrorSTO>(Evaluator.eval("name.indexOf()"));
        Assert.IsType<ErrorSTO>(Evaluator.eval("(1).length"));
    }

    [Fact]
    public void SyntaxErrorsGiveErrorSto()
    {
        // The input is rejected whether it is incomplete, has an unmatched parenthesis, is an
        // assignment, or is empty.
        Assert.IsType<ErrorSTO>(Evaluator.eval("1 +"));
        Assert.IsType<ErrorSTO>(Evaluator.eval("1 )"));
        Assert.IsType<ErrorSTO>(Evaluator.eval("a = b"));
        Assert.IsType<ErrorSTO>(Evaluator.eval(""));
    }

    [Fact]
    public void GenerateMatchReplacesEachExpression()
    {
        // Holds three expressions; the last one does not parse.
        var text = "Total: [[price * 2]] for [[ name ]], [[1 +]]";
        var result = Evaluator.EXPR_REGEX.Replace(text, Evaluator.generateMatch);
        // Each valid expression closes the quoted text, adds its parenthesised JavaScript, and
        // reopens the quote. Spaces inside [[ name ]] are dropped, and the one that fails to parse
        // is left as it was.
        Assert.Equal("Total: ' + ((price * 2)) + ' for ' + (name) + ', [[1 +]]", result);
    }

    [Fact]
    public void RefactorMatchRenamesReferences()
    {
        MyParser.RefactorNames["price"] = "cost";
        MyParser.RefactorNames["Item.price"] = "Item.cost";
        try
        {
            // Passes the pattern string to Regex.Replace rather than the EXPR_REGEX instance.
            // "prices" stays unchanged because only whole names are renamed.
            var result = Regex.Replace("[[price * price]] and [[Item.price + prices]]", Evaluator.EXPR_REGEX.ToString(), Evaluator.refactorMatch);
            Assert.Equal("[[cost * cost]] and [[Item.cost + prices]]", result);
        }
        finally
        {
            // RefactorNames is static, so clearing it in finally keeps these entries out of other
            // tests even when the assert fails.
            MyParser.RefactorNames.Clear();
        }
    }

    [Fact]
    public void ParseTreesCompareStructurally()
    {
        // Wraps the lexer function in the F# function type that Parser.start takes.
        var lexer = FuncConvert.FromFunc<LexBuffer<char>, Parser.token>(Lexer.token);
        Tokens.expr Parse(string s) => Parser.start(lexer, LexBuffer<char>.FromString(s));
        Assert.Equal(Parse("a + f.g(1, 'x')"), Parse("a + f.g(1, 'x')"));
        Assert.Equal(Parse("a + f.g(1, 'x')").GetHashCode(), Parse("a + f.g(1, 'x')").GetHashCode());
        // Trees parsed from different text are unequal even when their tokens match; here only a
        // leading space differs.
        Assert.NotEqual(Parse("a + 1"), Parse(" a + 1"));
        // The argument count is part of equality.
        Assert.NotEqual(Parse("f.g(1)"), Parse("f.g(1, 2)"));
    }
}
