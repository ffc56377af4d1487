/*
 * Wraps the site's mobile HTTP API behind one shared instance, returning parsed JSON or the app's
 * card and detail types. Every call builds a request in Req, which adds the API key, client
 * headers and the user token when logged in, then goes through Send, which turns network failures
 * and error statuses into ApiException with a readable message. Reads are memoised at three
 * levels: a config object kept until a fresh reload, a shared home-screen task kept for 3 minutes,
 * and a keyed time-stamped cache for other reads, which Top250 backs with JSON files on disk.
 * Login paths store the token through Session and then fire UserInfo without awaiting it, so the
 * account fields fill in later.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace MelbeLix.Core;

/// <summary>Client for the site's mobile API.</summary>
public sealed class Api
{
    /// <summary>
    /// Single shared client; its caches, home task and unread count live here, so every screen sees
    /// the same memo entries.
    /// </summary>
    public static readonly Api Instance = new();
    /// <summary>
    /// One HttpClient for the process; the 5-minute pooled connection lifetime recycles sockets so
    /// DNS changes are picked up, and the 30-second timeout surfaces in Send as
    /// TaskCanceledException.
    /// </summary>
    public static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Keyed by strings such as "film12" or "genres", each entry holding its store time; every
    /// access takes a lock on the dictionary, since calls may overlap.
    /// </summary>
    readonly Dictionary<string, (DateTime at, object val)> _cache = new(); // memoise light reads

    /// <summary>
    /// Holds the config response until Config is called with fresh set; VipEnabled and
    /// WalletEnabled read this copy.
    /// </summary>
    JsonObject? _config;
    /// <summary>
    /// Set by Account and CompleteProfile from the server's needs_complete flag.
    /// </summary>
    public bool NeedsComplete { get; private set; }
    /// <summary>
    /// Updated by Notifs, which raises UnreadChanged right after each assignment.
    /// </summary>
    public int Unread { get; internal set; }
    public event Action? UnreadChanged;

    // ---------- core ----------
    HttpRequestMessage Req(HttpMethod m, string path, Dictionary<string, string>? q = null)
    {
        // The path may already carry a query, so parameters are joined with "&" in that case; for
        // example "/x?a=1" with b="c d" becomes "/x?a=1&b=c%20d".
        string url = AppConfig.ApiBase + path;
        if (q is { Count: > 0 })
            url += (url.Contains('?') ? "&" : "?")
                   + string.Join("&", q.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
        // Headers are added without validation so values are sent exactly as given.
        var r = new HttpRequestMessage(m, url);
        r.Headers.TryAddWithoutValidation("X-API-KEY", AppConfig.ApiKey);
        r.Headers.TryAddWithoutValidation("X-APP-VERSION", "7.0.0");
        r.Headers.TryAddWithoutValidation("X-KELAKET-CLIENT", AppConfig.ClientName);
        r.Headers.TryAddWithoutValidation("X-ASL-PLATFORM", OperatingSystem.IsMacOS() ? "mac" : "windows");
        // The token header is sent only while a session exists; anonymous reads go out without it.
        if (Session.Instance.LoggedIn)
            r.Headers.TryAddWithoutValidation("X-USER-TOKEN", Session.Instance.Token);
        r.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        return r;
    }

    /// <summary>
    /// The single point where transport and HTTP errors become ApiException, so callers only need
    /// to catch that one type.
    /// </summary>
    async Task<JsonNode> Send(HttpRequestMessage r)
    {
        HttpResponseMessage res;
        // A timeout from the 30-second client limit surfaces as TaskCanceledException, while DNS
        // or socket failures surface as HttpRequestException; each gets its own fixed message.
        try { res = await Http.SendAsync(r); }
        catch (TaskCanceledException) { throw new ApiException("اتصال به سرور برقرار نشد؛ اینترنت را بررسی کنید."); }
        catch (HttpRequestException) { throw new ApiException("اینترنت در دسترس نیست."); }
        var body = await res.Content.ReadAsStringAsync();
        JsonNode? json = null;
        // A body that is not JSON leaves json null rather than throwing, so an error status can
        // still produce a message.
        try { json = JsonNode.Parse(body); } catch { }
        if (!res.IsSuccessStatusCode)
        {
            var j = J.M(json);
            // Prefers the message field and falls back to msg; if both are empty the thrown text
            // includes the numeric status, e.g. 404, which CommentVote matches on.
            var msg = J.S(j["message"]).Length > 0 ? J.S(j["message"]) : J.S(j["msg"]);
            throw new ApiException(msg.Length > 0 ? J.StripTags(msg) : $"خطا در ارتباط با سرور ({(int)res.StatusCode})");
        }
        return json!;
    }

    /// <summary>
    /// GET with optional query parameters; all values are escaped in Req.
    /// </summary>
    public Task<JsonNode> Get(string path, Dictionary<string, string>? q = null) => Send(Req(HttpMethod.Get, path, q));

    /// <summary>
    /// method lets the same JSON body be sent as PUT, as ListItems does.
    /// </summary>
    public Task<JsonNode> Post(string path, Dictionary<string, object?> body, HttpMethod? method = null)
    {
        var r = Req(method ?? HttpMethod.Post, path);
        var o = new JsonObject();
        // Only null, string, int, bool and double keep their JSON type; any other value, such as a
        // long, is sent as its ToString text.
        foreach (var (k, v) in body) o[k] = v switch
        {
            null => null,
            string s => JsonValue.Create(s),
            int i => JsonValue.Create(i),
            bool b => JsonValue.Create(b),
            double d => JsonValue.Create(d),
            _ => JsonValue.Create(v.ToString()),
        };
        r.Content = new StringContent(o.ToJsonString(), Encoding.UTF8, "application/json");
        return Send(r);
    }

    /// <summary>
    /// Query dictionary carrying the session token, for endpoints that expect it as a parameter
    /// rather than only the header.
    /// </summary>
    static Dictionary<string, string> Tok() => new() { ["user_token"] = Session.Instance.Token };

    // ---------- reads (memoised) ----------
    public async Task<JsonObject> Config(bool fresh = false)
    {
        // Returns the kept object without any age check; only fresh forces a new request.
        if (_config != null && !fresh) return _config;
        _config = J.M(await Get("/mobile/v2/config"));
        return _config;
    }

    /// <summary>
    /// Clears the shared home task and every memo entry, including film details, genres and Top250
    /// pages in memory; the Top250 files on disk stay.
    /// </summary>
    public void ResetHome() { _warm = null; lock (_cache) _cache.Clear(); }

    /// <summary>
    /// _warmAt records when the current home task was started, not when it finished.
    /// </summary>
    Task<HomeData>? _warm; DateTime _warmAt;
    /// <summary>
    /// Reuses the in-flight or finished home task so a later Home call within 3 minutes shares it.
    /// The timestamp is set only when a task starts, so a stale task is reloaded as in Home.
    /// </summary>
    public Task<HomeData> WarmHome() => Home();
    async Task<HomeData> LoadHome()
    {
        // On failure the shared task is dropped so the next Home call retries instead of handing
        // back the same faulted task.
        try { return HomeData.From(await Get("/mobile/v2/home_screen")); }
        catch { _warm = null; throw; }
    }
    /// <summary>
    /// Example: a load started at 10:00 is returned to callers at 10:02; a call at 10:04 is past 3
    /// minutes and starts a new load.
    /// </summary>
    public Task<HomeData> Home(bool fresh = false)
    {
        // Shared 3-min cache.
        if (fresh || _warm == null || (DateTime.Now - _warmAt).TotalMinutes > 3) { _warmAt = DateTime.Now; _warm = LoadHome(); }
        return _warm;
    }

    /// <summary>
    /// Generic memo: an entry counts only if it is younger than minutes and its stored value is a
    /// T, so the same key reused with another type is a miss.
    /// </summary>
    public async Task<T> Cached<T>(string key, Func<Task<T>> load, int minutes = 5)
    {
        lock (_cache) if (_cache.TryGetValue(key, out var e) && (DateTime.Now - e.at).TotalMinutes < minutes && e.val is T t) return t;
        // The load runs outside the lock, so two callers missing at the same moment both run load
        // and the later result overwrites the earlier.
        var v = await load();
        lock (_cache) _cache[key] = (DateTime.Now, v!);
        return v;
    }

    /// <summary>Detail is mutable (progress, seasons, comment counts) — short memo to bridge back-navigation only.</summary>
    public Task<FilmDetail> Film(int id, bool fresh = false) => fresh ? LoadFilm(id) : Cached("film" + id, () => LoadFilm(id), 2);
    /// <summary>
    /// The fresh path in Film calls this directly, so a forced reload does not refresh the memo
    /// entry.
    /// </summary>
    async Task<FilmDetail> LoadFilm(int id) => FilmDetail.From(await Get($"/mobile/v2/film/{id}"));

    /// <summary>
    /// Filters supply the query; a null f uses a default Filters instance.
    /// </summary>
    public async Task<List<PostCard>> Search(string q, int page = 1, Filters? f = null)
        => J.L(await Get("/mobile/v1/search", (f ?? new Filters()).SearchQuery(q, page))).Select(PostCard.From).ToList();

    /// <summary>
    /// The key joins the full archive query, e.g. "arch" followed by pairs like page=2, so each
    /// filter set and page is memoised separately for the default 5 minutes.
    /// </summary>
    public Task<(List<PostCard> items, int maxPages)> Archive(Filters f, int page = 1)
        => Cached("arch" + string.Join("&", f.ArchiveQuery(page).Select(kv => kv.Key + "=" + kv.Value)), () => LoadArchive(f, page));
    async Task<(List<PostCard> items, int maxPages)> LoadArchive(Filters f, int page)
    {
        var root = J.M(await Get("/mobile/v2/archive", f.ArchiveQuery(page)));
        // maxPages is read from the paginationValues object beside the data list.
        return (J.L(root["data"]).Select(PostCard.From).ToList(),
                J.I(J.M(root["paginationValues"])["maxPages"]));
    }

    public async Task<List<TrendItem>> Trending()
    {
        // Items without a positive id are dropped, and any failure yields an empty list rather
        // than an exception.
        try { return J.L(J.M(await Get("/mobile/v2/trending_week"))["items"]).Select(TrendItem.From).Where(t => t.Id > 0).ToList(); }
        catch { return new List<TrendItem>(); }
    }

    // ---------- filter options ----------
    /// <summary>Genre terms, most used first.</summary>
    public Task<List<Term>> Genres() => Cached("genres", async () =>
        J.L(await Get("/mobile/v1/fetchGenres")).Select(Term.From).Where(t => t.Name.Length > 0)
            .OrderByDescending(t => t.Count).ToList(), 60);

    /// <summary>
    /// The raw search-terms object is kept for 60 minutes.
    /// </summary>
    public Task<JsonObject> SearchTerms() => Cached("terms", async () => J.M(await Get("/mobile/v1/searchTerms")), 60);

    // ---------- weekly covers ----------
    public async Task<List<WeekCover>> WeekCovers(string day)
    {
        // The v2 endpoint is tried first; any failure, or a response without an items key, falls
        // through to the v1 endpoint below.
        try
        {
            var j = J.M(await Get("/mobile/v2/week_covers", new() { ["day"] = day }));
            if (j.ContainsKey("items"))
                return J.L(j["items"]).Select(WeekCover.From).Where(w => w.Id > 0).ToList();
        }
        catch { }
        // Errors here are not caught, so they reach the caller.
        var arr = J.L(await Get("/mobile/v1/getWeeklySeries/" + day));
        // Maps the older shape: en_title else name for the title, poster else image for the
        // artwork, and items without a positive id are dropped.
        return arr.Select(n => { var o = J.M(n); return new WeekCover { Id = J.I(o["id"]),
            En = J.S(o["en_title"]).Length > 0 ? J.S(o["en_title"]) : J.S(o["name"]),
            Image = J.S(o["poster"]).Length > 0 ? J.S(o["poster"]) : J.S(o["image"]),
            Imdb = J.S(o["imdbRating"]), EpLabel = J.S(o["update"]) }; }).Where(w => w.Id > 0).ToList();
    }

    // ---------- curated ladders ----------
    /// <summary>Pages also persist to disk. Memory misses fall through to the file.</summary>
    public Task<(List<PostCard> items, int pages)> Top250(bool series, int page = 1)
        => Cached($"top{series}{page}", () => LoadTop250(series, page), 30);

    /// <summary>
    /// Second level behind the 30-minute memo: one file per list and page, e.g. top250_s_3.json for
    /// page 3 of series.
    /// </summary>
    async Task<(List<PostCard> items, int pages)> LoadTop250(bool series, int page)
    {
        string file = System.IO.Path.Combine(AppConfig.DataDir, "cache", $"top250_{(series?"s":"m")}_{page}.json");
        JsonObject? disk = null;
        // An unreadable or corrupt file is treated as absent.
        try { if (File.Exists(file)) disk = J.M(JsonNode.Parse(await File.ReadAllTextAsync(file))); } catch { }
        // A file whose data list is empty does not count as a hit, so the network is used instead.
        if (disk != null && J.L(disk["data"]).Count > 0)
        {
            // Serve now; refresh quietly if the file is older than 12 hours.
            if ((DateTime.Now - File.GetLastWriteTime(file)).TotalHours > 12)
                _ = Task.Run(async () => { try { await LoadTop250Fresh(series, page, file); } catch { } });
            // The stale copy is returned at once; the background refresh only rewrites the file,
            // so newer data appears on a later load.
            return (J.L(disk["data"]).Select(PostCard.From).ToList(), J.I(disk["pages"]));
        }
        var root = await LoadTop250Fresh(series, page, file);
        return (J.L(root["data"]).Select(PostCard.From).ToList(), J.I(root["pages"]));
    }

    async Task<JsonObject> LoadTop250Fresh(bool series, int page, string file)
    {
        // Fetches one page, choosing the list by the series flag.
        var root = J.M(await Get("/mobile/v2/lists/top250", new() { ["list"] = series ? "series" : "movies", ["page"] = page.ToString() }));
        // Write failures are ignored; the fetched data is still returned.
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!); await File.WriteAllTextAsync(file, root.ToJsonString()); } catch { }
        return root;
    }

    /// <summary>
    /// Preloads pages 1 to 13 of movies, then of series, through Top250 so both the memo and the
    /// files are filled.
    /// </summary>
    public async Task WarmTop250()
    {
        foreach (var series in new[] { false, true })
            for (int p = 1; p <= 13; p++)
            {
                // Stops a list at its last page or on an empty page or any error; e.g. with pages
                // = 10 it loads 1 to 10 and then moves to series.
                try { var (items, pages) = await Top250(series, p); if (p >= pages || items.Count == 0) break; }
                catch { break; }
            }
    }
    public async Task<List<JsonObject>> BoxOffice()
        => J.L(J.M(await Get("/mobile/v2/get_boxoffice"))["data"]).Select(J.M).ToList();
    public async Task<List<PostCard>> Oscar()
        => J.L(J.M(await Get("/mobile/v2/app_oscar"))["items"]).Select(PostCard.From).ToList();
    /// <summary>
    /// Returned as raw JSON for the caller to read.
    /// </summary>
    public async Task<JsonNode> Collections() => await Get("/mobile/v2/app_collections");

    // ---------- auth ----------
    /// <summary>Site account → JWT.</summary>
    public async Task Login(string user, string pass)
    {
        // Stays an empty object when the first call throws, so the token and code checks below see
        // nothing and move on.
        var r = new JsonObject();
        string err = "";
        try { r = J.M(await Post("/mobile/v2/loginByUsernameEmailPhone", new() { ["username"] = user, ["password"] = pass })); }
        catch (ApiException e) { err = e.Message; }
        // UserInfo is started but not awaited, so Login returns before the user id and avatar are
        // stored.
        if (J.S(r["token"]).Length > 0) { Session.Instance.Save(r); _ = UserInfo(); return; }
        string code = J.S(r["code"]);
        // These codes mean the credentials themselves were rejected, so the second login route is
        // skipped and the server's message is thrown at once.
        if (code is "invalid_credentials" or "invalid_password" or "missing_credentials")
            throw new ApiException(J.StripTags(J.S(r["message"])));
        try
        {
            // Second route: the token endpoint, tried whenever the first call gave no token and no
            // credential error.
            var j = J.M(await Post("/jwt-auth/v1/token", new() { ["username"] = user, ["password"] = pass }));
            if (J.S(j["token"]).Length > 0) { Session.Instance.Save(j); _ = UserInfo(); return; }
            if (J.S(j["message"]).Length > 0) err = J.S(j["message"]);
        }
        catch (ApiException e) { err = e.Message; }
        // Message precedence: the second route's error or message, then the first route's
        // exception text, then the first response's message, then a fixed message.
        if (err.Length == 0) err = J.S(r["message"]).Length == 0 ? "ورود ناموفق بود." : J.S(r["message"]);
        throw new ApiException(J.StripTags(err));
    }

    public async Task EasyLoginClaim(string code)
    {
        // with_jwt asks for a token in the response; it may come at the top level or nested under
        // jwt, and both are accepted below.
        var r = J.M(await Post("/mobile/v2/easy-login/claim", new() { ["code"] = code, ["with_jwt"] = true }));
        var jwt = J.S(r["token"]).Length > 0 ? r : J.M(r["jwt"]);
        if (J.S(jwt["token"]).Length == 0)
            throw new ApiException(J.S(r["message"]).Length > 0 ? J.S(r["message"]) : "کد نامعتبر است یا منقضی شده.");
        Session.Instance.Save(jwt);
        _ = UserInfo();
    }

    /// <summary>
    /// Called after each login without being awaited; failures are swallowed and yield an empty
    /// object.
    /// </summary>
    public async Task<JsonObject> UserInfo()
    {
        try
        {
            var j = J.M(await Get("/mobile/v2/userInfo"));
            // Stores the id and avatar; the empty string is passed as the name argument.
            Session.Instance.SetUser(J.I(j["id"]), "", J.S(j["avatar"]));
            return j;
        }
        catch { return new(); }
    }

    public async Task<JsonObject> Account()
    {
        var j = J.M(await Get("/mobile/v2/app_account", Tok()));
        // The session and NeedsComplete are updated only when success is set; the response is
        // returned either way.
        if (J.B(j["success"])) { NeedsComplete = J.B(j["needs_complete"]); Session.Instance.SetUser(default, J.S(j["display_name"]), J.S(j["avatar"])); }
        return j;
    }

    public async Task<List<PostCard>> Watchlist() => J.L(await Get("/mobile/v2/get_watchlist")).Select(PostCard.From).ToList();
    /// <summary>
    /// The endpoint toggles membership; only the server's message text is returned.
    /// </summary>
    public async Task<string> ToggleWatchlist(int id)
        => J.S(J.M(await Post("/mobile/v2/add_watchlist", new() { ["post_id"] = id }))["message"]);

    /// <summary>Like / dislike one comment.</summary>
    public async Task<(bool ok, string myVote, int likes, int dislikes)> CommentVote(int commentId, bool like)
    {
        // A persisted device id is sent with each vote; a missing or shorter-than-8 value is
        // replaced by a new 32-character hex GUID and saved.
        var dev = Store.Instance.Get("device_id", "");
        if (dev.Length < 8) { dev = Guid.NewGuid().ToString("N"); Store.Instance.Set("device_id", dev); }
        JsonObject j;
        // A 404 or a "route" message from Send maps to a fixed message; other errors pass through
        // unchanged.
        try { j = J.M(await Post("/asl/v1/comment_vote",
            new() { ["comment_id"] = commentId, ["user_action"] = like ? "like" : "dislike", ["device"] = dev })); }
        catch (ApiException e) when (e.Message.Contains("404") || e.Message.Contains("route", StringComparison.OrdinalIgnoreCase))
        { throw new ApiException("رأی به نظرها هنوز روی سایت فعال نشده است."); }
        // Returns the server's success flag, the caller's current vote and both totals.
        return (J.B(j["success"]), J.S(j["my_vote"]), J.I(j["likes"]), J.I(j["dislikes"]));
    }

    public async Task<string> Vote(int id, bool like)
    {
        // Sends the session's user id in the body, and the reply text is read from data.msg.
        var j = J.M(await Post("/mobile/v2/setVote", new() { ["user_id"] = Session.Instance.UserId, ["post_id"] = id, ["user_action"] = like ? "like" : "dislike" }));
        return J.S(J.M(j["data"])["msg"]);
    }

    public async Task<JsonObject> ToggleNotify(int id)
        => J.M(await Post("/mobile/v2/set_post_notification", new() { ["post_id"] = id }));

    public async Task<JsonObject> FilmExtra(int id)
    {
        // Failures yield an empty object so the detail screen can render without extras.
        try { return J.M(await Get($"/mobile/v2/app_film_extra/{id}", Tok())); } catch { return new(); }
    }

    /// <summary>
    /// Comments are paged ten at a time.
    /// </summary>
    public async Task<JsonObject> Comments(int id, int page = 1)
        => J.M(await Get("/mobile/v2/get_comments", new() { ["post_id"] = id.ToString(), ["page"] = page.ToString(), ["limit"] = "10" }));
    /// <summary>
    /// parent 0 posts a top-level comment; a comment id makes it a reply.
    /// </summary>
    public async Task<JsonObject> SendComment(int id, string text, int parent = 0, bool spoiler = false)
        => J.M(await Post("/mobile/v2/send_comment", new() { ["author"] = Session.Instance.UserId, ["post"] = id, ["content"] = text, ["parent_id"] = parent, ["is_spoiler"] = spoiler }));

    public async Task<List<JsonObject>> Notifs()
    {
        var j = J.M(await Get("/mobile/v2/app_notifs", Tok()));
        // The count is updated and the event raised before the items are returned, so any badge
        // listener sees the new number first.
        Unread = J.I(j["unread"]); UnreadChanged?.Invoke();
        return J.L(j["items"]).Select(J.M).ToList();
    }
    /// <summary>
    /// Fire-and-forget refresh of the badge; errors are dropped and leave the old count.
    /// </summary>
    public async Task RefreshUnread() { try { await Notifs(); } catch { } }
    /// <summary>
    /// ids are sent as one comma-joined string, empty when none are given.
    /// </summary>
    public Task NotifAction(string action, IEnumerable<int>? ids = null)
        => Post("/mobile/v2/app_notif_action", new() { ["user_token"] = Session.Instance.Token, ["action"] = action, ["ids"] = string.Join(",", ids ?? Array.Empty<int>()) });

    public async Task RemoveProgress(int postId)
    {
        await Post("/mobile/v2/watch_progress/remove", new() { ["post_id"] = postId, ["user_token"] = Session.Instance.Token });
        // Only the home task is dropped; memo entries such as film details keep their old progress
        // until they expire.
        _warm = null;   // next Home read shows the updated Continue rail
    }

    public async Task<List<ContinueItem>> WatchHistory()
    {
        // Reads up to 60 entries of all types in a single request.
        var j = J.M(await Get("/mobile/v2/watch_progress", new() { ["type"] = "all", ["per_page"] = "60" }));
        return J.L(j["data"]).Select(ContinueItem.From).ToList();
    }

    /// <summary>Resume-position sync.</summary>
    public async Task SaveProgress(int postId, bool series, int season, int episode, int row, int position, int duration, string reason = "interval")
    {
        // Skipped when no one is logged in or the length is unknown; a duration of 0 would make
        // any position meaningless.
        if (!Session.Instance.LoggedIn || duration <= 0) return;
        try
        {
            // watched_seconds simply repeats the position; failures are swallowed so playback is
            // never interrupted.
            await Post("/mobile/v2/watch_progress/save", new()
            {
                ["post_id"] = postId, ["content_type"] = series ? "series" : "film",
                ["season_no"] = season, ["episode_no"] = episode, ["movie_row_no"] = row,
                ["position_seconds"] = position, ["duration_seconds"] = duration, ["watched_seconds"] = position,
                ["reason"] = reason,
            });
        }
        catch { }
    }

    // ---------- auth (phone OTP) ----------
    public async Task<string> OtpSend(string phone)
    {
        var j = J.M(await Post("/mobile/v2/app_otp", new() { ["phone"] = phone }));
        // A false or missing success flag throws, using the server's message when it has one.
        if (!J.B(j["success"])) throw new ApiException(J.S(j["message"]).Length == 0 ? "ارسال کد ناموفق بود." : J.StripTags(J.S(j["message"])));
        // Returns the phone number as echoed by the server.
        return J.S(j["phone"]);
    }
    public async Task OtpVerify(string phone, string code)
    {
        var j = J.M(await Post("/mobile/v2/app_otp_verify", new() { ["phone"] = phone, ["code"] = code }));
        // Success is judged by the presence of a token, not by a success flag.
        if (J.S(j["token"]).Length == 0) throw new ApiException(J.S(j["message"]).Length == 0 ? "کد صحیح نیست." : J.StripTags(J.S(j["message"])));
        Session.Instance.Save(j);
        _ = UserInfo();
    }

    // ---------- account ----------
    public async Task Register(string username, string email, string password)
    {
        var j = J.M(await Post("/mobile/v1/users/register", new() { ["username"] = username, ["email"] = email, ["password"] = password }));
        // Accepted when code is 200 or when data is an object; only when both fail does it throw.
        if (J.I(j["code"]) != 200 && j["data"] is not JsonObject)
            throw new ApiException(J.StripTags(J.S(j["message"]).Length == 0 ? "ثبت\u200Cنام ناموفق بود." : J.S(j["message"])));
        // A successful registration logs in at once with the same credentials.
        await Login(username, password);
    }

    /// <summary>The site's profile completion gate.</summary>
    public async Task<JsonObject> CompleteProfile(string username, string email, string password, string name, string phone = "")
    {
        // Only non-empty fields are sent, so blank inputs leave those values unchanged on the
        // server.
        var body = new Dictionary<string, object?>{["user_token"] = Session.Instance.Token};
        if (phone.Length > 0) body["phone"] = phone;
        if (username.Length > 0) body["username"] = username;
        if (email.Length > 0) body["email"] = email;
        if (password.Length > 0) body["password"] = password;
        if (name.Length > 0) body["display_name"] = name;
        var j = J.M(await Post("/mobile/v2/app_complete_profile", body));
        // Throws only when success is an explicit boolean false; a response without that field
        // passes.
        if (j["success"] is JsonValue v && v.TryGetValue<bool>(out bool ok) && !ok) throw new ApiException(J.S(j["message"]));
        NeedsComplete = J.B(j["needs_complete"]);
        return j;
    }

    // ---------- detail extras ----------
    public async Task<JsonObject> PostExtra(int id)
    {
        // Failures yield an empty object.
        try { return J.M(await Get($"/mobile/v2/post_extra/{id}")); } catch { return new(); }
    }

    // ---------- artists archive ----------
    /// <summary>Cast archive, with a fallback endpoint for each of the search and plain paging cases.</summary>
    public async Task<(List<JsonObject> items, bool hasMore)> Artists(string search = "", int page = 1)
    {
        // Search words come from the trimmed text, lowercased and split on spaces; e.g. "Tom Han"
        // gives tom and han, and "Tom Hanks" contains both.
        search = search.Trim();
        if (search.Length > 0)
        {
            // Results matching every word first, else all results; most credited first.
            var words = search.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                var r = J.M(await Get("/mobile/v2/actors/archive", new() { ["search"] = search, ["page"] = page.ToString(), ["per_page"] = "30" }));
                var all = J.L(r["data"]).Select(J.M).Where(a => J.S(a["name"]).Length > 0).ToList();
                // When no name contains every word, the full result list is used instead of
                // returning nothing.
                var exact = all.Where(a => words.All(w => J.S(a["name"]).ToLowerInvariant().Contains(w))).ToList();
                // has_more is read from a nested pagination object on this endpoint.
                return ((exact.Count > 0 ? exact : all).OrderByDescending(a => J.I(a["count"])).ToList(), J.B(J.M(r["pagination"])["has_more"]));
            }
            catch
            {
                // Fall back to the server-side name search.
                var r = J.M(await Get("/mobile/v2/app_actors", new() { ["search"] = search, ["page"] = page.ToString() }));
                // The fallback keeps only names containing every word and applies no ordering;
                // has_more sits at the top level here.
                return (J.L(r["data"]).Select(J.M).Where(a => words.All(J.S(a["name"]).ToLowerInvariant().Contains)).ToList(), J.B(r["has_more"]));
            }
        }
        try
        {
            // Plain paging.
            var r = J.M(await Get("/mobile/v2/app_actors", new() { ["search"] = "", ["page"] = page.ToString() }));
            // A reply without a data key is treated as a miss and falls through to the archive
            // endpoint.
            if (r.ContainsKey("data"))
                return (J.L(r["data"]).Select(J.M).Where(a => J.S(a["name"]).Length > 0).ToList(), J.B(r["has_more"]));
        }
        catch { }
        // Last resort, 30 per page; errors from this call reach the caller.
        var archive = J.M(await Get("/mobile/v2/actors/archive", new() { ["page"] = page.ToString(), ["per_page"] = "30" }));
        return (J.L(archive["data"]).Select(J.M).Where(x => J.S(x["name"]).Length > 0).ToList(), J.B(J.M(archive["pagination"])["has_more"]));
    }

    /// <summary>
    /// Accepts either a bare array or an object and takes the first of keys that holds an array;
    /// anything else yields an empty list.
    /// </summary>
    static List<JsonObject> Arr(JsonNode? n, params string[] keys)
    {
        if (n is JsonArray a) return a.Select(J.M).ToList();
        var o = J.M(n);
        foreach (var k in keys) if (o[k] is JsonArray arr) return arr.Select(J.M).ToList();
        return new();
    }
    public async Task<List<JsonObject>> Tickets() => Arr(await Get("/mobile/v2/tickets", Tok()), "data", "tickets");
    public async Task<List<JsonObject>> TicketMessages(int id) => Arr(await Get($"/mobile/v2/tickets_msg/{id}", Tok()), "data", "messages");
    /// <summary>
    /// dep is passed through as given.
    /// </summary>
    public async Task<JsonObject> SendTicket(string title, string dep, string message)
        => J.M(await Post("/mobile/v2/send_ticket", new() { ["title"] = title, ["dep"] = dep, ["message"] = message, ["user_token"] = Session.Instance.Token }));
    public async Task<JsonObject> ReplyTicket(int id, string message)
        => J.M(await Post("/mobile/v2/send_ticket_message", new() { ["ticket_id"] = id, ["message"] = message, ["user_token"] = Session.Instance.Token }));

    public async Task<List<JsonObject>> Requests() => Arr(await Get("/mobile/v2/requests", Tok()), "data", "requests");
    /// <summary>
    /// type is sent as the category field together with the session's user id.
    /// </summary>
    public async Task<JsonObject> SendRequest(string name, int type)
        => J.M(await Post("/mobile/v1/sendRequest", new() { ["name"] = name, ["category"] = type, ["user_id"] = Session.Instance.UserId }));

    /// <summary>
    /// The session token is sent under both user_token and token.
    /// </summary>
    public async Task<JsonObject> EasyLoginCreate()
        => J.M(await Post("/mobile/v2/easy-login/create", new() { ["user_token"] = Session.Instance.Token, ["token"] = Session.Instance.Token }));

    /// <summary>Server-validated profile edit.</summary>
    public async Task<JsonObject> EditProfile(string name, string email, string newEmail, string password)
    {
        // An empty newEmail means the address stays the same, so the current email is sent in both
        // fields.
        var b = new Dictionary<string, object?> { ["id"] = Session.Instance.UserId, ["token"] = Session.Instance.Token,
            ["email"] = email, ["newEmail"] = newEmail.Length == 0 ? email : newEmail, ["name"] = name };
        if (password.Length > 0) b["password"] = password;
        var r = J.M(await Post("/mobile/v1/editUser", b));
        // The saved address is the session's from now on, for the form and the next edit.
        Session.Instance.SetUser(0, "", "", (string)b["newEmail"]!);
        return r;
    }

    public async Task<JsonObject> Dashboard() => J.M(await Get("/mobile/v2/dashboard", Tok()));

    public async Task<bool> VipEnabled()
    {
        // Reads the kept config; any failure counts as disabled.
        try { return J.B((await Config())["active_vip"]); } catch { return false; }
    }
    public async Task<bool> WalletEnabled()
    {
        // The wallet counts as enabled only when VIP is also active.
        try { var c = await Config(); return await VipEnabled() && J.B(c["wallet_enabled"]); } catch { return false; }
    }

    public async Task<JsonArray> MyLists() => J.L(J.M(await Get("/mobile/v2/lists/my", Tok()))["lists"]);

    public async Task<string> CreateList(string name, string desc, bool priv, IEnumerable<int>? films = null)
    {
        // The private flag is sent as 1 or 0 rather than as a boolean.
        var b = new Dictionary<string, object?> { ["user_token"] = Session.Instance.Token, ["name"] = name, ["list_desc"] = desc, ["is_private"] = priv ? 1 : 0 };
        // Films are added only when given, as one comma-joined id string.
        if (films != null && films.Any()) b["films"] = string.Join(",", films);
        return J.S(J.M(await Post("/mobile/v2/lists/create", b))["message"]);
    }
    /// <summary>
    /// Sent as PUT; mode is passed through to the server as given.
    /// </summary>
    public async Task<string> ListItems(int id, string mode, IEnumerable<int> films)
        => J.S(J.M(await Post("/mobile/v2/lists/update-items", new() { ["user_token"] = Session.Instance.Token, ["list_id"] = id, ["mode"] = mode, ["films"] = string.Join(",", films) }, HttpMethod.Put))["message"]);
    /// <summary>
    /// Sent as DELETE with the token and list id in the query string, since this request has no
    /// body.
    /// </summary>
    public async Task<string> DeleteList(int id)
        => J.S(J.M(await Send(Req(HttpMethod.Delete, "/mobile/v2/lists/delete", new() { ["user_token"] = Session.Instance.Token, ["list_id"] = id.ToString() })))["message"]);
}
