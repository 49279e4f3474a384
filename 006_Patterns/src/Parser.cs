/*
 * Parses a token stream into a Tokens.expr tree by running the FSharp.Text.Parsing table
 * interpreter. start builds a Tables<token> from the ParserTables arrays, the reduction objects
 * and two token helper functions, then lets Interpret pull tokens from the caller's lexer. Each
 * token's tag, read through TagOfTokenFunction, is how the tables classify it. _fsyacc_dataOfToken
 * boxes the token's payload, and the reduction objects later unbox those values by 1-based
 * position to build expr nodes and argument lists. Reductions are tied to productions only by
 * array index, so _fsyacc_reductions, prodIdxToNonTerminal and the ParserTables arrays must stay
 * in the same order.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FSharp.Text.Lexing;
using FSharp.Text.Parsing;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Patterns;

/// <summary>
/// Holds the whole parser as static members plus nested types, with no mutable state of its own.
/// Each call to start or engine builds a fresh Tables around the shared singleton reduction and
/// helper objects and the ParserTables arrays.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class Parser {
  /// <summary>
  /// Orders two tokens that already share a tag, by payload only. The caller must have compared
  /// tags first, because each case casts other to the same subclass as self, and a different case
  /// would throw InvalidCastException. Payload-free cases (tags 0 to 18) compare as 0.
  /// token.CompareTo passes null for the unused Unit argument.
  /// </summary>
  internal static int CompareTokenPayload(token self, token other, Unit unitVar) {
    switch (self.Tag) {
      // Booleans map to 0 and 1 before subtracting, so false sorts before true: true against false
      // gives 1 - 0 = 1, and false against true gives -1.
      case 19: { bool x = ((token.BOOLEAN)self).item; bool y = ((token.BOOLEAN)other).item; return (x ? 1 : 0) - (y ? 1 : 0); }
      // Floats go through CompareFloats with F#'s default GenericComparer, which only matters when
      // a NaN is involved. The comparer-taking variant below passes its own comparer instead.
      case 20: return CompareFloats(LanguagePrimitives.GenericComparer, ((token.FLOAT)self).item, ((token.FLOAT)other).item);
      // Computes the sign as (x > y) - (x < y) rather than x - y, so extreme values keep the right
      // sign. int.MinValue against 1 gives 0 - 1 = -1, whereas the subtraction would wrap to a
      // positive number.
      case 21: { int x = ((token.INT)self).item; int y = ((token.INT)other).item; return (x > y ? 1 : 0) - (x < y ? 1 : 0); }
      // The string payloads of ID, ITEM, TARGET_ITEM and STRING compare by ordinal character
      // codes, independent of culture. Under string.CompareOrdinal a null string sorts before any
      // non-null one.
      case 22: return string.CompareOrdinal(((token.ID)self).item, ((token.ID)other).item);
      case 23: return string.CompareOrdinal(((token.ITEM)self).item, ((token.ITEM)other).item);
      case 24: return string.CompareOrdinal(((token.TARGET_ITEM)self).item, ((token.TARGET_ITEM)other).item);
      case 25: return string.CompareOrdinal(((token.STRING)self).item, ((token.STRING)other).item);
      // Reached for tags 0 to 18, where equal tags already mean equal tokens.
      default: return 0;
    }
  }
  /// <summary>
  /// Same ordering as CompareTokenPayload, except that the float case uses the comparer supplied
  /// through IStructuralComparable.CompareTo. That comparer then decides how NaN payloads order.
  /// The same precondition holds: tags must already be equal.
  /// </summary>
  internal static int CompareTokenPayloadWith(IComparer comp, token self, token other, Unit unitVar) {
    switch (self.Tag) {
      case 19: { bool x = ((token.BOOLEAN)self).item; bool y = ((token.BOOLEAN)other).item; return (x ? 1 : 0) - (y ? 1 : 0); }
      // The only case that consults comp; bool, int and string payloads order the same way under
      // any comparer.
      case 20: return CompareFloats(comp, ((token.FLOAT)self).item, ((token.FLOAT)other).item);
      case 21: { int x = ((token.INT)self).item; int y = ((token.INT)other).item; return (x > y ? 1 : 0) - (x < y ? 1 : 0); }
      case 22: return string.CompareOrdinal(((token.ID)self).item, ((token.ID)other).item);
      case 23: return string.CompareOrdinal(((token.ITEM)self).item, ((token.ITEM)other).item);
      case 24: return string.CompareOrdinal(((token.TARGET_ITEM)self).item, ((token.TARGET_ITEM)other).item);
      case 25: return string.CompareOrdinal(((token.STRING)self).item, ((token.STRING)other).item);
      default: return 0;
    }
  }
  /// <summary>
  /// Returns -1, 1 or 0 from the ordinary relational operators when they decide. All three tests
  /// are false only if at least one side is NaN, e.g. NaN against 2.5, and only that case is handed
  /// to F#'s generic comparison with comp.
  /// </summary>
  private static int CompareFloats(IComparer comp, double x, double y) {
    if (x < y) return -1;
    if (x > y) return 1;
    if (x == y) return 0;
    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<double>(comp, x, y);
  }
  /// <summary>
  /// Hashes a token by folding its tag in as the seed together with a payload hash, so equal
  /// payloads under different cases still differ. ID "x" and STRING "x" share the string hash h,
  /// but seed 22 adds 1408 + 5 = 1413 while seed 25 adds 1600 + 6 = 1606. Only the float case uses
  /// comp.
  /// </summary>
  internal static int HashTokenPayload(IEqualityComparer comp, token self, Unit unitVar) {
    switch (self.Tag) {
      // Booleans feed 1 or 0 as the value, so BOOLEAN true hashes as CombineHash(19, 1): 1216 + 4
      // + 1 = 1221 added to the constant.
      case 19: return CombineHash(19, ((token.BOOLEAN)self).item ? 1 : 0);
      // The float hash goes through comp, so hashing follows whichever comparer the caller uses
      // for equality.
      case 20: return CombineHash(20, LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<double>(comp, ((token.FLOAT)self).item));
      case 21: return CombineHash(21, ((token.INT)self).item);
      case 22: return CombineHash(22, HashString(((token.ID)self).item));
      case 23: return CombineHash(23, HashString(((token.ITEM)self).item));
      case 24: return CombineHash(24, HashString(((token.TARGET_ITEM)self).item));
      case 25: return CombineHash(25, HashString(((token.STRING)self).item));
      // Payload-free cases hash to their bare tag, 0 to 18. This agrees with equality, because for
      // them equality depends on the tag alone.
      default: return self._tag;
    }
  }
  /// <summary>
  /// Mixes seed and value as value + (seed &lt;&lt; 6) + (seed &gt;&gt; 2) plus a fixed constant.
  /// Worked for INT 5: seed 21 gives 1344 + 5 = 1349, adding the value 5 makes 1354, and the
  /// constant brings the result to -1640530173.
  /// </summary>
  private static int CombineHash(int seed, int value) { return -1640531527 + (value + ((seed << 6) + (seed >> 2))); }
  /// <summary>
  /// Maps a null payload to 0 so hashing never dereferences null. Non-null strings use
  /// string.GetHashCode, which matches the ordinal string.Equals used by the equality helpers.
  /// </summary>
  private static int HashString(string value) { return value == null ? 0 : value.GetHashCode(); }
  /// <summary>
  /// Payload equality behind Equals(token, IEqualityComparer). Like the compare helpers, it assumes
  /// both tokens have the same tag, checked by the caller, or the cast of other fails.
  /// </summary>
  internal static bool TokenPayloadEquals(token self, token other, Unit unitVar) {
    switch (self.Tag) {
      case 19: return ((token.BOOLEAN)self).item == ((token.BOOLEAN)other).item;
      // Plain == on doubles, so two FLOAT tokens holding NaN are unequal here, unlike in
      // TokenPayloadEqualsStructural.
      case 20: return ((token.FLOAT)self).item == ((token.FLOAT)other).item;
      case 21: return ((token.INT)self).item == ((token.INT)other).item;
      // string.Equals is ordinal and accepts nulls: two null payloads are equal, while null and
      // non-null are not.
      case 22: return string.Equals(((token.ID)self).item, ((token.ID)other).item);
      case 23: return string.Equals(((token.ITEM)self).item, ((token.ITEM)other).item);
      case 24: return string.Equals(((token.TARGET_ITEM)self).item, ((token.TARGET_ITEM)other).item);
      case 25: return string.Equals(((token.STRING)self).item, ((token.STRING)other).item);
      default: return true;
    }
  }
  /// <summary>
  /// Payload equality behind Equals(token) and Equals(object). It differs from TokenPayloadEquals
  /// only for FLOAT, where NaN equals NaN, so a FLOAT token holding NaN still equals itself.
  /// </summary>
  internal static bool TokenPayloadEqualsStructural(token self, token other, Unit unitVar) {
    switch (self.Tag) {
      case 19: return ((token.BOOLEAN)self).item == ((token.BOOLEAN)other).item;
      case 20: {
        double x = ((token.FLOAT)self).item;
        double y = ((token.FLOAT)other).item;
        // Ordinary values decide here; for example, 0.0 and -0.0 are equal under ==. The NaN test
        // runs only when == fails, so NaN against 1.0 is false and NaN against NaN is true.
        if (x == y) return true;
        return double.IsNaN(x) && double.IsNaN(y);
      }
      case 21: return ((token.INT)self).item == ((token.INT)other).item;
      case 22: return string.Equals(((token.ID)self).item, ((token.ID)other).item);
      case 23: return string.Equals(((token.ITEM)self).item, ((token.ITEM)other).item);
      case 24: return string.Equals(((token.TARGET_ITEM)self).item, ((token.TARGET_ITEM)other).item);
      case 25: return string.Equals(((token.STRING)self).item, ((token.STRING)other).item);
      default: return true;
    }
  }

  /// <summary>
  /// Returns the case tag, 0 to 25 for the cases defined on token. TagOfTokenFunction passes this
  /// to the parsing tables as their way of classifying each token the lexer returns.
  /// </summary>
  public static int tagOfToken(token t) { return t.Tag; }

  /// <summary>
  /// Translates a terminal index into the matching tokenId case. Indices 0 to 25 line up with the
  /// token tags, so tokenTagToTokenId(tagOfToken(t)) names the case of t.
  /// </summary>
  public static tokenId tokenTagToTokenId(int tokenIdx) {
    switch (tokenIdx) {
      case 0: return tokenId.TOKEN_EOF;
      case 1: return tokenId.TOKEN_LPAREN;
      case 2: return tokenId.TOKEN_RPAREN;
      case 3: return tokenId.TOKEN_DOT;
      case 4: return tokenId.TOKEN_COMMA;
      case 5: return tokenId.TOKEN_NOT;
      case 6: return tokenId.TOKEN_EQ;
      case 7: return tokenId.TOKEN_NEQ;
      case 8: return tokenId.TOKEN_LT;
      case 9: return tokenId.TOKEN_LTE;
      case 10: return tokenId.TOKEN_GT;
      case 11: return tokenId.TOKEN_GTE;
      case 12: return tokenId.TOKEN_AND;
      case 13: return tokenId.TOKEN_OR;
      case 14: return tokenId.TOKEN_PLUS;
      case 15: return tokenId.TOKEN_MINUS;
      case 16: return tokenId.TOKEN_TIMES;
      case 17: return tokenId.TOKEN_DIVIDE;
      case 18: return tokenId.TOKEN_MODULO;
      case 19: return tokenId.TOKEN_BOOLEAN;
      case 20: return tokenId.TOKEN_FLOAT;
      case 21: return tokenId.TOKEN_INT;
      case 22: return tokenId.TOKEN_ID;
      case 23: return tokenId.TOKEN_ITEM;
      case 24: return tokenId.TOKEN_TARGET_ITEM;
      case 25: return tokenId.TOKEN_STRING;
      // Index 26 is the error terminal and 28 is end of input, the values published by
      // _fsyacc_tagOfErrorTerminal and _fsyacc_endOfInputTag.
      case 26: return tokenId.TOKEN_error;
      case 28: return tokenId.TOKEN_end_of_input;
      // Any other index, including 27, negative values and anything above 28, throws a plain
      // Exception rather than returning a default.
      default: throw new Exception("tokenTagToTokenId: bad token");
    }
  }

  /// <summary>
  /// Maps a production index to the nonterminal it produces. The index ranges must match the order
  /// of _fsyacc_reductions: index 9 is Desg2 here and reductions[9] is LessThanExpression, while
  /// index 30 is Desg7 and reductions[30] is IntExpression. The two lists must change together.
  /// </summary>
  public static nonTerminalId prodIdxToNonTerminal(int prodIdx) {
    switch (prodIdx) {
      case 0: return nonTerminalId.NONTERM__startstart;
      case 1: return nonTerminalId.NONTERM_start;
      // Read alongside the reductions: Expr holds And and Or, Desg holds Equal and NotEqual, Desg2
      // the four ordering comparisons, Desg3 add and subtract, and Desg4 multiply, divide and
      // modulo. Desg5 has the prefix forms, Desg6 calls and property access, and Desg7 literals,
      // names and parentheses. For Expr through Desg5, the first production of each group just
      // passes its single child through.
      case 2: case 3: case 4: return nonTerminalId.NONTERM_Expr;
      case 5: case 6: case 7: return nonTerminalId.NONTERM_Desg;
      case 8: case 9: case 10: case 11: case 12: return nonTerminalId.NONTERM_Desg2;
      case 13: case 14: case 15: return nonTerminalId.NONTERM_Desg3;
      case 16: case 17: case 18: case 19: return nonTerminalId.NONTERM_Desg4;
      case 20: case 21: case 22: case 23: return nonTerminalId.NONTERM_Desg5;
      case 24: case 25: case 26: return nonTerminalId.NONTERM_Desg6;
      case 27: case 28: case 29: case 30: case 31: case 32: case 33: case 34: return nonTerminalId.NONTERM_Desg7;
      case 35: case 36: case 37: return nonTerminalId.NONTERM_ExprList;
      // An index outside 0 to 37 throws; 37 is also the last entry of _fsyacc_reductions.
      default: throw new Exception("prodIdxToNonTerminal: bad production index");
    }
  }

  /// <summary>
  /// The tag the tables treat as end of input. tables() passes the same 28 as a literal, so the two
  /// must agree. No token case carries this tag.
  /// </summary>
  public static int _fsyacc_endOfInputTag { [DebuggerNonUserCode] get { return 28; } }
  /// <summary>
  /// Tag of the error terminal. It matches the 26 passed as the last argument of tables() and the
  /// index that tokenTagToTokenId maps to TOKEN_error.
  /// </summary>
  public static int _fsyacc_tagOfErrorTerminal { [DebuggerNonUserCode] get { return 26; } }

  /// <summary>
  /// Gives the case name of a token without its payload, e.g. INT for NewINT(42). Tag 0 and any
  /// unlisted tag both fall to the default branch and print EOF.
  /// </summary>
  public static string token_to_string(token t) {
    switch (t.Tag) {
      case 1: return "LPAREN";
      case 2: return "RPAREN";
      case 3: return "DOT";
      case 4: return "COMMA";
      case 5: return "NOT";
      case 6: return "EQ";
      case 7: return "NEQ";
      case 8: return "LT";
      case 9: return "LTE";
      case 10: return "GT";
      case 11: return "GTE";
      case 12: return "AND";
      case 13: return "OR";
      case 14: return "PLUS";
      case 15: return "MINUS";
      case 16: return "TIMES";
      case 17: return "DIVIDE";
      case 18: return "MODULO";
      case 19: return "BOOLEAN";
      case 20: return "FLOAT";
      case 21: return "INT";
      case 22: return "ID";
      case 23: return "ITEM";
      case 24: return "TARGET_ITEM";
      case 25: return "STRING";
      default: return "EOF";
    }
  }

  /// <summary>
  /// Boxes a token's payload so the parsing tables can store it as that symbol's value. The
  /// reduction objects later read it back by position with GetInput and cast it to the expected
  /// type. For example, an INT token yields a boxed int that IntExpression unboxes.
  /// </summary>
  public static object _fsyacc_dataOfToken(token t) {
    switch (t.Tag) {
      case 19: return ((token.BOOLEAN)t).item;
      case 20: return ((token.FLOAT)t).item;
      case 21: return ((token.INT)t).item;
      case 22: return ((token.ID)t).item;
      case 23: return ((token.ITEM)t).item;
      case 24: return ((token.TARGET_ITEM)t).item;
      case 25: return ((token.STRING)t).item;
      // Payload-free cases, such as operator and parenthesis tokens, yield null as their value.
      default: return null;
    }
  }

  /// <summary>
  /// The table properties below forward to ParserTables and go unchanged into tables(). Their
  /// contents must stay in step with the reduction order and the tag numbers defined here.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_gotos { get { return ParserTables.Gotos; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_sparseGotoTableRowOffsets { get { return ParserTables.SparseGotoTableRowOffsets; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_stateToProdIdxsTableElements { get { return ParserTables.StateToProdIdxsTableElements; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_stateToProdIdxsTableRowOffsets { get { return ParserTables.StateToProdIdxsTableRowOffsets; } }
  /// <summary>
  /// Exposed as a constant only; tables() does not pass this value.
  /// </summary>
  public static int _fsyacc_action_rows { [DebuggerNonUserCode] get { return 60; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_actionTableElements { get { return ParserTables.ActionTableElements; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_actionTableRowOffsets { get { return ParserTables.ActionTableRowOffsets; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_reductionSymbolCounts { get { return ParserTables.ReductionSymbolCounts; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_productionToNonTerminalTable { get { return ParserTables.ProductionToNonTerminalTable; } }
  [CompilationMapping(SourceConstructFlags.Value)]
  public static ushort[] _fsyacc_immediateActions { get { return ParserTables.ImmediateActions; } }

  /// <summary>
  /// Builds the reduction array indexed by production number. When the interpreter reduces
  /// production k, it invokes entry k with the parse state and keeps the returned object as that
  /// nonterminal's value. A new array is allocated on every call, but its 38 elements, one per
  /// index 0 to 37, are shared singleton instances.
  /// </summary>
  public static FSharpFunc<IParseState, object>[] _fsyacc_reductions() {
    return new FSharpFunc<IParseState, object>[] {
      AcceptStart.Instance, ForwardStartExpr.Instance, ForwardExprOperand.Instance, AndExpression.Instance, OrExpression.Instance,
      ForwardDesgOperand.Instance, EqualExpression.Instance, NotEqualExpression.Instance, ForwardDesg2Operand.Instance,
      LessThanExpression.Instance, LessThanOrEqualExpression.Instance, GreaterThanExpression.Instance, GreaterThanOrEqualExpression.Instance,
      ForwardDesg3Operand.Instance, AddExpression.Instance, SubtractExpression.Instance, ForwardDesg4Operand.Instance,
      MultiplyExpression.Instance, DivideExpression.Instance, ModuloExpression.Instance, ForwardDesg5Operand.Instance,
      NotExpression.Instance, PositiveExpression.Instance, NegativeExpression.Instance, FuncCallExpression.Instance,
      PropCallExpression.Instance, ForwardDesg7Operand.Instance, ItemExpression.Instance, TargetItemExpression.Instance,
      ValExpression.Instance, IntExpression.Instance, FloatExpression.Instance, BooleanExpression.Instance,
      StringExpression.Instance, ParenExpression.Instance, EmptyExprList.Instance, SingleExprList.Instance, ConsExprList.Instance };
  }

  /// <summary>
  /// Assembles the Tables&lt;token&gt; record the interpreter runs on; it is rebuilt on every call
  /// of start or engine. Argument order matters: reductions, end-of-input tag 28, the tag and data
  /// functions, then the action, reduction-count, immediate-action, goto and state-to-production
  /// arrays. After those come the production-to-nonterminal table, the error handler, 29 terminals
  /// (tags 0 to 28) and error tag 26.
  /// </summary>
  public static Tables<token> tables() {
    return new Tables<token>(_fsyacc_reductions(), 28, TagOfTokenFunction.Instance, TokenDataFunction.Instance,
      _fsyacc_actionTableElements, _fsyacc_actionTableRowOffsets, _fsyacc_reductionSymbolCounts, _fsyacc_immediateActions,
      _fsyacc_gotos, _fsyacc_sparseGotoTableRowOffsets, _fsyacc_stateToProdIdxsTableElements, _fsyacc_stateToProdIdxsTableRowOffsets,
      _fsyacc_productionToNonTerminalTable, ParseErrorHandler.Instance, 29, 26);
  }

  /// <summary>
  /// Runs the parser from an arbitrary start state and returns the untyped result, leaving the cast
  /// to the caller. Interpret calls lexer on lexbuf each time it needs another token.
  /// </summary>
  [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
  public static object engine<TChar>(FSharpFunc<LexBuffer<TChar>, token> lexer, LexBuffer<TChar> lexbuf, int startState) {
    // No exception from Interpret is caught here, so parse failures reach the caller unchanged.
    return tables().Interpret<TChar>(lexer, lexbuf, startState);
  }

  /// <summary>
  /// Parses a whole expression from lexbuf starting at state 0 and casts the result to Tokens.expr.
  /// The value comes from AcceptStart, which throws Accept carrying the parsed tree. Interpret
  /// returns the carried object, which is why the cast holds.
  /// </summary>
  [CompilationArgumentCounts(new int[] { 1, 1 })]
  public static Tokens.expr start<TChar>(FSharpFunc<LexBuffer<TChar>, token> lexer, LexBuffer<TChar> lexbuf) {
    return LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(tables().Interpret<TChar>(lexer, lexbuf, 0));
  }

  /// <summary>
  /// The token union passed from the lexer to the parser. Each value carries an integer tag: 0 to
  /// 18 are payload-free cases exposed as shared static instances, and 19 to 25 are nested
  /// subclasses holding a bool, double, int or string. Equality, hashing and ordering compare the
  /// tag first, then pass equal-tag pairs to the Parser payload helpers.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.SumType)]
  [Serializable]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  public class token : IEquatable<token>, IStructuralEquatable, IComparable<token>, System.IComparable, IStructuralComparable {
    /// <summary>
    /// Internal, so values come from the static properties and the New* factories.
    /// DynamicDependency keeps token's fields, nested types and properties from being trimmed away.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
    [DebuggerNonUserCode]
    internal token(int _tag) { this._tag = _tag; }
    /// <summary>
    /// The case tag, fixed at construction. Every comparison, hash and Is* test reads it, and the
    /// subclasses set it through base(19) to base(25).
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int _tag;
    /// <summary>
    /// One cached instance per payload-free case, created when the type initialises. EOF and the
    /// other static properties return these, so two EOF values obtained that way are the same
    /// object.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_EOF = new token(0);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_LPAREN = new token(1);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_RPAREN = new token(2);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_DOT = new token(3);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_COMMA = new token(4);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_NOT = new token(5);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_EQ = new token(6);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_NEQ = new token(7);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_LT = new token(8);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_LTE = new token(9);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_GT = new token(10);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_GTE = new token(11);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_AND = new token(12);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_OR = new token(13);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_PLUS = new token(14);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_MINUS = new token(15);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_TIMES = new token(16);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_DIVIDE = new token(17);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly token _unique_MODULO = new token(18);
    /// <summary>
    /// Returns the cached tag-0 instance instead of allocating; the properties for LPAREN through
    /// MODULO repeat this pattern with tags 1 to 18.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token EOF { [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      [DebuggerNonUserCode] get { return _unique_EOF; } }
    /// <summary>
    /// Tests the tag rather than the runtime type. Each Is* property below follows the same pattern
    /// with its own tag.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsEOF { [DebuggerNonUserCode] get { return Tag == 0; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token LPAREN { [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      [DebuggerNonUserCode] get { return _unique_LPAREN; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsLPAREN { [DebuggerNonUserCode] get { return Tag == 1; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token RPAREN { [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      [DebuggerNonUserCode] get { return _unique_RPAREN; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsRPAREN { [DebuggerNonUserCode] get { return Tag == 2; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token DOT { [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      [DebuggerNonUserCode] get { return _unique_DOT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsDOT { [DebuggerNonUserCode] get { return Tag == 3; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token COMMA { [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      [DebuggerNonUserCode] get { return _unique_COMMA; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsCOMMA { [DebuggerNonUserCode] get { return Tag == 4; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token NOT { [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      [DebuggerNonUserCode] get { return _unique_NOT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNOT { [DebuggerNonUserCode] get { return Tag == 5; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token EQ { [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
      [DebuggerNonUserCode] get { return _unique_EQ; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsEQ { [DebuggerNonUserCode] get { return Tag == 6; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token NEQ { [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
      [DebuggerNonUserCode] get { return _unique_NEQ; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNEQ { [DebuggerNonUserCode] get { return Tag == 7; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token LT { [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
      [DebuggerNonUserCode] get { return _unique_LT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsLT { [DebuggerNonUserCode] get { return Tag == 8; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token LTE { [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
      [DebuggerNonUserCode] get { return _unique_LTE; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsLTE { [DebuggerNonUserCode] get { return Tag == 9; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token GT { [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
      [DebuggerNonUserCode] get { return _unique_GT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsGT { [DebuggerNonUserCode] get { return Tag == 10; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token GTE { [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
      [DebuggerNonUserCode] get { return _unique_GTE; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsGTE { [DebuggerNonUserCode] get { return Tag == 11; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token AND { [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
      [DebuggerNonUserCode] get { return _unique_AND; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsAND { [DebuggerNonUserCode] get { return Tag == 12; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token OR { [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
      [DebuggerNonUserCode] get { return _unique_OR; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsOR { [DebuggerNonUserCode] get { return Tag == 13; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token PLUS { [CompilationMapping(SourceConstructFlags.UnionCase, 14)]
      [DebuggerNonUserCode] get { return _unique_PLUS; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsPLUS { [DebuggerNonUserCode] get { return Tag == 14; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token MINUS { [CompilationMapping(SourceConstructFlags.UnionCase, 15)]
      [DebuggerNonUserCode] get { return _unique_MINUS; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsMINUS { [DebuggerNonUserCode] get { return Tag == 15; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token TIMES { [CompilationMapping(SourceConstructFlags.UnionCase, 16)]
      [DebuggerNonUserCode] get { return _unique_TIMES; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTIMES { [DebuggerNonUserCode] get { return Tag == 16; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token DIVIDE { [CompilationMapping(SourceConstructFlags.UnionCase, 17)]
      [DebuggerNonUserCode] get { return _unique_DIVIDE; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsDIVIDE { [DebuggerNonUserCode] get { return Tag == 17; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static token MODULO { [CompilationMapping(SourceConstructFlags.UnionCase, 18)]
      [DebuggerNonUserCode] get { return _unique_MODULO; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsMODULO { [DebuggerNonUserCode] get { return Tag == 18; } }
    /// <summary>
    /// Payload cases allocate a fresh subclass instance per call, unlike the cached payload-free
    /// cases. Two NewBOOLEAN(true) values are therefore distinct objects, yet Equals returns true
    /// for them.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 19)]
    [DebuggerNonUserCode]
    public static token NewBOOLEAN(bool item) { return new token.BOOLEAN(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsBOOLEAN { [DebuggerNonUserCode] get { return Tag == 19; } }
    [CompilationMapping(SourceConstructFlags.UnionCase, 20)]
    [DebuggerNonUserCode]
    public static token NewFLOAT(double item) { return new token.FLOAT(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsFLOAT { [DebuggerNonUserCode] get { return Tag == 20; } }
    [CompilationMapping(SourceConstructFlags.UnionCase, 21)]
    [DebuggerNonUserCode]
    public static token NewINT(int item) { return new token.INT(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsINT { [DebuggerNonUserCode] get { return Tag == 21; } }
    [CompilationMapping(SourceConstructFlags.UnionCase, 22)]
    [DebuggerNonUserCode]
    public static token NewID(string item) { return new token.ID(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsID { [DebuggerNonUserCode] get { return Tag == 22; } }
    [CompilationMapping(SourceConstructFlags.UnionCase, 23)]
    [DebuggerNonUserCode]
    public static token NewITEM(string item) { return new token.ITEM(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsITEM { [DebuggerNonUserCode] get { return Tag == 23; } }
    [CompilationMapping(SourceConstructFlags.UnionCase, 24)]
    [DebuggerNonUserCode]
    public static token NewTARGET_ITEM(string item) { return new token.TARGET_ITEM(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTARGET_ITEM { [DebuggerNonUserCode] get { return Tag == 24; } }
    [CompilationMapping(SourceConstructFlags.UnionCase, 25)]
    [DebuggerNonUserCode]
    public static token NewSTRING(string item) { return new token.STRING(item); }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsSTRING { [DebuggerNonUserCode] get { return Tag == 25; } }
    /// <summary>
    /// Public view of _tag, read by tagOfToken and by every Is* property.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int Tag { [DebuggerNonUserCode] get { return _tag; } }
    /// <summary>
    /// The DebuggerDisplay attribute on token and its subclasses calls this to show the value
    /// through F# structured printing with the %+0.8A format.
    /// </summary>
    [SpecialName]
    [DebuggerNonUserCode]
    internal object __DebugDisplay() { return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<token,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<token,string>,Microsoft.FSharp.Core.Unit,string,string,string>("%+0.8A")).Invoke(this); }

    /// <summary>
    /// Uses F# %+A formatting, so the text shows the case and its payload; a new format object is
    /// built on each call.
    /// </summary>
    public override string ToString() { return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<token,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<token,string>,Microsoft.FSharp.Core.Unit,string,string,token>("%+A")).Invoke(this); }
    /// <summary>
    /// Orders tokens by tag first, so every LPAREN sorts before any INT whatever its value, and
    /// equal tags defer to CompareTokenPayload. A null argument gives 1, so null sorts first. Tags
    /// lie in 0 to 25, so tagc1 - tagc2 cannot overflow.
    /// </summary>
    public int CompareTo(token obj) {
      if (this != null) {
        if (obj != null) {
          int tagc1 = _tag;
          int tagc2 = obj._tag;
          // Equal tags guarantee that both objects are the same subclass, which is the
          // precondition CompareTokenPayload relies on for its casts.
          if (tagc1 == tagc2) return CompareTokenPayload(this, obj, null);
          else return tagc1 - tagc2;
        } else return 1;
      } else if (obj != null) return -1;
      else return 0;
    }
    /// <summary>
    /// Uses a (token) cast, so passing a non-token throws InvalidCastException, while null converts
    /// to a null token and compares as smaller.
    /// </summary>
    public int CompareTo(object obj) { return CompareTo((token)obj); }
    /// <summary>
    /// The IStructuralComparable version: the same tag-first ordering, but equal-tag payloads go
    /// through CompareTokenPayloadWith, so the supplied comparer decides float ties that involve
    /// NaN.
    /// </summary>
    public int CompareTo(object obj, System.Collections.IComparer comp) {
      // Cast once up front; a non-token argument throws here before any comparison.
      token tmp2 = (token)obj;
      if (this != null) {
        if (((token)obj) != null) {
          int tagc1 = _tag;
          int tagc2 = tmp2._tag;
          if (tagc1 == tagc2) return CompareTokenPayloadWith(comp, this, tmp2, null);
          else return tagc1 - tagc2;
        } else return 1;
      } else if (((token)obj) != null) return -1;
      else return 0;
    }
    /// <summary>
    /// Hash under a caller-chosen comparer. comp reaches only the float payload, while strings,
    /// ints and booleans hash the same way under any comparer.
    /// </summary>
    public int GetHashCode(System.Collections.IEqualityComparer comp) { if (this != null) { return HashTokenPayload(comp, this, null); } else return 0; }
    /// <summary>
    /// Delegates to the comparer-taking overload with F#'s GenericEqualityComparer. It is sealed,
    /// so subclasses cannot change the hashing.
    /// </summary>
    public sealed override int GetHashCode() { return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer); }
    /// <summary>
    /// Equality under IStructuralEquatable: tags must match, and payloads then compare with
    /// TokenPayloadEquals, where two NaN floats are unequal. A null argument gives false, and comp
    /// itself is not consulted.
    /// </summary>
    public bool Equals(token obj, System.Collections.IEqualityComparer comp) {
      if (this != null) {
        if (obj != null) {
          int tagc1 = _tag;
          int tagc2 = obj._tag;
          // Different tags return false before TokenPayloadEquals casts anything. For example, INT
          // 1 against FLOAT 1.0 is false without any numbers being compared.
          if ((tagc1 == tagc2)) { return TokenPayloadEquals(this, obj, null); } else return false;
        } else return false;
      } else return !(obj != null);
    }
    /// <summary>
    /// Uses as rather than a cast, so any non-token object, including null, yields false instead of
    /// throwing.
    /// </summary>
    public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
      token tmp1 = this;
      token mytemp = (obj as token);
      if (mytemp != null) {
        return tmp1.Equals(mytemp,comp);
      } else return false;
    }
    /// <summary>
    /// IEquatable&lt;token&gt; equality uses the same tag-first test but goes through
    /// TokenPayloadEqualsStructural. FLOAT tokens holding NaN are therefore equal here, though not
    /// under Equals(token, comp).
    /// </summary>
    public bool Equals(token obj) { if (this != null) { if (obj != null) { int tagc1 = _tag; int tagc2 = obj._tag; if ((tagc1 == tagc2)) { return TokenPayloadEqualsStructural(this, obj, null); } else return false; } else return false; } else return !(obj != null); }
    /// <summary>
    /// Forwards to Equals(token) for tokens and returns false for anything else. It is sealed, so
    /// subclasses keep the tag-based rule.
    /// </summary>
    public sealed override bool Equals(object obj) { token mytemp = obj as token; if (mytemp!= null) { return Equals(mytemp);} else return false; }

    /// <summary>
    /// Case 19 wraps a bool; the debugger proxy BooleanDebugView shows only its Item.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(BooleanDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class BOOLEAN : token {
      /// <summary>
      /// Payload read directly by the Parser helpers. It is readonly, so a token's value, and
      /// therefore its hash, never changes after construction.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly bool item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal BOOLEAN(bool item) : base(19) { this.item = item; }
      /// <summary>
      /// Read-only public accessor for the payload. CompilationMapping marks it as field 0 of union
      /// case 19 for F# reflection.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.Field, 19, 0)]
      [DebuggerNonUserCode]
      public bool Item { [DebuggerNonUserCode] get { return item; } }
    }
    /// <summary>
    /// Case 20 wraps a double, the only payload whose comparison, equality and hashing treat NaN
    /// specially.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(FloatDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class FLOAT : token {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly double item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal FLOAT(double item) : base(20) { this.item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 20, 0)]
      [DebuggerNonUserCode]
      public double Item { [DebuggerNonUserCode] get { return item; } }
    }
    /// <summary>
    /// Case 21 wraps an int. _fsyacc_dataOfToken boxes it, and IntExpression unboxes it again.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(IntDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class INT : token {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal INT(int item) : base(21) { this.item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 21, 0)]
      [DebuggerNonUserCode]
      public int Item { [DebuggerNonUserCode] get { return item; } }
    }
    /// <summary>
    /// Case 22 wraps a string. ID, ITEM, TARGET_ITEM and STRING share this shape and differ only by
    /// tag, so the tag alone tells the tables which of them arrived.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(IdDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class ID : token {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly string item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal ID(string item) : base(22) { this.item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 22, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return item; } }
    }
    /// <summary>
    /// Case 23 has the same shape as ID; comparison and hashing treat its string ordinally, and a
    /// null value is allowed.
    /// </summary>
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(ItemDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class ITEM : token {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly string item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal ITEM(string item) : base(23) { this.item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 23, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return item; } }
    }
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(TargetItemDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class TARGET_ITEM : token {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly string item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal TARGET_ITEM(string item) : base(24) { this.item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 24, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return item; } }
    }
    [Serializable]
    [SpecialName]
    [DebuggerTypeProxy(typeof(StringDebugView))]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    public class STRING : token {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly string item;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      internal STRING(string item) : base(25) { this.item = item; }
      [CompilationMapping(SourceConstructFlags.Field, 25, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return item; } }
    }

    /// <summary>
    /// Debugger proxy for BOOLEAN, chosen through DebuggerTypeProxy. It exposes only Item, so the
    /// debugger hides the tag and raw field.
    /// </summary>
    [SpecialName]
    internal class BooleanDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.BOOLEAN _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public BooleanDebugView(token.BOOLEAN obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 19, 0)]
      [DebuggerNonUserCode]
      public bool Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
    /// <summary>
    /// The same proxy pattern for FLOAT; the remaining proxies repeat it for INT, ID, ITEM,
    /// TARGET_ITEM and STRING.
    /// </summary>
    [SpecialName]
    internal class FloatDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.FLOAT _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public FloatDebugView(token.FLOAT obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 20, 0)]
      [DebuggerNonUserCode]
      public double Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
    [SpecialName]
    internal class IntDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.INT _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public IntDebugView(token.INT obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 21, 0)]
      [DebuggerNonUserCode]
      public int Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
    [SpecialName]
    internal class IdDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.ID _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public IdDebugView(token.ID obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 22, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
    [SpecialName]
    internal class ItemDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.ITEM _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public ItemDebugView(token.ITEM obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 23, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
    [SpecialName]
    internal class TargetItemDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.TARGET_ITEM _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public TargetItemDebugView(token.TARGET_ITEM obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 24, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
    [SpecialName]
    internal class StringDebugView {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal token.STRING _obj;
      [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(token))]
      [DebuggerNonUserCode]
      public StringDebugView(token.STRING obj) { _obj = obj; }
      [CompilationMapping(SourceConstructFlags.Field, 25, 0)]
      [DebuggerNonUserCode]
      public string Item { [DebuggerNonUserCode] get { return _obj.item; } }
    }
  }

  /// <summary>
  /// Tag-only union naming each terminal symbol, with cases 0 to 27 held as cached instances.
  /// Comparison, equality and hashing all reduce to the tag, so two tokenId values are equal
  /// exactly when their tags match. Any supplied comparer is ignored.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  public sealed class tokenId : IEquatable<tokenId>, IStructuralEquatable, IComparable<tokenId>, System.IComparable, IStructuralComparable {
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(tokenId))]
    [DebuggerNonUserCode]
    internal tokenId(int _tag) { this._tag = _tag; }
    /// <summary>
    /// The only state of a tokenId; tokenTagToTokenId returns the cached instances below rather
    /// than building new ones.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int _tag;
    /// <summary>
    /// Cached instances for tags 0 to 27. Every static TOKEN_* property returns one of these rather
    /// than allocating.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_EOF = new tokenId(0);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_LPAREN = new tokenId(1);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_RPAREN = new tokenId(2);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_DOT = new tokenId(3);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_COMMA = new tokenId(4);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_NOT = new tokenId(5);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_EQ = new tokenId(6);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_NEQ = new tokenId(7);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_LT = new tokenId(8);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_LTE = new tokenId(9);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_GT = new tokenId(10);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_GTE = new tokenId(11);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_AND = new tokenId(12);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_OR = new tokenId(13);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_PLUS = new tokenId(14);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_MINUS = new tokenId(15);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_TIMES = new tokenId(16);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_DIVIDE = new tokenId(17);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_MODULO = new tokenId(18);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_BOOLEAN = new tokenId(19);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_FLOAT = new tokenId(20);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_INT = new tokenId(21);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_ID = new tokenId(22);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_ITEM = new tokenId(23);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_TARGET_ITEM = new tokenId(24);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_STRING = new tokenId(25);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_end_of_input = new tokenId(26);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly tokenId _unique_TOKEN_error = new tokenId(27);
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_EOF { [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_EOF; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_EOF { [DebuggerNonUserCode] get { return Tag == 0; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_LPAREN { [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_LPAREN; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_LPAREN { [DebuggerNonUserCode] get { return Tag == 1; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_RPAREN { [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_RPAREN; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_RPAREN { [DebuggerNonUserCode] get { return Tag == 2; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_DOT { [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_DOT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_DOT { [DebuggerNonUserCode] get { return Tag == 3; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_COMMA { [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_COMMA; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_COMMA { [DebuggerNonUserCode] get { return Tag == 4; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_NOT { [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_NOT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_NOT { [DebuggerNonUserCode] get { return Tag == 5; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_EQ { [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_EQ; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_EQ { [DebuggerNonUserCode] get { return Tag == 6; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_NEQ { [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_NEQ; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_NEQ { [DebuggerNonUserCode] get { return Tag == 7; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_LT { [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_LT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_LT { [DebuggerNonUserCode] get { return Tag == 8; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_LTE { [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_LTE; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_LTE { [DebuggerNonUserCode] get { return Tag == 9; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_GT { [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_GT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_GT { [DebuggerNonUserCode] get { return Tag == 10; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_GTE { [CompilationMapping(SourceConstructFlags.UnionCase, 11)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_GTE; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_GTE { [DebuggerNonUserCode] get { return Tag == 11; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_AND { [CompilationMapping(SourceConstructFlags.UnionCase, 12)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_AND; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_AND { [DebuggerNonUserCode] get { return Tag == 12; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_OR { [CompilationMapping(SourceConstructFlags.UnionCase, 13)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_OR; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_OR { [DebuggerNonUserCode] get { return Tag == 13; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_PLUS { [CompilationMapping(SourceConstructFlags.UnionCase, 14)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_PLUS; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_PLUS { [DebuggerNonUserCode] get { return Tag == 14; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_MINUS { [CompilationMapping(SourceConstructFlags.UnionCase, 15)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_MINUS; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_MINUS { [DebuggerNonUserCode] get { return Tag == 15; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_TIMES { [CompilationMapping(SourceConstructFlags.UnionCase, 16)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_TIMES; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_TIMES { [DebuggerNonUserCode] get { return Tag == 16; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_DIVIDE { [CompilationMapping(SourceConstructFlags.UnionCase, 17)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_DIVIDE; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_DIVIDE { [DebuggerNonUserCode] get { return Tag == 17; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_MODULO { [CompilationMapping(SourceConstructFlags.UnionCase, 18)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_MODULO; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_MODULO { [DebuggerNonUserCode] get { return Tag == 18; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_BOOLEAN { [CompilationMapping(SourceConstructFlags.UnionCase, 19)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_BOOLEAN; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_BOOLEAN { [DebuggerNonUserCode] get { return Tag == 19; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_FLOAT { [CompilationMapping(SourceConstructFlags.UnionCase, 20)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_FLOAT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_FLOAT { [DebuggerNonUserCode] get { return Tag == 20; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_INT { [CompilationMapping(SourceConstructFlags.UnionCase, 21)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_INT; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_INT { [DebuggerNonUserCode] get { return Tag == 21; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_ID { [CompilationMapping(SourceConstructFlags.UnionCase, 22)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_ID; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_ID { [DebuggerNonUserCode] get { return Tag == 22; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_ITEM { [CompilationMapping(SourceConstructFlags.UnionCase, 23)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_ITEM; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_ITEM { [DebuggerNonUserCode] get { return Tag == 23; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_TARGET_ITEM { [CompilationMapping(SourceConstructFlags.UnionCase, 24)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_TARGET_ITEM; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_TARGET_ITEM { [DebuggerNonUserCode] get { return Tag == 24; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_STRING { [CompilationMapping(SourceConstructFlags.UnionCase, 25)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_STRING; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_STRING { [DebuggerNonUserCode] get { return Tag == 25; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_end_of_input { [CompilationMapping(SourceConstructFlags.UnionCase, 26)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_end_of_input; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_end_of_input { [DebuggerNonUserCode] get { return Tag == 26; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static tokenId TOKEN_error { [CompilationMapping(SourceConstructFlags.UnionCase, 27)]
      [DebuggerNonUserCode] get { return _unique_TOKEN_error; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsTOKEN_error { [DebuggerNonUserCode] get { return Tag == 27; } }
    /// <summary>
    /// Read by every Is* property; tags run from 0 to 27.
    /// </summary>
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int Tag { [DebuggerNonUserCode] get { return _tag; } }
    [SpecialName]
    [DebuggerNonUserCode]
    internal object __DebugDisplay() { return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<tokenId,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<tokenId,string>,Microsoft.FSharp.Core.Unit,string,string,string>("%+0.8A")).Invoke(this); }
    public override string ToString() { return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<tokenId,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<tokenId,string>,Microsoft.FSharp.Core.Unit,string,string,tokenId>("%+A")).Invoke(this); }
    /// <summary>
    /// Ordering is by tag difference alone, and with tags between 0 and 27 the subtraction cannot
    /// overflow. A null argument gives 1, so null sorts first.
    /// </summary>
    public int CompareTo(tokenId obj) {
      if (this != null) {
        if (obj != null) {
          int tagc1 = _tag;
          int tagc2 = obj._tag;
          if (tagc1 == tagc2) return 0;
          else return tagc1 - tagc2;
        } else return 1;
      } else if (obj != null) return -1;
      else return 0;
    }
    /// <summary>
    /// A non-tokenId argument throws InvalidCastException from the cast.
    /// </summary>
    public int CompareTo(object obj) { return CompareTo((tokenId)obj); }
    public int CompareTo(object obj,System.Collections.IComparer comp) {
      tokenId tmp2 = (tokenId)obj;
      if (this != null) {
        if (((tokenId)obj) != null) {
          int tagc1 = _tag;
          int tagc2 = tmp2._tag;
          if (tagc1 == tagc2) return 0;
          else return tagc1 - tagc2;
        } else return 1;
      } else if (((tokenId)obj) != null) return -1;
      else return 0;
    }
    /// <summary>
    /// The hash is the tag itself, e.g. 22 for TOKEN_ID, which matches tag-only equality.
    /// </summary>
    public int GetHashCode(System.Collections.IEqualityComparer comp) { if (this != null) { return _tag; } else return 0; }
    public sealed override int GetHashCode() { return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer); }
    /// <summary>
    /// Returns true only for matching tags; comp is unused because there is no payload.
    /// </summary>
    public bool Equals(tokenId obj, System.Collections.IEqualityComparer comp) {
      if (this != null) {
        if (obj != null) {
          int tagc1 = _tag;
          int tagc2 = obj._tag;
          return (tagc1 == tagc2);
        } else return false;
      } else return !(obj != null);
    }
    /// <summary>
    /// Uses as, so a non-tokenId object gives false instead of throwing.
    /// </summary>
    public bool Equals(object obj,System.Collections.IEqualityComparer comp) {
      tokenId tmp1 = this;
      tokenId mytemp = (obj as tokenId);
      if (mytemp != null) {
        return tmp1.Equals(mytemp,comp);
      } else return false;
    }
    /// <summary>
    /// The IEquatable&lt;tokenId&gt; form with the same tag test: both null gives true, and exactly
    /// one null gives false.
    /// </summary>
    public bool Equals(tokenId obj) { if (this != null) { if (obj != null) { int tagc1 = _tag; int tagc2 = obj._tag; return (tagc1 == tagc2); } else return false; } else return !(obj != null); }
    public sealed override bool Equals(object obj) { tokenId mytemp = obj as tokenId; if (mytemp!= null) { return Equals(mytemp);} else return false; }
  }

  /// <summary>
  /// Tag-only union naming the nonterminals, tags 0 to 10, returned by prodIdxToNonTerminal. It
  /// follows the same tag-only comparison, equality and hashing rules as tokenId.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  public sealed class nonTerminalId : IEquatable<nonTerminalId>, IStructuralEquatable, IComparable<nonTerminalId>, System.IComparable, IStructuralComparable {
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(nonTerminalId))]
    [DebuggerNonUserCode]
    internal nonTerminalId(int _tag) { this._tag = _tag; }
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal readonly int _tag;
    /// <summary>
    /// Cached instance for _startstart, the nonterminal of production 0, whose reduction is
    /// AcceptStart.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM__startstart = new nonTerminalId(0);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_start = new nonTerminalId(1);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Expr = new nonTerminalId(2);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg = new nonTerminalId(3);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg2 = new nonTerminalId(4);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg3 = new nonTerminalId(5);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg4 = new nonTerminalId(6);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg5 = new nonTerminalId(7);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg6 = new nonTerminalId(8);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_Desg7 = new nonTerminalId(9);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)] internal static readonly nonTerminalId _unique_NONTERM_ExprList = new nonTerminalId(10);
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM__startstart { [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      [DebuggerNonUserCode] get { return _unique_NONTERM__startstart; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM__startstart { [DebuggerNonUserCode] get { return Tag == 0; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_start { [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_start; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_start { [DebuggerNonUserCode] get { return Tag == 1; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Expr { [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Expr; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Expr { [DebuggerNonUserCode] get { return Tag == 2; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg { [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg { [DebuggerNonUserCode] get { return Tag == 3; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg2 { [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg2; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg2 { [DebuggerNonUserCode] get { return Tag == 4; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg3 { [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg3; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg3 { [DebuggerNonUserCode] get { return Tag == 5; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg4 { [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg4; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg4 { [DebuggerNonUserCode] get { return Tag == 6; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg5 { [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg5; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg5 { [DebuggerNonUserCode] get { return Tag == 7; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg6 { [CompilationMapping(SourceConstructFlags.UnionCase, 8)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg6; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg6 { [DebuggerNonUserCode] get { return Tag == 8; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_Desg7 { [CompilationMapping(SourceConstructFlags.UnionCase, 9)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_Desg7; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_Desg7 { [DebuggerNonUserCode] get { return Tag == 9; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static nonTerminalId NONTERM_ExprList { [CompilationMapping(SourceConstructFlags.UnionCase, 10)]
      [DebuggerNonUserCode] get { return _unique_NONTERM_ExprList; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsNONTERM_ExprList { [DebuggerNonUserCode] get { return Tag == 10; } }
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int Tag { [DebuggerNonUserCode] get { return _tag; } }
    [SpecialName]
    [DebuggerNonUserCode]
    internal object __DebugDisplay() { return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<nonTerminalId,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<nonTerminalId,string>,Microsoft.FSharp.Core.Unit,string,string,string>("%+0.8A")).Invoke(this); }
    public override string ToString() { return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<nonTerminalId,string>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<nonTerminalId,string>,Microsoft.FSharp.Core.Unit,string,string,nonTerminalId>("%+A")).Invoke(this); }
    /// <summary>
    /// Orders by tag, so _startstart (0) sorts first and ExprList (10) last; the tags are small
    /// enough that the subtraction cannot overflow.
    /// </summary>
    public int CompareTo(nonTerminalId obj) {
      if (this != null) {
        if (obj != null) {
          int tagc1 = _tag;
          int tagc2 = obj._tag;
          if (tagc1 == tagc2) return 0;
          else return tagc1 - tagc2;
        } else return 1;
      } else if (obj != null) return -1;
      else return 0;
    }
    public int CompareTo(object obj) { return CompareTo((nonTerminalId)obj); }
    public int CompareTo(object obj,System.Collections.IComparer comp) {
      nonTerminalId tmp2 = (nonTerminalId)obj;
      if (this != null) {
        if (((nonTerminalId)obj) != null) {
          int tagc1 = _tag;
          int tagc2 = tmp2._tag;
          if (tagc1 == tagc2) return 0;
          else return tagc1 - tagc2;
        } else return 1;
      } else if (((nonTerminalId)obj) != null) return -1;
      else return 0;
    }
    /// <summary>
    /// The hash equals the tag, from 0 to 10.
    /// </summary>
    public int GetHashCode(System.Collections.IEqualityComparer comp) { if (this != null) { return _tag; } else return 0; }
    public sealed override int GetHashCode() { return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer); }
    public bool Equals(nonTerminalId obj, System.Collections.IEqualityComparer comp) {
      if (this != null) {
        if (obj != null) {
          int tagc1 = _tag;
          int tagc2 = obj._tag;
          return (tagc1 == tagc2);
        } else return false;
      } else return !(obj != null);
    }
    public bool Equals(object obj,System.Collections.IEqualityComparer comp) {
      nonTerminalId tmp1 = this;
      nonTerminalId mytemp = (obj as nonTerminalId);
      if (mytemp != null) {
        return tmp1.Equals(mytemp,comp);
      } else return false;
    }
    public bool Equals(nonTerminalId obj) { if (this != null) { if (obj != null) { int tagc1 = _tag; int tagc2 = obj._tag; return (tagc1 == tagc2); } else return false; } else return !(obj != null); }
    public sealed override bool Equals(object obj) { nonTerminalId mytemp = obj as nonTerminalId; if (mytemp!= null) { return Equals(mytemp);} else return false; }
  }

  /// <summary>
  /// Reduction for production 0. Instead of returning, it throws Accept with the value at position
  /// 1. This ends a successful run and hands the tree back through Interpret to start or engine.
  /// </summary>
  [Serializable]
  internal sealed class AcceptStart : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal AcceptStart() { }
    /// <summary>
    /// UnboxGeneric checks that the value is a Tokens.expr before it is wrapped, so a type mismatch
    /// surfaces here rather than at the caller's cast.
    /// </summary>
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr result = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); throw new FSharp.Text.Parsing.Accept((object)result); }
    /// <summary>
    /// The single shared instance placed in _fsyacc_reductions. The class has no fields, so one
    /// instance serves every Tables built by tables().
    /// </summary>
    internal static readonly AcceptStart Instance = new AcceptStart();
  }
  /// <summary>
  /// Production 1 (start): passes the expression at position 1 through unchanged, boxed again as
  /// object.
  /// </summary>
  [Serializable]
  internal sealed class ForwardStartExpr : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardStartExpr() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardStartExpr Instance = new ForwardStartExpr();
  }
  /// <summary>
  /// Production 2 (Expr) passes its single child through. The other Forward* classes repeat this
  /// shape, each reading only position 1.
  /// </summary>
  [Serializable]
  internal sealed class ForwardExprOperand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardExprOperand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardExprOperand Instance = new ForwardExprOperand();
  }
  /// <summary>
  /// Production 3, an Expr: builds And from the values at positions 1 and 3; position 2 is not
  /// read.
  /// </summary>
  [Serializable]
  internal sealed class AndExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal AndExpression() { }
    /// <summary>
    /// The two GetInput calls read fixed slots of the same reduction, so their order does not
    /// affect the result.
    /// </summary>
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewAnd(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly AndExpression Instance = new AndExpression();
  }
  /// <summary>
  /// Production 4, an Expr: the same shape as AndExpression, but it builds Or.
  /// </summary>
  [Serializable]
  internal sealed class OrExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal OrExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewOr(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly OrExpression Instance = new OrExpression();
  }
  /// <summary>
  /// Production 5: a Desg passing its single child through.
  /// </summary>
  [Serializable]
  internal sealed class ForwardDesgOperand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardDesgOperand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardDesgOperand Instance = new ForwardDesgOperand();
  }
  /// <summary>
  /// Production 6, a Desg: builds Equal from positions 1 and 3. NotEqualExpression, production 7,
  /// has the same shape.
  /// </summary>
  [Serializable]
  internal sealed class EqualExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal EqualExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewEqual(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly EqualExpression Instance = new EqualExpression();
  }
  [Serializable]
  internal sealed class NotEqualExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal NotEqualExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewNotEqual(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly NotEqualExpression Instance = new NotEqualExpression();
  }
  [Serializable]
  internal sealed class ForwardDesg2Operand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardDesg2Operand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardDesg2Operand Instance = new ForwardDesg2Operand();
  }
  /// <summary>
  /// Production 9, a Desg2: builds LessThan from positions 1 and 3. Productions 10 to 12 build
  /// LessThanEqual, GreaterThan and GreaterThanEqual the same way.
  /// </summary>
  [Serializable]
  internal sealed class LessThanExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal LessThanExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewLessThan(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly LessThanExpression Instance = new LessThanExpression();
  }
  [Serializable]
  internal sealed class LessThanOrEqualExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal LessThanOrEqualExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewLessThanEqual(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly LessThanOrEqualExpression Instance = new LessThanOrEqualExpression();
  }
  [Serializable]
  internal sealed class GreaterThanExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal GreaterThanExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewGreaterThan(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly GreaterThanExpression Instance = new GreaterThanExpression();
  }
  [Serializable]
  internal sealed class GreaterThanOrEqualExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal GreaterThanOrEqualExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewGreaterThanEqual(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly GreaterThanOrEqualExpression Instance = new GreaterThanOrEqualExpression();
  }
  [Serializable]
  internal sealed class ForwardDesg3Operand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardDesg3Operand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardDesg3Operand Instance = new ForwardDesg3Operand();
  }
  /// <summary>
  /// Production 14, a Desg3: builds Plus from positions 1 and 3. SubtractExpression, production 15,
  /// builds Minus the same way.
  /// </summary>
  [Serializable]
  internal sealed class AddExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal AddExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewPlus(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly AddExpression Instance = new AddExpression();
  }
  [Serializable]
  internal sealed class SubtractExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal SubtractExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewMinus(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly SubtractExpression Instance = new SubtractExpression();
  }
  [Serializable]
  internal sealed class ForwardDesg4Operand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardDesg4Operand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardDesg4Operand Instance = new ForwardDesg4Operand();
  }
  /// <summary>
  /// Production 17, a Desg4: builds Times. Divide (18) and Modulo (19) follow the same two-operand
  /// pattern.
  /// </summary>
  [Serializable]
  internal sealed class MultiplyExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal MultiplyExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewTimes(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly MultiplyExpression Instance = new MultiplyExpression();
  }
  [Serializable]
  internal sealed class DivideExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal DivideExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewDivide(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly DivideExpression Instance = new DivideExpression();
  }
  [Serializable]
  internal sealed class ModuloExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ModuloExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Tokens.expr.NewModulo(x1,Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(3))); }
    internal static readonly ModuloExpression Instance = new ModuloExpression();
  }
  [Serializable]
  internal sealed class ForwardDesg5Operand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardDesg5Operand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardDesg5Operand Instance = new ForwardDesg5Operand();
  }
  /// <summary>
  /// Production 21, a Desg5: a prefix form whose operand sits at position 2; position 1 is not
  /// read.
  /// </summary>
  [Serializable]
  internal sealed class NotExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal NotExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x2 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(2)); return (object)Tokens.expr.NewNot(x2); }
    internal static readonly NotExpression Instance = new NotExpression();
  }
  /// <summary>
  /// Production 22 builds a Positive node from position 2 instead of returning the operand, so the
  /// tree keeps the prefix.
  /// </summary>
  [Serializable]
  internal sealed class PositiveExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal PositiveExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x2 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(2)); return (object)Tokens.expr.NewPositive(x2); }
    internal static readonly PositiveExpression Instance = new PositiveExpression();
  }
  /// <summary>
  /// Production 23 builds Negative from position 2, with the same shape as PositiveExpression.
  /// </summary>
  [Serializable]
  internal sealed class NegativeExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal NegativeExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x2 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(2)); return (object)Tokens.expr.NewNegative(x2); }
    internal static readonly NegativeExpression Instance = new NegativeExpression();
  }
  /// <summary>
  /// Production 24, a Desg6: reads an expression at position 1, a string at 3 and an expression
  /// list at 5, skipping the even positions, and builds FuncCall from them in that order.
  /// </summary>
  [Serializable]
  internal sealed class FuncCallExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal FuncCallExpression() { }
    /// <summary>
    /// The string comes through a plain cast, which accepts null. The list goes through
    /// UnboxGeneric as the FSharpList&lt;Tokens.expr&gt; built by one of the ExprList reductions,
    /// productions 35 to 37.
    /// </summary>
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); string x3 = (string)parseState.GetInput(3); Microsoft.FSharp.Collections.FSharpList<Tokens.expr> x5 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Microsoft.FSharp.Collections.FSharpList<Tokens.expr>>(parseState.GetInput(5)); return (object)Tokens.expr.NewFuncCall(x1,x3,x5); }
    internal static readonly FuncCallExpression Instance = new FuncCallExpression();
  }
  /// <summary>
  /// Production 25, a Desg6: uses the same receiver and name positions as FuncCallExpression but
  /// has no argument list, and builds PropCall.
  /// </summary>
  [Serializable]
  internal sealed class PropCallExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal PropCallExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); string x3 = (string)parseState.GetInput(3); return (object)Tokens.expr.NewPropCall(x1,x3); }
    internal static readonly PropCallExpression Instance = new PropCallExpression();
  }
  /// <summary>
  /// Production 26 is a Desg6 passing its single child through. It comes after the two calls in
  /// index order, whereas in the Expr through Desg5 groups the pass-through comes first.
  /// </summary>
  [Serializable]
  internal sealed class ForwardDesg7Operand : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ForwardDesg7Operand() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); }
    internal static readonly ForwardDesg7Operand Instance = new ForwardDesg7Operand();
  }
  /// <summary>
  /// Production 27, a Desg7: builds Item by pairing the string at position 1 with
  /// InputEndPosition(1), the source position where that symbol ends.
  /// </summary>
  [Serializable]
  internal sealed class ItemExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ItemExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { string x1 = (string)parseState.GetInput(1); return (object)Tokens.expr.NewItem(x1,parseState.InputEndPosition(1)); }
    internal static readonly ItemExpression Instance = new ItemExpression();
  }
  /// <summary>
  /// Production 28: the same as ItemExpression, but it builds TargetItem.
  /// </summary>
  [Serializable]
  internal sealed class TargetItemExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal TargetItemExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { string x1 = (string)parseState.GetInput(1); return (object)Tokens.expr.NewTargetItem(x1,parseState.InputEndPosition(1)); }
    internal static readonly TargetItemExpression Instance = new TargetItemExpression();
  }
  /// <summary>
  /// Production 29 builds Val from the string at position 1 plus its end position. The literal
  /// reductions that follow record no position.
  /// </summary>
  [Serializable]
  internal sealed class ValExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ValExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { string x1 = (string)parseState.GetInput(1); return (object)Tokens.expr.NewVal(x1,parseState.InputEndPosition(1)); }
    internal static readonly ValExpression Instance = new ValExpression();
  }
  /// <summary>
  /// Production 30: the (int) cast unboxes the symbol value, which must be exactly a boxed int, as
  /// _fsyacc_dataOfToken produces for INT tokens. A boxed value of another type would throw
  /// InvalidCastException.
  /// </summary>
  [Serializable]
  internal sealed class IntExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal IntExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { int x1 = (int)parseState.GetInput(1); return (object)Tokens.expr.NewInt(x1); }
    internal static readonly IntExpression Instance = new IntExpression();
  }
  /// <summary>
  /// Production 31 unboxes a double, the payload type of FLOAT tokens, and builds Float.
  /// </summary>
  [Serializable]
  internal sealed class FloatExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal FloatExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { double x1 = (double)parseState.GetInput(1); return (object)Tokens.expr.NewFloat(x1); }
    internal static readonly FloatExpression Instance = new FloatExpression();
  }
  /// <summary>
  /// Production 32 unboxes a bool, the payload type of BOOLEAN tokens, and builds Boolean.
  /// </summary>
  [Serializable]
  internal sealed class BooleanExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal BooleanExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { bool x1 = (bool)parseState.GetInput(1); return (object)Tokens.expr.NewBoolean(x1); }
    internal static readonly BooleanExpression Instance = new BooleanExpression();
  }
  /// <summary>
  /// Production 33 builds String from the string value at position 1, with no position recorded.
  /// </summary>
  [Serializable]
  internal sealed class StringExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal StringExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { string x1 = (string)parseState.GetInput(1); return (object)Tokens.expr.NewString(x1); }
    internal static readonly StringExpression Instance = new StringExpression();
  }
  /// <summary>
  /// Production 34: the enclosed expression sits at position 2. It is wrapped in a Paren node
  /// rather than returned bare, so the tree keeps the grouping.
  /// </summary>
  [Serializable]
  internal sealed class ParenExpression : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ParenExpression() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x2 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(2)); return (object)Tokens.expr.NewParen(x2); }
    internal static readonly ParenExpression Instance = new ParenExpression();
  }
  /// <summary>
  /// Production 35 reads no input and returns the shared empty list, so an empty ExprList is
  /// FSharpList.Empty rather than null.
  /// </summary>
  [Serializable]
  internal sealed class EmptyExprList : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal EmptyExprList() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { return (object)Microsoft.FSharp.Collections.FSharpList<Tokens.expr>.Empty; }
    internal static readonly EmptyExprList Instance = new EmptyExprList();
  }
  /// <summary>
  /// Production 36 wraps the expression at position 1 as a one-element list.
  /// </summary>
  [Serializable]
  internal sealed class SingleExprList : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal SingleExprList() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); return (object)Microsoft.FSharp.Collections.FSharpList<Tokens.expr>.Cons(x1,Microsoft.FSharp.Collections.FSharpList<Tokens.expr>.Empty); }
    internal static readonly SingleExprList Instance = new SingleExprList();
  }
  /// <summary>
  /// Production 37 prepends the expression at position 1 to the list already built at position 3,
  /// so lists grow from the right and keep source order. For three expressions a, b, c the
  /// innermost reduction yields [c], then [b; c], then [a; b; c].
  /// </summary>
  [Serializable]
  internal sealed class ConsExprList : FSharpFunc<FSharp.Text.Parsing.IParseState,object> {
    [DebuggerNonUserCode]
    internal ConsExprList() { }
    public override object Invoke(FSharp.Text.Parsing.IParseState parseState) { Tokens.expr x1 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Tokens.expr>(parseState.GetInput(1)); Microsoft.FSharp.Collections.FSharpList<Tokens.expr> x3 = Microsoft.FSharp.Core.LanguagePrimitives.IntrinsicFunctions.UnboxGeneric<Microsoft.FSharp.Collections.FSharpList<Tokens.expr>>(parseState.GetInput(3)); return (object)Microsoft.FSharp.Collections.FSharpList<Tokens.expr>.Cons(x1,x3); }
    internal static readonly ConsExprList Instance = new ConsExprList();
  }
  /// <summary>
  /// Adapts tagOfToken to the FSharpFunc shape that Tables&lt;token&gt; takes. It is stateless, so
  /// the single Instance is shared by every Tables built in tables().
  /// </summary>
  [Serializable]
  internal sealed class TagOfTokenFunction : FSharpFunc<token, int> {
    [DebuggerNonUserCode]
    internal TagOfTokenFunction() { }
    public override int Invoke(token t) { return tagOfToken(t); }
    internal static readonly TagOfTokenFunction Instance = new TagOfTokenFunction();
  }
  /// <summary>
  /// Adapts _fsyacc_dataOfToken the same way, supplying the boxed payloads that reductions read
  /// back through GetInput.
  /// </summary>
  [Serializable]
  internal sealed class TokenDataFunction : FSharpFunc<token, object> {
    [DebuggerNonUserCode]
    internal TokenDataFunction() { }
    public override object Invoke(token t) { return _fsyacc_dataOfToken(t); }
    internal static readonly TokenDataFunction Instance = new TokenDataFunction();
  }
  /// <summary>
  /// Error callback given to Tables&lt;token&gt;. It ignores the ParseErrorContext and returns
  /// null, the runtime value of F# unit, so it adds no reporting of its own.
  /// </summary>
  [Serializable]
  internal sealed class ParseErrorHandler : FSharpFunc<ParseErrorContext<token>, Unit> {
    [DebuggerNonUserCode]
    internal ParseErrorHandler() { }
    public override Unit Invoke(ParseErrorContext<token> ctxt) { return null; }
    internal static readonly ParseErrorHandler Instance = new ParseErrorHandler();
  }
}
