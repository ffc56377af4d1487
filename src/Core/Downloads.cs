using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia.Threading;

namespace MelbeLix.Core;

/// <summary>مدیر دانلود داخل برنامه: صف، چند اتصال هم‌زمان برای هر فایل، توقف و ادامه.</summary>
public sealed class Downloads
{
    public static readonly Downloads Instance = new();
    const int History = 60, MinPart = 1 << 20;

    // Api.Http has a 30 s overall timeout, too short for a film, so downloads get their own
    // client. No decompression: byte ranges must count the bytes on the wire.
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    readonly object _lock = new();
    readonly List<DlItem> _items = new();
    readonly Dictionary<DlItem, Task> _tasks = new();
    readonly string _path = Path.Combine(AppConfig.DataDir, "downloads.json");
    readonly Timer _timer;
    readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    static readonly JsonSerializerOptions JsonOptions = new() { IgnoreReadOnlyProperties = true };
    double _lastTick;
    int _posted, _ticks, _idle = 3;

    /// <summary>Raised on the UI thread after any state change, and about once a second while running.</summary>
    public event Action? Changed;

    /// <summary>A snapshot of the items in queue order.</summary>
    public IReadOnlyList<DlItem> Items { get { lock (_lock) return _items.ToList(); } }
    /// <summary>Items running or waiting their turn (the sidebar badge).</summary>
    public int ActiveCount { get { lock (_lock) return _items.Count(d => d.Status is DlStatus.Running or DlStatus.Queued); } }
    public int Connections => Math.Clamp(Store.Instance.GetInt("dl_connections", 8), 1, 32);
    public int Parallel => Math.Clamp(Store.Instance.GetInt("dl_parallel", 2), 1, 8);

    /// <summary>Where new files go; each read creates the folder if it is missing.</summary>
    public string Folder
    {
        get
        {
            var f = Store.Instance.Get("dl_folder");
            if (f.Length == 0) f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "MelbeLix");
            try { Directory.CreateDirectory(f); } catch (Exception e) { Log.Write("dl folder: " + e.Message); }
            return f;
        }
        set => Store.Instance.Set("dl_folder", value);
    }

    Downloads()
    {
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MelbeLix/" + AppConfig.Version);
        try { if (File.Exists(_path)) _items.AddRange(JsonSerializer.Deserialize<List<DlItem>>(File.ReadAllText(_path)) ?? new()); }
        catch (Exception e) { Log.Write("dl load: " + e.Message); }
        // After a restart a running item waits for the user; a queued one starts again.
        foreach (var d in _items) if (d.Status == DlStatus.Running) d.Status = DlStatus.Paused;
        _timer = new Timer(_ => Tick(), null, 1000, 1000);
        Pump();
    }

    /// <summary>Adds a file to the queue; a URL already listed gives its existing item (retried if it had failed).</summary>
    public DlItem Enqueue(string url, string title, string subtitle, int postId, string poster, string backdrop)
    {
        DlItem? d;
        lock (_lock)
        {
            d = _items.FirstOrDefault(i => i.Url == url);
            if (d != null && d.Status != DlStatus.Error) return d;
            if (d == null)
            {
                _items.Add(d = new DlItem { Url = url, Title = title, Subtitle = subtitle, PostId = postId, Poster = poster ?? "", Backdrop = backdrop ?? "" });
                d.File = Unique(Path.Combine(Folder, FileName(url, d.Id)));
            }
            d.Status = DlStatus.Queued; d.Error = "";
        }
        Changes();
        return d;
    }

    public DlItem? ByUrl(string url) { lock (_lock) return _items.FirstOrDefault(i => i.Url == url); }

    /// <summary>Stops a running or queued item; its parts keep what they have.</summary>
    public void Pause(DlItem d)
    {
        lock (_lock) { if (d.Status is not (DlStatus.Running or DlStatus.Queued)) return; d.Status = DlStatus.Paused; d.Speed = 0; d.Cts?.Cancel(); }
        Changes();
    }

    public void PauseAll() { foreach (var d in Items) Pause(d); }

    /// <summary>Queues a paused or failed item again; it continues from its parts' Done.</summary>
    public void Resume(DlItem d)
    {
        lock (_lock) { if (d.Status is not (DlStatus.Paused or DlStatus.Error) || !_items.Contains(d)) return; d.Status = DlStatus.Queued; d.Error = ""; }
        Changes();
    }

    /// <summary>Cancels and drops an item; with deleteFile its temp file and finished file go too.</summary>
    public void Remove(DlItem d, bool deleteFile)
    {
        Task? t;
        lock (_lock) { if (!_items.Remove(d)) return; d.Cts?.Cancel(); _tasks.TryGetValue(d, out t); }
        // A running item is deleted once its workers have let go of the temp file.
        if (deleteFile) (t ?? Task.CompletedTask).ContinueWith(_ => { Delete(d.File + ".part"); if (d.Status == DlStatus.Done) Delete(d.File); });
        Changes();
    }

    static void Delete(string f) { try { File.Delete(f); } catch (Exception e) { Log.Write("dl delete: " + e.Message); } }

    void Changes() { Save(); Pump(); Raise(); }

    void Raise()
    {
        // One pending post at a time, so a fast download can't flood the UI queue.
        if (Interlocked.Exchange(ref _posted, 1) == 1) return;
        Dispatcher.UIThread.Post(() => { Interlocked.Exchange(ref _posted, 0); Changed?.Invoke(); });
    }

    void Save()
    {
        lock (_lock)
            try { File.WriteAllText(_path, JsonSerializer.Serialize(_items, JsonOptions)); }
            catch (Exception e) { Log.Write("dl save: " + e.Message); }
    }

    /// <summary>Starts queued items, in order, until Parallel are running.</summary>
    void Pump()
    {
        lock (_lock)
        {
            int running = _items.Count(i => i.Status == DlStatus.Running);
            foreach (var d in _items.Where(i => i.Status == DlStatus.Queued).ToList())
            {
                if (running++ >= Parallel) break;
                var cts = new CancellationTokenSource();
                d.Status = DlStatus.Running; d.Cts = cts; d.LastBytes = d.Received;
                // After a quick pause and resume the old run may still be winding down: wait for
                // it, so two runs never write the same part.
                var prev = _tasks.GetValueOrDefault(d);
                _tasks[d] = Task.Run(async () => { if (prev != null) await prev; await Run(d, cts); });
            }
        }
    }

    /// <summary>Samples speed once a second, raises Changed while running (and twice after) and saves progress now and then.</summary>
    void Tick()
    {
        Pump(); // picks up a raised Parallel setting
        double now = _clock.Elapsed.TotalSeconds, dt = Math.Max(0.1, now - _lastTick); _lastTick = now;
        var run = Items.Where(d => d.Status == DlStatus.Running).ToList();
        foreach (var d in run)
        {
            long r = d.Received;
            d.Speed = Math.Max(0, r - d.LastBytes) / dt; d.LastBytes = r;
            // The history is filled once and then shifted in place, so its Count never changes
            // while the page copies it.
            var h = d.SpeedHistory;
            if (h.Count == 0) h.AddRange(new double[History]);
            for (int i = 1; i < h.Count; i++) h[i - 1] = h[i];
            h[^1] = d.Speed;
        }
        // The two ticks after the last item stopped raise Changed too, for views that dropped the
        // change that ended it.
        _idle = run.Count > 0 ? 0 : Math.Min(_idle + 1, 3);
        if (_idle > 2) return;
        if (++_ticks % 5 == 0) Save();
        Raise();
    }

    async Task Run(DlItem d, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        string tmp = d.File + ".part";
        try
        {
            if (d.Parts.Count == 0 || !File.Exists(tmp)) await Plan(d, tmp, ct);
            // The first failing part stops the others; its error is the item's error.
            Exception? err = null;
            using var fail = CancellationTokenSource.CreateLinkedTokenSource(ct);
            await Task.WhenAll(d.Parts.Select(p => Task.Run(async () =>
            {
                try { await Fetch(d, p, tmp, fail.Token); }
                catch (Exception e) when (!ct.IsCancellationRequested) { Interlocked.CompareExchange(ref err, e, null); fail.Cancel(); }
            })));
            ct.ThrowIfCancellationRequested();
            if (err != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(err);
            if (d.Total <= 0 || d.Parts[0].End < d.Parts[0].Start) d.Total = d.Received;
            using (var fs = new FileStream(tmp, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) fs.SetLength(d.Total);
            lock (_lock)
            {
                if (ct.IsCancellationRequested) return;
                if (File.Exists(d.File)) d.File = Unique(d.File);
                File.Move(tmp, d.File);
                d.Status = DlStatus.Done;
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            Log.Write("download " + d.Url + ": " + e);
            lock (_lock) if (d.Status == DlStatus.Running) { d.Status = DlStatus.Error; d.Error = e.Message; }
        }
        catch { } // paused or removed: not an error
        finally
        {
            d.Speed = 0;
            lock (_lock) if (d.Cts == cts) { d.Cts = null; _tasks.Remove(d); }
            cts.Dispose();
            Changes();
        }
    }

    Task<HttpResponseMessage> Send(HttpRequestMessage req, CancellationToken ct) =>
        _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

    /// <summary>Asks the server for the size and range support, then splits the file into parts and preallocates the temp file.</summary>
    async Task Plan(DlItem d, string tmp, CancellationToken ct)
    {
        long total = -1; bool ranges = false;
        using (var req = new HttpRequestMessage(HttpMethod.Get, d.Url) { Headers = { Range = new RangeHeaderValue(0, 0) } })
        using (var res = await Send(req, ct))
        {
            if (res.StatusCode == HttpStatusCode.PartialContent && res.Content.Headers.ContentRange?.Length is long len) { total = len; ranges = true; }
            else if (res.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable) { res.EnsureSuccessStatusCode(); total = res.Content.Headers.ContentLength ?? -1; }
        }
        var parts = new List<DlPart>();
        if (ranges && total > 0)
        {
            int n = (int)Math.Clamp(total / MinPart, 1, Connections);
            long size = total / n;
            for (int i = 0; i < n; i++) parts.Add(new DlPart { Start = i * size, End = i == n - 1 ? total - 1 : (i + 1) * size - 1 });
        }
        else parts.Add(new DlPart { Start = 0, End = -1 });
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            if (ranges && total > 0) fs.SetLength(total);
        d.Total = Math.Max(0, total);
        d.LastBytes = 0;
        d.Parts = parts; // a new list, never changed while workers run
    }

    /// <summary>Fetches one part from where it stopped; a part with End below Start is the whole open-ended file.</summary>
    async Task Fetch(DlItem d, DlPart p, string tmp, CancellationToken ct)
    {
        bool open = p.End < p.Start;
        long len = p.End - p.Start + 1;
        if (open ? d.Total > 0 && p.Done >= d.Total : p.Done >= len) return;
        using var req = new HttpRequestMessage(HttpMethod.Get, d.Url);
        if (!open) req.Headers.Range = new RangeHeaderValue(p.Start + p.Done, p.End);
        else if (p.Done > 0) req.Headers.Range = new RangeHeaderValue(p.Done, null);
        using var res = await Send(req, ct);
        res.EnsureSuccessStatusCode();
        if (res.StatusCode != HttpStatusCode.PartialContent)
        {
            if (!open) throw new HttpRequestException("server ignored the byte range");
            p.Done = 0; // range ignored: start over
        }
        await using var fs = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 1, true);
        await using var src = await res.Content.ReadAsStreamAsync(ct);
        fs.Position = p.Start + p.Done;
        var buf = new byte[1 << 16];
        while (open || p.Done < len)
        {
            int n = await src.ReadAsync(buf, ct);
            if (n == 0) break;
            if (!open) n = (int)Math.Min(n, len - p.Done);
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            p.Done += n;
        }
        // An open part of known size must still reach it, or the file would be cut short.
        if (open ? d.Total > 0 && p.Done < d.Total : p.Done < len) throw new IOException("connection closed before the download ended");
    }

    static string FileName(string url, string id)
    {
        string name = "";
        try { name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)); } catch { }
        var bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        name = new string(name.Where(c => !bad.Contains(c) && !char.IsControl(c)).ToArray()).Trim().TrimEnd('.');
        return name.Length > 0 ? name : "download-" + id[..8];
    }

    /// <summary>Adds " (2)", " (3)"… when the name is taken on disk or by another item.</summary>
    string Unique(string path)
    {
        string dir = Path.GetDirectoryName(path) ?? "", stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        bool Taken(string f) => File.Exists(f) || File.Exists(f + ".part") ||
            _items.Any(i => i.Status != DlStatus.Done && string.Equals(i.File, f, StringComparison.OrdinalIgnoreCase));
        for (int k = 2; Taken(path); k++) path = Path.Combine(dir, $"{stem} ({k}){ext}");
        return path;
    }
}
