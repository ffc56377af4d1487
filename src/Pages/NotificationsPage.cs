/*
 * Builds the notifications screen and the comment section shown for a film. NotificationsPage
 * shows a sign-in prompt when logged out. Otherwise it loads notifications through Api and draws
 * each one as a clickable card, and a click marks it read and routes by keywords to tickets,
 * requests or a detail page. Every bulk or single action reloads by navigating to a fresh
 * NotificationsPage instead of patching cards. CommentsView keeps a page counter, draws a composer
 * above paged comments, and gives each comment a vote box. The vote box updates counts locally,
 * saves the user's vote in Store, then takes the server's values.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

public sealed class NotificationsPage : PageBase
{
    public NotificationsPage()
    {
        // The early return skips the header buttons and the load, so signed-out users see only the
        // title and the empty-state message.
        if (!Session.Instance.LoggedIn) { Body.Children.Add(Cards.PageTitle("اعلان‌ها")); Body.Children.Add(U.Empty("bell", "برای دیدن اعلان‌ها وارد حساب شوید.")); return; }
        // Each header button runs the server action and refreshes the unread count, then rebuilds
        // the page as a new root NotificationsPage, because the cards hold no state that could be
        // updated in place.
        Body.Children.Add(Cards.PageTitle("اعلان‌ها",
            U.Row(10, U.Btn("خواندن همه", "ok", async () => { await Api.Instance.NotifAction("read_all"); await Api.Instance.RefreshUnread(); MainWindow.Instance.Go(new NotificationsPage(), root: true, section: -2); }),
                        U.Btn("پاک کردن همه", "trash", async () => { await Api.Instance.NotifAction("delete_all"); await Api.Instance.RefreshUnread(); MainWindow.Instance.Go(new NotificationsPage(), root: true, section: -2); }))));
        var list = new StackPanel { Spacing = 10 };
        Body.Children.Add(list);
        // The fetched items are rendered into list, which is also handed to Load as its third
        // argument.
        Load(async () => await Api.Instance.Notifs(), items =>
        {
            if (items.Count == 0) { list.Children.Add(U.Empty("bell", "اعلانی ندارید.")); return; }
            foreach (var j in items)
            {
                // A notification is unread only when both read and is_read are false, so the
                // server setting either field marks it read.
                var id = J.I(j["id"]); var unread = !J.B(j["read"]) && !J.B(j["is_read"]);
                // image falls back to poster; when both are empty, a bell badge is drawn in their
                // place.
                var postId = J.I(j["post_id"]); var img = J.S(j["image"]).Length > 0 ? J.S(j["image"]) : J.S(j["poster"]);
                // Three columns: the visual, the stretching text block, and the delete button.
                var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                Avalonia.Controls.Control visual = img.Length > 0 ? U.Img(img, 52, 76, 10, 104, Stretch.UniformToFill)
                    : new Avalonia.Controls.Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = C.AccentSoft,
                        Child = new Panel { Children = { U.Icon("bell", 20, C.AccentText, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                g.Children.Add(visual);

                // message falls back to text and date falls back to time, so either server field
                // name fills the card.
                var txt = U.Col(4, U.T(J.S(j["title"]), 14.5, FontWeight.Bold, null, true),
                    U.T(J.StripTags(J.S(j["message"]).Length>0?J.S(j["message"]):J.S(j["text"])), 13, FontWeight.Normal, C.Muted2, true),
                    U.T(Fa.Digits(J.S(j["date"]).Length>0?J.S(j["date"]):J.S(j["time"])), 11.5, FontWeight.Normal, C.Muted));
                txt.Margin = new Avalonia.Thickness(14, 0);
                Grid.SetColumn(txt, 1);
                g.Children.Add(txt);

                // Deleting sends only this id and then reloads, but unlike the bulk buttons it
                // does not refresh the unread count.
                var del = U.IconBtn("trash", async () => { await Api.Instance.NotifAction("delete", new[] { id }); MainWindow.Instance.Go(new NotificationsPage(), root: true, section: -2); }, "حذف");
                Grid.SetColumn(del, 2);
                g.Children.Add(del);

                // Unread cards get the accent background and a tinted border, and read cards get
                // the plain soft style.
                var card = new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(14), CornerRadius = new CornerRadius(16),
                    Background = unread ? C.AccentSoft : C.Soft, BorderBrush = unread ? new SolidColorBrush(Color.Parse("#665B6CFF")) : C.Line, BorderThickness = new Avalonia.Thickness(1), Child = g };
                list.Children.Add(U.Click(card, async () =>
                {
                    // A failure to mark the card read is swallowed so navigation still happens,
                    // and the unread refresh is not awaited.
                    if (unread) { try { await Api.Instance.NotifAction("read", new[] { id }); _ = Api.Instance.RefreshUnread(); } catch { } }
                    // Routing searches one lowercase string built from type, title, message and
                    // text. A ticket keyword wins first, then a request keyword, and the post id
                    // is used only when neither appears.
                    var text = (J.S(j["type"]) + " " + J.S(j["title"]) + " " + J.S(j["message"]) + " " + J.S(j["text"])).ToLowerInvariant();
                    if (text.Contains("ticket") || text.Contains("تیکت"))
                    {
                        // Takes the first digit run found within twelve non-digit characters after
                        // the keyword, so "ticket #42 answered" yields 42.
                        var m = System.Text.RegularExpressions.Regex.Match(Fa.En(text), @"(?:تیکت|ticket)[^0-9]{0,12}(\d+)");
                        // With no match, ticket_id is used when positive, otherwise postId.
                        var tid = m.Success ? int.Parse(m.Groups[1].Value) : (J.I(j["ticket_id"])>0 ? J.I(j["ticket_id"]) : postId);
                        // Opens the chat for the ticket whose id matches. No match, or any
                        // exception while fetching, opens the ticket list instead.
                        try { var tickets = await Api.Instance.Tickets(); var jt = tickets.FirstOrDefault(x => J.I(x["id"]) == tid); MainWindow.Instance.Go(jt != null ? new TicketChatPage(jt, "") : new TicketsPage(), root: false, section: -2); }
                        catch { MainWindow.Instance.Go(new TicketsPage(), root: false, section: -2); }
                    }
                    else if (text.Contains("درخواست") || text.Contains("request")) MainWindow.Instance.Go(new RequestsPage(), root: false, section: -2);
                    else if (postId > 0) { Nav.Detail(postId); }
                }));
            }
        }, list);
    }
}

/// <summary>
/// Comment section for one FilmDetail, and _page is the number of the last page requested.
/// </summary>
public sealed class CommentsView : StackPanel
{
    readonly FilmDetail _f;
    int _page = 1;
    public CommentsView(FilmDetail f) { _f = f; this.Spacing = 12; Draw(); }
    void Draw()
    {
        this.Children.Clear();
        this.Children.Add(Composer(0));
        var list = new StackPanel { Spacing = 10 };
        this.Children.Add(list);
        // LoadPage is not awaited, so the constructor returns while a loading indicator stands in
        // the list.
        _ = LoadPage(list);
    }
    /// <summary>
    /// parent 0 builds the top-level composer. Any other value is the id of the comment being
    /// answered and is sent as the parent.
    /// </summary>
    Avalonia.Controls.Control Composer(int parent)
    {
        var box = new TextBox { Watermark = parent == 0 ? "نظرتان را درباره‌ی این عنوان بنویسید…" : "پاسخ شما…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, FontSize = 14, CornerRadius = new CornerRadius(14), Padding = new Avalonia.Thickness(14), Background = C.Soft2, BorderBrush = C.Line2 };
        var spoiler = new CheckBox { Content = U.T("اسپویلر دارد", 13) };
        var send = U.Btn("ارسال", "chat", async () =>
        {
            // Blank text is ignored, and the send also stops when NeedLogin returns false.
            if (string.IsNullOrWhiteSpace(box.Text) || !await Nav.NeedLogin()) return;
            try
            {
                var r = await Api.Instance.SendComment(_f.Id, box.Text.Trim(), parent, spoiler.IsChecked == true);
                // The box is cleared only on success, and the new comment is not added to the
                // list; only a toast confirms it.
                Nav.Toast(J.S(r["message"]).Length>0?J.StripTags(J.S(r["message"])):"نظر شما ثبت شد و پس از تأیید نمایش داده می‌شود.");
                box.Text = "";
            }
            catch (System.Exception ex) { Nav.Toast(ex.Message); }
        }, true);
        return U.Glass(U.Col(10, box, U.Bar(spoiler, send)), new Avalonia.Thickness(16), 18);
    }
    async System.Threading.Tasks.Task LoadPage(StackPanel list)
    {
        var loading = U.Loading(); list.Children.Add(loading);
        try
        {
            var r = await Api.Instance.Comments(_f.Id, _page);
            list.Children.Remove(loading);
            // Comments are read from data, or from comments when data is empty.
            var items = J.L(r["data"]).Count > 0 ? J.L(r["data"]) : J.L(r["comments"]);
            var parsed = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(items, Comment.From));
            // When the first page comes back empty, comments already held in FilmDetail are shown
            // instead.
            if (parsed.Count == 0 && _page == 1) { var seeded = _f.Comments; if (seeded.Count > 0) parsed = seeded; }
            if (parsed.Count == 0 && _page == 1) { list.Children.Add(U.Empty("chat", "هنوز نظری ثبت نشده؛ اولین نفر باشید.")); return; }
            foreach (var c in parsed) list.Children.Add(CommentCard(c, false));
            // The "more" button appears when at least ten comments came back. For example, ten on
            // page 1 shows it, and four on page 2 ends paging.
            if (parsed.Count >= 10)
            {
                Avalonia.Controls.Control? more = null;
                // more is declared first so the lambda can remove its own button. The click then
                // bumps _page and appends the next page below the current one.
                more = U.Btn("نظرات بیشتر", "chevd", () => { list.Children.Remove(more!); _page++; _ = LoadPage(list); });
                more.HorizontalAlignment = HorizontalAlignment.Center;
                list.Children.Add(more);
            }
        }
        catch (System.Exception ex) { list.Children.Remove(loading); list.Children.Add(U.T(ex.Message, 13, FontWeight.Normal, C.Muted)); }
    }
    static Avalonia.Controls.Control VoteBox(Comment c)
    {
        // With no vote from the server, the vote saved locally under this comment's key is used.
        if (c.MyVote.Length == 0) c.MyVote = Store.Instance.Get("cv_" + c.Id, "");
        Avalonia.Controls.StackPanel host = U.Row(6);
        // busy is shared by both pills, so any click during a pending request is ignored.
        bool busy = false;
        // Rebuilds both pills from the current counts and vote on c.
        void Refresh()
        {
            host.Children.Clear();
            host.Children.Add(Make("thumb", c.Likes, true));
            host.Children.Add(Make("thumbd", c.Dislikes, false));
        }
        Avalonia.Controls.Control Make(string icon, int n, bool like)
        {
            bool mine = c.MyVote == (like ? "like" : "dislike");
            var hot = like ? new SolidColorBrush(Color.Parse("#4ADE80")) : new SolidColorBrush(Color.Parse("#F87171"));
            var pill = new Avalonia.Controls.Border
            {
                Padding = new Avalonia.Thickness(9, 4), CornerRadius = new CornerRadius(10),
                Background = mine ? new SolidColorBrush(hot.Color, 0.16) : C.Soft2,
                BorderBrush = mine ? hot : C.Line2, BorderThickness = new Avalonia.Thickness(1),
                Child = U.Row(5, U.Icon(icon, 13, mine ? hot : C.Text2, 2), U.T(Fa.Digits(n), 12, FontWeight.Bold, mine ? hot : C.Text2)),
            };
            return U.Click(pill, async () =>
            {
                if (busy) return;
                busy = true;
                var action = like ? "like" : "dislike";
                // optimistic: compute next state locally first
                string oldVote = c.MyVote;
                // Worked example with MyVote "like" and Likes 5: clicking like gives Likes 4 and
                // MyVote "" (vote removed). Clicking dislike instead gives Likes 4, Dislikes plus
                // one, and MyVote "dislike".
                if (oldVote == "like") c.Likes = System.Math.Max(0, c.Likes - 1);
                if (oldVote == "dislike") c.Dislikes = System.Math.Max(0, c.Dislikes - 1);
                if (oldVote == action) c.MyVote = "";
                else { c.MyVote = action; if (like) c.Likes++; else c.Dislikes++; }
                // The vote is saved under "cv_" plus the comment id. This is the key VoteBox
                // reads back when the server sends no vote of its own.
                Store.Instance.Set("cv_" + c.Id, c.MyVote);
                Refresh();
                try
                {
                    var (ok, vote, l, d) = await Api.Instance.CommentVote(c.Id, like);
                    // If ok is false or the call throws, the locally computed counts and stored
                    // vote remain as shown.
                    if (ok) { c.Likes = l; c.Dislikes = d; c.MyVote = vote; Store.Instance.Set("cv_" + c.Id, vote); Refresh(); }
                }
                catch (System.Exception ex) { Nav.Toast(ex.Message); }
                finally { busy = false; }
            }, like ? "پسندیدم" : "نپسندیدم");
        }
        Refresh();
        return host;
    }
    /// <summary>
    /// reply adds a right margin of 30, uses the softer background, and omits the reply button.
    /// </summary>
    Avalonia.Controls.Control CommentCard(Comment c, bool reply)
    {
        Avalonia.Controls.Control av = c.Avatar.Length > 0 ? U.Img(c.Avatar, 40, 40, 20, 80, Stretch.UniformToFill)
            : new Avalonia.Controls.Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = C.Soft2,
                Child = new Panel { Children = { U.Icon("user", 18, C.Muted2, 2) }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };

        Avalonia.Controls.TextBlock text = U.T(c.Text, 14, FontWeight.Normal, C.Text2, true);
        Avalonia.Controls.Control body = text;
        if (c.Spoiler)
        {
            // The text and the reveal button share one Panel. The text starts hidden so only the
            // button shows.
            text.IsVisible = false;
            Avalonia.Controls.Border? reveal = null;
            // Revealing swaps which of the two stacked children is visible.
            reveal = U.Btn("این نظر اسپویلر دارد — نمایش", "eye", () => { reveal!.IsVisible = false; text.IsVisible = true; }, false, true, null, new SolidColorBrush(Color.Parse("#26FF6B7A")));
            var host = new Panel();
            host.Children.Add(text); host.Children.Add(reveal);
            body = host;
        }
        // replyHost holds at most one composer, since each click on reply clears it before adding
        // a fresh one.
        var replyHost = new Avalonia.Controls.StackPanel();
        Avalonia.Controls.StackPanel stack = U.Col(8,
            U.Bar(U.Row(10, av, U.Col(2, U.T(c.Author, 14, FontWeight.Bold), U.T(Fa.Digits(c.Date), 11.5, FontWeight.Normal, C.Muted))), U.Row(8, VoteBox(c), reply ? null : U.Btn("پاسخ", "chat", () => { replyHost.Children.Clear(); replyHost.Children.Add(Composer(c.Id)); }))),
            body, replyHost);
        // Replies are drawn recursively with reply true, so they get no reply button, and their
        // own Replies are drawn as well.
        foreach (var r in c.Replies) stack.Children.Add(CommentCard(r, true));
        return new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(16), CornerRadius = new CornerRadius(16), Margin = new Avalonia.Thickness(0, 0, reply ? 30 : 0, 0), Background = reply ? C.Soft : C.Glass, BorderBrush = C.Line, BorderThickness = new Avalonia.Thickness(1), Child = stack };
    }

}
