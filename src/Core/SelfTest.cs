/*
 * Runs a fixed series of live checks against the API client, the player engine and the search,
 * archive and list endpoints, and writes a plain-text report to the given file. Each check goes
 * through the local step helper, which times it and records either a short summary or the
 * exception. Because step catches everything, one failing endpoint never stops the remaining
 * checks. The steps are awaited one after another, so timings do not overlap. Keys and Shape
 * shrink JSON replies into short report text.
 */
using System.Text;
using System.Text.Json.Nodes;
using MelbeLix.Pages;

namespace MelbeLix.Core;

public static class SelfTest
{
    public static async Task Run(string file)
    {
        var sb = new StringBuilder();
        var api = Api.Instance;
        // Records only whether a key is configured, never its value.
        sb.AppendLine("apikey set: " + (AppConfig.ApiKey.Length > 0));
        // Wraps one check: its returned text goes on an "ok" line, and any exception becomes a
        // "FAIL" line with the exception type and message instead of propagating.
        async Task step(string name, Func<Task<string>> f)
        {
            // Elapsed time is the wall-clock difference rounded to whole milliseconds, so 123.6 ms
            // prints as "124ms".
            try { var t = DateTime.Now; var r = await f(); sb.AppendLine($"[{name}] ok {(DateTime.Now - t).TotalMilliseconds:0}ms :: {r}"); }
            catch (Exception e) { sb.AppendLine($"[{name}] FAIL :: {e.GetType().Name}: {e.Message}"); }
        }
        await step("vlc engine", () => Task.FromResult(PlayerView.EngineCheck()));
        await step("config", async () => Keys(await api.Config(true)));
        await step("home", async () => { var h = await api.Home(true);
            // Only the first eight updated posts have their genres listed, joined with "/" inside
            // a post and ";" between posts.
            return $"featured={h.Featured.Count} sections={string.Join(" | ", h.Sections.Select(s => $"{s.Title}({s.Items.Count},cat={s.CatId},pt={s.PostType},g={s.Genre})"))} updated={h.Updated.Count} updatedGenres={string.Join(";",h.Updated.Take(8).Select(p=>string.Join("/",p.Genres)))}"; });
        await step("search dexter", async () => { var l = await api.Search("dexter");
            return $"{l.Count}: {string.Join(", ", l.Take(5).Select(p => p.Name))}"; });
        // Calls the endpoint directly rather than through Search, so the raw JSON reply appears in
        // the report, cut to 400 characters.
        await step("search raw", async () => Shape(await api.Get("/mobile/v1/search",
            new() { ["s"] = "dexter", ["page"] = "1", ["type_of_post"] = "all" }), 400));
        await step("search دکستر", async () => { var l = await api.Search("دکستر"); return $"{l.Count}"; });
        await step("terms", async () => { var t = await api.SearchTerms();
            return "types=" + string.Join(", ", J.L(t["types"]).Select(x => $"{J.S(J.M(x)["name"])}:{J.S(J.M(x)["slug"])}:{J.S(J.M(x)["id"])}")) + " keys=" + Keys(t); });
        // Each of the five type strings is its own step, so an unaccepted value fails alone.
        foreach (var ty in new[] { "series", "film", "movie", "movies", "anime" })
            await step($"archive type={ty}", async () => { var (l, m) = await api.Archive(new Filters { Type = ty }); return $"{l.Count} max={m} first={l.FirstOrDefault()?.Name}"; });
        await step("archive genre=anime", async () => { var (l, _) = await api.Archive(new Filters { Genre = "anime", Sort = "updated" });
            return $"{l.Count} first={l.FirstOrDefault()?.Name}"; });
        await step("archive featured series", async () => { var (l, _) = await api.Archive(new Filters { Type = "series", Featured = true });
            return $"{l.Count} first={l.FirstOrDefault()?.Name}"; });
        await step("trending", async () => { var l = await api.Trending(); return $"{l.Count}"; });
        await step("top250", async () => { var (l, pg) = await api.Top250(false);
            return $"{l.Count} pages={pg}"; });
        await step("boxoffice", async () => { var l = await api.BoxOffice();
            return $"{l.Count} first={Shape(l.FirstOrDefault(), 500)}"; });
        await step("oscar", async () => { var l = await api.Oscar(); return $"{l.Count}"; });
        await step("collections", async () => Shape(await api.Collections(), 700));
        await step("lists/collections", async () => Shape(await api.Get("/mobile/v2/lists/collections", new() { ["page"] = "1" }), 500));
        await step("artists", async () => { var (l, more) = await api.Artists("");
            return $"{l.Count} more={more} first={Shape(l.FirstOrDefault(), 300)}"; });
        await step("artists search", async () => { var (l, _) = await api.Artists("hall"); return $"{l.Count}"; });
        await step("film 18227", async () => { var d = await api.Film(18227, true);
            return $"seasons={d.Seasons.Count} eps={d.Seasons.Sum(s => s.Episodes.Count)} versions={d.Versions.Count} comments={d.Comments.Count}/{d.TotalComments} air={d.AirStatus}"; });
        await step("film_extra", async () => Shape(await api.FilmExtra(18227), 500));
        await step("post_extra", async () => Shape(await api.PostExtra(18227), 500));
        await step("comments", async () => Shape(await api.Comments(18227), 500));
        await step("week", async () => { var l = await api.WeekCovers("Fri"); return $"{l.Count}"; });
        await step("public lists", async () => Shape(await api.Get("/mobile/v2/app_lists", new() { ["view"] = "best", ["page"] = "1" }), 300));
        // Every step catches its own errors, so only a failure of this write can escape Run.
        await File.WriteAllTextAsync(file, sb.ToString());
    }
    /// <summary>
    /// For an object this gives its comma-joined top-level keys, for an array only its size, and
    /// for anything else its string form, which is empty for null.
    /// </summary>
    internal static string Keys(JsonNode? n) => n is JsonObject o ? string.Join(",", o.Select(kv => kv.Key)) : n is JsonArray a ? $"array[{a.Count}]" : $"{n}";
    /// <summary>
    /// Serializes the node and keeps at most len characters, so a 1,200-character reply with len
    /// 500 keeps its first 500; null becomes the text "null".
    /// </summary>
    internal static string Shape(JsonNode? n, int len = 600) { var s = n?.ToJsonString() ?? "null"; return s.Length > len ? s[..len] : s; }
}
