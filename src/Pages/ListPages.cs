/*
 * Builds two list pages that fetch through Api.Instance and render through the inherited Load
 * helper, which takes a fetch function, a callback for the result, and the panel given last. Box
 * office items become ranked rows of rank, poster, titles and money figures. Oscar items go into a
 * card grid. Both pages show an empty-state placeholder instead when the result has no items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

public sealed class BoxOfficePage : PageBase
{
    public BoxOfficePage()
    {
        Body.Children.Add(Cards.PageTitle("باکس آفیس"));
        var list = new StackPanel { Spacing = 10 };
        Body.Children.Add(list);
        Load(() => Api.Instance.BoxOffice(), items =>
        {
            // An empty result adds only the placeholder and returns, so no rows are built.
            if (items.Count == 0) { list.Children.Add(U.Empty("chart", "اطلاعات باکس آفیس ثبت نشده.")); return; }
            int i = 0;
            foreach (var it in items)
            {
                // The counter is incremented before use, so ranks start at 1, and only ranks 1 to
                // 3 get the gold colour.
                i++;
                var p = PostCard.From(it);
                // Each figure falls back to an alternate key when the primary key yields an empty
                // string; for example, an empty "weekend" with a filled "weekend_gross" shows the
                // latter.
                string weekend = J.S(it["weekend"]).Length > 0 ? J.S(it["weekend"]) : J.S(it["weekend_gross"]);
                string gross   = J.S(it["gross"]).Length > 0 ? J.S(it["gross"]) : J.S(it["total_gross"]);
                string weeks   = J.S(it["weeks"]);
                var row = new Grid { ColumnDefinitions = new("60,Auto,*,Auto") };
                row.Children.Add(U.T(Fa.Digits(i), 26, FontWeight.Black, i <= 3 ? C.Gold : C.Muted2));
                var poster = U.Img(p.Poster, 54, 80, 10, 108);
                Grid.SetColumn(poster, 1); row.Children.Add(poster);
                var mid = U.Col(4,
                    U.T(p.En.Length > 0 ? p.En : J.S(it["title"]), 15, FontWeight.Bold, maxLines: 1),
                    U.T(p.FaTitle, 12.5, color: C.Muted));
                mid.Margin = new(16, 0);
                Grid.SetColumn(mid, 2); row.Children.Add(mid);
                // An empty figure yields null in place of its line, so the column can hold
                // anywhere from zero to three lines.
                var right = U.Col(2,
                    weekend.Length > 0 ? U.T("آخر هفته: " + weekend, 13, FontWeight.Bold, C.Ok) : null,
                    gross.Length > 0 ? U.T("کل فروش: " + gross, 12.5, color: C.Muted2) : null,
                    weeks.Length > 0 ? U.T(Fa.Digits(weeks) + " هفته", 12, color: C.Muted) : null);
                Grid.SetColumn(right, 3); row.Children.Add(right);
                var b = new Border { Padding = new(14, 10), CornerRadius = new(16), Background = C.Soft, BorderBrush = C.Line, BorderThickness = new(1), Child = row };
                // Only rows with a positive id open the detail page; the others are added as a
                // plain border.
                list.Children.Add(p.Id > 0 ? U.Click(b, () => Nav.Detail(p.Id)) : b);
            }
        }, list);
    }
}

public sealed class OscarPage : PageBase
{
    public OscarPage()
    {
        Body.Children.Add(Cards.PageTitle("برندگان اسکار"));
        var host = new StackPanel();
        Body.Children.Add(host);
        Load(() => Api.Instance.Oscar(), items => host.Children.Add(items.Count == 0
            ? U.Empty("star", "چیزی ثبت نشده.") : Cards.Grid(items, 168)), host);
    }
}
