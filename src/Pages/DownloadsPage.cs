/*
 * Builds a downloads screen from the shared `Downloads` singleton and rebuilds it from scratch on
 * every call to `Draw`. `Draw` runs once a second while the page is in the visual tree, and again
 * after each user action. Items are split into finished and unfinished. The first running one
 * becomes a large hero panel, the other unfinished ones become queue rows, and finished ones
 * become poster cards that open the local file in the player. The selected segment filters which
 * of these sections appear, and removal goes through a confirmation dialog before the list is
 * redrawn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

/// <summary>صفحهٔ دانلودها: دانلود در حال اجرا، صف دانلود و فایل‌های آمادهٔ تماشا.</summary>
public sealed class DownloadsPage : PageBase
{
    /// <summary>
    /// Selected segment index: 0 shows every section, 1 hides the finished cards, 2 hides the hero
    /// and queue. It lives in a field because `Draw` recreates the segment control and must pass
    /// the selection back in.
    /// </summary>
    private int _tab;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public DownloadsPage()
    {
        // Each tick rebuilds the page so progress, speed and part bars stay current.
        _timer.Tick += (_, _) => Draw();
        // The timer runs only while the page is attached, so a page that is not shown does not
        // keep rebuilding its controls.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
        // The first build happens here so the page has content before the first tick.
        Draw();
    }

    private void Draw()
    {
        var dl = Downloads.Instance;
        // `Items` is copied once, so all three lists below come from the same snapshot.
        var items = dl.Items.ToList();
        var done = items.Where(d => d.Status == DlStatus.Done).ToList();
        var active = items.Where(d => d.Status != DlStatus.Done).ToList();
        // Only the first running item becomes the hero; any other running items stay in the queue
        // with a percentage chip.
        DlItem? hero = active.FirstOrDefault(d => d.Status == DlStatus.Running);
        var queue = active.Where(d => d != hero).ToList();

        // Everything is cleared and recreated on each call; no existing control is updated in
        // place.
        Body.Children.Clear();
        Body.Children.Add(Cards.PageTitle("دانلودها", U.Row(10,
            U.Seg(new[] { "همه " + Fa.Digits(items.Count), "در حال دانلود " + Fa.Digits(active.Count), "آماده‌ی تماشا " + Fa.Digits(done.Count) }, _tab,
                k => { _tab = k; Draw(); }, 38),
            U.Btn("پوشه", "folder", () => Nav.OpenUrl(dl.Folder), false, true),
            active.Count > 0 ? U.Btn("توقف همه", "pause", () => { dl.PauseAll(); Draw(); }, false, true) : null)));

        // The empty message checks all items, not the selected segment, so an empty segment shows
        // only the title bar.
        if (items.Count == 0)
        {
            Body.Children.Add(U.Empty("down", "هنوز چیزی دانلود نکرده‌اید؛ از باکس دانلود صفحه‌ی هر فیلم شروع کنید."));
            return;
        }

        if (_tab is not 2 && hero is not null)
            Body.Children.Add(Hero(hero));

        if (_tab is not 2 && queue.Count > 0)
        {
            var col = U.Col(10, U.H2("صف دانلود", Fa.Digits(dl.Parallel) + " فایل هم‌زمان"));
            foreach (var d in queue)
                col.Children.Add(QueueRow(d));
            Body.Children.Add(col);
        }

        if (_tab is not 1 && done.Count > 0)
        {
            var wrap = new WrapPanel();
            foreach (var d in done)
            {
                var card = DoneCard(d);
                card.Margin = new Thickness(0, 0, 18, 22);
                wrap.Children.Add(card);
            }
            Body.Children.Add(U.Col(0, U.H2("آماده‌ی تماشا", "آفلاین، بدون اینترنت"), wrap));
        }
    }

    /// <summary>
    /// At or above 1 MiB/s the speed is shown in MB/s with one decimal, otherwise in whole KB/s;
    /// e.g. 1,572,864 gives "1.5 MB/s" and 512,000 gives "500 KB/s".
    /// </summary>
    private static string Speed(double bps) =>
        bps >= 1024.0 * 1024 ? $"{bps / 1048576:0.0} MB/s" : $"{bps / 1024:0} KB/s";

    private Control Hero(DlItem d)
    {
        var root = new Panel();
        // An empty backdrop string skips the image. `NaN` height with `Stretch` lets the image
        // fill the whole hero rather than a fixed height.
        if (d.Backdrop.Length > 0)
        {
            var bg = U.Backdrop(d.Backdrop, 0.22);
            bg.Height = double.NaN;
            bg.VerticalAlignment = VerticalAlignment.Stretch;
            root.Children.Add(bg);
        }
        // A dark horizontal gradient over the backdrop keeps the text readable.
        root.Children.Add(new Border { Background = C.Grad(1, 0, 0, 0, ("#E60D0E12", 0d), ("#8C0D0E12", 1d)) });

        var chart = new SparkLine(d.SpeedHistory.ToList()) { Height = 64 };
        var parts = new Grid { Height = 64 };
        var list = d.Parts.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            parts.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var p = list[i];
            // Part ranges are inclusive, so Start 0 and End 1023 give 1024 bytes. When End is
            // below Start, the whole download size is used, at least 1 so the division below never
            // divides by zero.
            long len = p.End >= p.Start ? p.End - p.Start + 1 : Math.Max(1, d.Total);
            double r = Math.Clamp(p.Done / (double)len, 0d, 1d);
            // The bar grows from the bottom of a 46-pixel track: r = 0.5 gives 23 pixels. A
            // finished part (r = 1) switches to the green gradient.
            var bar = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 46 * r,
                CornerRadius = new CornerRadius(8),
                Background = r >= 1 ? C.Grad(0, 1, 0, 0, ("#1FA971", 0d), ("#34D399", 1d)) : C.Grad(0, 1, 0, 0, ("#4E5BEA", 0d), ("#8F9BFF", 1d))
            };
            var track = new Panel { Height = 46 };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = C.Soft2 });
            track.Children.Add(bar);
            // The int cast truncates, so 99.9% shows as 99.
            var col = U.Col(4, track, U.T(Fa.Digits((int)(r * 100)) + "٪", 10.5, FontWeight.Normal, C.Muted));
            ((TextBlock)col.Children[1]).HorizontalAlignment = HorizontalAlignment.Center;
            col.Margin = new Thickness(3, 0);
            // Each part gets an equal star-sized column, so the bars share the box width evenly.
            Grid.SetColumn(col, i);
            parts.Children.Add(col);
        }

        var info = U.Col(14,
            U.Bar(U.Col(2,
                U.T("در حال دانلود", 12, FontWeight.Bold, C.AccentText),
                U.T(d.Title, 24, FontWeight.Black, maxLines: 1),
                U.T(d.Subtitle, 12.5, FontWeight.Normal, C.Muted2)),
                U.Row(8,
                    U.Btn("توقف", "pause", () => { Downloads.Instance.Pause(d); Draw(); }),
                    U.IconBtn("x", () => Remove(d), "لغو و حذف")), 12),
            U.Bar(U.Row(12,
                U.T(Fa.Digits((int)(d.Progress * 100)) + "٪", 40, FontWeight.Black),
                U.T(d.Total > 0 ? Fa.Bytes(d.Received) + " از " + Fa.Bytes(d.Total) : Fa.Bytes(d.Received), 14, FontWeight.Normal, C.Muted2, maxLines: 1)),
                d.Remaining > TimeSpan.Zero ? U.T(Fa.Left(d.Remaining), 14, FontWeight.Bold) : null, 12),
            U.Progress(d.Progress, 10));

        // The speed box gets 1.2 shares of the width to the parts box's 1.
        var dash = new Grid { ColumnDefinitions = new ColumnDefinitions("1.2*,*") };
        var speedBox = U.Box(U.Col(6,
            U.Bar(U.T("سرعت", 12, FontWeight.Normal, C.Muted), U.T(Speed(d.Speed), 20, FontWeight.Black, maxLines: 1), 12),
            chart), new SolidColorBrush(Color.Parse("#40000000"), 1), 16, new Thickness(14, 12), C.Line);
        var partBox = U.Box(U.Col(10,
            U.T(Fa.Digits(list.Count) + " اتصال هم‌زمان", 12, FontWeight.Normal, C.Muted), parts),
            new SolidColorBrush(Color.Parse("#40000000"), 1), 16, new Thickness(14, 12), C.Line);
        partBox.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(partBox, 1);
        dash.Children.Add(speedBox);
        dash.Children.Add(partBox);
        info.Children.Add(dash);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*") };
        // The poster column is fixed at 170 wide, and the info column takes the rest.
        grid.Children.Add(U.Img(d.Poster, 170, double.NaN, 0, 340, Stretch.UniformToFill));
        var right = new Border { Padding = new Thickness(24, 20), Child = info };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        root.Children.Add(grid);

        return new Border { CornerRadius = new CornerRadius(20), ClipToBounds = true,
            BorderBrush = C.Line2, BorderThickness = new Thickness(1), Background = C.Glass, Child = root };
    }

    private Control QueueRow(DlItem d)
    {
        // The chip text and colour follow the status. Any status not listed falls to the error
        // case; finished items never get here because the queue holds only unfinished ones.
        var (chip, chipBrush) = d.Status switch
        {
            DlStatus.Paused => ("متوقف", C.Warn),
            DlStatus.Queued => ("در صف", C.Muted),
            DlStatus.Running => (Fa.Digits((int)(d.Progress * 100)) + "٪", C.Accent),
            _ => ("خطا", C.Bad),
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(U.Img(d.Poster, 46, 68, 9, 92, Stretch.UniformToFill));
        var mid = U.Col(6,
            U.Bar(U.Row(10, U.T(d.Title, 14.5, FontWeight.Bold, maxLines: 1), U.T(d.Subtitle, 12, FontWeight.Normal, C.Muted)),
                new Border { BorderBrush = chipBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(7, 0), Child = U.T(chip, 11.5, FontWeight.Bold, chipBrush) }, 12),
            U.Progress(d.Progress, 5, d.Status == DlStatus.Running ? null : chipBrush),
            U.T(d.Status == DlStatus.Error ? d.Error : d.Total > 0 ? Fa.Bytes(d.Received) + " از " + Fa.Bytes(d.Total) : "منتظر نوبت", 12, FontWeight.Normal, C.Muted));
        mid.Margin = new Thickness(14, 0);
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        // Paused and failed items both call `Resume`, with different label and icon; every other
        // status gets a pause button instead.
        var ops = U.Row(8,
            d.Status is DlStatus.Paused or DlStatus.Error
                ? U.Btn(d.Status == DlStatus.Paused ? "ادامه" : "تلاش دوباره",
                    d.Status == DlStatus.Paused ? "play" : "refresh", () => { Downloads.Instance.Resume(d); Draw(); })
                : U.IconBtn("pause", () => { Downloads.Instance.Pause(d); Draw(); }, "توقف"),
            U.IconBtn("x", () => Remove(d), "حذف"));
        Grid.SetColumn(ops, 2);
        grid.Children.Add(ops);
        return new Border { Padding = new Thickness(14, 12), CornerRadius = new CornerRadius(16),
            Background = C.Soft, BorderBrush = C.Line, BorderThickness = new Thickness(1), Child = grid };
    }

    private Control DoneCard(DlItem d)
    {
        var poster = new Panel { Width = 180, Height = 266 };
        poster.Children.Add(U.Img(d.Poster, 180, 266, 16, 360, Stretch.UniformToFill));
        poster.Children.Add(new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
            Background = C.AccentGrad, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Panel { Children = { U.Icon("play", 22, C.White, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        // Clicking the poster opens the player on the downloaded file path, marked as local.
        var playable = U.Click(poster, () => MainWindow.Instance.OpenPlayer(new PlayRequest
        {
            PostId = d.PostId, Title = d.Title, Subtitle = d.Subtitle, Url = d.File, IsLocal = true, Backdrop = d.Backdrop
        }));
        var col = U.Col(6, playable, U.T(d.Title, 13.5, FontWeight.Bold, maxLines: 1),
            U.Bar(U.T($"{d.Subtitle} · {Fa.Bytes(d.Total)}", 11.5, FontWeight.Normal, C.Muted, maxLines: 1),
                U.Row(4, U.IconBtn("folder", () => Nav.OpenUrl(Path.GetDirectoryName(d.File) ?? ""), "باز کردن پوشه", 32, 14),
                    U.IconBtn("trash", () => Remove(d), "حذف فایل", 32, 14)), 12));
        col.Width = 180;
        return col;
    }

    /// <summary>
    /// Only the confirm button removes the item, passing true to `Remove`, then closes the dialog
    /// and redraws; cancel just closes the dialog.
    /// </summary>
    private void Remove(DlItem d)
    {
        var ops = U.Row(10, U.Btn("انصراف", null, () => MainWindow.Instance.CloseDialog()),
            U.Btn("حذف", "trash", () => { Downloads.Instance.Remove(d, true); MainWindow.Instance.CloseDialog(); Draw(); }, false,
                true, null, new SolidColorBrush(Color.Parse("#CCE5484D"), 1)));
        ops.HorizontalAlignment = HorizontalAlignment.Right;
        var dialog = U.Col(14,
            U.T("حذف دانلود", 19, FontWeight.Black),
            U.T($"«{d.Title} — {d.Subtitle}» و فایلش از کامپیوتر پاک شود؟", 14, FontWeight.Normal, C.Text2, true),
            ops);
        MainWindow.Instance.ShowDialog(dialog, 460);
    }
}

/// <summary>نمودار خطی سرعت دانلود با سطح رنگی زیر آن.</summary>
public sealed class SparkLine : Control
{
    /// <summary>
    /// `Hero` passes a fresh copy of the speed history on each redraw, so the chart holds that
    /// snapshot.
    /// </summary>
    private readonly List<double> _v;
    public SparkLine(List<double> v) => _v = v;

    public override void Render(DrawingContext ctx)
    {
        // At least two samples are needed, because the x step below divides by Count - 1.
        if (_v.Count < 2) return;
        double w = Bounds.Width, h = Bounds.Height;
        // The floor of 1 prevents a division by zero when every sample is 0; the line then sits at
        // the bottom.
        double max = Math.Max(1, _v.Max());
        var geo = new StreamGeometry();
        var area = new StreamGeometry();
        using (var c = geo.Open())
        using (var a = area.Open())
        {
            for (int i = 0; i < _v.Count; i++)
            {
                // The x position runs from the right edge to the left: with 5 samples and width
                // 200, i = 0 is at 200 and i = 4 at 0, so the newest sample is at the right.
                double x = w - i * w / (_v.Count - 1);
                // Indexing from the end keeps i = 0 on the newest sample. Scaling by h - 4 rather
                // than h leaves a small margin at the top, so the 2.2-wide stroke at the peak is
                // not cut off.
                double y = h - (_v[^(1 + i)] / max) * (h - 4);
                if (i == 0) { c.BeginFigure(new Point(x, y), false); a.BeginFigure(new Point(x, h), true); a.LineTo(new Point(x, y)); }
                else { c.LineTo(new Point(x, y)); a.LineTo(new Point(x, y)); }
            }
            c.EndFigure(false);
            a.LineTo(new Point(0, h));
            a.EndFigure(true);
        }
        // The area is filled before the line is stroked, so the line is drawn on top of the fill.
        ctx.DrawGeometry(C.Grad(0, 0, 0, 1, ("#737F8CFF", 0d), ("#007F8CFF", 1d)), null, area);
        ctx.DrawGeometry(null, new Pen(new SolidColorBrush(Color.Parse("#9BA6FF")), 2.2), geo);
    }
}
