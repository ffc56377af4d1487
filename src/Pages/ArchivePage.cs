using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

/// <summary>
/// Paged title grid for one filter set, with a sort switcher that restarts paging from the first
/// page.
/// </summary>
public sealed class ArchivePage : PageBase
{
    static readonly (string v, string label)[] Sorts =
    {
        ("", "پیش‌فرض"), ("newest", "جدیدترین"), ("updated", "به‌روزشده"), ("imdb_score", "امتیاز IMDb"),
    };

    readonly string _title;
    readonly Filters _f;
    readonly AutoGrid _grid = new();
    readonly StackPanel _more = new();
    int _page, _max = 1;
    bool _busy;

    public ArchivePage(string title, Filters f)
    {
        _title = title;
        _f = f;
        Draw();
        // بارگذاری صفحهٔ بعد وقتی کاربر نزدیک انتهای لیست است.
        ((ScrollViewer)Content).ScrollChanged += (s, e) =>
        {
            var sv = (ScrollViewer)s;
            // Asks for the next page once the offset is within 700 pixels of the bottom; More
            // ignores repeat calls while busy or after the last page.
            if (sv.Offset.Y > sv.Extent.Height - sv.Viewport.Height - 700) _ = More();
        };
    }

    void Draw()
    {
        Body.Children.Clear();
        // An unknown sort value falls back to the first entry, since FindIndex returns -1.
        var idx = System.Math.Max(0, System.Array.FindIndex(Sorts, x => x.v == _f.Sort));
        Body.Children.Add(Cards.PageTitle(_title, U.Seg(Sorts.Select(s => s.label).ToArray(), idx, k =>
        {
            _f.Sort = Sorts[k].v;
            _page = 0;
            _max = 1;
            _grid.Children.Clear();
            _more.Children.Clear();
            Draw();
        })));
        Body.Children.Add(_grid);
        Body.Children.Add(_more);
        _ = More();
    }

    async System.Threading.Tasks.Task More()
    {
        if (_busy || _page >= _max) return;
        _busy = true;
        Control loading = U.Loading();
        _more.Children.Add(loading);
        var sort = _f.Sort;
        var page = _page;
        // A sort picked while this page loaded cleared the grid and was turned away as busy: the
        // old sort's page or error is dropped, as is a later page when the sort was picked and
        // taken back, and the current sort loads from its first page once this call ends.
        bool Stale() => sort != _f.Sort || _page < page;
        try
        {
            var (list, max) = await Api.Instance.Archive(_f, page + 1);
            if (Stale()) return;
            _page++;
            // When the server reports no page count, the current page is treated as the last, so
            // scrolling stops requesting.
            _max = max < 1 ? _page : max;
            foreach (var p in list)
            {
                // حفظ نوع فرم
                if (_f.Type == "series") p.IsSeries = true;
                // Anime from either the type or the genre filter is also marked as a series.
                if (_f.Type == "anime" || _f.Genre == "anime") { p.Anime = true; p.IsSeries = true; }
                var c = Cards.Poster(p, 168);
                c.Margin = new Avalonia.Thickness(0, 0, 18, 24);
                _grid.Children.Add(c);
            }
            if (_grid.Children.Count == 0)
                _more.Children.Add(U.Empty("film", "چیزی پیدا نشد."));
        }
        catch (Exception ex) { if (!Stale()) _more.Children.Add(U.T(ex.Message, 13, FontWeight.Normal, C.Muted)); }
        // Runs after success, a caught error and a dropped page, so the loader is always removed
        // and paging can continue.
        finally
        {
            _more.Children.Remove(loading);
            _busy = false;
            if (Stale()) _ = More();
        }
    }
}
