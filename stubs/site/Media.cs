// Stand-in for the film site (stubs/site), NOT the real site: the media host on plain http (no token).
// Every image URL gets a small grey PNG, every stream/trailer URL the same short AVI clip that is
// made here at start (raw I420 video with a moving bar, two PCM tone tracks), every download URL a
// Matroska copy of that clip with the title's subtitles embedded (Mkv.cs), and subtitle URLs get
// SRT (or a ZIP holding one) written from the seed. All answers support Range requests.
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace SiteStandIn;

public sealed class Media
{
    const int W = 320, H = 180, Fps = 10, Secs = 24, Rate = 16000;
    readonly Seed _sd;
    readonly byte[] _clip;
    readonly byte[][] _frames, _pcm;
    readonly Dictionary<string, byte[]> _cache = new();
    readonly Dictionary<string, ReadOnlyMemory<byte>> _mkv = new();   // a few recent download files (~22 MB each)
    static readonly Matroska.Track[] Audio = { new("per", "Persian", true), new("eng", "English", false) };

    public Media(Seed sd) { _sd = sd; (_frames, _pcm) = Clip(); _clip = Avi(_frames, _pcm); }

    public void Map(WebApplication app)
    {
        app.MapGet("/url.txt", (HttpContext c) => Results.Text($"https://localhost:{c.Request.Host.Port}\n", "text/plain"));
        app.MapMethods("/media/{**path}", new[] { "GET", "HEAD" }, (string path) =>
        {
            var parts = path.Split('/');
            var file = parts[^1];
            if (parts[0] is "stream" or "dl" or "trailer" && file.EndsWith(".avi"))
                return Results.Bytes(_clip, "video/x-msvideo", enableRangeProcessing: true);
            if (parts[0] == "dl" && parts.Length == 4 && file.EndsWith(".mkv") && int.TryParse(parts[1], out var did) && _sd.Get(did) is { } dt)
                return Results.Bytes(Mkv(dt, parts[2]), "video/x-matroska", enableRangeProcessing: true);
            if (parts[0] == "img" && file.EndsWith(".png"))
                return Results.Bytes(Cached("img/" + parts[1] + "/" + file, () => Png(parts[1], file)), "image/png", enableRangeProcessing: true);
            if (parts[0] == "sub" && parts.Length == 4 && int.TryParse(parts[1], out var id) && _sd.Get(id) is { } t)
            {
                var m = Regex.Match(file, @"\.(fa|en)\.(srt|zip)$");
                if (!m.Success) return Results.NotFound();
                var srt = Encoding.UTF8.GetBytes(Srt(t, parts[2], m.Groups[1].Value == "fa"));
                if (m.Groups[2].Value == "srt") return Results.Bytes(srt, "application/x-subrip; charset=utf-8", enableRangeProcessing: true);
                return Results.Bytes(Zip(file[..^4] + ".srt", srt), "application/zip", enableRangeProcessing: true);
            }
            if (parts[0] == "update" && file.EndsWith(".zip"))
                return Results.Bytes(Zip("README.txt", Encoding.UTF8.GetBytes($"{file}: placeholder update package from the site stand-in (stubs/site). Nothing to install.\n")), "application/zip", enableRangeProcessing: true);
            return Results.NotFound();
        });
    }

    byte[] Cached(string key, Func<byte[]> make) { lock (_cache) { if (!_cache.TryGetValue(key, out var b)) _cache[key] = b = make(); return b; } }

    static byte[] Zip(string name, byte[] data)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var s = z.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>A download file: the clip as Matroska with the title's Persian and English cues embedded.</summary>
    ReadOnlyMemory<byte> Mkv(Title t, string key)
    {
        var ep = Regex.Match(key, @"^s(\d+)e(\d+)$");
        var title = t.En + (ep.Success ? " " + key.ToUpperInvariant() : $" ({t.Year})");
        lock (_mkv)
        {
            if (_mkv.TryGetValue(t.Id + "/" + key, out var b)) return b;
            if (_mkv.Count >= 4) _mkv.Clear();
            var subs = new[] { new Matroska.Sub("per", "Persian", true, Cues(t, key, true)), new Matroska.Sub("eng", "English", false, Cues(t, key, false)) };
            return _mkv[t.Id + "/" + key] = Matroska.Build(title, W, H, Fps, Rate, _frames, Audio, _pcm, subs);
        }
    }

    // ---------- subtitles: 8 cues of 2.5 s inside the clip's 24 s ----------
    string Srt(Title t, string key, bool fa)
    {
        static string Ts(double x) => TimeSpan.FromSeconds(x).ToString(@"hh\:mm\:ss\,fff");
        return string.Concat(Cues(t, key, fa).Select((c, i) => $"{i + 1}\n{Ts(c.From)} --> {Ts(c.To)}\n{c.Text}\n\n"));
    }

    List<(double From, double To, string Text)> Cues(Title t, string key, bool fa)
    {
        var m = Regex.Match(key, @"s(\d+)e(\d+)");
        int s = m.Success ? int.Parse(m.Groups[1].Value) : 0, e = m.Success ? int.Parse(m.Groups[2].Value) : 0;
        var lines = new List<string>();
        if (fa)
        {
            lines.Add(t.Fa + (s > 0 ? $" — فصل {s} قسمت {e}" : $" ({t.Year})"));
            var words = t.Story.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length && lines.Count < 7; i += 6) lines.Add(string.Join(' ', words.Skip(i).Take(6)));
            while (lines.Count < 8) lines.Add("زیرنویس فارسی آزمایشی، خط " + (lines.Count + 1));
        }
        else
        {
            lines.Add(t.En + (s > 0 ? $" — Season {s}, Episode {e}" : $" ({t.Year})"));
            lines.Add($"Directed by {t.Dir.TrimEnd('.')}.");
            lines.Add("Genres: " + string.Join(", ", t.G.Select(g => _sd.Genre(g)?.En ?? g)) + ".");
            lines.Add($"IMDb rating {t.Imdb} from {t.Votes} votes.");
            while (lines.Count < 8) lines.Add($"English test subtitle, line {lines.Count + 1}.");
        }
        return lines.Select((l, i) => (0.5 + i * 2.9, 0.5 + i * 2.9 + 2.5, l)).ToList();
    }

    // ---------- PNG: flat dark grey, size by kind, a slight tint per id ----------
    static byte[] Png(string kind, string file)
    {
        var (w, h) = kind switch { "poster" or "coll" => (300, 450), "cover" => (780, 440), "land" => (1280, 540), "actor" or "avatar" => (200, 200), "flag" => (60, 40), _ => (400, 300) };
        int hs = file.Aggregate(7, (a, ch) => a * 31 + ch) & 0x7fffffff;
        byte r = (byte)(38 + hs % 14), g = (byte)(40 + hs / 14 % 14), b = (byte)(46 + hs / 196 % 16);
        var raw = new byte[(w * 3 + 1) * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) { int o = y * (w * 3 + 1) + 1 + x * 3; raw[o] = r; raw[o + 1] = g; raw[o + 2] = b; }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BE(ihdr, 0, w); BE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 2;   // 8-bit RGB
        Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }
    static void BE(byte[] a, int o, int v) { a[o] = (byte)(v >> 24); a[o + 1] = (byte)(v >> 16); a[o + 2] = (byte)(v >> 8); a[o + 3] = (byte)v; }
    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8]; BE(head, 0, data.Length); Encoding.ASCII.GetBytes(type).CopyTo(head, 4);
        s.Write(head); s.Write(data);
        uint crc = 0xffffffff;
        foreach (var bt in head.Skip(4).Concat(data)) { crc ^= bt; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xedb88320u & (uint)-(int)(crc & 1)); }
        var c = new byte[4]; BE(c, 0, (int)~crc); s.Write(c);
    }

    // ---------- the clip: 320x180 I420 frames at 10 fps for 24 s, two mono 16-bit PCM tracks ----------
    static (byte[][] frames, byte[][] pcm) Clip()
    {
        int frames = Fps * Secs, samples = frames * (Rate / Fps);
        var fr = new byte[frames][];
        for (int f = 0; f < frames; f++) DrawFrame(fr[f] = new byte[W * H * 3 / 2], f, frames);
        var pcm = new[] { new byte[samples * 2], new byte[samples * 2] };
        for (int tr = 0; tr < 2; tr++)
            for (int i = 0; i < samples; i++)
            {
                double t = (double)i / Rate, amp = tr == 0 ? (t % 1 < 0.5 ? 0.25 : 0.0) : 0.12;
                short v = (short)(amp * 32767 * Math.Sin(2 * Math.PI * (tr == 0 ? 440 : 660) * t));
                pcm[tr][i * 2] = (byte)v; pcm[tr][i * 2 + 1] = (byte)(v >> 8);
            }
        return (fr, pcm);
    }

    // ---------- AVI of the clip ----------
    static byte[] Avi(byte[][] frameData, byte[][] pcm)
    {
        int frames = Fps * Secs, fsize = W * H * 3 / 2, spf = Rate / Fps, asize = spf * 2;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Four(string s) => w.Write(Encoding.ASCII.GetBytes(s));
        long Open(string id, string? type = null) { Four(id); w.Write(0); long at = ms.Position; if (type != null) Four(type); return at; }
        void Close(long at) { long end = ms.Position; ms.Position = at - 4; w.Write((int)(end - at)); ms.Position = end; if ((end - at) % 2 == 1) w.Write((byte)0); }
        void Strn(string name) { var b = Encoding.ASCII.GetBytes(name + "\0"); long a = Open("strn"); w.Write(b); Close(a); }

        long riff = Open("RIFF", "AVI ");
        long hdrl = Open("LIST", "hdrl");
        long a0 = Open("avih");
        w.Write(1000000 / Fps); w.Write(fsize * Fps + 2 * Rate * 2); w.Write(0); w.Write(0x10 | 0x100);
        w.Write(frames); w.Write(0); w.Write(3); w.Write(fsize); w.Write(W); w.Write(H); w.Write(new byte[16]);
        Close(a0);
        // video stream
        long sl = Open("LIST", "strl");
        long sh = Open("strh"); Four("vids"); Four("I420"); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0);
        w.Write(1); w.Write(Fps); w.Write(0); w.Write(frames); w.Write(fsize); w.Write(-1); w.Write(0);
        w.Write((short)0); w.Write((short)0); w.Write((short)W); w.Write((short)H); Close(sh);
        long sf = Open("strf"); w.Write(40); w.Write(W); w.Write(H); w.Write((short)1); w.Write((short)12); Four("I420"); w.Write(fsize); w.Write(new byte[16]); Close(sf);
        Strn("Video"); Close(sl);
        // two audio streams
        foreach (var name in new[] { "Persian", "English" })
        {
            long al = Open("LIST", "strl");
            long ah = Open("strh"); Four("auds"); w.Write(0); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0);
            w.Write(1); w.Write(Rate); w.Write(0); w.Write(frames * spf); w.Write(asize); w.Write(-1); w.Write(2);
            w.Write(new byte[8]); Close(ah);
            long af = Open("strf"); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16); w.Write((short)0); Close(af);
            Strn(name); Close(al);
        }
        Close(hdrl);

        long movi = Open("LIST", "movi");
        var index = new List<(string id, int off, int size)>();
        for (int f = 0; f < frames; f++)
        {
            index.Add(("00dc", (int)(ms.Position - movi), fsize));
            long c = Open("00dc"); w.Write(frameData[f]); Close(c);
            for (int tr = 0; tr < 2; tr++)
            {
                var id = tr == 0 ? "01wb" : "02wb";
                index.Add((id, (int)(ms.Position - movi), asize));
                long a = Open(id); w.Write(pcm[tr], f * asize, asize); Close(a);
            }
        }
        Close(movi);
        long idx = Open("idx1");
        foreach (var (id, off, size) in index) { Four(id); w.Write(0x10); w.Write(off); w.Write(size); }
        Close(idx);
        Close(riff);
        return ms.ToArray();
    }

    /// <summary>Colour cycling background, a white bar sweeping across, a progress bar and a seconds counter.</summary>
    static void DrawFrame(byte[] fr, int f, int frames)
    {
        int ys = W * H, cw = W / 2, ch = H / 2;
        double t = (double)f / Fps, ang = 2 * Math.PI * t / 8;
        byte yb = (byte)(70 + 30 * Math.Sin(2 * Math.PI * t / 6)), ub = (byte)(128 + 60 * Math.Cos(ang)), vb = (byte)(128 + 60 * Math.Sin(ang));
        Array.Fill(fr, yb, 0, ys); Array.Fill(fr, ub, ys, cw * ch); Array.Fill(fr, vb, ys + cw * ch, cw * ch);
        void Rect(int x0, int y0, int w, int h, byte y, byte u, byte v)
        {
            for (int yy = Math.Max(0, y0); yy < Math.Min(H, y0 + h); yy++)
                for (int xx = Math.Max(0, x0); xx < Math.Min(W, x0 + w); xx++)
                {
                    fr[yy * W + xx] = y;
                    fr[ys + yy / 2 * cw + xx / 2] = u; fr[ys + cw * ch + yy / 2 * cw + xx / 2] = v;
                }
        }
        int bx = (int)(f * 12 % (W + 40)) - 40;
        Rect(bx, 0, 24, H, 235, 128, 128);                                        // sweeping white bar
        Rect(10, H - 16, (W - 20) * (f + 1) / frames, 8, 210, 16, 146);           // yellow progress bar
        int sec = f / Fps;
        for (int i = 0; i < sec % 10 + 1; i++) Rect(10 + i * 14, 10, 10, 10, sec % 2 == 0 ? (byte)41 : (byte)145, sec % 2 == 0 ? (byte)240 : (byte)54, sec % 2 == 0 ? (byte)110 : (byte)34);
    }
}
