/*
 * Builds a page that lists collections as clickable cards in a grid, with a name filter, a
 * four-way sort and a strip of top-rated collections above the grid. The constructor loads the
 * collection list once, stores it in _all and draws the grid. Only after that does LoadRatings
 * fetch IMDb ratings, write them onto each record's mutable Imdb field, fill _top and redraw. Draw
 * rebuilds the grid from _all on every filter or sort change, and each card or hero opens an
 * archive page filtered by its collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

/// <summary>صفحه‌ی کالکشن‌ها با همان سه قاب، امتیازات IMDb و مرتب‌سازی صفحه‌ی سایت.</summary>
public sealed class CollectionsPage : PageBase
{
    /// <summary>
    /// Selected sort segment: 0 keeps API order, 1 sorts by title count, 2 by IMDb rating and 3
    /// alphabetically; the segment callback sets it.
    /// </summary>
    private int _sort;
    private List<Coll> _all = new();
    private readonly AutoGrid _grid = new();
    private readonly StackPanel _top = new() { Spacing = 14 };
    /// <summary>
    /// Trimmed search text, where an empty string means no name filter.
    /// </summary>
    private string _q = "";

    public CollectionsPage()
    {
        Body.Children.Add(Cards.PageTitle("آرشیو کالکشن‌ها"));
        Body.Children.Add(_top);
        var box = U.Input("جستجو در نام کالکشن…");
        box.Width = 280;
        box.TextChanged += (_, _) => { _q = (box.Text ?? "").Trim(); Draw(); };
        Body.Children.Add(U.H2("همه‌ی کالکشن‌ها", "", U.Row(10, box,
            U.Seg(new[] { "جدیدترین", "پرعنوان\u200Cترین", "بهترین امتیاز", "الفبا" }, 0, k => { _sort = k; Draw(); }))));
        Body.Children.Add(_grid);
        Load(async () =>
        {
            var r = J.M(await Api.Instance.Collections());
            // Each item keeps its position i as Order so sort 0 can restore API order. Posters
            // drop empty strings, fall back to the single "poster" field when none remain, and are
            // capped at three, so five posters show only the first three.
            return J.L(r["data"]).Select(J.M).Select((j, i) => new Coll(J.I(j["id"]), J.S(j["name"]), J.S(j["slug"]), J.I(j["count"]),
                J.L(j["posters"]).Select(J.S).Where(x => x.Length > 0).DefaultIfEmpty(J.S(j["poster"])).Take(3).ToList(), i)).ToList();
        }, list =>
        {
            _all = list;
            Draw();
            // The task is not awaited, so the grid appears before any ratings arrive.
            _ = LoadRatings();
        }, _grid);
    }

    private async Task LoadRatings()
    {
        // Ratings come from a separate paged endpoint and are cached under "collImdb". At most 20
        // pages are read, stopping once p reaches the reported page count; for example, pages = 3
        // stops after page 3.
        var map = await Api.Instance.Cached("collImdb", async () =>
        {
            var m = new Dictionary<int, double>();
            for (int p = 1; p <= 20; p++)
            {
                var j = J.M(await Api.Instance.Get("/mobile/v2/lists/collections", new() { ["page"] = p.ToString() }));
                // A later page overwrites an earlier entry that has the same id.
                foreach (var r in J.L(j["data"]).Select(J.M)) m[J.I(r["id"])] = J.D(r["imdbRating"]);
                if (p >= J.I(j["pages"])) break;
            }
            return m;
        }, 60);
        // A collection missing from the map gets 0, which hides its IMDb chip and keeps it out of
        // the ranking.
        foreach (var c in _all) c.Imdb = map.TryGetValue(c.Id, out var v) ? v : 0;
        _top.Children.Clear();
        // The top strip needs a rating and at least two titles and takes the six highest; if none
        // qualify, _top stays empty.
        var ranked = _all.Where(c => c.Imdb > 0 && c.Count >= 2).OrderByDescending(c => c.Imdb).Take(6).ToList();
        if (ranked.Count > 0)
        {
            var hero = new WrapPanel();
            for (int i = 0; i < ranked.Count; i++)
            {
                var item = Hero(ranked[i], i + 1);
                item.Margin = new(0, 0, 16, 16);
                hero.Children.Add(item);
            }
            _top.Children.Add(U.H2("برترین کالکشن‌ها", "بر اساس میانگین امتیاز IMDb"));
            _top.Children.Add(hero);
        }
        // Ratings arrive after the first Draw, so the grid is redrawn: its cards show the IMDb
        // chips, and a grid sorted by rating takes its order.
        Draw();
    }

    private void Draw()
    {
        _grid.Children.Clear();
        IEnumerable<Coll> q = _all.Where(c => _q.Length == 0 || c.Name.Contains(_q, StringComparison.OrdinalIgnoreCase));
        // OrderBy is stable, so ties keep their API order.
        q = _sort switch { 1 => q.OrderByDescending(c => c.Count), 2 => q.OrderByDescending(c => c.Imdb), 3 => q.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase), _ => q.OrderBy(c => c.Order) };
        foreach (var c in q)
        {
            var card = Card(c);
            card.Margin = new(0, 0, 16, 18);
            _grid.Children.Add(card);
        }
        // The empty-state message appears only when the filter removed everything, not while the
        // list is still unloaded.
        if (_grid.Children.Count == 0 && _all.Count > 0) _grid.Children.Add(U.Empty("layers", "کالکشنی پیدا نشد."));
    }

    /// <summary>
    /// The category filter uses the numeric id when it is positive, otherwise the slug.
    /// </summary>
    private static void Open(Coll c) => MainWindow.Instance.Go(new ArchivePage("کالکشن " + c.Name,
        new Filters { Category = c.Id > 0 ? c.Id.ToString() : c.Slug }));
    private static Control Stack(List<string> posters, double w, double h)
    {
        var rot = new[] { -4.0, 2, -2 };
        // Posters overlap, each shifted by 0.58 of a width, so three posters at w = 72 need a
        // panel 72 + 2·72·0.58 ≈ 155.5 wide. They are added last to first so the first poster lies
        // on top, with tilts cycling −4, 2 and −2 degrees.
        var p = new Panel { Width = w + (posters.Count - 1) * w * .58, Height = h + 14 };
        for (int i = posters.Count - 1; i >= 0; i--)
        {
            var b = U.Img(posters[i], w, h, 10, (int)(w * 2));
            b.BoxShadow = BoxShadows.Parse("0 6 16 0 #59000000");
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Margin = new(i * w * .58, 0, 0, 0);
            b.RenderTransform = new Avalonia.Media.RotateTransform(rot[i % 3]);
            p.Children.Add(b);
        }
        return p;
    }

    private static Control Chips(Coll c)
    {
        var row = U.Row(8, U.Tag(Fa.Digits(c.Count) + " عنوان"));
        // The chip appears only for a positive rating, shown to one decimal (8.46 → "8.5") with
        // digits converted by Fa.Digits.
        if (c.Imdb > 0)
            row.Children.Add(new Border { Padding = new(8, 3), CornerRadius = new(8), Background = new SolidColorBrush(Color.Parse("#26F5C518")),
                Child = U.Row(5, U.T("IMDb", 11, FontWeight.Black, C.Gold, false, 0, true), U.T(Fa.Digits(c.Imdb.ToString("0.0")), 12, FontWeight.Bold, C.Gold)) });
        return row;
    }

    private static Control Hero(Coll c, int rank)
    {
        var poster = c.Posters.FirstOrDefault() ?? "";
        var bg = U.Img(poster, 440, 250, 20, 200);
        bg.Opacity = .22;
        // Blur is applied only when U.Img's child is an Image.
        if (bg.Child is Image im) im.Effect = new BlurEffect { Radius = 18 };
        var fg = U.Col(10, U.T(Fa.Digits(rank), 40, FontWeight.Black, new SolidColorBrush(Color.Parse("#4D6B98FF"))), Stack(c.Posters, 82, 122),
            U.T("کالکشن " + c.Name, 17, FontWeight.Black, maxLines: 1), Chips(c));
        fg.Margin = new(20, 12);
        var layers = new Panel();
        layers.Children.Add(bg);
        // A vertical gradient from faint to nearly opaque panel colour sits between the dimmed
        // background and the foreground.
        layers.Children.Add(new Border { Background = C.Grad(0, 0, 0, 1, ("#330F1C2E", 0), ("#F20F1C2E", 1)) });
        layers.Children.Add(fg);
        var hero = new Border { Width = 440, Height = 250, CornerRadius = new(20), ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#0F1C2E")), BorderBrush = C.Line2, BorderThickness = new(1),
            Child = layers };
        return U.Click(hero, () => Open(c), c.Name);
    }

    private static Control Card(Coll c)
    {
        var body = U.Col(10, Stack(c.Posters, 72, 106), U.T(c.Name, 14.5, FontWeight.Bold, null, false, 1, true), Chips(c));
        var card = new Border { Width = 260, Padding = new(16, 14), CornerRadius = new(18), Background = C.Soft,
            BorderBrush = C.Line, BorderThickness = new(1), Child = body };
        // Hovering swaps the border to the accent colour, and leaving restores it.
        card.PointerEntered += (_, _) => card.BorderBrush = C.Accent;
        card.PointerExited += (_, _) => card.BorderBrush = C.Line;
        return U.Click(card, () => Open(c), c.Name);
    }

    /// <summary>
    /// Imdb is a mutable field outside the positional members, filled in by LoadRatings after
    /// construction, where 0 means unrated.
    /// </summary>
    private sealed record Coll(int Id, string Name, string Slug, int Count, List<string> Posters, int Order) { public double Imdb; }
}
