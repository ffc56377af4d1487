/*
 * Maps loosely shaped JSON nodes from the API into plain models for cards, home sections, watch
 * progress, trends, terms and comments, and turns filter choices back into query-string
 * dictionaries. Most From factories read fields by key and often try a second key when the first
 * gives an empty string, so one model can be filled from differently named payloads. HomeData.From
 * drives the home page path: it builds PostCards and ContinueItems and wraps each non-empty
 * category in a HomeSection. That section's Filters property then derives a Filters object, which
 * ArchiveQuery or SearchQuery turns into request parameters.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MelbeLix.Core;

/// <summary>
/// Card for a film or series. String fields start as empty strings, and the code below tests
/// emptiness with Length.
/// </summary>
public sealed class PostCard
{
    public int Id;
    public string Name = "", Poster = "", Cover = "", CoverLand = "";
    public string Imdb = "", Released = "", Story = "", Badge = "", LastEp = "", Tag = "";
    public bool IsSeries, HasDub, HasSub;
    public string TitleEn = "", TitleFa = "", Year = "", Season = "", Episode = "";
    public int Rank, Top250;
    public bool Anime;
    public List<string> Genres = new();

    /// <summary>
    /// An explicit title field wins. Otherwise the matching part is taken from splitting Name.
    /// </summary>
    public string En => TitleEn.Length > 0 ? TitleEn : Fa.SplitTitle(Name).En;
    public string FaTitle => TitleFa.Length > 0 ? TitleFa : Fa.SplitTitle(Name).Fa;
    /// <summary>
    /// The landscape image falls back through CoverLand, Cover and Poster, and the first non-empty
    /// one is used.
    /// </summary>
    public string Wide => CoverLand.Length > 0 ? CoverLand : (Cover.Length > 0 ? Cover : Poster);

    /// <summary>
    /// Returns the first run of digits in the Fa.En form of the text, or an empty string if there
    /// is none. For example, "S3" gives "3" and "12 of 24" gives "12".
    /// </summary>
    static string Num(string v)
    {
        var m = Regex.Match(Fa.En(v), @"\d+");
        return m.Success ? m.Value : "";
    }

    public static PostCard From(JsonNode? n)
    {
        var o = J.M(n);
        // Name prefers en_title over name. Poster, cover and badge each use an alternate key when
        // the first key is empty. IsSeries is true if any of three payload markers says so.
        var p = new PostCard
        {
            Id = J.I(o["id"]),
            Name = J.S(o["en_title"]).Length > 0 ? J.S(o["en_title"]) : J.S(o["name"]),
            Poster = J.S(o["poster"]).Length > 0 ? J.S(o["poster"]) : J.S(o["poster_fullsize"]),
            Cover = J.S(o["cover"]).Length > 0 ? J.S(o["cover"]) : J.S(o["poster2"]),
            CoverLand = J.S(o["cover_land"]),
            Imdb = J.S(o["imdbRating"]),
            Released = J.S(o["released"]),
            Story = J.S(o["story"]),
            Badge = J.S(o["update_info"]).Length > 0 ? J.S(o["update_info"]) : J.S(o["sliderBadge"]),
            LastEp = string.Join(" · ", new[] { J.S(o["last_season"]), J.S(o["last_ep"]) }.Where(x => x.Length > 0)),
            Tag = J.S(o["badge_text"]),
            HasDub = J.B(o["doble"]),
            HasSub = J.B(o["def"]),
            Rank = J.I(o["rank"]),
            TitleEn = J.S(o["title_en"]),
            TitleFa = J.S(o["title_fa"]),
            Top250 = J.I(o["top250"]),
            IsSeries = J.B(o["is_series"]) || J.S(o["post-type"]) == "series" || J.S(o["content_type"]) == "series",
            Genres = J.L(o["genres_fa"]).Select(J.S).Where(x => x.Length > 0).ToList(),
        };
        // Anime is flagged when any Persian genre, or any genres entry (an object's name or the
        // value itself), contains the Persian word or equals "anime" ignoring case.
        p.Anime = p.Genres.Concat(J.L(o["genres"]).Select(g => g is JsonObject go ? J.S(go["name"]) : J.S(g)))
            .Any(g => g.Contains("انیمه") || g.Equals("anime", StringComparison.OrdinalIgnoreCase));
        // Season and episode are resolved in stages, each running only if the earlier ones left
        // the value empty: first the last_* or plain keys, then the *_label keys, then a regex
        // over a combined text.
        p.Season = Num(J.S(o["last_season"]).Length > 0 ? J.S(o["last_season"]) : J.S(o["season"]));
        p.Episode = Num(J.S(o["last_ep"]).Length > 0 ? J.S(o["last_ep"]) : J.S(o["episode"]));
        if (p.Season.Length == 0) p.Season = Num(J.S(o["season_label"]));
        if (p.Episode.Length == 0) p.Episode = Num(J.S(o["ep_label"]));
        // The blob joins badge, last-episode text and two update fields so the Persian "word N"
        // patterns can match anywhere. Groups[1].Value is empty on no match, so the field stays
        // empty.
        var blob = Fa.En(p.Badge + " " + p.LastEp + " " + J.S(o["update"]) + " " + J.S(o["lastEpisode"]));
        if (p.Season.Length == 0) p.Season = Regex.Match(blob, @"فصل\s*(\d+)").Groups[1].Value;
        if (p.Episode.Length == 0) p.Episode = Regex.Match(blob, @"قسمت\s*(\d+)").Groups[1].Value;
        // Any season or episode found forces IsSeries on, even when the payload's own markers said
        // otherwise.
        if (p.Season.Length > 0 || p.Episode.Length > 0) p.IsSeries = true;
        p.Year = J.S(o["year"]);
        // Year falls back to the first 19xx or 20xx in Released. For example, "2021-05-14" gives
        // "2021". If there is none, Year stays empty.
        if (p.Year.Length == 0) p.Year = Regex.Match(p.Released, @"(19|20)\d{2}").Value;
        return p;
    }
}

/// <summary>
/// Filter state in which empty strings and false mean "not set". Only values that are set become
/// query keys.
/// </summary>
public sealed class Filters
{
    public string Type = "", Genre = "", Country = "", Year = "", FromYear = "", ToYear = "", Category = "", Actor = "", Sort = "", Score = "";
    public bool Dubbed, Subtitle, Online, Featured;

    public Dictionary<string, string> ArchiveQuery(int page)
    {
        var q = new Dictionary<string, string> { ["page"] = page.ToString() };
        // Type "anime" is not sent as a post type: it becomes genre=anime with series posts. A
        // non-empty Genre written below overwrites that genre value.
        if (Type == "anime") { q["genre"] = "anime"; q["type_of_post"] = "series"; }
        else if (Type.Length > 0) q["type_of_post"] = Type;
        if (Score.Length > 0) q["score"] = Score;
        if (Genre.Length > 0) q["genre"] = Genre;
        if (Country.Length > 0) q["country"] = Country;
        if (Year.Length > 0) q["yearr"] = Year;
        if (Category.Length > 0) q["category"] = Category;
        if (Actor.Length > 0) q["actor"] = Actor;
        if (Sort.Length > 0) q["sort"] = Sort;
        if (Featured) q["featured"] = "1";
        if (FromYear.Length > 0) q["from_year"] = FromYear;
        if (ToYear.Length > 0) q["to_year"] = ToYear;
        if (Dubbed) q["has_dubbed"] = "1";
        if (Online) q["has_playonline"] = "1";
        return q;
    }

    public Dictionary<string, string> SearchQuery(string s, int page)
    {
        // A "tt" followed by 5 to 10 digits replaces the whole search text. For example, "see
        // tt0111161 here" searches for "tt0111161".
        var m = Regex.Match(s, @"tt\d{5,10}");
        if (m.Success) s = m.Value;
        // Search always sends type_of_post, and an empty or "anime" type maps to "all". Anime adds
        // genre=anime only when Genre is empty, because a set Genre is written later anyway.
        var q = new Dictionary<string, string> { ["s"] = s, ["page"] = page.ToString(), ["type_of_post"] = Type.Length == 0 || Type == "anime" ? "all" : Type };
        if (Type == "anime" && Genre.Length == 0) q["genre"] = "anime";
        if (Year.Length > 0) q["yearr"] = Year;
        if (FromYear.Length > 0) q["from_year"] = FromYear;
        if (ToYear.Length > 0) q["to_year"] = ToYear;
        if (Score.Length > 0) q["score"] = Score;
        if (Sort.Length > 0) q["sort"] = Sort;
        if (Genre.Length > 0) q["genre"] = Genre;
        if (Country.Length > 0) q["country"] = Country;
        if (Dubbed) q["has_dubbed"] = "1";
        if (Subtitle) q["has_subtitle"] = "1";
        if (Online) q["has_playonline"] = "1";
        return q;
    }
}

public sealed class HomeSection
{
    public string Title = "", CatId = "", PostType = "", Genre = "";
    public List<PostCard> Items = new();
    /// <summary>
    /// A new Filters is built on every get, so edits to the returned object are not kept on the
    /// section.
    /// </summary>
    public Filters Filters
    {
        get
        {
            // Values of "all", or values that start with '[' or contain a comma, are cleared. If
            // type or genre survives, they drive the filter; otherwise the category id does. For
            // example, PostType "series" with Genre "1,2" gives Type=series and an empty Genre.
            static string Clean(string v) => v is "all" || v.StartsWith('[') || v.Contains(',') ? "" : v;
            var t = Clean(PostType); var g = Clean(Genre);
            return t.Length > 0 || g.Length > 0 ? new Filters { Type = t, Genre = g } : new Filters { Category = CatId };
        }
    }
}

/// <summary>
/// Watch-progress entry. The same JSON object also fills the embedded PostCard.
/// </summary>
public sealed class ContinueItem
{
    public bool IsSeries;
    public int Season, Episode, MovieRow, Position;
    public double Percent;
    public string Label = "";
    public PostCard Post = new();

    public static ContinueItem From(JsonNode? n)
    {
        var o = J.M(n);
        // Label joins the episode and remaining labels with " · ", skipping empty parts, so a
        // movie may get only the remaining text.
        return new ContinueItem
        {
            Post = PostCard.From(o),
            IsSeries = J.S(o["content_type"]) == "series",
            Season = J.I(o["season_no"]),
            Episode = J.I(o["episode_no"]),
            MovieRow = J.I(o["movie_row_no"]),
            Position = J.I(o["position_seconds"]),
            Percent = J.D(o["progress_percent"]),
            Label = string.Join(" · ", new[] { J.S(o["episode_label"]), J.S(o["remaining_label"]) }.Where(x => x.Length > 0))
        };
    }
}

public sealed class HomeData
{
    public List<PostCard> Featured = new(), Updated = new();
    public List<HomeSection> Sections = new();
    public List<ContinueItem> Continue = new();
    /// <summary>
    /// Default headings, replaced in From only when the payload supplies a non-empty title.
    /// </summary>
    public string UpdatedTitle = "سریال\u200Cهای به\u200Cروز شده";
    public string ContinueTitle = "ادامه تماشا";

    public static HomeData From(JsonNode? n)
    {
        var o = J.M(n);
        var wp = J.M(o["watch_progress"]);
        var us = J.M(o["updatedSeries"]);
        var d = new HomeData
        {
            Featured = J.L(o["featuredFilms"]).Select(PostCard.From).ToList(),
            Updated = J.L(us["data"]).Select(PostCard.From).ToList(),
            Continue = J.L(wp["data"]).Select(ContinueItem.From).ToList()
        };
        if (J.S(us["title"]).Length > 0) d.UpdatedTitle = J.S(us["title"]);
        if (J.S(wp["title"]).Length > 0) d.ContinueTitle = J.S(wp["title"]);
        foreach (var x in J.L(o["selectedCats"]))
        {
            var s = J.M(x);
            var sec = new HomeSection
            {
                Title = J.S(s["cat_name"]),
                CatId = J.S(s["cat_id"]),
                PostType = J.S(s["post_type"]),
                Genre = J.S(s["genre"]),
                Items = J.L(s["data"]).Select(PostCard.From).ToList()
            };
            // Categories without items are dropped, so Sections can be shorter than selectedCats.
            if (sec.Items.Count > 0) d.Sections.Add(sec);
        }
        return d;
    }
}

public sealed class TrendItem
{
    public int Id;
    public string En = "", FaName = "", Image = "", Year = "", Imdb = "", Cover = "";
    public bool Series;

    public static TrendItem From(JsonNode? n)
    {
        var o = J.M(n);
        return new TrendItem
        {
            Id = J.I(o["id"]),
            En = J.S(o["en"]),
            FaName = J.S(o["fa"]),
            Image = J.S(o["img"]),
            Year = J.S(o["year"]),
            Imdb = J.S(o["imdb"]),
            Series = J.B(o["series"]),
            Cover = J.S(o["cover"])
        };
    }
}

public sealed record DlLink(string Url, string Quality, string Encoder, string Size, bool HasLink);

public sealed class FilmVersion
{
    public int Row;
    public string Label = "", Type = "", OnlineUrl = "", SubFa = "", SubEn = "";
    public List<DlLink> Links = new();
    public Dictionary<string, string> Online = new();
}

public sealed class Episode
{
    public int Number;
    public string Title = "", Version = "", OnlineUrl = "", SubFa = "", SubEn = "";
    public Dictionary<string, string> Online = new();
    public List<DlLink> Links = new();
}

public sealed class Season
{
    public int Number;
    public string Name = "", Status = "";
    public List<Episode> Episodes = new();
}

public sealed record Person(int Id, string Name, string Image);

public sealed record Term(int Id, string Name, string Slug, string Image, int Count)
{
    public static Term From(JsonNode? n)
    {
        var o = J.M(n);
        // Id falls back to term_id when id is not positive, so payloads using either key fill Id.
        return new Term(J.I(o["id"]) > 0 ? J.I(o["id"]) : J.I(o["term_id"]), J.S(o["name"]), J.S(o["slug"]), J.S(o["image"]), J.I(o["count"]));
    }
}

public sealed class Comment
{
    public int Id, Likes, Dislikes;
    public string MyVote = "";
    public string Author = "", Avatar = "", Text = "", Date = "";
    public bool Spoiler;
    public List<Comment> Replies = new();

    public static Comment From(JsonNode? n)
    {
        var o = J.M(n);
        return new Comment
        {
            Id = J.I(o["id"]) > 0 ? J.I(o["id"]) : J.I(o["comment_ID"]),
            Author = J.S(o["author"]).Length > 0 ? J.S(o["author"]) : J.S(o["comment_author"]),
            Avatar = J.S(o["avatar"]),
            Text = J.StripTags(J.S(o["content"]).Length > 0 ? J.S(o["content"]) : J.S(o["comment_content"])),
            Date = J.S(o["date"]).Length > 0 ? J.S(o["date"]) : J.S(o["comment_date"]),
            Spoiler = J.S(o["is_spoiler"]).Length > 0 && J.S(o["is_spoiler"]) != "0",
            Likes = J.I(o["like_count"]),
            Dislikes = J.I(o["dislike_count"]),
            Replies = J.L(o["replies"]).Select(From).ToList()
        };
    }
}
