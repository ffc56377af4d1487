// Stand-in for the film site (stubs/site), NOT the real site: a compact EBML writer and the Matroska
// (.mkv) download clip made with it: the AVI's raw I420 video (as VfW FOURCC) and PCM tracks, plus
// embedded S_TEXT/UTF8 subtitle tracks, one cluster per second and a Cues index for seeking.
using System.Buffers.Binary;
using System.Text;

namespace SiteStandIn;

/// <summary>Writes EBML elements into memory; a master gets an 8-byte size that Close fills in.</summary>
public sealed class Ebml(int capacity)
{
    public readonly MemoryStream S = new(capacity);
    public long Pos => S.Position;

    void Id(uint id) { for (int sh = id > 0xFFFFFF ? 24 : id > 0xFFFF ? 16 : id > 0xFF ? 8 : 0; sh >= 0; sh -= 8) S.WriteByte((byte)(id >> sh)); }
    /// <summary>EBML variable-size integer; len 0 picks the shortest (all-ones values mean "unknown", so they are skipped).</summary>
    void Vint(long n, int len = 0)
    {
        if (len == 0) for (len = 1; len < 8 && n >= (1L << 7 * len) - 1; len++) { }
        long v = n | 1L << 7 * len;
        for (int i = len - 1; i >= 0; i--) S.WriteByte((byte)(v >> 8 * i));
    }
    public long Open(uint id) { Id(id); Vint(0, 8); return S.Position; }
    public void Close(long at) { long end = S.Position; S.Position = at - 8; Vint(end - at, 8); S.Position = end; }
    public void Bin(uint id, ReadOnlySpan<byte> b) { Id(id); Vint(b.Length); S.Write(b); }
    public void Str(uint id, string s) => Bin(id, Encoding.UTF8.GetBytes(s));
    public void Float(uint id, double d) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, d); Bin(id, b); }
    /// <summary>Unsigned integer, shortest or 8 bytes wide (fill = true, for Patch); returns where the value starts.</summary>
    public long Uint(uint id, ulong v, bool fill = false)
    {
        int len = 8;
        if (!fill) for (len = 1; len < 8 && v >> 8 * len != 0; len++) { }
        Id(id); Vint(len); long at = S.Position;
        for (int i = len - 1; i >= 0; i--) S.WriteByte((byte)(v >> 8 * i));
        return at;
    }
    public void Patch(long at, ulong v) { long end = S.Position; S.Position = at; for (int i = 7; i >= 0; i--) S.WriteByte((byte)(v >> 8 * i)); S.Position = end; }
    /// <summary>A SimpleBlock or Block: track number, time relative to the cluster (ms), flags, then the frame.</summary>
    public void Block(uint id, int track, int rel, byte flags, ReadOnlySpan<byte> data)
    {
        Id(id); Vint(4 + data.Length); Vint(track, 1);
        S.WriteByte((byte)(rel >> 8)); S.WriteByte((byte)rel); S.WriteByte(flags); S.Write(data);
    }
}

public static class Matroska
{
    public sealed record Track(string Lang, string Name, bool Default);
    public sealed record Sub(string Lang, string Name, bool Default, List<(double From, double To, string Text)> Cues);

    const uint SegmentId = 0x18538067, InfoId = 0x1549A966, TracksId = 0x1654AE6B, CuesId = 0x1C53BB6B, ClusterId = 0x1F43B675;

    /// <summary>Track 1 is the video (I420 frames), then one mono 16-bit PCM track per audio entry, then the subtitles.</summary>
    public static ReadOnlyMemory<byte> Build(string title, int w, int h, int fps, int rate, byte[][] frames, Track[] audio, byte[][] pcm, IList<Sub> subs)
    {
        int fsize = w * h * 3 / 2, asize = rate / fps * 2, dur = 1000 / fps;
        var e = new Ebml(frames.Length * (fsize + 16) + pcm.Sum(p => p.Length) + frames.Length * pcm.Length * 16 + (1 << 16));
        long hd = e.Open(0x1A45DFA3);   // EBML header
        e.Uint(0x4286, 1); e.Uint(0x42F7, 1); e.Uint(0x42F2, 4); e.Uint(0x42F3, 8);
        e.Str(0x4282, "matroska"); e.Uint(0x4287, 4); e.Uint(0x4285, 2);
        e.Close(hd);
        long seg = e.Open(SegmentId);   // positions below are relative to here

        var seek = new Dictionary<uint, long>();
        long sh = e.Open(0x114D9B74);
        foreach (var id in new[] { InfoId, TracksId, CuesId })
        {
            var bid = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bid, id);
            long s = e.Open(0x4DBB); e.Bin(0x53AB, bid); seek[id] = e.Uint(0x53AC, 0, true); e.Close(s);
        }
        e.Close(sh);

        e.Patch(seek[InfoId], (ulong)(e.Pos - seg));
        long info = e.Open(InfoId);
        e.Uint(0x2AD7B1, 1000000); e.Float(0x4489, frames.Length * dur); e.Str(0x7BA9, title);
        e.Str(0x4D80, "site stand-in (stubs/site)"); e.Str(0x5741, "site stand-in (stubs/site)");
        e.Close(info);

        e.Patch(seek[TracksId], (ulong)(e.Pos - seg));
        long trs = e.Open(TracksId);
        int num = 0;
        long Entry(int type, string codec, string lang, string name, bool def)
        {
            long te = e.Open(0xAE);
            e.Uint(0xD7, (ulong)++num); e.Uint(0x73C5, (ulong)num); e.Uint(0x83, (ulong)type); e.Str(0x86, codec);
            e.Str(0x22B59C, lang); e.Str(0x536E, name); e.Uint(0x88, def ? 1UL : 0); e.Uint(0x9C, 0);
            return te;
        }
        long vt = Entry(1, "V_MS/VFW/FOURCC", "und", "Video", true);
        e.Uint(0x23E383, (ulong)dur * 1000000);
        var bih = new byte[40];   // BITMAPINFOHEADER, little-endian
        BinaryPrimitives.WriteInt32LittleEndian(bih, 40); BinaryPrimitives.WriteInt32LittleEndian(bih.AsSpan(4), w);
        BinaryPrimitives.WriteInt32LittleEndian(bih.AsSpan(8), h); BinaryPrimitives.WriteInt16LittleEndian(bih.AsSpan(12), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bih.AsSpan(14), 12); Encoding.ASCII.GetBytes("I420").CopyTo(bih, 16);
        BinaryPrimitives.WriteInt32LittleEndian(bih.AsSpan(20), fsize);
        e.Bin(0x63A2, bih);
        long vv = e.Open(0xE0); e.Uint(0xB0, (ulong)w); e.Uint(0xBA, (ulong)h); e.Close(vv);
        e.Close(vt);
        foreach (var a in audio)
        {
            long at = Entry(2, "A_PCM/INT/LIT", a.Lang, a.Name, a.Default);
            e.Uint(0x23E383, (ulong)dur * 1000000);
            long aa = e.Open(0xE1); e.Float(0xB5, rate); e.Uint(0x9F, 1); e.Uint(0x6264, 16); e.Close(aa);
            e.Close(at);
        }
        foreach (var s in subs) e.Close(Entry(0x11, "S_TEXT/UTF8", s.Lang, s.Name, s.Default));
        e.Close(trs);

        // clusters of one second: per frame the video, each audio track, then the cues starting in that frame
        static int Ms(double s) => (int)Math.Round(s * 1000);
        var text = subs.SelectMany((s, i) => s.Cues.Select(c => (Track: 2 + audio.Length + i, From: Ms(c.From), To: Ms(c.To), c.Text)))
            .OrderBy(c => c.From).ToList();
        var index = new List<(int Ms, long Pos)>();
        int k = 0;
        for (int f0 = 0; f0 < frames.Length; f0 += fps)
        {
            int t0 = f0 * dur;
            index.Add((t0, e.Pos - seg));
            long cl = e.Open(ClusterId);
            e.Uint(0xE7, (ulong)t0);
            for (int f = f0; f < Math.Min(frames.Length, f0 + fps); f++)
            {
                e.Block(0xA3, 1, f * dur - t0, 0x80, frames[f]);
                for (int a = 0; a < pcm.Length; a++) e.Block(0xA3, 2 + a, f * dur - t0, 0x80, pcm[a].AsSpan(f * asize, asize));
                for (; k < text.Count && text[k].From < (f + 1) * dur; k++)
                {
                    long bg = e.Open(0xA0);
                    e.Block(0xA1, text[k].Track, text[k].From - t0, 0, Encoding.UTF8.GetBytes(text[k].Text));
                    e.Uint(0x9B, (ulong)(text[k].To - text[k].From));
                    e.Close(bg);
                }
            }
            e.Close(cl);
        }

        e.Patch(seek[CuesId], (ulong)(e.Pos - seg));
        long cues = e.Open(CuesId);
        foreach (var (ms, pos) in index)
        {
            long cp = e.Open(0xBB); e.Uint(0xB3, (ulong)ms);
            long tp = e.Open(0xB7); e.Uint(0xF7, 1); e.Uint(0xF1, (ulong)pos); e.Close(tp);
            e.Close(cp);
        }
        e.Close(cues);
        e.Close(seg);
        return e.S.GetBuffer().AsMemory(0, (int)e.S.Length);   // no copy of the ~22 MB
    }
}
