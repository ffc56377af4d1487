/*
 * These are the screens for the signed-in user's watch lists. ListsPage rebuilds its whole body on
 * every Draw. A logged-out user sees a login prompt. A logged-in user sees three segmented tabs,
 * and the chosen tab's data is fetched through Load into the shared _host panel. ListEdit is one
 * modal form that returns a name, description and privacy flag, or null. Creating, adding a post
 * to a new list and editing an owned list all use it. UserListPage edits or deletes one owned
 * list. PublicListsPage fetches community lists, and clicking one fetches that list's films and
 * shows them in SimpleGridPage.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MelbeLix.Pages;

public sealed class ListsPage : PageBase
{
    /// <summary>
    /// Selected tab: 0 is the watchlist, 1 is the user's own lists, and any other value falls
    /// through to watch history in Draw.
    /// </summary>
    int _tab;
    /// <summary>
    /// One panel kept for the page's lifetime. Draw empties it and adds it back to the freshly
    /// cleared Body, so it is never attached twice.
    /// </summary>
    readonly StackPanel _host = new();
    public ListsPage(int tab = 0) { _tab = tab; Draw(); }

    void Draw()
    {
        Body.Children.Clear();
        // Logged-out branch: it returns early, so no API call is made without a session.
        if (!Session.Instance.LoggedIn)
        {
            Body.Children.Add(Cards.PageTitle("لیست تماشا", null));
            Body.Children.Add(U.Empty("bookmark", "برای دیدن لیست تماشا و ساخت لیست، وارد حساب شوید."));
            // Draw runs again only when the login succeeds, which then takes the logged-in branch.
            var b = U.Btn("ورود به حساب", "user", async () => { if (await Nav.NeedLogin()) Draw(); }, true, false); b.HorizontalAlignment = HorizontalAlignment.Center;
            Body.Children.Add(b); return;
        }
        // Picking a segment stores its index and rebuilds the page. The create button is only
        // built on tab 1; the other tabs pass null.
        Body.Children.Add(Cards.PageTitle("لیست من", U.Row(12,
            U.Seg(new[] { "لیست تماشا", "لیست‌های من", "دیده‌شده‌ها" }, _tab, k => { _tab = k; Draw(); }, 38),
            _tab == 1 ? U.Btn("ساخت لیست جدید", "plus", () => Create(), true, true) : null)));
        _host.Children.Clear();
        Body.Children.Add(_host);

        // Each branch hands Load a fetch, a renderer that fills _host, and _host itself as the
        // target.
        if (_tab == 0)
            Load(() => Api.Instance.Watchlist(), items => _host.Children.Add(items.Count == 0
                ? U.Empty("bookmark", "لیست تماشا خالی است؛ از صفحه‌ی هر فیلم «لیست تماشا» را بزنید.")
                : Cards.Grid(items)), _host);
        else if (_tab == 1)
            Load(() => Api.Instance.MyLists(), lists =>
            {
                if (lists.Count == 0) { _host.Children.Add(U.Empty("list", "هنوز لیستی نساخته‌اید.")); return; }
                var w = new WrapPanel();
                // The right and bottom margins space the fixed-width cards within the wrap panel.
                foreach (var x in lists) { var card = ListCard(J.M(x)); card.Margin = new Avalonia.Thickness(0, 0, 18, 18); w.Children.Add(card); }
                _host.Children.Add(w);
            }, _host);
        else
            Load(() => Api.Instance.WatchHistory(), items => _host.Children.Add(items.Count == 0
                ? U.Empty("eye", "هنوز چیزی تماشا نکرده‌اید.")
                : Cards.Grid(items.Select(c => c.Post))), _host);
    }

    Control ListCard(JsonObject j)
    {
        var films = J.L(j["films"]).Select(PostCard.From).ToList();
        // A list counts as private when is_private arrives either as the integer 1 or as boolean
        // true.
        string name = J.S(j["name"]); bool priv = J.I(j["is_private"]) == 1 || J.B(j["is_private"]);
        var mosaic = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), Height = 130 };
        // The mosaic always has four columns. For example, 2 films give 2 posters plus 2 plain
        // placeholder tiles. Films past the fourth are not pictured, though they are counted in
        // the subtitle.
        for (int i = 0; i < 4; i++)
        {
            Control pic = i < films.Count ? U.Img(films[i].Poster, double.NaN, 130, 10, 180, Avalonia.Media.Stretch.UniformToFill)
                                          : new Border { CornerRadius = new Avalonia.CornerRadius(10), Background = C.Soft };
            pic.Margin = new Avalonia.Thickness(3, 0); Grid.SetColumn(pic, i); mosaic.Children.Add(pic);
        }
        var card = U.Glass(U.Col(10, mosaic,
            U.Bar(U.T(name, 15, FontWeight.Bold, null, false, 1), priv ? U.Icon("lock", 15, C.Muted) : null, 12),
            U.T(Fa.Digits(films.Count) + " عنوان" + (J.S(j["list_desc"]).Length > 0 ? " · " + J.S(j["list_desc"]) : ""), 12, FontWeight.Normal, C.Muted, false, 1)), new Avalonia.Thickness(14), 18);
        card.Width = 340;
        // The already-parsed films are passed on, so UserListPage shows them without another
        // request.
        return U.Click(card, () => MainWindow.Instance.Go(new UserListPage(J.I(j["id"]), name, J.S(j["list_desc"]), priv, films)));
    }

    async Task Create()
    {
        // A null title makes ListEdit use its default create heading.
        var r = await ListEdit(null, "", "", false);
        // Null means the dialog closed without a valid save.
        if (r == null) return;
        // The server's message is shown when it is non-empty, otherwise a fixed confirmation. Draw
        // then reloads so the new list appears.
        try { var msg = await Api.Instance.CreateList(r.Value.name, r.Value.desc, r.Value.priv); Nav.Toast(msg is { Length: > 0 } ? msg : "لیست ساخته شد."); Draw(); }
        catch (Exception e) { Nav.Toast(e.Message); }
    }

    /// <summary>Create/edit a list: name, description, public-or-private checkbox.</summary>
    public static async Task<(string name, string desc, bool priv)?> ListEdit(string title, string name, string desc, bool priv)
    {
        var tName = U.Input("نام لیست", name);
        var tDesc = U.Input("توضیح (اختیاری)", desc);
        var cb = new CheckBox { Content = U.T("خصوصی (فقط خودم ببینم)", 13.5, FontWeight.Normal), IsChecked = priv };
        (string, string, bool)? result = null;
        var ok = U.Btn("ذخیره", "ok", () =>
        {
            // A blank name leaves the dialog open and does nothing.
            if (string.IsNullOrWhiteSpace(tName.Text)) return;
            // The name is trimmed. A null description becomes an empty string, and the checkbox's
            // unset state counts as public.
            result = (tName.Text.Trim(), tDesc.Text?.Trim() ?? "", cb.IsChecked == true);
            MainWindow.Instance.CloseDialog();
        }, true);
        var actions = U.Row(10, U.Btn("انصراف", null, () => MainWindow.Instance.CloseDialog()), ok); actions.HorizontalAlignment = HorizontalAlignment.Right;
        // The await finishes when the dialog closes, after which result holds whatever Save
        // stored.
        await MainWindow.Instance.ShowDialog(U.Col(14, U.T(title ?? "ساخت لیست جدید", 19, FontWeight.Black), tName, tDesc, cb, actions), 460);
        return result;
    }

    public static async Task AddToList(int postId)
    {
        // Returns without showing anything if the user does not log in.
        if (!await Nav.NeedLogin()) return;
        var host = new StackPanel { Spacing = 8 };
        // Local builder for the dialog's contents. It is awaited before ShowDialog, so the
        // checkboxes exist when the dialog opens. A fetch error is shown inline in their place.
        async Task Draw()
        {
            host.Children.Clear();
            host.Children.Add(U.Bar(U.T("افزودن به لیست", 19, FontWeight.Black), U.IconBtn("x", () => MainWindow.Instance.CloseDialog(), "بستن"), 12));
            JsonArray lists;
            try { lists = await Api.Instance.MyLists(); }
            catch (Exception e) { host.Children.Add(U.T(e.Message, 13, FontWeight.Normal, C.Muted)); return; }
            foreach (var n in lists)
            {
                var j = J.M(n); int id = J.I(j["id"]);
                // A box starts checked when any film in that list has this post's id.
                bool has = J.L(j["films"]).Any(f => J.I(J.M(f)["id"]) == postId);
                var cb = new CheckBox { IsChecked = has, Content = U.T(J.S(j["name"]), 14) };
                // The handler is attached after IsChecked is set, so the initial state sends no
                // request. Each later toggle sends "add" or "remove" for this single post.
                cb.IsCheckedChanged += async (_, _) =>
                {
                    try { await Api.Instance.ListItems(id, cb.IsChecked == true ? "add" : "remove", new[] { postId });
                          Nav.Toast(cb.IsChecked == true ? "به لیست اضافه شد." : "از لیست حذف شد."); }
                    catch (Exception e) { Nav.Toast(e.Message); }
                };
                host.Children.Add(cb);
            }
            // Creates a new list that already contains this post.
            host.Children.Add(U.Btn("ساخت لیست جدید با همین عنوان", "plus", async () =>
            {
                var r = await ListEdit(null, "", "", false);
                if (r == null) return;
                try { await Api.Instance.CreateList(r.Value.name, r.Value.desc, r.Value.priv, new[] { postId }); Nav.Toast("لیست ساخته شد."); }
                catch (Exception e) { Nav.Toast(e.Message); }
            }));
        }
        await Draw();
        await MainWindow.Instance.ShowDialog(host, 460);
    }
}

/// <summary>A user's own list: poster grid with edit and delete actions.</summary>
public sealed class UserListPage : PageBase
{
    /// <summary>
    /// Renders the films it is given; it never fetches the list itself.
    /// </summary>
    public UserListPage(int id, string name, string desc, bool priv, List<PostCard> films)
    {
        Body.Children.Add(Cards.PageTitle(name, U.Row(10,
            U.Btn("ویرایش", "edit", async () =>
            {
                var r = await ListsPage.ListEdit("ویرایش لیست", name, desc, priv);
                if (r == null) return;
                // The update is sent as a PUT with the session token, and privacy is encoded as 1
                // or 0.
                try { await Api.Instance.Post("/mobile/v2/lists/update",
                        new Dictionary<string, object?> { ["user_token"] = Session.Instance.Token, ["list_id"] = id, ["name"] = r.Value.name,
                            ["list_desc"] = r.Value.desc, ["is_private"] = r.Value.priv ? 1 : 0 }, System.Net.Http.HttpMethod.Put);
                    // Swaps this page for a new instance showing the edited values. The film list
                    // is reused unchanged.
                    MainWindow.Instance.Go(new UserListPage(id, r.Value.name, r.Value.desc, r.Value.priv, films), true); }
                catch (Exception e) { Nav.Toast(e.Message); }
            }),
            U.Btn("حذف لیست", "trash", async () =>
            {
                // After deletion it navigates to ListsPage on tab 1, the user's own lists.
                try { await Api.Instance.DeleteList(id); Nav.Toast("لیست حذف شد."); MainWindow.Instance.Go(new ListsPage(1), true); }
                catch (Exception e) { Nav.Toast(e.Message); }
            }))));
        // desc must not be null, because its Length is read.
        if (desc.Length > 0) Body.Children.Add(U.T(desc, 14, FontWeight.Normal, C.Muted2, true));
        Body.Children.Add(films.Count == 0 ? U.Empty("list", "این لیست خالی است؛ از صفحه‌ی هر فیلم «افزودن به لیست» را بزنید.") : Cards.Grid(films));
    }
}

/// <summary>Community lists from other users, each with four cover thumbnails.</summary>
public sealed class PublicListsPage : PageBase
{
    public PublicListsPage()
    {
        Body.Children.Add(Cards.PageTitle("لیست‌های کاربران", null));
        var wrap = new WrapPanel();
        Body.Children.Add(wrap);
        Load(async () =>
        {
            // Requests only the first page of the "best" view.
            var r = J.M(await Api.Instance.Get("/mobile/v2/app_lists", new() { ["view"] = "best", ["page"] = "1", ["user_token"] = Session.Instance.Token }));
            return J.L(r["items"]).Select(J.M).ToList();
        }, items =>
        {
            foreach (var j in items)
            {
                var mosaic = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), Height = 130 };
                // Covers are read as image strings and fill the same four-slot mosaic as ListCard,
                // with plain tiles for missing slots.
                var covers = J.L(j["covers"]).Select(J.S).ToList();
                for (int i = 0; i < 4; i++)
                {
                    Control pic = i < covers.Count ? U.Img(covers[i], double.NaN, 130, 10, 180, Avalonia.Media.Stretch.UniformToFill)
                                                   : new Border { CornerRadius = new Avalonia.CornerRadius(10), Background = C.Soft };
                    pic.Margin = new Avalonia.Thickness(3, 0); Grid.SetColumn(pic, i); mosaic.Children.Add(pic);
                }
                int id = J.I(j["id"]); string name = J.S(j["name"]);
                var card = U.Glass(U.Col(8, mosaic, U.T(name, 15, FontWeight.Bold, null, false, 1), U.T(Fa.Digits(J.I(j["count"])) + " عنوان · " + J.S(j["user_name"]), 12, FontWeight.Normal, C.Muted)), new Avalonia.Thickness(14), 18);
                card.Width = 340; card.Margin = new Avalonia.Thickness(0, 0, 18, 18);
                // Each click fetches that list's details by id. Failures are reported as a toast
                // and no navigation happens.
                wrap.Children.Add(U.Click(card, async () =>
                {
                    try
                    {
                        var list = J.M(await Api.Instance.Get("/mobile/v2/app_list", new() { ["id"] = id.ToString(), ["user_token"] = Session.Instance.Token }));
                        var films = J.L(list["films"]).Select(PostCard.From).ToList();
                        // The list's description becomes the grid page's subtitle.
                        MainWindow.Instance.Go(new SimpleGridPage(name, films, J.S(list["desc"])));
                    }
                    catch (Exception e) { Nav.Toast(e.Message); }
                }));
            }
        }, wrap);
    }
}

/// <summary>Reusable grid page: title, optional subtitle and poster grid.</summary>
public sealed class SimpleGridPage : PageBase
{
    /// <summary>
    /// sub must not be null, since its Length is read. An empty items list shows the empty-state
    /// message instead of a grid.
    /// </summary>
    public SimpleGridPage(string title, List<PostCard> items, string sub = "")
    {
        Body.Children.Add(Cards.PageTitle(title, null));
        if (sub.Length > 0) Body.Children.Add(U.T(sub, 14, FontWeight.Normal, C.Muted2, true));
        Body.Children.Add(items.Count == 0 ? U.Empty("film", "چیزی ثبت نشده.") : Cards.Grid(items));
    }
}
