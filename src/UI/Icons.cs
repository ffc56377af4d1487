/*
 * Supplies vector icons as path-data strings looked up by name. Each name maps to one or more
 * strings, and a string starting with "!" marks a filled shape. Some entries are written by hand
 * and others are built by the Circle and Rect helpers, which run once while the static map is
 * initialized. Get looks up a name and falls back to a default icon.
 */
using System.Collections.Generic;

namespace MelbeLix.UI;

/// <summary>
/// آیکون‌های خطی به‌سبک آیکن‌های Fluent/Segoe (حکم Path) — بدون نیاز به فونت.
/// هر مقدار یک یا چند مسیر SVG است؛ مسیر با پیشوند "!" پر می‌شود.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Keys use the default case-sensitive comparer. This indexer-style initializer overwrites a
    /// repeated key instead of throwing. Some pairs share one shape and differ only by the "!"
    /// prefix: "bookmark" is the outline and "bookmarkf" is the filled version. Pairs such as
    /// "chev" and "chevl" are mirrored by hand.
    /// </summary>
    private static readonly Dictionary<string, string[]> Map = new()
    {
        ["home"] = new[] { "M4 11l8-7 8 7v9H4z", "M10 20v-6h4v6" },
        ["search"] = new[] { Circle(11,11,6), "M20 20l-4.5-4.5" },
        ["grid"] = new[] { Rect(4,4,7,7,1.5), Rect(13,4,7,7,1.5), Rect(4,13,7,7,1.5), Rect(13,13,7,7,1.5) },
        ["cal"] = new[] { Rect(4,5,16,15,2), "M4 10h16M9 3v4M15 3v4" },
        ["bookmark"] = new[] { "M7 4h10v16l-5-4-5 4z" },
        ["bookmarkf"] = new[] { "!M7 4h10v16l-5-4-5 4z" },
        ["down"] = new[] { "M12 4v11M7 10l5 5 5-5M5 20h14" },
        ["gear"] = new[] { Circle(12,12,3), "M12 3v3M12 18v3M3 12h3M18 12h3M5.6 5.6l2.1 2.1M16.3 16.3l2.1 2.1M5.6 18.4l2.1-2.1M16.3 7.7l2.1-2.1" },
        ["bell"] = new[] { "M6 16V11a6 6 0 0 1 12 0v5l2 2H4z", "M10 20h4" },
        ["play"] = new[] { "!M8 5v14l11-7z" },
        ["pause"] = new[] { "M8 5v14M16 5v14" },
        ["plus"] = new[] { "M12 5v14M5 12h14" },
        ["info"] = new[] { Circle(12,12,9), "M12 11v5M12 8h.01" },
        ["chev"] = new[] { "M15 6l-6 6 6 6" },
        ["chevl"] = new[] { "M9 6l6 6-6 6" },
        ["chevd"] = new[] { "M6 9l6 6 6-6" },
        ["chevu"] = new[] { "M6 15l6-6 6 6" },
        ["back"] = new[] { "M14 6l6 6-6 6M20 12H4" },
        ["x"] = new[] { "M6 6l12 12M18 6L6 18" },
        ["min"] = new[] { "M5 12h14" },
        ["max"] = new[] { Rect(6,6,12,12,1.5) },
        ["folder"] = new[] { "M4 6h6l2 2h8v10H4z" },
        ["cc"] = new[] { Rect(3,6,18,12,2), "M10 10.5a2 2 0 1 0 0 3M17 10.5a2 2 0 1 0 0 3" },
        ["mic"] = new[] { Rect(9,3,6,11,3), "M5 11a7 7 0 0 0 14 0M12 18v3" },
        ["vol"] = new[] { "M4 10v4h4l5 4V6L8 10z", "M16 9a4 4 0 0 1 0 6" },
        ["mute"] = new[] { "M4 10v4h4l5 4V6L8 10z", "M17 10l4 4M21 10l-4 4" },
        ["full"] = new[] { "M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5" },
        ["unfull"] = new[] { "M9 4v5H4M15 4v5h5M9 20v-5H4M15 20v-5h5" },
        ["r10"] = new[] { "M4 12a8 8 0 1 0 2.3-5.7L4 8.5", "M4 4v4.5h4.5" },
        ["f10"] = new[] { "M20 12a8 8 0 1 1-2.3-5.7L20 8.5", "M20 4v4.5h-4.5" },
        ["thumb"] = new[] { "M7 11v9H4v-9zM7 11l4-7a2 2 0 0 1 2 2v4h6a2 2 0 0 1 2 2.3l-1.2 6A2 2 0 0 1 17.8 20H7" },
        ["thumbd"] = new[] { "M17 13V4h3v9zM17 13l-4 7a2 2 0 0 1-2-2v-4H5a2 2 0 0 1-2-2.3l1.2-6A2 2 0 0 1 6.2 4H17" },
        ["palette"] = new[] { Circle(12,12,9), Circle(8,10,1.2), Circle(12,7.5,1.2), Circle(16,10,1.2) },
        ["user"] = new[] { Circle(12,8,4), "M4 21a8 8 0 0 1 16 0" },
        ["refresh"] = new[] { "M20 11a8 8 0 1 0-2.3 5.7", "M20 4v7h-7" },
        ["layers"] = new[] { "M12 3l9 5-9 5-9-5z", "M3 13l9 5 9-5" },
        ["chart"] = new[] { "M4 19h16M7 15l4-4 3 3 5-6" },
        ["logout"] = new[] { "M10 17l-5-5 5-5M5 12h11M14 4h5v16h-5" },
        ["copy"] = new[] { Rect(9,9,12,12,2), "M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1" },
        ["link"] = new[] { "M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7L12 6.3", "M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1-1" },
        ["ok"] = new[] { "M5 12l5 5 9-10" },
        ["star"] = new[] { "!M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1L3.2 9.5l6.1-.9z" },
        ["fire"] = new[] { "M12 3c1 4 5 5 5 10a5 5 0 0 1-10 0c0-2 1-3 2-4 0 2 1 3 2 3 0-3-1-6 1-9z" },
        ["trailer"] = new[] { Rect(3,5,18,14,2), "!M10 9v6l5-3z" },
        ["list"] = new[] { "M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01" },
        ["pip"] = new[] { Rect(3,5,18,14,2), "!M13 11h6v6h-6z" },
        ["trophy"] = new[] { "M8 4h8v5a4 4 0 0 1-8 0z", "M8 6H5a3 3 0 0 0 3 4M16 6h3a3 3 0 0 1-3 4M12 13v4M8 20h8" },
        ["film"] = new[] { Rect(3,4,18,16,2), "M7 4v16M17 4v16M3 9h4M3 15h4M17 9h4M17 15h4" },
        ["tv"] = new[] { Rect(3,5,18,12,2), "M8 21h8M12 17v4" },
        ["users"] = new[] { Circle(9,8,3.5), "M3 20a6 6 0 0 1 12 0", "M16 4.5a3.5 3.5 0 0 1 0 7M18 14a6 6 0 0 1 3 6" },
        ["chat"] = new[] { "M4 5h16v11H9l-5 4z" },
        ["eye"] = new[] { "M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12z", Circle(12,12,3) },
        ["speed"] = new[] { "M12 13l4-4", "M4 18a8 8 0 1 1 16 0" },
        ["wallet"] = new[] { Rect(3,6,18,13,2), "M16 12h2M3 9h18" },
        ["crown"] = new[] { "M3 8l4 4 5-7 5 7 4-4-2 11H5z" },
        ["ticket"] = new[] { "M4 7h16v3a2 2 0 0 0 0 4v3H4v-3a2 2 0 0 0 0-4z" },
        ["key"] = new[] { Circle(8,15,4), "M11 12l9-9M17 6l3 3" },
        ["globe"] = new[] { Circle(12,12,9), "M3 12h18M12 3a14 14 0 0 1 0 18M12 3a14 14 0 0 0 0 18" },
        ["trash"] = new[] { "M4 7h16M9 7V4h6v3M6 7l1 13h10l1-13" },
        ["edit"] = new[] { "M4 20h4L19 9l-4-4L4 16z" },
        ["lock"] = new[] { Rect(5,11,14,9,2), "M8 11V8a4 4 0 0 1 8 0v3" },
        ["sort"] = new[] { "M7 4v16M3 16l4 4 4-4M17 20V4M13 8l4-4 4 4" },
        ["filter"] = new[] { "M4 5h16l-6 8v6l-4-2v-4z" },
    };

    /// <summary>
    /// A full circle is drawn as two relative half-arcs, because a single arc with identical start
    /// and end points draws nothing. For example, Circle(11,11,6) gives "M5,11 a6,6 0 1,0 12,0 a6,6
    /// 0 1,0 -12,0". The numbers are formatted with the invariant culture, as path data needs.
    /// </summary>
    private static string Circle(double cx, double cy, double r)
        => FormattableString.Invariant($"M{cx - r},{cy} a{r},{r} 0 1,0 {2 * r},0 a{r},{r} 0 1,0 {-2 * r},0");

    /// <summary>
    /// Builds a rounded rectangle with absolute commands. It starts after the top-left corner, then
    /// goes clockwise, with a quarter arc at each corner between the straight edges, and closes
    /// with Z. For example, Rect(4,4,7,7,1.5) gives "M5.5,4 H9.5 A1.5,1.5 0 0 1 11,5.5 V9.5
    /// A1.5,1.5 0 0 1 9.5,11 H5.5 A1.5,1.5 0 0 1 4,9.5 V5.5 A1.5,1.5 0 0 1 5.5,4 Z". With r equal
    /// to 0, the arcs have zero size and the result is a square-cornered rectangle.
    /// </summary>
    private static string Rect(double x, double y, double w, double h, double r)
        => FormattableString.Invariant($"M{x + r},{y} H{x + w - r} A{r},{r} 0 0 1 {x + w},{y + r} V{y + h - r} A{r},{r} 0 0 1 {x + w - r},{y + h} H{x + r} A{r},{r} 0 0 1 {x},{y + h - r} V{y + r} A{r},{r} 0 0 1 {x + r},{y} Z");

    /// <summary>
    /// An unknown name returns the "info" icon instead of failing, and a null name makes
    /// TryGetValue throw. The array stored in the map is returned directly, so every caller shares
    /// it and must not modify it.
    /// </summary>
    public static string[] Get(string name) => Map.TryGetValue(name, out var v) ? v : Map["info"];
}
