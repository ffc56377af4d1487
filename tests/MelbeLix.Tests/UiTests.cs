using System.Text.RegularExpressions;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using MelbeLix.Core;
using MelbeLix.Pages;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>Jobs as a user reaches them, in the program's own main window on the headless platform.</summary>
public class UiTests
{
    [AvaloniaFact]
    public async Task Every_sidebar_section_shows_the_sites_data()
    {
        Session.Instance.Logout();
        var w = Ui.Window();
        var expect = new[] { "ترند هفته", "Shogun", "کالکشن‌ها", "جدول پخش هفتگی سریال‌ها", "برای دیدن لیست تماشا", "Moana 2", "The Godfather" };
        for (int s = 0; s < expect.Length; s++)
        {
            w.GoSection(s);
            Assert.True(await Ui.Until(() => Ui.Shows(w, expect[s])), $"section {s}: {expect[s]}");
        }
    }

    [AvaloniaFact]
    public async Task Spoiler_comment_is_revealed_by_a_left_click_on_its_button()
    {
        await AccountTests.NewUser();
        var text = "spoiler " + Guid.NewGuid().ToString("N")[..6];
        await Api.Instance.SendComment(19010, text, spoiler: true);
        var w = Ui.Window();
        w.Go(new DetailPage(19010));
        Assert.True(await Ui.Until(() => Ui.Shows(w, "این نظر اسپویلر دارد — نمایش")));
        Assert.False(Ui.Shows(w, text));
        // Each click reveals the first hidden comment, so other spoilers on the title are opened on the way.
        Assert.True(await Ui.Until(() => Ui.Shows(w, text) || Click(w, "این نظر اسپویلر دارد — نمایش"), 10), string.Join(" / ", Ui.Texts(w).Select(t => t.Text)));
        Session.Instance.Logout();
    }

    [AvaloniaFact]
    public async Task Complete_profile_dialog_stays_open_on_Escape()
    {
        var phone = "0935" + Random.Shared.Next(1000000, 9999999);
        await Api.Instance.OtpSend(phone);
        var log = File.ReadAllText(AccountTests.SiteLog);
        await Api.Instance.OtpVerify(phone, Regex.Matches(log, $@"\[OTP\] login code for {phone}: (\d+)").Last().Groups[1].Value);
        Assert.True(J.B((await Api.Instance.Account())["needs_complete"]));
        var w = Ui.Window();
        _ = LoginDialog.CompleteProfile();
        Assert.True(await Ui.Until(() => Ui.Shows(w, "تکمیل اطلاعات حساب")));
        w.KeyPress(Key.Escape, RawInputModifiers.None);
        await Ui.Until(() => false, 1);
        Assert.True(Ui.Shows(w, "تکمیل اطلاعات حساب"));
        Assert.True(Session.Instance.LoggedIn);
        w.CloseDialog();
        Assert.True(await Ui.Until(() => !Session.Instance.LoggedIn, 3));
    }

    static bool Click(Avalonia.Controls.Window w, string text)
    {
        if (Ui.Shows(w, text)) Ui.Click(w, text);
        return false;
    }
}
