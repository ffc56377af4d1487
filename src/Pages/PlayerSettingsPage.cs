/*
 * Builds a settings screen for online playback: default quality, subtitle mode and styling, speed,
 * and two playback toggles. Each control writes its value into Store.Instance under a string key
 * as soon as it changes. The constructor adds a title with a save button, then passes Load a step
 * that awaits PlayerPrefs.Pull before Draw fills the host panel. Draw rebuilds every section from
 * the current store values, and calls itself again when a change alters which controls are shown.
 * Preview renders a sample subtitle into one shared Border. Both save buttons await
 * PlayerPrefs.Push and pick their toast text by its boolean result.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;
using static MelbeLix.UI.U;
namespace MelbeLix.Pages;

public sealed class PlayerSettingsPage : PageBase
{
    /// <summary>
    /// Created once and reused across every redraw, so whatever Preview last drew stays in place
    /// while Draw moves it into the new section.
    /// </summary>
    private readonly Border _preview;

    public PlayerSettingsPage()
    {
        Body.Children.Add(Cards.PageTitle("تنظیمات پخش آنلاین", Btn("ذخیره تنظیمات", "ok", async () => { Nav.Toast(await MelbeLix.Core.PlayerPrefs.Push() ? "ذخیره شد؛ در سایت و اپ موبایل هم اعمال می‌شود." : "روی این دستگاه ذخیره شد."); }, true)));
        Body.Children.Add(T("این تنظیمات روی حساب شما ذخیره می‌شود و در پخش آنلاین اپ‌ها و سایت اعمال می‌شود.", 13, FontWeight.Normal, C.Muted2, true));
        _preview = new Border { Height = 150, CornerRadius = new CornerRadius(16), ClipToBounds = true };
        var host = new StackPanel { Spacing = 18 };
        Body.Children.Add(host);
        // The pull's own result is not checked; once it completes, the step returns true and Draw
        // builds the page.
        Load(async () => { await MelbeLix.Core.PlayerPrefs.Pull(); return true; }, _ => Draw(host), host);
    }

    void Draw(StackPanel host)
    {
        var s = Store.Instance;
        host.Children.Clear();
        // An Avalonia control can have only one parent, so the preview is detached from the
        // previous section before it is added again.
        if (_preview.Parent is Panel old) old.Children.Remove(_preview);

        var qualities = new[] { "auto", "1080", "720", "480" };
        // The store keeps the quality string, not the index. An unknown stored value gives IndexOf
        // -1, and Math.Max turns that into 0, selecting the first segment.
        host.Children.Add(SettSection("layers", "کیفیت پیش‌فرض", Seg(new[] { "خودکار", "1080p", "720p", "480p" }, Math.Max(0, System.Array.IndexOf(qualities, s.Get("pref_quality", "auto"))), k => s.Set("pref_quality", qualities[k])), T("اگر کیفیت انتخابی برای یک عنوان نبود، کیفیت اصلی پخش می‌شود.", 12, FontWeight.Normal, C.Muted)));

        // Stored sub_mode is 1, 2 or 3 for the first three segments; any other value, including 0,
        // selects the last segment.
        int subSeg = s.GetInt("sub_mode", 1) switch { 1 => 0, 2 => 1, 3 => 2, _ => 3 };
        bool dual = s.GetInt("sub_mode", 1) == 3;
        Preview();
        // Stores the segment index itself as the int value and refreshes only the preview.
        Control Choice(string key, string[] labels, int def, bool redraw = false) =>
            Seg(labels, s.GetInt(key, def), k => { s.Set(key, k); Preview(); if (redraw) Draw(host); });
        Panel Range(string label, string key, int min, int max, int def, string suffix = "")
        {
            var val = T(Fa.Digits(s.GetInt(key, def)) + suffix, 12.5, FontWeight.Bold);
            var sl = new Slider { Minimum = min, Maximum = max, Value = s.GetInt(key, def), FlowDirection = FlowDirection.LeftToRight, IsSnapToTickEnabled = true, TickFrequency = 1, Width = 520, HorizontalAlignment = HorizontalAlignment.Left };
            // Tick snapping keeps the value whole, so the int cast loses nothing. The label and
            // preview update live without rebuilding the page.
            sl.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) { s.Set(key, (int)sl.Value); val.Text = Fa.Digits((int)sl.Value) + suffix; Preview(); } };
            return Col(0, Row(10, T(label, 12.5, FontWeight.Normal, C.Muted2), val), sl);
        }
        Panel Swatches(string key, int def)
        {
            var row = Row(10);
            for (int k = 0; k < SubColors.Length; k++)
            {
                // The closure captures this per-pass copy, not the loop variable that every pass
                // shares.
                int c = k;
                bool on = s.GetInt(key, def) == c;
                // The selected swatch gets a 3px accent border. Clicking one redraws the page so
                // the highlight moves.
                row.Children.Add(Click(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Avalonia.Media.Color.Parse(SubColors[c])), BorderBrush = on ? C.Accent : C.Line2, BorderThickness = new Thickness(on ? 3 : 1) }, () => { s.Set(key, c); Draw(host); }));
            }
            return row;
        }

        // Changing the mode redraws the page because the dual-only rows depend on it. Null entries
        // for those rows are skipped by SettSection.
        host.Children.Add(SettSection("cc", "زیرنویس",
            Seg(new[] { "فارسی", "انگلیسی", "هر دو", "خاموش" }, subSeg, k => { s.Set("sub_mode", k switch { 0 => 1, 1 => 2, 2 => 3, _ => 0 }); Draw(host); }),
            dual ? HintTxt("چیدمان دو زبانه") : null,
            dual ? Choice("sub_dual", new[] { "انگلیسی بالا", "فارسی بالا", "هر دو پایین" }, 0) : null,
            _preview,
            Range("اندازه:", "sub_size", 14, 60, 30),
            Range("فاصله از پایین:", "sub_pos", 0, 60, 9, "٪"),
            HintTxt(dual ? "رنگ زیرنویس اصلی" : "رنگ"), Swatches("sub_color", 0),
            dual ? HintTxt("رنگ زیرنویس دوم") : null, dual ? Swatches("sub_color2", 1) : null,
            HintTxt("پس‌زمینه"),
            Choice("sub_bg2", new[] { "بدون", "سایه", "کادر تیره" }, 1)));

        var speeds = new[] { "0.75", "1", "1.25", "1.5", "2" }; int speedSeg = Math.Max(0, System.Array.IndexOf(speeds, s.Get("pref_speed", "1")));
        // Writes the new bool on every change; nothing else on the page refreshes.
        ToggleSwitch PrefToggle(string key, bool def) { var sw = new ToggleSwitch { IsChecked = s.GetBool(key, def), OnContent = "", OffContent = "" }; sw.IsCheckedChanged += (_, _) => s.Set(key, sw.IsChecked == true); return sw; }
        host.Children.Add(SettSection("play", "پخش",
            HintTxt("سرعت پیش‌فرض"),
            Seg(new[] { "۰٫۷۵×", "عادی", "۱٫۲۵×", "۱٫۵×", "۲×" }, speedSeg, k => s.Set("pref_speed", speeds[k])),
            Bar(T("پخش خودکار قسمت بعد", 14), PrefToggle("autoplay_next", true), 12),
            Bar(T("ادامه از جایی که ماندی", 14), PrefToggle("resume", true), 12)));

        // Second save button at the bottom, with the same behaviour as the one in the title.
        var save = Btn("ذخیره تنظیمات", "ok", async () => { Nav.Toast(await MelbeLix.Core.PlayerPrefs.Push() ? "ذخیره شد؛ در سایت و اپ موبایل هم اعمال می‌شود." : "روی این دستگاه ذخیره شد."); }, true);
        save.HorizontalAlignment = HorizontalAlignment.Left;
        host.Children.Add(save);
    }

    /// <summary>
    /// Indexed by the stored sub_color and sub_color2 values; Preview clamps the index into this
    /// range.
    /// </summary>
    static readonly string[] SubColors = { "#FFFFFF", "#FFE135", "#7EE2FF", "#8CF5A0", "#FFB4D2" };
    void Preview()
    {
        var s = Store.Instance;
        // bg follows the background segment order: 1 adds a drop shadow to each line and 2 wraps
        // each panel in a dark box.
        int mode = s.GetInt("sub_mode", 1), bg = s.GetInt("sub_bg2", 1);
        TextBlock Line(string t, int color, double size, bool fa) => new TextBlock
        {
            Text = t, FontSize = size, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(SubColors[Math.Clamp(color, 0, SubColors.Length - 1)])),
            FlowDirection = fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Center,
            Effect = bg == 1 ? new Avalonia.Media.DropShadowEffect { BlurRadius = 5, OffsetX = 0, OffsetY = 1.5, Color = Avalonia.Media.Colors.Black, Opacity = 1 } : null
        };
        Control Boxed(StackPanel p)
        {
            // Unchanged unless box mode is on and the panel has lines. The panel's margin moves to
            // the Border so the box lands where the panel would.
            if (bg != 2 || p.Children.Count == 0) return p;
            var m = p.Margin; p.Margin = new Thickness(0);
            return new Border { Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#B3000000")), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 2), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = p.VerticalAlignment, Margin = m, Child = p };
        }
        // Scales the stored size for the small preview. The default 30 gives 18, 60 gives 36, and
        // 14 gives 8.4, which clamps up to 10.
        double fs = Math.Clamp(s.GetInt("sub_size", 30) * 0.6, 10, 36);
        // The bottom margin grows with sub_pos; the default 9 gives 8 + 10.8 = 18.8.
        var bottom = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 10, 8 + s.GetInt("sub_pos", 9) * 1.2) };
        var top = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 12, 10, 0) };
        int dual = s.GetInt("sub_dual", 0);
        if (mode == 1) bottom.Children.Add(Line("کجا داری میری؟", s.GetInt("sub_color", 0), fs, true));
        else if (mode == 2) bottom.Children.Add(Line("Where are you going?", s.GetInt("sub_color", 0), fs, false));
        else if (mode == 3)
        {
            int c1 = s.GetInt("sub_color", 0), c2 = s.GetInt("sub_color2", 1);
            // In dual mode the primary line uses sub_color at full size, and the other uses
            // sub_color2 at 0.82 of it (18 → 14.76). Layout 2 stacks both at the bottom, layout 1
            // puts Persian on top, and any other value puts English on top.
            if (dual == 2) { bottom.Children.Add(Line("Where are you going?", c2, fs * 0.82, false)); bottom.Children.Add(Line("کجا داری میری؟", c1, fs, true)); }
            else if (dual == 1) { top.Children.Add(Line("کجا داری میری؟", c2, fs * 0.82, true)); bottom.Children.Add(Line("Where are you going?", c1, fs, false)); }
            else { top.Children.Add(Line("Where are you going?", c2, fs * 0.82, false)); bottom.Children.Add(Line("کجا داری میری؟", c1, fs, true)); }
        }
        _preview.Background = C.Grad(0, 0, 1, 1, ("#26324D", 0), ("#0E1424", 1));
        // Both panels overlay the same area, one aligned to the top and one to the bottom.
        _preview.Child = new Panel { Children = { Boxed(top), Boxed(bottom) } };
    }

    internal static Control SettSection(string icon, string title, params Control[] kids)
    {
        // A header row with icon and title comes first, followed by each non-null child in order.
        var col = Col(12, Row(10, Icon(icon, 18, C.AccentText, 2), T(title, 16, FontWeight.Black)));
        foreach (var kid in kids)
            if (kid != null) col.Children.Add(kid);
        return Glass(col, new Thickness(20), 20);
    }

    internal static Control HintTxt(string t) => T(t, 12.5, FontWeight.Normal, C.Muted2);
}
