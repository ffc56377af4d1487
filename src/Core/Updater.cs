/*
 * Reads the current platform's update entry ("mac" on macOS, "windows" otherwise) from the remote
 * config and, when it is active and names a newer version than AppConfig.Version, shows a dialog
 * on the UI thread. The dialog's update button streams the file to a temporary .part file with
 * progress, renames it by the detected extension, extracts installers from zip archives and then
 * launches or opens the result. On Windows the app exits right after starting the installer; a
 * forced update replaces the later button with an exit button.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MelbeLix.UI;

namespace MelbeLix.Core;

public static class Updater
{
    /// <summary>
    /// Compares numeric components only: "1.2.10" vs "1.2.9" is true, "1.2" vs "1.2.0" is false,
    /// and "v1.3-beta" reads as 1,3; missing parts count as 0 and components past the fourth are
    /// ignored.
    /// </summary>
    public static bool Newer(string a, string b)
    {
        static int[] P(string v) => System.Text.RegularExpressions.Regex.Split(v.Trim(), @"[^0-9]+")
            .Where(x => x.Length > 0).Select(int.Parse).ToArray();
        var x = P(a); var y = P(b);
        for (int i = 0; i < 4; i++)
        {
            int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            if (p != q) return p > q;
        }
        return false;
    }

    public static async Task Check(bool manual)
    {
        JsonObject cfg;
        // A failed config fetch is reported only when the user asked for the check.
        try { cfg = await Api.Instance.Config(true); } catch { if (manual) Nav.Toast("ارتباط با سایت برقرار نشد."); return; }
        var upd = J.M(cfg["app_updates"]);
        var u = J.M(upd[OperatingSystem.IsMacOS() ? "mac" : "windows"]);
        var version = J.S(u["version"]).Trim();
        var link = J.S(u["link"]).Trim();
        bool active = J.B(u["active"]);
        // Without an active entry, a version, a link and a newer number, no dialog appears; a
        // manual check then reports the current version.
        if (!active || version.Length == 0 || link.Length == 0 || !Newer(version, AppConfig.Version))
        {
            if (manual) Nav.Toast("اپ به‌روز است (نسخه " + Fa.Digits(AppConfig.Version) + ").");
            return;
        }
        bool force = J.B(u["force_update"]);
        var msg = J.S(u["message"]).Replace("**", "").Trim();
        // The dialog is built on the UI thread because the awaits above may resume elsewhere.
        await Dispatcher.UIThread.InvokeAsync(() => ShowDialog(version, link, msg, force));
    }

    static void ShowDialog(string version, string link, string message, bool force)
    {
        var status = U.T("", 12.5, color: C.Muted);
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, IsVisible = false, Foreground = C.Accent, Background = C.Soft2 };
        // Set when a download starts and cleared only on failure, so after a successful download
        // further clicks do nothing.
        bool busy = false;
        var btnDl = U.Btn("بروزرسانی", "down", async () =>
        {
            if (busy) return; busy = true;
            bar.IsVisible = true; status.Text = "در حال دانلود…";
            try
            {
                var tmp = Path.Combine(Path.GetTempPath(), "MelbeLix-Setup-" + version + ".part");
                string? ext;
                using (var res = await Api.Http.GetAsync(link, HttpCompletionOption.ResponseHeadersRead))
                {
                    res.EnsureSuccessStatusCode();
                    // The response's request URI gives the final address after redirects, so its
                    // extension is tried before the original link's.
                    ext = FileExt(res.RequestMessage?.RequestUri) ?? FileExt(new Uri(link));
                    // Without a Content-Length, total stays 0 and no progress is shown.
                    long total = res.Content.Headers.ContentLength ?? 0;
                    await using var src = await res.Content.ReadAsStreamAsync();
                    await using var fs = File.Create(tmp);
                    var buf = new byte[1 << 16]; long got = 0; int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await fs.WriteAsync(buf.AsMemory(0, n)); got += n;
                        // Each chunk posts its own fraction to the UI thread; e.g. 32 MB of 64 MB
                        // shows 50.
                        if (total > 0) { var p = (double)got / total; Dispatcher.UIThread.Post(() => { bar.Value = p; status.Text = "در حال دانلود… " + Fa.Digits((int)(p * 100)) + "٪"; }); }
                    }
                }
                // If neither address names a known type, the platform default dmg or exe is
                // assumed.
                if (ext == null) ext = OperatingSystem.IsMacOS() ? "dmg" : "exe";
                var file = Path.Combine(Path.GetTempPath(), "MelbeLix-Setup-" + version + "." + ext);
                // File.Move does not overwrite, so an earlier download of the same name is removed
                // first.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                if (ext == "zip")
                {
                    // Extract the installer from the archive
                    status.Text = "در حال باز کردن فایل…";
                    var dir = Path.Combine(Path.GetTempPath(), "MelbeLix-Setup-" + version);
                    // Clearing the folder keeps files from an older extraction out of the search
                    // below.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    if (OperatingSystem.IsMacOS())
                    {
                        // macOS extracts with ditto -x -k; other systems use ZipFile.
                        var pi = new ProcessStartInfo("/usr/bin/ditto") { UseShellExecute = false };
                        pi.ArgumentList.Add("-x"); pi.ArgumentList.Add("-k"); pi.ArgumentList.Add(file); pi.ArgumentList.Add(dir);
                        using var proc = Process.Start(pi); proc?.WaitForExit();
                    }
                    else ZipFile.ExtractToDirectory(file, dir);
                    string? pick = null;
                    // The first pattern with any match in any subfolder wins: dmg before pkg, exe
                    // before msi.
                    foreach (var pat in OperatingSystem.IsMacOS() ? new[] { "*.dmg", "*.pkg" } : new[] { "*.exe", "*.msi" })
                    { pick = Directory.EnumerateFiles(dir, pat, SearchOption.AllDirectories).FirstOrDefault(); if (pick != null) break; }
                    if (pick == null && OperatingSystem.IsMacOS()) pick = Directory.EnumerateDirectories(dir, "*.app", SearchOption.AllDirectories).FirstOrDefault();
                    // With nothing found, the extraction folder itself is opened.
                    file = pick ?? dir;
                }
                if (OperatingSystem.IsWindows())
                {
                    // The installer is shell-executed and the app exits at once.
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                    Environment.Exit(0);
                }
                else if (file.EndsWith(".app"))
                {
                    // .app extracted from the archive: reveal it so the user can drag it into Applications
                    Process.Start("open", new[] { "-R", file });
                    status.Text = "برنامه‌ی جدید را به پوشه‌ی Applications بکشید و جایگزین کنید.";
                }
                else
                {
                    // Any other result, such as a dmg, pkg or folder, is handed to the system open
                    // command.
                    Process.Start("open", new[] { file });
                }
            }
            catch { status.Text = "دانلود انجام نشد؛ دوباره تلاش کنید یا با مرورگر دانلود کنید."; busy = false; }
        }, true);

        // For a forced update the only alternative to updating is quitting the app.
        var actions = U.Row(10, force ? U.Btn("خروج", onClick: () => Environment.Exit(0)) : U.Btn("بعداً", onClick: () => MainWindow.Instance.CloseDialog()),
            U.Btn("دانلود با مرورگر", "globe", () => Nav.OpenUrl(link)), btnDl);
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        var panel = U.Col(14,
            U.Row(12, new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = C.AccentGrad,
                Child = new Panel { Children = { U.Icon("refresh", 22, C.White, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                U.T("نسخه‌ی جدید " + Fa.Digits(version), 19, FontWeight.Black)),
            message.Length > 0 ? U.T(message, 13.5, color: C.Text2, wrap: true) : null,
            force ? U.T("برای ادامه‌ی استفاده از اپ، نصب این نسخه لازم است.", 12.5, FontWeight.Bold, C.Warn) : null,
            bar, status, actions);
        // Shown as a dialog 480 wide.
        MainWindow.Instance.ShowDialog(panel, 480);
    }

    /// <summary>Which launchable file type the link points to (exe/msi/dmg/pkg/zip), or null.</summary>
    internal static string? FileExt(Uri? u)
    {
        // Matches the lowercased path without the query string: ".../Setup.EXE?x=1" gives "exe";
        // null when no listed type ends the path.
        if (u == null) return null;
        var p = u.AbsolutePath.ToLowerInvariant();
        return new[] { "exe", "msi", "dmg", "pkg", "zip" }.FirstOrDefault(e => p.EndsWith("." + e));
    }
}
