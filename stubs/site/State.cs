// Stand-in for the film site (stubs/site), NOT the real site: the in-memory state that the program's
// own calls create (accounts, tokens, codes, watchlist, votes, comments, progress, lists, notifications,
// tickets, requests), seeded from seed.json at start.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SiteStandIn;

public sealed class User
{
    public int Id;
    public string Username = "", Email = "", Phone = "", Password = "", Display = "";
    public DateTime Created = DateTime.Now;
    public readonly List<int> Watch = new();
    public readonly HashSet<int> Notify = new();
    public readonly Dictionary<int, int> Votes = new();            // post -> +1 like / -1 dislike
    public readonly Dictionary<int, Progress> Prog = new();
    public string Prefs = "";
    public readonly List<Notif> Notifs = new();
    public readonly List<Ticket> Tickets = new();
    public readonly List<Req> Requests = new();
    public string Name => Display.Length > 0 ? Display : Username.Length > 0 ? Username : Phone;
}
public sealed class Progress { public int Post, Season, Episode, Row, Pos, Dur; public bool Series; public DateTime At; }
public sealed class Notif { public int Id, Post, Ticket; public string Title = "", Message = "", Type = ""; public bool Read; public DateTime At = DateTime.Now; }
public sealed class Ticket { public int Id, Status; public string Dep = "", Subject = ""; public DateTime At = DateTime.Now; public readonly List<(int reply, string msg, DateTime at)> Msgs = new(); }
public sealed class Req { public int Id, Type, Status, Post; public string Name = ""; public DateTime At = DateTime.Now; }
public sealed class UList { public int Id, Owner, Likes; public string OwnerName = "", Name = "", Desc = ""; public bool Private; public List<int> Films = new(); }
public sealed class Comment
{
    public int Id, Post, Parent, UserId, BaseLikes, BaseDislikes;
    public string Author = "", Text = "", Date = "";
    public bool Spoiler;
    public readonly Dictionary<string, int> Votes = new();         // voter (device or user) -> +1 / -1
    public int Likes => BaseLikes + Votes.Values.Count(v => v > 0);
    public int Dislikes => BaseDislikes + Votes.Values.Count(v => v < 0);
}

public sealed class State
{
    public readonly Seed Seed;
    public readonly Opt Opt;
    public readonly bool UpdatesOff = Environment.GetEnvironmentVariable("SITE_UPDATES") is not ("on" or "1" or "true");
    public readonly List<User> Users = new();
    public readonly Dictionary<string, User> Tokens = new();
    public readonly Dictionary<string, (string code, DateTime until)> Otp = new();
    public readonly Dictionary<string, (User u, DateTime until)> Easy = new();
    public readonly List<UList> Lists = new();
    public readonly List<Comment> Comments = new();
    int _uid = 100, _nid = 1000, _tid = 500, _rid = 300, _lid = 900, _cid = 5000;
    public int NextList => ++_lid;
    public int NextComment => ++_cid;
    public int NextReq => ++_rid;
    public static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");

    public State(Seed seed, Opt opt)
    {
        Seed = seed; Opt = opt;
        foreach (var n in seed.Arr("users"))
            NewUser(n!["username"]!.ToString(), n["email"]!.ToString(), n["password"]!.ToString(), NormPhone(n["phone"]!.ToString()), n["display_name"]!.ToString());
        foreach (var n in seed.Arr("lists"))
        {
            var owner = ByName(n!["owner"]?.ToString() ?? "");
            Lists.Add(new UList
            {
                Id = (int)n["id"]!, Owner = owner?.Id ?? 0, OwnerName = owner?.Name ?? n["user_name"]?.ToString() ?? "", Name = n["name"]!.ToString(),
                Desc = n["desc"]?.ToString() ?? "", Private = n["private"]?.ToString() == "1", Likes = (int?)n["likes"] ?? 0,
                Films = n["films"]!.AsArray().Select(x => (int)x!).ToList(),
            });
        }
        foreach (var n in seed.Arr("comments"))
        {
            var top = AddSeedComment(n!.AsObject(), 0, (int)n["post"]!);
            foreach (var r in n["replies"]?.AsArray() ?? new()) AddSeedComment(r!.AsObject(), top.Id, top.Post);
        }
    }

    Comment AddSeedComment(JsonObject o, int parent, int post)
    {
        var u = ByName(o["user"]?.ToString() ?? "");
        var c = new Comment
        {
            Id = NextComment, Post = post, Parent = parent, UserId = u?.Id ?? 0, Author = u?.Name ?? o["author"]?.ToString() ?? "کاربر",
            Text = o["text"]!.ToString(), Date = o["date"]?.ToString() ?? Now, Spoiler = o["spoiler"]?.ToString() == "1",
            BaseLikes = (int?)o["likes"] ?? 0, BaseDislikes = (int?)o["dislikes"] ?? 0,
        };
        Comments.Add(c);
        return c;
    }

    public User? ByName(string username) => username.Length == 0 ? null : Users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

    public static string NormPhone(string p)
    {
        var d = Regex.Replace(Seed.Digits(p), @"\D", "");
        if (d.StartsWith("0098")) d = "0" + d[4..];
        else if (d.StartsWith("98") && d.Length == 12) d = "0" + d[2..];
        else if (d.StartsWith("9") && d.Length == 10) d = "0" + d;
        return d;
    }

    /// <summary>Creates an account with the welcome notifications and one closed ticket from the seed.</summary>
    public User NewUser(string username, string email, string password, string phone, string display)
    {
        var u = new User { Id = ++_uid, Username = username, Email = email, Password = password, Phone = phone, Display = display };
        Users.Add(u);
        foreach (var w in Seed.Config["welcome"]?.AsArray() ?? new())
        {
            var t = Seed.Get((int?)w!["post"] ?? 0);
            string Fill(string s) => t == null ? s : s.Replace("{fa}", t.Fa).Replace("{en}", t.En)
                .Replace("{last}", t.Series ? $"فصل {t.LastS} قسمت {t.LastE}" : t.Year.ToString());
            AddNotif(u, Fill(w["title"]!.ToString()) + (t != null ? ": " + t.Fa : ""), Fill(w["message"]!.ToString()), w["type"]?.ToString() ?? "system", t?.Id ?? 0);
        }
        if (Seed.Config["closed_ticket"] is JsonObject ct)
        {
            var at = DateTime.Now.AddDays(-((int?)ct["days_ago"] ?? 10));
            var tk = new Ticket { Id = ++_tid, Status = 3, Dep = ct["dep"]?.ToString() ?? "", Subject = ct["subject"]!.ToString(), At = at };
            int i = 0;
            foreach (var m in ct["messages"]!.AsArray()) tk.Msgs.Add((i % 2 == 0 ? 0 : 1, m!.ToString(), at.AddHours(i++ * 3)));
            u.Tickets.Add(tk);
        }
        return u;
    }

    public void AddNotif(User u, string title, string msg, string type, int post = 0, int ticket = 0) =>
        u.Notifs.Add(new Notif { Id = ++_nid, Title = title, Message = msg, Type = type, Post = post, Ticket = ticket });

    public int NewTicketId => ++_tid;

    public string IssueToken(User u)
    {
        var tok = "mlx_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        Tokens[tok] = u;
        return tok;
    }

    /// <summary>The token may come from X-USER-TOKEN, ?user_token=, body user_token or body token.</summary>
    public void Identify(Ctx c)
    {
        var t = c.H.Request.Headers["X-USER-TOKEN"].ToString();
        if (t.Length == 0) t = c.Q("user_token");
        if (t.Length == 0) t = c.Body["user_token"]?.ToString() ?? "";
        if (t.Length == 0) t = c.Body["token"]?.ToString() ?? "";
        c.HadToken = t.Length > 0;
        c.U = t.Length > 0 ? Tokens.GetValueOrDefault(t) : null;
    }

    public JsonObject Session(User u) => new()
    {
        ["token"] = IssueToken(u), ["user_display_name"] = u.Name, ["user_email"] = u.Email, ["user_nicename"] = u.Username,
        ["id"] = u.Id, ["user_id"] = u.Id, ["needs_complete"] = NeedsComplete(u),
    };

    public static bool NeedsComplete(User u) => u.Display.Trim().Length < 2 || Regex.IsMatch(u.Display, @"^\+?[0-9]{6,}$")
        || u.Email.Length == 0 || u.Username.Length == 0 || u.Password.Length == 0;

    public string Avatar(User u) => Seed.Img("avatar", "u" + u.Id);

    // ---------- per-title data ----------
    public (int likes, int dislikes, string mine) TitleVotes(int post, User? me)
    {
        int likes = 20 + post * 37 % 180, dislikes = 2 + post * 13 % 25;
        foreach (var u in Users) if (u.Votes.TryGetValue(post, out var v)) { if (v > 0) likes++; else dislikes++; }
        int my = me != null && me.Votes.TryGetValue(post, out var m) ? m : 0;
        return (likes, dislikes, my > 0 ? "like" : my < 0 ? "dislike" : "");
    }

    public JsonObject CommentJson(Comment c, string voter)
    {
        var mine = c.Votes.GetValueOrDefault(voter);
        return new JsonObject
        {
            ["id"] = c.Id, ["comment_ID"] = c.Id, ["post_id"] = c.Post, ["parent"] = c.Parent, ["author"] = c.Author, ["comment_author"] = c.Author,
            ["avatar"] = c.UserId > 0 ? Seed.Img("avatar", "u" + c.UserId) : Seed.Img("avatar", "c" + c.Id),
            ["content"] = c.Text, ["comment_content"] = c.Text, ["date"] = c.Date, ["comment_date"] = c.Date,
            ["is_spoiler"] = c.Spoiler ? "1" : "0", ["like_count"] = c.Likes, ["dislike_count"] = c.Dislikes,
            ["my_vote"] = mine > 0 ? "like" : mine < 0 ? "dislike" : "",
            ["replies"] = new JsonArray(Comments.Where(r => r.Parent == c.Id).OrderBy(r => r.Date).ThenBy(r => r.Id).Select(r => (JsonNode?)CommentJson(r, voter)).ToArray()),
        };
    }

    public IEnumerable<Comment> TopComments(int post) => Comments.Where(c => c.Post == post && c.Parent == 0).OrderByDescending(c => c.Date).ThenByDescending(c => c.Id);

    public JsonArray ListFilms(UList l) => Seed.Cards(l.Films.Select(Seed.Get).Where(t => t != null).Select(t => t!));

    /// <summary>ContinueItem: card keys plus the saved position (contract §1.2).</summary>
    public JsonObject ContinueItem(Progress p, Title t)
    {
        var o = Seed.Card(t);
        double pct = p.Dur > 0 ? Math.Round(Math.Min(1.0, (double)p.Pos / p.Dur), 3) : 0;
        int left = Math.Max(0, p.Dur - p.Pos);
        var versions = Seed.FilmDl(t);
        string label = p.Series ? $"فصل {p.Season} · قسمت {p.Episode}"
            : "نسخه " + (p.Row >= 1 && p.Row <= versions.Count ? versions[p.Row - 1]!["version_label"]!.ToString() : "اصلی");
        o["content_type"] = p.Series ? "series" : "film";
        o["season_no"] = p.Season; o["episode_no"] = p.Episode; o["movie_row_no"] = p.Row;
        o["position_seconds"] = p.Pos; o["duration_seconds"] = p.Dur; o["progress_percent"] = pct;
        o["episode_label"] = label;
        o["remaining_label"] = left >= 60 ? $"{left / 60} دقیقه مانده" : left > 0 ? "کمتر از یک دقیقه مانده" : "تمام شده";
        o["updated_at"] = Fmt(p.At);
        return o;
    }

    /// <summary>Saved positions, newest first; the home rail leaves out films watched to the end.</summary>
    public JsonArray Continue(User u, bool rail, int max, string type = "all") => new(u.Prog.Values
        .Where(p => type is "all" or "" || (type == "series") == p.Series)
        .Where(p => !rail || p.Series || p.Dur == 0 || p.Pos < p.Dur * 0.95)
        .OrderByDescending(p => p.At).Take(max)
        .Select(p => Seed.Get(p.Post) is { } t ? (JsonNode?)ContinueItem(p, t) : null).Where(x => x != null).ToArray());

    /// <summary>film/{id}: full detail with versions or seasons, cast, related, comments and the caller's state.</summary>
    public JsonObject Detail(Title t, User? u)
    {
        var sd = Seed;
        var o = sd.Card(t);
        var (likes, _, _) = TitleVotes(t.Id, u);
        var oscars = sd.Arr("oscar").Select(n => n!.AsArray()).Where(a => (int)a[0]! == t.Id).Select(a => $"برنده اسکار {a[2]} ({a[1]})");
        o["imdbVotes"] = t.Votes; o["runtime"] = $"{t.Rt} دقیقه"; o["rate"] = t.Rate; o["user_vote"] = likes.ToString();
        o["trailer"] = sd.Trailer(t); o["director"] = t.Dir; o["writer"] = t.Dir; o["language"] = sd.Language(t);
        o["awards"] = string.Join("، ", oscars); o["network"] = t.Net;
        if (t.Series) o["air_status"] = t.Air ? "در حال پخش" : "پایان یافته";
        o["genres"] = new JsonArray(t.G.Select(sd.Genre).Where(g => g != null).Select(g => (JsonNode?)new JsonObject { ["name"] = g!.Fa, ["slug"] = g.Slug, ["term_id"] = g.Id }).ToArray());
        o["countries"] = new JsonArray(t.C.Select(c => sd.Countries.FirstOrDefault(x => x.Slug == c)).Where(c => c != null).Select(c => (JsonNode?)new JsonObject
        {
            ["id"] = c!.Id, ["term_id"] = c.Id, ["name"] = c.Fa, ["slug"] = c.Slug, ["image"] = sd.Img("flag", c.Slug), ["count"] = sd.CountIn(x => x.C.Contains(c.Slug)),
        }).ToArray());
        o["full_actors"] = new JsonArray(t.Cast.Where(sd.Actors.ContainsKey).Select(a => (JsonNode?)new JsonObject { ["id"] = a, ["name"] = sd.Actors[a], ["image"] = sd.Img("actor", a) }).ToArray());
        o["related"] = sd.Cards(sd.Related(t));
        var voter = u != null ? "u" + u.Id : "";
        o["comments"] = new JsonArray(TopComments(t.Id).Take(10).Select(c => (JsonNode?)CommentJson(c, voter)).ToArray());
        o["total_comments"] = Comments.Count(c => c.Post == t.Id);
        o["notified"] = u?.Notify.Contains(t.Id) ?? false;
        o["watchlisted"] = u?.Watch.Contains(t.Id) ?? false;
        var p = u?.Prog.GetValueOrDefault(t.Id);
        o["watch_progress"] = new JsonObject
        {
            ["position_seconds"] = p?.Pos ?? 0, ["season_no"] = p?.Season ?? 0, ["episode_no"] = p?.Episode ?? 0,
            ["movie_row_no"] = p?.Row ?? 0, ["duration_seconds"] = p?.Dur ?? 0,
        };
        if (t.Series) o["serial_dl"] = sd.SerialDl(t); else o["film_dl"] = sd.FilmDl(t);
        return o;
    }
}
