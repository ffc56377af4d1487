using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Tests;

/// <summary>Drives the program's main window on the headless platform: waits, reads text, clicks.</summary>
static class Ui
{
    public static MainWindow Window()
    {
        var w = MainWindow.Instance ?? new MainWindow();
        w.Show();
        return w;
    }

    /// <summary>Runs the UI loop until the condition holds or the time is up.</summary>
    public static async Task<bool> Until(Func<bool> cond, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (cond()) return true;
            await Task.Delay(50);
        }
        return cond();
    }

    public static IEnumerable<TextBlock> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && !string.IsNullOrEmpty(t.Text));

    public static bool Shows(Visual root, string text) => Texts(root).Any(t => t.Text!.Contains(text));

    /// <summary>The text box whose placeholder starts with the given words.</summary>
    public static TextBox Box(Visual root, string watermark) =>
        root.GetVisualDescendants().OfType<TextBox>().First(b => $"{b.Watermark}".StartsWith(watermark));

    /// <summary>A left click, as a user makes it, on the middle of the visible text.</summary>
    public static void Click(Window w, string text)
    {
        var t = Texts(w).First(x => x.Text == text);
        // Brought well inside the view, clear of the window's bottom edge.
        t.BringIntoView(new Rect(0, -200, t.Bounds.Width, t.Bounds.Height + 400));
        w.UpdateLayout();
        var p = t.TranslatePoint(new Point(t.Bounds.Width / 2, t.Bounds.Height / 2), w)!.Value;
        w.MouseMove(p);
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>
/// A pass-through to the site stand-in that holds its answers until Open. The program is pointed
/// at it while a test runs, so that the user's next step lands while a request is still loading.
/// </summary>
sealed class HeldSite : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly TaskCompletionSource _open = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly string _site = AppConfig.SiteUrl;

    public HeldSite()
    {
        _listener.Start();
        var site = new Uri(_site);
        AppConfig.SiteUrl = $"https://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var server = new TcpClient();
                await server.ConnectAsync(site.Host, site.Port);
                _ = client.GetStream().CopyToAsync(server.GetStream());
                _ = _open.Task.ContinueWith(t => t.IsCanceled ? Task.Run(client.Close) : server.GetStream().CopyToAsync(client.GetStream()));
            }
        });
    }

    public void Open() => _open.TrySetResult();

    /// <summary>Points the program back at the stand-in and drops the held requests unanswered.</summary>
    public void Fail() { AppConfig.SiteUrl = _site; _open.TrySetCanceled(); }

    public void Dispose() { Open(); AppConfig.SiteUrl = _site; _listener.Stop(); }
}
