/*
 * Holds the desktop client's shared core: build-time configuration, a JSON settings file, the
 * signed-in session, tray and background behavior, single-instance handling, native notifications,
 * synced player preferences and download records. Store.Instance is the shared state that Session,
 * Background and PlayerPrefs all use to read and write keys, and each write rewrites the whole
 * file. Session.Load should run before anything checks LoggedIn, because the token starts empty.
 * Background.Init sets up the tray, window closing, autostart, a notification poll timer and the
 * single-instance listener. The poll fetches notifications through Api and shows new ones with
 * WinToast.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using MelbeLix.UI;

namespace MelbeLix.Core;

public static class AppConfig
{
    public const string ClientName = "melbelix-android";
    public const string UrlTxt = "https://config.example/url.txt";
    /// <summary>
    /// Computed once, when the type is first used, from the assembly version.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var v = typeof(AppConfig).Assembly.GetName().Version;
        return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    public static string SiteUrl { get; set; } = "https://site.example";
    public static string ApiBase => SiteUrl + "/wp-json";

    /// <summary>
    /// Read once from the assembly metadata attribute with key "AslApiKey"; it is an empty string
    /// when no such attribute exists.
    /// </summary>
    public static string ApiKey { get; } = typeof(AppConfig).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "AslApiKey")?.Value ?? "";

    public static string DataDir
    {
        get
        {
            // Every read combines the per-user application data folder with "MelbeLix" and calls
            // CreateDirectory, which does nothing if the folder exists, so callers can write into
            // it right away.
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelbeLix");
            Directory.CreateDirectory(d);
            return d;
        }
    }
}

/// <summary>فایل JSON ساده برای ذخیرهٔ تنظیمات و نشست.</summary>
public sealed class Store
{
    /// <summary>
    /// One shared instance backed by prefs.json, used by Session, Background and PlayerPrefs.
    /// </summary>
    public static readonly Store Instance = new("prefs.json");
    /// <summary>
    /// Guards _data and the file write so callers on the UI thread and on background tasks don't
    /// interleave.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _path;
    private JsonObject _data;

    public Store(string file)
    {
        _path = Path.Combine(AppConfig.DataDir, file);
        // A missing or unreadable file, invalid JSON, or a JSON root that is not an object all
        // start with an empty object instead of throwing.
        try { _data = JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new(); }
        catch { _data = new(); }
    }

    /// <summary>
    /// A key that is absent or holds JSON null returns def.
    /// </summary>
    public string Get(string k, string def = "") { lock (_lock) return _data[k] is { } n ? J.S(n) : def; }
    public int GetInt(string k, int def = 0) { lock (_lock) return _data[k] is { } n ? J.I(n) : def; }
    public bool GetBool(string k, bool def = false) { lock (_lock) return _data[k] is { } n ? J.B(n) : def; }

    /// <summary>
    /// Only string, int, bool and double keep their JSON type; any other non-null object is stored
    /// as its ToString text, and null stores JSON null. The whole object is then written back under
    /// the lock; write errors are swallowed, so the in-memory value stays even if saving fails.
    /// </summary>
    public void Set(string k, object v)
    {
        lock (_lock)
        {
            _data[k] = v switch { null => null, string s => JsonValue.Create(s), int i => JsonValue.Create(i),
                bool b => JsonValue.Create(b), double d => JsonValue.Create(d), _ => JsonValue.Create(v.ToString()) };
            try { File.WriteAllText(_path, _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); } catch { }
        }
    }

    /// <summary>
    /// Also rewrites the file; removing an absent key changes nothing in memory but still writes.
    /// </summary>
    public void Remove(string k) { lock (_lock) { _data.Remove(k); try { File.WriteAllText(_path, _data.ToJsonString()); } catch { } } }
}

/// <summary>نشست کاربر — پس از ورود، بازیابی خودکار.</summary>
public sealed class Session
{
    /// <summary>
    /// Shared session; its values stay empty until Load or Save fills them.
    /// </summary>
    public static readonly Session Instance = new();

    public string Token { get; private set; } = "";
    public int UserId { get; private set; }
    public string DisplayName { get; private set; } = "";
    public string Email { get; private set; } = "";
    public string Avatar { get; set; } = "";
    /// <summary>
    /// Login is decided by the token alone: with an empty token the user counts as a guest even if
    /// a name or id remain.
    /// </summary>
    public bool LoggedIn => Token.Length > 0;

    /// <summary>
    /// Raised after Save, SetUser and Logout; Load does not raise it.
    /// </summary>
    public event Action Changed;

    /// <summary>
    /// Reads persisted values back from Store; absent keys give empty strings and id 0, which
    /// leaves LoggedIn false.
    /// </summary>
    public void Load()
    {
        var s = Store.Instance;
        Token = s.Get("token");
        DisplayName = s.Get("display_name");
        Email = s.Get("email");
        UserId = s.GetInt("user_id");
        Avatar = s.Get("avatar");
    }

    /// <summary>
    /// Reads token, user_display_name, user_email and id from the token response, persists them,
    /// then notifies listeners. Avatar is not read or changed here.
    /// </summary>
    public void Save(JsonObject jwt)
    {
        Token = J.S(jwt["token"]);
        DisplayName = J.S(jwt["user_display_name"]);
        Email = J.S(jwt["user_email"]);
        UserId = J.I(jwt["id"]);
        var s = Store.Instance;
        s.Set("token", Token);
        s.Set("display_name", DisplayName);
        s.Set("email", Email);
        s.Set("user_id", UserId);
        Changed?.Invoke();
    }

    /// <summary>
    /// Each accepted field is persisted separately, so one call can write the file up to four
    /// times; Changed is raised even when nothing was accepted.
    /// </summary>
    public void SetUser(int id, string name, string avatar, string email = "")
    {
        // A zero id, an empty name, avatar or email leaves the current value unchanged.
        if (id > 0) { UserId = id; Store.Instance.Set("user_id", id); }
        if (email.Length > 0) { Email = email; Store.Instance.Set("email", email); }
        if (name.Length > 0) { DisplayName = name; Store.Instance.Set("display_name", name); }
        if (avatar.Length > 0) { Avatar = avatar; Store.Instance.Set("avatar", avatar); }
        Changed?.Invoke();
    }

    public void Logout()
    {
        Token = Email = Avatar = DisplayName = "";
        UserId = 0;
        Api.Instance.Unread = 0; // a guest has no notifications
        // Memory is cleared first, then each persisted key is removed, so a later Load yields a
        // guest.
        foreach (var k in new[] { "token", "display_name", "email", "user_id", "avatar" })
            Store.Instance.Remove(k);
        Changed?.Invoke();
    }
}

/// <summary>حالت پس‌زمینه و آیکون سینی ویندوز. بستن پنجره یعنی فقط مخفی‌سازی.</summary>
public static class Background
{
    /// <summary>
    /// Set once real exit begins, either through Quit or the lifetime's ShutdownRequested; the
    /// Closing handler lets the window close only when this is true.
    /// </summary>
    public static bool Quitting;
    private static Avalonia.Controls.TrayIcon _tray;
    private static DispatcherTimer _poll;

    /// <summary>
    /// Defaults to true when the setting has never been stored.
    /// </summary>
    public static bool KeepInTray => Store.Instance.GetBool("tray_keep", true);

    public static bool StartWithWindows
    {
        get => Store.Instance.GetBool("autostart", true);
        // Writing saves the choice and then immediately updates the registry entry.
        set { Store.Instance.Set("autostart", value); ApplyAutostart(); }
    }

    public static void Init(Avalonia.Controls.Window main, IClassicDesktopStyleApplicationLifetime life)
    {
        // With explicit shutdown, hiding or closing the main window does not end the process; only
        // Quit's life.Shutdown or Environment.Exit does.
        life.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;

        // Tray failures are logged and skipped, so the rest of Init still runs.
        try
        {
            var menu = new Avalonia.Controls.NativeMenu();
            var miOpen = new Avalonia.Controls.NativeMenuItem("باز کردن اصل موویز");
            miOpen.Click += (_, _) => ShowMain();
            var miQuit = new Avalonia.Controls.NativeMenuItem("خروج کامل");
            miQuit.Click += (_, _) => Quit();
            menu.Items.Add(miOpen);
            menu.Items.Add(new Avalonia.Controls.NativeMenuItemSeparator());
            menu.Items.Add(miQuit);
            _tray = new Avalonia.Controls.TrayIcon
            {
                Icon = new Avalonia.Controls.WindowIcon(AssetLoader.Open(new Uri("avares://MelbeLix/Assets/app_icon.ico"))),
                ToolTipText = "اصل موویز",
                Menu = menu,
                IsVisible = true,
            };
            _tray.Clicked += (_, _) => ShowMain();
            Avalonia.Controls.TrayIcon.SetIcons(Avalonia.Application.Current, new Avalonia.Controls.TrayIcons { _tray });
        }
        catch (Exception ex) { Log.Write("tray: " + ex.Message); }

        // Marks shutdown so the Closing handler below does not cancel the window close during an
        // app-level shutdown.
        life.ShutdownRequested += (_, _) => Quitting = true;
        main.Closing += (_, e) =>
        {
            if (Quitting) return;
            // When tray keeping is off, and on macOS in every case, closing the window quits the
            // app.
            if (!KeepInTray || OperatingSystem.IsMacOS()) { Quit(); return; }
            // Cancels the close and hides the window instead; the hint toast appears only once,
            // guarded by tray_hint_shown.
            e.Cancel = true;
            main.Hide();
            if (!Store.Instance.GetBool("tray_hint_shown"))
            {
                Store.Instance.Set("tray_hint_shown", true);
                WinToast.Show(main, "اصل موویز در پس‌زمینه است", "اعلان‌ها (جواب تیکت، قسمت جدید سریال‌ها) همین‌جا می‌آیند. برای خروج کامل روی آیکون اصل موویز در سینی ویندوز راست‌کلیک کنید.");
            }
        };

        ApplyAutostart();

        // Polls every three minutes, plus one early check 20 seconds after startup; the tasks are
        // discarded, and Check catches its own exceptions.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        _poll.Tick += (_, _) => _ = Check(main);
        _poll.Start();
        DispatcherTimer.RunOnce(() => _ = Check(main), TimeSpan.FromSeconds(20));

        // A later launch signals the named event, which brings this instance's window forward.
        SingleInstance.Listen(ShowMain);
    }

    /// <summary>
    /// Does nothing before MainWindow.Instance exists; otherwise it shows the window, restores it
    /// from minimized, activates it and refreshes home.
    /// </summary>
    public static void ShowMain()
    {
        var w = MainWindow.Instance;
        if (w == null) return;
        w.Show();
        if (w.WindowState == Avalonia.Controls.WindowState.Minimized) w.WindowState = Avalonia.Controls.WindowState.Normal;
        w.Activate();
        w.RefreshHomeIfShown();
    }

    /// <summary>خروج واقعی از برنامه.</summary>
    public static void Quit()
    {
        // A repeated call returns at once, so a tray click and a window close can't run the
        // shutdown twice.
        if (Quitting) return;
        Quitting = true;
        try { if (_tray != null) { _tray.IsVisible = false; _tray.Dispose(); } } catch { }
        try { MainWindow.Instance?.Hide(); } catch { }
        // مطمئن شو تمام می‌شود (حتی اگر یک ترد پس‌زمینه گیر کرده باشد)
        _ = Task.Run(async () => { await Task.Delay(1000); Environment.Exit(0); });
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life) life.Shutdown(0);
    }

    /// <summary>
    /// notif_seen_max holds the highest notification id already considered, with -1 meaning none
    /// yet. Example: with seen 10 and unread ids 9, 11 and 12, fresh is 11 and 12, seen becomes the
    /// highest listed id, and a two-item summary toast follows. The mark advances even when no
    /// toast appears because the window is visible and active, so those items are not announced
    /// later.
    /// </summary>
    private static async Task Check(Avalonia.Controls.Window main)
    {
        if (!Session.Instance.LoggedIn) return;
        try
        {
            var all = await Api.Instance.Notifs();
            var seen = Store.Instance.GetInt("notif_seen_max", -1);
            // An item counts as unread only when both is_read and read are false.
            var unread = all.Where(j => !J.B(j["is_read"]) && !J.B(j["read"])).ToList();
            // DefaultIfEmpty(0) keeps Max from throwing on an empty list.
            var maxAll = all.Select(j => J.I(j["id"])).DefaultIfEmpty(0).Max();
            if (seen < 0) { Store.Instance.Set("notif_seen_max", maxAll); return; }     // در نخستین بار بی‌خبر می‌مانیم
            var fresh = unread.Where(j => J.I(j["id"]) > seen).OrderBy(j => J.I(j["id"])).ToList();
            if (maxAll > seen) Store.Instance.Set("notif_seen_max", maxAll);
            if (fresh.Count == 0) return;
            if (main.IsVisible && main.IsActive) return;

            // A single item uses its title, or the app name if the title is empty, and its
            // message, or the text field if the message is empty, with tags stripped.
            if (fresh.Count == 1)
            {
                var j = fresh[0];
                WinToast.Show(main, J.S(j["title"]).Length > 0 ? J.StripTags(J.S(j["title"])) : "اصل موویز",
                    J.StripTags(J.S(j["message"]).Length > 0 ? J.S(j["message"]) : J.S(j["text"])));
            }
            else
            {
                // Several items show a count heading and up to three titles joined by a middle
                // dot.
                WinToast.Show(main, Fa.Digits(fresh.Count) + " اعلان تازه در اصل موویز",
                    string.Join(" · ", fresh.Take(3).Select(j => J.StripTags(J.S(j["title"])))));
            }
        }
        catch (Exception e) { Log.Write("notif poll: " + e.Message); }
    }

    /// <summary>
    /// On Windows, writes or deletes the per-user Run value "MelbeLix"; the command quotes the exe
    /// path and adds --tray. An unknown process path removes the entry instead of writing an empty
    /// command, and DeleteValue with false does not throw when the value is absent.
    /// </summary>
    private static void ApplyAutostart()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (k == null) return;
            var exe = Environment.ProcessPath ?? "";
            if (StartWithWindows && exe.Length > 0) k.SetValue("MelbeLix", $"\"{exe}\" --tray");
            else k.DeleteValue("MelbeLix", false);
        }
        catch (Exception e) { Log.Write("autostart: " + e.Message); }
    }
}

/// <summary>فقط یک نمونه از برنامه می‌تواند باز باشد؛ از آن به بعد همان نمونه می‌آید جلو.</summary>
public static class SingleInstance
{
    /// <summary>
    /// Held in a static field, which keeps the mutex referenced while the process runs.
    /// </summary>
    private static Mutex _mutex;
    private const string Name = "MelbeLixDesktop_Single";

    /// <summary>
    /// Returns true when this process owns the named mutex. A second launch on Windows signals the
    /// first instance's show event, ignoring failures such as no listener yet, and returns false.
    /// On other platforms it returns true even without ownership, so a single instance is enforced
    /// only on Windows.
    /// </summary>
    public static bool Acquire()
    {
        _mutex = new Mutex(true, Name, out var owned);
        if (owned) return true;
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            using var ev = EventWaitHandle.OpenExisting("MelbeLixDesktop_Single_show");
            ev.Set();
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Creates the named auto-reset event and waits on it in a loop on a background thread; each
    /// signal posts show to the UI thread. As a background thread it does not keep the process
    /// alive.
    /// </summary>
    public static void Listen(Action show)
    {
        if (!OperatingSystem.IsWindows()) return;
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "MelbeLixDesktop_Single_show");
        new Thread(() =>
        {
            while (ev.WaitOne()) Avalonia.Threading.Dispatcher.UIThread.Post(show);
        }) { IsBackground = true }.Start();
    }
}

/// <summary>اعلان سینی ویندوز.</summary>
public static class WinToast
{
    /// <summary>
    /// Sequential Unicode layout for the shell notify-icon call; the fixed-size string fields are
    /// marshaled inline with the given character counts.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uTimeoutOrVersion;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int msg, ref NOTIFYICONDATA data);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr ExtractIcon(IntPtr hInst, string file, int index);

    /// <summary>
    /// Icon handle extracted once from the running executable and reused for every toast.
    /// </summary>
    private static IntPtr _icon;
    private const int Id = 7171;

    /// <summary>
    /// On macOS it runs osascript with a display notification command; on Windows it posts a
    /// balloon against the window handle; other platforms get nothing. Failures are logged rather
    /// than thrown.
    /// </summary>
    public static void Show(Avalonia.Controls.Window w, string title, string text)
    {
        // Escapes backslashes and double quotes so the text stays inside the AppleScript string
        // literals; ArgumentList passes the script as one argument without shell parsing.
        string Esc(string x) => x.Replace("\\", "\\\\").Replace("\"", "\\\"");

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("osascript") { UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add("-e");
                psi.ArgumentList.Add($"display notification \"{Esc(text)}\" with title \"{Esc(title)}\"");
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e) { Log.Write("mac toast: " + e.Message); }
            return;
        }
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            var hwnd = w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            // Without a native window handle there is no toast.
            if (hwnd == IntPtr.Zero) return;
            if (_icon == IntPtr.Zero) _icon = ExtractIcon(IntPtr.Zero, Environment.ProcessPath ?? "", 0);

            // Trimming to 250 and 60 characters keeps the text inside the 256- and 64-character
            // fields.
            var d = new NOTIFYICONDATA
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = hwnd, uID = Id,
                uFlags = 0x96, hIcon = _icon,
                szTip = "اصل موویز",
                szInfo = Trim(text, 250), szInfoTitle = Trim(title, 60),
                dwInfoFlags = 0x24, hBalloonIcon = _icon,
                dwState = 1, dwStateMask = 1,
            };
            // If the first message code fails, the call is repeated with the other code and the
            // same data.
            if (!Shell_NotifyIcon(1, ref d))
                Shell_NotifyIcon(0, ref d);

            // Twelve seconds later a follow-up call is sent for the same handle and Id with
            // emptied strings; errors there are ignored.
            DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    var c = new NOTIFYICONDATA { cbSize = d.cbSize, hWnd = hwnd, uID = Id, szTip = "", szInfo = "", szInfoTitle = "" };
                    Shell_NotifyIcon(2, ref c);
                }
                catch { }
            }, TimeSpan.FromSeconds(12));
        }
        catch (Exception e) { Log.Write("toast: " + e.Message); }
    }

    /// <summary>
    /// Trim(s, 250) on a 300-character string keeps 249 characters and appends one ellipsis, giving
    /// 250; shorter strings pass through unchanged.
    /// </summary>
    private static string Trim(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;
}

// ---------- پیش‌فرض‌های پخش‌کننده‌ای که با کاربر همگام می‌مانند ----------

public static class PlayerPrefs
{
    /// <summary>
    /// The stored sub_mode integer is an index into this array, so the order defines the stored
    /// values.
    /// </summary>
    private static readonly string[] Modes = { "off", "fa", "en", "dual" };
    private static readonly string[] Layouts = { "en_top", "fa_top", "stack" };

    /// <summary>
    /// Stored integers are clamped into array range: sub_mode 7 becomes index 3, "dual"; an unset
    /// sub_mode defaults to 1, "fa", and an unset sub_dual to 0, "en_top". The JSON key sub_bg is
    /// read from the store key sub_bg2.
    /// </summary>
    public static JsonObject ToJson()
    {
        var s = Store.Instance;
        return new JsonObject
        {
            ["quality"] = s.Get("pref_quality", "auto"),
            ["sub_mode"] = Modes[Math.Clamp(s.GetInt("sub_mode", 1), 0, 3)],
            ["dual_layout"] = Layouts[Math.Clamp(s.GetInt("sub_dual"), 0, 2)],
            ["sub_size"] = s.GetInt("sub_size", 30),
            ["sub_pos"] = s.GetInt("sub_pos", 9),
            ["sub_color"] = s.GetInt("sub_color"),
            ["sub_color2"] = s.GetInt("sub_color2", 1),
            ["sub_bg"] = s.GetInt("sub_bg2", 1),
            ["speed"] = s.Get("pref_speed", "1"),
            ["autoplay_next"] = s.GetBool("autoplay_next", true),
            ["resume_ask"] = s.GetBool("resume", true),
        };
    }

    /// <summary>
    /// Only fields present in j overwrite stored values. Unknown sub_mode or dual_layout strings
    /// give IndexOf -1, which Math.Max turns into 0. Size and position go through a double and the
    /// int cast truncates, so 30.7 becomes 30. autoplay_next is true for a JSON true or the string
    /// "True".
    /// </summary>
    public static void FromJson(JsonObject j)
    {
        var s = Store.Instance;
        if (J.S(j["quality"]).Length > 0) s.Set("pref_quality", J.S(j["quality"]));
        if (J.S(j["sub_mode"]).Length > 0) s.Set("sub_mode", Math.Max(0, Array.IndexOf(Modes, J.S(j["sub_mode"]))));
        if (J.S(j["dual_layout"]).Length > 0) s.Set("sub_dual", Math.Max(0, Array.IndexOf(Layouts, J.S(j["dual_layout"]))));
        if (j["sub_size"] != null) s.Set("sub_size", (int)J.D(j["sub_size"]));
        if (j["sub_pos"] != null) s.Set("sub_pos", (int)J.D(j["sub_pos"]));
        if (j["sub_color"] != null) s.Set("sub_color", J.I(j["sub_color"]));
        if (j["sub_color2"] != null) s.Set("sub_color2", J.I(j["sub_color2"]));
        if (j["sub_bg"] != null) s.Set("sub_bg2", J.I(j["sub_bg"]));
        if (J.S(j["speed"]).Length > 0) s.Set("pref_speed", J.S(j["speed"]));
        if (j["autoplay_next"] != null) s.Set("autoplay_next", J.B(j["autoplay_next"]) || J.S(j["autoplay_next"]) == "True");
    }

    /// <summary>
    /// The prefs field may arrive as an object or as a JSON string starting with "{", and both go
    /// through FromJson. Guests return at once, and errors are only logged.
    /// </summary>
    public static async Task Pull()
    {
        if (!Session.Instance.LoggedIn) return;
        try
        {
            var root = J.M(await Api.Instance.Get("/mobile/v2/app_player_prefs", new() { ["user_token"] = Session.Instance.Token }));
            if (root["prefs"] is JsonObject o) { FromJson(o); return; }
            if (root["prefs"] is JsonValue v && v.TryGetValue<string>(out var s) && s.StartsWith("{")) FromJson(J.M(JsonNode.Parse(s)));
        }
        catch (Exception e) { Log.Write("prefs pull: " + e.Message); }
    }

    /// <summary>
    /// Sends the current ToJson as a serialized string; returns false for guests or when the
    /// request throws.
    /// </summary>
    public static async Task<bool> Push()
    {
        if (!Session.Instance.LoggedIn) return false;
        try
        {
            await Api.Instance.Post("/mobile/v2/app_player_prefs", new()
            {
                ["user_token"] = Session.Instance.Token,
                ["prefs"] = ToJson().ToJsonString(),
            });
            return true;
        }
        catch (Exception e) { Log.Write("prefs push: " + e.Message); return false; }
    }
}

// ---------- دانلودها ----------

/// <summary>یک تکه از فایل.</summary>
public sealed class DlPart
{
    public long Start { get; set; }
    public long End { get; set; }
    /// <summary>
    /// Bytes of this part already received; DlItem.Received sums these across parts.
    /// </summary>
    public long Done { get; set; }
}

public sealed class DlItem
{
    /// <summary>
    /// JsonIgnore keeps these runtime-only fields out of the saved record, so Cts, LastBytes, Speed
    /// and SpeedHistory start from their defaults on a deserialized item.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] internal CancellationTokenSource? Cts;
    [System.Text.Json.Serialization.JsonIgnore] internal long LastBytes;
    /// <summary>
    /// A new item gets 32 hex digits without dashes; a stored Id replaces it when the item is
    /// deserialized.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int PostId { get; set; }
    public string Url { get; set; } = "";
    public string File { get; set; } = "";
    public long Total { get; set; }
    public DlStatus Status { get; set; }
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Poster { get; set; } = "";
    public string Backdrop { get; set; } = "";
    public string Error { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public List<DlPart> Parts { get; set; } = new();

    /// <summary>سرعت کل بر حسب بایت بر ثانیه.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double Speed { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public List<double> SpeedHistory { get; } = new();

    public long Received => Parts.Count == 0 ? 0 : Parts.Sum(p => p.Done);
    /// <summary>
    /// A zero or unknown Total gives 0; otherwise the ratio is clamped to 0..1, so bytes beyond
    /// Total still read as 1.
    /// </summary>
    public double Progress => Total <= 0 ? 0 : Math.Clamp((double)Received / Total, 0, 1);
    /// <summary>
    /// With Total 1000, Received 400 and Speed 200 bytes per second this gives 3 seconds; a speed
    /// at or below 1, or an unknown total, gives zero.
    /// </summary>
    public TimeSpan Remaining => Speed > 1 && Total > 0 ? TimeSpan.FromSeconds((Total - Received) / Speed) : TimeSpan.Zero;
}
