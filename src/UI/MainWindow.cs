/*
 * Builds the main window as a root panel that stacks, bottom to top, a backdrop host, the chrome
 * (top bar over a sidebar and content area), a dialog overlay, toasts, a splash screen and, off
 * macOS, custom caption buttons. Navigation runs through GoSection, Go and Back, which all end in
 * Show. Show swaps the page in the ContentControl, clears the live search and sets the backdrop.
 * Go pushes the current page onto a history stack, section pages are cached by index, and the nav
 * is rebuilt to highlight _section. An open player view sits just below the overlay with the
 * chrome hidden, and Back or Escape closes it before closing a dialog or popping history. Session,
 * unread and download events redraw the user card and nav, and a change of session token drops
 * every cached page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MelbeLix.Core;

namespace MelbeLix.UI;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor to the most recently built window, so static callers can reach its
    /// public navigation, dialog and toast methods.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// _root draws later children on top of earlier ones, so the order of the Add calls in the
    /// constructor decides layering. _bgHost is rebuilt by SetBackdrop on every page change.
    /// </summary>
    readonly Panel _root = new(), _bgHost = new();
    readonly ContentControl _content = new();
    /// <summary>
    /// Hosts the current dialog. Back reads its visibility to decide whether a dialog is open.
    /// </summary>
    readonly Panel _overlay = new() { IsVisible = false };
    /// <summary>
    /// Toasts stack here bottom-centred, 8 apart. Each is removed by its own timer.
    /// </summary>
    readonly StackPanel _toasts = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 30) };
    readonly Grid _chrome = new() { RowDefinitions = new("Auto,*") };
    readonly StackPanel _nav = new() { Spacing = 4 };
    readonly Border _userCard = new();
    /// <summary>
    /// Go pushes the page being replaced unless it is called as root, Back pops, and GoSection
    /// clears.
    /// </summary>
    readonly System.Collections.Generic.Stack<Control> _history = new();
    /// <summary>
    /// Non-null while a player view is in _root. OnKey, Back, RefreshHomeIfShown and the session
    /// handler all check it before acting on pages.
    /// </summary>
    Control? _player;
    /// <summary>
    /// Index of the highlighted nav entry: 0–6 are positions in Sections, -1 is notifications, and
    /// 100–102 are the constants below. Go can also set it without changing sections.
    /// </summary>
    int _section;
    /// <summary>
    /// These start at 100 so they never clash with a Sections position, and GoSection's `index &lt;
    /// DownloadsIndex` test can keep all three out of the page cache.
    /// </summary>
    public const int DownloadsIndex = 100, SettingsIndex = 101, PanelIndex = 102;

    // splash
    Control? _splash; DispatcherTimer? _splashAnim;
    /// <summary>
    /// Captured when the window is constructed. HideSplash measures the splash's minimum display
    /// time from this moment.
    /// </summary>
    readonly DateTime _splashAt = DateTime.Now;
    Control? _caps;
    /// <summary>
    /// _dlCount and _dlBadge show the active download count on the top-bar pill, and _bellDot flags
    /// unread notifications on the bell. RenderNav updates all three together.
    /// </summary>
    readonly TextBlock _dlCount = U.T("", 11, FontWeight.Bold, C.White); readonly Border _dlBadge = new() { Background = C.Accent, CornerRadius = new(7), Padding = new(6, 0), IsVisible = false }, _bellDot = new() { Width = 9, Height = 9, CornerRadius = new(5), Background = C.Bad, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(10) };
    // live search dropdown
    readonly Avalonia.Controls.Primitives.Popup _suggest = new() { Placement = PlacementMode.Bottom, IsLightDismissEnabled = true, MaxHeight = 520 };
    /// <summary>
    /// Each keystroke cancels the previous source, so only the latest query can open the dropdown.
    /// </summary>
    System.Threading.CancellationTokenSource? _sugCts;
    /// <summary>
    /// Stays null until Sidebar builds the bottom items, which RenderNav checks for.
    /// </summary>
    StackPanel? _bottomNav;

    // ---------- sections ----------
    public static readonly (string Icon, string Label, Func<Control> Page)[] Sections =
    {
        ("home", "صفحه اصلی", () => new Pages.HomePage()),
        ("search", "جستجو", () => new Pages.SearchPage("")),
        ("grid", "دسته‌بندی", () => new Pages.ExplorePage()),
        ("cal", "جدول پخش هفتگی", () => new Pages.SchedulePage()),
        ("bookmark", "لیست تماشا", () => new Pages.ListsPage()),
        ("chart", "باکس آفیس", () => new Pages.BoxOfficePage()),
        ("trophy", "۲۵۰ برتر IMDb", () => new Pages.Top250Page()),
    };
    /// <summary>
    /// Holds pages for cacheable section indexes only. It is cleared when the session token
    /// changes, so later visits build fresh pages.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, Control> _pages = new();
    /// <summary>
    /// Assigned in TopBar. Show empties it on every page change.
    /// </summary>
    TextBox? _searchBox;

    public MainWindow()
    {
        Instance = this;
        // Recorded so the Session.Changed handler can tell a login or logout apart from other
        // session updates.
        _lastToken = Session.Instance.Token;
        Title = "فیلم‌سرا";
        Width = 1280; Height = 780; MinWidth = 960; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FlowDirection = FlowDirection.RightToLeft;
        Background = C.BgB;
        // The client area extends into the title bar. macOS keeps its system chrome, and elsewhere
        // the window has none, so Caps supplies the buttons and TopBar supplies dragging.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = OperatingSystem.IsMacOS() ? Avalonia.Platform.ExtendClientAreaChromeHints.PreferSystemChrome : Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;
        // If the icon asset fails to load, the window keeps its default icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://MelbeLix/Assets/app_icon.ico"))); } catch { }

        // Added first, so the backdrop draws beneath everything else.
        _root.Children.Add(_bgHost);

        _chrome.Children.Add(TopBar());
        // The sidebar column sizes to its 262-wide content, and the content column takes the
        // remaining width.
        var body = new Grid { ColumnDefinitions = new("Auto,*") };
        body.Children.Add(Sidebar());
        _content.Margin = new Thickness(0);
        Grid.SetColumn(_content, 1);
        body.Children.Add(_content);
        Grid.SetRow(body, 1);
        _chrome.Children.Add(body);
        _root.Children.Add(_chrome);
        _root.Children.Add(_overlay);
        _root.Children.Add(_toasts);
        // The splash is added after the chrome and toasts, so it covers them until HideSplash
        // removes it. The caption buttons come later still and stay clickable over the splash.
        _root.Children.Add(_splash = Splash());
        // macOS draws its own window buttons
        if (!OperatingSystem.IsMacOS()) _root.Children.Add(_caps = Caps());
        Content = _root;
        // splash shows for ~1.8s minimum (see HideSplash), but never gets stuck
        DispatcherTimer.RunOnce(HideSplash, TimeSpan.FromSeconds(8));

        // Posting to the UI thread lets the handler touch controls whatever thread raises Changed.
        Session.Instance.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            // The user card and nav are redrawn on every session change. The reset below runs only
            // when the token actually differs.
            RenderUser(); RenderNav();
            if (Session.Instance.Token == _lastToken) return;
            // login/logout must invalidate everything that could show the other user's data
            _lastToken = Session.Instance.Token;
            _pages.Clear();
            Core.Api.Instance.ResetHome();
            // Only an untouched home view with no history and no player is rebuilt at once. Any
            // other page stays visible until the user navigates.
            if (_section == 0 && _history.Count == 0 && _player == null) GoSection(0, refresh: true);
        });
        Core.Api.Instance.UnreadChanged += () => Dispatcher.UIThread.Post(RenderNav);
        // Unlike the other two handlers, this subscription calls RenderNav directly rather than
        // posting it.
        Downloads.Instance.Changed += RenderNav;
        // On first run _content is empty, so refresh stays false. A new HomePage is built and
        // cached, shown, and then has Refresh called on it.
        GoSection(0);
        // The tunnel stage lets the window see keys before the focused control, including text
        // boxes, which is why OnKey filters on e.Source.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // size to the monitor's working area (CenterScreen uses the window's restored size,
        // which can open taller than the screen — the taskbar then hides the bottom bar)
        Opened += (_, _) =>
        {
            // With no primary screen, the window keeps its constructor size.
            var wa = Screens.Primary?.WorkingArea; if (wa == null) return;
            var s = Screens.Primary!.Scaling;
            // WorkingArea is in physical pixels, so dividing by Scaling gives logical units
            // comparable with Width and Height.
            var logicalW = ((PixelRect)wa).Width / s; var logicalH = ((PixelRect)wa).Height / s;
            // Example at scaling 1 on a 1920×1040 working area: Width = min(1280, 1536) = 1280,
            // Height = min(780, 852.8) = 780.
            Width = Math.Min(1280, logicalW * 0.8); Height = Math.Min(780, logicalH * 0.82);
            // Position is physical, so the size is scaled back up before centring. With the
            // example above, X = (1920 − 1280) / 2 = 320 and Y = (1040 − 780) / 2 = 130.
            Position = new PixelPoint(((PixelRect)wa).X + (int)((((PixelRect)wa).Width - Width * s) / 2), ((PixelRect)wa).Y + (int)((((PixelRect)wa).Height - Height * s) / 2));
        };
        // Runs last, so the hooks act on a fully built window that is already showing the home
        // page.
        DevArgs();
    }

    void DevArgs()
    {
        // dev hooks: --section N | --detail ID | --selftest FILE | --stress | --shot PATH [--wait SECS]
        var a = Environment.GetCommandLineArgs();
        // Returns the token after flag k, or null when the flag is absent or is the last argument.
        // int.TryParse(null) fails, so a missing numeric flag skips its hook.
        string? Arg(string k) { var i = Array.IndexOf(a, k); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }
        if (int.TryParse(Arg("--section"), out var s)) GoSection(s);
        if (int.TryParse(Arg("--detail"), out var id)) Go(new Pages.DetailPage(id));
        var selfTestFile = Arg("--selftest");
        // Self-test mode quits the app when it finishes. The early return skips the other hooks.
        if (selfTestFile != null) { _ = Task.Run(async () => { await SelfTest.Run(selfTestFile); Dispatcher.UIThread.Post(Core.Background.Quit); }); return; }
        // After 4 s this minimizes the window. A timer then fires once, 2 s later, to restore it
        // and open several pages in a row before stopping itself.
        if (a.Contains("--stress")) // minimize/restore/click storm
            DispatcherTimer.RunOnce(() =>
            {
                try { WindowState = WindowState.Minimized; } catch (Exception e) { Log.Write("min: " + e); }
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                t.Tick += (_, _) =>
                {
                    // GoSection(-1) exercises the uncached notifications path between two
                    // cacheable sections.
                    WindowState = WindowState.Normal; GoSection(2); GoSection(-1); GoSection(6);
                    Go(new Pages.DetailPage(18227));
                    t.Stop();
                };
                t.Start();
            }, TimeSpan.FromSeconds(4));
        // After --wait seconds (default 14), this renders the whole window into a bitmap the size
        // of Bounds and saves it to the given path. The app quits whether or not the save
        // succeeded.
        if (Arg("--shot") is { } shot)
            DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
                    bmp.Render(this);
                    bmp.Save(shot);
                }
                catch (Exception e) { Log.Write("shot: " + e); }
                Core.Background.Quit();
            }, TimeSpan.FromSeconds(int.TryParse(Arg("--wait"), out var secs) ? secs : 14));
    }

    // ---------------------------------------------------------------- splash
    Control Splash()
    {
        // A circular border whose radial gradient fades from the given colour to transparent. It
        // ignores hit testing, so presses fall through to the splash root's drag handler.
        static Control Blob(string color, double size)
        {
            return new Border
            {
                Width = size, Height = size, CornerRadius = new(size / 2),
                IsHitTestVisible = false,
                Background = new RadialGradientBrush { GradientStops = {
                    new GradientStop(Color.Parse(color), 0),
                    new GradientStop(Color.FromArgb(0, 0, 0, 0), 1) } },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        var logoImg = new Image { Height = 74, Stretch = Stretch.Uniform };
        // If logo.png cannot be loaded, the catch loads icon.png instead.
        try { logoImg.Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://MelbeLix/Assets/logo.png"))); }
        catch { logoImg.Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://MelbeLix/Assets/icon.png"))); }
        // The -200 margin shrinks the glow's layout slot below zero, so the 260-wide disc
        // overflows around the logo without enlarging the panel it shares with the image.
        var glow = new Border
        {
            Width = 260, Height = 260, CornerRadius = new(130),
            Background = new RadialGradientBrush { GradientStops = {
                new GradientStop(Color.Parse("#805B6CFF"), 0),
                new GradientStop(Color.Parse("#005B6CFF"), 1) } },
            IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-200),
        };
        // Captured by Lockup so the animation can scale just the logo panel while the text and
        // progress bar stay put.
        Panel? emblem = null;
        Control Lockup()
        {
            var logo = new Panel
            {
                Children = { glow, logoImg },
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            emblem = logo;
            glow.HorizontalAlignment = HorizontalAlignment.Center;
            glow.VerticalAlignment = VerticalAlignment.Center;
            glow.Margin = new Thickness(-200);
            var bar = new ProgressBar { Width = 200, Height = 4, IsIndeterminate = true, Foreground = C.Accent, Background = C.Soft2 };
            var sub = U.T("دانلود و پخش آنلاین با زیرنویس فارسی", 14.5, FontWeight.Normal, C.Muted2);
            var ver = U.T("نسخه " + Fa.Digits(AppConfig.Version), 11.5, FontWeight.Normal, C.Muted);
            // Logo, subtitle, progress bar and version text stack with 20 spacing, each centred
            // horizontally.
            var col = U.Col(20, logo, sub, bar, ver);
            foreach (var c in col.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
            col.HorizontalAlignment = HorizontalAlignment.Center; col.VerticalAlignment = VerticalAlignment.Center;
            return col;
        }
        var b1 = Blob("#665B6CFF", 700); var b2 = Blob("#55C46BFF", 560); var b3 = Blob("#4433C2FF", 620);
        var lockup = Lockup();
        // ClipToBounds keeps the large drifting blobs from drawing outside the splash.
        var root = new Panel
        {
            Background = new SolidColorBrush(Color.Parse("#0B0C10")),
            ClipToBounds = true,
            Children = { b1, b2, b3, lockup },
        };
        // splash is effectively a titlebar — drag works anywhere on it
        root.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            try { BeginMoveDrag(e); } catch { }
        };
        // cubic-out bounce
        var scale = new ScaleTransform(0.6, 0.6);
        emblem!.RenderTransform = scale;
        lockup.Opacity = 0;
        var t0 = DateTime.Now;
        // A 33 ms interval gives about 30 ticks a second. HideSplash stops the timer after the
        // fade.
        _splashAnim = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _splashAnim.Tick += (_, _) =>
        {
            var u = (DateTime.Now - t0).TotalSeconds;
            // p runs from 0 to 1 over the first 0.9 s and then stays at 1.
            var p = Math.Min(1, u / 0.9);
            // Worked values: at p = 0, e = 1 − 2.2 + 1.2 = 0; at p = 0.5, e = 1 − 0.275 + 0.3 =
            // 1.025; at p = 1, e = 1. This is the overshoot behind the bounce.
            var e = 1 + 2.2 * Math.Pow(p - 1, 3) + 1.2 * Math.Pow(p - 1, 2);
            // The scale goes from 0.6 up to about 1.01 mid-way and settles at 1.0. After 0.9 s a
            // ±0.025 sine wobble keeps the logo gently breathing.
            var s = 0.6 + 0.4 * e + (p >= 1 ? 0.025 * Math.Sin((u - 0.9) * 3.2) : 0);
            scale.ScaleX = scale.ScaleY = s;
            // The whole lockup fades in linearly over the first half second.
            lockup.Opacity = Math.Min(1, u / 0.5);
            // The glow pulses between 0.1 and 1.0 opacity.
            glow.Opacity = 0.55 + 0.45 * Math.Sin(u * 2.4);
            // Each blob drifts on its own sine/cosine path with different speeds and phases, up to
            // 300 units horizontally and 180 vertically.
            b1.RenderTransform = new TranslateTransform(Math.Sin(u * 0.7) * 260, Math.Cos(u * 0.5) * 140);
            b2.RenderTransform = new TranslateTransform(Math.Cos(u * 0.6) * -300, Math.Sin(u * 0.8) * 160);
            b3.RenderTransform = new TranslateTransform(Math.Sin(u * 0.45 + 2) * 200, Math.Cos(u * 0.65 + 1) * -180);
        };
        _splashAnim.Start();
        return root;
    }

    public void HideSplash()
    {
        // Only the first call after the minimum time runs, because _splash is nulled below.
        if (_splash == null) return;
        // Example: a call 0.5 s after construction gives wait = 1.3 s, so HideSplash reschedules
        // itself and returns.
        var wait = TimeSpan.FromSeconds(1.8) - (DateTime.Now - _splashAt);
        if (wait > TimeSpan.Zero) { DispatcherTimer.RunOnce(HideSplash, wait); return; }
        // stop the animation once the fade has finished
        DispatcherTimer.RunOnce(() => _splashAnim?.Stop(), TimeSpan.FromMilliseconds(420));
        // _splash is cleared before the fade starts, so the 8 s fallback or any other later call
        // returns immediately.
        var s = _splash; _splash = null;
        s.Transitions = new Avalonia.Animation.Transitions
        {
            new Avalonia.Animation.DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(350) }
        };
        // Turning off hit testing lets clicks reach the chrome while the splash is still fading.
        s.Opacity = 0; s.IsHitTestVisible = false;
        // The splash is removed from the tree once the 350 ms fade has had time to finish.
        DispatcherTimer.RunOnce(() => _root.Children.Remove(s), TimeSpan.FromMilliseconds(400));
    }

    Control Caps()
    {
        // Windows / Linux only (macOS draws real traffic lights)
        var row = new StackPanel { Orientation = Orientation.Horizontal, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        // Close, maximize/restore and minimize, in that child order.
        row.Children.Add(CaptionButton("x", () => Close(), true));
        row.Children.Add(CaptionButton("max", ToggleMax));
        // Minimizing is posted to run after the current release handler returns. An exception from
        // changing WindowState is logged rather than thrown.
        row.Children.Add(CaptionButton("min", () => Dispatcher.UIThread.Post(() => { try { WindowState = WindowState.Minimized; } catch (Exception e) { Log.Write("min: " + e); } })));
        return row;
    }
    void ToggleMax() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    // ---------------------------------------------------------------- chrome
    Control TopBar()
    {
        // A Transparent background, unlike none, makes the empty parts of the bar receive pointer
        // events, which the drag and double-click handlers below rely on.
        var bar = new Grid
        {
            Height = 78,
            ColumnDefinitions = new("Auto,*,Auto"),
            Margin = new Thickness(22, 0, 160, 0),
            Background = Brushes.Transparent, // whole bar = titlebar (drag + double-click maximize)
        };
        // A text brand is built first as the fallback.
        var brand = U.Row(10, new Border { Width = 38, Height = 38, CornerRadius = new(11), Background = C.AccentGrad, Child = U.T("FS", 15, FontWeight.Black, C.White, false, 0, true) }, U.T("فیلم‌سرا", 21, FontWeight.Black));
        ((Border)brand.Children[0]).Child!.HorizontalAlignment = HorizontalAlignment.Center;
        // If the logo bitmap loads, it replaces the text brand. If it throws, the text brand is
        // kept.
        try
        {
            // prefer the logo image when the asset loads
            var logoImg = new Image { Height = 36, Stretch = Stretch.Uniform };
            logoImg.Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://MelbeLix/Assets/logo.png")));
            brand = U.Row(0, logoImg);
        }
        catch { }
        // The brand goes to home, the back button calls Back, the pill opens section 2, and DlPill
        // opens downloads.
        var left = U.Row(10, U.Click(brand, () => GoSection(0)),
            U.IconBtn("back", Back, "برگشت"),
            Pill("layers", "دسته‌بندی‌ها", () => GoSection(2)),
            DlPill());
        left.Margin = new Thickness(0, 0, 0, 0);
        bar.Children.Add(left);

        var box = U.Input("جستجوی فیلم، سریال یا شناسه IMDb…", "");
        box.Height = 44; box.MaxWidth = 460; box.HorizontalAlignment = HorizontalAlignment.Stretch; box.Margin = new Thickness(18, 0);
        box.InnerLeftContent = new Border { Padding = new Thickness(12, 0, 4, 0), Child = U.Icon("search", 17, C.Muted, 2) };
        _searchBox = box;
        LiveSearch(box);
        // The popup shares the box's panel so it lives in the window's tree, and its
        // PlacementTarget puts it under the box.
        var searchWrap = new Panel { Children = { box, _suggest } };
        Grid.SetColumn(searchWrap, 1);
        bar.Children.Add(searchWrap);

        var actions = U.Row(10, U.IconBtn("palette", () => GoSection(SettingsIndex), "تم و تنظیمات"), BellBtn());
        Grid.SetColumn(actions, 2);
        bar.Children.Add(actions);

        // whole bar is a window-drag handle
        PointerPressedEventArgs? dragStart = null;
        // Each press clears any pending drag, so a press on an interactive child never leaves a
        // stale one behind.
        bar.PointerPressed += (_, e) =>
        {
            dragStart = null;
            // skip interactive children (anything in the way has Hand cursor or is a TextBox)
            for (Visual? v = e.Source as Visual; v != null && v != bar; v = v.GetVisualParent())
            {
                // Walking up from the source, any TextBox or control whose Cursor is U.Hand counts
                // as interactive, so pressing it neither drags nor maximizes.
                if (v is TextBox || (v is Control c && c.Cursor == U.Hand)) return;
            }
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // A double click on empty bar space toggles maximize, as a native title bar does.
            if (e.ClickCount == 2) { ToggleMax(); return; }
            // The press is remembered, and the drag starts only once the pointer has moved.
            dragStart = e; // start on move
        };
        bar.PointerMoved += (_, e) =>
        {
            if (dragStart is not { } d) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { dragStart = null; return; }
            var delta = e.GetPosition(this) - d.GetPosition(this);
            // Distances are summed per axis: moving 2 right and 1 down (3) still waits, while 3
            // and 2 (5) starts the drag.
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 4) return; // below threshold: press wasn't a drag
            dragStart = null;
            // BeginMoveDrag is given the original press args, since a move drag is started from a
            // press event.
            try { BeginMoveDrag(d); } catch (Exception e2) { Log.Write("drag: " + e2); }
        };
        // A release without enough movement cancels the pending drag.
        bar.PointerReleased += (_, _) => dragStart = null; // single click → nothing happens
        return bar;
    }

    /// <summary>
    /// A 44-high rounded pill with an icon and a bold label that runs the action when clicked.
    /// </summary>
    static Border Pill(string icon, string text, Action a)
    {
        var b = new Border { Height = 44, Padding = new Thickness(16, 0), CornerRadius = new(14), Background = C.Soft, BorderBrush = C.Line, BorderThickness = new(1), Child = U.Row(9, U.Icon(icon, 17), U.T(text, 13.5, FontWeight.Bold)) };
        return U.Click(b, a);
    }
    Control DlPill()
    {
        _dlBadge.Child = _dlCount;
        var p = Pill("down", "دانلودها", () => GoSection(DownloadsIndex));
        ((StackPanel)p.Child!).Children.Add(_dlBadge);
        return p;
    }

    void LiveSearch(TextBox box)
    {
        _suggest.PlacementTarget = box;
        // Closes the dropdown, cancels any pending lookup and clears the box, then opens the
        // results as a new root with section 1 highlighted. Clearing the text also fires
        // TextChanged, which sees an empty query and returns.
        void submit(string q)
        {
            _suggest.IsOpen = false; _sugCts?.Cancel(); box.Text = "";
            Go(new Pages.SearchPage(q), true, 1);
        }
        // The handler is added at the tunnel stage so Enter is handled before the TextBox can act
        // on it. It also runs for handled keys: the window's own tunnel handler sees Escape first
        // and marks it handled.
        box.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Closing only the popup here. The window's own Escape handling still runs Back.
            if (e.Key == Key.Escape) _suggest.IsOpen = false;
            else if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(box.Text))
            {
                // Enter opens the full results page for the typed query
                e.Handled = true;
                submit(box.Text.Trim());
            }
        }, RoutingStrategies.Tunnel, true);
        // Lookups are debounced, and each run builds the whole dropdown content anew.
        box.TextChanged += async (_, _) =>
        {
            _sugCts?.Cancel();
            var q = (box.Text ?? "").Trim();
            // Fewer than two characters close the dropdown: "a" closes it, "ab" goes on to a
            // lookup.
            if (q.Length < 2) { _suggest.IsOpen = false; return; }
            var cts = _sugCts = new System.Threading.CancellationTokenSource();
            try
            {
                // Another keystroke within 320 ms cancels this delay, and the
                // OperationCanceledException is caught silently below.
                await Task.Delay(320, cts.Token);
                var res = new System.Collections.Generic.List<PostCard>();
                var actors = new System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject>();
                try
                {
                    // A failed search leaves res empty, so the dropdown shows the not-found row
                    // and the full-search row.
                    res = await Api.Instance.Search(q);
                }
                catch { /* suggestions are decorative; never crash the window */ }
                // Checked again because Search is not given the token, so a newer keystroke may
                // have arrived while it ran.
                if (cts.IsCancellationRequested) return;
                var col = new StackPanel { Spacing = 2 };
                // At most six results are shown.
                foreach (var it in res.Take(6))
                {
                    var pc = it;
                    // Joins the type word, the year and "★ rating", dropping empty parts. A rating
                    // that is empty or "0" is left out, so a series with year 2020 and rating "0"
                    // shows two parts.
                    var meta = string.Join(" · ", new[] { pc.IsSeries ? "سریال" : "فیلم", pc.Year, pc.Imdb.Length > 0 && pc.Imdb != "0" ? "★ " + pc.Imdb : "" }.Where(x => x.Length > 0));
                    col.Children.Add(SugRow(U.Img(pc.Poster, 40, 58, 8, 80), pc.En, pc.FaTitle, meta, () =>
                    {
                        _suggest.IsOpen = false; box.Text = "";
                        Nav.Detail(pc.Id);
                    }));
                }
                foreach (var ar in actors.Take(3))
                {
                    var an = J.S(ar["name"]);
                    var aid = J.I(ar["id"]);
                    col.Children.Add(SugRow(U.Img(J.S(ar["image"]), 40, 40, 20, 80), an, "هنرمند", Fa.Digits(J.I(ar["count"])) + " اثر", () =>
                    {
                        _suggest.IsOpen = false; box.Text = "";
                        Go(new Pages.ArchivePage(an, new Filters { Actor = aid.ToString() }));
                    }));
                }
                // Shown when nothing matched.
                if (col.Children.Count == 0) col.Children.Add(new Border { Padding = new Thickness(14), Child = U.T("چیزی پیدا نشد.", 13, FontWeight.Normal, C.Muted) });
                // This row is always added last. It runs the same full search as pressing Enter.
                col.Children.Add(SugRow(new Border { Width = 40, Height = 40, CornerRadius = new(12), Background = C.AccentSoft, Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { U.Icon("search", 17, C.AccentText, 2) } } },
                    "همه‌ی نتایج «" + q + "»", "", "Enter", () => submit(q)));
                // The dropdown is at least 380 wide, or as wide as the search box if that is
                // larger.
                _suggest.Child = new Border
                {
                    Width = Math.Max(380, box.Bounds.Width), Background = C.BgB, BorderBrush = C.Line2, BorderThickness = new(1), CornerRadius = new(16), Padding = new Thickness(6),
                    BoxShadow = Avalonia.Media.BoxShadows.Parse("0 18 40 0 #99000000"),
                    FlowDirection = FlowDirection.RightToLeft,
                    Child = new ScrollViewer { Content = col, MaxHeight = 500 },
                };
                _suggest.IsOpen = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { Log.Write("suggest: " + e.Message); }
        };
    }

    /// <summary>
    /// A three-column row: image, then the title with an optional subtitle line, then the meta
    /// text. The background highlights while the pointer is over the row.
    /// </summary>
    static Control SugRow(Control img, string title, string sub, string meta, Action go)
    {
        var mid = U.Col(2, U.T(title, 13.5, FontWeight.Bold, null, false, 1));
        // An empty subtitle adds no second line, so the title is centred alone.
        if (sub.Length > 0) mid.Children.Add(U.T(sub, 11.5, FontWeight.Normal, C.Muted, false, 1));
        mid.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        grid.Children.Add(img);
        Grid.SetColumn(mid, 1); mid.Margin = new(12, 0);
        grid.Children.Add(mid);
        var metaText = U.T(Fa.Digits(meta), 11.5, FontWeight.Normal, C.Muted2);
        Grid.SetColumn(metaText, 2);
        grid.Children.Add(metaText);
        var row = new Border { Padding = new Thickness(8, 6), CornerRadius = new(12), Background = Brushes.Transparent, Child = grid };
        row.PointerEntered += (_, _) => row.Background = C.Soft;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        return U.Click(row, go);
    }
    Control BellBtn()
    {
        // The notifications page opens as a new root, with the history cleared, and with section
        // -1, so the nav highlights the bell entry.
        var btn = U.IconBtn("bell", () => Go(new Pages.NotificationsPage(), true, -1), "اعلان‌ها");
        // The dot overlays the button in the same panel, at the top-left with a 10 margin.
        // RenderNav shows it when there are unread notifications.
        return new Panel { Children = { btn, _bellDot } };
    }

    // ---------------------------------------------------------------- sidebar
    Control Sidebar()
    {
        // The user card docks to the top and the settings and panel items to the bottom. The
        // scrolling nav, added last, fills the space between them.
        var col = new DockPanel { Width = 262, Margin = new Thickness(16, 4, 16, 18) };
        DockPanel.SetDock(_userCard, Dock.Top);
        col.Children.Add(_userCard);
        var bottom = U.Col(4);
        DockPanel.SetDock(bottom, Dock.Bottom);
        bottom.Children.Add(NavItem("gear", "تنظیمات", SettingsIndex));
        bottom.Children.Add(NavItem("user", "پنل کاربری", PanelIndex));
        _bottomNav = bottom;
        col.Children.Add(bottom);
        col.Children.Add(U.Scroll(_nav));
        // Both are rendered here because RenderUser and RenderNav fill _userCard and _nav, which
        // Sidebar has just placed.
        RenderUser(); RenderNav();
        return col;
    }

    /// <summary>
    /// The entry is active when its index equals _section, which drives every colour choice below.
    /// Clicking it calls GoSection with that index.
    /// </summary>
    Border NavItem(string icon, string label, int index, string? badge = null)
    {
        var active = index == _section;
        var iconBox = new Border
        {
            Width = 34, Height = 34, CornerRadius = new(11),
            Background = active ? C.AccentGrad : C.Soft,
            BoxShadow = active ? Avalonia.Media.BoxShadows.Parse("0 6 18 0 #735B6CFF") : default,
            Child = new Panel { Children = { U.Icon(icon, 17, active ? C.White : C.Muted2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        var item = new DockPanel { Children = { U.Row(12, iconBox, U.T(label, 14, active ? FontWeight.Bold : FontWeight.SemiBold, active ? C.White : C.Muted2)) } };
        if (badge != null)
        {
            var b = new Border { Background = C.Accent, CornerRadius = new(8), Padding = new(7, 1), Child = U.T(badge, 11, FontWeight.Bold, C.White), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // The badge is inserted before the label row, so it docks right and the row, as the
            // last child, fills the rest.
            DockPanel.SetDock(b, Dock.Right); item.Children.Insert(0, b);
        }
        var cell = new Border { Height = 48, Padding = new Thickness(8, 0), CornerRadius = new(15), Background = active ? C.Soft2 : Brushes.Transparent, BorderBrush = active ? C.Line : Brushes.Transparent, BorderThickness = new(1), Child = item };
        return U.Click(cell, () => GoSection(index));
    }

    void RenderNav()
    {
        // The whole nav is rebuilt on every call, so highlight and badges always reflect the
        // current _section and counts.
        _nav.Children.Clear();
        for (int i = 0; i < Sections.Length; i++)
            _nav.Children.Add(NavItem(Sections[i].Icon, Sections[i].Label, i));
        _nav.Children.Add(new Border { Height = 1, Background = C.Line, Margin = new(8, 10) });
        int dl = Downloads.Instance.ActiveCount;
        // The badge appears only when downloads are active. The same count feeds the top-bar badge
        // below.
        _nav.Children.Add(NavItem("down", "دانلودها", DownloadsIndex, dl > 0 ? Fa.Digits(dl) : null));
        int unread = Api.Instance.Unread;
        // Index -1 is the notifications entry, matching BellBtn and GoSection.
        _nav.Children.Add(NavItem("bell", "اعلان‌ها", -1, unread > 0 ? Fa.Digits(unread) : null));
        if (_bottomNav != null)
        {
            // The bottom items are rebuilt too, because their active state depends on _section.
            // The _bottomNav check covers a render before Sidebar has built the bottom items.
            _bottomNav.Children.Clear();
            _bottomNav.Children.Add(NavItem("gear", "تنظیمات", SettingsIndex));
            _bottomNav.Children.Add(NavItem("user", "پنل کاربری", PanelIndex));
        }
        _dlCount.Text = Fa.Digits(dl);
        // The top-bar badge and bell dot hide when their counts are zero.
        _dlBadge.IsVisible = dl > 0; _bellDot.IsVisible = unread > 0;
    }

    void RenderUser()
    {
        var s = Session.Instance;
        // A non-empty avatar URL gives an image. Otherwise a placeholder user icon is drawn.
        Control avatar = s.Avatar.Length > 0
            ? U.Img(s.Avatar, 46, 46, 14)
            : new Border { Width = 46, Height = 46, CornerRadius = new(14), Background = C.Soft2, Child = new Panel { Children = { U.Icon("user", 22, C.Muted2, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        var info = U.Col(3,
            U.T(s.LoggedIn ? (s.DisplayName.Length > 0 ? s.DisplayName : "حساب کاربری") : "مهمان", 14.5, FontWeight.Bold, null, false, 1),
            U.T(s.LoggedIn ? "ورود به پنل کاربری" : "ورود / عضویت", 11.5, FontWeight.Normal, C.Muted2));
        _userCard.Child = U.Row(12, avatar, info);
        _userCard.Padding = new(12); _userCard.Margin = new(0, 0, 0, 12);
        _userCard.CornerRadius = new(18);
        _userCard.Background = C.Grad(0, 0, 1, 1, ("#295B6CFF", 0), ("#08FFFFFF", 1));
        _userCard.BorderBrush = C.Line2; _userCard.BorderThickness = new(1);
        _userCard.Cursor = U.Hand;
        // Removing first keeps exactly one click handler, however many times RenderUser runs.
        _userCard.PointerReleased -= UserCardClick;
        _userCard.PointerReleased += UserCardClick;
    }

    void UserCardClick(object? s, PointerReleasedEventArgs e)
    {
        // Logged-in users go to the panel section, and guests get the login dialog.
        if (Session.Instance.LoggedIn) GoSection(PanelIndex);
        else Pages.LoginDialog.Show();
    }

    public void RefreshHomeIfShown()
    {
        // Refreshes only when home is the visible content and no player covers it.
        if (_content.Content is Pages.HomePage h && _player == null) h.Refresh();
    }
    string? _lastToken;

    // ---------------------------------------------------------------- routing
    public void GoSection(int index, bool refresh = false)
    {
        // re-opening the current section builds it anew
        if (index == _section && _history.Count == 0 && _content.Content != null) refresh = true;
        _section = index;
        // sections (0–6) keep a page instance so switching away and back restores state;
        // notifications, downloads, settings and panel are rebuilt each time
        bool cacheable = index >= 0 && index < DownloadsIndex && index != 1; // search never restores
        if (refresh || !cacheable || !_pages.TryGetValue(index, out var page))
        {
            page = index switch
            {
                -1 => new Pages.NotificationsPage(),
                DownloadsIndex => new Pages.DownloadsPage(),
                SettingsIndex => new Pages.SettingsPage(),
                PanelIndex => new Pages.PanelPage(),
                _ => Sections[Math.Clamp(index, 0, Sections.Length - 1)].Page(),
            };
            if (cacheable) _pages[index] = page;
        }
        // Switching sections starts a new history, so Back cannot return across sections.
        _history.Clear();
        Show(page);
        RenderNav();
        // A home page taken from the cache, or built for the first time, is refreshed. One just
        // rebuilt by refresh is not.
        if (page is Pages.HomePage hp && !refresh) hp.Refresh();
    }

    public void Go(Control page, bool root = false, int section = -2)
    {
        // The default of -2 leaves the highlight as it is. Any other value moves it, for example
        // -1 for notifications or 1 for search.
        if (section != -2) { _section = section; RenderNav(); }
        // A root navigation forgets the history. Otherwise the page being replaced is kept so Back
        // can restore it.
        if (root) _history.Clear(); else if (_content.Content is Control cur) _history.Push(cur);
        Show(page);
    }

    public void Back()
    {
        // Back unwinds in order: player first, then dialog, then history. A locked dialog swallows
        // Back.
        if (_player != null) { ClosePlayer(); return; }
        if (_overlay.IsVisible) { if (!DialogLocked) CloseDialog(); return; }
        if (_history.Count == 0) return;
        var prev = _history.Pop();
        Show(prev);
        // A home page restored from history is refreshed.
        if (prev is Pages.HomePage h) h.Refresh();
    }

    void Show(Control page)
    {
        // Leaving a page discards the typed query and cancels any lookup still pending.
        if (_searchBox is { } sb && (sb.Text ?? "").Length > 0) { _sugCts?.Cancel(); sb.Text = ""; }
        _suggest.IsOpen = false;
        _content.Content = page;
        // Pages that implement IBackdrop supply an image URL. Others get the default gradient.
        SetBackdrop((page as IBackdrop)?.BackdropUrl);
    }

    public void SetBackdrop(string? url, Control? from = null)
    {
        // A caller that passes itself as from changes the backdrop only while it is still the
        // displayed content.
        if (from != null && !ReferenceEquals(_content.Content, from)) return;
        _bgHost.Children.Clear();
        // With no URL, a 600-tall accent gradient fades down from the top.
        if (string.IsNullOrEmpty(url))
        {
            _bgHost.Children.Add(new Border { Height = 600, VerticalAlignment = VerticalAlignment.Top, Background = C.Grad(0, 0, 1, 1, ("#245B6CFF", 0), ("#000D0E12", 0.6)) });
            return;
        }
        // With a URL, the image at 0.55 sits under horizontal and vertical dark gradients, all 760
        // tall.
        var backdrop = U.Backdrop(url, 0.55);
        backdrop.Height = 760;
        _bgHost.Children.Add(backdrop);
        _bgHost.Children.Add(new Border { Height = 760, VerticalAlignment = VerticalAlignment.Top, Background = C.Grad(1, 0, 0, 0, ("#0D0E12", 0.05), ("#8C0D0E12", 0.45), ("#260D0E12", 0.8), ("#8C0D0E12", 1)) });
        _bgHost.Children.Add(new Border { Height = 760, VerticalAlignment = VerticalAlignment.Top, Background = C.Grad(0, 1, 0, 0, ("#0D0E12", 0), ("#330D0E12", 0.45), ("#8C0D0E12", 1)) });
    }

    // ---------------------------------------------------------------- player overlay
    public void OpenPlayer(Core.PlayRequest req)
    {
        // Any existing player is stopped and removed first, so at most one is open.
        ClosePlayer();
        Pages.PlayerView pv;
        // a failure while building the player shows a toast instead of breaking the page
        try { pv = new Pages.PlayerView(req); }
        catch (Exception e)
        {
            Log.Write($"player open: {e}");
            // The inner exception's message is preferred when there is one.
            Toast("پخش باز نشد: " + (e.InnerException?.Message ?? e.Message));
            return;
        }
        _player = pv;
        // Hiding the chrome, backdrop and caption buttons leaves the player as the visible
        // content.
        _chrome.IsVisible = false; _bgHost.IsVisible = false;
        if (_caps != null) _caps.IsVisible = false;
        // Inserting at the overlay's index keeps dialogs, toasts and the splash drawing above the
        // player.
        _root.Children.Insert(_root.Children.IndexOf(_overlay), pv);
    }

    public void ClosePlayer()
    {
        // Stop runs before removal so playback ends with the view.
        if (_player is Pages.PlayerView pv) pv.Stop();
        if (_player != null) _root.Children.Remove(_player);
        _player = null;
        _chrome.IsVisible = true; _bgHost.IsVisible = true;
        if (_caps != null) _caps.IsVisible = true;
        // Leaving the player in fullscreen falls back to maximized, not to the normal size.
        if (WindowState == WindowState.FullScreen) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Leaving fullscreen returns to maximized, matching ClosePlayer.
    /// </summary>
    public void ToggleFullscreen() => WindowState = WindowState == WindowState.FullScreen ? WindowState.Maximized : WindowState.FullScreen;

    void OnKey(object? s, KeyEventArgs e)
    {
        // While the player is open, it gets keys first, and the navigation shortcuts below are
        // skipped.
        if (_player is Pages.PlayerView pv)
        {
            // typing targets get the raw key (space is a space, arrows move the caret)
            if (e.Source is TextBox) return;
            if (pv.HandleKey(e)) e.Handled = true;
            return;
        }
        // Outside the player, text boxes keep every key except Escape, so typing is never
        // hijacked.
        if (e.Source is TextBox && e.Key != Key.Escape) return;
        if (e.Key == Key.Escape) { Back(); e.Handled = true; }
        // Ctrl+K jumps to the search section.
        if (e.Key == Key.K && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { GoSection(1); e.Handled = true; }
        // The browser-back key and Alt+Left also go back.
        if (e.Key == Key.BrowserBack || (e.Key == Key.Left && e.KeyModifiers.HasFlag(KeyModifiers.Alt))) { Back(); e.Handled = true; }
    }

    // ---------------------------------------------------------------- dialog & toast
    TaskCompletionSource<object?>? _dialogTcs;
    /// <summary>
    /// While true, neither a backdrop click nor Back closes the dialog. CloseDialog always resets
    /// it.
    /// </summary>
    public bool DialogLocked;
    public Task<object?> ShowDialog(Control content, double width = 460)
    {
        // Opening a dialog closes any current one first, completing that dialog's task with null.
        CloseDialog();
        _dialogTcs = new();
        var card = new Border { Width = width, Background = C.Panel, BorderBrush = C.Line2, BorderThickness = new(1), CornerRadius = new(22), Padding = new(26),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 30 80 0 #B3000000"), Child = content,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var dim = new Border { Background = new SolidColorBrush(Color.Parse("#B3000000")) };
        // clicking the dimmed backdrop closes the dialog, unless it is locked
        dim.PointerReleased += (_, e) => { if (ReferenceEquals(e.Source, dim) && !DialogLocked) CloseDialog(); };
        _overlay.Children.Clear();
        _overlay.Children.Add(dim); _overlay.Children.Add(card);
        _overlay.IsVisible = true;
        // The task completes with whatever result CloseDialog later receives.
        return _dialogTcs.Task;
    }
    public void CloseDialog(object? result = null)
    {
        DialogLocked = false;
        _overlay.IsVisible = false; _overlay.Children.Clear();
        // The source is detached before completion, so code resumed by the result that opens
        // another dialog is not undone. Calling with no dialog open only hides the overlay.
        var t = _dialogTcs; _dialogTcs = null;
        t?.TrySetResult(result);
    }

    public void Toast(string msg)
    {
        // Posted, so any thread may call it. Each toast removes itself after 3.2 s.
        Dispatcher.UIThread.Post(() =>
        {
            var toast = new Border { Background = new SolidColorBrush(Color.Parse("#F01E2233")), BorderBrush = C.Line2, BorderThickness = new(1), CornerRadius = new(14), Padding = new(18, 12), Child = U.T(msg, 13.5, FontWeight.SemiBold) };
            toast.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 12 30 0 #99000000");
            _toasts.Children.Add(toast);
            DispatcherTimer.RunOnce(() => _toasts.Children.Remove(toast), TimeSpan.FromSeconds(3.2));
        });
    }

    /// <summary>Window caption button for the custom chrome; the close button gets a red hover
    /// like a native title bar (#C42B1C). Fires only on a left press and release over the button.</summary>
    internal static Border CaptionButton(string icon, Action a, bool close = false)
    {
        var b = new Border { Width = 46, Height = 32, Background = Brushes.Transparent, Child = new Panel { Children = { U.Icon(icon, 14, C.Text2, 1.6) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        b.PointerEntered += (_, _) => b.Background = close ? new SolidColorBrush(Color.Parse("#C42B1C")) : C.Soft2;
        b.PointerExited += (_, _) => b.Background = Brushes.Transparent;
        b.Cursor = U.Hand;
        // The pressed flag records a left press that began on this button.
        bool pressed = false;
        // Marking the press handled stops it from bubbling on to parent handlers.
        b.PointerPressed += (_, e) => { if (e.GetCurrentPoint(b).Properties.IsLeftButtonPressed) { pressed = true; e.Handled = true; } };
        // Losing capture forgets the press.
        b.PointerCaptureLost += (_, _) => pressed = false;
        b.PointerReleased += (_, e) =>
        {
            // Only a left press released while still over the button fires. Pressing, dragging off
            // and releasing does nothing.
            var fire = pressed && b.IsPointerOver && e.InitialPressMouseButton == MouseButton.Left;
            pressed = false; e.Handled = true;
            if (fire) a();
        };
        return b;
    }
}
