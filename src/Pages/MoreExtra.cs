/*
 * Builds three account pages on PageBase, each adding its controls to Body in the constructor. The
 * easy-login page asks the API for a login code and shows it with a one-second countdown. The
 * profile page checks name, email and password input locally before sending the edit request. The
 * comments page lists the user's comments taken from the dashboard response. The easy-login and
 * comments pages hand Load a fetch, a render callback and the container that receives the result.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;
using Control = Avalonia.Controls.Control;

namespace MelbeLix.Pages
{
    /// <summary>ورود آسان با کد.</summary>
    public sealed class EasyLoginPage : PageBase
    {
        /// <summary>
        /// Ticks for the code on screen. Build stops it before replacing it, and detaching the page
        /// stops it, so no older timer keeps running.
        /// </summary>
        private Avalonia.Threading.DispatcherTimer? _timer;

        public EasyLoginPage()
        {
            Body.Children.Add(Cards.PageTitle("ورود آسان") );
            Body.Children.Add(U.T("روی دستگاه دیگر «ورود آسان» را بزنید و این کد را وارد کنید؛ بدون نیاز به رمز وارد حساب شما می‌شود.", 14, FontWeight.Normal, C.Text2, wrap:true));

            var host = new StackPanel { Spacing = 14 };
            Body.Children.Add(host);
            // Kept local so the error retry and the new-code button can re-run it. Each run clears
            // host and requests a fresh code.
            void Build()
            {
                // Stopping first keeps the previous timer from updating a countdown that has
                // already been cleared away.
                _timer?.Stop();
                host.Children.Clear();
                Load(() => Api.Instance.EasyLoginCreate(), r =>
                {
                    var code = J.S(r["code"]);
                    if (code.Length == 0) { host.Children.Add(U.Error(PanelUi.Msg(r, "کد ساخته نشد."), Build)); return; }
                    // Falls back to 120 seconds when expires_in is missing, zero or negative.
                    int left = J.I(r["expires_in"]) > 0 ? J.I(r["expires_in"]) : 120;
                    var countdown = U.T("", 13, FontWeight.Normal, C.Muted2);
                    var codeTb = new TextBlock { Text = code, FontSize = 52, FontWeight = FontWeight.Black, LetterSpacing = 10, Foreground = C.White, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Center };
                    host.Children.Add(U.Glass(U.Col(12, codeTb, countdown, U.Row(10, U.Btn("کپی کد", "copy", () => { TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(code); UI.Nav.Toast("کد کپی شد."); }), U.Btn("کد جدید", "refresh", Build))),
                        new Thickness(28), 22));
                    // Takes the card just added (host.Children[^1]) as a Border wrapping the
                    // StackPanel made by U.Col, and centres each of its children.
                    foreach (var child in ((StackPanel)((Border)host.Children[^1]).Child).Children) child.HorizontalAlignment = HorizontalAlignment.Center;
                    _timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    // Each tick counts down one second and shows minutes:seconds. For example, 125
                    // gives 125/60 = 2 and 125%60 = 5, padded to "05", so 2:05. At zero it shows
                    // the expiry text and stops the timer.
                    _timer.Tick += (_, _) => { left--; countdown.Text = left <= 0 ? "کد منقضی شد؛ «کد جدید» بزنید." : "اعتبار: " + Fa.Digits(left / 60) + ":" + Fa.Digits((left % 60).ToString("00")); if (left <= 0) _timer.Stop(); };
                    _timer.Start();
                }, host);
            }
            Build();
            DetachedFromVisualTree += (_, _) => _timer?.Stop();
        }
    }

    /// <summary>ویرایش پروفایل — نام/ایمیل/رمز.</summary>
    public sealed class EditProfilePage : PageBase
    {
        public EditProfilePage()
        {
            var s = Session.Instance;
            Body.Children.Add(Cards.PageTitle("ویرایش پروفایل"));
            var name = U.Input("نام نمایشی", s.DisplayName);
            var email = U.Input("ایمیل", s.Email);
            var pass = U.Input("رمز عبور جدید (اختیاری)", "", password: true);
            var pass2 = U.Input("تکرار رمز جدید", "", password: true);
            var err = U.T("", 12.5, FontWeight.Normal, C.Bad, wrap: true);
            var form = U.Col(12, U.T("نام نمایشی", 12.5, FontWeight.Normal, C.Muted2), name,
                U.T("ایمیل", 12.5, FontWeight.Normal, C.Muted2), email,
                U.T("تغییر رمز", 12.5, FontWeight.Normal, C.Muted2), pass, pass2,
                err,
                U.Btn("ذخیره تغییرات", "ok", async () =>
                {
                    err.Text = "";
                    // This check runs first, so two empty fields pass and leave the password
                    // unchanged.
                    if ((pass.Text ?? "") != (pass2.Text ?? "")) { err.Text = "تکرار رمز یکسان نیست."; return; }
                    // An empty password is allowed. A non-empty one shorter than six characters,
                    // such as a five-letter one, is rejected.
                    if ((pass.Text ?? "").Length > 0 && (pass.Text ?? "").Length < 6) { err.Text = "رمز باید حداقل ۶ حرف باشد."; return; }
                    try
                    {
                        // When the session has no user id yet, UserInfo is awaited before the edit
                        // call.
                        if (Session.Instance.UserId == 0) await Api.Instance.UserInfo();
                        // Sends the current session email together with the new trimmed email. The
                        // password is sent untrimmed.
                        var r = await Api.Instance.EditProfile((name.Text ?? "").Trim(), Session.Instance.Email, (email.Text ?? "").Trim(), pass.Text ?? "");
                        UI.Nav.Toast(PanelUi.Msg(r, "ذخیره شد."));
                        // The account refresh is not awaited, so a failure there never reaches the
                        // catch below.
                        _ = Api.Instance.Account();
                    }
                    catch (Exception ex) { err.Text = ex.Message; }
                }, true, false)
            );
            form.MaxWidth = 520;
            form.HorizontalAlignment = HorizontalAlignment.Left;
            Body.Children.Add(U.Glass(form, new Thickness(24), 22));
        }
    }

    /// <summary>دیدگاه‌های من — از داشبورد.</summary>
    public sealed class MyCommentsPage : PageBase
    {
        public MyCommentsPage()
        {
            Body.Children.Add(Cards.PageTitle("دیدگاه‌های من"));
            var list = new StackPanel { Spacing = 10 };
            Body.Children.Add(list);
            Load(() => Api.Instance.Dashboard(), d =>
            {
                // Looks for the comments array at the top level, then under "data". A missing
                // array becomes an empty one, which leads to the empty-state message.
                var arr = (J.M(d)["comments"] as System.Text.Json.Nodes.JsonArray) ?? (J.M(J.M(d)["data"])["comments"] as System.Text.Json.Nodes.JsonArray) ?? new System.Text.Json.Nodes.JsonArray();
                var items = arr.Select(J.M).ToList();
                if (items.Count == 0) { list.Children.Add(U.Empty("chat", "هنوز دیدگاهی ننوشته‌اید.")); return; }
                foreach (var it in items)
                {
                    // Prefers post_id over comment_post_ID. A row gets a click action only when
                    // the id is positive.
                    int pid = J.I(it["post_id"]) > 0 ? J.I(it["post_id"]) : J.I(it["comment_post_ID"]);
                    var title = J.S(it["post_title"]).Length > 0 ? J.S(it["post_title"]) : J.S(it["title"]);
                    var txt = J.StripTags(J.S(it["comment_content"]).Length > 0 ? J.S(it["comment_content"]) : J.S(it["content"]));
                    // With a title, the title is the heading and the comment text is the subtitle.
                    // Without one, the text is the heading and the comment date is the subtitle.
                    list.Children.Add(PanelUi.Row("chat", "#C9D3E3", title.Length > 0 ? title : txt, title.Length > 0 ? txt : J.S(it["comment_date"]), null, pid > 0 ? () => UI.Nav.Detail(pid) : null));
                }
            }, list);
        }
    }
}
