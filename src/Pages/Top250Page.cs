/*
 * Shows the IMDb top 250 movies or series as a header with a movies/series switch, a three-column
 * podium and a list of rows. The first page of results arrives through Load, then later pages are
 * fetched one after another and passed to the same local Render. Render shares the rendered
 * counter and both panels across every page. RankCard and RankBrush build the podium cards for the
 * top three ranks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

public sealed class Top250Page : PageBase
{
    /// <summary>
    /// The parameterless form shows movies.
    /// </summary>
    public Top250Page() : this(false) { }
    public Top250Page(bool series)
    {
        // The segmented control preselects index 1 for series. Picking a segment navigates to a
        // new page built for that kind rather than changing this one.
        Body.Children.Add(new Border
        {
            CornerRadius = new(24), Padding = new(28, 24), ClipToBounds = true, Margin = new(0, 6, 0, 0),
            Background = C.Grad(0, 0, 1, 1, ("#3A2A05", 0), ("#1A1408", 0.45), ("#0F1016", 1)),
            BorderBrush = new SolidColorBrush(Color.Parse("#40F5C518")), BorderThickness = new(1),
            Child = U.Bar(
                U.Col(6,
                    U.Row(10, new Border { Width = 52, Height = 52, CornerRadius = new(16), Background = new SolidColorBrush(Color.Parse("#33F5C518")),
                        Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { U.Icon("trophy", 26, C.Gold, 2) } } },
                        U.Col(2, U.T(series ? "۲۵۰ سریال برتر IMDb" : "۲۵۰ فیلم برتر IMDb", 28, FontWeight.Black), U.T("بهترین‌های تاریخ سینما به انتخاب کاربران IMDb؛ همه با زیرنویس فارسی در موویتک", 13, color: C.Text2)))),
                U.Seg(new[] { "فیلم‌ها", "سریال‌ها" }, series ? 1 : 0, k => MainWindow.Instance.Go(new Top250Page(k == 1)))),
        });
        var podium = new Grid { ColumnDefinitions = new("*,*,*") };
        var list = new StackPanel { Spacing = 10 };
        Body.Children.Add(podium); Body.Children.Add(list);
        // Counts items across all pages, so it gives a running position when an item carries no
        // rank of its own.
        int rendered = 0;
        void Render(IEnumerable<PostCard> items)
        {
            foreach (var p in items)
            {
                rendered++;
                // Rank prefers Top250, then Rank, then the running position; an item with both at
                // zero that is the twelfth one rendered gets rank 12.
                int rank = p.Top250 > 0 ? p.Top250 : p.Rank > 0 ? p.Rank : rendered;
                // The podium takes at most three items of rank 3 or less, and any further such
                // items fall through to the list. Its column index is the current child count, so
                // cards fill columns 0, 1 and 2 in arrival order, not in rank order.
                if (rank <= 3 && podium.Children.Count < 3)
                {
                    var el = RankCard(p, rank);
                    Grid.SetColumn(el, podium.Children.Count);
                    podium.Children.Add(el);
                }
                else
                {
                    var row = new Grid { ColumnDefinitions = new("74,Auto,*,Auto") };
                    // Ranks 1 to 10 get a larger number in the accent colour.
                    row.Children.Add(U.T(Fa.Digits(rank), rank <= 10 ? 30 : 24, FontWeight.Black,
                        rank <= 10 ? C.AccentText : C.Muted2));
                    var poster = U.Img(p.Poster, 58, 86, 10, 116);
                    Grid.SetColumn(poster, 1); row.Children.Add(poster);
                    var meta = U.Row(8);
                    if (p.Year.Length > 0) meta.Children.Add(U.Tag(Fa.Digits(p.Year)));
                    foreach (var g in p.Genres.Take(3)) meta.Children.Add(U.T(g, 12, color: C.Muted));
                    var mid = U.Col(5, U.T(p.En, 16, FontWeight.Bold, maxLines: 1),
                        p.FaTitle.Length > 0 ? U.T(p.FaTitle, 12.5, color: C.Muted2, maxLines: 1) : null, meta);
                    mid.Margin = new(16, 0); mid.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(mid, 2); row.Children.Add(mid);
                    // Parsing with the invariant culture reads "8.5" the same under any locale.
                    // The bar fills v/10, so 8.5 gives 0.85. If the text does not parse, the
                    // rating column is left out.
                    if (double.TryParse(p.Imdb, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                    {
                        var bar = U.Progress(v / 10d, 5, C.Grad(0, 0, 1, 0, ("#F5C518", 0), ("#FFDD66", 1)));
                        bar.Width = 120;
                        var right = U.Col(6, U.Row(6, U.T("IMDb", 11, FontWeight.Black, C.Gold, maxLines: 1),
                            U.T(Fa.Digits(p.Imdb), 18, FontWeight.Black)), bar);
                        right.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(right, 3); row.Children.Add(right);
                    }
                    // The id is copied to a local, so each click handler keeps its own item's
                    // value.
                    int id = p.Id;
                    var b = new Border { Padding = new(16, 10), CornerRadius = new(18), Background = C.Soft,
                        BorderBrush = C.Line, BorderThickness = new(1), Child = row };
                    // Hovering swaps the border to the accent colour, and leaving restores it.
                    b.PointerEntered += (_, _) => b.BorderBrush = C.Accent; b.PointerExited += (_, _) => b.BorderBrush = C.Line;
                    list.Children.Add(U.Click(b, () => Nav.Detail(id)));
                }
            }
        }
        Load(
            () => Api.Instance.Top250(series, 1),
            async first =>
            {
                // The first page is drawn before any further request is made.
                Render(first.items);
                // Pages 2 onward are fetched one at a time, capped at page 13 or at the reported
                // page count, whichever is smaller.
                for (int p = 2; p <= Math.Min(13, first.pages); p++)
                {
                    // The loop stops at the first empty page or any exception and keeps what is
                    // already rendered. With 20 reported pages, pages 2 to 13 are requested.
                    try { var x = await Api.Instance.Top250(series, p); if (x.items.Count == 0) break; Render(x.items); }
                    catch { break; }
                }
            }, list);
    }

    /// <summary>
    /// Rank 1 is gold, ranks 2 and 3 get fixed colours, and every other rank is muted.
    /// </summary>
    internal static IBrush RankBrush(int r) => r == 1 ? C.Gold : r == 2 ? new SolidColorBrush(Color.Parse("#D7DEE8"))
        : r == 3 ? new SolidColorBrush(Color.Parse("#E0A26A")) : C.Muted2;

    internal static Control RankCard(PostCard p, int rank)
    {
        // A NaN width lets the wide image stretch across the card.
        var img = U.Img(p.Wide, double.NaN, 230, 22, 900, Stretch.UniformToFill);
        img.HorizontalAlignment = HorizontalAlignment.Stretch;
        var c = U.Col(8,
            U.Row(10, U.T('#' + Fa.Digits(rank), 34, FontWeight.Black, RankBrush(rank)),
                p.Imdb.Length > 0 ? new Border { Padding = new(10, 4), CornerRadius = new(10), Background = new SolidColorBrush(Color.Parse("#CC000000")), Child = U.Imdb(p.Imdb) } : null),
            U.T(p.En, 20, FontWeight.Black, C.White, maxLines: 1),
            p.FaTitle.Length > 0 ? U.T(p.FaTitle + (p.Year.Length > 0 ? " · " + Fa.Digits(p.Year) : ""), 12.5, color: new SolidColorBrush(Color.Parse("#B3FFFFFF")), maxLines: 1) : null);
        c.VerticalAlignment = VerticalAlignment.Bottom; c.Margin = new(18, 0, 18, 16);
        // The panel stacks the image, a gradient that darkens toward the bottom, and the text
        // column anchored at the bottom. Rank 1 gets a thicker gold border.
        var card = new Border
        {
            Height = 230, CornerRadius = new(22), ClipToBounds = true, Margin = new(0, 18, 14, 4),
            BorderThickness = new(rank == 1 ? 2 : 1), BorderBrush = rank == 1 ? C.Gold : C.Line2,
            Child = new Panel
            {
                Children =
                {
                    img,
                    new Border { Background = C.Grad(0, 0, 0, 1, ("#00000000", 0.25), ("#F2000000", 1)) },
                    c
                }
            },
        };
        int id = p.Id;
        return U.Click(card, () => Nav.Detail(id), p.En);
    }
}
