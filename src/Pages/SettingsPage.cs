/*
 * Builds the settings screen from three card groups (download, playback, account) and lays them
 * out in a grid that switches between two columns and one depending on its width. Draw clears the
 * body and rebuilds everything from current state: Store values, the download folder, the session
 * and the start-with-Windows flag. Segmented choices and logout/login/folder changes call Draw
 * again so the shown state matches what was saved. Toggles save immediately without redrawing. The
 * grid, right column and last layout mode are fields shared between Draw and ApplyCols.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using static MelbeLix.UI.U;
using static MelbeLix.UI.C;
using MelbeLix.Core;

namespace MelbeLix.Pages;

public sealed class SettingsPage : UI.PageBase
{
    public SettingsPage() => Draw();

    private void Draw()
    {
        // Each redraw starts from an empty body, so the old grid and its SizeChanged handler are
        // dropped along with it.
        Body.Children.Clear();
        Body.Children.Add(UI.Cards.PageTitle("تنظیمات", UI.U.Btn("بررسی بروزرسانی · نسخه " + Fa.Digits(AppConfig.Version), "refresh", () => _ = Updater.Check(true), false)));

        var left = Col(8,
            H2("دانلود"),
            Row("folder", "پوشه‌ی دانلود", Downloads.Instance.Folder, Btn("تغییر", "edit", async () =>
            {
                // The folder picker needs the window's storage provider, which is only reachable
                // once the page is attached to a TopLevel.
                var top = TopLevel.GetTopLevel(this);
                if (top == null) return;
                var f = await top.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = "پوشه‌ی دانلود", AllowMultiple = false });
                // Cancelling yields no folder and an item without a local path yields null; both
                // leave the current folder unchanged.
                var p = f.FirstOrDefault()?.TryGetLocalPath();
                if (!string.IsNullOrEmpty(p)) { Downloads.Instance.Folder = p; Draw(); }
            }, false)),
            Row("speed", "اتصال هم‌زمان برای هر فایل", "بیشتر = سریع‌تر، مثل IDM", Seg("dl_connections", new[] { "۴", "۸", "۱۶" }, new[] { 4, 8, 16 }, 8)),
            Row("down", "دانلود هم‌زمان چند فایل", "", Seg("dl_parallel", new[] { "۱", "۲", "۳" }, new[] { 1, 2, 3 }, 2)),
            Idm.Available ? Row("link", "دانلود با IDM", "دکمه‌های دانلود لینک را به IDM می‌فرستند", Tog("use_idm", false)) : null);

        var playback = Col(8,
            H2("پخش"),
            Row("cc", "زیرنویس پیش‌فرض", "", Seg("sub_mode", new[] { "فارسی", "انگلیسی", "هر دو", "خاموش" }, new[] { 1, 2, 3, 0 }, 1)),
            Row("vol", "تقویت صدا", "صدای فیلم‌های کم‌صدا را بلندتر می‌کند", Seg("volume_boost", new[] { "۱۰۰٪", "۱۵۰٪", "۲۰۰٪" }, new[] { 100, 150, 200 }, 100)),
            Row("play", "پخش خودکار قسمت بعد", "", Tog("autoplay_next", true)),
            Row("eye", "ادامه از جایی که ماندی", "همگام با سایت و اپ موبایل", Tog("resume", true)),
            Row("bell", "با بستن پنجره در پس‌زمینه بماند", "اعلان‌ها (جواب تیکت، قسمت جدید سریال‌ها) در ویندوز می‌آیند", Tog("tray_keep", true)),
            Row("refresh", "اجرا با روشن شدن ویندوز", "بی‌صدا در سینی ویندوز تا اعلان‌ها برسند", BgToggle()));

        var sess = Session.Instance;
        var account = Col(8,
            H2("حساب"),
            sess.LoggedIn
                ? Row("user", sess.DisplayName.Length > 0 ? sess.DisplayName : "حساب کاربری", sess.Email, UI.U.Btn("خروج از حساب", "logout", () => { sess.Logout(); Draw(); }, false))
                : Row("user", "وارد حساب نشده‌اید", "برای پخش، دانلود و لیست‌ها", UI.U.Btn("ورود", "chevl", async () => { await LoginDialog.Show(); Draw(); }, true)),
            Row("globe", "سایت اصل موویز", AppConfig.SiteUrl, UI.U.Btn("باز کردن", "globe", () => UI.Nav.OpenUrl(AppConfig.SiteUrl), false)));

        grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        var leftCol = Col(24, left, account);
        right = Col(24, playback);
        right.Margin = new Avalonia.Thickness(22, 0, 0, 0);
        Grid.SetColumn(right, 1);
        grid.Children.Add(leftCol);
        grid.Children.Add(right);
        // The new grid starts in two-column form, so the cached mode is reset; otherwise a cached
        // value of true would make ApplyCols return early and leave this grid in two columns at a
        // narrow width.
        oneColumn = null;
        grid.SizeChanged += (_, e) => ApplyCols(e.NewSize.Width);
        Body.Children.Add(grid);
    }

    /// <summary>
    /// Builds one settings card: icon tile, title with optional description, and an optional
    /// control in the last column. A null ctrl leaves that column empty.
    /// </summary>
    internal static Control Row(string icon, string title, string desc, Control? ctrl)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        g.Children.Add(new Border
        {
            Width = 40, Height = 40, CornerRadius = new Avalonia.CornerRadius(12), Background = Soft2, VerticalAlignment = VerticalAlignment.Center,
            Child = new Panel { Children = { UI.U.Icon(icon, 18, Muted2, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        var txt = Col(2,
            T(title, 14.5, FontWeight.Bold),
            desc.Length > 0 ? T(desc, 12, color: Muted, ltr: desc.Contains('\\') || desc.Contains('/')) : null);
        txt.Margin = new Avalonia.Thickness(14, 0, 12, 0);
        txt.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(txt, 1);
        g.Children.Add(txt);
        if (ctrl != null) { ctrl.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(ctrl, 2); g.Children.Add(ctrl); }
        return new Border { Padding = new Avalonia.Thickness(16, 14), CornerRadius = new Avalonia.CornerRadius(16), Background = Soft, BorderBrush = Line, BorderThickness = new Avalonia.Thickness(1), Child = g };
    }

    /// <summary>
    /// Maps the stored int to a segment index. A value not in the list gives IndexOf -1, clamped to
    /// 0, so a stored 12 for values {4, 8, 16} shows the first segment. Picking index 2 stores 16
    /// and redraws.
    /// </summary>
    internal Control Seg(string key, string[] labels, int[] values, int def)
    {
        var s = Store.Instance;
        return UI.U.Seg(labels, Math.Max(0, Array.IndexOf(values, s.GetInt(key, def))),
            k => { s.Set(key, values[k]); Draw(); }, 32);
    }

    internal Control Tog(string key, bool def)
    {
        var s = Store.Instance;
        var t = new ToggleSwitch { IsChecked = s.GetBool(key, def), OnContent = "", OffContent = "" };
        // Writes through to Store on every change. The page is not redrawn, since nothing else
        // depends on these keys.
        t.IsCheckedChanged += (_, _) => s.Set(key, t.IsChecked == true);
        return t;
    }

    /// <summary>
    /// Reads and writes the start-with-Windows setting through Core.Background rather than Store.
    /// </summary>
    internal static Control BgToggle()
    {
        var t = new ToggleSwitch { IsChecked = Core.Background.StartWithWindows, OnContent = "", OffContent = "" };
        t.IsCheckedChanged += (_, _) => Core.Background.StartWithWindows = t.IsChecked == true;
        return t;
    }

    /// <summary>one column below 1150px, two above</summary>
    internal void ApplyCols(double w)
    {
        var one = w < 1150;
        // The layout is changed only when the mode flips, not on every resize.
        if (oneColumn == one) return;
        oneColumn = one;
        // At width 1000 the right column moves to column 0, row 1, with a 24px top gap. At 1150 or
        // more it returns to column 1 with a 22px side gap.
        grid.ColumnDefinitions = new ColumnDefinitions(one ? "*" : "*,*");
        Grid.SetColumn(right, one ? 0 : 1);
        Grid.SetRow(right, one ? 1 : 0);
        grid.RowDefinitions = new RowDefinitions(one ? "Auto,Auto" : "Auto");
        right.Margin = one ? new Avalonia.Thickness(0, 24, 0, 0) : new Avalonia.Thickness(22, 0, 0, 0);
    }

    /// <summary>
    /// Null means no layout has been applied to the current grid yet.
    /// </summary>
    private bool? oneColumn;
    private Grid grid = null!;
    private StackPanel right = null!;
}
