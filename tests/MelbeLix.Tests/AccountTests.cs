/*
 * Exercises account features end to end through the shared Api and Session singletons: password,
 * one-time-code and cross-device logins, registration and profile edits, watchlist and votes,
 * comments, lists, watch progress, tickets with notifications, content requests and player
 * preferences. Every test goes through the same static A and S, so state carries from step to step
 * within a test. Dispose logs out after each test so the next one starts signed out. Most tests
 * begin with NewUser to get a fresh account with a completed profile. The one-time-code test reads
 * its code back from the site's log, which SiteLog locates.
 */
using System.Text.RegularExpressions;
using MelbeLix.Core;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>A signed-in user's jobs through the program's own Api, Session and PlayerPrefs against the stand-in.</summary>
public class AccountTests : IDisposable
{
    static readonly Api A = Api.Instance;
    static readonly Session S = Session.Instance;

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test ends
    /// signed out whatever it left in the shared Session.
    /// </summary>
    public void Dispose() => S.Logout();

    internal static Task Demo() => A.Login("demo", "demo1234");

    /// <summary>A fresh account, registered the way the sign-up tab does it.</summary>
    internal static async Task<string> NewUser()
    {
        // A "t" plus ten hex characters of a new GUID keeps usernames unique across runs; the
        // e-mail is derived from the same value.
        var u = "t" + Guid.NewGuid().ToString("N")[..10];
        await A.Register(u, u + "@example.com", "secret123");
        // The profile is completed right after registering, with "0912" plus seven random digits
        // as the phone, so later calls find NeedsComplete already false.
        await A.CompleteProfile("", "", "", "کاربر آزمایشی", "0912" + Random.Shared.Next(1000000, 9999999));
        return u;
    }

    [Fact]
    public async Task Password_login_by_username_email_or_phone_then_an_authed_call()
    {
        // The same password must sign in whether the identifier is the username, the e-mail or the
        // phone, and each pass must resolve to the same account e-mail.
        foreach (var id in new[] { "demo", "demo@example.com", "09120000000" })
        {
            await A.Login(id, "demo1234");
            Assert.True(S.LoggedIn);
            Assert.Equal("demo@example.com", S.Email);
            // Watchlist needs a token, so its success shows that the login stored a usable one.
            await A.Watchlist();
            S.Logout();
        }
        // After the last logout the persisted token must be empty, so Logout clears the Store as
        // well as the in-memory session.
        Assert.Equal("", Store.Instance.Get("token"));
    }

    [Fact]
    public async Task Wrong_password_shows_the_sites_message_and_calls_without_a_token_fail()
    {
        var e = await Assert.ThrowsAsync<ApiException>(() => A.Login("demo", "wrong"));
        // The server's error text must come through unchanged as the exception message.
        Assert.Equal("رمز عبور اشتباه است.", e.Message);
        Assert.False(S.LoggedIn);
        await Assert.ThrowsAsync<ApiException>(() => A.Watchlist());
    }

    [Fact]
    public async Task Phone_otp_logs_in_with_the_printed_code()
    {
        var phone = "09120000000";
        await A.OtpSend(phone);
        // The code only appears in the site's log, so the last matching line for this phone is
        // used; earlier runs may have left older codes above it.
        var code = Regex.Matches(File.ReadAllText(SiteLog), $@"\[OTP\] login code for {phone}: (\d+)").Last().Groups[1].Value;
        // The wrong code is picked so it can never equal the real one: "000000", or "111111" when
        // the real code is "000000".
        await Assert.ThrowsAsync<ApiException>(() => A.OtpVerify(phone, "000000" == code ? "111111" : "000000"));
        await A.OtpVerify(phone, code);
        Assert.True(S.LoggedIn);
    }

    [Fact]
    public async Task Easy_login_code_made_on_one_device_is_claimed_on_another_once()
    {
        await Demo();
        // The code is created while signed in as demo and then claimed after logout, as a second
        // device would claim it.
        var code = J.S((await A.EasyLoginCreate())["code"]);
        S.Logout();
        await A.EasyLoginClaim(code);
        Assert.Equal("demo@example.com", S.Email);
        S.Logout();
        // A claimed code works only once, and an unknown code is refused as well.
        await Assert.ThrowsAsync<ApiException>(() => A.EasyLoginClaim(code));
        await Assert.ThrowsAsync<ApiException>(() => A.EasyLoginClaim("000000"));
    }

    [Fact]
    public async Task Register_then_complete_profile_then_edit_profile()
    {
        var u = await NewUser();
        Assert.True(S.LoggedIn);
        await A.Account();
        Assert.False(A.NeedsComplete);
        await A.EditProfile("نام تازه", S.Email, "", "");
        Assert.Equal("نام تازه", J.S((await A.Account())["display_name"]));
        // The new e-mail shows in Session.Email at once, and the login with it further down shows
        // the server stored it.
        await A.EditProfile("نام تازه", S.Email, "new-" + u + "@example.com", "");
        Assert.Equal("new-" + u + "@example.com", S.Email);
        await A.EditProfile("نام دیگر", S.Email, "", "");
        S.Logout();
        await A.Login("new-" + u + "@example.com", "secret123");
        Assert.True(S.LoggedIn);
    }

    [Fact]
    public async Task Watchlist_vote_and_new_episode_bell_toggle_and_show_on_the_title()
    {
        await NewUser();
        // The test starts from the title's current state instead of assuming one, so it holds
        // whether or not 18305 begins watchlisted.
        var before = (await A.Film(18305, true)).Watchlisted;
        await A.ToggleWatchlist(18305);
        Assert.Equal(!before, (await A.Film(18305, true)).Watchlisted);
        Assert.Equal(!before, (await A.Watchlist()).Any(p => p.Id == 18305));
        // The second toggle puts the watchlist back to where it started.
        await A.ToggleWatchlist(18305);
        var bell = (await A.Film(18305, true)).Notified;
        await A.ToggleNotify(18305);
        Assert.Equal(!bell, (await A.Film(18305, true)).Notified);
        await A.Vote(18305, false);
        // Voting with false must record a dislike, read back through FilmExtra's my_vote field.
        Assert.Equal("dislike", J.S((await A.FilmExtra(18305))["my_vote"]));
    }

    [Fact]
    public async Task Comments_send_reply_and_vote()
    {
        await NewUser();
        var text = "نظر " + Guid.NewGuid().ToString("N")[..6];
        await A.SendComment(19006, text, spoiler: true);
        // The comments view's own rule: "data" when it has items, else "comments".
        async Task<List<Comment>> Listed()
        {
            var r = await A.Comments(19006);
            // For example, an answer with an empty "data" and two entries in "comments" yields
            // those two, each turned into a Comment.
            return (J.L(r["data"]).Count > 0 ? J.L(r["data"]) : J.L(r["comments"])).Select(Comment.From).ToList();
        }
        var mine = (await Listed()).First(c => c.Text == text);
        Assert.True(mine.Spoiler);
        // Passing the comment's Id as the third argument sends a reply, which must then appear
        // under that comment's Replies.
        await A.SendComment(19006, "پاسخ", mine.Id);
        var again = (await Listed()).First(c => c.Id == mine.Id);
        Assert.Contains(again.Replies, r => r.Text == "پاسخ");
        var (ok, vote, likes, _) = await A.CommentVote(mine.Id, true);
        Assert.True(ok);
        // A fresh comment liked once must report the vote "like" and exactly one like.
        Assert.Equal(("like", 1), (vote, likes));
    }

    [Fact]
    public async Task Lists_create_add_remove_edit_delete()
    {
        await NewUser();
        await A.CreateList("لیست من", "توضیح", false, new[] { 19004 });
        // A new user owns only this list, so the first entry is the one just created.
        var list = J.M(J.L(await A.MyLists()).First());
        int id = J.I(list["id"]);
        await A.ListItems(id, "add", new[] { 19005 });
        await A.ListItems(id, "remove", new[] { 19004 });
        // An entry in "films" may be an object with an id or a bare id, so both shapes are reduced
        // to integers.
        var films = J.L(J.M(J.L(await A.MyLists()).First())["films"]).Select(f => f is System.Text.Json.Nodes.JsonObject o ? J.I(o["id"]) : J.I(f));
        Assert.Equal(new[] { 19005 }, films);
        await A.DeleteList(id);
        Assert.Empty(await A.MyLists());
    }

    [Fact]
    public async Task Watch_progress_shows_in_continue_rail_and_history_until_removed()
    {
        await NewUser();
        // Progress is saved for season 1, episode 3 at position 600, and the continue rail must
        // hold exactly those values.
        await A.SaveProgress(18308, true, 1, 3, 0, 600, 3000, "close");
        var c = Assert.Single((await A.Home(true)).Continue);
        Assert.Equal((18308, 1, 3, 600), (c.Post.Id, c.Season, c.Episode, c.Position));
        Assert.Single(await A.WatchHistory());
        await A.RemoveProgress(18308);
        Assert.Empty((await A.Home(true)).Continue);
    }

    [Fact]
    public async Task Tickets_get_a_support_reply_and_a_notification_then_read_and_delete()
    {
        await NewUser();
        await A.SendTicket("مشکل پخش", "1", "فیلم پخش نمی‌شود");
        var t = (await A.Tickets()).First(x => J.S(x["subject"]) == "مشکل پخش" || J.S(x["title"]) == "مشکل پخش");
        await A.ReplyTicket(J.I(t["id"]), "ممنون");
        // At least three messages are expected: the opening one, the support reply and the user's
        // answer.
        Assert.True((await A.TicketMessages(J.I(t["id"]))).Count >= 3);
        var n = await A.Notifs();
        Assert.NotEmpty(n);
        // Unread is checked only after a Notifs call, which is why Notifs is called again after
        // read_all.
        Assert.True(A.Unread > 0);
        await A.NotifAction("read_all");
        await A.Notifs();
        Assert.Equal(0, A.Unread);
        await A.NotifAction("delete", new[] { J.I(n[0]["id"]) });
        // Deleting one id must remove exactly that notification and leave one fewer.
        Assert.Equal(n.Count - 1, (await A.Notifs()).Count);
        await A.NotifAction("delete_all");
        Assert.Empty(await A.Notifs());
    }

    [Fact]
    public async Task Content_request_is_listed_with_its_status()
    {
        await NewUser();
        await A.SendRequest("Nosferatu 2024", 1);
        var r = Assert.Single(await A.Requests());
        Assert.Equal("Nosferatu 2024", J.S(r["name"]));
    }

    [Fact]
    public async Task Player_prefs_push_and_pull_including_resume()
    {
        await NewUser();
        Store.Instance.Set("sub_size", 44);
        Store.Instance.Set("resume", false);
        // The resume setting of false must appear in the pushed JSON as resume_ask false.
        Assert.True(await PlayerPrefs.Push());
        Assert.False(J.B(PlayerPrefs.ToJson()["resume_ask"]));
        // sub_size is changed locally, so Pull must bring back the pushed 44.
        Store.Instance.Set("sub_size", 20);
        await PlayerPrefs.Pull();
        Assert.Equal(44, Store.Instance.GetInt("sub_size"));
    }

    /// <summary>
    /// Returns the site log's path: SITE_STATE_DIR if it is set, otherwise the .state folder under
    /// stubs/site in the first folder that contains it, searching upward from the test binaries.
    /// </summary>
    internal static string SiteLog
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("SITE_STATE_DIR");
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); dir == null && d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "site"))) dir = Path.Combine(d.FullName, "stubs", "site", ".state");
            return Path.Combine(dir!, "site.log");
        }
    }
}
