/*
 * Turns one title's JSON into a FilmDetail and turns that detail into something the player can
 * start. FilmDetail.From reads movie versions from "film_dl", seasons and episodes from
 * "serial_dl", and the resume point from "watch_progress". WeekCover.From reads a small card
 * record. PlayRequest.Build picks a season and episode, or a version row, from an already parsed
 * FilmDetail. It merges that item's online qualities and download links into height-keyed URLs,
 * chooses the start URL, and for series sets Next so the following episode's request is built only
 * when it is asked for.
 */
using System.Text.Json.Nodes;
using MelbeLix.Core;

namespace MelbeLix.Core;

public sealed class FilmDetail
{
    public int Id;
    /// <summary>
    /// Every text field starts as an empty string rather than null, and Length == 0 is the test
    /// used throughout for an absent value.
    /// </summary>
    public string Name = "", Poster = "", Cover = "", Imdb = "", Runtime = "", Released = "";
    public string Story = "", Rate = "", UserVote = "", UpdateInfo = "", Trailer = "";
    public string Director = "", Writer = "", Language = "", Awards = "", ImdbVotes = "", AirStatus = "";
    public List<string> Genres = [];
    public List<Term> Countries = [];
    public List<Person> Actors = [];
    public List<Comment> Comments = [];
    public int TotalComments;
    public bool Notified;
    public bool Watchlisted;
    public List<FilmVersion> Versions = [];
    public List<Season> Seasons = [];
    /// <summary>
    /// A title whose parsed season list is empty is handled as a movie by Build, even if its JSON
    /// has other series fields.
    /// </summary>
    public bool IsSeries => Seasons.Count > 0;
    /// <summary>"با ادامه بده" state — zero when nothing is resumable.</summary>
    public int ResumeSeconds, ResumeSeason, ResumeEpisode;
    public List<PostCard> Related = [];

    /// <summary>
    /// Keeps only entries whose value text is non-empty. If a key repeats, the later value
    /// overwrites the earlier one. Merge reads the result as quality label → URL.
    /// </summary>
    private static Dictionary<string, string> Qualities(JsonNode? v)
    {
        var d = new Dictionary<string, string>();
        foreach (var kv in J.M(v))
            if (J.S(kv.Value).Length > 0) d[kv.Key] = J.S(kv.Value);
        return d;
    }

    public static FilmDetail From(JsonNode? n)
    {
        var o = J.M(n);
        var d = new FilmDetail
        {
            Id = J.I(o["id"]),
            Name = J.S(o["en_title"]).Length > 0 ? J.S(o["en_title"]) : J.S(o["name"]),
            Poster = J.S(o["poster"]), Imdb = J.S(o["imdbRating"]),
            Runtime = J.S(o["runtime"]), Released = J.S(o["released"]), Story = J.S(o["story"]),
            Rate = J.S(o["rate"]), UserVote = J.S(o["user_vote"]), UpdateInfo = J.S(o["update_info"]),
            Trailer = J.S(o["trailer"]), Director = J.S(o["director"]), Writer = J.S(o["writer"]),
            Language = J.S(o["language"]), Awards = J.S(o["awards"]), ImdbVotes = J.S(o["imdbVotes"]),
            AirStatus = o["air_status"] is JsonValue ast && ast.TryGetValue<string>(out var st) ? st : "",
            Genres = J.L(o["genres"]).Select(g => J.S(J.M(g)["name"])).Where(s => s.Length > 0).ToList(),
            Countries = J.L(o["countries"]).Select(Term.From).Where(t => t.Name.Length > 0).ToList(),
            Actors = J.L(o["full_actors"]).Select(a => new Person(J.I(J.M(a)["id"]), J.S(J.M(a)["name"]), J.S(J.M(a)["image"]))).Where(a => a.Name.Length > 0).ToList(),
            Comments = J.L(o["comments"]).Select(Comment.From).ToList(),
            TotalComments = J.I(o["total_comments"]),
            Notified = J.B(o["notified"]), Watchlisted = J.B(o["watchlisted"]),
            Related = J.L(o["related"]).Select(PostCard.From).ToList(),
        };
        // Falls back to the poster so that PlayRequest.Backdrop has an image whenever a poster
        // exists.
        d.Cover = J.S(o["cover"]).Length > 0 ? J.S(o["cover"]) : d.Poster;
        // Counts the entries in "film_dl" from 1. Build matches its movieRow argument against this
        // value, so the default movieRow of 0 matches no row and falls back to the first version.
        var row = 0;
        foreach (var vn in J.L(o["film_dl"]))
        {
            row++;
            var v = J.M(vn);
            // Only the first "playonline" entry is used; when the list is empty, an empty
            // collection is indexed instead.
            var online = J.L(v["playonline"]).Count > 0 ? J.M(J.L(v["playonline"])[0]) : [];
            var ver = new FilmVersion
            {
                Label = J.S(v["version_label"]).Length == 0 ? "دانلود" : J.S(v["version_label"]),
                Type = J.S(v["version_type"]),
                OnlineUrl = J.S(online["link"]), Online = Qualities(online["quality"]),
                SubFa = J.S(online["subtitle"]),
                SubEn = J.S(online["subtitle_en"]).Length > 0 ? J.S(online["subtitle_en"]) : J.S(v["subtitle_en"]),
                Row = row,
            };
            foreach (var link in J.L(v["data"]))
            {
                var l = J.M(link);
                var url = J.S(l["link"]);
                ver.Links.Add(new DlLink(url, J.S(l["quality"]),
                    J.S(l["version_label"]).Length > 0 ? J.S(l["version_label"]) : J.S(l["version"]),
                    J.S(l["size"]), (l["has_link"] is not JsonValue lv || !lv.TryGetValue<bool>(out var lb) || lb) && url.Length > 0));
            }
            d.Versions.Add(ver);
        }

        var position = 0;
        foreach (var sn in J.L(o["serial_dl"]))
        {
            position++;
            var s = J.M(sn);
            var season = new Season { Name = J.S(s["seasonName"]), Status = J.S(s["episodeCount"]) };
            var m = System.Text.RegularExpressions.Regex.Match(season.Name, @"\d+");
            // The first run of digits in the season name wins, so "Season 3" gives 3. A name with
            // no digits gets its 1-based position in the list.
            season.Number = m.Success ? int.Parse(m.Value) : position;
            // Where a link has no size, take it from the first link of the same quality that has one.
            var firstSize = new Dictionary<string, string>();
            foreach (var en in J.L(s["episode"]))
            {
                var e = J.M(en);
                var ep = new Episode
                {
                    Number = J.I(e["episode_number"]), Title = J.S(e["title"]),
                    Version = J.S(e["version_label"]),
                    OnlineUrl = J.S(e["online_link"]), Online = Qualities(e["quality"]),
                    SubFa = J.S(e["subtitle"]), SubEn = J.S(e["subtitle_en"]),
                };
                foreach (var link in J.L(e["link"]))
                {
                    var l = J.M(link);
                    var url = J.S(l["link"]);
                    var dl = new DlLink(url, J.S(l["quality"]), "", J.S(l["size"]),
                        (l["has_link"] is not JsonValue lv || !lv.TryGetValue<bool>(out var lb) || lb) && url.Length > 0);
                    // TryAdd keeps the first size seen for each quality across the whole season,
                    // not per episode.
                    if (dl.Size.Length > 0) firstSize.TryAdd(dl.Quality, dl.Size);
                    ep.Links.Add(dl);
                }
                season.Episodes.Add(ep);
            }
            // This runs as a second pass after every episode has been read, so a size first seen
            // in episode 5 also fills episode 1. For example, episode 1 has a 720 link with no
            // size and episode 2 has 720 at "350MB", so episode 1's link gets "350MB". Because of
            // `with`, the filled links are new records and the list is replaced.
            foreach (var ep in season.Episodes)
                ep.Links = ep.Links.Select(x => x.Size.Length == 0 && firstSize.TryGetValue(x.Quality, out var sz) ? x with { Size = sz } : x).ToList();
            d.Seasons.Add(season);
        }

        var wp = J.M(o["watch_progress"]);
        d.ResumeSeconds = J.I(wp["position_seconds"]);
        d.ResumeSeason = J.I(wp["season_no"]);
        d.ResumeEpisode = J.I(wp["episode_no"]);
        return d;
    }
}

public sealed class WeekCover
{
    public int Id;
    public string En = "", FaName = "", Image = "", Imdb = "", EpLabel = "", SeasonLabel = "";
    /// <summary>
    /// "image" is preferred and "img" is used when it is empty.
    /// </summary>
    public static WeekCover From(JsonNode? n)
    {
        var o = J.M(n);
        return new WeekCover
        {
            Id = J.I(o["id"]), En = J.S(o["en"]), FaName = J.S(o["fa"]),
            Image = J.S(o["image"]).Length > 0 ? J.S(o["image"]) : J.S(o["img"]),
            Imdb = J.S(o["imdb"]), EpLabel = J.S(o["ep_label"]), SeasonLabel = J.S(o["season_label"]),
        };
    }
}

/// <summary>What the player needs to start playing one title.</summary>
public sealed class PlayRequest
{
    public string Title = "", Subtitle = "", Url = "";
    public string SubFa = "", SubEn = "";
    public Dictionary<string, string> Qualities = [];
    public string Poster = "", Backdrop = "";
    public int PostId;
    public bool IsSeries, IsLocal;
    public int Season, Episode;
    public int MovieRow;       // multi-version movies: play the row the user picked
    public int StartAt;        // resume position, seconds
    /// <summary>
    /// A factory rather than a built request, so the next episode is resolved only when the player
    /// asks for it.
    /// </summary>
    public Func<PlayRequest>? Next;
    public FilmDetail? Film;
    private static string Res(string q)
    {
        // Returns the first listed height found in the lowercased label, e.g. "1080p x265" →
        // "1080", or "2160" for a "4k" label; otherwise it returns "".
        var m = System.Text.RegularExpressions.Regex.Match(q.ToLowerInvariant(), @"(2160|1440|1080|720|576|480|360|240)");
        if (m.Success) return m.Value;
        return q.ToLowerInvariant().Contains("4k") ? "2160" : "";
    }
    private static bool IsTenBit(string q)
    {
        var s = q.ToLowerInvariant();
        // Accepts the spelling variants of a 10-bit encode.
        return s.Contains("10bit") || s.Contains("10 bit") || s.Contains("10-bit") || s.Contains("hi10");
    }

    /// <summary>Online qualities under their height (play links win ties) plus the download links,
    /// merged to height keys and ordered highest first.</summary>
    public static Dictionary<string, string> Merge(Dictionary<string, string> online, List<DlLink> links)
    {
        var merged = new Dictionary<string, string>(); // height key → play url
        foreach (var (q, u) in online)
        {
            if (u.Length == 0) continue;
            var r = Res(q);
            // An online label with no recognisable height is kept under its own text. Sorting
            // later gives it 0, so it lands last.
            if (r.Length == 0) { merged[q] = u; continue; }
            // A 10-bit online label gets the key "720 10bit" and so on; the first one wins. For a
            // plain label at the same height, the last one wins.
            if (IsTenBit(q)) merged.TryAdd(r + " 10bit", u);
            else merged[r] = u;
        }
        var plain = new Dictionary<string, string>();
        var tenbit = new Dictionary<string, string>();
        foreach (var d in links)
        {
            if (!d.HasLink || d.Url.Length == 0) continue;
            var r = Res(d.Quality + " " + d.Encoder);
            if (r.Length == 0) continue;
            // The file name at the end of the URL is also checked, because a 10-bit marker may
            // appear only there.
            if (IsTenBit(d.Quality + " " + d.Encoder + " " + d.Url.Split('/').Last())) tenbit.TryAdd(r, d.Url);
            else plain.TryAdd(r, d.Url);
        }
        foreach (var (r, u) in plain)
            merged.TryAdd(r, u);       // online/mirror link wins the height
        foreach (var (r, u) in tenbit)
            if (!merged.ContainsKey(r)) merged.TryAdd(r + " 10bit", u);
        // For example, an online "1080 10bit" plus a plain 1080 download leaves only "1080".
        foreach (var k in merged.Keys.Where(k => k.EndsWith(" 10bit") && merged.ContainsKey(k.Split(' ')[0])).ToList())
            merged.Remove(k);          // a 10bit pick that duplicates the plain height is noise
        // Numeric heights sort descending, and keys without a number sort last. Ties go to the
        // shorter key, so "720" comes before "720 10bit". Build takes the first value as its
        // fallback URL.
        return merged.OrderByDescending(kv => int.TryParse(kv.Key.Split(' ')[0], out var n) ? n : 0).ThenBy(kv => kv.Key.Length)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public static PlayRequest? Build(FilmDetail f, int season = 0, int episode = 0, int movieRow = 0, int startAt = 0)
    {
        var title = Fa.SplitTitle(f.Name).En;
        if (f.IsSeries)
        {
            // An unmatched season falls back to the first season, and an unmatched episode to that
            // season's first episode. Build(f) with its defaults therefore plays the first episode
            // unless a season or episode is numbered 0.
            var si = f.Seasons.FindIndex(x => x.Number == season);
            if (si < 0) si = 0;
            var s = f.Seasons[si];
            if (s.Episodes.Count == 0) return null;
            var ei = s.Episodes.FindIndex(e => e.Number == episode);
            if (ei < 0) ei = 0;
            var ep = s.Episodes[ei];
            var qs = Merge(ep.Online, ep.Links);
            // The episode's own online URL wins over the merged qualities; with neither available,
            // no request is built.
            var url = ep.OnlineUrl.Length > 0 ? ep.OnlineUrl : (qs.Values.FirstOrDefault() ?? "");
            if (url.Length == 0) return null;
            // Looks only at the rest of this season and the next season, so a next season with no
            // episodes ends the chain.
            var hasNext = ei + 1 < s.Episodes.Count || (si + 1 < f.Seasons.Count && f.Seasons[si + 1].Episodes.Count > 0);
            return new PlayRequest
            {
                Film = f, PostId = f.Id, Title = title,
                Subtitle = "فصل " + Fa.Digits(s.Number) + " · " + Fa.Digits(ep.Title.Length > 0 ? ep.Title : "قسمت " + ep.Number),
                Url = url, Qualities = qs, SubFa = ep.SubFa, SubEn = ep.SubEn, IsSeries = true,
                Season = s.Number, Episode = ep.Number, Poster = f.Poster, Backdrop = f.Cover,
                StartAt = season == s.Number && episode == ep.Number ? startAt : 0,
                Next = hasNext
                    ? () => ei + 1 < s.Episodes.Count
                        ? Build(f, s.Number, s.Episodes[ei + 1].Number)!
                        : Build(f, f.Seasons[si + 1].Number, f.Seasons[si + 1].Episodes[0].Number)!
                    : null,
            };
        }
        if (f.Versions.Count == 0) return null;
        // The version whose Row equals movieRow is used, otherwise the first version. Its online
        // URL wins over the merged qualities, as for episodes.
        var ver = f.Versions.FirstOrDefault(x => x.Row == movieRow) ?? f.Versions[0];
        var vq = Merge(ver.Online, ver.Links);
        var vurl = ver.OnlineUrl.Length > 0 ? ver.OnlineUrl : (vq.Values.FirstOrDefault() ?? "");
        if (vurl.Length == 0) return null;
        return new PlayRequest
        {
            Film = f, PostId = f.Id, Title = title, Subtitle = "نسخه " + ver.Label,
            Url = vurl, Qualities = vq, SubFa = ver.SubFa, SubEn = ver.SubEn, MovieRow = ver.Row,
            StartAt = startAt, Poster = f.Poster, Backdrop = f.Cover,
        };
    }
}
