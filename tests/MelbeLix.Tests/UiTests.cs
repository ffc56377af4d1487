/*
 * Drives the program's main window on Avalonia's headless platform through the Ui helpers,
 * checking what a user sees. It covers every sidebar section, search, the artists and archive
 * pages, collections, resume, player settings, notifications, spoiler comments and the profile
 * dialog. Several tests wrap a step in HeldSite, so the site's answer waits while the user clicks
 * or types, then is released with Open or dropped with Fail. Waits go through Ui.Until, and
 * Until(() => false, n) simply pumps the UI loop for n seconds. Tests log in and out through
 * Session and AccountTests, so login state carries from one test to the next in run order.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using MelbeLix.Core;
using Avalonia.VisualTree;
using MelbeLix.Pages;
using MelbeLix.UI;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>Jobs as a user reaches them, in the program's own main window on the headless platform.</summary>
public class UiTests
{
    [AvaloniaFact]
    public async Task Every_sidebar_section_shows_the_sites_data()
    {
        // Logged out first, so each section shows its guest view.
        Session.Instance.Logout();
        var w = Ui.Window();
        // One expected text per section index, 0 to 6, which GoSection visits in order.
        var expect = new[] { "ترند هفته", "اسم فیلم، سریال یا هنرمند را بنویسید", "کالکشن‌ها", "جدول پخش هفتگی سریال‌ها", "برای دیدن لیست تماشا", "Moana 2", "The Godfather" };
        for (int s = 0; s < expect.Length; s++)
        {
            w.GoSection(s);
            Assert.True(await Ui.Until(() => Ui.Shows(w, expect[s])), $"section {s}: {expect[s]}");
        }
    }

    [AvaloniaFact]
    public async Task Search_loads_nothing_before_a_query_and_finds_a_typed_one()
    {
        var w = Ui.Window();
        w.GoSection(1);
        // Two seconds of pumping give a stray load time to appear before checking that every grid
        // is still empty.
        await Ui.Until(() => false, 2);
        Assert.All(w.GetVisualDescendants().OfType<AutoGrid>(), g => Assert.Empty(g.Children));
        var box = Ui.Box(w, "نام فیلم");
        box.Text = "Shogun";
        // The Enter key event is raised on the box directly, without focus.
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.True(await Ui.Until(() => Ui.Shows(w, "Shogun")));
    }

    [AvaloniaFact]
    public async Task Search_type_holds_for_a_search_still_loading_and_after_clearing_the_filters()
    {
        var w = Ui.Window();
        w.GoSection(1);
        w.UpdateLayout();
        var box = Ui.Box(w, "نام فیلم");
        using (var site = new HeldSite())
        {
            box.Text = "Dark";
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            // One second lets the held search go out before the type is changed.
            await Ui.Until(() => false, 1);
            Ui.Click(w, "سریال");
            // Releasing the held answer only after the type click checks that the earlier request
            // does not undo the new choice.
            site.Open();
            Assert.True(await Ui.Until(() => Ui.Shows(w, "Dark")));
            await Ui.Until(() => false, 2);
            // After both answers have landed, exactly one result titled Dark is shown.
            Assert.Single(Ui.Texts(w), t => t.Text == "Dark");
        }
        Ui.Click(w, "جستجوی پیشرفته");
        Ui.Click(w, "پاک کردن همه");
        Assert.True(await Ui.Until(() => Ui.Shows(w, "Dark")));
        await Ui.Until(() => false, 2);
        // With the filters cleared the series type still applies, so the film The Dark Knight must
        // not appear.
        Assert.False(Ui.Shows(w, "The Dark Knight"));
        // A search still loading fails after the type is changed: its error stays off the new results.
        var url = AppConfig.SiteUrl;
        using (var site = new HeldSite())
        {
            Ui.Box(w, "نام فیلم").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            await Ui.Until(() => false, 1);
            // url was captured before HeldSite redirected the program, so the type click's search
            // goes straight to the site while the first one stays held.
            AppConfig.SiteUrl = url;
            Ui.Click(w, "فیلم");
            // Fail cancels the held request, so the earlier search fails after the new results
            // have been asked for.
            site.Fail();
            Assert.True(await Ui.Until(() => Ui.Shows(w, "The Dark Knight")));
            await Ui.Until(() => false, 1);
            // No text containing اینترنت may show over the new results.
            Assert.False(Ui.Shows(w, "اینترنت"));
        }
    }

    [AvaloniaFact]
    public async Task Artist_search_typed_while_the_first_page_loads_finds_the_artist()
    {
        var w = Ui.Window();
        // The site is held before navigation, so the artists' first page is still loading when the
        // query is typed.
        using (var site = new HeldSite())
        {
            w.Go(new ArtistsPage());
            w.UpdateLayout();
            // Only the text is set, with no Enter: the artist search reacts to typing.
            Ui.Box(w, "جستجوی هنرمند").Text = "Brad";
            await Ui.Until(() => false, 1);
            site.Open();
            Assert.True(await Ui.Until(() => Ui.Shows(w, "Brad Pitt")));
            // Exactly one text ends with the ' اثر' suffix, so only one artist card is listed.
            Assert.Single(Ui.Texts(w), t => t.Text!.EndsWith(" اثر"));
        }
        // A letter typed and taken back while a later page loads: the list starts again at page one.
        var top = J.S((await Api.Instance.Artists("", 1)).items[0]["name"]);
        // top is read from the API beforehand and is the name expected first once the list
        // restarts.
        var page = new ArtistsPage();
        w.Go(page);
        w.UpdateLayout();
        var grid = page.GetVisualDescendants().OfType<AutoGrid>().First();
        Assert.True(await Ui.Until(() => grid.Children.Count > 0));
        await Ui.Until(() => false, 1);
        // From here on answers are held, so scrolling to the end asks for a later page that stays
        // pending.
        using (var site = new HeldSite())
        {
            ((ScrollViewer)page.Content!).Offset = new Avalonia.Vector(0, 1e6);
            await Ui.Until(() => false, 1);
            var box = Ui.Box(w, "جستجوی هنرمند");
            box.Text = "x";
            await Ui.Until(() => false, 1);
            // Typing x and then clearing it returns the query to empty while the later page is
            // still held.
            box.Text = "";
            await Ui.Until(() => false, 1);
            site.Open();
            Assert.True(await Ui.Until(() => grid.Children.Count > 0));
            await Ui.Until(() => false, 1);
            // The first card must be page one's first artist, not one from the held later page.
            Assert.True(Ui.Shows(grid.Children[0], top), top);
        }
    }

    [AvaloniaFact]
    public async Task Archive_sort_picked_while_a_page_loads_shows_that_sort()
    {
        Api.Instance.ResetHome();
        // The expected order for the IMDb score sort, fetched directly as its first page.
        var best = (await Api.Instance.Archive(new Filters { Type = "movie", Sort = "imdb_score" })).items;
        var w = Ui.Window();
        using (var site = new HeldSite())
        {
            w.Go(new ArchivePage("فیلم‌ها", new Filters { Type = "movie" }));
            await Ui.Until(() => false, 1);
            // The sort is picked while the default first page is still held.
            Ui.Click(w, "امتیاز IMDb");
            site.Open();
            var grid = w.GetVisualDescendants().OfType<AutoGrid>().First();
            Assert.True(await Ui.Until(() => grid.Children.Count >= best.Count));
            // Each expected title must sit at the same index in the grid.
            Assert.All(best, (p, i) => Assert.True(Ui.Shows(grid.Children[i], p.En), p.En));
        }
        // The same with the earlier load failing: its error stays off the new sort's page.
        using (var site = new HeldSite())
        {
            w.Go(new ArchivePage("فیلم‌ها", new Filters { Type = "series" }));
            await Ui.Until(() => false, 1);
            Ui.Click(w, "امتیاز IMDb");
            // Fail drops the held load that was started with the default sort.
            site.Fail();
            Assert.True(await Ui.Until(() => w.GetVisualDescendants().OfType<AutoGrid>().First().Children.Count > 0));
            await Ui.Until(() => false, 1);
            Assert.False(Ui.Shows(w, "اینترنت"));
        }
        // Picked and taken back while the second page loads: the grid starts again at page one.
        var first = (await Api.Instance.Archive(new Filters { Type = "movie" })).items;
        using (var site = new HeldSite())
        {
            var page = new ArchivePage("فیلم‌ها", new Filters { Type = "movie" });
            w.Go(page);
            w.UpdateLayout();
            var again = page.GetVisualDescendants().OfType<AutoGrid>().First();
            // The grid first fills with exactly the first page, before scrolling asks for the
            // second.
            Assert.True(await Ui.Until(() => again.Children.Count == first.Count));
            ((ScrollViewer)page.Content!).Offset = new Avalonia.Vector(0, 1e6);
            await Ui.Until(() => false, 1);
            Ui.Click(w, "امتیاز IMDb");
            // The sort goes to IMDb and back to the default label, whose text includes a
            // zero-width non-joiner.
            Ui.Click(w, "پیش\u200Cفرض");
            site.Open();
            Assert.True(await Ui.Until(() => again.Children.Count >= first.Count));
            await Ui.Until(() => false, 1);
            // Every first-page title must be back at its own index, not mixed with the held second
            // page.
            Assert.All(first, (p, i) => Assert.True(Ui.Shows(again.Children[i], p.En), p.En));
        }
    }

    [AvaloniaFact]
    public async Task Collection_cards_show_their_IMDb_rating_once_ratings_arrive()
    {
        var w = Ui.Window();
        w.Go(new CollectionsPage());
        Assert.True(await Ui.Until(() => Ui.Shows(w, "برترین کالکشن‌ها")));
        // The collection cards come first, and their IMDb text gets up to 3 more seconds.
        Assert.True(await Ui.Until(() => Ui.Shows(w.GetVisualDescendants().OfType<AutoGrid>().First(), "IMDb"), 3));
    }

    [AvaloniaFact]
    public async Task Resume_setting_decides_whether_a_film_continues_from_its_saved_position()
    {
        await AccountTests.NewUser();
        // Saves a position of 600 seconds for title 19004, which must show as ۱۰:۰۰ in Persian
        // digits.
        await Api.Instance.SaveProgress(19004, false, 0, 0, 0, 600, 8880, "close");
        var w = Ui.Window();
        foreach (var resume in new[] { false, true })
        {
            Store.Instance.Set("resume", resume);
            w.Go(new DetailPage(19004));
            // Each pass opens a fresh DetailPage and waits for either the play label or the
            // continue label.
            Assert.True(await Ui.Until(() => Ui.Shows(w, "تماشای آنلاین") || Ui.Shows(w, "ادامه از ")));
            // The continue-from-10:00 label shows only when resume is on.
            Assert.Equal(resume, Ui.Shows(w, "ادامه از ۱۰:۰۰"));
        }
        // Logging out keeps the next test from inheriting this user.
        Session.Instance.Logout();
    }

    [AvaloniaFact]
    public async Task Subtitle_sliders_in_player_settings_have_a_track_to_drag()
    {
        var w = Ui.Window();
        w.Go(new PlayerSettingsPage());
        await Ui.Until(() => false, 1);
        var sliders = w.GetVisualDescendants().OfType<Slider>().ToList();
        Assert.Equal(2, sliders.Count);
        // Each slider's track must be more than ten times its thumb's width, leaving room to drag.
        Assert.All(sliders, s => Assert.True(s.Bounds.Width > 10 * s.GetVisualDescendants().OfType<Thumb>().First().Bounds.Width, $"{s.Bounds.Width}"));
    }

    [AvaloniaFact]
    public async Task Logout_leaves_the_guest_no_unread_count()
    {
        await AccountTests.Demo();
        await Api.Instance.RefreshUnread();
        // The demo account needs unread notifications, so the badge shows before logout.
        Assert.True(Api.Instance.Unread > 0);
        var w = Ui.Window();
        w.GoSection(0);
        // The sidebar's notifications entry carries the count as a badge beside its label.
        bool Badge() => Ui.Texts(Ui.Texts(w).First(t => t.Text == "اعلان‌ها").FindAncestorOfType<DockPanel>()!).Count() > 1;
        Assert.True(Badge());
        Session.Instance.Logout();
        // Logout clears Unread at once, while the badge disappears only after the UI loop runs.
        Assert.Equal(0, Api.Instance.Unread);
        Assert.True(await Ui.Until(() => !Badge()));
    }

    [AvaloniaFact]
    public async Task Spoiler_comment_is_revealed_by_a_left_click_on_its_button()
    {
        await AccountTests.NewUser();
        // A six-character random suffix keeps this comment's text apart from spoilers left by
        // earlier runs.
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
    public async Task Complete_profile_dialog_stays_open_on_Escape_and_a_backdrop_click()
    {
        // A random number starting 0935 gives a fresh account that still needs completing.
        var phone = "0935" + Random.Shared.Next(1000000, 9999999);
        await Api.Instance.OtpSend(phone);
        var log = File.ReadAllText(AccountTests.SiteLog);
        // The login code is read from the site's log, taking the last match for this phone.
        await Api.Instance.OtpVerify(phone, Regex.Matches(log, $@"\[OTP\] login code for {phone}: (\d+)").Last().Groups[1].Value);
        Assert.True(J.B((await Api.Instance.Account())["needs_complete"]));
        var w = Ui.Window();
        _ = LoginDialog.CompleteProfile();
        Assert.True(await Ui.Until(() => Ui.Shows(w, "تکمیل اطلاعات حساب")));
        // Escape must leave the dialog open.
        w.KeyPress(Key.Escape, RawInputModifiers.None);
        await Ui.Until(() => false, 1);
        Assert.True(Ui.Shows(w, "تکمیل اطلاعات حساب"));
        // A press near the bottom-left corner lands on the backdrop outside the dialog.
        w.MouseDown(new(4, w.Bounds.Height - 4), MouseButton.Left);
        w.MouseUp(new(4, w.Bounds.Height - 4), MouseButton.Left);
        await Ui.Until(() => false, 1);
        Assert.True(Ui.Shows(w, "تکمیل اطلاعات حساب"));
        Assert.True(Session.Instance.LoggedIn);
        w.CloseDialog();
        // Closing the dialog from code logs the incomplete account out within 3 seconds.
        Assert.True(await Ui.Until(() => !Session.Instance.LoggedIn, 3));
    }

    /// <summary>
    /// Clicks the label only when it is shown, and always returns false. Ui.Until therefore keeps
    /// pumping until its other condition, the revealed text, holds.
    /// </summary>
    static bool Click(Avalonia.Controls.Window w, string text)
    {
        if (Ui.Shows(w, text)) Ui.Click(w, text);
        return false;
    }
}
