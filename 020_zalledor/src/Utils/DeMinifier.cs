/*
 * Rebuilds an object literal from minified script of one specific shape. After the text "var
 * _creator = function() { return " comes a nested structure in which "_(" opens an object, ")"
 * closes it, "[" and "]" delimit arrays, and each name and value is a short symbol. Each symbol is
 * defined in a "var k=v,...;" table found further on. DeMinify reads that table first, then walks
 * the structure with ProcessObject and ProcessArray calling each other recursively, replacing
 * every symbol with its table text. All readers share one index passed by ref, each moving it past
 * what it consumed. No error recovery is attempted: an unknown symbol throws KeyNotFoundException,
 * and running off the end throws IndexOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using StringBuilder = System.Text.StringBuilder;

namespace zalledor.Utils
{
    public static class DeMinifier
    {
        private const string START_TEXT = "var _creator = function() { return ";
        private const string TABLE_START_TEXT = "var ";


        public static string DeMinify(string minified)
        {
            // Both positions point just past their marker text: the structure starts right after
            // the return, and the table starts after the first "var " that follows.
            int minifiedStartIndex = minified.IndexOf(START_TEXT) + START_TEXT.Length;
            int tableStartIndex = minified.IndexOf(TABLE_START_TEXT, minifiedStartIndex, StringComparison.Ordinal) + TABLE_START_TEXT.Length;

            var symbolTable = ReadTable(minified, tableStartIndex);
            int currentIndex = minifiedStartIndex;
            // Consumes the top-level "_(", because ProcessObject expects to start just inside an
            // object.
            Token token = GetNextToken(minified, ref currentIndex);

            StringBuilder result = new StringBuilder();
            ProcessObject(minified, ref currentIndex, result, symbolTable);
            return result.ToString();
        }

        /// <summary>
        /// Each member is a name symbol, then one token read and discarded without checking its
        /// kind, then a value that is a nested object, an array or a symbol. A comma continues the
        /// loop and ")" ends it. For example, with the table a="x",b=1 the input _(a,b) yields
        /// {"x":1}.
        /// </summary>
        private static void ProcessObject(string minified, ref int currentIndex, StringBuilder output, Dictionary<string, string> symbolTable)
        {
            output.Append("{");
            var token = GetNextToken(minified, ref currentIndex);
            while (token.TokenType != TokenType.EndObj)
            {
                if (token.TokenType == TokenType.EndObj)
                    break;

                // symbol - attribute name
                output.Append(GetValue(symbolTable, token));
                output.Append(":");

                token = GetNextToken(minified, ref currentIndex); // colon

                // prepare for attribute value, nested objects and nested arrays both start with '_('
                Token startToken = GetNextToken(minified, ref currentIndex);
                if (startToken.TokenType == TokenType.StartObj)
                {
                    ProcessObject(minified, ref currentIndex, output, symbolTable);
                }
                else if (startToken.TokenType == TokenType.StartArray)
                {
                    ProcessArray(minified, ref currentIndex, output, symbolTable);
                }
                else // symbol
                {
                    output.Append(GetValue(symbolTable, startToken));
                }

                // now could be comma or end of object
                token = GetNextToken(minified, ref currentIndex);
                // After a comma the next name is read here, so the loop condition sees either that
                // name or the closing ")".
                if (token.TokenType == TokenType.Comma)
                {
                    output.Append(",");
                    token = GetNextToken(minified, ref currentIndex);
                }
            }

            output.Append("}");
        }

        private static string GetValue(Dictionary<string, string> symbolTable, Token token)
        {
            // Throws KeyNotFoundException for a symbol missing from the table, including the empty
            // symbol that ReadSymbol returns on a character it cannot read.
            string val = symbolTable[token.TokenData];
            return val;
        }

        /// <summary>
        /// Entered just after "[". Elements are objects, arrays or symbols with no name part,
        /// separated by commas up to "]".
        /// </summary>
        private static void ProcessArray(string minified, ref int currentIndex, StringBuilder output,
                                         Dictionary<string, string> symbolTable)
        {
            output.Append("[");
            var token = GetNextToken(minified, ref currentIndex);
            while (token.TokenType != TokenType.EndArray)
            {
                if (token.TokenType == TokenType.StartObj)
                {
                    ProcessObject(minified, ref currentIndex, output, symbolTable);
                }
                else if (token.TokenType == TokenType.StartArray)
                {
                    ProcessArray(minified, ref currentIndex, output, symbolTable);
                }
                else // symbol
                {
                    output.Append(GetValue(symbolTable, token));
                }

                // now could be comma or end of object
                token = GetNextToken(minified, ref currentIndex);
                if (token.TokenType == TokenType.Comma)
                {
                    token = GetNextToken(minified, ref currentIndex);
                    output.Append(",");
                }
            }
            output.Append("]");
        }

        private static Token GetNextToken(string minified, ref int currentIndex)
        {
            NukeWhitespace(minified, ref currentIndex);
            Token token; // our return value
            // An underscore counts as an object start only when "(" follows it directly. Anything
            // not matched here is read as a letters-and-digits symbol, which may be empty and then
            // leaves the index where it was.
            if (minified[currentIndex] == '_' && minified[currentIndex + 1] == '(')
            {
                token = new Token(TokenType.StartObj);
                currentIndex += 2;
            }
            else if (minified[currentIndex] == ',')
            {
                token = new Token(TokenType.Comma);
                ++currentIndex;
            }
            else if (minified[currentIndex] == ')')
            {
                token = new Token(TokenType.EndObj);
                ++currentIndex;
            }
            else if (minified[currentIndex] == '[')
            {
                token = new Token(TokenType.StartArray);
                ++currentIndex;
            }
            else if (minified[currentIndex] == ']')
            {
                token = new Token(TokenType.EndArray);
                ++currentIndex;
            }
            else
            {
                string symbol = ReadSymbol(minified, ref currentIndex);
                token = new Token(TokenType.Symbol, symbol);
            }

            return token;
        }

        private static void NukeWhitespace(string minified, ref int currentIndex)
        {
            // Throws IndexOutOfRangeException if only whitespace remains.
            while (Char.IsWhiteSpace(minified[currentIndex]))
                ++currentIndex;
        }

        /// <summary>
        /// Seeding "null" lets a bare null in the structure resolve without its own table entry.
        /// </summary>
        private static Dictionary<string, string> ReadTable(string minified, int tableStartIndex)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            result["null"] = "null"; // ugh, magic

            // minified closure output puts full symbols tables at beginning of output
            int currentIndex = tableStartIndex;
            // Each pass reads a name, skips one character taken to be "=", reads a value, then
            // consumes the separator. A ";" ends the table and any other character continues it. A
            // duplicate key, including "null", makes Add throw ArgumentException.
            while (true)
            {
                string key = ReadSymbol(minified, ref currentIndex);
                ++currentIndex; // nuke the '='
                string value = ReadValue(minified, ref currentIndex);

                // this is some minification magic. It turns out that in some cases, the minifier
                // puts a constructor for that object in the symbol table, so we need to clean
                // it up to produce valid object.
                if (value.StartsWith("new Date"))
                {
                    // Removes the text from the first "." up to, but not including, the next ")".
                    // For example, new Date(1.5) becomes new Date(1).
                    int trimStart = value.IndexOf(".");
                    if (trimStart >= 0)
                    {
                        int trimEnd = value.IndexOf(')', trimStart);
                        value = value.Remove(trimStart, trimEnd - trimStart);
                    }
                }
                result.Add(key, value);

                char nextChar = minified[currentIndex++];
                if (nextChar == ';')
                    break;
            }

            return result;
        }

        private static string ReadSymbol(string minified, ref int currentIndex)
        {
            StringBuilder sb = new StringBuilder();

            char currentChar = minified[currentIndex];

            while (Char.IsWhiteSpace(currentChar))
                currentChar = minified[++currentIndex];

            // Stops on the first character that is not a letter or digit without consuming it, so
            // "ab=1" yields "ab" and leaves the index on "=".
            while (Char.IsLetterOrDigit(currentChar))
            {
                sb.Append(currentChar);
                currentChar = minified[++currentIndex];
            }

            return sb.ToString();
        }

        private static string ReadValue(string minified, ref int currentIndex)
        {
            char currentChar = minified[currentIndex];

            while (Char.IsWhiteSpace(minified[currentIndex]))
                currentChar = minified[++currentIndex];

            int startIndex = currentIndex;

            // there can be strings in the value, we need to keep reading them as
            // a whole no matter what characters they have in them.
            if (currentChar == '"')
            {
                int nextQuote = currentIndex + 1;
                while (minified[nextQuote] != '"')
                {
                    if (minified[nextQuote] == '\\')
                        nextQuote++; // skip escaped chars

                    nextQuote++;
                }

                currentIndex = nextQuote + 1; // get close quote too
                return minified.Substring(startIndex, currentIndex - startIndex);
            }

            // read until comma or semicolon
            StringBuilder sb = new StringBuilder();
            // The comma or semicolon is left in place for ReadTable to consume as the separator.
            while (currentChar != ',' && currentChar != ';')
            {
                sb.Append(currentChar);
                currentChar = minified[++currentIndex];
            }

            return sb.ToString();
        }

        /// <summary>
        /// Pairs the token kind with the symbol text. Punctuation tokens carry null.
        /// </summary>
        [DebuggerDisplay("Type = {TokenType}, Data = {TokenData}")]
        private struct Token
        {
            public Token(TokenType type, string tokenData = null)
                : this()
            {
                TokenType = type;
                TokenData = tokenData;
            }

            public TokenType TokenType { get; set; }
            public string TokenData { get; set; }
        }

        private enum TokenType
        {
            StartObj,
            EndObj,
            StartArray,
            EndArray,
            Comma,
            Symbol
        }
    }
}
