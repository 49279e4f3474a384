// Part of the loopback index service standing in for an OpenSearch cluster (none can be had here):
// value helpers - comparing JSON values (numbers exactly, as long ticks exceed double precision),
// text of a value, and dates with OpenSearch date math on "now" ("now-30d").
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OpenSearch.Server;

public static class Json
{
    public static bool IsNumber(JsonNode node) => node is JsonValue v && v.GetValueKind() == JsonValueKind.Number;

    public static decimal Number(JsonNode node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? decimal.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture)
        : decimal.Parse(Text(node), NumberStyles.Float, CultureInfo.InvariantCulture);

    public static string Text(JsonNode node) => node switch
    {
        null => null,
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
        _ => node.ToJsonString()
    };

    /// <summary>Orders two values: numbers by value, booleans, then text; null equals only null.</summary>
    public static int Compare(JsonNode left, JsonNode right)
    {
        if (left == null || right == null)
        {
            return left == null && right == null ? 0 : left == null ? -1 : 1;
        }
        if (IsNumber(left) && IsNumber(right))
        {
            return Number(left).CompareTo(Number(right));
        }
        if (left is JsonValue lv && right is JsonValue rv && lv.TryGetValue<bool>(out var lb) && rv.TryGetValue<bool>(out var rb))
        {
            return lb.CompareTo(rb);
        }
        if (left is JsonValue && right is JsonValue)
        {
            return string.CompareOrdinal(Text(left), Text(right));
        }
        return JsonNode.DeepEquals(left, right) ? 0 : string.CompareOrdinal(left.ToJsonString(), right.ToJsonString());
    }

    public static bool TryDate(JsonNode node, out DateTimeOffset date)
    {
        date = default;
        if (node is JsonValue v && v.GetValueKind() == JsonValueKind.Number)
        {
            date = DateTimeOffset.FromUnixTimeMilliseconds((long)Number(node));
            return true;
        }
        return Text(node) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date);
    }

    private static readonly Regex MATH = new(@"([+-])(\d+)([yMwdhHms])");

    /// <summary>A range bound: a date, epoch milliseconds, or date math on "now".</summary>
    public static DateTimeOffset DateMath(JsonNode node, DateTimeOffset now)
    {
        var text = Text(node);
        if (!text.StartsWith("now", StringComparison.Ordinal))
        {
            return TryDate(node, out var date) ? date : throw new FormatException($"failed to parse date field [{text}]");
        }
        foreach (Match m in MATH.Matches(text[3..]))
        {
            var amount = int.Parse(m.Groups[2].Value) * (m.Groups[1].Value == "-" ? -1 : 1);
            now = m.Groups[3].Value switch
            {
                "y" => now.AddYears(amount),
                "M" => now.AddMonths(amount),
                "w" => now.AddDays(7 * amount),
                "d" => now.AddDays(amount),
                "h" or "H" => now.AddHours(amount),
                "m" => now.AddMinutes(amount),
                _ => now.AddSeconds(amount)
            };
        }
        return now;
    }

    public static JsonObject Error(string type, string reason, int status) =>
        new() { ["error"] = new JsonObject { ["type"] = type, ["reason"] = reason }, ["status"] = status };
}
