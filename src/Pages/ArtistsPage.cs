/*
 * Shows a searchable grid of artist cards that keeps loading pages as the user scrolls. The
 * constructor, each settled search change and each scroll near the bottom all call More, which
 * runs only one request at a time and stops once the server reports no further pages. Clicking a
 * card opens an archive filtered to that artist's id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;
using static MelbeLix.UI.U;

namespace MelbeLix.Pages;

public sealed class ArtistsPage : PageBase
{
    private readonly AutoGrid _grid = new();
    /// <summary>
    /// Sits below the grid and holds the loading indicator, the empty-result message or an error
    /// text.
    /// </summary>
    private readonly StackPanel _more = new();
    /// <summary>
    /// Counts the pages already shown, so each request asks for _page + 1.
    /// </summary>
    private int _page = 0;
    private string _q = "";
    private bool _hasMore = true;
    private bool _busy = false;

    public ArtistsPage()
    {
        CancellationTokenSource? cts = null;
        var box = Input("جستجوی هنرمند (انگلیسی)…");
        box.Width = 300;
        box.TextChanged += async (_, __) =>
        {
            // Each keystroke cancels the pending delay, so only a change followed by 350 ms of
            // quiet resets the list and reloads.
            cts?.Cancel(); cts = new CancellationTokenSource();
            try { await Task.Delay(350, cts.Token); }
            catch { return; }
            _q = (box.Text ?? "").Trim(); _page = 0; _hasMore = true;
            _grid.Children.Clear(); _more.Children.Clear(); _ = More();
        };
        Body.Children.Add(Cards.PageTitle("هنرمندان", box));
        Body.Children.Add(_grid);
        Body.Children.Add(_more);
        ((ScrollViewer)Content!).ScrollChanged += (s, e) =>
        {
            var sv = (ScrollViewer)s!;
            // Loads more once the view is within 600 pixels of the end: with extent 2000 and
            // viewport 800, any offset above 600 triggers it.
            if (sv.Offset.Y > sv.Extent.Height - sv.Viewport.Height - 600) _ = More();
        };
        _ = More();
    }
    private async Task More()
    {
        if (_busy || !_hasMore) return;
        _busy = true;
        var loading = Loading(); _more.Children.Add(loading);
        var q = _q;
        var page = _page;
        // The query may change while the request is in flight, or change and come back, which
        // restarts paging below this page. A stale page or error is not shown, and a stale page
        // does not advance _page. The reset's own load was turned away as busy, so the load for
        // the current query starts once this one ends.
        bool Stale() => q != _q || _page < page;
        try
        {
            var (list, hasMore) = await Api.Instance.Artists(q, page + 1);
            if (Stale()) return;
            _page++; _hasMore = hasMore;
            foreach (var a in list) _grid.Children.Add(Card(a));
            // Only true when nothing has been added at all, so the message appears for an empty
            // search rather than at the end of the paging.
            if (_grid.Children.Count == 0)
                _more.Children.Add(U.Empty("user", "هنرمندی پیدا نشد؛ نام هنرمند را انگلیسی بنویسید (مثل Brad Pitt)."));
        }
        catch (Exception e) { if (!Stale()) _more.Children.Add(U.T(e.Message, 13, color: C.Muted)); }
        finally { _more.Children.Remove(loading); _busy = false; if (Stale()) _ = More(); }
    }
    public static Control Card(JsonObject j)
    {
        string name = J.S(j["name"]);
        int id = J.I(j["id"]);
        var img = Img(J.S(j["image"]), 110, 110, 55, 220, Stretch.UniformToFill);
        img.HorizontalAlignment = HorizontalAlignment.Center;
        var n = U.T(name, 13, FontWeight.Bold, maxLines: 2);
        n.TextAlignment = TextAlignment.Center;
        var cnt = U.T(Fa.Digits(J.I(j["count"])) + " اثر", 11.5, color: C.Muted);
        cnt.HorizontalAlignment = HorizontalAlignment.Center;
        var sp = U.Col(8, img, n, cnt);
        sp.Width = 130; sp.Margin = new Thickness(0, 0, 14, 18);
        // The numeric id is passed as text in the Actor filter.
        return U.Click(sp, () => MainWindow.Instance.Go(new ArchivePage(name, new Filters { Actor = id.ToString() })));
    }
}
