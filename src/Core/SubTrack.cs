/*
 * Loads subtitles from an http(s) URL or a local path, unwraps a ZIP archive when the bytes start
 * with the PK signature, decodes the bytes to text and parses them as ASS/SSA or SRT/VTT cues
 * timed in milliseconds. Cues are sorted by start time, and Load returns null on empty input, on
 * any exception or when no cue survives. At then returns the text visible at a given time,
 * resuming its scan from the remembered index _last instead of starting over on each call.
 */
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Text;

namespace MelbeLix.Core;

/// <summary>Subtitle track: loads SRT/VTT/ASS, cues are searched by time and returned as text.</summary>
public sealed class SubTrack
{
    /// <summary>
    /// Registers the code-page encodings so that Decode can fall back to GetEncoding(1256); any
    /// failure here is ignored.
    /// </summary>
    static SubTrack()
    {
        try { Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); } catch { }
    }

    public readonly List<Cue> Cues = new();
    /// <summary>
    /// Index where At starts scanning; it is kept up to three cues behind the first visible cue so
    /// that earlier-starting overlapping cues are still seen.
    /// </summary>
    private int _last;
    /// <summary>
    /// Start and End are in milliseconds.
    /// </summary>
    public readonly record struct Cue(long Start, long End, string Text);

    public static async Task<SubTrack?> Load(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            byte[] data;
            // Any string starting with "http", https included, is downloaded with the shared
            // client; everything else is read as a file path.
            if (url.StartsWith("http")) data = await Api.Http.GetByteArrayAsync(url);
            else data = await File.ReadAllBytesAsync(url);
            // For absolute URIs the name comes from the path without the query string; it only
            // feeds the extension check below.
            var name = Path.GetFileName(new Uri(url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(url).AbsolutePath : url);
            // ZIP: pick the subtitle file, preferring one whose name contains fa/per
            if (data.Length > 4 && data[0] == 0x50 && data[1] == 0x4B)
            {
                using var zip = new ZipArchive(new MemoryStream(data));
                // OrderByDescending on a bool puts matches first and keeps archive order among
                // ties, so the first subtitle entry whose name contains fa or per wins, else the
                // first subtitle entry.
                var pick = zip.Entries.Where(x => Regex.IsMatch(x.Name, @"\.(srt|vtt|ass|ssa)$", RegexOptions.IgnoreCase))
                    .OrderByDescending(x => x.Name.Contains("fa", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("per", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                if (pick == null) return null;
                using var ms = new MemoryStream(); await using var s = pick.Open(); await s.CopyToAsync(ms);
                data = ms.ToArray(); name = pick.Name;
            }
            var text = Decode(data);
            var track = new SubTrack();
            // The ASS parser is used for .ass/.ssa names or when the text has an [Events] section;
            // anything else goes to the SRT regex, which also accepts VTT's dot separator.
            if (name.EndsWith(".ass", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".ssa", StringComparison.OrdinalIgnoreCase) || text.Contains("[Events]"))
                track.ParseAss(text);
            else track.ParseSrt(text);
            // Parsers add cues in file order, but At needs ascending Start.
            track.Cues.Sort((a, b) => a.Start.CompareTo(b.Start));
            return track.Cues.Count > 0 ? track : null;
        }
        catch (Exception e) { Log.Write("sub: " + e.Message); return null; }
    }

    // Arabic/Persian captions are often ANSI-encoded (windows-1256); invalid UTF-8 must fall back there
    private static string Decode(byte[] d)
    {
        // UTF-16 LE and UTF-8 byte-order marks are detected and stripped before decoding.
        if (d.Length >= 2 && d[0] == 0xFF && d[1] == 0xFE) return Encoding.Unicode.GetString(d, 2, d.Length - 2);
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF) return Encoding.UTF8.GetString(d, 3, d.Length - 3);
        // The strict UTF-8 decoder throws on invalid bytes, which sends the data to the code-page
        // fallback.
        try { return new UTF8Encoding(false, true).GetString(d); }
        catch { return Encoding.GetEncoding(1256).GetString(d); }
    }

    private static long Ms(string h, string m, string s, string f)
    {
        // Pads or cuts the fraction to three digits: "5" becomes 500, "12" becomes 120, "1234"
        // becomes 123. Example: 01:02:03,5 gives ((1*60+2)*60+3)*1000+500 = 3723500.
        f = (f + "000")[..3];
        return ((long.Parse(h) * 60 + long.Parse(m)) * 60 + long.Parse(s)) * 1000 + long.Parse(f);
    }

    private static string Clean(string t)
    {
        t = Regex.Replace(t, @"\{[^}]*\}", "");          // ASS style overrides
        t = Regex.Replace(t, @"<[^>]+>", "");            // HTML tags in SRT
        // ASS escapes: \N and \n become line breaks, \h a space.
        t = t.Replace("\\N", "\n").Replace("\\n", "\n").Replace("\\h", " ");
        // Lines are trimmed and empty ones dropped, so a cue made only of markup becomes "" and is
        // skipped by the parsers.
        return string.Join("\n", t.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    private void ParseSrt(string t)
    {
        // Groups 1 to 4 are the start (hours optional), 5 to 8 the end, 9 the text up to a blank
        // line or the end of input; anything after the end time on that line, such as VTT cue
        // settings, is skipped.
        var rx = new Regex(@"(?:(\d+):)?(\d{1,2}):(\d{2})[,.](\d{1,3})\s*-->\s*(?:(\d+):)?(\d{1,2}):(\d{2})[,.](\d{1,3})[^\n]*\n([\s\S]*?)(?=\n\s*\n|\z)");
        // Carriage returns are removed so the \n-based boundaries match CRLF files too.
        foreach (Match m in rx.Matches(t.Replace("\r", "")))
        {
            var text = Clean(m.Groups[9].Value);
            if (text.Length == 0) continue;
            // Missing hours default to "0", so VTT times like 01:02.500 parse.
            var start = Ms(m.Groups[1].Success ? m.Groups[1].Value : "0", m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
            var end = Ms(m.Groups[5].Success ? m.Groups[5].Value : "0", m.Groups[6].Value, m.Groups[7].Value, m.Groups[8].Value);
            Cues.Add(new Cue(start, end, text));
        }
    }

    private void ParseAss(string t)
    {
        var fmt = new List<string>();
        foreach (var raw in t.Replace("\r", "").Split('\n'))
        {
            var l = raw.Trim();
            // Only the first Format line after [Events] sets the column order, so a Format line in
            // an earlier styles section is ignored.
            if (l.StartsWith("Format:") && fmt.Count == 0 && t.IndexOf(l, StringComparison.Ordinal) > t.IndexOf("[Events]", StringComparison.Ordinal))
            { fmt = l[7..].Split(',').Select(x => x.Trim().ToLowerInvariant()).ToList(); continue; }
            if (!l.StartsWith("Dialogue:")) continue;
            // Without a Format line, the standard ten-column Dialogue layout is assumed.
            if (fmt.Count == 0) fmt = new() { "layer", "start", "end", "style", "name", "marginl", "marginr", "marginv", "effect", "text" };
            // Limiting the split to the column count keeps commas inside the text, the last
            // column.
            var p = l[9..].Split(',', fmt.Count);
            if (p.Length < fmt.Count) continue;
            // ASS times are in centiseconds; appending "0" turns 0:01:02.34 into 62340 ms.
            var st = Regex.Match(p[fmt.IndexOf("start")].Trim(), @"(\d+):(\d+):(\d+)[.:](\d+)");
            var en = Regex.Match(p[fmt.IndexOf("end")].Trim(), @"(\d+):(\d+):(\d+)[.:](\d+)");
            if (!st.Success || !en.Success) continue;
            var text = Clean(p[^1]);
            if (text.Length == 0) continue;
            Cues.Add(new Cue(Ms(st.Groups[1].Value, st.Groups[2].Value, st.Groups[3].Value, st.Groups[4].Value + "0"),
                             Ms(en.Groups[1].Value, en.Groups[2].Value, en.Groups[3].Value, en.Groups[4].Value + "0"), text));
        }
    }

    /// <summary>The text of all cues visible at the given time (queries are expected in increasing time order).</summary>
    public string At(long t)
    {
        if (Cues.Count == 0) return "";
        // Clamped in case the cue list changed since the last call.
        var i = Math.Clamp(_last, 0, Cues.Count - 1);
        // When the remembered cue starts after t, time went backwards, so the scan restarts at the
        // first cue.
        if (Cues[i].Start > t) i = 0;  // seek/restart
        var res = new List<string>();
        int j = i;
        while (j < Cues.Count && Cues[j].Start <= t)
        {
            // When the first visible cue is found at j, _last becomes j-3 (at least 0); e.g. j=10
            // gives 7.
            if (Cues[j].End > t) { if (res.Count == 0) _last = Math.Max(0, j - 3); res.Add(Cues[j].Text); }
            j++;
        }
        // With nothing visible, _last moves past cues that ended more than 60 seconds before t, so
        // scans through long gaps stay short.
        if (res.Count == 0) while (_last < Cues.Count - 1 && Cues[_last].End < t - 60000) _last++;
        // Identical texts from overlapping cues appear once; the result is "" when nothing is
        // visible.
        return string.Join("\n", res.Distinct());
    }
}
