// Stands in for the request-building basics of the OpenSearch.Client package, which is not served
// here: field names (from strings or property expressions), index lists, times, date math and the
// small value types of the query language. Requests are kept as trees of plain values and turned
// into the OpenSearch JSON body when the client sends them (Render), so fields are named by the
// settings' inferrer and values are written by the source serializer.
using System.Collections;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using OpenSearch.Net;

namespace OpenSearch.Client
{
    public class Field
    {
        public Field(string name, double? boost = null)
        {
            Name = name;
            Boost = boost;
        }

        public Field(Expression expression, double? boost = null)
        {
            Expression = expression;
            Boost = boost;
        }

        public string Name { get; }

        public Expression Expression { get; }

        public double? Boost { get; }

        public static implicit operator Field(string name) => name == null ? null : new Field(name);

        /// <summary>
        /// Only a chain of plain member accesses is named, each member through the inferrer, so a
        /// name set in a mapping attribute is not used and a method call such as Suffix leaves the
        /// chain unread (p =&gt; p.Name.Suffix("keyword") gives an empty name); the package's field
        /// resolver honours both.
        /// </summary>
        internal string Resolve(Func<string, string> inferrer)
        {
            if (Name != null)
            {
                return Name;
            }
            var body = Expression is LambdaExpression lambda ? lambda.Body : Expression;
            var parts = new List<string>();
            while (body is UnaryExpression unary)
            {
                body = unary.Operand;
            }
            while (body is MemberExpression member)
            {
                parts.Insert(0, inferrer(member.Member.Name));
                body = member.Expression;
            }
            return string.Join(".", parts);
        }
    }

    /// <summary>One or more index names or patterns.</summary>
    public class Indices
    {
        private Indices(IEnumerable<string> names)
        {
            Names = names.ToList();
        }

        public IReadOnlyList<string> Names { get; }

        public static Indices Index(string name) => new([name]);

        public static Indices Index(IEnumerable<string> names) => new(names);

        public static Indices Index(params string[] names) => new(names);

        public static implicit operator Indices(string name) => name == null ? null : Index(name);

        public override string ToString() => string.Join(",", Names.Select(Uri.EscapeDataString));
    }

    public class TaskId
    {
        public TaskId(string fullyQualifiedId)
        {
            FullyQualifiedId = fullyQualifiedId;
        }

        public string FullyQualifiedId { get; }

        public static implicit operator TaskId(string id) => id == null ? null : new TaskId(id);

        public override string ToString() => FullyQualifiedId;
    }

    /// <summary>A duration, written in milliseconds.</summary>
    public class Time
    {
        private readonly string _Value;

        private Time(string value)
        {
            _Value = value;
        }

        public static implicit operator Time(double milliseconds) => new($"{milliseconds}ms");

        public static implicit operator Time(string value) => value == null ? null : new Time(value);

        public override string ToString() => _Value;
    }

    /// <summary>A date bound: a fixed date, or date math such as "now-30d".</summary>
    public class DateMath
    {
        private readonly object _Value;

        private DateMath(object value)
        {
            _Value = value;
        }

        public static implicit operator DateMath(string expression) => expression == null ? null : new DateMath(expression);

        public static implicit operator DateMath(DateTime date) => new(date);

        internal object Value => _Value;
    }

    public class MinimumShouldMatch
    {
        private MinimumShouldMatch(object value)
        {
            Value = value;
        }

        internal object Value { get; }

        public static implicit operator MinimumShouldMatch(int count) => new(count);

        public static implicit operator MinimumShouldMatch(string value) => value == null ? null : new MinimumShouldMatch(value);
    }

    public class Fuzziness
    {
        private Fuzziness(object value)
        {
            Value = value;
        }

        internal object Value { get; }

        public static Fuzziness EditDistance(int distance) => new(distance);
    }

    public enum Result
    {
        Error,
        Created,
        Updated,
        Deleted,
        NotFound,
        NoOp
    }

    public enum Operator
    {
        Or,
        And
    }

    public enum TextQueryType
    {
        CrossFields,
        BoolPrefix
    }

    public enum NestedScoreMode
    {
        Average
    }

    public enum HighlighterOrder
    {
        Score
    }

    public enum SortSpecialField
    {
        Score
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public enum Conflicts
    {
        Abort,
        Proceed
    }

    public enum DynamicMapping
    {
        Strict
    }

    public interface IPromise<out TValue>
    {
    }

    public interface ISort
    {
    }

    /// <summary>A dictionary whose Add returns itself, for fluent parameter lists.</summary>
    public class FluentDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new FluentDictionary<TKey, TValue> Add(TKey key, TValue value)
        {
            this[key] = value;
            return this;
        }
    }

    /// <summary>A value written through the source serializer, nulls kept as JSON null.</summary>
    internal sealed class SourceValue
    {
        public SourceValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    /// <summary>An object whose single key is a field name.</summary>
    internal sealed class FieldKeyed
    {
        public FieldKeyed(Field field, object value)
        {
            Field = field;
            Value = value;
        }

        public Field Field { get; }

        public object Value { get; }
    }

    /// <summary>A descriptor whose state becomes part of a request body.</summary>
    public abstract class Descriptor
    {
        internal readonly Dictionary<string, object> Body = new();

        internal virtual object Tree => Body;
    }

    internal class RenderContext
    {
        public RenderContext(IConnectionSettingsValues settings)
        {
            Settings = settings;
        }

        public IConnectionSettingsValues Settings { get; }

        public string FieldName(Field field)
        {
            var name = field.Resolve(Settings.DefaultFieldNameInferrer);
            return field.Boost.HasValue ? $"{name}^{field.Boost.Value}" : name;
        }

        public JsonNode Serialize(object value)
        {
            if (value == null)
            {
                return null;
            }
            using var stream = new MemoryStream();
            Settings.SourceSerializer.Serialize(value, stream);
            stream.Position = 0;
            return JsonNode.Parse(stream);
        }

        /// <summary>Turns a request tree into JSON; null entries are left out.</summary>
        public JsonNode Render(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case JsonNode node:
                    return node.DeepClone();
                case FieldKeyedWith keyedWith:
                    return (JsonNode)keyedWith.Render(this);
                case Descriptor descriptor:
                    return Render(descriptor.Tree);
                case QueryContainer query:
                    return Render(query.Tree);
                case Field field:
                    return JsonValue.Create(FieldName(field));
                case SourceValue source:
                    return Serialize(source.Value);
                case FieldKeyed keyed:
                    return new JsonObject { [FieldName(keyed.Field)] = Render(keyed.Value) };
                case DateMath date:
                    return Render(date.Value);
                case string text:
                    return JsonValue.Create(text);
                case bool flag:
                    return JsonValue.Create(flag);
                case int or long:
                    return JsonValue.Create(Convert.ToInt64(value));
                case double or float or decimal:
                    return JsonValue.Create(Convert.ToDouble(value));
                // Enums go through the source serializer and come out as it writes them, a number
                // by default with Json.NET or the member name when a string enum converter is set;
                // the package writes its own wire names instead, such as desc for
                // SortOrder.Descending.
                case Enum or Guid or DateTime or DateTimeOffset:
                    return Serialize(value);
                case IDictionary dictionary:
                    var obj = new JsonObject();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        var rendered = Render(entry.Value);
                        if (rendered != null)
                        {
                            obj[entry.Key.ToString()!] = rendered;
                        }
                    }
                    return obj;
                case IEnumerable items:
                    var array = new JsonArray();
                    foreach (var item in items)
                    {
                        var rendered = Render(item);
                        if (rendered != null)
                        {
                            array.Add(rendered);
                        }
                    }
                    return array;
                default:
                    return Serialize(value);
            }
        }
    }
}
