/*
 * Builds the user panel page, which takes one of two paths depending on login state. When logged
 * out, it shows only a prompt and a login button and stops there. When logged in, it fills a
 * header asynchronously from three account requests, then adds a fixed grid of navigation tiles
 * through a local helper. A background check may add one more tile later, posted back to the UI
 * thread.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

public sealed class PanelPage : PageBase
{
    public PanelPage()
    {
        // Returning early here means no account requests are made and no tiles are built for a
        // logged-out user.
        if (!Session.Instance.LoggedIn)
        {
            Body.Children.Add(Cards.PageTitle("پنل کاربری"));
            Body.Children.Add(U.Empty("user", "برای دیدن پنل کاربری وارد حساب شوید."));
            // The section switch happens only when the awaited login call reports true.
            var b = U.Btn("ورود به حساب", "user", async () => { if (await Nav.NeedLogin()) MainWindow.Instance.GoSection(0); });
            b.HorizontalAlignment = HorizontalAlignment.Center;
            Body.Children.Add(b);
            return;
        }

        Body.Children.Add(Cards.PageTitle("پنل کاربری"));
        var head = new StackPanel();
        Body.Children.Add(head);
        // The three requests are awaited one after another, not in parallel. The tuple they return
        // is passed to the second lambda, which builds the header into head.
        Load(async () =>
        {
            var account = await Api.Instance.Account();
            var info = await Api.Instance.UserInfo();
            var wallet = await Api.Instance.VipEnabled();
            return (account, info, wallet);
        }, ((JsonObject account, JsonObject info, bool wallet) r) =>
        {
            // The account object is fetched but discarded; only info and the VIP flag are used.
            var (_, info, wallet) = r;
            var s = Session.Instance;
            // A subscription counts as active if has_active_sub is true, or if is_expired is
            // present and false. For example, with no active flag and is_expired false, active is
            // true.
            var active = J.B(info["has_active_sub"]) || (info.ContainsKey("is_expired") && !J.B(info["is_expired"]));
            var days = J.I(info["sub_daysRemain"]);
            // An empty avatar string gives a plain 72×72 placeholder. When the VIP flag is false,
            // null is passed in place of both the tag row and the purchase button.
            head.Children.Add(U.Glass(U.Bar(U.Row(16, s.Avatar.Length > 0 ? U.Img(s.Avatar, 72, 72, 22, 144) : new Border { Width = 72, Height = 72, CornerRadius = new CornerRadius(22), Background = C.Soft2 },
                U.Col(4, U.T(s.DisplayName.Length > 0 ? s.DisplayName : "کاربر نوافیلم", 20, FontWeight.Black),
                    U.T(s.Email, 13, FontWeight.Normal, C.Muted2, false, 0, true),
                    wallet ? U.Row(8, active ? U.Tag("VIP · " + Fa.Digits(days) + " روز", C.Grad(0, 0, 1, 0, ("#F7C948", 0), ("#F59E0B", 1)), new SolidColorBrush(Color.Parse("#2A1A00"))) : U.Tag("بدون اشتراک ویژه"))
                        : null
                )),
                U.Row(10, wallet ? U.Btn("خرید / تمدید اشتراک", "crown", () => Nav.OpenUrl(AppConfig.SiteUrl + "/panel/plans"), true, true) : null,
                    U.Btn("خروج", "logout", () => { Session.Instance.Logout(); MainWindow.Instance.GoSection(MainWindow.PanelIndex); }, false, true)), 12),
                new Thickness(22), 22));
        }, head);

        var wp = new WrapPanel();
        // The helper closes over wp, so a call made after the constructor returns still appends to
        // this same panel.
        void Item(string icon, string label, string color, System.Action a)
        {
            var c = new Border { Width = 230, Height = 84, CornerRadius = new CornerRadius(18), Background = C.Soft, BorderBrush = C.Line,
                BorderThickness = new Thickness(1), Padding = new Thickness(16, 0), Margin = new Thickness(0, 0, 12, 12),
                Child = U.Row(14,
                    new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.Parse("#29" + color.TrimStart('#'))),
                        Child = new Panel { Children = { U.Icon(icon, 22, new SolidColorBrush(Color.Parse(color)), 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                    U.T(label, 15, FontWeight.Bold)) };
            wp.Children.Add(U.Click(c, a));
        }
        Item("bookmark", "لیست تماشا", "#8FB0FF", () => MainWindow.Instance.Go(new ListsPage(0), false));
        Item("list", "لیست\u200Cهای من", "#B39CFF", () => MainWindow.Instance.Go(new ListsPage(1), false));
        Item("eye", "دیده\u200Cشده\u200Cها", "#3DDC97", () => MainWindow.Instance.Go(new ListsPage(2), false));
        Item("bell", "اعلانات", "#FF7AA8", () => MainWindow.Instance.Go(new NotificationsPage(), false));
        Item("down", "دانلودها", "#4FD1E6", () => MainWindow.Instance.GoSection(MainWindow.DownloadsIndex));
        Item("ticket", "تیکت\u200Cهای پشتیبانی", "#4FD1E6", () => MainWindow.Instance.Go(new TicketsPage(), false));
        Item("film", "درخواست فیلم و سریال", "#FFBE5A", () => MainWindow.Instance.Go(new RequestsPage(), false));
        Item("chat", "دیدگاه\u200Cهای من", "#C9D3E3", () => MainWindow.Instance.Go(new MyCommentsPage(), false));
        Item("key", "ورود آسان", "#F5C518", () => MainWindow.Instance.Go(new EasyLoginPage(), false));
        Item("edit", "ویرایش پروفایل", "#9AA6BF", () => MainWindow.Instance.Go(new EditProfilePage(), false));
        Item("speed", "تنظیمات پخش آنلاین", "#4FD1E6", () => MainWindow.Instance.Go(new PlayerSettingsPage(), false));
        Item("gear", "تنظیمات اپ", "#9AA6BF", () => MainWindow.Instance.GoSection(MainWindow.SettingsIndex));
        Body.Children.Add(wp);

        // The wallet check runs off the UI thread. Item touches controls, so it is posted back to
        // the UI thread, and this tile always lands after the fixed tiles.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            if (await Api.Instance.WalletEnabled())
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Item("wallet", "کیف پول و تراکنش\u200Cها", "#34D399",
                    () => Nav.OpenUrl(AppConfig.SiteUrl + "/panel")));
        });
    }
}
