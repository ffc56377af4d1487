/*
 * Builds the support and request pages of a user panel: a ticket list with a dialog for opening
 * new tickets, a chat view of one ticket's messages with a reply box, and a form plus list for
 * film and series requests. Each page adds its controls to Body in its constructor, then passes
 * Load a fetch delegate, a render callback and the list panel. PanelUi supplies the shared row,
 * status tag, multi-line input and reply-message helpers. After a successful submit, the tickets
 * and requests pages navigate to a new instance of themselves so their list is fetched again,
 * while the chat page re-renders its list in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

/// <summary>چند مولفهٔ کوچک مشترک پنلی (پوسته، ردیف‌های لیست).</summary>
internal static class PanelUi
{
    /// <summary>
    /// One color string drives both brushes: the background uses it at 0.16 opacity and the text
    /// uses it at full strength, for example "#3DDC97" for a green tag.
    /// </summary>
    public static Control Status(string text, string color) =>
        U.Tag(text, new SolidColorBrush(Color.Parse(color), 0.16), new SolidColorBrush(Color.Parse(color)));

    /// <summary>ردیف لیستی: آیکن دایره‌ای + عنوان و زیرنویس + کنترل سمت چپ.</summary>
    public static Control Row(string icon, string color, string title, string sub, Control? right, Action? click)
    {
        // The icon circle and the optional right-hand control size to their content, and the text
        // column takes the remaining width.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var circle = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.Parse(color), 0.16),
            Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { U.Icon(icon, 19, new SolidColorBrush(Color.Parse(color), 1), 2) } }
        };
        g.Children.Add(circle);

        // An empty sub leaves the subtitle out, so the row shows only the title. Length is read on
        // sub, so it must not be null.
        var txt = U.Col(3, U.T(title, 14.5, FontWeight.Bold, null, false, 1), sub.Length > 0 ? U.T(Fa.Digits(sub), 12, FontWeight.Normal, C.Muted) : null);
        txt.Margin = new Thickness(14, 0);
        Grid.SetColumn(txt, 1);
        g.Children.Add(txt);

        // Without a right control, column 2 stays empty and takes no width because it is Auto.
        if (right != null)
        {
            Grid.SetColumn(right, 2);
            g.Children.Add(right);
        }

        var row = new Border
        {
            Padding = new Thickness(16, 12), CornerRadius = new CornerRadius(16),
            Background = C.Soft, BorderBrush = C.Line, BorderThickness = new Thickness(1),
            Child = g
        };
        // Only a row that has a click action is passed to U.Click; otherwise the plain Border is
        // returned.
        return click != null ? U.Click(row, click) : row;
    }

    /// <summary>
    /// Multi-line input for ticket bodies and replies: Enter inserts a line break, long lines wrap,
    /// and text starts at the top of the fixed 130-pixel box.
    /// </summary>
    public static TextBox Area(string watermark)
    {
        var t = U.Input(watermark);
        t.AcceptsReturn = true;
        t.TextWrapping = TextWrapping.Wrap;
        t.Height = 130;
        t.VerticalContentAlignment = VerticalAlignment.Top;
        return t;
    }

    /// <summary>
    /// Uses message if it has length, otherwise msg, otherwise def, and passes the chosen text
    /// through J.StripTags. For example, an empty message with msg "ok" yields "ok".
    /// </summary>
    public static string Msg(JsonObject r, string def) =>
        J.StripTags(J.S(r["message"]).Length > 0 ? J.S(r["message"]) : J.S(r["msg"]).Length > 0 ? J.S(r["msg"]) : def);
}

// ───────────────────────── تیکت‌ها ─────────────────────────
public sealed class TicketsPage : PageBase
{
    /// <summary>
    /// Departments from the config's ticket_deps list. It stays empty until Load's fetch fills it,
    /// and stays empty if that fetch throws.
    /// </summary>
    private List<JsonObject> _deps = new();

    public TicketsPage()
    {
        Body.Children.Add(Cards.PageTitle("تیکت‌های پشتیبانی",
            U.Btn("تیکت جدید", "plus", () => _ = New())));

        var list = new StackPanel { Spacing = 10 };
        Body.Children.Add(list);
        Load(async () =>
        {
            // A config failure is swallowed so tickets still load. Department names then resolve
            // to empty, and New shows no department picker. The config call is awaited before the
            // tickets call, so _deps is filled before the render callback reads it.
            try { _deps = J.L((await Api.Instance.Config())["ticket_deps"]).Select(n => J.M(n)).ToList(); } catch { }
            return await Api.Instance.Tickets();
        }, items =>
        {
            if (items.Count == 0) { list.Children.Add(U.Empty("ticket", "هنوز تیکتی ندارید. سؤال یا مشکلی دارید؟ «تیکت جدید» بزنید.")); return; }
            foreach (var t in items)
            {
                var (stText, stColor) = StatusStyle(J.I(t["status"]));
                var dep = DepartmentName(J.S(t["department"]));
                // The title falls back from subject to title. The subtitle joins only the
                // non-empty values of department and created_at with a middle dot. A click opens
                // the chat page with this ticket and its resolved department name.
                list.Children.Add(PanelUi.Row("chat", stColor, J.S(t["subject"]).Length > 0 ? J.S(t["subject"]) : J.S(t["title"]),
                    string.Join(" · ", new[] { dep, J.S(t["created_at"]) }.Where(x => x.Length > 0)),
                    PanelUi.Status(stText, stColor),
                    () => MainWindow.Instance.Go(new TicketChatPage(t, dep), false, -2)));
            }
        }, list);
    }

    /// <summary>
    /// Yields an empty string when no department id matches, including when _deps is empty.
    /// </summary>
    private string DepartmentName(string id) => _deps.Where(d => J.S(d["ticket_dep_id"]) == id).Select(d => J.S(d["ticket_dep_name"])).FirstOrDefault() ?? "";

    /// <summary>
    /// Statuses 2 to 5 each have their own label and color. Any other value, such as 0 or 1, is
    /// shown as awaiting reply in amber.
    /// </summary>
    private static (string, string) StatusStyle(int s) => s switch
    {
        2 => ("پاسخ داده شده", "#3DDC97"), 3 => ("بسته شده", "#FF6B6B"),
        4 => ("در حال بررسی", "#8FB0FF"), 5 => ("از طرف مدیریت", "#B39CFF"),
        _ => ("در انتظار پاسخ", "#FFBE5A")
    };

    private async Task New()
    {
        var title = U.Input("موضوع");
        var msg = PanelUi.Area("متن پیام…");
        // Index into _deps of the chosen department. It stays 0 when no combo box is shown.
        var depIdx = 0;
        var err = U.T("", 12.5, FontWeight.Normal, C.Bad, true);
        var col = U.Col(12, U.T("تیکت جدید", 19, FontWeight.Black), title);
        if (_deps.Count > 0)
        {
            var cb = new ComboBox { ItemsSource = _deps.Select(d => J.S(d["ticket_dep_name"])).ToList(), SelectedIndex = 0, Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Math.Max turns a cleared selection (-1) into the first department, so the _deps
            // lookup stays in range.
            cb.SelectionChanged += (_, _) => depIdx = Math.Max(0, cb.SelectedIndex);
            col.Children.Add(cb);
        }
        col.Children.Add(msg);
        col.Children.Add(err);
        col.Children.Add(U.Btn("ارسال تیکت", "ok", async () =>
        {
            // Both fields are checked after trimming: the subject needs at least 3 characters and
            // the body at least 5. For example, the subject "Hi" fails, the error label shows the
            // message, and nothing is sent.
            if ((title.Text ?? "").Trim().Length < 3 || (msg.Text ?? "").Trim().Length < 5) { err.Text = "موضوع و متن پیام را کامل بنویسید."; return; }
            try
            {
                // With no departments loaded, an empty department id is sent.
                var r = await Api.Instance.SendTicket(title.Text!.Trim(), _deps.Count > 0 ? J.S(_deps[depIdx]["ticket_dep_id"]) : "", msg.Text!.Trim());
                MainWindow.Instance.CloseDialog();
                Nav.Toast(PanelUi.Msg(r, "تیکت ثبت شد."));
                // The dialog is closed before navigating, and the new TicketsPage fetches the list
                // again, now including the created ticket.
                MainWindow.Instance.Go(new TicketsPage(), false, -2);
            }
            catch (Exception ex) { err.Text = ex.Message; }
        }));
        await MainWindow.Instance.ShowDialog(col, 520);
    }
}

// ───────────────────────── گفتگوی تیکت ─────────────────────────
public sealed class TicketChatPage : PageBase
{
    public TicketChatPage(JsonObject t, string dep)
    {
        var id = J.I(t["id"]);
        // Status 3 is the closed state, matching the "بسته شده" entry in TicketsPage.StatusStyle; a
        // closed ticket gets a notice instead of the reply box.
        bool closed = J.I(t["status"]) == 3;
        Body.Children.Add(Cards.PageTitle(J.S(t["subject"]).Length > 0 ? J.S(t["subject"]) : "تیکت"));
        if (dep.Length > 0) Body.Children.Add(U.T("بخش: " + dep, 13, FontWeight.Normal, C.Muted2));

        var list = new StackPanel { Spacing = 10 };
        Body.Children.Add(list);

        void Render(List<JsonObject> msgs)
        {
            // Clearing first lets Render serve both the initial load and the refresh after a reply
            // without duplicating bubbles.
            list.Children.Clear();
            foreach (var m in msgs)
            {
                // A reply_id above zero marks a support message: darker background, right
                // alignment and the support label. Other messages belong to the user and sit on
                // the left with the accent color.
                bool support = J.I(m["reply_id"]) > 0;
                var bubble = new Border
                {
                    MaxWidth = 640, Padding = new Thickness(16, 12), CornerRadius = new CornerRadius(16),
                    Background = support ? new SolidColorBrush(Color.Parse("#1A2740")) : C.AccentSoft,
                    HorizontalAlignment = support ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Child = U.Col(6,
                        U.T(support ? "پشتیبانی نوافیلم" : "شما", 12, FontWeight.Bold, support ? C.AccentText : C.Muted2),
                        U.T(J.StripTags(J.S(m["msg"]).Length > 0 ? J.S(m["msg"]) : J.S(m["message"])), 14, FontWeight.Normal, C.Text, true),
                        U.T(Fa.Digits(J.S(m["created_at"])), 11, FontWeight.Normal, C.Muted))
                };
                list.Children.Add(bubble);
            }
            // The placeholder is added only when there are no messages.
            if (msgs.Count == 0) list.Children.Add(U.Empty("chat", "پیامی نیست."));
        }

        Load(() => Api.Instance.TicketMessages(id), Render, list);

        // For a closed ticket the constructor returns here, so no reply box or send button is ever
        // created.
        if (closed)
        {
            Body.Children.Add(U.T("این تیکت بسته شده است؛ برای سؤال جدید تیکت جدید بزنید.", 13, FontWeight.Normal, C.Muted2));
            return;
        }

        var box = PanelUi.Area("پاسخ خود را بنویسید…");
        Body.Children.Add(box);
        Body.Children.Add(U.Btn("ارسال پاسخ", "ok", async () =>
        {
            var body = (box.Text ?? "").Trim();
            // Replies shorter than 2 trimmed characters are ignored without any feedback.
            if (body.Length < 2) return;
            try
            {
                var r = await Api.Instance.ReplyTicket(id, body);
                box.Text = "";
                Nav.Toast(PanelUi.Msg(r, "پاسخ ارسال شد."));
                // Messages are fetched again and rendered in place instead of navigating. If only
                // this refetch fails, the box is already cleared and the error appears as a toast.
                Render(await Api.Instance.TicketMessages(id));
            }
            catch (Exception ex) { Nav.Toast(ex.Message); }
        }));
    }
}

// ───────────────────────── درخواست فیلم و سریال ─────────────────────────
public sealed class RequestsPage : PageBase
{
    public RequestsPage()
    {
        Body.Children.Add(Cards.PageTitle("درخواست فیلم و سریال"));
        var name = U.Input("نام فیلم یا سریال (ترجیحاً انگلیسی + سال)");
        name.Width = 420;
        // The request type is 1 for film and 2 for series. The segment callback maps the selected
        // index k to k + 1, and the initial value matches the default selection 0.
        int type = 1;
        Body.Children.Add(U.Glass(U.Col(12,
            U.T("فیلم یا سریالی که روی سایت نیست را درخواست بدهید.", 13.5, FontWeight.Normal, C.Text2),
            U.Row(10, name,
                U.Seg(new[] { "فیلم", "سریال" }, 0, k => type = k + 1, 44),
                U.Btn("ثبت درخواست", "plus", async () =>
                {
                    var n = (name.Text ?? "").Trim();
                    // Names under 2 trimmed characters are rejected with a toast.
                    if (n.Length < 2) { Nav.Toast("نام را بنویسید."); return; }
                    try
                    {
                        var r = await Api.Instance.SendRequest(n, type);
                        Nav.Toast(PanelUi.Msg(r, "درخواست ثبت شد."));
                        // Navigating to a new RequestsPage fetches the list again so the new
                        // request appears.
                        MainWindow.Instance.Go(new RequestsPage(), false, -2);
                    }
                    catch (Exception ex) { Nav.Toast(ex.Message); }
                }))), new Thickness(20), 20));

        var list = new StackPanel { Spacing = 10 };
        Body.Children.Add(U.H2("درخواست‌های من"));
        Body.Children.Add(list);
        Load(() => Api.Instance.Requests(), items =>
        {
            if (items.Count == 0) { list.Children.Add(U.Empty("film", "هنوز درخواستی ثبت نکرده‌اید.")); return; }
            foreach (var d in items)
            {
                // Status 2 means approved and 3 means rejected; any other value shows as under
                // review.
                var (stText, stColor) = J.I(d["status"]) switch { 2 => ("تایید شد", "#3DDC97"), 3 => ("رد شد", "#FF6B6B"), _ => ("در حال بررسی", "#FFBE5A") };
                var pid = J.I(d["post_id"]);
                // The view button appears only when post_id is above zero, and it opens that
                // item's detail.
                var right = U.Row(8, PanelUi.Status(stText, stColor),
                    pid > 0 ? U.Btn("مشاهده", "chev", () => Nav.Detail(pid), false, true) : null);
                // Type 2 gets the tv icon and the series label; any other type is treated as a
                // film. Only the part of created_at before the first space is shown, so "A B"
                // displays as "A".
                list.Children.Add(PanelUi.Row(J.I(d["type"]) == 2 ? "tv" : "film", "#8FB0FF", J.S(d["name"]),
                    (J.I(d["type"]) == 2 ? "سریال" : "فیلم") + " · " + J.S(d["created_at"]).Split(' ')[0], right, null));
            }
        }, list);
    }
}
