/*
 * Builds the Avalonia controls for post cards and for the rows and grids that hold them. Poster
 * draws a movie card and hands series and anime posts to Series, and SeriesWide draws a landscape
 * variant. Every card goes through Wire for its hover styling and its click. Row puts prepared
 * controls in a horizontal ScrollViewer with previous and next buttons and mouse-drag scrolling,
 * and PosterRow and Grid feed it cards built from PostCard collections. DragScroll and Wire share
 * the U.Dragged flag, so releasing the mouse after dragging a row does not also open the card
 * under the pointer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;

namespace MelbeLix.UI;

public static class Cards
{
    // Poster cards (168 wide x 250 tall, plus a 80px text area below)
    private const double CardExtra = 80;

    /// <summary>
    /// Every post with IsSeries or Anime set is drawn by Series. Otherwise the result is a column
    /// holding the image layer, a spacer, the titles and the rating and year row.
    /// </summary>
    public static Control Poster(PostCard p, double w = 168, System.Action? onClick = null)
    {
        if (p.IsSeries || p.Anime) return Series(p, w, onClick);
        // For the default w = 168 this gives Math.Round(250.32) = 250, and the image is requested
        // at (int)(168 * 1.5) = 252 pixels wide.
        var h = Math.Round(w * 1.49);
        var img = U.Img(p.Poster, w, h, 16, (int)(w * 1.5), Stretch.UniformToFill);
        var layer = new Panel { Width = w, Height = h, Children = { img } };

        // HasDub wins and shows the fixed label. Otherwise Tag is shown only when it is non-empty
        // and lacks the given substring. An empty result adds no badge.
        string tag = p.HasDub ? "دوبله" : (p.Tag.Length > 0 && !p.Tag.Contains("زیرنویس") ? p.Tag : "");
        if (tag.Length > 0)
            layer.Children.Add(new Avalonia.Controls.Border { Margin = new(9), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Padding = new(7, 2), CornerRadius = new(7), Background = new SolidColorBrush(Color.Parse("#B30A0B0F")), BorderBrush = C.Line2, BorderThickness = new(1), Child = U.T(tag, 10.5, FontWeight.Bold, C.White) });
        if (p.HasSub)
            layer.Children.Add(CcIcon());

        // The accent outline starts fully transparent and ignores hit testing, so it never takes
        // pointer events away from the card. Hover only toggles its opacity.
        var hover = new Avalonia.Controls.Border { Width = w, Height = h, CornerRadius = new(16), BorderBrush = C.Accent, BorderThickness = new(2), Opacity = 0, IsHitTestVisible = false };
        layer.Children.Add(hover);

        var meta = U.Row(8);
        // An Imdb value of "0" counts as no rating, the same as an empty string.
        if (p.Imdb.Length > 0 && p.Imdb != "0") meta.Children.Add(U.T("★ " + p.Imdb, 12, FontWeight.Black, C.Gold, false, 0, true));
        if (p.Year.Length > 0) meta.Children.Add(U.T(p.Year, 12, FontWeight.Normal, C.Muted, false, 0, true));

        var card = U.Col(3, layer, new Avalonia.Controls.Border { Height = 6 }, Titles(p, 14), meta);
        card.Width = w;
        // The fixed height keeps cards aligned at the top of a row even when the titles or meta
        // row are shorter.
        card.Height = h + CardExtra;
        card.VerticalAlignment = VerticalAlignment.Top;

        // On hover the whole image layer is lifted 4 pixels. On leave the transform is cleared
        // rather than reset to zero.
        Wire(card, p, onClick, () => { hover.Opacity = 1; layer.RenderTransform = new TranslateTransform(0, -4); }, () => { hover.Opacity = 0; layer.RenderTransform = null; });
        return card;
    }

    private static Control Titles(PostCard p, double size, bool center = false)
    {
        // The English title is preferred. When En is empty, FaTitle becomes the main line and no
        // second line is added.
        var title = U.T(p.En.Length > 0 ? p.En : p.FaTitle, size, FontWeight.ExtraBold, C.White, false, 1, true);
        title.TextAlignment = TextAlignment.Center;
        var stack = U.Col(1, title);
        // The second line appears only when both titles exist and differ, so a post whose two
        // titles are equal shows one line.
        if (p.En.Length > 0 && p.FaTitle.Length > 0 && p.FaTitle != p.En)
            stack.Children.Add(U.T(p.FaTitle, size - 3.5, FontWeight.Medium, new SolidColorBrush(Color.Parse("#94EEF3FF")), maxLines: 1));
        return stack;
    }

    /// <summary>
    /// Each call returns a new Border, because a control can have only one parent and the badge is
    /// placed on many cards.
    /// </summary>
    private static Avalonia.Controls.Border CcIcon() => new()
    {
        Margin = new(9), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        Width = 24, Height = 24, CornerRadius = new(8),
        Background = new SolidColorBrush(Color.Parse("#A8050B1C")),
        BorderBrush = new SolidColorBrush(Color.Parse("#1AFFFFFF")), BorderThickness = new(0.7),
        Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { U.Icon("cc", 13, C.White, 2) } }
    };

    private static void Wire(Control c, PostCard p, System.Action? onClick, System.Action enter, System.Action leave)
    {
        c.Cursor = U.Hand;
        // Besides the hover visuals, entering starts a Film request for the post's Id. The empty
        // continuation is discarded, so the handler never waits on the request.
        c.PointerEntered += (_, _) => { enter(); _ = Api.Instance.Film(p.Id).ContinueWith(_ => { }); };
        c.PointerExited += (_, _) => leave();
        // A click counts only if the pointer is still over the card, no row drag happened, and the
        // press was made with the left button. With no onClick, Nav.Detail(p.Id) is the default.
        c.PointerReleased += (_, e) => { if (c.IsPointerOver && !U.Dragged && e.InitialPressMouseButton == MouseButton.Left) (onClick ?? (() => Nav.Detail(p.Id)))(); };
    }

    public static Control Series(PostCard p, double w = 168, System.Action? onClick = null)
    {
        // The height includes CardExtra, because titles are overlaid on the image instead of
        // placed below it. For w = 168 that is 250 + 80 = 330.
        var h = Math.Round(w * 1.49) + CardExtra;
        // Anime posts get one accent pair and every other series the other. The pair drives the
        // episode chip, the border and the hover colour.
        var accentA = p.Anime ? "#C46BFF" : "#4D8DFF";
        var accentB = p.Anime ? "#9440E8" : "#2F6FED";

        Avalonia.Controls.Border Chip(string text, bool ep)
        {
            // Episode chips are filled with a vertical gradient of the two accents. Other chips
            // get a translucent fill with a thin outline.
            IBrush fill = ep ? C.Grad(0,0,0,1, (accentA,0),(accentB,1)) : new SolidColorBrush(Color.Parse("#12FFFFFF"));
            return new Avalonia.Controls.Border
            {
                Padding = new(7, 2), CornerRadius = new(8),
                Background = fill,
                BorderBrush = ep ? Brushes.Transparent : new SolidColorBrush(Color.Parse("#1AFFFFFF")), BorderThickness = new(0.7),
                Child = U.T(text, 11, FontWeight.Bold, C.White)
            };
        }

        var imgPanel = new Panel
        {
            Width = w, Height = h,
            Children =
            {
                U.Img(p.Poster, w, h, 18, (int)(w * 1.5), Stretch.UniformToFill),
                new Avalonia.Controls.Border // scrim
                {
                    CornerRadius = new(18), IsHitTestVisible = false,
                    Background = C.Grad(0,0,0,1, ("#00050B1C", 0.35), ("#B3050B1C", 1))
                },
            }
        };
        if (p.HasSub) imgPanel.Children.Add(CcIcon());
        if (p.HasDub) imgPanel.Children.Add(new Avalonia.Controls.Border { Margin = new(9), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Padding = new(7, 2), CornerRadius = new(7), Background = new SolidColorBrush(Color.Parse("#A8050B1C")), Child = U.T("دوبله", 10.5, FontWeight.Bold, C.White) });

        // title block at bottom of card
        var meta = U.Row(5);
        if (p.Season.Length > 0) meta.Children.Add(Chip("فصل " + Fa.Digits(p.Season), false));
        if (p.Episode.Length > 0) meta.Children.Add(Chip("قسمت " + Fa.Digits(p.Episode), true));
        // When neither Season nor Episode is set, a single type chip chosen by Anime keeps the
        // chip row from being empty.
        if (meta.Children.Count == 0) meta.Children.Add(Chip(p.Anime ? "انیمه" : "سریال", true));
        var rating = U.Row(8);
        if (p.Imdb.Length > 0 && p.Imdb != "0") rating.Children.Add(U.T("★ " + p.Imdb, 11.5, FontWeight.Bold, C.Gold, false, 0, true));
        if (p.Year.Length > 0) rating.Children.Add(U.T(p.Year, 11.5, FontWeight.SemiBold, new SolidColorBrush(Color.Parse("#AAB7D6")), false, 0, true));

        // Bottom-aligned inside the image panel and rounded only at its lower corners, so it lines
        // up with the card's 18-pixel outer radius.
        var info = new Avalonia.Controls.Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new(11, 10, 11, 11),
            CornerRadius = new(0, 0, 18, 18),
            Background = C.Grad(0,0,0,1, ("#9408112A", 0), ("#F0050A1A", 1)),
            Child = U.Col(6, meta, Titles(p, 14.5), rating)
        };
        imgPanel.Children.Add(info);

        // ClipToBounds makes the rounded corners cut off the image, scrim and info block
        // underneath.
        var border = new Avalonia.Controls.Border
        {
            Width = w, Height = h, CornerRadius = new(18), ClipToBounds = true,
            BorderThickness = new(1.3), VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = new SolidColorBrush(Color.Parse(accentA), 0.55),
            Background = new SolidColorBrush(Color.Parse("#050B1C")),
            Child = imgPanel
        };

        var card = new Panel { Width = w, Height = h, VerticalAlignment = VerticalAlignment.Top, Children = { border } };
        // Hover shows the accent at full opacity and lifts the border 4 pixels. Leave restores the
        // 0.55 opacity used at build time.
        Wire(card, p, onClick, () => { border.BorderBrush = new SolidColorBrush(Color.Parse(accentA)); border.RenderTransform = new TranslateTransform(0, -4); },
                                () => { border.BorderBrush = new SolidColorBrush(Color.Parse(accentA), 0.55); border.RenderTransform = null; });
        return card;
    }

    public static Control SeriesWide(PostCard p, double w = 360)
    {
        // This uses the Wide image in landscape. For the default w = 360 the height is
        // Math.Round(216) = 216, and the image is requested at 576 pixels wide.
        var h = Math.Round(w * 0.6);
        var accentA = p.Anime ? "#C46BFF" : "#4D8DFF";
        var accentB = p.Anime ? "#9440E8" : "#2F6FED";

        var imgPanel = new Panel
        {
            Width = w, Height = h,
            Children =
            {
                U.Img(p.Wide, w, h, 16, (int)(w * 1.6), Stretch.UniformToFill),
                new Avalonia.Controls.Border { IsHitTestVisible = false, Background = C.Grad(1,0,0,0, ("#F0050B1C",0), ("#66050B1C",.55), ("#00050B1C",1)) },
                new Avalonia.Controls.Border { IsHitTestVisible = false, Background = C.Grad(0,0,0,1, ("#00050B1C",.5), ("#CC050B1C",1)) },
            }
        };

        // meta strip over the image
        var genres = U.T(string.Join("  ", p.Genres.Take(3)), 11, FontWeight.SemiBold, new SolidColorBrush(Color.Parse("#AAB7D6")), maxLines: 1);
        var ratingRow = U.Row(8);
        if (p.Imdb.Length > 0 && p.Imdb != "0")
            ratingRow.Children.Add(new Avalonia.Controls.Border { Padding = new(8, 3), CornerRadius = new(10), Background = new SolidColorBrush(Color.Parse("#B8060D20")), Child = U.T("★ " + p.Imdb, 11.5, FontWeight.Bold, C.Gold, false, 0, true) });
        // After the optional rating pill come the first three genres joined by two spaces, trimmed
        // to one line.
        ratingRow.Children.Add(genres);

        var episodeRow = U.Row(6);
        if (p.Season.Length > 0)
            episodeRow.Children.Add(new Avalonia.Controls.Border { Padding = new(10, 6), CornerRadius = new(12), Background = new SolidColorBrush(Color.Parse("#B8060D20")), Child = U.T("فصل " + Fa.Digits(p.Season), 12, FontWeight.Bold, C.White) });
        // The gradient pill is always added. It shows the episode number when present and
        // otherwise a type label chosen by Anime.
        episodeRow.Children.Add(new Avalonia.Controls.Border { Padding = new(12, 6), CornerRadius = new(12), Background = C.Grad(0,0,0,1, (accentA,0),(accentB,1)), Child = U.Row(4,
            U.T(p.Episode.Length > 0 ? "قسمت " + Fa.Digits(p.Episode) : (p.Anime ? "انیمه" : "سریال"), 12, FontWeight.Bold, C.White),
            U.Icon("chevl", 12, C.White, 2)) });

        var bottomInfo = U.Col(8, ratingRow, episodeRow);
        bottomInfo.VerticalAlignment = VerticalAlignment.Bottom;
        bottomInfo.HorizontalAlignment = HorizontalAlignment.Left;
        bottomInfo.Margin = new(14, 0, 14, 14);
        imgPanel.Children.Add(bottomInfo);

        // subtitle marker
        var topRight = U.Col(6);
        if (p.HasSub) topRight.Children.Add(CcIcon());
        // The badge's own 9-pixel margin is cleared so that only the container's 10-pixel margin
        // sets its distance from the corner.
        foreach (Control ch in topRight.Children) ch.Margin = new(0);
        topRight.Margin = new(10); topRight.HorizontalAlignment = HorizontalAlignment.Right; topRight.VerticalAlignment = VerticalAlignment.Top;
        imgPanel.Children.Add(topRight);

        // play glyph
        var playBtn = new Avalonia.Controls.Border { Width = 36, Height = 36, CornerRadius = new(18), Background = new SolidColorBrush(Color.Parse("#C7050B1C")), BorderBrush = new SolidColorBrush(Color.Parse("#26FFFFFF")), BorderThickness = new(1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 12, 12),
            Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { U.Icon("play", 15, C.White, 2) } } };
        imgPanel.Children.Add(playBtn);

        var border = new Avalonia.Controls.Border
        {
            Width = w, Height = h, CornerRadius = new(16), ClipToBounds = true,
            BorderThickness = new(1.3), BorderBrush = new SolidColorBrush(Color.Parse(accentA), 0.45),
            Background = new SolidColorBrush(Color.Parse("#050B1C")),
            Child = imgPanel
        };

        // Unlike the other two cards, this card has no fixed height. Wire gets a null onClick, so
        // a click always goes to Nav.Detail.
        var card = U.Col(6, border, Titles(p, 14.5));
        card.Width = w;
        Wire(card, p, null,
            () => { border.BorderBrush = new SolidColorBrush(Color.Parse(accentA)); border.RenderTransform = new TranslateTransform(0, -4); },
            () => { border.BorderBrush = new SolidColorBrush(Color.Parse(accentA), 0.45); border.RenderTransform = null; });
        return card;
    }

    // ---------- rows & grids used across pages ----------
    public static Control Row(string title, IEnumerable<Control> items, string sub = "", System.Action? onMore = null, double height = 0)
    {
        // The given items are added in order to a horizontal stack spaced 16 apart. A height of 0
        // or less leaves the viewer's height to layout.
        var rec = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new(0, 8, 0, 2) };
        foreach (var it in items) rec.Children.Add(it);
        var sv = new ScrollViewer
        {
            Content = rec,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        if (height > 0) sv.Height = height;
        DragScroll(sv);

        var nav = U.Row(8);
        // Moves back by 80% of the viewport, stopping at 0. For example, a viewport of 1000 at
        // offset 300 lands on 0.
        nav.Children.Add(U.IconBtn("chevl", () => { sv.Offset = new(Math.Max(0, sv.Offset.X - sv.Viewport.Width * 0.8), 0); }, "قبلی", 36, 15));
        // Moves forward by 80% of the viewport, stopping at Extent minus Viewport, which is the
        // last position that still fills the view.
        nav.Children.Add(U.IconBtn("chev", () => { sv.Offset = new(Math.Min(sv.Extent.Width - sv.Viewport.Width, sv.Offset.X + sv.Viewport.Width * 0.8), 0); }, "بعدی", 36, 15));
        if (onMore != null) nav.Children.Add(U.Btn("مشاهده همه", "chev", onMore));

        return U.Col(0, U.H2(title, sub, nav), sv);
    }

    // mouse-drag scrolling (Avalonia ScrollViewer is wheel-only by default)
    public static void DragScroll(ScrollViewer sv)
    {
        // This state lives in the closures, so each ScrollViewer passed in keeps its own press
        // point, start offset and pressed flag.
        Point start = default; double startOff = 0; bool down = false;
        // This is registered as a tunnel handler, so the viewer records the press before the cards
        // inside it see the event.
        sv.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) => {
            // only left-button presses — a right-click mustn't arm a drag,
            // or the mouse-up would be swallowed and its context menu break
            if (!e.GetCurrentPoint(sv).Properties.IsLeftButtonPressed) return;
            down = true; U.Dragged = false; start = e.GetPosition(sv); startOff = sv.Offset.X; }, RoutingStrategies.Tunnel, handledEventsToo: false);
        sv.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, e) =>
        {
            if (!down) return;
            double dx = e.GetPosition(sv).X - start.X;
            // Movement under 8 pixels is ignored, so a slightly shaky click still reaches the card
            // as a click.
            if (!U.Dragged && Math.Abs(dx) < 8) return;
            U.Dragged = true;
            sv.Cursor = new Cursor(StandardCursorType.SizeWestEast);
            // The offset is the start offset minus the pointer's travel, clamped to the scrollable
            // range. Dragging 200 pixels right from offset 500 gives 300.
            sv.Offset = new(Math.Clamp(startOff - dx, 0, Math.Max(0, sv.Extent.Width - sv.Viewport.Width)), 0);
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        // This runs for tunnel and bubble and for handled events too, so a drag always ends. The
        // tunnel pass runs before a card's own release handler.
        sv.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => {
            down = false; sv.Cursor = null;
            // Clearing U.Dragged 60 ms later, instead of at once, leaves it true while the card's
            // release handler runs, so the drag is not taken as a click.
            if (U.Dragged) Avalonia.Threading.DispatcherTimer.RunOnce(() => U.Dragged = false, TimeSpan.FromMilliseconds(60));
        }, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, handledEventsToo: true);
        sv.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;   // vertical wheel scrolls the page
            // Each wheel unit moves 120 pixels, within the same bounds as dragging. Marking the
            // event handled stops the page from scrolling as well.
            sv.Offset = new(Math.Clamp(sv.Offset.X - e.Delta.Y * 120, 0, Math.Max(0, sv.Extent.Width - sv.Viewport.Width)), 0);
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>
    /// Every post becomes a default-width Poster, with no height override and no click handler of
    /// its own.
    /// </summary>
    public static Control PosterRow(string title, IEnumerable<PostCard> items, string sub = "", System.Action? onMore = null)
        => Row(title, items.Select(p => Poster(p)), sub, onMore);

    /// <summary>auto-wrapping poster grid (movies page)</summary>
    public static Panel Grid(IEnumerable<PostCard> items, double w = 168)
    {
        var grid = new AutoGrid();
        foreach (var p in items)
        {
            var c = Poster(p, w);
            // Only right and bottom margins are set, so spacing goes between cards rather than
            // before the first one.
            c.Margin = new(0, 0, 18, 24);
            grid.Children.Add(c);
        }
        return grid;
    }

    public static Control PageTitle(string text, Control? actions = null)
        => new Avalonia.Controls.Border { Margin = new(0, 6, 0, 20), Child = U.Bar(U.T(text, 28, FontWeight.Black), actions) };
}
