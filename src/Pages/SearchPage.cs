/*
 * Builds a search screen that turns typed text, a content-type segment and an optional advanced
 * filter panel into a paged grid of poster cards loaded through Api.Instance. The text box, search
 * button, type segment and filter buttons all lead to Run, which resets paging and increments _run
 * before calling More. The scroll handler also calls More, which loads one page at a time and
 * appends cards. BuildAdvanced loads the filter terms asynchronously and writes each choice
 * straight into the shared Filters object _f, which More reads on the next load. Summary recounts
 * the active filters after each change in the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

public sealed class SearchPage : PageBase
{
    /// <summary>
    /// Indexed by _type; the segment handler maps index 1 to 3 to a type slug and index 0 to an
    /// empty slug, which means no type restriction.
    /// </summary>
    static readonly string[] Types = { "همه", "فیلم", "سریال", "انیمه" };
    readonly TextBox _box;
    /// <summary>
    /// _res holds the poster grid followed by _more, which carries the loading indicator, the
    /// empty-result message or the error below the cards.
    /// </summary>
    readonly StackPanel _res = new() { Spacing = 20 }, _more = new();
    readonly AutoGrid _grid = new();
    readonly Filters _f;
    readonly StackPanel _adv = new() { Spacing = 12, IsVisible = false };
    int _type;
    int _page;
    /// <summary>
    /// _page and _max both start at 0, so More returns at once until Run sets _max to 1; scrolling
    /// before any search loads nothing.
    /// </summary>
    int _max;
    /// <summary>
    /// Generation counter that Run increments; More compares its own copy against it to detect that
    /// a newer search has replaced it.
    /// </summary>
    int _run;
    bool _busy;
    /// <summary>
    /// _q is the trimmed query captured by Run. _yearLabel is the display name of the chosen year,
    /// used to narrow text-search results locally.
    /// </summary>
    string _q = "", _yearLabel = "";

    public SearchPage(string q = "", Filters? f = null, int type = 0, bool advanced = false)
    {
        _f = f ?? new Filters();
        _type = type;
        _box = U.Input("نام فیلم یا سریال (فارسی یا انگلیسی) یا شناسه IMDb", q);
        _box.Height = 52;
        _box.FontSize = 16;
        // Registered for the tunnel phase so the page sees Enter on its way down to the box;
        // marking it handled stops the key from being processed further.
        _box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Run();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Body.Children.Add(Cards.PageTitle("جستجو"));
        // نوار جستجوی عمومی — دکمهٔ «جستجوی پیشرفته» کنارش
        var row = new Grid { ColumnDefinitions = new("*,Auto,Auto") };
        row.Children.Add(_box);
        var go = U.Btn("جستجو", "search", Run, accent: true);
        go.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(go, 1);
        row.Children.Add(go);
        var advBtn = U.Btn("جستجوی پیشرفته", "filter", () => _adv.IsVisible = !_adv.IsVisible);
        advBtn.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(advBtn, 2);
        row.Children.Add(advBtn);
        Body.Children.Add(row);
        // فقط بخش‌ها
        Body.Children.Add(U.Seg(Types, _type, k =>
        {
            _type = k;
            // Changing the segment rewrites _f.Type and starts a new search straight away.
            _f.Type = k switch { 1 => "movie", 2 => "series", 3 => "anime", _ => "" };
            Run();
        }, 38));
        // پنل جستجوی پیشرفته
        Body.Children.Add(_adv);
        // The panel starts open when the caller asks for it, or when the Filters passed in already
        // carry a filter value.
        _adv.IsVisible = advanced || HasFilters();
        // Not awaited: the constructor finishes first, and the panel is filled once the terms
        // arrive.
        _ = BuildAdvanced();
        // نتایج
        _res.Children.Add(_grid);
        _res.Children.Add(_more);
        Body.Children.Add(_res);
        ((ScrollViewer)Content!).ScrollChanged += (s, e) =>
        {
            var sv = (ScrollViewer)s!;
            // Loads the next page once the view is within 700 pixels of the bottom; for example,
            // with Extent 3000 and Viewport 800 it fires when Offset.Y passes 1500. The guards in
            // More stop repeated calls while a page is loading or after the last page.
            if (sv.Offset.Y > sv.Extent.Height - sv.Viewport.Height - 700) _ = More();
        };
        if (q.Length > 0 || HasFilters())
            Run();
        else
            _more.Children.Add(U.Empty("search", "اسم فیلم، سریال یا هنرمند را بنویسید؛ یا از «جستجوی پیشرفته» با ژانر، کشور، سال و امتیاز بگردید."));
        AttachedToVisualTree += (_, _) => _box.Focus();
    }

    /// <summary>
    /// Sort and Type are not counted, so with empty text, choosing only a sort or a type does not
    /// let Run start a search.
    /// </summary>
    bool HasFilters() => _f.Genre.Length > 0 || _f.Country.Length > 0 || _f.Year.Length > 0 || _f.Score.Length > 0
                         || _f.Dubbed || _f.Subtitle || _f.Online;

    async Task BuildAdvanced()
    {
        _adv.Children.Clear();
        JsonObject terms;
        try
        {
            terms = await Api.Instance.SearchTerms();
        }
        catch
        {
            _adv.Children.Add(U.T("فیلترها دریافت نشد.", 13, FontWeight.Normal, C.Muted));
            return;
        }

        // Reads the array under key into name/slug pairs, taking term_id instead of term_slug when
        // id is true, and drops entries whose name is empty.
        List<(string Name, string Slug)> Terms(string key, bool id = false) =>
            J.L(terms[key]).Select(n => J.M(n))
                .Select(x => (Name: J.S(x["term_name"]), Slug: id ? J.S(x["term_id"]) : J.S(x["term_slug"])))
                .Where(x => x.Name.Length > 0).ToList();

        // Adds a leading "all" entry with an empty slug. The initial index is that of the current
        // slug, falling back to 0 when the slug is empty or not found. Picking index 0, or no
        // item, writes empty strings through set.
        Control Sel(string label, string icon, List<(string Name, string Slug)> items, Func<string> get, Action<string, string> set)
        {
            var all = new List<(string Name, string Slug)> { ("همه", "") };
            all.AddRange(items);
            var cb = new ComboBox
            {
                ItemsSource = all.Select(x => x.Name).ToList(),
                SelectedIndex = Math.Max(0, all.FindIndex(x => x.Slug == get() && x.Slug.Length > 0)),
                MaxDropDownHeight = 380, Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = C.Soft2, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), FontSize = 14
            };
            cb.SelectionChanged += (_, _) =>
            {
                (string Name, string Slug) sel = cb.SelectedIndex <= 0 ? ("", "") : all[cb.SelectedIndex];
                set(sel.Slug, sel.Name);
                Summary();
            };
            var col = U.Col(6, U.Row(6, U.Icon(icon, 14, C.Muted2, 2), U.T(label, 12.5, FontWeight.Bold, C.Muted2)), cb);
            col.Margin = new Thickness(0, 0, 12, 12);
            return col;
        }

        // Orders year names descending as strings, so among four-digit years "2024" comes before
        // "2019".
        var years = Terms("year", true).OrderByDescending(x => x.Name).ToList();
        // Names containing an underscore are dropped, and the others are shown with an "IMDb "
        // prefix.
        var scores = Terms("score").Where(x => !x.Name.Contains('_')).Select(x => (Name: "IMDb " + x.Name, Slug: x.Slug)).ToList();
        // The key becomes the slug and the value the name; the "default" key maps to an empty slug
        // and is then removed, leaving Sel's "all" entry to stand for the default order.
        var sorts = J.M(terms["sort_options"]).Select(kv => (Name: J.S(kv.Value), Slug: kv.Key == "default" ? "" : kv.Key)).Where(x => x.Slug.Length > 0).ToList();
        var grid = new Grid { ColumnDefinitions = new("*,*,*,*,*") };
        Control[] combos =
        [
            Sel("ژانر", "grid", Terms("genres"), () => _f.Genre, (v, _) => _f.Genre = v),
            Sel("کشور", "globe", Terms("country"), () => _f.Country, (v, _) => _f.Country = v),
            Sel("سال انتشار", "cal", years, () => _f.Year, (v, l) => { _f.Year = v; _yearLabel = l; }),
            Sel("امتیاز IMDb", "star", scores, () => _f.Score, (v, _) => _f.Score = v),
            Sel("مرتب\u200Cسازی", "sort", sorts, () => _f.Sort, (v, _) => _f.Sort = v),
        ];
        for (var n = 0; n < combos.Length; n++)
        {
            Grid.SetColumn(combos[n], n);
            grid.Children.Add(combos[n]);
        }
        // سؤیچ‌های فیلتر
        var switches = new WrapPanel();
        (string Label, string Icon, Func<bool> Get, Action<bool> Set)[] toggles =
        [
            ("دوبله فارسی", "mic", () => _f.Dubbed, v => _f.Dubbed = v),
            ("زیرنویس فارسی", "cc", () => _f.Subtitle, v => _f.Subtitle = v),
            ("پخش آنلاین", "play", () => _f.Online, v => _f.Online = v),
        ];
        foreach (var (label, icon, get, set) in toggles)
        {
            var pill = new Border
            {
                Padding = new Thickness(14, 8), CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0)
            };
            // Redraws the pill from the current filter value; it runs once at creation and again
            // after each click.
            void Refresh()
            {
                var on = get();
                pill.Background = on ? C.AccentSoft : C.Soft2;
                pill.BorderBrush = on ? C.Accent : C.Line2;
                pill.Child = U.Row(7, U.Icon(on ? "ok" : icon, 14, on ? C.AccentText : C.Text2),
                    U.T(label, 13, FontWeight.Bold, on ? C.AccentText : C.Text2));
            }

            Refresh();
            // A click only flips the flag and updates the count; no search runs until the user
            // presses "show results" or Enter.
            switches.Children.Add(U.Click(pill, () =>
            {
                set(!get());
                Refresh();
                Summary();
            }));
        }

        // Rebuilds the page with a fresh Filters that keeps only the chosen type, and with the
        // typed text and an open panel.
        var actions = U.Row(10, U.Btn("پاک کردن همه", "x", () => MainWindow.Instance.Go(new SearchPage(_box.Text ?? "", new Filters { Type = _f.Type }, _type, true), true, 1)), U.Btn("نمایش نتایج", "search", Run, accent: true));
        var bottom = new Grid { ColumnDefinitions = new("*,Auto") };
        bottom.Children.Add(switches);
        Grid.SetColumn(actions, 1);
        bottom.Children.Add(actions);
        var panel = new Border
        {
            Padding = new Thickness(20, 16, 8, 16), CornerRadius = new CornerRadius(20),
            Background = C.Glass, BorderBrush = C.Line2, BorderThickness = new Thickness(1),
            Child = U.Col(8, U.Row(8, U.Icon("filter", 16, C.AccentText, 2), U.T("جستجوی پیشرفته", 16, FontWeight.Black)), grid, bottom, _summary)
        };
        _adv.Children.Add(panel);
        // Shows the count for any filters that were passed into the constructor.
        Summary();
    }

    /// <summary>
    /// Created as a field, so it exists before BuildAdvanced places it inside the panel.
    /// </summary>
    readonly WrapPanel _summary = new();

    void Summary()
    {
        _summary.Children.Clear();
        // Counts five string filters plus three flags, ignoring Type; for example, a genre plus
        // dubbing gives 2.
        var n = new[] { _f.Genre, _f.Country, _f.Year, _f.Score, _f.Sort }.Count(x => x.Length > 0)
                + (_f.Dubbed ? 1 : 0) + (_f.Subtitle ? 1 : 0) + (_f.Online ? 1 : 0);
        if (n > 0)
            _summary.Children.Add(U.T(Fa.Digits(n) + " فیلتر فعال — «نمایش نتایج» را بزنید یا Enter", 12, color: C.Muted));
    }

    void Run()
    {
        // The query is fixed here, so later edits to the box do not affect further pages until Run
        // is called again.
        _q = (_box.Text ?? "").Trim();
        if (_q.Length == 0 && !HasFilters()) return;
        _grid.Children.Clear();
        _more.Children.Clear();
        _page = 0;
        // Setting _max to 1 lets the following More call load page 1.
        _max = 1;
        // Clears _busy so a new search is not blocked by a load from the previous run that is
        // still running; _run tells that older load it is stale.
        _busy = false;
        _run++;
        _ = More();
    }

    async Task More()
    {
        if (_busy || _page >= _max) return;
        _busy = true;
        var loading = U.Loading();
        _more.Children.Add(loading);
        // Copies of the query and generation taken before any await, so later checks refer to this
        // call's own search.
        var q = _q;
        var run = _run;
        try
        {
            var page = _page + 1;
            List<PostCard> items;
            int max;
            // With a query and a country, up to eight archive pages are scanned using all filters.
            // Titles are matched as case-insensitive substrings of the English, Persian and plain
            // names joined together. The scan stops early once pg reaches the page count the
            // archive reports. Setting max to page offers no next page, so every match appears in
            // one batch.
            if (q.Length > 0 && _f.Country.Length > 0)
            {
                // جستجو با فیلتر کشور: تا ۸ برگ آرشیو آن کشور گشته می‌شود و
                // با متن جستجو روی عنوان‌ها فیلتر می‌گردد.
                items = [];
                max = page;
                var low = q.ToLowerInvariant();
                for (var pg = 1; pg <= 8; pg++)
                {
                    var (pool, pages) = await Api.Instance.Archive(_f, pg);
                    items.AddRange(pool.Where(p =>
                        (p.En + " " + p.FaTitle + " " + p.Name).ToLowerInvariant().Contains(low)));
                    if (pg >= pages) break;
                }

                if (page > 1) items.Clear(); // همه در یک صفحه نشان داده شده‌اند
            }
            else if (q.Length > 0)
            {
                items = await Api.Instance.Search(q, page, _f);
                // Search returns no page count, so a batch of ten or more items is taken as a sign
                // of another page. For example, 10 items on page 2 give max 3, while 7 items give
                // max 2, which ends paging.
                max = items.Count >= 10 ? page + 1 : page;
            }
            else
            {
                (items, max) = await Api.Instance.Archive(_f, page);
            }

            // For text searches, results are narrowed again locally. A year matches when the year
            // equals the label or the release text contains it.
            if (q.Length > 0)
            {
                // این فیلترها روی نتایج جستجو هم اعمال می‌شوند.
                if (_yearLabel.Length > 0 && _f.Year.Length > 0)
                    items = items.Where(p => p.Year == _yearLabel || p.Released.Contains(_yearLabel)).ToList();
                if (_f.Subtitle) items = items.Where(p => p.HasSub).ToList();
                if (_f.Dubbed) items = items.Where(p => p.HasDub).ToList();
                if (_f.Type == "movie") items = items.Where(p => !p.IsSeries).ToList();
                if (_f.Type == "series") items = items.Where(p => p.IsSeries).ToList();
            }

            // Run() clears _busy, so an older call can finish after a newer search has started.
            // Its results are dropped when Run has been called since (new text, type or filters),
            // and _page and _max are left alone.
            if (run != _run) return; // کاربر جستجو را عوض کرده
            _page = page;
            // Math.Max keeps _max at least equal to the page just loaded.
            _max = Math.Max(page, max);
            foreach (var p in items)
            {
                // Marks the items with the chosen type before the poster card is built from them.
                if (_f.Type == "series") p.IsSeries = true;
                if (_f.Type == "anime") { p.Anime = true; p.IsSeries = true; }
                Control c = Cards.Poster(p);
                c.Margin = new Thickness(0, 0, 18, 24);
                _grid.Children.Add(c);
            }

            // The message appears only when the grid holds no cards at all; an empty later page
            // adds nothing.
            if (_grid.Children.Count == 0)
                _more.Children.Add(U.Empty("search",
                    q.Length > 0 ? "برای «" + q + "» چیزی پیدا نشد." : "با این فیلترها چیزی پیدا نشد."));
        }
        catch (Exception ex)
        {
            // Retry calls Run(), which restarts from page 1 and discards the results already
            // loaded. A call that Run has replaced shows no error under the newer results.
            if (run == _run) _more.Children.Add(U.Error(ex.Message, Run));
        }
        finally
        {
            // Runs on every exit path, including a stale return, so the indicator never lingers.
            _more.Children.Remove(loading);
            // A stale call leaves _busy to the newer load that is still running.
            if (run == _run) _busy = false;
        }
    }
}
