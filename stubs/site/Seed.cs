// Stand-in for the film site (stubs/site), NOT the real site: loads seed.json and turns titles into
// the JSON shapes the program reads (cards, film detail with versions/seasons/links), plus filtering.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SiteStandIn;

public sealed record Term(int Id, string Slug, string Fa, string En);

public sealed class Title
{
    public int Id, Year, Rt, Top;
    public string En = "", Fa = "", Imdb = "", Votes = "", Tt = "", Dir = "", Rate = "", Story = "", Net = "", Day = "", Upd = "";
    public bool Series, Air, Dub, Sub, Feat, K4, Online = true;
    public List<string> G = new(), C = new();
    public List<int> Cast = new(), Seasons = new();
    public bool Anime => G.Contains("anime");
    public bool Doc => G.Contains("documentary");
    public double Score => double.TryParse(Imdb, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    public long VoteCount => long.TryParse(Votes.Replace(",", ""), out var v) ? v : 0;
    public string Slug => Regex.Replace(En, "[^A-Za-z0-9]+", ".").Trim('.');
    public int LastS => Seasons.Count;
    public int LastE => Seasons.Count > 0 ? Seasons[^1] : 0;
}

public sealed class Seed
{
    public readonly string M;   // media origin, e.g. http://127.0.0.1:8480
    public readonly JsonObject Root, Config;
    public readonly List<Title> Titles = new();
    public readonly Dictionary<int, Title> ById = new();
    public readonly List<Term> Genres, Countries, Scores;
    public readonly Dictionary<int, string> Actors = new();
    public readonly int PerPage, TopPerPage;
    public static readonly string[] DayKeys = { "Sat", "Sun", "Mon", "Tue", "Wed", "Thu", "Fri" };
    public static readonly string[] DayFa = { "شنبه", "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنجشنبه", "جمعه" };

    public Seed(string path, string mediaOrigin)
    {
        M = mediaOrigin;
        Root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Config = Root["config"]!.AsObject();
        PerPage = (int?)Config["per_page"] ?? 12;
        TopPerPage = (int?)Config["top_per_page"] ?? 10;
        List<Term> Terms(string k) => Arr(k).Select(n => n!.AsArray()).Select(a => new Term((int)a[0]!, (string)a[1]!, (string)a[2]!, a.Count > 3 ? (string)a[3]! : "")).ToList();
        Genres = Terms("genres"); Countries = Terms("countries"); Scores = Terms("scores");
        foreach (var a in Arr("actors").Select(n => n!.AsArray())) Actors[(int)a[0]!] = (string)a[1]!;
        foreach (var n in Arr("titles"))
        {
            var o = n!.AsObject();
            string S(string k) => o[k]?.ToString() ?? "";
            bool F(string k, bool def = false) => o[k] is JsonNode v ? v.ToString() is "1" or "true" : def;
            var t = new Title
            {
                Id = (int)o["id"]!, En = S("en"), Fa = S("fa"), Year = (int)o["y"]!, Imdb = S("imdb"), Votes = S("v"), Tt = S("tt"),
                Dir = S("dir"), Rate = S("rate"), Story = S("story"), Net = S("net"), Day = S("day"), Rt = (int?)o["rt"] ?? 100,
                Top = (int?)o["top"] ?? 0, Series = S("t") == "s", Air = F("air"), Dub = F("dub"), Sub = F("sub"), Feat = F("f"),
                K4 = F("k4"), Online = F("on", true),
                G = (o["g"]?.AsArray() ?? new()).Select(x => (string)x!).ToList(),
                C = (o["c"]?.AsArray() ?? new()).Select(x => (string)x!).ToList(),
                Cast = (o["cast"]?.AsArray() ?? new()).Select(x => (int)x!).ToList(),
                Seasons = (o["s"]?.AsArray() ?? new()).Select(x => (int)x!).ToList(),
            };
            t.Upd = S("u").Length > 0 ? S("u") : $"{t.Year}-01-01";
            Titles.Add(t); ById[t.Id] = t;
        }
    }

    public JsonArray Arr(string k) => Root[k] as JsonArray ?? new JsonArray();
    public Title? Get(int id) => ById.GetValueOrDefault(id);
    public Term? Genre(string slug) => Genres.FirstOrDefault(g => g.Slug == slug);
    public static int YearId(int y) => 3000 + y - 1900;
    public IEnumerable<int> Years => Titles.Select(t => t.Year).Distinct().OrderByDescending(y => y);
    public static string Digits(string s) => new(s.Select(ch => ch is >= '۰' and <= '۹' ? (char)('0' + ch - '۰') : ch is >= '٠' and <= '٩' ? (char)('0' + ch - '٠') : ch).ToArray());
    public static string Norm(string s) => Regex.Replace(Digits(s).ToLowerInvariant().Replace('\u200c', ' ').Replace('ي', 'ی').Replace('ك', 'ک').Replace('آ', 'ا'), @"[\s:\-_.,'’&!?]+", " ").Trim();

    // ---------- media URLs (all on the plain-http media origin) ----------
    public string Img(string kind, object id) => $"{M}/media/img/{kind}/{id}.png";
    static string Key(Title t, string key) => key.StartsWith('s') ? key.ToUpperInvariant() : t.Year.ToString();
    public string Stream(Title t, string key, string q) => $"{M}/media/stream/{t.Id}/{key}/{q}/{t.Slug}.{Key(t, key)}.{q}.avi";
    public string Dl(Title t, string key, string q) => $"{M}/media/dl/{t.Id}/{key}/{t.Slug}.{Key(t, key)}.{Regex.Replace(q, "[^A-Za-z0-9]+", ".")}.mkv";
    public string SubUrl(Title t, string key, string lang, string ext = "srt") => $"{M}/media/sub/{t.Id}/{key}/{t.Slug}.{Key(t, key)}.{lang}.{ext}";
    public string Trailer(Title t) => $"{M}/media/trailer/{t.Id}/{t.Slug}.Trailer.avi";

    // ---------- shapes ----------
    public JsonArray GenresFa(Title t) => new(t.G.Select(g => (JsonNode?)(Genre(g)?.Fa ?? g)).ToArray());

    /// <summary>PostCard (contract §1.1). en_title/name hold "Latin Persian" for the program's title splitter.</summary>
    public JsonObject Card(Title t)
    {
        var o = new JsonObject
        {
            ["id"] = t.Id, ["en_title"] = $"{t.En} {t.Fa}", ["name"] = $"{t.En} {t.Fa}", ["title_en"] = t.En, ["title_fa"] = t.Fa,
            ["poster"] = Img("poster", t.Id), ["poster_fullsize"] = Img("poster", t.Id), ["cover"] = Img("cover", t.Id),
            ["cover_land"] = Img("land", t.Id), ["imdbRating"] = t.Imdb, ["imdb_id"] = t.Tt, ["released"] = t.Year.ToString(),
            ["year"] = t.Year.ToString(), ["story"] = t.Story, ["doble"] = t.Dub, ["def"] = t.Sub, ["is_series"] = t.Series,
            ["post-type"] = t.Series ? "series" : "post", ["genres_fa"] = GenresFa(t),
            ["genres"] = new JsonArray(t.G.Select(g => (JsonNode?)new JsonObject { ["name"] = Genre(g)?.En ?? g }).ToArray()),
        };
        if (t.Series)
        {
            o["update_info"] = $"فصل {t.LastS} قسمت {t.LastE}";
            o["last_season"] = $"فصل {t.LastS}"; o["last_ep"] = $"قسمت {t.LastE}";
        }
        else if (t.K4 || t.Dub) o["badge_text"] = t.K4 ? "4K" : "دوبله فارسی";
        return o;
    }

    public JsonArray Cards(IEnumerable<Title> ts) => new(ts.Select(t => (JsonNode?)Card(t)).ToArray());

    static string Size(double mb) => mb >= 1024 ? (mb / 1024).ToString("0.00", CultureInfo.InvariantCulture) + " GB" : ((int)mb) + " MB";
    JsonObject Qual(Title t, string key) => t.Online
        ? new JsonObject { ["1080p"] = Stream(t, key, "1080p"), ["720p"] = Stream(t, key, "720p"), ["480p"] = Stream(t, key, "480p") }
        : new JsonObject();

    /// <summary>film_dl rows for a film: one per version (Persian subtitle, Persian dub, or the original).</summary>
    public JsonArray FilmDl(Title t)
    {
        var rows = new List<(string label, string type)>();
        if (t.Sub) rows.Add(("زیرنویس فارسی", "sub"));
        if (t.Dub) rows.Add(("دوبله فارسی", "dub"));
        if (rows.Count == 0) rows.Add(("نسخه اصلی", ""));
        var res = new JsonArray();
        for (int r = 1; r <= rows.Count; r++)
        {
            var (label, type) = rows[r - 1]; var key = "r" + r;
            var files = new List<(string q, double mbPerMin, bool open)>();
            files.AddRange(new[] { ("1080p BluRay", 18.0, true), ("1080p x265 10bit", 9.0, true), ("720p BluRay", 8.0, true), ("480p WEB-DL", 4.0, true) });
            if (t.K4) files.Add(("2160p 4K HDR x265 10bit", 60, false));   // locked: the account is unpaid
            var data = new JsonArray(files.Select(f => (JsonNode?)new JsonObject
            {
                ["link"] = Dl(t, key, f.q), ["quality"] = f.q, ["version_label"] = type == "dub" ? "Dubbed" : "ML", ["size"] = Size(t.Rt * f.mbPerMin), ["has_link"] = f.open,
            }).ToArray());
            var subEn = SubUrl(t, key, "en");
            var play = new JsonArray(new JsonObject   // without an online stream only the subtitles are filled
            {
                ["link"] = t.Online ? Stream(t, key, "720p") : "", ["quality"] = Qual(t, key),
                ["subtitle"] = type == "sub" ? SubUrl(t, key, "fa", "zip") : "", ["subtitle_en"] = subEn,
            });
            res.Add(new JsonObject { ["version_label"] = label, ["version_type"] = type, ["subtitle_en"] = subEn, ["playonline"] = play, ["data"] = data });
        }
        return res;
    }

    /// <summary>serial_dl seasons of a series; with both dub and subtitle, season 1 is the dubbed one.</summary>
    public JsonArray SerialDl(Title t)
    {
        var res = new JsonArray();
        for (int s = 1; s <= t.Seasons.Count; s++)
        {
            bool dub = t.Dub && (!t.Sub || s == 1);
            var eps = new JsonArray();
            int n = t.Seasons[s - 1];
            for (int e = 1; e <= n; e++)
            {
                var key = $"s{s:00}e{e:00}";
                eps.Add(new JsonObject
                {
                    ["episode_number"] = e, ["title"] = $"قسمت {e}",
                    ["version_label"] = dub ? "دوبله فارسی" : t.Sub ? "زیرنویس فارسی" : "زبان اصلی",
                    ["online_link"] = t.Online ? Stream(t, key, "720p") : "", ["quality"] = Qual(t, key),
                    ["subtitle"] = !dub && t.Sub ? SubUrl(t, key, "fa") : "", ["subtitle_en"] = SubUrl(t, key, "en"),
                    ["link"] = new JsonArray(
                        new JsonObject { ["link"] = Dl(t, key, "1080p x265"), ["quality"] = "1080p x265", ["size"] = Size(t.Rt * 6.5), ["has_link"] = true },
                        new JsonObject { ["link"] = Dl(t, key, "720p x265"), ["quality"] = "720p x265", ["size"] = e == 1 ? "" : Size(t.Rt * 3.5), ["has_link"] = true },
                        new JsonObject { ["link"] = Dl(t, key, "480p"), ["quality"] = "480p", ["size"] = Size(t.Rt * 2), ["has_link"] = true }),
                });
            }
            bool airing = t.Air && s == t.Seasons.Count;
            res.Add(new JsonObject { ["seasonName"] = $"فصل {s}", ["episodeCount"] = $"{n} قسمت" + (airing ? " (در حال پخش)" : " (کامل)"), ["episode"] = eps });
        }
        return res;
    }

    public IEnumerable<Title> Related(Title t) => Titles.Where(x => x != t && x.G.Intersect(t.G).Any())
        .OrderByDescending(x => x.G.Intersect(t.G).Count()).ThenByDescending(x => x.Score).Take(10);

    public string Language(Title t) => string.Join(", ", t.C.Select(c => Countries.FirstOrDefault(x => x.Slug == c)?.En ?? "").Where(x => x.Length > 0).Distinct());
    public string AirDayFa(Title t) => Array.IndexOf(DayKeys, t.Day) is var i and >= 0 ? DayFa[i] : "";
    public int CountIn(Func<Title, bool> f) => Titles.Count(f);

    public JsonObject TermJson(Term g, int count) => new() { ["term_id"] = g.Id, ["term_name"] = g.Fa, ["term_slug"] = g.Slug, ["count"] = count };

    // ---------- filters and sorting (archive, search, home sections) ----------
    public List<Title> Filter(Func<string, string> q, IEnumerable<Title>? from = null)
    {
        IEnumerable<Title> r = from ?? Titles;
        var cat = q("category");
        if (cat.Length > 0)
        {
            var coll = Arr("collections").Select(n => n!.AsObject()).FirstOrDefault(c => c["id"]!.ToString() == cat || (string?)c["slug"] == cat);
            var sec = Arr("sections").Select(n => n!.AsObject()).FirstOrDefault(s => (string?)s["cat_id"] == cat);
            if (coll != null) { var ids = coll["films"]!.AsArray().Select(x => (int)x!).ToHashSet(); r = r.Where(t => ids.Contains(t.Id)); }
            else if (sec != null)
            {
                var sq = sec["q"]!.AsObject();
                var inner = q;
                q = k => k != "category" && inner(k).Length > 0 ? inner(k) : sq[k]?.ToString() ?? "";
            }
            else r = Array.Empty<Title>();
        }
        var type = q("type_of_post");
        r = type switch
        {
            "series" => r.Where(t => t.Series),
            "movie" or "movies" or "film" or "post" => r.Where(t => !t.Series),
            "documentary" => r.Where(t => t.Doc),
            "anime" => r.Where(t => t.Anime),
            _ => r,
        };
        if (q("genre") is { Length: > 0 } g) r = r.Where(t => t.G.Contains(g));
        if (q("country") is { Length: > 0 } c) r = r.Where(t => t.C.Contains(c));
        if (int.TryParse(q("yearr"), out var yid)) r = r.Where(t => YearId(t.Year) == yid);
        if (double.TryParse(q("score"), NumberStyles.Float, CultureInfo.InvariantCulture, out var sc)) r = r.Where(t => t.Score >= sc);
        if (int.TryParse(q("actor"), out var aid)) r = r.Where(t => t.Cast.Contains(aid));
        if (int.TryParse(q("from_year"), out var fy)) r = r.Where(t => t.Year >= fy);
        if (int.TryParse(q("to_year"), out var ty)) r = r.Where(t => t.Year <= ty);
        if (q("featured") is "1" or "true") r = r.Where(t => t.Feat);
        if (q("has_dubbed") is "1" or "true") r = r.Where(t => t.Dub);
        if (q("has_subtitle") is "1" or "true") r = r.Where(t => t.Sub);
        if (q("has_playonline") is "1" or "true") r = r.Where(t => t.Online);
        return Sort(r, q("sort")).ToList();
    }

    public static IEnumerable<Title> Sort(IEnumerable<Title> r, string sort) => sort switch
    {
        "newest" or "year" => r.OrderByDescending(t => t.Year).ThenByDescending(t => t.Upd),
        "imdb_score" => r.OrderByDescending(t => t.Score).ThenByDescending(t => t.VoteCount),
        "title" => r.OrderBy(t => t.En, StringComparer.OrdinalIgnoreCase),
        "popular" => r.OrderByDescending(t => t.VoteCount),
        _ => r.OrderByDescending(t => t.Upd).ThenByDescending(t => t.Year),   // "updated" and the default
    };

    /// <summary>Text match on Latin or Persian title (all words) or an exact IMDb id.</summary>
    public bool Matches(Title t, string text)
    {
        var q = Norm(text);
        if (q.Length == 0) return true;
        if (Regex.IsMatch(q, @"^tt\d{5,10}$")) return t.Tt == q;
        var hay = Norm(t.En + " " + t.Fa);
        return hay.Contains(q) || q.Split(' ').All(hay.Contains);
    }
}
