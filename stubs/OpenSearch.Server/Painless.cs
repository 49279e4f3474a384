// Part of the loopback index service standing in for an OpenSearch cluster (none can be had here):
// a small interpreter for the part of the Painless script language that update scripts use -
// if/else, return, assignment, comparisons, &&, casts, member access on ctx and params, and the map
// method putAll.
using System.Globalization;
using System.Text.Json.Nodes;

namespace OpenSearch.Server;

public static class Painless
{
    /// <summary>Runs the script with ctx and params bound; ctx.op and ctx._source are changed in place.</summary>
    public static void Run(string source, JsonObject ctx, JsonObject parameters)
    {
        var parser = new Parser(Tokenize(source));
        var statements = parser.Block(untilBrace: false);
        var env = new Dictionary<string, JsonNode> { ["ctx"] = ctx, ["params"] = parameters ?? new JsonObject() };
        foreach (var statement in statements)
        {
            if (statement(env))
            {
                break;
            }
        }
    }

    private static List<string> Tokenize(string source)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < source.Length)
        {
            var c = source[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                while (i < source.Length && source[i] != '\n') i++;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_')) i++;
                tokens.Add(source[start..i]);
            }
            else if (char.IsDigit(c))
            {
                var start = i;
                while (i < source.Length && (char.IsDigit(source[i]) || source[i] == '.')) i++;
                tokens.Add(source[start..i]);
                if (i < source.Length && "lLdDfF".Contains(source[i])) i++;
            }
            else if (c == '\'' || c == '"')
            {
                var start = ++i;
                while (i < source.Length && source[i] != c) i += source[i] == '\\' ? 2 : 1;
                tokens.Add("\"" + source[start..i].Replace("\\'", "'").Replace("\\\"", "\""));
                i++;
            }
            else
            {
                var two = i + 1 < source.Length ? source.Substring(i, 2) : null;
                // Painless also has ||, !, arithmetic and compound assignment; these come out as
                // single-character tokens that the parser here does not treat as operators.
                if (two is "==" or "!=" or "<=" or ">=" or "&&")
                {
                    tokens.Add(two);
                    i += 2;
                }
                else
                {
                    tokens.Add(c.ToString());
                    i++;
                }
            }
        }
        return tokens;
    }

    private delegate bool Statement(Dictionary<string, JsonNode> env);

    private abstract record Node;
    private record Const(JsonNode Value) : Node;
    private record Var(string Name) : Node;
    private record Member(Node Target, string Name) : Node;
    private record Call(Node Target, string Name, List<Node> Args) : Node;
    private record Binary(string Op, Node Left, Node Right) : Node;

    private class Parser
    {
        private readonly List<string> _Tokens;
        private int _Pos;

        public Parser(List<string> tokens)
        {
            _Tokens = tokens;
        }

        private string Peek(int ahead = 0) => _Pos + ahead < _Tokens.Count ? _Tokens[_Pos + ahead] : null;

        private string Next() => _Tokens[_Pos++];

        private void Expect(string token)
        {
            if (Peek() != token)
            {
                throw new FormatException($"Script: expected '{token}' but found '{Peek() ?? "end"}'");
            }
            _Pos++;
        }

        public List<Statement> Block(bool untilBrace)
        {
            var statements = new List<Statement>();
            while (Peek() != null && !(untilBrace && Peek() == "}"))
            {
                statements.Add(Statement());
            }
            if (untilBrace)
            {
                Expect("}");
            }
            return statements;
        }

        private Statement Body()
        {
            if (Peek() == "{")
            {
                Next();
                var block = Block(untilBrace: true);
                return env => block.Any(s => s(env));
            }
            return Statement();
        }

        private Statement Statement()
        {
            if (Peek() == ";")
            {
                Next();
                return _ => false;
            }
            if (Peek() == "{")
            {
                return Body();
            }
            if (Peek() == "if")
            {
                Next();
                Expect("(");
                var condition = Expression();
                Expect(")");
                var then = Body();
                Statement otherwise = null;
                if (Peek() == "else")
                {
                    Next();
                    otherwise = Body();
                }
                // Real Painless fails on a condition that is not a boolean; here any other value,
                // null included, counts as false and takes the else branch.
                return env => Truthy(Eval(condition, env)) ? then(env) : otherwise?.Invoke(env) ?? false;
            }
            if (Peek() == "return")
            {
                Next();
                if (Peek() != ";")
                {
                    Expression();
                }
                Expect(";");
                return _ => true;
            }
            var target = Expression();
            if (Peek() == "=")
            {
                Next();
                var value = Expression();
                Expect(";");
                return env =>
                {
                    Assign(target, Eval(value, env), env);
                    return false;
                };
            }
            Expect(";");
            return env =>
            {
                Eval(target, env);
                return false;
            };
        }

        private Node Expression() => And();

        private Node And()
        {
            var left = Comparison();
            while (Peek() == "&&")
            {
                Next();
                left = new Binary("&&", left, Comparison());
            }
            return left;
        }

        private Node Comparison()
        {
            var left = UnaryExpression();
            if (Peek() is "==" or "!=" or "<" or "<=" or ">" or ">=")
            {
                var op = Next();
                return new Binary(op, left, UnaryExpression());
            }
            return left;
        }

        private Node UnaryExpression()
        {
            // (Map)params: a cast to a type name leaves the value as it is
            if (Peek() == "(" && Peek(1) is { } type && char.IsUpper(type[0]) && Peek(2) == ")")
            {
                _Pos += 3;
                return UnaryExpression();
            }
            return Postfix();
        }

        private Node Postfix()
        {
            var node = Primary();
            while (true)
            {
                if (Peek() == ".")
                {
                    Next();
                    var name = Next();
                    if (Peek() == "(")
                    {
                        Next();
                        var args = new List<Node>();
                        while (Peek() != ")")
                        {
                            args.Add(Expression());
                            if (Peek() == ",") Next();
                        }
                        Next();
                        node = new Call(node, name, args);
                    }
                    else
                    {
                        node = new Member(node, name);
                    }
                }
                else
                {
                    return node;
                }
            }
        }

        private Node Primary()
        {
            var token = Next();
            if (token == "(")
            {
                var inner = Expression();
                Expect(")");
                return inner;
            }
            if (token.StartsWith('"'))
            {
                return new Const(JsonValue.Create(token[1..]));
            }
            if (char.IsDigit(token[0]))
            {
                return new Const(JsonValue.Create(decimal.Parse(token, CultureInfo.InvariantCulture)));
            }
            return token switch
            {
                "null" => new Const(null),
                "true" => new Const(JsonValue.Create(true)),
                "false" => new Const(JsonValue.Create(false)),
                _ => new Var(token)
            };
        }
    }

    private static bool Truthy(JsonNode value) => value is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static JsonNode Eval(Node node, Dictionary<string, JsonNode> env)
    {
        switch (node)
        {
            case Const c:
                return c.Value?.DeepClone();
            case Var v:
                return env.TryGetValue(v.Name, out var value) ? value : throw new InvalidOperationException($"Script: unknown variable '{v.Name}'");
            case Member m:
                // Reading a member of null or of a non-map gives null here, where Painless throws
                // a null pointer exception, so ctx._source.a.b with no a is simply null.
                return Eval(m.Target, env) is JsonObject obj ? obj[m.Name] : null;
            case Binary b when b.Op == "&&":
                return JsonValue.Create(Truthy(Eval(b.Left, env)) && Truthy(Eval(b.Right, env)));
            case Binary b:
                var left = Eval(b.Left, env);
                var right = Eval(b.Right, env);
                if (b.Op is "==" or "!=")
                {
                    var equal = Json.Compare(left, right) == 0;
                    return JsonValue.Create(b.Op == "==" ? equal : !equal);
                }
                if (left == null || right == null)
                {
                    throw new InvalidOperationException("Script: cannot compare a null value");
                }
                var order = Json.Compare(left, right);
                return JsonValue.Create(b.Op switch { "<" => order < 0, "<=" => order <= 0, ">" => order > 0, _ => order >= 0 });
            case Call call:
                return Invoke(call, env);
        }
        throw new InvalidOperationException("Script: unsupported expression");
    }

    private static JsonNode Invoke(Call call, Dictionary<string, JsonNode> env)
    {
        if (Eval(call.Target, env) is not JsonObject target)
        {
            throw new InvalidOperationException($"Script: cannot call {call.Name} on a null or non-map value");
        }
        var args = call.Args.Select(a => Eval(a, env)).ToList();
        // Of the map methods only putAll is carried out; others that Painless offers, such as
        // containsKey or remove, fail here as unsupported.
        if (call.Name != "putAll" || args.Count != 1 || args[0] is not JsonObject map)
        {
            throw new InvalidOperationException($"Script: unsupported method {call.Name}");
        }
        foreach (var pair in map.ToList())
        {
            target[pair.Key] = pair.Value?.DeepClone();
        }
        return null;
    }

    private static void Assign(Node target, JsonNode value, Dictionary<string, JsonNode> env)
    {
        // Painless also allows local variables such as def x = 1; here only a member of ctx,
        // params or a map reached from them can be assigned.
        if (target is not Member m || Eval(m.Target, env) is not JsonObject obj)
        {
            throw new InvalidOperationException("Script: unsupported assignment");
        }
        obj[m.Name] = value?.DeepClone();
    }
}
