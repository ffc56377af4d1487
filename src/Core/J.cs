using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MelbeLix.Core;

/// <summary>Tolerant readers for the site's loosely typed JSON.</summary>
public static class J
{
    /// <summary>The string, or the text of a number or bool; "" for null, objects and arrays.</summary>
    public static string S(JsonNode? n)
    {
        if (n is not JsonValue v) return "";
        return v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.ToJsonString(),
            _ => "",
        };
    }

    public static double D(JsonNode? n) =>
        double.TryParse(S(n).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>An int from a number or a numeric string ("12", "8.4" gives 8); else 0.</summary>
    public static int I(JsonNode? n)
    {
        var s = S(n).Trim();
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Math.Abs(d) < int.MaxValue ? (int)d : 0;
    }

    public static bool B(JsonNode? n) => S(n) is "true" or "1";

    public static JsonArray L(JsonNode? n) => n as JsonArray ?? new JsonArray();

    public static JsonObject M(JsonNode? n) => n as JsonObject ?? new JsonObject();

    public static string StripTags(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Trim();
}
