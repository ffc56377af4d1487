/*
 * Builds the home screen: a swipeable hero that rotates through up to eight featured posts on its
 * own, followed by rows for continue-watching, weekly trending, updated series, movies, updated
 * anime, top series and any remaining sections. The constructor starts loading home data through
 * Load, and Render fills Body when the data arrives. Refresh fetches the data again and re-renders
 * in place, keeping the scroll offset. Series and anime rows are drawn first from home data and
 * then may be replaced by Fill once archive queries return. ShowHero rebuilds the hero for one
 * slide; the timer, swipes and thumbnail clicks all call it and share _slide, _featured and
 * _timer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

/// <summary>صفحه‌ی خانه: هیرو اسلایدری + چیزهای برای تماشا + ترند + بخش‌ها</summary>
public sealed class HomePage : PageBase, IBackdrop
{
    /// <summary>
    /// Created once and added again to Body on each Render. ShowHero only swaps its children, so
    /// the pointer handlers attached in the constructor survive slide changes and refreshes.
    /// </summary>
    readonly Panel _hero;
    /// <summary>
    /// Holds at most eight posts with a positive Id. _slide indexes into it, so every wrap-around
    /// uses its Count.
    /// </summary>
    List<PostCard> _featured = new();
    int _slide;
    /// <summary>
    /// Stays null until a Render finds featured posts; every use is null-conditional.
    /// </summary>
    Avalonia.Threading.DispatcherTimer? _timer;
    /// <summary>تصویرِ پس‌زمینه‌ی این صفحه — برای برگشت با دکمه‌ی «بازگشت»</summary>
    public string? BackdropUrl { get; private set; }
    /// <summary>
    /// Reset by Render; Refresh compares against it to ignore calls within 20 seconds of the last
    /// render.
    /// </summary>
    DateTime _loadedAt = DateTime.Now;
    /// <summary>
    /// Refresh is async void, so this flag stops a second call from starting while a fetch is
    /// pending.
    /// </summary>
    bool _refreshing;

    public HomePage() : base()
    {
        _hero = new Panel { Height = 430 };
        Load(() => Api.Instance.Home(), Render);

        // Shared by both handlers. Tunnel routing lets the hero see presses and releases before
        // child buttons do.
        Point? down = null;
        _hero.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // mouse-down ثبت می‌شود و mouse-up هر نقطه‌ای که باشد تصمیم می‌گیرد
            if (e.GetCurrentPoint(_hero).Properties.IsLeftButtonPressed) down = e.GetPosition(_hero);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _hero.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // A swipe needs a recorded left press and at least two slides; otherwise the press is
            // discarded.
            if (down is not Point d || _featured.Count < 2) { down = null; return; }
            var x = e.GetPosition(_hero).X - d.X;
            down = null;
            // Moves under 70 px count as clicks and are left unhandled, so buttons inside the hero
            // still receive them.
            if (Math.Abs(x) < 70) return;
            e.Handled = true;
            // Raised for 80 ms only after a real swipe.
            U.Dragged = true;
            Avalonia.Threading.DispatcherTimer.RunOnce(() => U.Dragged = false, TimeSpan.FromMilliseconds(80));
            // Stopping and starting resets the 9-second interval, so the timer does not advance
            // right after a manual change.
            _timer?.Stop(); _timer?.Start();
            // Dragging right moves forward. With 5 slides at index 0, a right drag gives 1 and a
            // left drag gives (0 - 1 + 5) % 5 = 4.
            ShowHero(x > 0 ? (_slide + 1) % _featured.Count
                           : (_slide - 1 + _featured.Count) % _featured.Count);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _hero.Cursor = new Cursor(StandardCursorType.SizeWestEast);
        // Stops rotation once the page leaves the visual tree.
        DetachedFromVisualTree += (_, _) => _timer?.Stop();
    }

    public async void Refresh()
    {
        // For example, a call 15 seconds after the last render does nothing.
        if (_refreshing || (DateTime.Now - _loadedAt).TotalSeconds < 20) return;
        _refreshing = true;
        try
        {
            HomeData h;
            try
            {
                // If this fetch throws, the catch returns and the current content stays untouched.
                h = await Api.Instance.Home(true);
                // The offset is read before Body is cleared. It is restored at Background priority
                // so the restore runs after the new content is laid out.
                var sv = Content as ScrollViewer;
                var off = sv?.Offset ?? default;
                // Render creates a new timer, so the old one must stop first or two timers would
                // advance the slides.
                _timer?.Stop();
                Body.Children.Clear();
                Render(h);
                if (sv != null) Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => sv.Offset = off, Avalonia.Threading.DispatcherPriority.Background);
            }
            catch { return; }
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Shared by the first load and by Refresh, and expects Body to be empty, since it only
    /// appends.
    /// </summary>
    void Render(HomeData h)
    {
        _loadedAt = DateTime.Now;
        MainWindow.Instance.HideSplash();
        _featured = h.Featured.Where(p => p.Id > 0).Take(8).ToList();

        if (_featured.Count > 0)
        {
            Body.Children.Add(_hero);
            ShowHero(0);
            _timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
            _timer.Tick += (_, _) => ShowHero((_slide + 1) % _featured.Count);
            _timer.Start();
        }

        // Continue-watching appears only when there are items and a session is logged in.
        if (h.Continue.Count > 0 && Session.Instance.LoggedIn)
            Body.Children.Add(Cards.Row(h.ContinueTitle, h.Continue.Select(ContinueCard), "", null, 150));

        var trendHost = new StackPanel();
        // The empty host keeps the trending row's position fixed, whenever LoadTrend finishes.
        // LoadTrend itself is not awaited.
        Body.Children.Add(trendHost);
        LoadTrend(trendHost);

        foreach (var s in h.Updated) s.IsSeries = true;
        var seriesHost = new StackPanel();
        Body.Children.Add(seriesHost);
        var sf = new Filters { Type = "series", Sort = "updated" };
        // Replaces the host's content rather than appending. It runs once with home data and again
        // if Fill finds changes.
        void PutSeries(List<PostCard> items)
        {
            seriesHost.Children.Clear();
            seriesHost.Children.Add(Cards.Row(
                h.UpdatedTitle.Contains("انیمه") ? "سریال‌های به‌روز شده" : h.UpdatedTitle,
                items.Select(p => Cards.SeriesWide(p, 360)),
                onMore: () => MainWindow.Instance.Go(new ArchivePage("سریال‌های به‌روز شده", sf), false, -2)));
        }
        // Anime posts are kept out of the series row; they join the merged anime list below.
        var upd = h.Updated.Where(p => !p.Anime).ToList();
        if (upd.Count > 0) PutSeries(upd);
        _ = Fill(sf, upd, anime: false, PutSeries);

        // Sections are matched by a word in their title, taking the first match. Matched sections
        // are excluded from the generic loop at the end.
        var movies = h.Sections.FirstOrDefault(s => s.Title.Contains("فیلم"));
        if (movies != null)
            Body.Children.Add(Cards.PosterRow(movies.Title, movies.Items, onMore:
                () => MainWindow.Instance.Go(new ArchivePage(movies.Title, movies.Filters), false, -2)));

        var animeHost = new StackPanel();
        Body.Children.Add(animeHost);
        var anime = h.Sections.FirstOrDefault(s => s.Title.Contains("انیمه"));
        var af = new Filters { Type = "anime", Sort = "updated" };
        // انیمه‌هایی که سایت در گروهِ سریال گذاشته هم در «انیمه‌های به‌روز شده» می‌آیند
        var mergedAnime = h.Updated.Where(p => p.Anime)
            .Concat(anime?.Items ?? []).GroupBy(p => p.Id).Select(g => g.First()).ToList();
        // Duplicates are removed by Id, keeping the first occurrence, so items from the updated
        // list win over section copies. The flags are set on the shared objects.
        foreach (var p in mergedAnime) { p.Anime = true; p.IsSeries = true; }
        void PutAnime(List<PostCard> items)
        {
            animeHost.Children.Clear();
            animeHost.Children.Add(Cards.Row("انیمه‌های به‌روز شده",
                items.Select(p => Cards.SeriesWide(p, 360)),
                onMore: () => MainWindow.Instance.Go(new ArchivePage("انیمه‌های به‌روز شده", af), false, -2)));
        }
        if (mergedAnime.Count > 0) PutAnime(mergedAnime);
        _ = Fill(af, mergedAnime, anime: true, PutAnime);

        var top = h.Sections.FirstOrDefault(s => s.Title.Contains("برترین"));
        var feat = h.Featured.Where(p => p.IsSeries).ToList();
        // Top-section items are added only when fewer than 4 featured posts are series. For
        // example, 2 featured series plus 10 top items with one shared Id gives 11.
        if (feat.Count < 4 && top != null) feat = feat.Concat(top.Items).GroupBy(p => p.Id).Select(g => g.First()).ToList();
        foreach (var p in feat) p.IsSeries = true;
        if (feat.Count > 0) Body.Children.Add(Cards.PosterRow(top?.Title ?? "برترین سریال‌ها", feat,
            onMore: top == null ? null : () => MainWindow.Instance.Go(new ArchivePage(top.Title, top.Filters), false, -2)));

        // Every section not already shown as movies, anime or top gets its own poster row.
        foreach (var s in h.Sections.Where(s => s != movies && s != anime && s != top))
            Body.Children.Add(Cards.PosterRow(s.Title, s.Items, onMore:
                () => MainWindow.Instance.Go(new ArchivePage(s.Title, s.Filters), false, -2)));
    }

    /// <summary>
    /// Fetches one archive page for f. For series it also gathers Ids from two anime archive pages
    /// and removes them from both the existing items and the new ones. Any failure is swallowed, so
    /// the row keeps its home data.
    /// </summary>
    static async Task Fill(Filters f, List<PostCard> have, bool anime, Action<List<PostCard>> draw)
    {
        try
        {
            var (items, _) = await Api.Instance.Archive(f);
            var animeIds = new HashSet<int>();
            if (!anime)
            {
                var af = new Filters { Type = "anime", Sort = "updated" };
                foreach (var page in new[] { 1, 2 })
                    animeIds.UnionWith((await Api.Instance.Archive(af, page)).items.Select(p => p.Id));
            }
            var keep = have.Where(p => !animeIds.Contains(p.Id)).ToList();
            var ids = keep.Select(p => p.Id).Concat(animeIds).ToHashSet();
            // New items are those whose Id is not already kept and not an anime Id. In series
            // mode, posts flagged Anime are skipped too.
            var add = items.Where(p => !ids.Contains(p.Id) && (anime || !p.Anime)).ToList();
            foreach (var p in add)
            {
                p.IsSeries = true;
                if (anime) p.Anime = true;   // از فهرستِ انیمه آمده
            }
            // Nothing is redrawn when no items are added and none removed. Otherwise the kept
            // items come first, then the new ones, capped at 18.
            if (add.Count == 0 && keep.Count == have.Count) return;
            draw(keep.Concat(add).Take(18).ToList());
        }
        catch { }
    }

    /// <summary>
    /// Shows at most 10 trending items, ranked from 1.
    /// </summary>
    async Task LoadTrend(StackPanel host)
    {
        var trend = await Api.Instance.Trending();
        if (trend.Count == 0) return;
        host.Children.Add(Cards.Row("ترند هفته", trend.Take(10).Select((t, k) => TrendCard(t, k + 1)),
            "پربازدیدترین‌های ۷ روز اخیر", null, 250));
    }

    /// <summary>
    /// Rebuilds the whole hero for slide k, updates the window backdrop, and records the URL so it
    /// can be restored later.
    /// </summary>
    void ShowHero(int k)
    {
        _slide = k;
        var p = _featured[k];
        BackdropUrl = p.Wide;
        MainWindow.Instance.SetBackdrop(BackdropUrl, this);

        var meta = U.Row(8);
        // An IMDb value of "0" is treated as absent.
        if (p.Imdb.Length > 0 && p.Imdb != "0") meta.Children.Add(new Border
        { Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(9), Background = C.Soft2,
          Child = U.Imdb(p.Imdb) });
        if (p.Year.Length > 0) meta.Children.Add(U.Tag(Fa.Digits(p.Year)));
        if (p.Genres.Count > 0) meta.Children.Add(U.Tag(string.Join(" · ", p.Genres)));
        if (p.HasSub) meta.Children.Add(U.Tag("زیرنویس فارسی", icon: "cc"));
        if (p.HasDub) meta.Children.Add(U.Tag("دوبله فارسی", icon: "mic"));

        var pick = U.Row(8, U.Tag("پیشنهاد سینمانو", C.AccentSoft, C.AccentText,
            new SolidColorBrush(Color.Parse("#665B6CFF")), "fire"));
        if (p.Badge.Length > 0) pick.Children.Add(U.Tag(Fa.Digits(p.Badge)));
        var text = U.Col(12,
            pick,
            U.T(p.En, 52, FontWeight.Black, null, false, 2, true),
            p.FaTitle.Length > 0 ? U.T(p.FaTitle, 17, FontWeight.Bold, C.Text2) : null,
            meta,
            p.Story.Length > 0 ? U.T(p.Story, 14, FontWeight.Normal, C.Text2, true, 2) : null,
            U.Row(10,
                U.Btn("تماشا و دانلود", "play", () => Nav.Detail(p.Id), accent: true),
                U.Btn("اطلاعات بیشتر", "info", () => Nav.Detail(p.Id)),
                U.IconBtn("bookmark", async () => { if (await Nav.NeedLogin()) Nav.Toast(await Api.Instance.ToggleWatchlist(p.Id)); },
                    "لیست تماشا")));
        text.MaxWidth = 580; text.HorizontalAlignment = HorizontalAlignment.Stretch;
        text.VerticalAlignment = VerticalAlignment.Bottom; text.Margin = new Thickness(0, 0, 4, 26);

        var thumbs = U.Row(10);
        // Only the first five posts get thumbnails. Slides 6 to 8 are reached by swipe or timer,
        // and then no thumbnail is highlighted.
        for (int i = 0; i < _featured.Count && i < 5; i++)
        {
            // Copied so that each click closure captures its own index.
            int idx = i;
            var th = U.Img(_featured[i].Poster, 86, 128, 12, 172, Stretch.UniformToFill);
            th.Opacity = i == k ? 1 : 0.5;
            if (i == k) { th.BorderBrush = C.White; th.BorderThickness = new Thickness(2); }
            thumbs.Children.Add(U.Click(th, () => { _timer?.Stop(); _timer?.Start(); ShowHero(idx); }));
        }
        thumbs.VerticalAlignment = VerticalAlignment.Bottom; thumbs.Margin = new Thickness(24, 0, 0, 26);

        _hero.Children.Clear();
        var wide = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        wide.Children.Add(text);
        Grid.SetColumn(thumbs, 1);
        wide.Children.Add(thumbs);
        _hero.Children.Add(wide);
        // Width is 0 before the first layout, so thumbnails start visible; afterwards they show
        // only above 1080 px.
        thumbs.IsVisible = _hero.Bounds.Width is 0 or > 1080;   // ⚠ نخستین مقداردهی
        // Removing before adding keeps exactly one subscription, however many slides are shown.
        _hero.SizeChanged -= HeroSize;   // ⚠ وگرنه هر اسلاید یک هندلر می‌افزود
        _hero.SizeChanged += HeroSize;
    }

    /// <summary>
    /// Finds the StackPanel in column 1 of the hero grid, which is the thumbnail row, and shows it
    /// only when the new width exceeds 1080.
    /// </summary>
    void HeroSize(object? s, SizeChangedEventArgs e)
    {
        foreach (var wide in _hero.Children.OfType<Grid>())
        foreach (var b in wide.Children.OfType<StackPanel>()
            .Where(x => Grid.GetColumn(x) == 1))
            b.IsVisible = e.NewSize.Width > 1080;
    }

    static Control ContinueCard(ContinueItem c)
    {
        var thumb = new Panel { Width = 84, Height = 122,
            Children = { U.Img(c.Post.Poster, 84, 122, 12, 168, Stretch.UniformToFill) } };
        var badge = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
            Background = new SolidColorBrush(Color.Parse("#EBFFFFFF")),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new Panel { Children = { U.Icon("play", 16, C.BgB, 2) },
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        thumb.Children.Add(badge);

        // Percent above 1 is read as 0 to 100 and scaled: 45 becomes 0.45, while 0.45 stays as it
        // is.
        var info = U.Col(4,
            U.T(c.Post.En, 14, FontWeight.Bold, null, false, 1, true),
            U.T(Fa.Digits(c.Label), 12.5, FontWeight.Normal, C.Muted2, false, 1),
            new Border { Height = 6 },
            U.Progress(c.Percent > 1 ? c.Percent / 100 : c.Percent, 5));
        info.Width = 210;
        info.VerticalAlignment = VerticalAlignment.Center;
        var card = U.Glass(U.Row(14, thumb, info), new Thickness(12), 18);

        // Assigned only after the closure is built; the click reads it later to remove the whole
        // card from its parent row.
        Control? host = null;
        var remove = U.IconBtn("x", async () =>
        {
            try
            {
                await Api.Instance.RemoveProgress(c.Post.Id);
                ((host?.Parent as Panel)?.Children)?.Remove(host!);
                Nav.Toast("از ادامه تماشا برداشته شد.");
            }
            catch (Exception ex) { Nav.Toast(ex.Message); }
        }, "حذف از ادامه تماشا", 28, 12, new SolidColorBrush(Color.Parse("#CC0A0B0F")));
        remove.HorizontalAlignment = HorizontalAlignment.Left;
        remove.VerticalAlignment = VerticalAlignment.Top;
        remove.Margin = new Thickness(8);

        var play = U.Click(card, async () =>
        {
            try
            {
                var det = await Api.Instance.Film(c.Post.Id, false);
                // When the stored resume setting is off, playback starts at position 0.
                var req = PlayRequest.Build(det, c.Season, c.Episode, c.MovieRow, Store.Instance.GetBool("resume", true) ? c.Position : 0);
                // If no playable request can be built, the detail page opens instead.
                if (req == null)
                {
                    Nav.Detail(c.Post.Id);
                    return;
                }
                // The player opens only when the login check returns true.
                if (await Nav.NeedLogin())
                    MainWindow.Instance.OpenPlayer(req);
            }
            catch (Exception ex) { Nav.Toast(ex.Message); }
        });
        // The remove button sits over the top-left corner of the clickable card.
        var outer = new Panel { Children = { play, remove } };
        host = outer;
        return outer;
    }

    /// <summary>
    /// Draws the rank twice in the same place: a tinted copy underneath and a transparent copy on
    /// top. Negative margins push the digits past the left and bottom edges, and the poster,
    /// aligned bottom-right, overlaps them.
    /// </summary>
    static Control TrendCard(TrendItem t, int rank)
    {
        TextBlock number = new TextBlock { Text = Fa.Digits(rank), FontSize = 150, FontWeight = FontWeight.Black, Foreground = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(-6, 0, 0, -24) },
            stroke = new TextBlock { Text = number.Text, FontSize = 150, FontWeight = FontWeight.Black,
                Foreground = new SolidColorBrush(Color.Parse("#4D6B98FF")),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(-6, 0, 0, -24) };
        var img = U.Img(t.Image, 142, 210, 14, 284, Stretch.UniformToFill);
        img.HorizontalAlignment = HorizontalAlignment.Right;
        img.VerticalAlignment = VerticalAlignment.Bottom;
        img.BoxShadow = BoxShadows.Parse("0 10 26 0 #8C000000");
        var pile = new Panel { Width = 196, Height = 240, Children = { stroke, number, img } };
        return U.Click(pile, () => Nav.Detail(t.Id), t.En);
    }
}
