// Stand-in for the film site (stubs/site), NOT the real site: the catalogue endpoints (config, home,
// archive, search, terms, schedule, top lists, collections, actors, public lists, film detail).
using System.Text.Json.Nodes;

namespace SiteStandIn;

public static class Catalog
{
    static JsonNode Page(JsonArray all, int page, int per, out int pages)
    {
        pages = (all.Count + per - 1) / per;
        return new JsonArray(all.Skip((page - 1) * per).Take(per).Select(n => n?.DeepClone()).ToArray());
    }

    public static void Map(State st)
    {
        var sd = st.Seed;
        JsonArray Cards(IEnumerable<Title> ts) => sd.Cards(ts);
        Title Find(Ctx c) => sd.Get(int.TryParse(c.R("id"), out var i) ? i : 0) ?? throw new Err(404, "عنوانی با این شناسه پیدا نشد.", "not_found");

        Web.On("GET", "/mobile/v2/config", c =>
        {
            var cfg = sd.Config;
            var upd = new JsonObject();
            foreach (var (os, v) in cfg["app_updates"]!.AsObject())
                upd[os] = new JsonObject
                {
                    ["version"] = v!["version"]!.ToString(), ["link"] = $"{sd.M}/media/update/{v["file"]}",
                    ["active"] = st.UpdatesOff ? JsonValue.Create(false) : v["active"]?.DeepClone(), ["force_update"] = v["force_update"]?.DeepClone(), ["message"] = v["message"]?.ToString(),
                };
            return new JsonObject
            {
                ["active_vip"] = cfg["active_vip"]?.DeepClone(), ["wallet_enabled"] = cfg["wallet_enabled"]?.DeepClone(),
                ["site_name"] = cfg["site_name"]?.ToString(), ["site_url"] = st.Opt.SiteOrigin, ["media_url"] = sd.M,
                ["ticket_deps"] = cfg["ticket_deps"]?.DeepClone(), ["app_updates"] = upd,
            };
        });

        Web.On("GET", "/mobile/v2/home_screen", c =>
        {
            var cats = new JsonArray();
            foreach (var s in sd.Arr("sections").Select(n => n!.AsObject()))
            {
                var q = s["q"]!.AsObject();
                cats.Add(new JsonObject
                {
                    ["cat_name"] = s["cat_name"]!.ToString(), ["cat_id"] = s["cat_id"]!.ToString(), ["post_type"] = s["post_type"]!.ToString(),
                    ["genre"] = s["genre"]!.ToString(), ["data"] = Cards(sd.Filter(k => q[k]?.ToString() ?? "").Take(12)),
                });
            }
            return new JsonObject
            {
                ["featuredFilms"] = Cards(sd.Titles.Where(t => t.Feat).Take(8)),
                ["updatedSeries"] = new JsonObject { ["title"] = "سریال‌های به‌روز شده", ["data"] = Cards(Seed.Sort(sd.Titles.Where(t => t.Series && !t.Doc), "updated").Take(14)) },
                ["watch_progress"] = new JsonObject { ["title"] = "ادامه تماشا", ["data"] = c.U == null ? new JsonArray() : st.Continue(c.U, true, 12) },
                ["selectedCats"] = cats,
            };
        });

        Web.On("GET", "/mobile/v2/trending_week", c => new JsonObject
        {
            ["items"] = new JsonArray(sd.Arr("trending").Select(n => sd.Get((int)n!)).Where(t => t != null).Select(t => (JsonNode?)new JsonObject
            {
                ["id"] = t!.Id, ["en"] = t.En, ["fa"] = t.Fa, ["img"] = sd.Img("poster", t.Id), ["year"] = t.Year.ToString(),
                ["imdb"] = t.Imdb, ["series"] = t.Series, ["cover"] = sd.Img("land", t.Id),
            }).ToArray()),
        });

        Web.On("GET", "/mobile/v2/archive", c =>
        {
            var all = Cards(sd.Filter(c.Q));
            var data = Page(all, c.Page, sd.PerPage, out var pages);
            return new JsonObject { ["data"] = data, ["total"] = all.Count, ["paginationValues"] = new JsonObject { ["maxPages"] = pages, ["currentPage"] = c.Page, ["total"] = all.Count } };
        });

        Web.On("GET", "/mobile/v1/search", c =>
        {
            var s = c.Q("s");
            var hits = sd.Filter(c.Q).Where(t => sd.Matches(t, s));
            if (c.Q("sort").Length == 0 && s.Trim().Length > 0)   // relevance: titles starting with the text first
                hits = hits.OrderByDescending(t => Seed.Norm(t.En).StartsWith(Seed.Norm(s)) || Seed.Norm(t.Fa).StartsWith(Seed.Norm(s))).ThenByDescending(t => t.Score);
            return Page(Cards(hits), c.Page, 10, out _);
        });

        Web.On("GET", "/mobile/v1/searchTerms", c => new JsonObject
        {
            ["genres"] = new JsonArray(sd.Genres.Select(g => (JsonNode?)sd.TermJson(g, sd.CountIn(t => t.G.Contains(g.Slug)))).ToArray()),
            ["country"] = new JsonArray(sd.Countries.Select(g => (JsonNode?)sd.TermJson(g, sd.CountIn(t => t.C.Contains(g.Slug)))).ToArray()),
            ["year"] = new JsonArray(sd.Years.Select(y => (JsonNode?)new JsonObject { ["term_id"] = Seed.YearId(y), ["term_name"] = y.ToString(), ["term_slug"] = y.ToString(), ["count"] = sd.CountIn(t => t.Year == y) }).ToArray()),
            ["score"] = new JsonArray(sd.Scores.Select(g => (JsonNode?)sd.TermJson(g, 0)).ToArray()),
            ["sort_options"] = sd.Root["sorts"]?.DeepClone(),
            ["types"] = sd.Root["types"]?.DeepClone(),
        });

        Web.On("GET", "/mobile/v1/fetchGenres", c => new JsonArray(sd.Genres.Select(g => (JsonNode?)new JsonObject
        {
            ["id"] = g.Id, ["term_id"] = g.Id, ["name"] = g.Fa, ["slug"] = g.Slug, ["image"] = sd.Img("genre", g.Slug), ["count"] = sd.CountIn(t => t.G.Contains(g.Slug)),
        }).ToArray()));

        IEnumerable<Title> OnDay(string day) => sd.Titles.Where(t => t.Series && t.Air && t.Day.Equals(day, StringComparison.OrdinalIgnoreCase));
        Web.On("GET", "/mobile/v2/week_covers", c => new JsonObject
        {
            ["day"] = c.Q("day"),
            ["items"] = new JsonArray(OnDay(c.Q("day")).Select(t => (JsonNode?)new JsonObject
            {
                ["id"] = t.Id, ["en"] = t.En, ["fa"] = t.Fa, ["image"] = sd.Img("land", t.Id), ["img"] = sd.Img("poster", t.Id),
                ["imdb"] = t.Imdb, ["ep_label"] = $"قسمت {t.LastE}", ["season_label"] = $"فصل {t.LastS}", ["network"] = t.Net,
            }).ToArray()),
        });
        Web.On("GET", "/mobile/v1/getWeeklySeries/{day}", c => new JsonArray(OnDay(c.R("day")).Select(t => (JsonNode?)new JsonObject
        {
            ["id"] = t.Id, ["en_title"] = t.En, ["name"] = $"{t.En} {t.Fa}", ["poster"] = sd.Img("poster", t.Id), ["image"] = sd.Img("land", t.Id),
            ["imdbRating"] = t.Imdb, ["update"] = $"فصل {t.LastS} قسمت {t.LastE}",
        }).ToArray()));

        Web.On("GET", "/mobile/v2/lists/top250", c =>
        {
            bool series = c.Q("list") == "series";
            var all = new JsonArray(sd.Titles.Where(t => t.Top > 0 && t.Series == series).OrderBy(t => t.Top).Select(t =>
            {
                var o = sd.Card(t); o["top250"] = t.Top; o["rank"] = t.Top; return (JsonNode?)o;
            }).ToArray());
            var data = Page(all, c.Page, sd.TopPerPage, out var pages);
            return new JsonObject { ["data"] = data, ["pages"] = pages, ["total"] = all.Count, ["list"] = series ? "series" : "movies" };
        });

        Web.On("GET", "/mobile/v2/get_boxoffice", c => new JsonObject
        {
            ["data"] = new JsonArray(sd.Arr("boxoffice").Select((n, i) =>
            {
                var a = n!.AsArray(); var t = sd.Get((int)a[0]!)!;
                var o = sd.Card(t);
                o["weekend"] = a[1]!.ToString(); o["weekend_gross"] = a[1]!.ToString(); o["gross"] = a[2]!.ToString(); o["total_gross"] = a[2]!.ToString();
                o["weeks"] = a[3]!.ToString(); o["title"] = t.En; o["rank"] = i + 1;
                return (JsonNode?)o;
            }).ToArray()),
        });

        Web.On("GET", "/mobile/v2/app_oscar", c => new JsonObject
        {
            ["items"] = new JsonArray(sd.Arr("oscar").Select(n =>
            {
                var a = n!.AsArray(); var o = sd.Card(sd.Get((int)a[0]!)!);
                o["badge_text"] = $"اسکار {a[1]}"; o["oscar_year"] = a[1]!.ToString(); o["oscar_category"] = a[2]!.ToString();
                return (JsonNode?)o;
            }).ToArray()),
        });

        List<(JsonObject c, List<Title> films)> Colls() => sd.Arr("collections").Select(n => n!.AsObject())
            .Select(o => (o, o["films"]!.AsArray().Select(x => sd.Get((int)x!)).Where(t => t != null).Select(t => t!).ToList())).ToList();
        double Avg(List<Title> f) => f.Count == 0 ? 0 : Math.Round(f.Average(t => t.Score), 1);
        Web.On("GET", "/mobile/v2/app_collections", c => new JsonObject
        {
            ["data"] = new JsonArray(Colls().Select(x => (JsonNode?)new JsonObject
            {
                ["id"] = (int)x.c["id"]!, ["name"] = x.c["name"]!.ToString(), ["slug"] = x.c["slug"]!.ToString(), ["count"] = x.films.Count,
                ["posters"] = new JsonArray(x.films.Take(3).Select(t => (JsonNode?)sd.Img("poster", t.Id)).ToArray()),
                ["poster"] = x.films.Count > 0 ? sd.Img("poster", x.films[0].Id) : sd.Img("coll", (int)x.c["id"]!), ["imdbRating"] = Avg(x.films),
            }).ToArray()),
        });
        Web.On("GET", "/mobile/v2/lists/collections", c =>
        {
            var all = new JsonArray(Colls().Select(x => (JsonNode?)new JsonObject { ["id"] = (int)x.c["id"]!, ["name"] = x.c["name"]!.ToString(), ["count"] = x.films.Count, ["imdbRating"] = Avg(x.films) }).ToArray());
            var data = Page(all, c.Page, 4, out var pages);
            return new JsonObject { ["data"] = data, ["pages"] = pages, ["total"] = all.Count };
        });

        JsonObject Actors(Ctx c, int per, bool nested)
        {
            var words = c.Q("search").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var all = sd.Actors.Select(a => (id: a.Key, name: a.Value, count: sd.CountIn(t => t.Cast.Contains(a.Key))))
                .Where(a => words.Length == 0 || words.Any(w => a.name.ToLowerInvariant().Contains(w)))
                .OrderByDescending(a => a.count).ThenBy(a => a.name).ToList();
            var data = new JsonArray(all.Skip((c.Page - 1) * per).Take(per).Select(a => (JsonNode?)new JsonObject
            { ["id"] = a.id, ["name"] = a.name, ["image"] = sd.Img("actor", a.id), ["count"] = a.count }).ToArray());
            bool more = c.Page * per < all.Count;
            var r = new JsonObject { ["data"] = data };
            if (nested) r["pagination"] = new JsonObject { ["has_more"] = more, ["page"] = c.Page, ["total"] = all.Count };
            else { r["has_more"] = more; r["total"] = all.Count; }
            return r;
        }
        Web.On("GET", "/mobile/v2/app_actors", c => Actors(c, 24, false));
        Web.On("GET", "/mobile/v2/actors/archive", c => Actors(c, c.I("per_page") > 0 ? Math.Min(100, c.I("per_page")) : 30, true));

        Web.On("GET", "/mobile/v2/app_lists", c =>
        {
            var lists = st.Lists.Where(l => !l.Private).OrderByDescending(l => l.Likes).ThenByDescending(l => l.Films.Count)
                .Select(l => (JsonNode?)new JsonObject
                {
                    ["id"] = l.Id, ["name"] = l.Name, ["desc"] = l.Desc, ["count"] = l.Films.Count, ["likes"] = l.Likes, ["user_name"] = l.OwnerName,
                    ["covers"] = new JsonArray(l.Films.Take(4).Select(f => (JsonNode?)sd.Img("poster", f)).ToArray()),
                }).ToArray();
            var data = Page(new JsonArray(lists), c.Page, 20, out var pages);
            return new JsonObject { ["items"] = data, ["pages"] = pages };
        });
        Web.On("GET", "/mobile/v2/app_list", c =>
        {
            var l = st.Lists.FirstOrDefault(x => x.Id == c.I("id")) ?? throw new Err(404, "این لیست پیدا نشد.", "not_found");
            if (l.Private && l.Owner != c.U?.Id) throw new Err(403, "این لیست خصوصی است.", "forbidden");
            return new JsonObject { ["id"] = l.Id, ["name"] = l.Name, ["desc"] = l.Desc, ["user_name"] = l.OwnerName, ["count"] = l.Films.Count, ["films"] = st.ListFilms(l) };
        });

        Web.On("GET", "/mobile/v2/film/{id}", c => st.Detail(Find(c), c.U));

        JsonObject Extra(Title t, User? u)
        {
            var (likes, dislikes, mine) = st.TitleVotes(t.Id, u);
            return new JsonObject
            {
                ["air_day"] = t.Series && t.Air ? sd.AirDayFa(t) : "", ["network"] = t.Net,
                ["top250_series"] = t.Series && t.Top > 0, ["top250_movie"] = !t.Series && t.Top > 0, ["top250_rank"] = t.Top,
                ["likes"] = likes, ["dislikes"] = dislikes, ["my_vote"] = mine,
            };
        }
        Web.On("GET", "/mobile/v2/app_film_extra/{id}", c => Extra(Find(c), c.U));
        Web.On("GET", "/mobile/v2/post_extra/{id}", c =>
        {
            var t = Find(c); var o = Extra(t, c.U);
            o["air_status"] = t.Series ? (t.Air ? "در حال پخش" : "پایان یافته") : ""; o["imdb_id"] = t.Tt; o["language"] = sd.Language(t);
            return o;
        });
    }
}
