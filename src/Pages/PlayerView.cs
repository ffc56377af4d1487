/*
 * Plays one media item at a time through libvlc and draws its frames itself. VLC decodes each
 * frame into an unmanaged buffer through the format, lock and display callbacks, and Display
 * copies that buffer into a WriteableBitmap shown by an Image, with at most one repaint queued at
 * a time. LibVLC instances are cached per subtitle-style argument string, because VLC's own
 * subtitle look is fixed when the instance is created; a style change while VLC renders an
 * embedded track rebuilds the player at the current position. Sidecar subtitles in two languages
 * are loaded asynchronously and drawn as overlay text from a 100 ms timer. A 400 ms timer drives
 * the seek bar, OSD auto-hide, progress saving and the up-next card. VLC events are posted to the
 * UI thread and ignored when they come from a player that is no longer current, and Stop releases
 * the native player and frame buffer.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MelbeLix.Core;
using MelbeLix.UI;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

using LibVLCSharp.Shared;

namespace MelbeLix.Pages;

/// <summary>Player page: video via libvlc → bitmap, OSD, menus</summary>
public sealed class PlayerView : UserControl
{
    /// <summary>
    /// One LibVLC per style string, shared by every PlayerView and read or written only under
    /// LibLock. Entries are never removed, so each distinct subtitle style creates a native
    /// instance that lives for the rest of the process.
    /// </summary>
    static readonly Dictionary<string, LibVLC> Libs = new();
    static readonly object LibLock = new();
    /// <summary>
    /// Arguments every LibVLC gets before any style arguments. The hardware-decoding choice is
    /// evaluated once, when the type is initialised.
    /// </summary>
    static readonly string[] BaseArgs = ["--no-video-title-show", "--no-osd",
        "--freetype-font=Tahoma", "--sub-autodetect-fuzzy=0", "--network-caching=1500",
        "--file-caching=800", OperatingSystem.IsMacOS() ? "--avcodec-hw=videotoolbox" : "--avcodec-hw=any",
        "--avcodec-threads=0", "--http-reconnect", "--no-sub-autodetect-file"];
    static string _macVlcLib = "";    // directory holding libvlc.dylib after a manual load
    /// <summary>
    /// Set under LibLock after native initialisation succeeds, so initialisation runs once. If
    /// InitMacVlc throws, the flag stays false and the next LibFor call tries again.
    /// </summary>
    static bool _vlcInit;
    /// <summary>
    /// Returns the cached instance for a style or builds one with three attempts. The first uses
    /// base plus style arguments. The second uses base plus a fixed relative font size. The third
    /// uses base arguments with every --freetype option removed. The result is cached under the
    /// requested style even when a fallback produced it, so a rejected style is not retried.
    /// </summary>
    static LibVLC LibFor(string style)
    {
        lock (LibLock)
        {
            if (Libs.TryGetValue(style, out var l)) return l;
            if (!_vlcInit)
            {
                if (OperatingSystem.IsMacOS()) InitMacVlc();
                else LibVLCSharp.Shared.Core.Initialize();
                _vlcInit = true;
            }
            try
            {
                // The style string is the newline-joined output of StyleArgs. RemoveEmptyEntries
                // makes an empty style yield exactly BaseArgs.
                l = new LibVLC(BaseArgs.Concat(style.Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToArray());
            }
            catch (Exception ex)
            {
                Log.Write("vlc style args: " + ex.Message);
                try
                {
                    l = new LibVLC(BaseArgs.Append("--freetype-rel-fontsize=16").ToArray());
                }
                catch (Exception ex2)
                {
                    Log.Write("vlc base args: " + ex2.Message);
                    // Last attempt. If this constructor also throws, the exception leaves LibFor,
                    // nothing is cached, and the lock is released by the lock statement.
                    l = new LibVLC(BaseArgs.Where(a => !a.StartsWith("--freetype")).ToArray());
                }
            }
            // The cache key is the requested style, not the arguments actually used.
            Libs[style] = l;
            return l;
        }
    }
    /// <summary>macOS: locate libvlc (bundled near the app or VLC.app) and load it by full path,
    /// so the player works on machines where VLC isn't in a standard location.</summary>
    static void InitMacVlc()
    {
        // Candidate order is a libvlc folder beside the app, else one level up, then the system
        // VLC.app, then the user's VLC.app. Only folders that contain lib/libvlc.dylib are kept.
        var beside = Path.Combine(AppContext.BaseDirectory, "libvlc");
        if (!Directory.Exists(beside)) beside = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "libvlc"));
        var roots = new[] { beside, "/Applications/VLC.app/Contents/MacOS",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications/VLC.app/Contents/MacOS") }
            .Where(d => File.Exists(Path.Combine(d, "lib", "libvlc.dylib"))).ToList();
        // No candidate folder has the library, so this throws a user-facing message and leaves
        // _vlcInit false.
        if (roots.Count == 0) throw new Exception("موتور پخش (VLC) پیدا نشد");
        // resolve any libvlc* request to our directory
        try
        {
            // Once _macVlcLib is set, any P/Invoke from the LibVLCSharp assembly that asks for a
            // name starting with libvlc and not containing core is served from that folder.
            // Returning IntPtr.Zero hands resolution back to the default probing.
            // SetDllImportResolver throws if the assembly already has a resolver, which the catch
            // turns into a log line.
            NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly, (name, _, _) =>
                _macVlcLib.Length > 0 && name.StartsWith("libvlc", StringComparison.OrdinalIgnoreCase) && !name.Contains("core")
                    ? NativeLibrary.Load(Path.Combine(_macVlcLib, "libvlc.dylib")) : IntPtr.Zero);
        }
        catch (Exception ex) { Log.Write("vlc resolver: " + ex.Message); }
        Exception? last = null;
        foreach (var root in roots)
        {
            try
            {
                var lib = Path.Combine(root, "lib");
                // VLC reads its plugin folder from the process environment. On Unix, .NET's
                // SetEnvironmentVariable only updates the managed copy, so libc setenv is called
                // as well for native code to see the value.
                Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", Path.Combine(root, "plugins"));
                try { setenv("VLC_PLUGIN_PATH", Path.Combine(root, "plugins"), 1); } catch (Exception ex) { Log.Write("setenv: " + ex.Message); }
                // libvlc.dylib links against libvlccore.dylib, so the core is loaded first from
                // the same folder.
                NativeLibrary.Load(Path.Combine(lib, "libvlccore.dylib"));   // dependencies first
                NativeLibrary.Load(Path.Combine(lib, "libvlc.dylib"));
                // Assigned only after both loads succeed, so the resolver above stays inactive
                // until a working folder is known.
                _macVlcLib = lib;
                LibVLCSharp.Shared.Core.Initialize(lib);   // hint in case Initialize re-probes
                Log.Write("vlc engine: " + root);
                return;
            }
            catch (Exception ex) { last = ex; Log.Write("vlc engine failed at " + root + ": " + ex.Message); }
        }
        // Every candidate failed. The thrown exception wraps the last failure and carries its
        // message.
        throw new Exception("موتور پخش (VLC) بار نشد: " + last?.Message, last);
    }
    /// <summary>هشدار قابل لمس در صورت نبودن موتور VLC</summary>
    public static string EngineCheck() =>
        LibFor("--freetype-rel-fontsize=16").Version;
    /// <summary>
    /// Called only from InitMacVlc. The last argument 1 tells setenv to overwrite an existing
    /// value.
    /// </summary>
    [DllImport("libc", CharSet = CharSet.Ansi)] static extern int setenv(string name, string value, int overwrite);

    /// <summary>آرگومان‌های سبک زیرنویس VLC را طبق تنظیمات می‌سازد</summary>
    static string StyleArgs()
    {
        // StyleArgs builds the VLC subtitle options from the stored preferences as one
        // newline-joined string. That string is both the Libs cache key and the value compared
        // with _style to decide whether a rebuild is needed, so it must stay deterministic for
        // equal preferences.
        var s = Store.Instance;
        int size = Math.Clamp(s.GetInt("sub_size", 30), 14, 60);
        // freetype size goes through the video-height-derived scaler; the video
        // picture is roughly the window height, so scale by that ratio
        int rel = Math.Clamp((int)Math.Round(820d / size), 8, 60);
        int bgMode = s.GetInt("sub_bg2", 1);
        // Packs the chosen swatch into a 0xRRGGBB integer, with the index clamped into SubColors.
        // For example, index 1, "#FFE135", gives 255<<16 | 225<<8 | 53 = 16769333.
        int color = Color.Parse(SubColors[Math.Clamp(s.GetInt("sub_color", 0), 0, SubColors.Length - 1)]).R << 16
            | Color.Parse(SubColors[Math.Clamp(s.GetInt("sub_color", 0), 0, SubColors.Length - 1)]).G << 8
            | Color.Parse(SubColors[Math.Clamp(s.GetInt("sub_color", 0), 0, SubColors.Length - 1)]).B;
        // Bottom margin in pixels is (pos − 3) × 8, floored at 0. The default 9 gives 48, and any
        // pos of 3 or less gives 0.
        int pos = Math.Clamp(s.GetInt("sub_pos", 9), 0, 60);
        var args = new List<string>
        {
            $"--freetype-rel-fontsize={rel}",
            $"--freetype-color={color}",
            "--freetype-bold",
            $"--sub-margin={Math.Max(0, (pos - 3) * 8)}",
        };
        // Mode 0 removes outline and shadow. Mode 2 removes them and adds a black background box
        // at opacity 180. Every other value, including the default 1, uses a 2-pixel outline with
        // a strong shadow.
        switch (bgMode)
        {
            case 0: args.Add("--freetype-outline-thickness=0"); args.Add("--freetype-shadow-opacity=0"); break;
            case 2: args.Add("--freetype-outline-thickness=0"); args.Add("--freetype-shadow-opacity=0");
                args.Add("--freetype-background-opacity=180"); args.Add("--freetype-background-color=0"); break;
            default: args.Add("--freetype-outline-thickness=2"); args.Add("--freetype-shadow-opacity=200"); break;
        }
        // The newline separator must match the split in LibFor.
        return string.Join("\n", args);
    }
    /// <summary>موتور VLC را در پس‌زمینه گرم می‌کند تا لحظهٔ پخش فوری شروع شود</summary>
    public static void Warm() => Task.Run(() =>
    {
        // Warm runs LibFor on the thread pool so native loading happens before the first play. A
        // player built at the same time blocks on LibLock until warming finishes, and a warming
        // failure is only logged.
        try { LibFor(StyleArgs()); } catch (Exception ex) { Log.Write("vlc warm: " + ex.Message); }
    });

    PlayRequest _req;
    /// <summary>
    /// Replaced by NewPlayer whenever the page is restyled. Event handlers compare their captured
    /// player with this field to drop late events from an old player.
    /// </summary>
    MediaPlayer _mp = null!;
    LibVLC _vlc = null!;
    /// <summary>
    /// The StyleArgs string that _vlc was created with.
    /// </summary>
    string _style = "";
    Media? _media;
    readonly Image _img;
    WriteableBitmap? _wb;
    /// <summary>
    /// Unmanaged frame buffer of _pitch × _h bytes that VLC decodes into. It is reallocated in
    /// Format and freed in Stop. It is shared between VLC threads and the UI, so it changes only
    /// under _bufLock together with _wb, _w, _h and _pitch.
    /// </summary>
    IntPtr _buf;
    uint _w, _h, _pitch;
    /// <summary>
    /// Holds 0 or 1 and is changed only with Interlocked. A value of 1 means a repaint is already
    /// queued on the UI thread.
    /// </summary>
    int _pending;
    /// <summary>
    /// Decoded source height before any downscale. QualityLabel uses it when no quality key
    /// matches; 0 means unknown.
    /// </summary>
    int _srcH;
    readonly object _bufLock = new();
    /// <summary>
    /// The callback delegates are stored in fields so they stay reachable while native code holds
    /// their function pointers. The same four are passed to every player NewPlayer creates.
    /// </summary>
    readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoFormatCb _formatCb;
    readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoCleanupCb _cleanupCb;
    readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb _lockCb;
    readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb _displayCb;
    readonly Grid _ui;
    /// <summary>
    /// Value is a 0..1 fraction of _length. Tick converts it from the play time, and a pointer
    /// release converts it back to a seek.
    /// </summary>
    readonly Slider _seek = new() { Minimum = 0, Maximum = 1, FlowDirection = FlowDirection.LeftToRight };
    readonly TextBlock _cur = U.T("00:00", 13, FontWeight.Bold, null, false, 0, true),
        _total = U.T("00:00", 13, FontWeight.Normal, C.Muted2, false, 0, true);
    readonly ContentControl _playIcon = new(), _volIcon = new();
    /// <summary>
    /// 0..200, the same range SetVolume clamps to; VLC treats values above 100 as amplification.
    /// </summary>
    readonly Slider _vol = new() { Minimum = 0, Maximum = 200, Width = 110, FlowDirection = FlowDirection.LeftToRight };
    readonly Border _menu = new() { IsVisible = false };
    readonly TextBlock _status = U.T("", 15, FontWeight.Bold);
    readonly Border _nextBox = new() { IsVisible = false };
    /// <summary>
    /// _seeking is true while the pointer is down on the seek bar and stops Tick from moving it.
    /// _stopped is set once by Stop and makes every timer, callback and posted action bail out.
    /// </summary>
    bool _seeking, _stopped;
    long _length;
    /// <summary>
    /// _lastMove drives the three-second OSD auto-hide, and _lastSave drives the fifteen-second
    /// progress save.
    /// </summary>
    DateTime _lastMove = DateTime.Now, _lastSave = DateTime.Now;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    readonly DispatcherTimer _subTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Key of the quality the user or the preferences picked for this request. Empty makes
    /// QualityLabel derive a label from the URL or the frame height.
    /// </summary>
    string _quality = "";
    /// <summary>
    /// True while RestartStyled swaps players. Start and RestartStyled both return early during
    /// that gap.
    /// </summary>
    bool _rebuilding;
    DispatcherTimer? _restyleTimer;
    bool _subsAttached;
    /// <summary>
    /// _subsFor is the URL subtitles were last considered for, and _lastSubReq is the request
    /// LoadSubs last ran for. Together they skip a reload when only the quality URL of the same
    /// request changes.
    /// </summary>
    string _subsFor = "";
    PlayRequest? _lastSubReq;
    float _rate = 1f;
    SubTrack? _subFa, _subEn;
    int _subMode = -1;   // -1 unresolved, 0 off, 1 fa, 2 en, 3 both, 4 = VLC tracks
    long _subDelay;      // synchronization delay in ms, saved per video
    string _curUrl = "";
    readonly Border _syncBox = new() { IsVisible = false };
    /// <summary>
    /// Play times recorded by the two sync buttons. Both are reset after a correction is applied or
    /// when a new media starts.
    /// </summary>
    long? _heardAt, _seenAt;
    string _syncMsg = "";
    readonly TextBlock _subText = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _subText2 = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    readonly TextBlock _subTopText = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    readonly Border _subBox = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
        IsVisible = false, IsHitTestVisible = false, CornerRadius = new CornerRadius(8),
    };
    readonly Border _subTop = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        IsVisible = false, IsHitTestVisible = false, CornerRadius = new CornerRadius(8),
    };
    readonly Border _subPanel = new() { IsVisible = false };
    bool _paused;
    /// <summary>
    /// Last pointer position, so jitter under 2 pixels does not wake the OSD.
    /// </summary>
    Point? _lastPtr;
    /// <summary>
    /// Carries the fractional part of wheel deltas between events, so small touchpad strokes still
    /// add up to whole volume steps.
    /// </summary>
    double _wheelAcc;
    readonly TextBlock _title = U.T("", 20, FontWeight.Black, null, false, 0, true);
    readonly TextBlock _sub = U.T("", 13, FontWeight.Normal, C.Text2);
    readonly Border _nextBtn = new(), _qualBtn = new();
    readonly Border _nextCard = new() { IsVisible = false };
    /// <summary>
    /// _nextDismissed hides the up-next card until the next Switch. _nextFor is the request whose
    /// card is currently built.
    /// </summary>
    bool _nextDismissed;
    PlayRequest? _nextFor;
    /// <summary>
    /// Index into Film.Seasons for the episodes panel. It is −1 until the panel first opens, then
    /// keeps the user's season choice across episode switches.
    /// </summary>
    int _pickSeason = -1;
    /// <summary>سازندهٔ VLC را با مشخصات فعلی مجدد می‌سازد تا زیرنویس‌های کش‌شده هم درست نمایش داده شوند</summary>
    void ScheduleRestyle()
    {
        // A rebuild matters only while VLC itself draws an embedded subtitle (_embLang set),
        // because sidecar text is styled live in the overlay. Each call replaces the timer, so
        // dragging a style slider keeps pushing the rebuild 900 ms further, and the condition is
        // checked again when it fires in case the preference was set back.
        if (_stopped || _embLang.Length == 0 || StyleArgs() == _style) return;
        _restyleTimer?.Stop();
        _restyleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _restyleTimer.Tick += (_, _) =>
        {
            _restyleTimer?.Stop();
            if (_stopped || _embLang.Length == 0 || StyleArgs() == _style) return;
            // Math.Max guards against the −1 that VLC reports when there is no current time.
            RestartStyled(_curUrl, Math.Max(0, _mp.Time));
        };
        _restyleTimer.Start();
    }

    /// <summary>با سبک جدید از همان نقطه از نو پخش می‌کند — زیرنویس داخل فایل به‌این‌ترتیب هم ظاهر اختصاصی می‌گیرد</summary>
    void RestartStyled(string url, long ms)
    {
        // Swaps in a player built on the LibVLC for the current style. The old player is stopped
        // on the thread pool because Stop can block. The new player is then created on the UI
        // thread with the old volume, and the old player and media are disposed afterwards.
        if (_rebuilding || _stopped) return;
        _rebuilding = true;
        var old = _mp;
        var oldMedia = _media;
        // Clearing _media before Start runs makes Start skip its own restyle branch, which would
        // otherwise call back into RestartStyled.
        _media = null;
        int vol = old.Volume;
        _status.Text = "در حال بارگذاری…";
        Task.Run(() => { try { old.Stop(); } catch { } }).ContinueWith(_ =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Reset before Start, which returns immediately while _rebuilding is true.
                _rebuilding = false;
                // The page was closed during the swap, so the old objects are only disposed and no
                // new player is made.
                if (_stopped) { Task.Run(() => { try { old.Dispose(); oldMedia?.Dispose(); } catch { } }); return; }
                NewPlayer(vol);
                Start(url, ms);
                Task.Run(() => { try { old.Dispose(); oldMedia?.Dispose(); } catch { } });
            }));
    }
    /// <summary>
    /// Writes the preferred quality into the request itself, so later code such as QualityLabel and
    /// ShowQualities sees the changed Url. Matching is by prefix in Qualities order, so the
    /// preference "1080" picks the first key starting with it, for example "1080 10bit". The speed
    /// is parsed with the invariant culture; an invalid value or one of 0.2 or less leaves _rate
    /// unchanged.
    /// </summary>
    void ApplyPrefs(PlayRequest req)
    {
        var st = Store.Instance;
        // quality: chosen matching quality wins, otherwise the request's own link stays
        var pref = st.Get("pref_quality", "auto");
        if (pref != "auto")
        {
            var kv = req.Qualities.FirstOrDefault(kv => kv.Key.StartsWith(pref));
            // A FirstOrDefault miss gives a default pair with a null Key, hence IsNullOrEmpty.
            if (!string.IsNullOrEmpty(kv.Key)) { req.Url = kv.Value; _quality = kv.Key; }
        }
        if (float.TryParse(st.Get("pref_speed", "1"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var sp) && sp > 0.2f) _rate = sp;
    }
    /// <summary>اگر ابعاد ویدیو با پنجره فرق کمی داشت پس از پخش، تصویر را پر می‌کند (مثل حاشیه‌های فیلم‌های عریض)</summary>
    void FitVideo()
    {
        // Compares the frame's aspect ratio with the view's. For example, a 1920×1080 frame
        // (1.778) in a 1600×900 view has diff 0, so it fills with a slight crop. A 1920×800 frame
        // (2.4) gives (2.4 − 1.778)/1.778 = 0.35, over the 0.12 threshold, so it stays
        // letterboxed.
        if (_w == 0 || _h == 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        double vr = (double)_w / _h, pr = Bounds.Width / Bounds.Height;
        double diff = Math.Abs(vr - pr) / pr;
        _img.Stretch = diff < 0.12 ? Stretch.UniformToFill : Stretch.Uniform;
    }

    /// <summary>
    /// The callback delegates must be assigned before NewPlayer, which hands them to VLC. The
    /// stored volume falls back to the volume_boost key and then to 100.
    /// </summary>
    public PlayerView(PlayRequest req)
    {
        _req = req;
        _formatCb = Format;
        _cleanupCb = Cleanup;
        _lockCb = Lock;
        _displayCb = Display;
        NewPlayer(Store.Instance.GetInt("volume", Store.Instance.GetInt("volume_boost", 100)));
        _img = new Image { Stretch = Stretch.Uniform };
        _img.ClipToBounds = true;
        // Children added later draw on top. Order from bottom to top: video, status text, OSD
        // grid, subtitle boxes, up-next card, sync box.
        var root = new Panel { Background = Brushes.Black };
        root.Children.Add(_img);

        _ui = new Grid();
        _subBox.Child = new StackPanel { Spacing = 2, Children = { _subText2, _subText } };
        _subTop.Child = _subTopText;
        root.Children.Add(_subBox);
        root.Children.Add(_subTop);
        root.Children.Add(_status);
        _status.HorizontalAlignment = HorizontalAlignment.Center; _status.VerticalAlignment = VerticalAlignment.Center;
        BuildUi();
        root.Children.Add(_ui);
        // re-raise the subtitle overlay above the OSD
        root.Children.Remove(_subBox); root.Children.Remove(_subTop);
        root.Children.Add(_subBox); root.Children.Add(_subTop);
        root.Children.Add(_nextCard);

        _syncBox.VerticalAlignment = VerticalAlignment.Top;
        _syncBox.HorizontalAlignment = HorizontalAlignment.Center;
        _syncBox.Margin = new Thickness(0, 24, 0, 0);
        _syncBox.Width = 480;
        _syncBox.Padding = new Thickness(16, 12);
        _syncBox.CornerRadius = new CornerRadius(18);
        _syncBox.Background = new SolidColorBrush(Color.Parse("#EB16181F"));
        _syncBox.BorderBrush = C.Line2; _syncBox.BorderThickness = new Thickness(1);
        root.Children.Add(_syncBox);
        Content = root;
        Focusable = true;
        // Only movement of 2 pixels or more on an axis counts as activity and brings the OSD back.
        PointerMoved += (_, e) =>
        {
            var p = e.GetPosition(this);
            if (_lastPtr is { } last && Math.Abs(last.X - p.X) < 2 && Math.Abs(last.Y - p.Y) < 2) return;
            _lastPtr = p;
            Wake();
        };
        // Wheel input is left to open panels so they can scroll. Otherwise each whole accumulated
        // notch is 5 volume points, capped at 4 notches (20) per event. For example, three deltas
        // of 0.4 reach 1.2 on the third event, giving +5 with 0.2 carried over. Truncate rounds
        // toward zero, so negative deltas behave the same way.
        PointerWheelChanged += (_, e) =>
        {
            if (_menu.IsVisible || _subPanel.IsVisible || _syncBox.IsVisible) return;
            _wheelAcc += e.Delta.Y;
            int steps = (int)Math.Truncate(_wheelAcc);
            e.Handled = true;
            if (steps == 0) return;
            _wheelAcc -= steps;
            SetVolume(_mp.Volume + Math.Clamp(steps, -4, 4) * 5);
            FlashVolume();
            Wake();
        };
        PointerPressed += (_, e) =>
        {
            // Only clicks that land on the video or the bare root act here; clicks on OSD controls
            // have another source. When a panel is open, the click just closes it.
            if (e.Source is Image || ReferenceEquals(e.Source, root))
            {
                if (_menu.IsVisible || _subPanel.IsVisible) { _menu.IsVisible = false; _subPanel.IsVisible = false; return; }
                if (e.ClickCount == 2) MainWindow.Instance.ToggleFullscreen();
                else TogglePlay();
            }
        };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        _subTimer.Tick += (_, _) => SubTick();
        _subTimer.Start();
        // A new height changes overlay font size and margins, and may schedule a VLC restyle
        // through StyleSubs.
        SizeChanged += (_, _) => { StyleSubs(); FitVideo(); };
        RenderOptions.SetBitmapInterpolationMode(_img, BitmapInterpolationMode.MediumQuality);
        AttachedToVisualTree += (_, _) => Focus();
        // Must run before Start so the preferred quality URL and speed apply to the first media.
        ApplyPrefs(req);
        Start(req.Url, req.StartAt * 1000L);
    }

    // ---------- vlc ----------
    void NewPlayer(int volume)
    {
        // Builds a MediaPlayer on the LibVLC for the current style and wires the video callbacks
        // and events. VLC raises events on its own threads, so every handler posts to the UI
        // thread and checks that its captured mp is still _mp. The field is assigned only at the
        // end.
        _style = StyleArgs();
        _vlc = LibFor(_style);
        var mp = new MediaPlayer(_vlc);
        mp.SetVideoFormatCallbacks(_formatCb, _cleanupCb);
        // No unlock callback; the single buffer needs no per-frame release.
        mp.SetVideoCallbacks(_lockCb, null, _displayCb);
        mp.Volume = volume;
        mp.LengthChanged += (_, e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(mp, _mp)) return;
            _length = e.Length;
            _total.Text = Fa.Time(TimeSpan.FromMilliseconds(e.Length));
        });
        mp.Playing += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_stopped || !ReferenceEquals(mp, _mp)) return;
            _paused = false;
            _status.Text = "";
            RenderPlayIcon();
            // The first Playing after each Start applies the subtitle choice; later Playing events
            // find _subsAttached already set.
            AttachSubs();
        });
        mp.Paused += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(mp, _mp)) return;
            _paused = true; RenderPlayIcon();
        });
        mp.Buffering += (_, e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(mp, _mp))
                _status.Text = e.Cache < 100 ? "در حال بارگذاری… " + Fa.Digits((int)e.Cache) + "٪" : "";
        });
        mp.EncounteredError += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(mp, _mp))
                _status.Text = "پخش انجام نشد؛ کیفیت دیگری را امتحان کنید یا اینترنت را بررسی کنید.";
        });
        mp.EndReached += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_stopped && ReferenceEquals(mp, _mp)) OnEnd();
        });
        // embedded (internal) subtitles become available — switch to them if chosen
        mp.ESAdded += (_, e) =>
        {
            // Text tracks often appear after playback begins. CheckEmbedded does nothing once it
            // has already chosen for this media.
            if (e.Type == TrackType.Text) Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(mp, _mp)) CheckEmbedded();
            });
        };
        _mp = mp;
    }
    /// <summary>Asks VLC for 32-bit frames (capped at 1920 wide) and allocates the frame buffer and bitmap</summary>
    uint Format(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.Copy(new byte[] { 82, 86, 51, 50 }, 0, chroma, 4);   // "RV32"
        // Format runs on a VLC thread when the video format is known. Frames wider than 1920 are
        // scaled down with an even height: 3840×2160 gives round(540)×2 = 1080, and 2560×1067
        // gives round(400.1)×2 = 800. The buffer and bitmap are replaced under _bufLock, so
        // Display never copies into or from freed memory. Returning 1 tells VLC one picture buffer
        // is used.
        _srcH = (int)height;
        // Posted so the quality chip can use _srcH once it is set.
        Avalonia.Threading.Dispatcher.UIThread.Post(RenderQualityBtn);
        if (width > 1920)
        {
            height = (uint)(Math.Round(height * 1920d / width / 2) * 2);
            width = 1920;
        }
        int bw = (int)width, bh = (int)height;
        pitches = width * 4;
        lines = height;
        lock (_bufLock)
        {
            _w = width;
            _h = height;
            _pitch = width * 4;
            if (_buf != IntPtr.Zero) Marshal.FreeHGlobal(_buf);
            _buf = Marshal.AllocHGlobal((int)(_pitch * _h));
            _wb = new WriteableBitmap(new PixelSize(bw, bh), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        }
        // Copied to a local because Format may run again and replace _wb before the posted action
        // executes.
        var wb = _wb;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _img.Source = wb;
            FitVideo();
        });
        return 1;
    }
    /// <summary>
    /// Nothing to release here; the buffer stays alive until the next Format reallocates it or Stop
    /// frees it.
    /// </summary>
    void Cleanup(ref IntPtr opaque) { }
    /// <summary>
    /// Hands VLC the single shared buffer as plane 0 on every frame. The returned picture id is
    /// unused, so zero is passed.
    /// </summary>
    IntPtr Lock(IntPtr opaque, IntPtr planes)
    {
        Marshal.WriteIntPtr(planes, _buf);
        return IntPtr.Zero;
    }
    /// <summary>Copies the decoded frame into the bitmap and schedules one repaint at a time</summary>
    unsafe void Display(IntPtr opaque, IntPtr picture)
    {
        // Display runs on a VLC thread after each decoded frame. The copy is skipped if the bitmap
        // no longer matches the current size, which happens briefly while Format swaps them. Equal
        // row strides allow one block copy. Otherwise rows are copied one by one, each limited to
        // the smaller stride. Any exception drops only this frame.
        if (_stopped) return;
        lock (_bufLock)
        {
            var wb = _wb;
            if (wb == null || _buf == IntPtr.Zero || wb.PixelSize.Width != (int)_w || wb.PixelSize.Height != (int)_h) return;
            try
            {
                using var fb = wb.Lock();
                int rows = (int)_h;
                uint pitch = _pitch;
                if (fb.RowBytes == pitch)
                    Buffer.MemoryCopy((void*)_buf, (void*)fb.Address, (long)fb.RowBytes * rows, pitch * rows);
                else
                    for (int y = 0; y < rows; y++)
                        Buffer.MemoryCopy((void*)(_buf + (int)(y * (long)pitch)), (void*)(fb.Address + y * fb.RowBytes),
                            fb.RowBytes, Math.Min((long)fb.RowBytes, (long)pitch));
            }
            catch { return; }
        }
        // Exchange returns the previous value. If a repaint is already queued, this frame is not
        // announced separately, so bursts faster than the UI can paint collapse into one repaint.
        // The flag is cleared before invalidating, so a frame arriving during the repaint queues
        // another one.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref _pending, 0);
            if (!_stopped) _img.InvalidateVisual();
        }, DispatcherPriority.Background);
    }
    /// <summary>
    /// Opens a URL on the current player and resets per-media subtitle state. For file containers,
    /// a style that differs from the player's goes through RestartStyled instead. That check needs
    /// a previous media, so the first Start after construction or after a rebuild skips it.
    /// </summary>
    void Start(string url, long startMs)
    {
        if (_rebuilding) return;
        // embedded style changed since this player was built → restyle first
        if (IsFileUrl(url) && StyleArgs() != _style && _media != null) { RestartStyled(url, startMs); return; }
        _status.Text = "در حال بارگذاری…";
        _media?.Dispose();
        // Local requests and existing paths are opened as files. Anything else is parsed as a Uri,
        // which throws on a malformed string.
        _media = _req.IsLocal || File.Exists(url)
            ? new Media(_vlc, url, FromType.FromPath)
            : new Media(_vlc, new Uri(url));
        // VLC's start option here takes whole seconds, so milliseconds are truncated: 95500 starts
        // at 95.
        if (startMs > 0) _media.AddOption($":start-time={startMs / 1000}");
        _media.AddOption(":http-user-agent=MelbeLix-Desktop");
        _mp.Play(_media);
        _mp.SetRate(_rate);
        // Resetting these flags lets AttachSubs and CheckEmbedded run again for the new media.
        _subsAttached = false;
        _curUrl = url;
        _embChecked = false; _embLang = "";
        _heardAt = null; _seenAt = null; _syncMsg = "";
        // Loads the sync delay saved for this URL without its query string; 0 if none.
        _subDelay = Store.Instance.GetInt(SyncKey(url), 0);
        if (_syncBox.IsVisible) RenderSync();
        // Subtitles reload only when the request object changes. A quality switch changes the URL
        // but keeps the request, so the loaded tracks stay.
        if (url != _subsFor)
        {
            _subsFor = url;
            if (!ReferenceEquals(_lastSubReq, _req)) { _lastSubReq = _req; LoadSubs(); }
        }
    }
    /// <summary>Loads both language tracks for the active item</summary>
    async void LoadSubs()
    {
        // Both downloads start before either is awaited, so they run at the same time. The tracks
        // are cleared first so SubTick shows nothing from the previous item meanwhile.
        var req = _req;
        _subFa = null;
        _subEn = null;
        var fa = SubTrack.Load(req.SubFa);
        var en = SubTrack.Load(req.SubEn);
        var faTrack = await fa;
        var enTrack = await en;
        // The result is discarded if the user switched to another item or closed the player while
        // the downloads were in flight.
        if (_stopped || !ReferenceEquals(req, _req)) return;
        _subFa = faTrack;
        _subEn = enTrack;
        int mode = Store.Instance.GetInt("sub_mode", 1);
        // Resolves the stored choice against what actually loaded. A stored 3 with only Persian
        // gives 1, a stored 2 without English gives 1 if Persian exists, a stored 1 with only
        // English gives 2, and no sidecar at all gives 4. A stored 0 stays off.
        _subMode = mode switch
        {
            0 => 0,
            3 when _subFa != null && _subEn != null => 3,
            2 when _subEn != null => 2,
            _ when _subFa != null => 1,
            _ when _subEn != null => 2,
            _ => 4,     // no sidecar subtitles → use whatever the media ships with
        };
        ApplySubMode();
        if (_subPanel.IsVisible) ShowSubPanel();
        CheckEmbedded();
    }
    /// <summary>
    /// True for container formats that can carry subtitle tracks; only then are embedded tracks
    /// considered.
    /// </summary>
    bool FileQuality => IsFileUrl(_curUrl);
    /// <summary>
    /// Drops the query before testing the extension, so "a.mkv?t=1" matches and "a.mp4" does not.
    /// </summary>
    static bool IsFileUrl(string url) =>
        Regex.IsMatch(url.Split('?')[0], @"\.(mkv|avi|ts|m2ts|webm|wmv)$", RegexOptions.IgnoreCase);
    /// <summary>Among ready embedded tracks, pick the one matching the chosen language</summary>
    int EmbeddedSpu(string lang)
    {
        // Returns a VLC subtitle track id or −1. VLC's disable entry has id −1 and is filtered
        // out. Names are lowercased and matched on word boundaries, so "English (SDH)" matches
        // "english" while a longer word containing "en" does not. The Persian script name is
        // matched without boundaries.
        List<(int Id, string Name)> tracks;
        try
        {
            tracks = _mp.SpuDescription.Where(t => t.Id >= 0).Select(t => (t.Id, t.Name ?? "")).ToList();
        }
        catch { return -1; }
        var want = lang == "fa"
            ? new Regex(@"\b(fa|fas|per|farsi|persian)\b|فارسی", RegexOptions.IgnoreCase)
            : new Regex(@"\b(en|eng|english)\b", RegexOptions.IgnoreCase);
        foreach (var t in tracks)
            if (want.IsMatch(t.Name.ToLowerInvariant())) return t.Id;
        // an untagged single embedded track in a Persian copy is almost certainly Persian
        if (lang == "fa" && tracks.Count == 1 && !Regex.IsMatch(tracks[0].Name.ToLowerInvariant(), @"\b(en|eng|english)\b"))
            return tracks[0].Id;
        // No track matched the language.
        return -1;
    }
    /// <summary>
    /// Set once a decision has been made for the current media; Start clears it.
    /// </summary>
    bool _embChecked;
    string _embLang = "";   // when set, this language's subtitle comes from the file, rendered by VLC
    /// <summary>Embedded tracks usually appear only a moment after playback starts — pick one
    /// that matches the chosen language when they show up (or directly if already available)</summary>
    void CheckEmbedded()
    {
        // Runs once per media, only for file containers, and only after LoadSubs has resolved
        // _subMode. If VLC lists no tracks yet, it returns without setting _embChecked, so the
        // next ESAdded tries again.
        if (_stopped || _embChecked || !FileQuality || _subMode < 0) return;
        bool any;
        try { any = _mp.SpuDescription.Any(t => t.Id >= 0); } catch { return; }
        if (!any) return;
        _embChecked = true;
        // Reads the stored preference again because _subMode 4 says only that no sidecar exists.
        // For example, a stored 1 and a file with only an "eng" track: the Persian search fails,
        // the English one succeeds, and _subMode becomes 2. A stored 0 leaves mode 4 and VLC's own
        // default track.
        if (_subMode == 4)   // "any/none" → pick by preference, file first
        {
            int mode = Store.Instance.GetInt("sub_mode", 1);
            if (mode == 2 && EmbeddedSpu("en") >= 0) _subMode = 2;
            else if (mode != 0 && EmbeddedSpu("fa") >= 0) _subMode = 1;
            else if (mode != 0 && EmbeddedSpu("en") >= 0) _subMode = 2;
        }
        ApplySubMode();
        if (_subPanel.IsVisible && _panelKind == "sub") ShowSubPanel();
    }
    /// <summary>
    /// Modes 0 to 3 set VLC's track explicitly: the embedded id when the wanted language is in the
    /// file, else −1 so only the overlay shows. In mode 3 only Persian is taken from the file and
    /// English still comes from the sidecar. Mode 4 leaves VLC's current selection. The delay is
    /// converted from milliseconds to the microseconds VLC expects, and the overlay is cleared for
    /// SubTick to refill within 100 ms.
    /// </summary>
    void ApplySubMode()
    {
        // a language that already exists INSIDE the file is rendered by VLC
        // itself (preserving its real styling); the sidecar file is only the fallback
        _embLang = "";
        if (_subMode != 4)
        {
            int spu = -1;
            if (FileQuality)
            {
                var want = _subMode switch { 1 or 3 => "fa", 2 => "en", _ => "" };
                if (want.Length > 0)
                {
                    int id = EmbeddedSpu(want);
                    if (id >= 0) { spu = id; _embLang = want; }
                }
            }
            _mp.SetSpu(spu);
        }
        try { _mp.SetSpuDelay(_subDelay * 1000); } catch { }
        _subText2.Text = _subTopText.Text = _subText.Text = "";
        StyleSubs();
    }
    /// <summary>
    /// Called on every Playing event but acts only once per Start.
    /// </summary>
    void AttachSubs()
    {
        if (_subsAttached) return;
        _subsAttached = true;
        // the video opened with an embedded text track (or subtitles were disabled as a
        // side effect of a new media) → put our chosen subtitle rendering back on
        ApplySubMode();
        CheckEmbedded();
    }
    static string SyncKey(string url) => "subsync|" + url.Split('?')[0];
    /// <summary>
    /// Rounds toward zero to 100 ms steps and clamps to ±60 s: 1234 becomes 1200, and −1299 becomes
    /// −1200. A zero delay deletes the saved key instead of storing 0, and save=false applies the
    /// delay without touching storage.
    /// </summary>
    void SetDelay(long ms, bool save = true)
    {
        _subDelay = Math.Clamp(ms / 100 * 100, -60000, 60000);
        try { _mp.SetSpuDelay(_subDelay * 1000); } catch { }
        if (!save || _curUrl.Length == 0) return;
        if (_subDelay == 0) Store.Instance.Remove(SyncKey(_curUrl));
        else Store.Instance.Set(SyncKey(_curUrl), (int)_subDelay);
    }
    /// <summary>
    /// Closes the other panels so only the sync box is open, and clears any half-finished marking.
    /// </summary>
    void ShowSync()
    {
        _subPanel.IsVisible = _menu.IsVisible = false;
        _heardAt = null; _seenAt = null; _syncMsg = "";
        _syncBox.IsVisible = true;
        RenderSync();
    }
    /// <summary>
    /// The two marks can come in either order. When both exist, their difference is added to the
    /// current delay. For example, subtitle seen at 10,000 ms and audio heard at 11,500 ms gives
    /// diff 1500, so cues show 1.5 s later. Differences under 50 ms are still applied but reported
    /// as already in sync.
    /// </summary>
    void MarkSync(bool heard)
    {
        long t = _mp.Time;
        if (heard) _heardAt = t; else _seenAt = t;
        _syncMsg = "";
        if (_heardAt is { } h && _seenAt is { } s)
        {
            long diff = h - s;     // >0 subtitle showed earlier than the audio → delay it
            SetDelay(_subDelay + diff);
            _heardAt = _seenAt = null;
            _syncMsg = Math.Abs(diff) < 50 ? "زیرنویس و صدا هماهنگ بودند" :
                $"زیرنویس {Fa.Digits((Math.Abs(diff) / 1000.0).ToString("0.0"))} ثانیه {(diff < 0 ? "زودتر" : "دیرتر")} شد";
        }
        RenderSync();
    }
    /// <summary>
    /// Rebuilds the whole sync box from current state on every call; each button action calls it
    /// again to refresh.
    /// </summary>
    void RenderSync()
    {
        var head = U.Bar(U.Row(8, U.Icon("refresh", 17, C.AccentText), U.T("هماهنگی زیرنویس", 15, FontWeight.Black)),
            U.Row(6, U.T(DelayText(), 12.5, color: C.Muted2),
                U.IconBtn("x", () => _syncBox.IsVisible = false, "بستن", 28, 12)), 12);
        // A button that is already marked renders in its done state until both marks complete and
        // are cleared.
        Control Mark(bool heard)
        {
            bool done = heard ? _heardAt is not null : _seenAt is not null;
            return U.Btn(heard ? "صدا شنیده شد" : "زیرنویس دیده شد", done ? "ok" : heard ? "vol" : "cc",
                () => MarkSync(heard), done);
        }
        string status = _syncMsg.Length > 0 ? _syncMsg :
            _heardAt is not null ? "حالا وقتی همین جمله در زیرنویس آمد «زیرنویس دیده شد» را بزنید" :
            _seenAt is not null ? "حالا وقتی همین جمله را شنیدید «صدا شنیده شد» را بزنید" :
            "وقتی جمله‌ای را شنیدید «صدا شنیده شد» و وقتی همان جمله در زیرنویس آمد «زیرنویس دیده شد» را بزنید (ترتیب مهم نیست). کلیدهای H و J هم کار می‌کنند.";
        var bar = U.T(status, 12.5, color: _syncMsg.Length > 0 ? new SolidColorBrush(Color.Parse("#8CF5A0")) : C.Muted2, wrap: true);
        bar.TextAlignment = TextAlignment.Center;
        var btns = new Grid { ColumnDefinitions = new("*,8,*,8,Auto") };
        var heardBtn = Mark(true);
        var seenBtn = Mark(false); Grid.SetColumn(seenBtn, 2);
        // Resetting also clears the stored per-URL delay, because SetDelay(0) removes the key.
        var reset = U.Btn("بازنشانی", null, () => { SetDelay(0); _syncMsg = "تأخیر زیرنویس صفر شد"; RenderSync(); });
        reset.Opacity = _subDelay == 0 ? 0.45 : 1; Grid.SetColumn(reset, 4);
        btns.Children.Add(heardBtn); btns.Children.Add(seenBtn); btns.Children.Add(reset);
        _syncBox.Child = U.Col(10, head, bar, btns);
    }
    /// <summary>Renders subtitle cues sequenced from the audio clock, with our own styling</summary>
    void SubTick()
    {
        // SubTick shifts the play time by the delay, so a positive delay shows cues later. A
        // language VLC already renders from the file is skipped to avoid drawing it twice. Text is
        // assigned only when it changed, avoiding a relayout every 100 ms. Modes 0 and 4 leave
        // every string empty, which hides both boxes.
        if (_stopped) return;
        long t = _mp.Time - _subDelay;
        string fa = _subMode is 1 or 3 && _embLang != "fa" ? _subFa?.At(t) ?? "" : "";
        string en = _subMode is 2 or 3 && _embLang != "en" ? _subEn?.At(t) ?? "" : "";
        string main = "", second = "", top = "";
        switch (_subMode)
        {
            case 1: main = fa; break;
            case 2: main = en; break;
            case 3:
                // Dual layout 0 puts Persian at the bottom and English on top. Layout 1 swaps
                // them. Layout 2 keeps both at the bottom, with English in the upper line of the
                // bottom box because _subText2 is stacked before _subText.
                int dual = Store.Instance.GetInt("sub_dual", 0);
                if (dual == 2) { main = fa; second = en; }
                else if (dual == 1) { main = en; top = fa; }
                else { main = fa; top = en; }
                break;
        }
        if (_subText.Text != main) _subText.Text = main;
        if (_subText2.Text != second) _subText2.Text = second;
        if (_subTopText.Text != top) _subTopText.Text = top;
        _subText2.IsVisible = second.Length > 0;
        _subBox.IsVisible = main.Length > 0 || second.Length > 0;
        _subTop.IsVisible = top.Length > 0;
    }
    /// <summary>
    /// The drop shadow appears only in background mode 1; mode 2 gets its dark box from the
    /// container in StyleSubs instead.
    /// </summary>
    void StyleText(TextBlock t, double size, int colorIndex, int bgMode, bool fa)
    {
        t.FontSize = size; t.FontWeight = FontWeight.Bold;
        t.FlowDirection = fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        t.Foreground = new SolidColorBrush(Color.Parse(SubColors[Math.Clamp(colorIndex, 0, SubColors.Length - 1)]));
        t.LineHeight = size * 1.4;
        t.Effect = bgMode == 1 ? new DropShadowEffect { BlurRadius = 7, OffsetX = 0, OffsetY = 2, Color = Colors.Black, Opacity = 1 } : null;
    }
    /// <summary>
    /// Scales font size by window height relative to 820, never below 0.6. For example, size 30 at
    /// height 1080 gives 39.5, and at height 400 gives 18. The bottom margin is sub_pos percent of
    /// the height plus 120 while the OSD is visible. The main line is right-to-left unless it
    /// carries English, as in mode 2 or dual layout 1.
    /// </summary>
    void StyleSubs()
    {
        var s = Store.Instance;
        double vh = Bounds.Height / 820;     // match actual window height (sub_size is rel. to 820)
        double size = s.GetInt("sub_size", 30) * Math.Max(0.6, vh);
        int bg = s.GetInt("sub_bg2", 1);
        int dual = s.GetInt("sub_dual", 0);
        int c1 = s.GetInt("sub_color", 0);
        int c2 = s.GetInt("sub_color2", 1);
        bool dualMode = _subMode == 3;
        StyleText(_subText, size, c1, bg, (!dualMode || dual != 1) && _subMode != 2);
        StyleText(_subText2, size * 0.82, c2, bg, false);
        StyleText(_subTopText, size * 0.82, c2, bg, dualMode && dual == 1);
        foreach (var b in new[] { _subBox, _subTop })
        {
            b.Background = bg == 2 ? new SolidColorBrush(Color.Parse("#B3000000")) : Brushes.Transparent;
            b.Padding = bg == 2 ? new Thickness(14, 4) : new Thickness(0);
            b.MaxWidth = Math.Max(300, Bounds.Width * 0.84);
        }
        _subBox.Margin = new Thickness(40, 0, 40, Bounds.Height * s.GetInt("sub_pos", 9) / 100
            + (_ui.Opacity > 0.5 ? 120 : 0));
        _subTop.Margin = new Thickness(40, Bounds.Height * 0.07, 40, 0);
        // Keeps subtitles that VLC renders from the file in step with the overlay's style.
        ScheduleRestyle();
    }
    /// <summary>
    /// Rebuilds the whole panel on every call, and its handlers call it again to refresh. A
    /// language counts as available if a sidecar loaded or the file has a matching track. Picking
    /// an unavailable choice shows a toast and rebuilds, which puts the segment back on the current
    /// mode. The toast says downloading when the request has subtitle URLs but neither track has
    /// arrived.
    /// </summary>
    void ShowSubPanel()
    {
        _menu.IsVisible = false;       // only one panel at a time
        var s = Store.Instance;
        // available subtitle sources: our own files OR tracks embedded in the downloaded file
        bool isFile = FileQuality;
        bool hasFa = _subFa != null || (isFile && EmbeddedSpu("fa") >= 0);
        bool hasEn = _subEn != null || (isFile && EmbeddedSpu("en") >= 0);
        var col = U.Col(10, U.Bar(U.Row(8, U.Icon("cc", 18, C.AccentText), U.T("زیرنویس", 16, FontWeight.Black)),
            U.IconBtn("x", () => _subPanel.IsVisible = false, "بستن", 30, 13), 12));
        int seg = _subMode switch { 1 => 0, 2 => 1, 3 => 2, _ => 3 };
        col.Children.Add(U.Seg(["فارسی", "انگلیسی", "هر دو", "خاموش"], seg, k =>
        {
            int mode = k switch { 0 => 1, 1 => 2, 2 => 3, _ => 0 };
            if ((mode == 1 && !hasFa) || (mode == 2 && !hasEn) || (mode == 3 && !(hasFa && hasEn)))
            {
                // Chooses between a still-downloading message and a not-available message.
                Nav.Toast(_req.SubFa.Length + _req.SubEn.Length > 0 && _subFa == null && _subEn == null
                    ? "زیرنویس در حال دریافت است…" : "این زیرنویس برای این قسمت موجود نیست.");
                ShowSubPanel();
                return;
            }
            _subMode = mode;
            s.Set("sub_mode", mode);
            ApplySubMode();
            ShowSubPanel();
        }, 36));
        // subtitles that ship inside the downloaded file
        if (!hasFa && !hasEn)
        {
            var emb = _mp.SpuDescription.Where(t => t.Id >= 0).ToList();
            col.Children.Add(U.T(emb.Count > 0 ? "برای این مورد زیرنویس جدا نیست؛ زیرنویس داخل فایل:" : "برای این مورد زیرنویس ثبت نشده.",
                12, color: C.Muted2, wrap: true));
            foreach (var tr in emb)
            {
                int id = tr.Id;
                col.Children.Add(MenuItem(tr.Name ?? "زیرنویس " + id, _subMode == 4 && _mp.Spu == id,
                    () => { _subMode = 4; _mp.SetSpu(id); ShowSubPanel(); }));
            }
        }
        if (_subMode == 3)
        {
            col.Children.Add(U.T("چیدمان دو زبانه", 12, color: C.Muted2));
            col.Children.Add(U.Seg(["انگلیسی بالا", "فارسی بالا", "هر دو پایین"], s.GetInt("sub_dual", 0), k =>
            {
                s.Set("sub_dual", k);
                StyleSubs();
            }, 34));
        }
        // Size, position, colour, background and delay controls appear only in modes 1 to 3.
        if (_subMode is >= 1 and <= 3)
        {
            col.Children.Add(Slider("اندازه", "sub_size", 14, 60, 30, v => Fa.Digits(v)));
            col.Children.Add(Slider("مکان (فاصله از پایین)", "sub_pos", 0, 60, 9, v => Fa.Digits(v) + "٪"));
            col.Children.Add(Swatches(_subMode == 3 ? "رنگ زیرنویس اصلی" : "رنگ", "sub_color", 0));
            if (_subMode == 3) col.Children.Add(Swatches("رنگ زیرنویس دوم", "sub_color2", 1));
            col.Children.Add(U.T("پس‌زمینه", 12.5, color: C.Muted2));
            col.Children.Add(U.Seg(["بدون", "سایه", "کادر تیره"], s.GetInt("sub_bg2", 1),
                k => { s.Set("sub_bg2", k); StyleSubs(); }, 34));
            var delay = U.T(DelayText(), 12.5, FontWeight.Bold);
            // The slider works in seconds, ±30 in 0.5 s steps, starting from the current delay
            // converted and clamped into that range. Each change goes through SetDelay in
            // milliseconds, which also saves it for this URL.
            var delaySlider = new Slider { Minimum = -30, Maximum = 30, Value = Math.Clamp(_subDelay / 1000.0, -30, 30),
                FlowDirection = FlowDirection.LeftToRight, TickFrequency = 0.5, IsSnapToTickEnabled = true };
            delaySlider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                SetDelay((long)(delaySlider.Value * 1000));
                delay.Text = DelayText();
            };
            var row = new Grid { ColumnDefinitions = new("Auto,*,Auto"), FlowDirection = FlowDirection.LeftToRight };
            row.Children.Add(U.IconBtn("min",
                () => delaySlider.Value = Math.Max(-30, delaySlider.Value - 0.5), "زودتر", 32, 13));
            Grid.SetColumn(delaySlider, 1); delaySlider.Margin = new Thickness(8, 0); row.Children.Add(delaySlider);
            var plus = U.IconBtn("plus",
                () => delaySlider.Value = Math.Min(30, delaySlider.Value + 0.5), "دیرتر", 32, 13);
            Grid.SetColumn(plus, 2); row.Children.Add(plus);
            col.Children.Add(U.Col(2, U.Bar(U.T("هماهنگی زمان", 12.5, color: C.Muted2), delay, 12), row));
            col.Children.Add(MenuItem("هماهنگی زیرنویس (صدا شنیده شد / زیرنویس دیده شد)", false, ShowSync));
            // Removes the style keys so every GetInt falls back to its default, then zeroes the
            // delay and rebuilds.
            col.Children.Add(MenuItem("بازگردانی پیش‌فرض", false, () =>
            {
                foreach (var k in new[] { "sub_size", "sub_pos", "sub_color", "sub_color2", "sub_bg2", "sub_dual" })
                    s.Remove(k);
                SetDelay(0);
                StyleSubs();
                ShowSubPanel();
            }));
        }
        _panelKind = "sub";
        _subPanel.Child = new ScrollViewer { MaxHeight = Math.Max(320, Bounds.Height - 200), Content = col };
        _subPanel.IsVisible = true;
        Wake();
    }
    /// <summary>Slider row with live value; writes the pref and restyles live subtitles</summary>
    Control Slider(string label, string key, int min, int max, int def, Func<int, string> show)
    {
        // Slider rebuilds the preference control on demand. Every value change stores the integer,
        // updates the label through show, and restyles the overlay, which may in turn schedule a
        // VLC rebuild.
        var s = Store.Instance;
        var val = U.T(show(s.GetInt(key, def)), 12.5, FontWeight.Bold);
        var sl = new Slider { Minimum = min, Maximum = max, Value = s.GetInt(key, def),
            FlowDirection = FlowDirection.LeftToRight, IsSnapToTickEnabled = true, TickFrequency = 1 };
        sl.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            s.Set(key, (int)sl.Value);
            val.Text = show((int)sl.Value);
            StyleSubs();
        };
        return U.Col(0, U.Bar(U.T(label, 12.5, color: C.Muted2), val, 12), sl);
    }
    /// <summary>یک نمونه رنگ که بلافاصله زیرنویس را با آن‌رنگ می‌دهد (بدون نیاز به بازگشت به برنامه)</summary>
    Control Swatches(string label, string key, int def)
    {
        // Swatches builds one dot per SubColors entry, highlighting the stored index. A click
        // stores the index and rebuilds the whole panel so the highlight moves.
        var s = Store.Instance;
        var row = U.Row(8);
        for (int i = 0; i < SubColors.Length; i++)
        {
            int k = i;
            bool on = s.GetInt(key, def) == k;
            var dot = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.Parse(SubColors[k])),
                BorderBrush = on ? C.Accent : C.Line2, BorderThickness = new Thickness(on ? 3 : 1),
            };
            row.Children.Add(U.Click(dot, () =>
            {
                s.Set(key, k);
                StyleSubs();
                ShowSubPanel();
            }, SubColorNames[k]));
        }
        return U.Col(6, U.T(label, 12.5, color: C.Muted2), row);
    }
    /// <summary>
    /// _panelKind names what the side panel shows ("sub" or "eps"), and _menuKind what the bottom
    /// menu shows ("tracks", "speed" or "q"), so the toggles can tell a repeat press from a switch.
    /// </summary>
    string _panelKind = "", _menuKind = "";
    /// <summary>
    /// Pressing the same panel's button again closes it; a different kind replaces the content in
    /// place.
    /// </summary>
    void TogglePanel(string kind, Action show)
    {
        if (_subPanel.IsVisible && _panelKind == kind) { _subPanel.IsVisible = false; return; }
        show();
    }
    /// <summary>
    /// Also closes the side panel, so only one of the two is visible at a time.
    /// </summary>
    void ToggleMenu(string kind, Action show)
    {
        if (_menu.IsVisible && _menuKind == kind) { _menu.IsVisible = false; return; }
        _subPanel.IsVisible = false;
        _menuKind = kind;
        show();
    }
    /// <summary>
    /// Example: −1500 reads as 1.5 seconds earlier and 2000 as 2.0 seconds later.
    /// </summary>
    string DelayText() => _subDelay == 0 ? "بدون تأخیر" :
        Fa.Digits((Math.Abs(_subDelay) / 1000.0).ToString("0.0")) + " ثانیه " + (_subDelay < 0 ? "زودتر" : "دیرتر");
    /// <summary>
    /// Preferences store indexes into this list. SubColorNames gives the matching tooltip for each
    /// index, so both lists must keep the same length and order.
    /// </summary>
    static readonly string[] SubColors = ["#FFFFFF", "#FFE135", "#7EE2FF", "#8CF5A0", "#FFB4D2"];
    static readonly string[] SubColorNames = ["سفید", "زرد", "آبی", "سبز", "صورتی"];
    /// <summary>
    /// After the end or a stop, play restarts the current request from 0. Otherwise pause is
    /// flipped. _paused is set before VLC confirms with Paused or Playing, so the icon changes
    /// immediately.
    /// </summary>
    void TogglePlay()
    {
        if (_mp.State == VLCState.Ended || _mp.State == VLCState.Stopped)
        {
            _paused = false;
            Start(_req.Url, 0);
        }
        else { _paused = !_paused; _mp.SetPause(_paused); }
        RenderPlayIcon();
        Wake();
    }
    /// <summary>
    /// Clamps to between 0 and one second before the known length; Math.Max keeps that upper bound
    /// from going negative.
    /// </summary>
    void Skip(int sec)
    {
        _mp.Time = Math.Clamp(_mp.Time + sec * 1000L, 0, Math.Max(0, _length - 1000));
        Wake();
    }
    /// <summary>
    /// Saves with reason "ended" before anything else. Autoplay defaults to on; without it the page
    /// stays on the ended item and refreshes the play icon.
    /// </summary>
    void OnEnd()
    {
        Save("ended");
        var next = _req.Next?.Invoke();
        if (next != null && Store.Instance.GetBool("autoplay_next", true)) PlayNext(next);
        else RenderPlayIcon();
    }
    /// <summary>
    /// A null argument asks the current request for its next item.
    /// </summary>
    void PlayNext(PlayRequest? next)
    {
        next ??= _req.Next?.Invoke();
        if (next is null) return;
        Switch(next);
    }
    /// <summary>
    /// Saves progress before _req changes, so the outgoing item is recorded. Then it resets
    /// per-item UI state and starts the new item. An explicit startMs wins over the request's own
    /// StartAt seconds. _srcH is cleared so the quality chip does not show the previous video's
    /// height before Format runs again.
    /// </summary>
    void Switch(PlayRequest next, long startMs = 0)
    {
        Save("next");
        _req = next;
        _title.Text = next.Title;
        _sub.Text = next.Subtitle;
        _quality = "";
        _length = 0;
        _menu.IsVisible = _subPanel.IsVisible = false;
        ApplyPrefs(next);
        Start(next.Url, startMs > 0 ? startMs : next.StartAt * 1000L);
        _nextBox.IsVisible = false;       // placeholder, always hidden
        _nextDismissed = false;
        _nextCard.IsVisible = false;
        _nextCard.Child = null;
        _nextFor = null;
        _nextBtn.IsVisible = next.Next != null;
        _qualBtn.IsVisible = true;
        _srcH = 0;
        RenderQualityBtn();
    }
    /// <summary>
    /// Tick maps the play time onto the seek bar unless the user is dragging it. The OSD shows for
    /// 3 s after activity and whenever playback stops or a panel is open, and subtitles move up or
    /// down when it appears or hides. The cursor hides with the OSD unless the sync box is open.
    /// Progress is saved every 15 s while playing. The up-next card shows within the last 180,000
    /// ms (3 minutes) unless dismissed.
    /// </summary>
    void Tick()
    {
        if (_stopped) return;
        long t = _mp.Time;
        if (!_seeking && _length > 0) _seek.Value = Math.Clamp((double)t / _length, 0, 1);
        _cur.Text = Fa.Time(TimeSpan.FromMilliseconds(Math.Max(0, t)));
        bool show = (DateTime.Now - _lastMove).TotalSeconds <= 3 || !_mp.IsPlaying || _menu.IsVisible || _subPanel.IsVisible;
        bool wasShown = _ui.Opacity > 0.5;
        _ui.Opacity = show ? 1 : 0;
        if (wasShown != show) LiftSubs(show);
        Cursor = !show && !_syncBox.IsVisible ? new Cursor(StandardCursorType.None) : Cursor.Default;
        if ((DateTime.Now - _lastSave).TotalSeconds > 15 && _mp.IsPlaying) Save("interval");

        _nextBox.IsVisible = false;                                  // the bottom button offers it instead
        bool near = _req.Next != null && _length > 0 && (_length - t) < 180000 && t > 0 && !_nextDismissed;
        if (near && !_nextCard.IsVisible) BuildNextCard();
        _nextCard.IsVisible = near;
    }
    /// <summary>
    /// Resets the interval clock even when nothing is sent. Local files, items without a post id,
    /// unknown lengths and trailers are not reported. The API call is not awaited.
    /// </summary>
    void Save(string reason)
    {
        _lastSave = DateTime.Now;
        if (_req.IsLocal || _req.PostId <= 0 || _length <= 0 || _req.Subtitle == "تریلر") return;
        int pos = (int)(_mp.Time / 1000);
        _ = Api.Instance.SaveProgress(_req.PostId, _req.IsSeries, _req.Season, _req.Episode, _req.MovieRow, pos, (int)(_length / 1000), reason);
    }
    /// <summary>Subtitles share the screen with the OSD — float them above it while controls show</summary>
    void LiftSubs(bool up)
    {
        // Recomputes the bottom margin from the stored position and window height, keeping the
        // left, right and top values set by StyleSubs.
        var m = _subBox.Margin;
        double basePos = Bounds.Height * Store.Instance.GetInt("sub_pos", 9) / 100;
        _subBox.Margin = new Thickness(m.Left, m.Top, m.Right, basePos + (up ? 120 : 0));
    }
    /// <summary>
    /// Any activity restarts the three-second OSD timer. Subtitles are lifted only if the OSD was
    /// hidden, since otherwise they are already raised.
    /// </summary>
    void Wake()
    {
        bool wasHidden = _ui.Opacity <= 0.5;
        _lastMove = DateTime.Now; _ui.Opacity = 1; Cursor = Cursor.Default;
        if (wasHidden) LiftSubs(true);
    }
    /// <summary>
    /// Can be called many times but acts once. Progress is saved first while _mp is still usable.
    /// Native stop and dispose run on the thread pool. The buffer is freed under _bufLock, so a
    /// Display already copying finishes first, and later Display calls return on _stopped.
    /// </summary>
    public void Stop()
    {
        if (_stopped) return;
        Save("close");
        _stopped = true; _timer.Stop(); _subTimer.Stop();
        var mp = _mp; var media = _media;
        Task.Run(() =>
        {
            try { mp.Stop(); } catch { }
            lock (_bufLock)
            {
                if (_buf != 0) { Marshal.FreeHGlobal(_buf); _buf = 0; }
            }
            try { mp.Dispose(); media?.Dispose(); } catch { }
        });
    }

    /// <summary>
    /// Returns true when the key was handled. H and J count only while the sync box is open. Escape
    /// closes the first thing that is open: panels, then the sync box, then fullscreen, and finally
    /// the player itself.
    /// </summary>
    public bool HandleKey(KeyEventArgs e)
    {
        Wake();
        switch (e.Key)
        {
            case Key.Space: case Key.K: TogglePlay(); return true;
            case Key.Right: Skip(10); return true;
            case Key.Left: Skip(-10); return true;
            case Key.Up: SetVolume(_mp.Volume + 10); return true;
            case Key.Down: SetVolume(_mp.Volume - 10); return true;
            case Key.C: TogglePanel("sub", ShowSubPanel); return true;
            case Key.H when _syncBox.IsVisible: MarkSync(true); return true;
            case Key.J when _syncBox.IsVisible: MarkSync(false); return true;
            case Key.F: case Key.F11: MainWindow.Instance.ToggleFullscreen(); return true;
            // Unmuting always sets 100, not the volume before muting.
            case Key.M: SetVolume(_mp.Volume > 0 ? 0 : 100); return true;
            case Key.N: PlayNext(null); return true;
            case Key.Escape:
                if (_menu.IsVisible || _subPanel.IsVisible) { _menu.IsVisible = _subPanel.IsVisible = false; return true; }
                if (_syncBox.IsVisible) { _syncBox.IsVisible = false; return true; }
                if (MainWindow.Instance.WindowState == WindowState.FullScreen) { MainWindow.Instance.ToggleFullscreen(); return true; }
                MainWindow.Instance.ClosePlayer(); return true;
        }
        return false;
    }
    // boost mouse-wheel volume is jumpy (5% of a very short stroke) — give feedback
    string? _volFlash = "";
    /// <summary>
    /// FlashVolume shows the volume only when the status line is empty or already holds an earlier
    /// volume message, so loading and error text are not covered. The message clears after 1.1 s
    /// only if nothing replaced it meanwhile.
    /// </summary>
    void FlashVolume()
    {
        if (_status.Text is { Length: > 0 } && _status.Text != _volFlash) return;
        var t = "صدا " + Fa.Digits(_mp.Volume) + "٪";
        _volFlash = t; _status.Text = t;
        DispatcherTimer.RunOnce(() => { if (_status.Text == t) _status.Text = ""; }, TimeSpan.FromMilliseconds(1100));
    }
    /// <summary>
    /// Setting _vol.Value also fires the slider's handler, which writes the same value to the
    /// player and storage again.
    /// </summary>
    void SetVolume(int v)
    {
        v = Math.Clamp(v, 0, 200);
        _mp.Volume = v;
        _vol.Value = v;
        Store.Instance.Set("volume", v);
        _volIcon.Content = U.Icon(v == 0 ? "mute" : "vol", 18);
    }

    // ---------- chrome ----------
    void RenderPlayIcon()
    {
        // Shows play while paused and pause while playing.
        _playIcon.Content = U.Icon(_paused ? "play" : "pause", 22, C.BgB, 2.6);
    }
    /// <summary>
    /// Builds the OSD grid once: two gradient shades, a header row, the seek bar with its control
    /// row, and three hidden panels. Its opacity fades over 250 ms, and Tick and Wake toggle it
    /// between 0 and 1.
    /// </summary>
    void BuildUi()
    {
        _title.Text = _req.Title;
        _sub.Text = _req.Subtitle;
        _ui.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) } };
        _ui.Children.Add(new Border
        {
            Height = 140, VerticalAlignment = VerticalAlignment.Top,
            Background = C.Grad(0, 0, 0, 1, ("#B3000000", 0), ("#00000000", 1)), IsHitTestVisible = false,
        });
        _ui.Children.Add(new Border
        {
            Height = 220, VerticalAlignment = VerticalAlignment.Bottom,
            Background = C.Grad(0, 1, 0, 0, ("#E6000000", 0), ("#00000000", 1)), IsHitTestVisible = false,
        });
        // --- header ---
        var top = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new Thickness(30, 40, 22, 0), VerticalAlignment = VerticalAlignment.Top };
        // The episodes or versions button appears only for series or for films with more than one
        // version.
        var actions = U.Row(10, _req.Film is { IsSeries: true } || _req.Film?.Versions.Count > 1
            ? U.Btn(_req.Film!.IsSeries ? "فصل و قسمت" : "نسخه‌ها", "list", () => TogglePanel("eps", ShowEpisodes), false, false)
            : null, U.Btn("زیرنویس", "cc", () => TogglePanel("sub", ShowSubPanel), false, false));
        Grid.SetColumn(actions, 2);
        top.Children.Add(actions);
        var titles = U.Col(2, _title, _sub);
        titles.Margin = new Thickness(14, 0); Grid.SetColumn(titles, 1);
        top.Children.Add(U.IconBtn("back", () => MainWindow.Instance.ClosePlayer(), "برگشت (Esc)", 44, 18)); top.Children.Add(titles);
        _ui.Children.Add(top);

        // --- bottom: progress, then one neat row of controls ---
        _seek.AddHandler(PointerPressedEvent, (_, _) => _seeking = true, RoutingStrategies.Tunnel);
        // The press handler is registered with tunnel routing, so _seeking is set before the
        // slider handles the press itself. Release seeks once to the fraction the user left the
        // slider at, instead of on every drag step.
        _seek.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            _seeking = false;
            if (_length > 0) _mp.Time = (long)(_seek.Value * _length);
        }, RoutingStrategies.Tunnel);
        var seekRow = new Grid { ColumnDefinitions = new("Auto,*,Auto"), FlowDirection = FlowDirection.LeftToRight };  // time always reads L→R
        seekRow.Children.Add(_cur);
        Grid.SetColumn(_seek, 1); _seek.Margin = new Thickness(14, 0);
        seekRow.Children.Add(_seek);
        Grid.SetColumn(_total, 2);
        seekRow.Children.Add(_total);

        RenderPlayIcon();
        var playBtn = U.Click(new Border
        {
            Width = 54, Height = 54, CornerRadius = new(27), Background = Brushes.White,
            Child = new Panel { Children = { _playIcon }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        }, TogglePlay, "پخش/توقف (Space)");
        // The slider starts at the player's initial volume, so its handler does not write a
        // different value at startup.
        _vol.Value = _mp.Volume;
        _vol.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                _mp.Volume = (int)_vol.Value;
                Store.Instance.Set("volume", (int)_vol.Value);
            }
        };
        _volIcon.Content = U.Icon(_mp.Volume == 0 ? "mute" : "vol", 18);
        var muteBtn = U.Click(new Border { Width = 44, Height = 44, CornerRadius = new(14), Background = C.Soft2, Child = new Panel
        { Children = { _volIcon }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
            () => SetVolume(_mp.Volume > 0 ? 0 : 100), "بی‌صدا (M)");
        var left = U.Row(10, playBtn,
            U.IconBtn("r10", () => Skip(-10), "۱۰ ثانیه عقب (←)", 44, 18),
            U.IconBtn("f10", () => Skip(10), "۱۰ ثانیه جلو (→)", 44, 18),
            muteBtn, _vol);
        _vol.VerticalAlignment = VerticalAlignment.Center;
        // _nextBox is hidden on every Tick; _nextBtn is the visible next control and is shown
        // whenever the request has a next item.
        _nextBox.Child = U.Btn("قسمت بعد", "chevl", () => PlayNext(null), true);
        _nextBox.IsVisible = false;
        _nextBtn.Child = U.Btn("قسمت بعد", "chevl", () => PlayNext(null));
        _nextBtn.IsVisible = _req.Next != null;
        RenderQualityBtn();
        _qualBtn.IsVisible = true;
        var right = U.Row(10, _nextBox, _nextBtn, U.Btn("صدا", "vol", () => ToggleMenu("tracks", ShowTracks)),
            _qualBtn,
            U.IconBtn("speed", () => ToggleMenu("speed", ShowSpeed), "سرعت پخش", 44, 18),
            U.IconBtn("full", () => MainWindow.Instance.ToggleFullscreen(), "تمام‌صفحه (F)", 44, 18));
        // Forced left-to-right so the playback controls keep their order in a right-to-left UI.
        // The right-hand group is set back to right-to-left so its buttons line up from the right
        // edge.
        var ctrl = new Grid { ColumnDefinitions = new("Auto,*,Auto"), FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 14, 0, 0) };
        ctrl.Children.Add(left);
        Grid.SetColumn(right, 2); right.FlowDirection = FlowDirection.RightToLeft;
        ctrl.Children.Add(right);
        var bottom = U.Col(0, seekRow, ctrl);
        bottom.VerticalAlignment = VerticalAlignment.Bottom;
        bottom.Margin = new Thickness(30, 0, 30, 28);
        _ui.Children.Add(bottom);

        // --- panels ---
        _menu.VerticalAlignment = VerticalAlignment.Bottom; _menu.HorizontalAlignment = HorizontalAlignment.Left;
        // The bottom menu sits above the control row at the lower left; the side panel sits under
        // the header at the right.
        _menu.Margin = new Thickness(30, 0, 0, 140); _menu.Width = 340;
        _menu.Background = new SolidColorBrush(Color.Parse("#F216181F"));
        _menu.BorderBrush = C.Line2; _menu.BorderThickness = new Thickness(1);
        _menu.CornerRadius = new CornerRadius(20); _menu.Padding = new Thickness(8);
        _ui.Children.Add(_menu);
        _subPanel.VerticalAlignment = VerticalAlignment.Top;
        _subPanel.HorizontalAlignment = HorizontalAlignment.Right;
        _subPanel.Margin = new Thickness(0, 100, 22, 0);
        _subPanel.Width = 404;
        _subPanel.Background = new SolidColorBrush(Color.Parse("#F216181F"));
        _subPanel.BorderBrush = C.Line2; _subPanel.BorderThickness = new Thickness(1);
        _subPanel.CornerRadius = new CornerRadius(20); _subPanel.Padding = new Thickness(16, 14);
        _ui.Children.Add(_subPanel);
        _nextCard.VerticalAlignment = VerticalAlignment.Bottom; _nextCard.HorizontalAlignment = HorizontalAlignment.Left;
        _nextCard.Margin = new Thickness(30, 0, 0, 150); _nextCard.Padding = new Thickness(12);
        _nextCard.CornerRadius = new CornerRadius(18);
        _nextCard.Background = new SolidColorBrush(Color.Parse("#F216181F"));
        _nextCard.BorderBrush = C.Line2; _nextCard.BorderThickness = new Thickness(1);
    }
    /// <summary>Netflix-style "up next" card: artwork left, title + actions right</summary>
    void BuildNextCard()
    {
        // Builds the card at most once per request. If the request reports no next item, the card
        // is marked dismissed so Tick stops trying. The backdrop is used when present, else the
        // poster.
        if (ReferenceEquals(_nextFor, _req) && _nextCard.Child != null) return;
        _nextFor = _req;
        var next = _req.Next?.Invoke();
        if (next == null) { _nextDismissed = true; return; }
        var art = U.Img(next.Backdrop.Length > 0 ? next.Backdrop : next.Poster, 150, 86, 12, 300, Stretch.UniformToFill);
        var text = U.Col(4,
            U.T("قسمت بعد", 12, FontWeight.Bold, C.AccentText),
            U.T(next.Subtitle, 14, FontWeight.Bold, wrap: true, maxLines: 2),
            U.Row(8, U.Btn("پخش", "play", () => PlayNext(next), true),
                      U.Btn("بستن", "x", () => { _nextDismissed = true; _nextCard.IsVisible = false; })));
        text.Width = 190; text.VerticalAlignment = VerticalAlignment.Center;
        _nextCard.Child = U.Row(12, art, text);
    }
    /// <summary>
    /// Label order: the chosen key, then the key whose URL is the current one, then a guess from
    /// the decoded height, then a generic label. For example, "1080 10bit" gives "1080p · 10bit",
    /// "720p" stays "720p", and a frame height of 800 gives 720p.
    /// </summary>
    string QualityLabel()
    {
        var label = _quality;
        if (label.Length == 0)
            label = _req.Qualities.FirstOrDefault(kv => kv.Value == _req.Url).Key
                ?? "";
        if (label.Length == 0 && _srcH > 0)
            label = _srcH >= 1500 ? "2160" : _srcH >= 900 ? "1080" : _srcH >= 650 ? "720"
                : _srcH >= 420 ? "480" : "360";
        if (label.Length == 0) return "کیفیت";
        // the source row holds the raw resolution ("1080" / "1080 10bit"); make it display as "1080p"
        var main = label.Trim().Split(' ')[0];
        if (main.Length == 0) return "کیفیت";
        string res = main == "2160" ? "2160p"
            : main.EndsWith('p') || !char.IsDigit(main[^1]) ? main : main + "p";
        return label.Contains("10bit") ? res + " · 10bit" : res;
    }
    /// <summary>
    /// Rebuilds the chip from the current label. Format posts this once the source height is known,
    /// and Switch calls it when the item changes.
    /// </summary>
    void RenderQualityBtn()
    {
        var row = U.Row(7, U.Icon("layers", 15, C.White), U.T(QualityLabel(), 13.5, FontWeight.Black, C.White, false, 0, true));
        var chip = new Border
        {
            Height = 40,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.Parse("#33FFFFFF")),
            BorderBrush = C.Line2,
            BorderThickness = new Thickness(1),
            Child = row,
        };
        row.VerticalAlignment = VerticalAlignment.Center;
        _qualBtn.Child = U.Click(chip, () => ToggleMenu("q", ShowQualities), "کیفیت پخش");
    }

    // ---------- menus ----------
    Control MenuItem(string text, bool on, Action a, string extra = "") => U.Click(new Border
    {
        Padding = new Thickness(10, 9), CornerRadius = new(10), Background = on ? C.AccentSoft : Brushes.Transparent,
        Child = U.Bar(U.Row(10, on ? U.Icon("ok", 15, C.AccentText) : new Border { Width = 15 }, U.T(text, 14, on ? FontWeight.Bold : FontWeight.Regular)),
            extra.Length > 0 ? U.T(extra, 11.5, FontWeight.Normal, C.Muted, false, 0, true) : null, 12),
    }, a);
    /// <summary>
    /// Lists VLC's audio tracks without the disabled entry and rebuilds after a choice so the check
    /// moves. The boost slider shares SetVolume with the wheel and keys, so every path stores the
    /// same value.
    /// </summary>
    void ShowTracks()
    {
        var col = U.Col(2, U.T("صدا", 12, color: C.Muted));
        foreach (var tr in _mp.AudioTrackDescription.Where(t => t.Id >= 0))
        {
            int id = tr.Id;
            col.Children.Add(MenuItem(tr.Name ?? "صدا " + id, _mp.AudioTrack == id,
                () => { _mp.SetAudioTrack(id); ShowTracks(); }));
        }
        col.Children.Add(new Border { Height = 1, Background = C.Line, Margin = new Thickness(4, 8) });
        col.Children.Add(U.Bar(U.T("تقویت صدا", 12.5, color: C.Muted2), U.T(Fa.Digits(_mp.Volume) + "٪", 12.5, FontWeight.Bold), 12));
        var boost = new Slider { Minimum = 0, Maximum = 200, Value = _mp.Volume, FlowDirection = FlowDirection.LeftToRight };
        boost.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) SetVolume((int)boost.Value); };
        col.Children.Add(boost);
        _menu.Child = new ScrollViewer { MaxHeight = 460, Content = col };
        _menu.IsVisible = true; Wake();
    }
    /// <summary>
    /// _rate is kept so Start reapplies it to later media; it is not stored here, so ApplyPrefs can
    /// change it on the next Switch.
    /// </summary>
    void ShowSpeed()
    {
        var col = U.Col(2, U.T("سرعت پخش", 12, color: C.Muted));
        foreach (var v in new[] { 0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f })
            col.Children.Add(MenuItem(v == 1 ? "عادی" : Fa.Digits(v.ToString("0.##")) + "×", Math.Abs(_rate - v) < .01,
                () => { _rate = v; _mp.SetRate(v); _menu.IsVisible = false; }));
        _menu.Child = col; _menu.IsVisible = true; Wake();
    }
    /// <summary>
    /// Films list their versions, and series show season chips above an episode grid. The first
    /// time the panel opens, the season index starts at the playing season, or at 0 when it is not
    /// found. Picking a chip only rebuilds the panel; an episode click switches playback.
    /// </summary>
    void ShowEpisodes()
    {
        var f = _req.Film;
        if (f == null) return;
        var col = U.Col(4);
        if (!f.IsSeries)
        {
            col.Children.Add(U.T("نسخه‌ها", 12, color: C.Muted));
            foreach (var v in f.Versions)
            {
                int row = v.Row;
                col.Children.Add(MenuItem(v.Label.Length > 0 ? v.Label : "نسخه " + Fa.Digits(row), row == _req.MovieRow, () =>
                {
                    var req = PlayRequest.Build(f, 0, 0, row);
                    if (req != null) Switch(req);
                    else Nav.Toast("لینک پخش برای این نسخه ثبت نشده.");
                }));
            }
        }
        if (f.IsSeries)
        {
            if (_pickSeason < 0) _pickSeason = Math.Max(0, f.Seasons.FindIndex(x => x.Number == _req.Season));
            if (f.Seasons.Count > 1)
            {
                var seasons = U.Row(6);
                for (int i = 0; i < f.Seasons.Count; i++)
                {
                    int k = i;
                    bool cur = k == _pickSeason;
                    var b = new Border
                    {
                        Padding = new Thickness(14, 7), CornerRadius = new(18), BorderThickness = new Thickness(1),
                        Background = cur ? C.AccentGrad : C.Soft2, BorderBrush = cur ? Brushes.Transparent : C.Line2,
                        Child = U.T("فصل " + Fa.Digits(f.Seasons[i].Number), 13, FontWeight.Bold, cur ? C.White : C.Text2),
                    };
                    seasons.Children.Add(U.Click(b, () => { _pickSeason = k; ShowEpisodes(); }));
                }
                var scroll = new ScrollViewer { Content = seasons, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
                Cards.DragScroll(scroll);
                col.Children.Add(scroll);
            }
            // Clamped because the stored index may exceed the season count of a film switched to
            // later.
            var season = f.Seasons[Math.Clamp(_pickSeason, 0, f.Seasons.Count - 1)];
            col.Children.Add(U.T($"فصل {Fa.Digits(season.Number)} · {Fa.Digits(season.Episodes.Count)} قسمت", 12, color: C.Muted));
            var eps = new WrapPanel();
            foreach (var ep in season.Episodes)
            {
                int seasonNo = season.Number, episodeNo = ep.Number;
                bool cur = _req.Season == seasonNo && _req.Episode == episodeNo;
                // Episodes without an online link are dimmed and tagged in their tooltip but still
                // clickable; Build returning null then shows a toast.
                bool offline = ep.OnlineUrl.Length == 0 && ep.Online.Count == 0;
                var chip = new Border
                {
                    Width = 62, Height = 58, Margin = new Thickness(0, 0, 8, 8),
                    CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
                    Background = cur ? C.AccentGrad : C.Soft, BorderBrush = cur ? Brushes.Transparent : C.Line2,
                    Opacity = offline ? 0.45 : 1,
                    Child = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 0,
                        Children =
                        {
                            U.T(Fa.Digits(episodeNo), 19, FontWeight.Black, C.White),
                            U.T(cur ? "در حال پخش" : "قسمت", 9.5, color: cur ? C.White : C.Muted),
                        },
                    },
                };
                foreach (var c in ((StackPanel)chip.Child).Children) c.HorizontalAlignment = HorizontalAlignment.Center;
                string name = ep.Title.Length > 0 ? ep.Title : "قسمت " + Fa.Digits(episodeNo);
                eps.Children.Add(U.Click(chip, () =>
                {
                    if (cur) { _subPanel.IsVisible = false; return; }   // already playing — just step out
                    var req = PlayRequest.Build(f, seasonNo, episodeNo);
                    if (req != null) Switch(req); else Nav.Toast("لینک پخش این قسمت ثبت نشده.");
                }, offline ? name + " (فقط دانلود)" : name));
            }
            col.Children.Add(eps);
        }
        col.Children.Insert(0, U.Bar(U.Row(8, U.Icon("list", 18, C.AccentText), U.T(f.IsSeries ? "فصل و قسمت" : "نسخه‌ها", 16, FontWeight.Black)),
            U.IconBtn("x", () => _subPanel.IsVisible = false, "بستن", 30, 13), 12));
        _menu.IsVisible = false;
        _panelKind = "eps";
        _subPanel.Child = new ScrollViewer { MaxHeight = Math.Max(320, Bounds.Height - 200), Content = col };
        _subPanel.IsVisible = true;
        Wake();
    }
    /// <summary>
    /// Keys without a p get one appended for display. A choice keeps the current time and calls
    /// Start on the same request. For a file container with a changed style, that Start goes
    /// through a player rebuild instead.
    /// </summary>
    void ShowQualities()
    {
        var col = U.Col(2, U.T("کیفیت پخش", 12, color: C.Muted));
        foreach (var (key, u) in _req.Qualities)
        {
            col.Children.Add(MenuItem(key.Contains('p') ? key : key + "p", u == _req.Url, () =>
            {
                long resume = _mp.Time;             // keep the viewing spot — never restart
                _req.Url = u;
                _quality = key;
                RenderQualityBtn();
                _menu.IsVisible = false;
                Start(u, resume);
            }));
        }
        _menu.Child = col; _menu.IsVisible = true; Wake();
    }
}
