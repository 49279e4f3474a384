/*
 * Turns characters from a LexBuffer into parser tokens, one token per call. The transition and
 * action tables come from LexerTables. token runs the table automaton from state 0, gets back the
 * index of the rule that matched, and maps that index to a Parser.token, reading the matched text
 * for literals and names. The parser calls token repeatedly through Evaluator's TokenFunction, and
 * each call resumes where the previous lexeme ended.
 */
using System;
using Microsoft.FSharp.Core;
using RTC = Microsoft.FSharp.Core.ExtraTopLevelOperators;
using PC = Microsoft.FSharp.Core.PrintfModule;
using Microsoft.FSharp.Collections;
using FSharp.Text.Lexing;
using Patterns;

public static class Lexer
{
  public static ushort[][] trans => LexerTables.trans;

  public static ushort[] actions => LexerTables.actions;

  public static UnicodeTables _fslex_tables => LexerTables._fslex_tables;

  public static T _fslex_dummy<T>()
  {
    while (true)
    {
    }
  }

  public static Parser.token token(LexBuffer<char> lexbuf)
  {
    while (true)
    {
      // The buffer is paired with the action index so each arm can read the lexeme through
      // vs.Item1.
      switch (lexbuf, _fslex_tables.Interpret(0, lexbuf))
      {
        // Actions 0 and 1 yield no token; the loop scans again from the current position, so the
        // caller never receives anything for them.
        case var vs when vs.Item2 == 0:
          continue;
        case var vs when vs.Item2 == 1:
          continue;
        case var vs when vs.Item2 == 2:
          // Invariant culture keeps number parsing independent of the machine's locale, so 1.5
          // reads the same everywhere. An integer too large for int throws here, and eval reports
          // that as an error STO.
          return Parser.token.NewINT(int.Parse(LexBuffer<object>.LexemeString(vs.Item1), (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));
        case var vs when vs.Item2 == 3:
          return Parser.token.NewFLOAT(double.Parse(LexBuffer<object>.LexemeString(vs.Item1), (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));
        case var vs when vs.Item2 == 4:
          // bool.Parse ignores case and throws on anything other than true or false.
          return Parser.token.NewBOOLEAN(bool.Parse(LexBuffer<object>.LexemeString(vs.Item1)));
        case var vs when vs.Item2 == 5:
          return Parser.token.NewSTRING(LexBuffer<object>.LexemeString(vs.Item1));
        case var vs when vs.Item2 == 6:
          return Parser.token.NewTARGET_ITEM(LexBuffer<object>.LexemeString(vs.Item1));
        case var vs when vs.Item2 == 7:
          return Parser.token.NewITEM(LexBuffer<object>.LexemeString(vs.Item1));
        case var vs when vs.Item2 == 8:
          return Parser.token.NewID(LexBuffer<object>.LexemeString(vs.Item1));
        case var vs when vs.Item2 == 9:
          return Parser.token.PLUS;
        case var vs when vs.Item2 == 10:
          return Parser.token.MINUS;
        case var vs when vs.Item2 == 11:
          return Parser.token.TIMES;
        case var vs when vs.Item2 == 12:
          return Parser.token.DIVIDE;
        case var vs when vs.Item2 == 13:
          return Parser.token.MODULO;
        case var vs when vs.Item2 == 14:
          return Parser.token.EQ;
        case var vs when vs.Item2 == 15:
          return Parser.token.NEQ;
        case var vs when vs.Item2 == 16:
          return Parser.token.LTE;
        case var vs when vs.Item2 == 17:
          return Parser.token.LT;
        case var vs when vs.Item2 == 18:
          return Parser.token.GTE;
        case var vs when vs.Item2 == 19:
          return Parser.token.GT;
        case var vs when vs.Item2 == 20:
          return Parser.token.AND;
        case var vs when vs.Item2 == 21:
          return Parser.token.OR;
        case var vs when vs.Item2 == 22:
          return Parser.token.NOT;
        case var vs when vs.Item2 == 23:
          return Parser.token.LPAREN;
        case var vs when vs.Item2 == 24:
          return Parser.token.RPAREN;
        case var vs when vs.Item2 == 25:
          return Parser.token.DOT;
        case var vs when vs.Item2 == 26:
          return Parser.token.COMMA;
        case var vs when vs.Item2 == 27:
          return Parser.token.EOF;
        // An action index outside 0 to 27 has no token and aborts the lex.
        default:
          throw new System.Exception("token");
      }
    }
  }
}
