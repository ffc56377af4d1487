using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MelbeLix.Core;

/// <summary>Persian text helpers: digits, titles, sizes and times.</summary>
public static class Fa
{
    public static string Digits(int n) => Digits(n.ToString(CultureInfo.InvariantCulture));
    public static string Digits(long n) => Digits(n.ToString(CultureInfo.InvariantCulture));

    public static string Digits(string? s)
    {
        var b = new StringBuilder(s ?? "");
        for (int i = 0; i < b.Length; i++) if (b[i] is >= '0' and <= '9') b[i] = (char)('۰' + (b[i] - '0'));
        return b.ToString();
    }

    /// <summary>Persian (۰-۹) and Arabic-Indic (٠-٩) digits to ASCII.</summary>
    public static string En(string? s)
    {
        var b = new StringBuilder(s ?? "");
        for (int i = 0; i < b.Length; i++)
        {
            if (b[i] is >= '۰' and <= '۹') b[i] = (char)('0' + (b[i] - '۰'));
            else if (b[i] is >= '٠' and <= '٩') b[i] = (char)('0' + (b[i] - '٠'));
        }
        return b.ToString();
    }

    static bool PersianLetter(char c) => char.IsLetter(c) && c is >= '\u0600' and <= '\u06FF' or >= '\uFB50' and <= '\uFEFF';

    /// <summary>
    /// A site name holds the Latin and the Persian title together; it is cut where the second
    /// script starts. For example "Inside Out 2 درون و بیرون 2" gives ("Inside Out 2", "درون و بیرون 2").
    /// </summary>
    public static (string En, string Fa) SplitTitle(string? name)
    {
        var s = name ?? "";
        var chars = s.ToCharArray();
        int fa = Array.FindIndex(chars, PersianLetter), en = Array.FindIndex(chars, char.IsAsciiLetter);
        var sep = " -–—|:·".ToCharArray();
        if (fa < 0) return (s.Trim(sep), "");
        if (en < 0) return ("", s.Trim(sep));
        return en < fa ? (s[..fa].Trim(sep), s[fa..].Trim(sep)) : (s[en..].Trim(sep), s[..en].Trim(sep));
    }

    /// <summary>
    /// The resolution of a quality label and the rest of it: "1080p BluRay x265" gives
    /// ("1080p", "BluRay x265"). A label with no resolution is all main.
    /// </summary>
    public static (string Main, string Other) SplitQuality(string? label)
    {
        var s = (label ?? "").Trim();
        var m = Regex.Match(s, @"\b(2160|1080|720|480|360)[pP]?\b|\b4[kK]\b");
        if (!m.Success) return (s, "");
        var main = m.Value.Length == 2 ? "4K" : m.Groups[1].Value + "p";
        return (main, Regex.Replace(s.Remove(m.Index, m.Length), @"\s+", " ").Trim(" -–|·".ToCharArray()));
    }

    public static string Bytes(long n)
    {
        string[] units = { "بایت", "کیلوبایت", "مگابایت", "گیگابایت", "ترابایت" };
        double v = Math.Max(0, n); int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return Digits(v.ToString(u == 0 ? "0" : v < 10 ? "0.##" : "0.#", CultureInfo.InvariantCulture)) + " " + units[u];
    }

    /// <summary>Player clock: "m:ss", or "h:mm:ss" from an hour up.</summary>
    public static string Time(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return Digits(t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}");
    }

    /// <summary>Time left: "۲ ساعت و ۵ دقیقه مانده", "۱۲ دقیقه مانده" or "۴۰ ثانیه مانده".</summary>
    public static string Left(TimeSpan t)
    {
        if (t.TotalHours >= 1) return $"{Digits((int)t.TotalHours)} ساعت و {Digits(t.Minutes)} دقیقه مانده";
        if (t.TotalMinutes >= 1) return $"{Digits((int)t.TotalMinutes)} دقیقه مانده";
        return $"{Digits(Math.Max(1, (int)t.TotalSeconds))} ثانیه مانده";
    }
}
