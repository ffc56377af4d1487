/*
 * Runs the sign-in and sign-up dialog and the follow-up form that forces a new account to finish
 * its profile. Show keeps its mode, busy and otpSent state in local variables that the nested Run
 * and Build closures share: Build rebuilds the panel for the current mode, and Run validates the
 * fields and calls the matching Api method. Each successful sign-in path ends in AfterSignIn.
 * AfterSignIn closes the dialog, reloads the account and opens CompleteProfile while the server
 * reports it incomplete. It then refreshes unread counts and pulls player preferences.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MelbeLix.UI;
using MelbeLix.Core;

namespace MelbeLix.Pages
{
    /// <summary>ورود/عضویت: نام کاربری/ایمیل + رمز، پیامک، ورود آسان، یا عضویت رایگان.</summary>
    public static class LoginDialog
    {
        /// <summary>
        /// Builds the text boxes once and reuses them on every rebuild, so typed text survives
        /// switching tabs. The returned task ends when the dialog host returns from ShowDialog.
        /// </summary>
        public static async Task Show(int startMode = 0)
        {
            // Both Run and Build read this value, and the tab strip writes it, so it must stay
            // within 0 to 3.
            int mode = startMode; // 0 ورود 1 پیامک 2 ورود آسان 3 عضویت

            var host = new StackPanel { Spacing = 14 };
            TextBox user = U.Input("نام کاربری، ایمیل یا موبایل", "", false);
            TextBox pass = U.Input("رمز عبور", "", true);
            TextBox phone = U.Input("شماره موبایل (مثل ۰۹۱۲۱۲۳۴۵۶۷)", "", false);
            TextBox otp = U.Input("کد پیامک‌شده", "", false);
            TextBox code = U.Input("کد ورود آسان", "", false);
            TextBox rUser = U.Input("نام کاربری (انگلیسی)", "", false), rMail = U.Input("ایمیل", "", false);
            TextBox rPass = U.Input("رمز عبور (حداقل ۶ حرف)", "", true);
            TextBox rName = U.Input("نام نمایشی (مثل علی رضایی)", "", false);
            TextBox rPhone = U.Input("شماره موبایل (مثل ۰۹۱۲۱۲۳۴۵۶۷)", "", false);
            TextBlock err = U.T("", 12.5, FontWeight.Normal, C.Bad, true);
            // busy guards Run against re-entry. otpSent decides whether the SMS tab shows the code
            // box and which label the submit button gets.
            bool busy = false, otpSent = false;

            // Validation failures are thrown as ApiException, so the catch below shows them in err
            // just like server errors. The finally block clears busy on every path, including the
            // early returns.
            async void Run()
            {
                // The Enter key and the submit button can both call Run, so a second call made
                // while a request is pending is dropped.
                if (busy) return;
                busy = true; err.Text = "";
                try
                {
                    switch (mode)
                    {
                        case 0:
                            if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrEmpty(pass.Text)) throw new ApiException("نام کاربری و رمز را وارد کنید.");
                            await Api.Instance.Login(Fa.En(user.Text.Trim()), pass.Text); await AfterSignIn(); return;
                        case 1:
                            string ph = Fa.En((phone.Text ?? "").Trim());
                            // The check is on the length after Fa.En and trimming, so input
                            // shorter than 10 characters never reaches OtpSend.
                            if (ph.Length < 10) throw new ApiException("شماره موبایل را درست وارد کنید.");
                            // Once the code is sent, only the flag flips and the form is rebuilt
                            // so the code box appears. busy is cleared before Build, and otp.Focus
                            // comes after it, because the box only joins the tree inside Build.
                            // The return skips AfterSignIn(), so the user stays in the dialog.
                            if (!otpSent) { await Api.Instance.OtpSend(ph); otpSent = true; busy = false; Build(); Nav.Toast("کد به شماره‌ی شما پیامک شد."); otp.Focus(); return; }
                            if (string.IsNullOrWhiteSpace(otp.Text)) throw new ApiException("کد پیامک‌شده را وارد کنید.");
                            await Api.Instance.OtpVerify(ph, Fa.En(otp.Text.Trim())); await AfterSignIn(); return;
                        case 2:
                            if (string.IsNullOrWhiteSpace(code.Text)) throw new ApiException("کد ورود آسان را وارد کنید.");
                            await Api.Instance.EasyLoginClaim(Fa.En(code.Text.Trim())); await AfterSignIn(); return;
                        case 3:
                            // Every registration field is checked before any request is sent. For
                            // example, a 5-character password or a blank display name stops the
                            // submit here.
                            if (string.IsNullOrWhiteSpace(rName.Text) || string.IsNullOrWhiteSpace(rUser.Text) || string.IsNullOrWhiteSpace(rMail.Text) || (rPass.Text ?? "").Length < 6 || Fa.En(rPhone.Text ?? "").Trim().Length < 10) throw new ApiException("نام نمایشی، نام کاربری، ایمیل، شماره موبایل و رمز (حداقل ۶ حرف) را کامل وارد کنید.");
                            await Api.Instance.Register(rUser.Text.Trim(), rMail.Text.Trim(), rPass.Text);
                            // Registration has already succeeded at this point, so a profile
                            // failure is only shown as a toast. AfterSignIn() still runs, and it reopens
                            // CompleteProfile if the server still reports the account as
                            // incomplete.
                            try { await Api.Instance.CompleteProfile("", "", "", rName.Text.Trim(), Fa.En(rPhone.Text.Trim())); } catch (Exception ex) { Nav.Toast(ex.Message); }
                            await AfterSignIn(); return;
                    }
                }
                catch (Exception e) { err.Text = e.Message; }
                finally { busy = false; }
            }

            // The handlers are attached once, outside Build. Because Build re-adds these same
            // boxes, rebuilding does not stack up duplicate Enter handlers.
            foreach (var box in new[] { user, pass, phone, otp, code, rName, rUser, rMail, rPhone, rPass }) box.KeyDown += (s, e) => { if (e.Key == Key.Enter) Run(); };

            // Clears the panel and re-adds the header, the tab strip, the boxes for the current
            // mode, the error line and the submit button, in that order. Any state change that
            // affects the layout calls this method again.
            void Build()
            {
                host.Children.Clear();
                host.Children.Add(U.Bar(
                    U.Row(12, new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = C.AccentGrad, Child = new Panel { Children = { U.Icon("user", 22, C.White, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                        U.Col(2, U.T(mode == 3 ? "عضویت رایگان" : "ورود به اصل موویز", 19, FontWeight.Black), U.T("تماشا و دانلود رایگان است؛ فقط وارد حساب شوید.", 12.5, FontWeight.Normal, C.Muted))),
                    U.IconBtn("x", () => MainWindow.Instance.CloseDialog(), "بستن", 36, 15), 12));
                // Switching tabs clears the error but keeps otpSent, so returning to the SMS tab
                // still shows the code box for the number already entered.
                host.Children.Add(U.Seg(new[] { "رمز عبور", "پیامک", "ورود آسان", "عضویت" }, mode, k => { mode = k; err.Text = ""; Build(); }));
                switch (mode)
                {
                    case 0: host.Children.Add(user); host.Children.Add(pass); break;
                    case 1:
                        host.Children.Add(phone);
                        // The resend link resets otpSent and the code box, so the next Run sends a
                        // new code to whatever number is in the phone box.
                        if (otpSent) { host.Children.Add(otp); host.Children.Add(U.Click(U.T("ارسال دوباره‌ی کد / تغییر شماره", 12.5, FontWeight.Bold, C.AccentText), () => { otpSent = false; otp.Text = ""; Build(); })); }
                        else host.Children.Add(U.T("کد ورود به این شماره پیامک می‌شود؛ اگر حساب نداشته باشید با همین شماره عضو می‌شوید.", 12.5, FontWeight.Normal, C.Muted2, true));
                        break;
                    case 2:
                        host.Children.Add(U.T("در سایت یا اپ موبایل: پنل کاربری ← «ورود آسان» و کد را اینجا بنویسید.", 12.5, FontWeight.Normal, C.Muted2, true));
                        host.Children.Add(code); break;
                    case 3: host.Children.Add(rName); host.Children.Add(rUser); host.Children.Add(rMail); host.Children.Add(rPhone); host.Children.Add(rPass); break;
                }
                host.Children.Add(err);
                // Picks the label from the mode and, on the SMS tab, from otpSent. Every button
                // calls the same Run, which branches on mode.
                var go = U.Btn(mode == 1 ? (otpSent ? "تأیید و ورود" : "ارسال کد") : (mode == 3 ? "عضویت" : "ورود"), "chevl", Run, true);
                go.HorizontalAlignment = HorizontalAlignment.Left;
                host.Children.Add(go);
            }
            // The first Build has to run before ShowDialog, so the host already has content when
            // it is shown.
            Build();
            await MainWindow.Instance.ShowDialog(host, 460);
        }

        /// <summary>پس از ورود: در صورت لزوم فرم تکمیل نام کاربری/رمز و ایمیل اجباری می‌شود.</summary>
        public static async Task CompleteProfile(System.Text.Json.Nodes.JsonObject acc = null)
        {
            // If there is no account and fetching one fails, an empty JsonObject takes its place,
            // so the reads below find no keys.
            try { if (acc == null) acc = await Api.Instance.Account(); } catch { acc = new System.Text.Json.Nodes.JsonObject(); }
            bool needUser = J.B(acc["need_username"]), needPass = J.B(acc["need_password"]);
            string oldEmail = J.S(acc["email"]);
            string displayName = J.S(acc["display_name"]);
            // A display name made only of digits, such as "+989121234567" (13 characters, 6 or
            // more digits), is cleared so the user must type a real name. "Ali" is kept.
            if (Regex.IsMatch(displayName, @"^\+?[0-9]{6,}$")) displayName = ""; // نمایشی که خود شماره است نیاز به نام دارد
            TextBox nameBox = U.Input("نام نمایشی (مثل علی رضایی)", displayName, false);
            TextBox userBox = U.Input("نام کاربری (انگلیسی)", "", false), emailBox = U.Input("ایمیل", oldEmail, false), phoneBox = U.Input("شماره موبایل", J.S(acc["phone"]), false), passBox = U.Input("رمز عبور (حداقل ۶ حرف)", "", true);
            TextBlock err = U.T("", 12.5, FontWeight.Normal, C.Bad, true);
            // Set only after a save that the server confirms. The code after the dialog uses it to
            // tell a completed profile from a dismissed one.
            bool done = false;
            var form = U.Col(12,
                U.T("تکمیل اطلاعات حساب", 19, FontWeight.Black, null),
                U.T("حساب شما تازه ساخته شده؛ برای استفاده از اصل موویز این اطلاعات را کامل کنید.", 12.5, FontWeight.Normal, C.Muted2, true),
                nameBox);
            // The username and password boxes are added only when the account flags ask for them,
            // and the matching validation and request arguments follow the same flags.
            if (needUser) form.Children.Add(userBox);
            form.Children.Add(emailBox); form.Children.Add(phoneBox);
            if (needPass) form.Children.Add(passBox);
            form.Children.Add(err);
            form.Children.Add(U.Row(10,
                U.Btn("ذخیره و ادامه", "ok", async () =>
                {
                    err.Text = "";
                    // These checks run in form order and stop at the first failure. For example, a
                    // 2-letter username fails when needUser is set, even if the email is also
                    // empty.
                    if ((nameBox.Text ?? "").Trim().Length < 2) { err.Text = "نام نمایشی را بنویسید."; return; }
                    if (needUser && (userBox.Text ?? "").Trim().Length < 3) { err.Text = "نام کاربری انگلیسی (حداقل ۳ حرف) را بنویسید."; return; }
                    if ((emailBox.Text ?? "").Trim().Length < 5) { err.Text = "ایمیل را بنویسید."; return; }
                    if (needPass && (passBox.Text ?? "").Length < 6) { err.Text = "رمز عبور حداقل ۶ حرف باشد."; return; }
                    try
                    {
                        // Fields that were not requested are sent as empty strings. The email is
                        // sent only when it differs from the loaded one, so an unchanged email
                        // goes out as "".
                        await Api.Instance.CompleteProfile(needUser ? userBox.Text.Trim() : "", (emailBox.Text ?? "").Trim() == oldEmail ? "" : emailBox.Text.Trim(), needPass ? passBox.Text : "", nameBox.Text.Trim(), Fa.En((phoneBox.Text ?? "").Trim()));
                        // Reloads the account so that NeedsComplete reflects the save before the
                        // form decides whether to close.
                        await Api.Instance.Account();
                        if (Api.Instance.NeedsComplete) { err.Text = "هنوز اطلاعاتی ناقص است؛ همه‌ی فیلدها را کامل کنید."; return; }
                        done = true;
                        MainWindow.Instance.CloseDialog();
                        Nav.Toast("حساب شما کامل شد.");
                    }
                    catch (Exception e) { err.Text = e.Message; }
                }, true),
                U.Btn("خروج از حساب", "logout", () => { MainWindow.Instance.CloseDialog(); }, false, true)));
            // The lock is set once the dialog is shown (showing resets it) and cleared only after it
            // returns, so the dialog cannot be dismissed the usual way while it is open.
            var shown = MainWindow.Instance.ShowDialog(form, 480);
            MainWindow.Instance.DialogLocked = true; // بدون تکمیل اطلاعات بسته نشود
            await shown;
            MainWindow.Instance.DialogLocked = false;
            // Closing without a confirmed save while the account is still incomplete logs the
            // session out, so an incomplete account does not stay signed in.
            if (!done && Api.Instance.NeedsComplete) { Session.Instance.Logout(); Nav.Toast("تا حساب کامل نشود امکان استفاده نیست؛ دوباره وارد شوید."); }
        }

        /// <summary>
        /// Shared by all four sign-in paths in Run after their request succeeds.
        /// </summary>
        internal static async Task AfterSignIn()
        {
            MainWindow.Instance.CloseDialog(true);
            try
            {
                var acc = await Api.Instance.Account();
                // Passes the freshly fetched account along, so CompleteProfile skips its own
                // Account call.
                if (Api.Instance.NeedsComplete) await CompleteProfile(acc);
            }
            catch { }
            // The check is made after CompleteProfile, so no welcome is shown if that form logged
            // the user out.
            if (Session.Instance.LoggedIn) Nav.Toast("خوش آمدید!");
            Api.Instance.RefreshUnread();
            PlayerPrefs.Pull();
        }
    }

}
