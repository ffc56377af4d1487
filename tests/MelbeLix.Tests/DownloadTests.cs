/*
 * Drives the shared Downloads singleton against real HTTP sources: episode links of title 18308
 * obtained through Api, a missing URL, and a local HttpListener that sends no length and ignores
 * ranges. Before each test the constructor points downloads at a folder under Setup.Home and sets
 * eight connections. Until polls a condition every 100 ms up to a deadline, so tests can wait on
 * work done in the background. Each test removes its items and their files when it ends. The last
 * test hooks Changed with a throttled redraw to check that the final Done status still reaches a
 * page that drops frequent updates.
 */
using Avalonia.Headless.XUnit;
using MelbeLix.Core;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>In-app downloads through the program's own Downloads manager from the stand-in's links.</summary>
public class DownloadTests
{
    static readonly Downloads D = Downloads.Instance;

    /// <summary>
    /// Returns the first usable link for one episode of the first season; each test asks for a
    /// different episode index (0 to 3), so no two tests share a URL.
    /// </summary>
    static async Task<string> Link(int episode)
    {
        var f = await Api.Instance.Film(18308, true);
        return f.Seasons[0].Episodes[episode].Links.First(l => l.HasLink).Url;
    }

    static async Task<bool> Until(Func<bool> cond, int seconds = 60)
    {
        // Polls every 100 ms until the deadline, then checks once more, so a condition met during
        // the last delay still counts.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100))
            if (cond()) return true;
        return cond();
    }

    public DownloadTests()
    {
        // Runs before every test, because xUnit creates a new instance for each test.
        D.Folder = Path.Combine(Setup.Home, "dl");
        Store.Instance.Set("dl_connections", 8);
    }

    [Fact]
    public async Task Download_completes_in_parts_with_the_same_bytes()
    {
        var url = await Link(0);
        var d = D.Enqueue(url, "Dark", "1080p", 18308, "", "");
        // Enqueueing the same URL again must return the existing item instead of starting a second
        // download.
        Assert.Same(d, D.Enqueue(url, "Dark", "1080p", 18308, "", ""));
        // Waiting for Done or Error, not just Done, stops the wait early on failure and puts
        // d.Error in the assertion message.
        Assert.True(await Until(() => d.Status is DlStatus.Done or DlStatus.Error), d.Error);
        Assert.Equal(DlStatus.Done, d.Status);
        // With eight connections, these links must be fetched in more than one part.
        Assert.True(d.Parts.Count > 1);
        // The file takes the last segment of the URL path as its name and is placed inside
        // D.Folder.
        Assert.Equal(Path.Combine(D.Folder, Path.GetFileName(new Uri(url).AbsolutePath)), d.File);
        Assert.Equal(await Api.Http.GetByteArrayAsync(url), await File.ReadAllBytesAsync(d.File));
        D.Remove(d, true);
        // The file may disappear only shortly after Remove returns, so it is polled for up to five
        // seconds.
        Assert.True(await Until(() => !File.Exists(d.File), 5));
        Assert.Null(D.ByUrl(url));
    }

    [Fact]
    public async Task Paused_download_keeps_its_parts_and_resumes_to_the_end()
    {
        var url = await Link(1);
        var d = D.Enqueue(url, "Dark", "720p", 18308, "", "");
        // The download is paused as soon as bytes arrive; a small file may already be Done, in
        // which case the pause checks are skipped.
        Assert.True(await Until(() => d.Received > 0 || d.Status == DlStatus.Done));
        D.Pause(d);
        if (d.Status != DlStatus.Done)
        {
            Assert.Equal(DlStatus.Paused, d.Status);
            await Task.Delay(300);
            // Received is sampled 300 ms after pausing, so writes still in flight can settle, and
            // must be unchanged 500 ms later.
            var kept = d.Received;
            await Task.Delay(500);
            Assert.Equal(kept, d.Received);
            D.Resume(d);
        }
        Assert.True(await Until(() => d.Status == DlStatus.Done), d.Error);
        // The finished length must equal Total, so resuming neither lost nor repeated bytes
        // overall.
        Assert.Equal(d.Total, new FileInfo(d.File).Length);
        D.Remove(d, true);
    }

    [Fact]
    public async Task A_missing_file_ends_in_error_and_only_parallel_items_run()
    {
        var bad = D.Enqueue("http://127.0.0.1:8480/media/none/missing.avi", "x", "", 0, "", "");
        Assert.True(await Until(() => bad.Status == DlStatus.Error));
        Assert.NotEmpty(bad.Error);
        D.Remove(bad, true);
        // With a parallel limit of 1, at most one of a and b may be running at any moment.
        Store.Instance.Set("dl_parallel", 1);
        D.PauseAll();
        var a = D.Enqueue(await Link(2), "Dark", "", 18308, "", "");
        var b = D.Enqueue(await Link(3), "Dark", "", 18308, "", "");
        Assert.True(D.Items.Count(i => i.Status == DlStatus.Running) <= 1);
        Assert.True(await Until(() => a.Status == DlStatus.Done && b.Status == DlStatus.Done));
        // The limit is put back because the Store is shared with later tests.
        Store.Instance.Set("dl_parallel", 2);
        D.Remove(a, true); D.Remove(b, true);
    }

    /// <summary>A server with no length and no ranges; each answer sends its first half, waits for the gate, then the rest.</summary>
    static System.Net.HttpListener Plain(byte[] body, Task gate, out string url)
    {
        var http = new System.Net.HttpListener();
        // The port is random in 20000 to 29999; if it clashes with a port already in use, Start
        // throws.
        var port = Random.Shared.Next(20000, 30000);
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        url = $"http://127.0.0.1:{port}/plain.bin";
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                // Chunked sending leaves out Content-Length, so the client cannot learn the size
                // up front.
                c.Response.SendChunked = true;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await c.Response.OutputStream.WriteAsync(body.AsMemory(0, body.Length / 2));
                        // The second half waits on the gate; with Task.CompletedTask it follows at
                        // once.
                        await gate;
                        await c.Response.OutputStream.WriteAsync(body.AsMemory(body.Length / 2));
                        c.Response.Close();
                    }
                    catch { c.Response.Abort(); } // the size probe lets go early
                });
            }
        });
        return http;
    }

    [Fact]
    public async Task A_server_without_ranges_gives_one_open_part()
    {
        var body = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        using var http = Plain(body, Task.CompletedTask, out var url);
        var d = D.Enqueue(url, "x", "", 0, "", "");
        Assert.True(await Until(() => d.Status is DlStatus.Done or DlStatus.Error), d.Error);
        var part = Assert.Single(d.Parts);
        // End below Start marks a single open-ended part, since neither the size nor range support
        // could be found.
        Assert.True(part.End < part.Start);
        Assert.Equal(body, await File.ReadAllBytesAsync(d.File));
        D.Remove(d, true);
    }

    [AvaloniaFact]
    public async Task A_page_that_throttles_changes_still_sees_the_last_download_end()
    {
        // The gate holds back the second half, so the download stays Running until it is released.
        var gate = new TaskCompletionSource();
        using var http = Plain(new byte[300_000], gate.Task, out var url);
        DlItem? d = null;
        DateTime drawn = default;
        var shown = DlStatus.Queued;
        // The detail page's rule: a change within 900 ms of its last redraw is dropped.
        void Draw() { if ((DateTime.Now - drawn).TotalMilliseconds < 900) return; drawn = DateTime.Now; shown = d!.Status; }
        D.Changed += Draw;
        d = D.Enqueue(url, "x", "", 0, "", "");
        Assert.True(await Ui.Until(() => shown == DlStatus.Running));
        var first = drawn;
        // Right after a running tick's redraw, the file ends.
        Assert.True(await Ui.Until(() => drawn > first));
        // Releasing the gate right after a redraw makes the Done change fall inside the 900 ms
        // window that Draw drops, so the next assertion passes only if another Changed arrives
        // after the window.
        gate.SetResult();
        Assert.True(await Ui.Until(() => shown == DlStatus.Done, 5), shown.ToString());
        D.Changed -= Draw;
        D.Remove(d, true);
    }
}
