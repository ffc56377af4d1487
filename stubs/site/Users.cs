// Stand-in for the film site (stubs/site), NOT the real site: account and per-user endpoints (login,
// OTP printed on the console, easy login, profile, watchlist, votes, comments, progress, prefs, lists,
// notifications, tickets, requests). The subscription always answers unpaid.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SiteStandIn;

public static class Users
{
    static JsonObject Ok(string msg, JsonObject? o = null) { o ??= new(); o["success"] = true; o["message"] = msg; return o; }
    static void Must(bool ok, string msg, int status = 400) { if (!ok) throw new Err(status, msg); }
    static List<int> Ids(string s) => s.Split(',').Select(x => int.TryParse(x.Trim(), out var i) ? i : 0).Where(i => i > 0).ToList();
    static string Code(int n) => RandomNumberGenerator.GetInt32((int)Math.Pow(10, n - 1), (int)Math.Pow(10, n)).ToString();
    const string UserRx = @"^[A-Za-z0-9_.\-]{3,40}$", MailRx = @"^[^@\s]+@[^@\s]+\.[^@\s]+$", PhoneRx = @"^09\d{9}$";

    public static void Map(State st)
    {
        var sd = st.Seed; var cfg = sd.Config;
        Title Post(Ctx c, string key = "post_id") => sd.Get(c.I(key)) ?? throw new Err(404, "عنوانی با این شناسه پیدا نشد.");
        User? FindLogin(string login)
        {
            login = Seed.Digits(login).Trim(); var phone = State.NormPhone(login);
            return st.Users.FirstOrDefault(u => (u.Username.Length > 0 && u.Username.Equals(login, StringComparison.OrdinalIgnoreCase))
                || (u.Email.Length > 0 && u.Email.Equals(login, StringComparison.OrdinalIgnoreCase)) || (phone.Length >= 10 && u.Phone == phone));
        }
        // Field checks shared by register, complete-profile and editUser; empty values are skipped.
        void Check(User? me, string un = "", string em = "", string pw = "", string phone = "", string name = "")
        {
            Must(un.Length == 0 || Regex.IsMatch(un, UserRx), "نام کاربری باید حداقل ۳ حرف انگلیسی یا عدد باشد.");
            Must(em.Length == 0 || Regex.IsMatch(em, MailRx), "ایمیل معتبر نیست.");
            Must(pw.Length == 0 || pw.Length >= 6, "رمز عبور باید حداقل ۶ حرف باشد.");
            Must(phone.Length == 0 || Regex.IsMatch(phone, PhoneRx), "شماره موبایل معتبر نیست (مثل 09121234567).");
            Must(name.Length != 1, "نام نمایشی خیلی کوتاه است.");
            bool Taken(Func<User, bool> f) => st.Users.Any(x => x != me && f(x));
            Must(un.Length == 0 || !Taken(x => x.Username.Equals(un, StringComparison.OrdinalIgnoreCase)), "این نام کاربری قبلاً ثبت شده است.");
            Must(em.Length == 0 || !Taken(x => x.Email.Equals(em, StringComparison.OrdinalIgnoreCase)), "این ایمیل قبلاً ثبت شده است.");
            Must(phone.Length == 0 || !Taken(x => x.Phone == phone), "این شماره موبایل به حساب دیگری متصل است.");
        }

        // ---------- D. authentication and account ----------
        // Credential errors answer 2xx with a code (final for the program); the JWT route answers 403.
        Web.On("POST", "/mobile/v2/loginByUsernameEmailPhone", c =>
        {
            string login = c.S("username").Trim(), pass = c.S("password");
            JsonObject Fail(string code, string msg) => new() { ["code"] = code, ["message"] = msg };
            if (login.Length == 0 || pass.Length == 0) return Fail("missing_credentials", "نام کاربری و رمز عبور را وارد کنید.");
            var u = FindLogin(login);
            if (u == null) return Fail("invalid_credentials", "کاربری با این نام کاربری، ایمیل یا شماره پیدا نشد.");
            return u.Password.Length > 0 && u.Password == pass ? st.Session(u) : Fail("invalid_password", "رمز عبور اشتباه است.");
        });
        Web.On("POST", "/jwt-auth/v1/token", c =>
        {
            var u = FindLogin(c.S("username"));
            if (u == null || u.Password.Length == 0 || u.Password != c.S("password")) throw new Err(403, "نام کاربری یا رمز عبور اشتباه است.", "[jwt_auth] incorrect_password");
            var s = st.Session(u); s.Remove("needs_complete"); s.Remove("id"); s.Remove("user_id");   // the standard JWT answer has no id
            return s;
        });
        Web.On("POST", "/mobile/v2/app_otp", c =>
        {
            var phone = State.NormPhone(c.S("phone"));
            if (!Regex.IsMatch(phone, PhoneRx)) return new JsonObject { ["success"] = false, ["message"] = "شماره موبایل معتبر نیست (مثل 09121234567)." };
            var code = Code(5); int ttl = (int?)cfg["otp_ttl"] ?? 300;
            st.Otp[phone] = (code, DateTime.Now.AddSeconds(ttl));
            Web.Say($"[OTP] login code for {phone}: {code}   (valid {ttl} s; printed here instead of an SMS)");
            return new JsonObject { ["success"] = true, ["phone"] = phone, ["message"] = "کد ورود ارسال شد.", ["expires_in"] = ttl };
        });
        Web.On("POST", "/mobile/v2/app_otp_verify", c =>
        {
            var phone = State.NormPhone(c.S("phone"));
            Must(st.Otp.TryGetValue(phone, out var o) && o.until > DateTime.Now && o.code == Seed.Digits(c.S("code")).Trim(), "کد واردشده صحیح نیست یا منقضی شده است.");
            st.Otp.Remove(phone);
            var u = st.Users.FirstOrDefault(x => x.Phone == phone) ?? st.NewUser("", "", "", phone, phone);   // a new phone signs up, incomplete
            return st.Session(u);
        });
        Web.On("POST", "/mobile/v1/users/register", c =>
        {
            string un = c.S("username").Trim(), em = c.S("email").Trim(), pw = c.S("password");
            Must(un.Length > 0 && em.Length > 0 && pw.Length > 0, "نام کاربری، ایمیل و رمز عبور لازم است.");
            Check(null, un, em, pw);
            var u = st.NewUser(un, em, pw, "", un);
            return new JsonObject { ["code"] = 200, ["message"] = "ثبت‌نام انجام شد.", ["data"] = new JsonObject { ["user_id"] = u.Id, ["username"] = un } };
        });
        Web.On("POST", "/mobile/v2/app_complete_profile", c =>
        {
            var u = c.Need();
            string phone = c.S("phone").Length > 0 ? State.NormPhone(c.S("phone")) : "", un = u.Username.Length == 0 ? c.S("username").Trim() : "",
                em = c.S("email").Trim(), pw = c.S("password"), dn = c.S("display_name").Trim();
            Check(u, un, em, pw, phone, dn);
            if (phone.Length > 0) u.Phone = phone;
            if (un.Length > 0) u.Username = un;
            if (em.Length > 0) u.Email = em;
            if (pw.Length > 0) u.Password = pw;
            if (dn.Length > 0) u.Display = dn;
            return Ok("اطلاعات حساب ذخیره شد.", new JsonObject { ["needs_complete"] = State.NeedsComplete(u) });
        });
        Web.On("POST", "/mobile/v2/easy-login/claim", c =>
        {
            var code = Seed.Digits(c.S("code")).Trim();
            Must(st.Easy.TryGetValue(code, out var e) && e.until > DateTime.Now, "کد نامعتبر است یا منقضی شده.");
            st.Easy.Remove(code);
            var s = st.Session(e.u);
            return c.B("with_jwt") ? new JsonObject { ["success"] = true, ["jwt"] = s } : Ok("وارد شدید.", s);
        });
        Web.On("POST", "/mobile/v2/easy-login/create", c =>
        {
            var u = c.Need(); int ttl = (int?)cfg["easy_login_ttl"] ?? 120;
            foreach (var k in st.Easy.Where(x => x.Value.u == u || x.Value.until < DateTime.Now).Select(x => x.Key).ToList()) st.Easy.Remove(k);
            string code; do code = Code(6); while (st.Easy.ContainsKey(code));
            st.Easy[code] = (u, DateTime.Now.AddSeconds(ttl));
            Web.Say($"[EASY-LOGIN] code {code} for user {u.Id} (valid {ttl} s)");
            return Ok("این کد را در دستگاه دیگر وارد کنید.", new JsonObject { ["code"] = code, ["expires_in"] = ttl });
        });
        Web.On("GET", "/mobile/v2/userInfo", c =>
        {
            var u = c.Need();
            return new JsonObject
            {
                ["id"] = u.Id, ["username"] = u.Username, ["email"] = u.Email, ["phone"] = u.Phone, ["display_name"] = u.Name, ["avatar"] = st.Avatar(u),
                ["has_active_sub"] = false, ["is_expired"] = true, ["sub_daysRemain"] = 0,
            };
        });
        Web.On("GET", "/mobile/v2/app_account", c =>
        {
            var u = c.Need();
            return new JsonObject
            {
                ["success"] = true, ["id"] = u.Id, ["needs_complete"] = State.NeedsComplete(u), ["display_name"] = u.Display, ["avatar"] = st.Avatar(u),
                ["need_username"] = u.Username.Length == 0, ["need_password"] = u.Password.Length == 0, ["email"] = u.Email, ["phone"] = u.Phone, ["username"] = u.Username,
            };
        });
        Web.On("POST", "/mobile/v1/editUser", c =>
        {
            var u = c.Need();
            string name = c.S("name").Trim(), em = c.S("newEmail").Trim(), pw = c.S("password");
            Check(u, "", em, pw, "", name);
            if (name.Length > 0) u.Display = name;
            if (em.Length > 0) u.Email = em;
            if (pw.Length > 0) u.Password = pw;
            return Ok("پروفایل شما به‌روز شد.");
        });
        Web.On("GET", "/mobile/v2/dashboard", c =>
        {
            var u = c.Need();
            return new JsonObject
            {
                ["comments"] = new JsonArray(st.Comments.Where(x => x.UserId == u.Id).OrderByDescending(x => x.Date).Select(x => (JsonNode?)new JsonObject
                {
                    ["comment_ID"] = x.Id, ["post_id"] = x.Post, ["post_title"] = sd.Get(x.Post) is { } t ? $"{t.En} {t.Fa}" : "",
                    ["comment_content"] = x.Text, ["comment_date"] = x.Date,
                }).ToArray()),
            };
        });

        // ---------- C. per-title actions ----------
        Web.On("GET", "/mobile/v2/get_watchlist", c => sd.Cards(Enumerable.Reverse(c.Need().Watch).Select(sd.Get).OfType<Title>()));
        Web.On("POST", "/mobile/v2/add_watchlist", c =>
        {
            var u = c.Need(); var t = Post(c);
            bool add = !u.Watch.Remove(t.Id);
            if (add) u.Watch.Add(t.Id);
            return Ok(add ? "به لیست تماشا اضافه شد." : "از لیست تماشا حذف شد.", new JsonObject { ["is_added"] = add });
        });
        Web.On("POST", "/mobile/v2/set_post_notification", c =>
        {
            var u = c.Need(); var t = Post(c);
            bool add = !u.Notify.Remove(t.Id);
            if (add) u.Notify.Add(t.Id);
            return new JsonObject { ["success"] = true, ["is_added"] = add, ["msg"] = add ? $"با انتشار قسمت جدید «{t.Fa}» خبرتان می‌کنیم." : "اعلان قسمت جدید خاموش شد." };
        });
        int Vote(string a) => a is "like" or "1" or "up" ? 1 : a is "dislike" or "-1" or "down" ? -1 : throw new Err(400, "نوع رأی نامعتبر است.");
        Web.On("POST", "/mobile/v2/setVote", c =>
        {
            var u = c.Need(); var t = Post(c); int v = Vote(c.S("user_action"));
            bool same = u.Votes.GetValueOrDefault(t.Id) == v;   // the same vote again takes it back
            if (same) u.Votes.Remove(t.Id); else u.Votes[t.Id] = v;
            var (likes, dislikes, mine) = st.TitleVotes(t.Id, u);
            var msg = same ? "رأی شما برداشته شد." : v > 0 ? "خوشحالیم که پسندیدید." : "نظر شما ثبت شد.";
            return new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["msg"] = msg, ["likes"] = likes, ["dislikes"] = dislikes, ["my_vote"] = mine } };
        });
        Web.On("GET", "/mobile/v2/get_comments", c =>
        {
            var t = Post(c); int limit = c.I("limit") > 0 ? Math.Min(50, c.I("limit")) : 10;
            var all = st.TopComments(t.Id).ToList();
            var data = new JsonArray(all.Skip((c.Page - 1) * limit).Take(limit).Select(x => (JsonNode?)st.CommentJson(x, c.U != null ? "u" + c.U.Id : "")).ToArray());
            return new JsonObject { ["data"] = data, ["total"] = st.Comments.Count(x => x.Post == t.Id), ["pages"] = (all.Count + limit - 1) / limit };
        });
        Web.On("POST", "/mobile/v2/send_comment", c =>
        {
            var u = c.Need(); var t = Post(c, "post"); var text = c.S("content").Trim();
            Must(text.Length >= 2, "متن نظر خیلی کوتاه است.");
            var parent = c.I("parent_id") > 0 ? st.Comments.FirstOrDefault(x => x.Id == c.I("parent_id") && x.Post == t.Id) ?? throw new Err(404, "نظری که به آن پاسخ می‌دهید پیدا نشد.") : null;
            if (parent is { Parent: > 0 }) parent = st.Comments.First(x => x.Id == parent.Parent);   // threads stay one level deep
            var cm = new Comment { Id = st.NextComment, Post = t.Id, Parent = parent?.Id ?? 0, UserId = u.Id, Author = u.Name, Text = text, Date = State.Now, Spoiler = c.B("is_spoiler") };
            st.Comments.Add(cm);
            if (parent != null && parent.UserId != u.Id && st.Users.FirstOrDefault(x => x.Id == parent.UserId) is { } owner)
                st.AddNotif(owner, "پاسخ به نظر شما", $"{u.Name} به نظر شما درباره «{t.Fa}» پاسخ داد: {(text.Length > 60 ? text[..60] + "…" : text)}", "comment_reply", t.Id);
            return Ok("نظر شما ثبت شد.", new JsonObject { ["comment_id"] = cm.Id });
        });
        // Comment votes are kept per device (guests vote too), else per user; the same vote again takes it back.
        Web.On("POST", "/asl/v1/comment_vote", c =>
        {
            var cm = st.Comments.FirstOrDefault(x => x.Id == c.I("comment_id")) ?? throw new Err(404, "نظر پیدا نشد.");
            var voter = c.S("device").Trim() is { Length: > 0 } d ? "d" + d : c.U != null ? "u" + c.U.Id : throw new Err(400, "شناسه دستگاه لازم است.");
            int v = Vote(c.S("user_action"));
            if (cm.Votes.GetValueOrDefault(voter) == v) cm.Votes.Remove(voter); else cm.Votes[voter] = v;
            int mine = cm.Votes.GetValueOrDefault(voter);
            return new JsonObject { ["success"] = true, ["my_vote"] = mine > 0 ? "like" : mine < 0 ? "dislike" : "", ["likes"] = cm.Likes, ["dislikes"] = cm.Dislikes };
        });

        // ---------- E. per-user data ----------
        Web.On("GET", "/mobile/v2/app_notifs", c =>
        {
            var u = c.Need();
            return new JsonObject
            {
                ["unread"] = u.Notifs.Count(n => !n.Read),
                ["items"] = new JsonArray(u.Notifs.OrderByDescending(n => n.Id).Select(n => (JsonNode?)new JsonObject
                {
                    ["id"] = n.Id, ["title"] = n.Title, ["message"] = n.Message, ["date"] = State.Fmt(n.At), ["image"] = n.Post > 0 ? sd.Img("poster", n.Post) : "",
                    ["post_id"] = n.Post, ["ticket_id"] = n.Ticket, ["type"] = n.Type, ["read"] = n.Read, ["is_read"] = n.Read,
                }).ToArray()),
            };
        });
        Web.On("POST", "/mobile/v2/app_notif_action", c =>
        {
            var u = c.Need(); var ids = Ids(c.S("ids"));
            switch (c.S("action"))
            {
                case "read_all": u.Notifs.ForEach(n => n.Read = true); break;
                case "delete_all": u.Notifs.Clear(); break;
                case "read": u.Notifs.Where(n => ids.Contains(n.Id)).ToList().ForEach(n => n.Read = true); break;
                case "delete": u.Notifs.RemoveAll(n => ids.Contains(n.Id)); break;
                default: throw new Err(400, "عملیات نامعتبر است.");
            }
            return Ok("انجام شد.", new JsonObject { ["unread"] = u.Notifs.Count(n => !n.Read) });
        });

        Web.On("GET", "/mobile/v2/watch_progress", c =>
            new JsonObject { ["data"] = st.Continue(c.Need(), false, c.I("per_page") > 0 ? c.I("per_page") : 60, c.Q("type")) });
        Web.On("POST", "/mobile/v2/watch_progress/save", c =>
        {
            var u = c.Need(); var t = Post(c);
            u.Prog[t.Id] = new Progress
            {
                Post = t.Id, Series = t.Series, Season = c.I("season_no"), Episode = c.I("episode_no"), Row = c.I("movie_row_no"),
                Pos = Math.Max(0, c.I("position_seconds")), Dur = Math.Max(0, c.I("duration_seconds")), At = DateTime.Now,
            };
            return Ok("ذخیره شد.");
        });
        Web.On("POST", "/mobile/v2/watch_progress/remove", c =>
        {
            Must(c.Need().Prog.Remove(c.I("post_id")), "این عنوان در «ادامه تماشا» نیست.", 404);
            return Ok("از ادامه تماشا برداشته شد.");
        });

        Web.On("GET", "/mobile/v2/app_player_prefs", c => new JsonObject { ["prefs"] = c.Need().Prefs });
        Web.On("POST", "/mobile/v2/app_player_prefs", c =>
        {
            var u = c.Need();
            var p = c.Body["prefs"] is JsonObject o ? o.ToJsonString() : c.S("prefs");
            bool ok; try { ok = JsonNode.Parse(p) is JsonObject; } catch { ok = false; }
            Must(ok, "تنظیمات پخش باید یک شیء JSON باشد.");
            u.Prefs = p;
            return Ok("تنظیمات پخش ذخیره شد.");
        });

        UList Mine(Ctx c, User u) => st.Lists.FirstOrDefault(l => l.Id == c.I("list_id") && l.Owner == u.Id) ?? throw new Err(404, "این لیست پیدا نشد.");
        List<int> Known(string s) => Ids(s).Where(i => sd.Get(i) != null).Distinct().ToList();
        Web.On("GET", "/mobile/v2/lists/my", c =>
        {
            var u = c.Need();
            return new JsonObject
            {
                ["lists"] = new JsonArray(st.Lists.Where(l => l.Owner == u.Id).OrderByDescending(l => l.Id).Select(l => (JsonNode?)new JsonObject
                { ["id"] = l.Id, ["name"] = l.Name, ["list_desc"] = l.Desc, ["is_private"] = l.Private ? 1 : 0, ["films"] = st.ListFilms(l) }).ToArray()),
            };
        });
        Web.On("POST", "/mobile/v2/lists/create", c =>
        {
            var u = c.Need(); var name = c.S("name").Trim();
            Must(name.Length > 0, "نام لیست را بنویسید.");
            var l = new UList { Id = st.NextList, Owner = u.Id, OwnerName = u.Name, Name = name, Desc = c.S("list_desc").Trim(), Private = c.B("is_private"), Films = Known(c.S("films")) };
            st.Lists.Add(l);
            return Ok($"لیست «{name}» ساخته شد.", new JsonObject { ["list_id"] = l.Id });
        });
        Web.On("PUT", "/mobile/v2/lists/update-items", c =>
        {
            var l = Mine(c, c.Need()); var ids = Known(c.S("films")); var mode = c.S("mode");
            Must(mode is "add" or "remove", "حالت نامعتبر است (add یا remove).");
            if (mode == "remove") l.Films.RemoveAll(ids.Contains); else l.Films.AddRange(ids.Where(i => !l.Films.Contains(i)));
            return Ok(mode == "add" ? "به لیست اضافه شد." : "از لیست حذف شد.");
        });
        Web.On("PUT", "/mobile/v2/lists/update", c =>
        {
            var l = Mine(c, c.Need());
            if (c.S("name").Trim().Length > 0) l.Name = c.S("name").Trim();
            if (c.Body.ContainsKey("list_desc")) l.Desc = c.S("list_desc").Trim();
            if (c.Body.ContainsKey("is_private")) l.Private = c.B("is_private");
            return Ok("لیست به‌روز شد.");
        });
        Web.On("DELETE", "/mobile/v2/lists/delete", c =>
        {
            var l = Mine(c, c.Need());
            st.Lists.Remove(l);
            return Ok($"لیست «{l.Name}» حذف شد.");
        });

        // Tickets: every member message gets a support reply at once (status 2), so the chat has two sides.
        void Support(User u, Ticket t)
        {
            var dep = cfg["ticket_deps"]?.AsArray().FirstOrDefault(d => d!["ticket_dep_id"]?.ToString() == t.Dep)?["ticket_dep_name"]?.ToString() ?? "پشتیبانی";
            t.Msgs.Add((1, (cfg["support_reply"]?.ToString() ?? "").Replace("{name}", u.Name).Replace("{subject}", t.Subject).Replace("{dep}", dep), DateTime.Now));
            t.Status = 2;
            st.AddNotif(u, $"پاسخ تیکت {t.Id}", $"پشتیبانی به تیکت شما «{t.Subject}» پاسخ داد.", "ticket", 0, t.Id);
        }
        Web.On("GET", "/mobile/v2/tickets", c => new JsonArray(c.Need().Tickets.OrderByDescending(t => t.Id).Select(t => (JsonNode?)new JsonObject
        { ["id"] = t.Id, ["status"] = t.Status, ["department"] = t.Dep, ["subject"] = t.Subject, ["title"] = t.Subject, ["created_at"] = State.Fmt(t.At) }).ToArray()));
        Web.On("GET", "/mobile/v2/tickets_msg/{id}", c =>
        {
            var t = c.Need().Tickets.FirstOrDefault(x => x.Id.ToString() == c.R("id")) ?? throw new Err(404, "تیکت پیدا نشد.");
            return new JsonArray(t.Msgs.Select(m => (JsonNode?)new JsonObject { ["reply_id"] = m.reply, ["msg"] = m.msg, ["created_at"] = State.Fmt(m.at) }).ToArray());
        });
        Web.On("POST", "/mobile/v2/send_ticket", c =>
        {
            var u = c.Need(); string title = c.S("title").Trim(), msg = c.S("message").Trim();
            Must(title.Length >= 2, "موضوع تیکت را بنویسید.");
            Must(msg.Length >= 2, "متن پیام را بنویسید.");
            var t = new Ticket { Id = st.NewTicketId, Status = 1, Dep = c.S("dep").Trim(), Subject = title };
            t.Msgs.Add((0, msg, DateTime.Now));
            u.Tickets.Add(t);
            Support(u, t);
            return Ok("تیکت شما ثبت شد.", new JsonObject { ["ticket_id"] = t.Id });
        });
        Web.On("POST", "/mobile/v2/send_ticket_message", c =>
        {
            var u = c.Need(); var msg = c.S("message").Trim();
            var t = u.Tickets.FirstOrDefault(x => x.Id == c.I("ticket_id")) ?? throw new Err(404, "تیکت پیدا نشد.");
            Must(t.Status != 3, "این تیکت بسته شده است؛ تیکت جدید بزنید.");
            Must(msg.Length > 0, "متن پیام را بنویسید.");
            t.Msgs.Add((0, msg, DateTime.Now));
            Support(u, t);
            return Ok("پاسخ شما ارسال شد.");
        });

        // Requests: a name matching a catalogue title of that type is approved at once (with post_id), others wait.
        Web.On("GET", "/mobile/v2/requests", c => new JsonArray(c.Need().Requests.OrderByDescending(r => r.Id).Select(r => (JsonNode?)new JsonObject
        { ["id"] = r.Id, ["name"] = r.Name, ["type"] = r.Type, ["status"] = r.Status, ["post_id"] = r.Post, ["created_at"] = State.Fmt(r.At) }).ToArray()));
        Web.On("POST", "/mobile/v1/sendRequest", c =>
        {
            var u = c.Need(); var name = c.S("name").Trim(); var n = Seed.Norm(name);
            Must(name.Length >= 2, "نام فیلم یا سریال را بنویسید.");
            int type = c.I("category") == 2 ? 2 : 1;
            var hit = sd.Titles.FirstOrDefault(t => t.Series == (type == 2) && (Seed.Norm(t.En) == n || Seed.Norm(t.Fa) == n || n.StartsWith(Seed.Norm(t.En) + " ")));
            var r = new Req { Id = st.NextReq, Name = name, Type = type, Status = hit != null ? 2 : 1, Post = hit?.Id ?? 0 };
            u.Requests.Add(r);
            if (hit != null) st.AddNotif(u, "درخواست شما تأیید شد", $"«{hit.Fa}» که درخواست کرده بودید روی سایت است.", "request", hit.Id);
            return Ok(hit != null ? "این عنوان روی سایت موجود است؛ درخواست تأیید شد." : "درخواست شما ثبت شد و بررسی می‌شود.");
        });
    }
}
