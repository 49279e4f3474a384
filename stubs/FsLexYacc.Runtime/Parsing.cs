// Stand-in for the parsing half of FsLexYacc.Runtime (FSharp.Text.Parsing), which is not served here.
// It holds the members 006_Patterns calls: an LR parser that runs over the tables it is given (see
// Patterns/ParserTables.cs for their layout), the parse state the reductions read, and Accept.
using System;
using System.Collections.Generic;
using FSharp.Text.Lexing;
using Microsoft.FSharp.Core;

namespace FSharp.Text.Parsing
{
    /// <summary>
    /// What a reduction sees: its right-hand symbols, numbered from 1.
    /// </summary>
    public interface IParseState
    {
        object GetInput(int index);

        Position InputEndPosition(int index);
    }

    /// <summary>
    /// Thrown by the reduction of the start production with the finished value.
    /// </summary>
    public class Accept : Exception
    {
        public Accept(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    /// <summary>
    /// Handed to the parse error function before the parse fails.
    /// </summary>
    public class ParseErrorContext<T>
    {
        internal ParseErrorContext(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// An action is 0 for error, 0x4000 | state for shift and 0x8000 | production for reduce. An
    /// action row is [count, default, (terminal, action) * count], a goto row (one per nonterminal)
    /// [count, (state, target) * count]; an immediate action is taken without reading a token, 65535 meaning none. There is no error
    /// recovery: after the error function the parse fails.
    /// </summary>
    public class Tables<T>
    {
        private const int Shift = 0x4000, Reduce = 0x8000, KindMask = 0xC000;
        private readonly FSharpFunc<IParseState, object>[] _Reductions;
        private readonly int _EndOfInputTag;
        private readonly FSharpFunc<T, int> _TagOfToken;
        private readonly FSharpFunc<T, object> _DataOfToken;
        private readonly ushort[] _ActionTableElements, _ActionTableRowOffsets, _ReductionSymbolCounts, _ImmediateActions;
        private readonly ushort[] _Gotos, _SparseGotoTableRowOffsets;
        private readonly ushort[] _ProductionToNonTerminalTable;
        private readonly FSharpFunc<ParseErrorContext<T>, Unit> _ParseError;

        public Tables(FSharpFunc<IParseState, object>[] reductions, int endOfInputTag, FSharpFunc<T, int> tagOfToken, FSharpFunc<T, object> dataOfToken,
            ushort[] actionTableElements, ushort[] actionTableRowOffsets, ushort[] reductionSymbolCounts, ushort[] immediateActions,
            ushort[] gotos, ushort[] sparseGotoTableRowOffsets, ushort[] stateToProdIdxsTableElements, ushort[] stateToProdIdxsTableRowOffsets,
            ushort[] productionToNonTerminalTable, FSharpFunc<ParseErrorContext<T>, Unit> parseError, int numTerminals, int tagOfErrorTerminal)
        {
            _Reductions = reductions;
            _EndOfInputTag = endOfInputTag;
            _TagOfToken = tagOfToken;
            _DataOfToken = dataOfToken;
            _ActionTableElements = actionTableElements;
            _ActionTableRowOffsets = actionTableRowOffsets;
            _ReductionSymbolCounts = reductionSymbolCounts;
            _ImmediateActions = immediateActions;
            _Gotos = gotos;
            _SparseGotoTableRowOffsets = sparseGotoTableRowOffsets;
            _ProductionToNonTerminalTable = productionToNonTerminalTable;
            _ParseError = parseError;
        }

        /// <summary>
        /// Parses from the given state, pulling tokens from the lexer; a token matched at the end of
        /// the input counts as end of input. Returns the value the accepting reduction carries.
        /// </summary>
        public object Interpret<TChar>(FSharpFunc<LexBuffer<TChar>, T> lexer, LexBuffer<TChar> lexbuf, int startState)
        {
            var states = new List<int> { startState };
            var parseState = new ParseState();
            T token = default;
            int tag = 0;
            bool haveToken = false;
            while (true)
            {
                int state = states[states.Count - 1];
                int action = _ImmediateActions[state];
                if (action == 0xFFFF)
                {
                    if (!haveToken)
                    {
                        token = lexer.Invoke(lexbuf);
                        tag = lexbuf.IsPastEndOfStream ? _EndOfInputTag : _TagOfToken.Invoke(token);
                        haveToken = true;
                    }
                    action = Row(_ActionTableElements, _ActionTableRowOffsets[state], tag, true);
                }
                switch (action & KindMask)
                {
                    case Shift:
                        states.Add(action & ~KindMask);
                        parseState.Push(_DataOfToken.Invoke(token), lexbuf.EndPos);
                        haveToken = false;
                        break;
                    case Reduce:
                        int prod = action & ~KindMask, count = _ReductionSymbolCounts[prod];
                        parseState.Window = count;
                        object value;
                        try
                        {
                            value = _Reductions[prod].Invoke(parseState);
                        }
                        catch (Accept accept)
                        {
                            return accept.Value;
                        }
                        var end = parseState.Pop(count, lexbuf.StartPos);
                        states.RemoveRange(states.Count - count, count);
                        states.Add(Row(_Gotos, _SparseGotoTableRowOffsets[_ProductionToNonTerminalTable[prod]], states[states.Count - 1], false));
                        parseState.Push(value, end);
                        break;
                    default:
                        var context = new ParseErrorContext<T>("syntax error at position " + lexbuf.StartPos.pos_cnum);
                        _ParseError.Invoke(context);
                        throw new Exception(context.Message);
                }
            }
        }

        /// <summary>
        /// Finds key in the row at offset: [count, (default,) (key, value) * count].
        /// </summary>
        private static int Row(ushort[] elements, int offset, int key, bool hasDefault)
        {
            int count = elements[offset], first = offset + (hasDefault ? 2 : 1);
            for (var i = 0; i < count; i++)
            {
                if (elements[first + 2 * i] == key)
                {
                    return elements[first + 2 * i + 1];
                }
            }
            if (!hasDefault)
            {
                throw new InvalidOperationException("no goto from state " + key);
            }
            return elements[offset + 1];
        }

        /// <summary>
        /// The values and end positions of the symbols on the stack; the last Window of them are the
        /// inputs of the reduction being run.
        /// </summary>
        private sealed class ParseState : IParseState
        {
            private readonly List<object> _Values = new List<object>();
            private readonly List<Position> _Ends = new List<Position>();

            internal int Window;

            public object GetInput(int index) => _Values[_Values.Count - Window + index - 1];

            public Position InputEndPosition(int index) => _Ends[_Ends.Count - Window + index - 1];

            internal void Push(object value, Position end)
            {
                _Values.Add(value);
                _Ends.Add(end);
            }

            /// <summary>
            /// Removes count symbols and returns where the last of them ended; an empty production
            /// ends where the next token starts.
            /// </summary>
            internal Position Pop(int count, Position empty)
            {
                var end = count > 0 ? _Ends[_Ends.Count - 1] : empty;
                _Values.RemoveRange(_Values.Count - count, count);
                _Ends.RemoveRange(_Ends.Count - count, count);
                return end;
            }
        }
    }
}
