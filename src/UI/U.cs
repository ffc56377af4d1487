/*
 * Builds the app's UI from code as a set of static factory methods that each return a ready-made
 * Avalonia control. Small helpers (T for text, Row, Col, Bar, Icon, Click) are composed by the
 * larger ones such as Btn, Tag, H2 and Seg, so styling lives in one place. Click attaches the
 * shared hover, cursor and release-to-click behaviour, and it checks the static Dragged flag to
 * ignore the release that ends a drag. Images load asynchronously through Images.Into, which fills
 * the control in once a bitmap arrives.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MelbeLix.Core;

namespace MelbeLix.UI;

/// <summary>Kit of primitives: builds components from code.</summary>
public static class U
{
    /// <summary>
    /// One cursor instance is shared by every control that Click makes clickable.
    /// </summary>
    public static readonly Cursor Hand = new(StandardCursorType.Hand);

    /// <summary>
    /// Backing state for Dragged. The setter stamps the time only when the flag is set to true.
    /// </summary>
    private static bool _dragged;
    private static DateTime _draggedAt;

    /// <summary>True for a short while after a drag, so the release that ends it isn't read as a click.</summary>
    public static bool Dragged
    {
        // The flag expires on its own. If it is set at time t, a release at t+150 ms is ignored,
        // while one at t+500 ms counts as a click even if nothing has cleared the flag.
        get => _dragged && (DateTime.UtcNow - _draggedAt).TotalMilliseconds < 400;
        set { _dragged = value; if (value) _draggedAt = DateTime.UtcNow; }
    }

    /// <summary>
    /// Makes any control clickable and returns the same instance so calls can be nested. Hovering
    /// drops the opacity to 0.86. Each call adds new handlers rather than replacing earlier ones.
    /// </summary>
    public static T Click<T>(T c, Action onClick, string? tip = null) where T : Control
    {
        c.Cursor = Hand;
        if (tip != null) ToolTip.SetTip(c, tip);
        c.PointerEntered += (_, _) => c.Opacity = 0.86;
        c.PointerExited += (_, _) => c.Opacity = 1.0;
        c.PointerReleased += (_, e) =>
        {
            // The action fires on release, not press, and only for the left button while the
            // pointer is still over the control. The user can cancel by moving off the control
            // first. Marking the event handled stops it bubbling to handlers on parent controls.
            if (e.InitialPressMouseButton == MouseButton.Left && c.IsPointerOver && !Dragged) { e.Handled = true; onClick(); }
        };
        return c;
    }

    /// <summary>TextBlock carrying the app font + direction.</summary>
    public static TextBlock T(string text, double size = 14, FontWeight weight = FontWeight.Normal,
                              IBrush? color = null, bool wrap = false, int maxLines = 0, bool ltr = false)
    {
        var b = new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = color ?? C.Text, VerticalAlignment = VerticalAlignment.Center };
        // Wrapped text gets a line height of 1.9 times the font size, for example 14 → 26.6.
        if (wrap) { b.TextWrapping = TextWrapping.Wrap; b.LineHeight = size * 1.9; }
        // With maxLines set, overflow ends in an ellipsis. If wrap is off, a limit above 1 still
        // turns wrapping on, since several lines need it, and a limit of 1 forces a single line.
        if (maxLines > 0)
        {
            b.MaxLines = maxLines;
            b.TextTrimming = TextTrimming.CharacterEllipsis;
            if (!wrap) b.TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }
        // Keeps the text's own order left-to-right but aligns it right, as used for the score in
        // Imdb.
        if (ltr) { b.FlowDirection = FlowDirection.LeftToRight; b.TextAlignment = TextAlignment.Right; }
        return b;
    }

    /// <summary>
    /// Null children are skipped, so callers can pass a conditional child inline, as H2 does.
    /// </summary>
    public static StackPanel Row(double gap, params Control?[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap };
        foreach (var k in kids) if (k != null) p.Children.Add(k);
        return p;
    }
    public static StackPanel Col(double gap, params Control?[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = gap };
        foreach (var k in kids) if (k != null) p.Children.Add(k);
        return p;
    }
    /// <summary>Row with the first child filling and the second sized to its content.</summary>
    public static Grid Bar(Control? start, Control? end, double gap = 12)
    {
        // The first child fills the star column and the second sits in the Auto column. Any margin
        // the second child already had is replaced by the gap.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        if (start != null) g.Children.Add(start);
        if (end != null) { Grid.SetColumn(end, 1); end.Margin = new Thickness(gap, 0, 0, 0); g.Children.Add(end); }
        return g;
    }

    /// <summary>
    /// A border is drawn only when a border brush is given. Without one, bw is ignored.
    /// </summary>
    public static Border Box(Control child, IBrush? bg = null, double radius = 16, Thickness? pad = null, IBrush? border = null, double bw = 1)
        => new() { Child = child, Background = bg, CornerRadius = new CornerRadius(radius), Padding = pad ?? new Thickness(0), BorderBrush = border, BorderThickness = border == null ? new Thickness(0) : new Thickness(bw) };

    /// <summary>Vector icon rendered in code from path data (a leading '!' means filled).</summary>
    public static Viewbox IconBox(string name, double size, IBrush color) => Icon(name, size, color, stroke: 2);
    /// <summary>
    /// Path data is drawn on a 24×24 canvas, which the Viewbox scales to size. Entries with a
    /// leading '!' have it stripped before parsing and are filled. All other entries are stroked
    /// with round caps and joins.
    /// </summary>
    public static Viewbox Icon(string name, double size = 18, IBrush? color = null, double stroke = 2)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        foreach (var d in Icons.Get(name))
        {
            bool solid = d.StartsWith('!');
            var geo = Geometry.Parse(solid ? d[1..] : d);
            canvas.Children.Add(new Avalonia.Controls.Shapes.Path { Data = geo, Stroke = solid ? null : (color ?? C.Text), Fill = solid ? (color ?? C.Text) : null, StrokeThickness = stroke, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round });
        }
        return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Primary/secondary button with optional icon.</summary>
    public static Border Btn(string text, string? icon = null, Action? onClick = null, bool accent = false, bool small = false,
                             IBrush? fg = null, IBrush? bg = null, IBrush? border = null)
    {
        // The small variant shrinks everything together: icon 15 vs 17, text 13 vs 14.5, height 38
        // vs 46, padding 14 vs 22 and radius 12 vs 14.
        var sp = Row(8);
        if (icon != null) sp.Children.Add(Icon(icon, small ? 15 : 17, fg ?? C.White));
        sp.Children.Add(T(text, small ? 13 : 14.5, FontWeight.Bold, fg ?? C.White));
        sp.VerticalAlignment = VerticalAlignment.Center;
        sp.HorizontalAlignment = HorizontalAlignment.Center;
        var b = new Border
        {
            Child = sp,
            Height = small ? 38 : 46, Padding = new Thickness(small ? 14 : 22, 0),
            CornerRadius = new CornerRadius(small ? 12 : 14),
            Background = bg ?? (accent ? C.AccentGrad : C.Soft2),
            BorderBrush = border ?? (accent ? new SolidColorBrush(Color.Parse("#2EFFFFFF")) : C.Line2),
            BorderThickness = new Thickness(1),
            BoxShadow = accent ? BoxShadows.Parse("0 10 28 0 #735B6CFF") : default,
        };
        // Without an action the button is returned as a plain border, with no hand cursor or hover
        // effect.
        return onClick == null ? b : Click(b, onClick);
    }

    /// <summary>Round icon button (back/search/menu).</summary>
    public static Border IconBtn(string icon, Action onClick, string tip, double size = 46, double iconSize = 18, IBrush? bg = null)
    {
        // The corner radius is 14 for sizes of 44 and up, otherwise 11, so the default size of 46
        // gets 14.
        var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size >= 44 ? 14 : 11), Background = bg ?? C.Soft2, BorderBrush = C.Line2, BorderThickness = new Thickness(1),
            Child = new Panel { Children = { Icon(icon, iconSize) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        return Click(b, onClick, tip);
    }

    /// <summary>Small tinted chip (rating, country, genre, quality).</summary>
    public static Border Tag(string text, IBrush? bg = null, IBrush? fg = null, IBrush? border = null, string? icon = null)
    {
        // The optional icon and the text share one foreground brush, which defaults to C.Text.
        var sp = Row(5);
        if (icon != null) sp.Children.Add(Icon(icon, 13, fg ?? C.Text));
        sp.Children.Add(T(text, 12, FontWeight.Bold, fg ?? C.Text));
        return new Border { Child = sp, Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(9),
            Background = bg ?? C.Soft2, BorderBrush = border ?? C.Line, BorderThickness = new Thickness(1) };
    }

    /// <summary>IMDb score badge.</summary>
    public static Control Imdb(string score)
        => Row(6,
            new Border { Background = C.Gold, CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 1), Child = T("IMDb", 11, FontWeight.Black, Brushes.Black) },
            T(score, 14, FontWeight.Black, ltr: true));

    /// <summary>Rounded, clipped image loaded asynchronously through <see cref="Images"/>.</summary>
    public static Border Img(string? url, double w, double h, double radius = 14, int decodeWidth = 0, Stretch stretch = Stretch.UniformToFill)
    {
        // The image and its border have the same size. The border clips the image to the rounded
        // corners and shows a flat background until the bitmap arrives.
        var img = new Image { Stretch = stretch, Width = w, Height = h };
        var box = new Border { Width = w, Height = h, CornerRadius = new CornerRadius(radius), ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#1A1C22")), Child = img };
        // The decode width is decodeWidth when it is given, otherwise twice the display width (w
        // 160 → 320), or 0 when w is NaN.
        Images.Into(url, decodeWidth > 0 ? decodeWidth : double.IsNaN(w) ? 0 : (int)(w * 2), bmp => img.Source = bmp);
        return box;
    }

    /// <summary>Full-bleed backdrop with fade-in when loaded.</summary>
    public static Image Backdrop(string? url, double opacity = 1)
    {
        // The image starts fully transparent, with no image source yet.
        var img = new Image { Stretch = Stretch.UniformToFill, Opacity = 0, VerticalAlignment = VerticalAlignment.Top };
        Images.Into(url, 1920, bmp =>
        {
            img.Source = bmp;
            // The transition is attached only after loading, so the change from 0 to the target
            // opacity animates over 500 ms instead of snapping.
            img.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(500) } };
            img.Opacity = opacity;
        });
        return img;
    }

    /// <summary>Progress bar (accent → light).</summary>
    public static Border Progress(double value, double height = 5, IBrush? fill = null)
    {
        // The fill width is recomputed whenever the track resizes, with value clamped to [0,1]. A
        // 300-wide track at 0.4 gives 120. Until the first size change the fill has no set width.
        var inner = new Border { Background = fill ?? C.Grad(0, 0, 1, 0, ("#4E5BEA", 0), ("#7F8CFF", 1)), CornerRadius = new CornerRadius(height / 2), HorizontalAlignment = HorizontalAlignment.Left };
        var outer = new Border { Height = height, CornerRadius = new CornerRadius(height / 2), Background = C.Soft2, ClipToBounds = true, Child = inner };
        outer.SizeChanged += (_, e) => inner.Width = Math.Max(0, e.NewSize.Width * Math.Clamp(value, 0, 1));
        // The inner bar is always laid out right-to-left, whatever direction its parent uses.
        inner.FlowDirection = FlowDirection.RightToLeft;
        return outer;
    }

    /// <summary>
    /// Padding defaults to 20 on every side when none is given.
    /// </summary>
    public static Border Glass(Control child, Thickness? pad = null, double radius = 20)
        => new() { Child = child, Background = C.Glass, BorderBrush = C.Line2, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), Padding = pad ?? new Thickness(20) };

    public static Control Loading()
        => new Border { Padding = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new ProgressBar { IsIndeterminate = true, Width = 160, Height = 4, Foreground = C.Accent, Background = C.Soft2 } };

    public static Control Empty(string icon, string text)
        => new Border { Padding = new Thickness(50), HorizontalAlignment = HorizontalAlignment.Center, Child = Col(12,
            new Panel { Children = { Icon(icon, 48, new SolidColorBrush(Color.Parse("#3A4055")), 2) }, HorizontalAlignment = HorizontalAlignment.Center },
            T(text, 14, FontWeight.Normal, C.Muted)) };

    /// <summary>
    /// Shows the wrapped, muted message above a small button that calls retry.
    /// </summary>
    public static Control Error(string text, Action retry)
        => new Border { Padding = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Center, Child = Col(14,
            T(text, 14, FontWeight.Normal, C.Muted, true), Btn("تلاش دوباره", "refresh", retry, small: true)) };

    public static Control H2(string title, string sub = "", Control? actions = null)
    {
        // The subtitle is added only when it is non-empty, and Row drops the resulting null.
        var left = Row(12, T(title, 21, FontWeight.Black), sub.Length > 0 ? T(sub, 12.5, FontWeight.Normal, C.Muted) : null);
        return new Border { Margin = new Thickness(0, 0, 0, 14), Child = Bar(left, actions, 12) };
    }

    /// <summary>Segmented picker.</summary>
    public static Control Seg(string[] labels, int index, Action<int> onChange, double h = 38)
    {
        // The items list follows the same order as the row's children, so a label's index in it is
        // the index reported to onChange.
        var row = Row(4);
        var items = new List<Border>();
        // Restyles every segment, highlighting only the selected one. An index outside the range
        // leaves none highlighted.
        void Paint(int sel)
        {
            for (int i = 0; i < items.Count; i++)
            {
                bool on = i == sel;
                items[i].Background = on ? new SolidColorBrush(Color.Parse("#16FFFFFF")) : Brushes.Transparent;
                items[i].BorderBrush = on ? C.Line2 : Brushes.Transparent;
                if (items[i].Child is TextBlock tb) tb.Foreground = on ? C.White : C.Muted2;
            }
        }
        for (int i = 0; i < labels.Length; i++)
        {
            int idx = i;
            var b = new Border { Height = h, Padding = new Thickness(16, 0), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1),
                Child = T(labels[i], 13.5, FontWeight.Bold) };
            items.Add(b);
            // A click repaints before notifying, so the highlight moves even if onChange does
            // nothing else.
            row.Children.Add(Click(b, () => { Paint(idx); onChange(idx); }));
        }
        Paint(index);
        return new Border { Padding = new Thickness(4), CornerRadius = new CornerRadius(14), Background = C.Soft, BorderBrush = C.Line, BorderThickness = new Thickness(1), Child = row, HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>Vertical scroll viewer; horizontal scrolling is disabled.</summary>
    public static ScrollViewer Scroll(Control content)
        => new() { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>Text input in the app style.</summary>
    public static TextBox Input(string watermark, string text = "", bool password = false)
    {
        var tb = new TextBox { Watermark = watermark, Text = text, FontSize = 14, Height = 46, Padding = new Thickness(14, 12),
            CornerRadius = new CornerRadius(12), Background = C.Soft2, BorderBrush = C.Line2, Foreground = C.Text };
        // With password set, each typed character is masked.
        if (password) tb.PasswordChar = '•';
        return tb;
    }
}
