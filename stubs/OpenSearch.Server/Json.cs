// Part of the loopback index service standing in for an OpenSearch cluster (none can be had here):
// value helpers - comparing JSON values (numbers exactly, as long ticks exceed double precision),
// text of a value, and dates with OpenSearch date math ("now-30d", "2024-01-01||+1d/d").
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

    private static readonly Regex MATH = new(@"([+-])(\d+)([yMwdhHms])|/([yMwdhHms])");

    /// <summary>A range bound: a date, epoch milliseconds, or date math on "now" or on "date||".</summary>
    public static DateTimeOffset DateMath(JsonNode node, DateTimeOffset now)
    {
        var text = Text(node);
        string math;
        DateTimeOffset date;
        if (text.StartsWith("now", StringComparison.Ordinal))
        {
            date = now;
            math = text[3..];
        }
        else
        {
            var parts = text.Split("||", 2);
            if (!TryDate(parts.Length == 2 ? JsonValue.Create(parts[0]) : node, out date))
            {
                throw new FormatException($"failed to parse date field [{text}]");
            }
            math = parts.Length == 2 ? parts[1] : "";
        }
        foreach (Match m in MATH.Matches(math))
        {
            if (m.Groups[4].Success)
            {
                date = m.Groups[4].Value switch
                {
                    "y" => new DateTimeOffset(date.Year, 1, 1, 0, 0, 0, TimeSpan.Zero),
                    "M" => new DateTimeOffset(date.Year, date.Month, 1, 0, 0, 0, TimeSpan.Zero),
                    "d" => new DateTimeOffset(date.Date, TimeSpan.Zero),
                    "h" or "H" => new DateTimeOffset(date.Year, date.Month, date.Day, date.Hour, 0, 0, TimeSpan.Zero),
                    "m" => new DateTimeOffset(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, TimeSpan.Zero),
                    _ => new DateTimeOffset(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, TimeSpan.Zero)
                };
                continue;
            }
            var amount = int.Parse(m.Groups[2].Value) * (m.Groups[1].Value == "-" ? -1 : 1);
            date = m.Groups[3].Value switch
            {
                "y" => date.AddYears(amount),
                "M" => date.AddMonths(amount),
                "w" => date.AddDays(7 * amount),
                "d" => date.AddDays(amount),
                "h" or "H" => date.AddHours(amount),
                "m" => date.AddMinutes(amount),
                _ => date.AddSeconds(amount)
            };
        }
        return date;
    }

    public static JsonObject Error(string type, string reason, int status) =>
        new() { ["error"] = new JsonObject { ["type"] = type, ["reason"] = reason }, ["status"] = status };
}
