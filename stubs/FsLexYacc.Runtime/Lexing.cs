// Stand-in for the lexing half of FsLexYacc.Runtime (FSharp.Text.Lexing), which is not served here.
// It holds the members 006_Patterns calls: a buffer over a string, its lexeme, positions, and a
// table-driven longest-match lexer over the tables that 006 ships (see Patterns/LexerTables.cs).
using System;
using System.Collections;

namespace FSharp.Text.Lexing
{
    /// <summary>
    /// A place in the input; pos_cnum is the character offset from its start.
    /// </summary>
    [Serializable]
    public readonly struct Position : IStructuralEquatable, IStructuralComparable, IComparable
    {
        public Position(int cnum)
        {
            pos_cnum = cnum;
        }

        public int pos_cnum { get; }

        public int CompareTo(object obj, IComparer comp) => CompareTo(obj);

        public int CompareTo(object obj) => obj is Position other ? pos_cnum.CompareTo(other.pos_cnum) : 1;

        public bool Equals(object obj, IEqualityComparer comp) => Equals(obj);

        public override bool Equals(object obj) => obj is Position other && other.pos_cnum == pos_cnum;

        public int GetHashCode(IEqualityComparer comp) => pos_cnum;

        public override int GetHashCode() => pos_cnum;
    }

    /// <summary>
    /// Input for the lexer. Each match sets the lexeme and its start and end positions; the next
    /// match starts where the last one ended.
    /// </summary>
    public class LexBuffer<T>
    {
        internal readonly T[] Buffer;
        internal int LexemeStart;
        internal int LexemeEnd;

        internal LexBuffer(T[] buffer)
        {
            Buffer = buffer;
        }

        internal Position StartPos => new Position(LexemeStart);

        internal Position EndPos => new Position(LexemeEnd);

        /// <summary>
        /// Set once a rule has matched the end of the input.
        /// </summary>
        internal bool IsPastEndOfStream { get; set; }

        public static LexBuffer<char> FromString(string s) => new LexBuffer<char>(s.ToCharArray());

        public static string LexemeString(LexBuffer<char> lexbuf) => new string(lexbuf.Buffer, lexbuf.LexemeStart, lexbuf.LexemeEnd - lexbuf.LexemeStart);
    }

    /// <summary>
    /// A DFA over chars. A row of trans is [target on end of input, (first char, last char, target) * n]
    /// and actions gives the action a state accepts; 65535 stands for none in both.
    /// </summary>
    public sealed class UnicodeTables
    {
        private const ushort None = 0xFFFF;
        private readonly ushort[][] _Trans;
        private readonly ushort[] _Actions;

        private UnicodeTables(ushort[][] trans, ushort[] actions)
        {
            _Trans = trans;
            _Actions = actions;
        }

        public static UnicodeTables Create(ushort[][] trans, ushort[] actions) => new UnicodeTables(trans, actions);

        /// <summary>
        /// Runs the DFA from the given state at the end of the last lexeme and returns the action of
        /// the longest match; at equal length the tables already hold the lower action.
        /// </summary>
        public int Interpret(int initialState, LexBuffer<char> lexbuf)
        {
            var buffer = lexbuf.Buffer;
            int start = lexbuf.LexemeEnd, pos = start, end = start, action = None, state = initialState;
            bool atEnd = false, pastEnd = false;
            while (true)
            {
                if (_Actions[state] != None)
                {
                    action = _Actions[state];
                    end = pos;
                    pastEnd = atEnd;
                }
                if (atEnd)
                {
                    break;
                }
                var row = _Trans[state];
                int next = None;
                if (pos == buffer.Length)
                {
                    next = row[0];
                    atEnd = true;
                }
                else
                {
                    var c = buffer[pos++];
                    for (var i = 1; i < row.Length; i += 3)
                    {
                        if (c >= row[i] && c <= row[i + 1])
                        {
                            next = row[i + 2];
                            break;
                        }
                    }
                }
                if (next == None)
                {
                    break;
                }
                state = next;
            }
            if (action == None)
            {
                throw new Exception("unrecognized input at position " + start);
            }
            lexbuf.LexemeStart = start;
            lexbuf.LexemeEnd = end;
            lexbuf.IsPastEndOfStream = pastEnd;
            return action;
        }
    }
}
