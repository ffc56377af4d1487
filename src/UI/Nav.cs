/*
 * Static shortcuts that route UI actions through the MainWindow singleton and the login session.
 */
using System.Diagnostics;
using MelbeLix.Core;
using MelbeLix.Pages;

namespace MelbeLix.UI;

public static class Nav
{
    public static void Detail(int id) => MainWindow.Instance.Go(new DetailPage(id), false, -2);
    public static void Toast(string m) => MainWindow.Instance.Toast(m);

    /// <summary>اگر لاگین نباشد دیالوگ لاگین باز می‌شود؛ به‌ازای ورود موفق true برمی‌گرداند.</summary>
    public static async Task<bool> NeedLogin()
    {
        if (Session.Instance.LoggedIn) return true;
        await LoginDialog.Show(0);
        // Re-reading LoggedIn after the dialog makes a cancelled or failed login return false.
        return Session.Instance.LoggedIn;
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the OS default handler, and any failure is silently
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* ignored */ }
    }
}
