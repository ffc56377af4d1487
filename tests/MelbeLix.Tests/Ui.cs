using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
