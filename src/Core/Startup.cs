/*
 * Runs the launch-time background work in order. It applies a stored site address, refreshes
 * account data when a session exists, then warms the player, checks for updates and preloads the
 * top-250 list at staggered delays. Any exception raised directly in Run is logged instead of
 * thrown.
 */
using MelbeLix.Pages;
using Avalonia.Threading;

namespace MelbeLix.Core;

public static class Startup
{
    public static async Task Run()
    {
        try
        {
            var siteUrl = Store.Instance.Get("site_url", "");
            if (siteUrl.StartsWith("https://")) AppConfig.SiteUrl = siteUrl;
            // remote /url.txt switch takes effect next launch
            _ = Task.Run(async () => { try { var u = (await Api.Http.GetStringAsync(AppConfig.UrlTxt)).Trim().TrimEnd('/');
                // Trailing whitespace and slashes are removed first, and a value containing a
                // space is never stored.
                if (u.StartsWith("https://") && !u.Contains(' ')) Store.Instance.Set("site_url", u); } catch { } });
            if (Session.Instance.LoggedIn)
            {
                // account first: the welcome flag may sit on an incomplete profile
                _ = Task.Run(async () => { try { var acc = await Api.Instance.Account();
                    // The dialog is posted to the Avalonia UI thread because this code runs on a
                    // thread-pool thread.
                    if (Api.Instance.NeedsComplete) Dispatcher.UIThread.Post(() => LoginDialog.CompleteProfile(acc)); } catch { } });
                _ = Api.Instance.UserInfo();
                _ = Api.Instance.RefreshUnread();
                PlayerPrefs.Pull();
            }
            // Each delay pushes the next task later, so the update check starts about 2.5 seconds
            // after launch and the top-250 warm-up about 4 seconds after that.
            await Task.Delay(1500);
            PlayerView.Warm();
            await Task.Delay(1000);
            await Updater.Check(false);
            await Task.Delay(4000);
            _ = Task.Run(() => Api.Instance.WarmTop250());
        }
        catch (Exception e) { Log.Write("startup: " + e); }
    }
}
