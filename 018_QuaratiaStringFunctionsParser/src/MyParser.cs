using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// Builds the value of each node of a [[...]] expression for Evaluator.evalExpr. Operators on two
    /// constants are worked out at once; everything else becomes the JavaScript that computes it when
    /// the prototype runs, where variables and items are strings. A type, function or property that
    /// does not fit throws, and Evaluator.eval returns that as an ErrorSTO.
    /// </summary>
    public static class MyParser
    {
        private static readonly string[] _BinarySymbols = { "+", "-", "*", "/", "%", "==", "!=", "<", "<=", ">", ">=", "&&", "||" };

        /// <summary>
        /// Functions of a string value, by name.
        /// </summary>
        private static readonly Dictionary<string, Member> _Functions = new Dictionary<string, Member>
        {
            { "substring", new Member("substring", Type.STRING, 1, 2) },
            { "indexOf", new Member("indexOf", Type.INT32, 1, 1) },
            { "lastIndexOf", new Member("lastIndexOf", Type.INT32, 1, 1) },
            { "replace", new Member("replace", Type.STRING, 2, 2) },
            { "concat", new Member("concat", Type.STRING, 1, 1) },
            { "trim", new Member("trim", Type.STRING) },
        };

        private static readonly Dictionary<string, Member> _Properties = new Dictionary<string, Member>
        {
            { "length", new Member("length", Type.INT32) },
        };

        /// <summary>
        /// References to rename when Refactor runs, from the name as written (a variable, or
        /// Item.column and TargetItem.column) to its new text.
        /// </summary>
        public static readonly Dictionary<string, string> RefactorNames = new Dictionary<string, string>();

        /// <summary>
        /// The references met since the last clear that RefactorNames renames, with the offset where each ends.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> _RefactorerInstances = new List<KeyValuePair<string, int>>();

        public static STO Item(string name, int position, bool target)
        {
            return ID(name, position);
        }

        public static STO ID(string name, int position)
        {
            AddRefactorerInstance(name, position);
            return Expression(Type.STRING, name);
        }

        /// <summary>
        /// The text keeps its quotes, so it is already a JavaScript string.
        /// </summary>
        public static STO String(string text)
        {
            return Expression(Type.STRING, text);
        }

        /// <summary>
        /// Operations bracket their own JavaScript, so the grouping needs nothing more.
        /// </summary>
        public static STO Paren(STO sto)
        {
            return sto;
        }

        public static STO UnaryOperation(STO sto, UnaryOperator op)
        {
            if (op == UnaryOperator.NOT)
            {
                Check(sto.Type == Type.BOOLEAN, "!", sto);
                return sto is LiteralSTO literal ? new LiteralSTO(Type.BOOLEAN, !literal.Boolean) : Expression(Type.BOOLEAN, "(!" + sto.Value + ")");
            }
            var symbol = op == UnaryOperator.NEGATIVE ? "-" : "+";
            Check(IsNumberLike(sto.Type), symbol, sto);
            var type = sto.Type == Type.STRING ? Type.FLOAT : sto.Type;
            if (sto is LiteralSTO number)
            {
                return new LiteralSTO(type, op == UnaryOperator.NEGATIVE ? -number.Number : number.Number);
            }
            return Expression(type, "(" + symbol + sto.Value + ")");
        }

        /// <summary>
        /// + joins as soon as one side is a string; the other arithmetic and the comparisons take
        /// numbers or strings holding them; == and != also compare two booleans; &amp;&amp; and ||
        /// take booleans. The JavaScript is bracketed whole, as &amp;&amp; and || share one level here.
        /// </summary>
        public static STO BinaryOperation(STO left, STO right, BinaryOperator op)
        {
            var symbol = _BinarySymbols[(int)op];
            var numbers = IsNumberLike(left.Type) && IsNumberLike(right.Type);
            Type type;
            switch (op)
            {
                case BinaryOperator.ADDITION when left.Type == Type.STRING || right.Type == Type.STRING:
                    Check(left.Type != Type.ERROR && right.Type != Type.ERROR, symbol, left, right);
                    type = Type.STRING;
                    break;
                case BinaryOperator.ADDITION:
                case BinaryOperator.SUBTRACTION:
                case BinaryOperator.MULTIPLICATION:
                case BinaryOperator.DIVISION:
                case BinaryOperator.MODULUS:
                    Check(numbers, symbol, left, right);
                    type = left.Type == Type.INT32 && right.Type == Type.INT32 && op != BinaryOperator.DIVISION ? Type.INT32 : Type.FLOAT;
                    break;
                case BinaryOperator.EQUAL:
                case BinaryOperator.NOT_EQUAL:
                    Check(numbers || (left.Type == Type.BOOLEAN && right.Type == Type.BOOLEAN), symbol, left, right);
                    type = Type.BOOLEAN;
                    break;
                case BinaryOperator.AND:
                case BinaryOperator.OR:
                    Check(left.Type == Type.BOOLEAN && right.Type == Type.BOOLEAN, symbol, left, right);
                    type = Type.BOOLEAN;
                    break;
                default:
                    Check(numbers, symbol, left, right);
                    type = Type.BOOLEAN;
                    break;
            }
            if (left is LiteralSTO a && right is LiteralSTO b)
            {
                double x = a.Number, y = b.Number;
                return op switch
                {
                    BinaryOperator.ADDITION => new LiteralSTO(type, x + y),
                    BinaryOperator.SUBTRACTION => new LiteralSTO(type, x - y),
                    BinaryOperator.MULTIPLICATION => new LiteralSTO(type, x * y),
                    BinaryOperator.DIVISION => new LiteralSTO(type, x / y),
                    BinaryOperator.MODULUS => new LiteralSTO(type, x % y),
                    BinaryOperator.EQUAL => new LiteralSTO(type, a.Type == Type.BOOLEAN ? a.Boolean == b.Boolean : x == y),
                    BinaryOperator.NOT_EQUAL => new LiteralSTO(type, a.Type == Type.BOOLEAN ? a.Boolean != b.Boolean : x != y),
                    BinaryOperator.LESS_THAN => new LiteralSTO(type, x < y),
                    BinaryOperator.LESS_THAN_EQUAL => new LiteralSTO(type, x <= y),
                    BinaryOperator.GREATER_THAN => new LiteralSTO(type, x > y),
                    BinaryOperator.GREATER_THAN_EQUAL => new LiteralSTO(type, x >= y),
                    BinaryOperator.AND => new LiteralSTO(type, a.Boolean && b.Boolean),
                    _ => new LiteralSTO(type, a.Boolean || b.Boolean),
                };
            }
            return Expression(type, "(" + left.Value + " " + symbol + " " + right.Value + ")");
        }

        public static STO FuncCall(STO receiver, Member func, List<STO> args)
        {
            var fits = receiver.Type == Type.STRING && args.Count >= func.MinArgs && args.Count <= func.MaxArgs && args.All(a => IsNumberLike(a.Type));
            if (!fits)
            {
                throw new ArgumentException("Function " + func.Name + " does not take " + receiver.Type + "(" + string.Join(", ", args.Select(a => a.Type)) + ")");
            }
            return Expression(func.Result, receiver.Value + "." + func.Name + "(" + string.Join(", ", args.Select(a => a.Value)) + ")");
        }

        public static Member GetFunc(string name)
        {
            return _Functions.TryGetValue(name, out var func) ? func : throw new ArgumentException("Unknown function " + name);
        }

        public static STO PropCall(STO receiver, Member prop)
        {
            if (receiver.Type != Type.STRING)
            {
                throw new ArgumentException("Property " + prop.Name + " does not apply to " + receiver.Type);
            }
            return Expression(prop.Result, receiver.Value + "." + prop.Name);
        }

        public static Member GetProp(string name)
        {
            return _Properties.TryGetValue(name, out var prop) ? prop : throw new ArgumentException("Unknown property " + name);
        }

        public static void ClearRefactorerInstances()
        {
            _RefactorerInstances.Clear();
        }

        /// <summary>
        /// Renames, in the text last evaluated, each reference met since the last clear, working
        /// from the end so the earlier offsets still hold.
        /// </summary>
        public static string Refactor(string text)
        {
            foreach (var instance in _RefactorerInstances.OrderByDescending(i => i.Value))
            {
                var start = instance.Value - instance.Key.Length;
                text = text.Substring(0, start) + RefactorNames[instance.Key] + text.Substring(instance.Value);
            }
            return text;
        }

        private static void AddRefactorerInstance(string name, int end)
        {
            if (RefactorNames.ContainsKey(name))
            {
                _RefactorerInstances.Add(new KeyValuePair<string, int>(name, end));
            }
        }

        private static bool IsNumberLike(Type type)
        {
            return type == Type.INT32 || type == Type.FLOAT || type == Type.STRING;
        }

        private static void Check(bool fits, string symbol, params STO[] operands)
        {
            if (!fits)
            {
                throw new ArgumentException("Operator " + symbol + " does not apply to " + string.Join(" and ", operands.Select(o => o.Type)));
            }
        }

        private static STO Expression(Type type, string code)
        {
            return new ExprSTO(code, type, code);
        }
    }
}
