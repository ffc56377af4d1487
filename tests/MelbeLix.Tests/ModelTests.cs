/*
 * Feeds hand-written JSON and strings into the program's parsers and helpers and checks the typed
 * values they return. Those helpers are PostCard.From, FilmDetail.From, PlayRequest.Build and
 * Merge, Fa.SplitQuality, Updater.Newer and the Filters query builders. Every input is built
 * inline, so no site is contacted. The last test changes the process culture and restores it in a
 * finally block, so later tests keep the culture they started with.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using MelbeLix.Core;
using MelbeLix.UI;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>The site's loosely typed JSON read by the program's own models.</summary>
public class ModelTests
{
    [Fact]
    public void Card_reads_loose_types_and_finds_series_numbers_in_Persian_text()
    {
        // Id arrives as a string and the flags as a number or a string. name holds both titles and
        // is split where the Persian text starts. Season and episode come from Persian digits in
        // update_info, so ۳ and ۱۲ read as 3 and 12.
        var p = PostCard.From(JsonNode.Parse("""
            {"id":"42","name":"Inside Out 2 درون و بیرون 2","doble":1,"def":"1","top250":"7",
             "update_info":"فصل ۳ قسمت ۱۲","released":"20 Jan 2008"}
            """));
        Assert.Equal(42, p.Id);
        Assert.Equal("Inside Out 2", p.En);
        Assert.Equal("درون و بیرون 2", p.FaTitle);
        Assert.True(p.HasDub && p.HasSub);
        Assert.Equal(7, p.Top250);
        Assert.True(p.IsSeries);
        Assert.Equal(("3", "12"), (p.Season, p.Episode));
        // Only the year is kept from the released date: 20 Jan 2008 gives 2008.
        Assert.Equal("2008", p.Year);
    }

    [Fact]
    public void Card_of_a_film_stays_a_film_and_wrong_shapes_read_as_empty()
    {
        // A numeric id, a false flag, a string where a list is expected and a non-numeric rank
        // must all parse without throwing, falling back to empty or zero.
        var p = PostCard.From(JsonNode.Parse("""{"id":5,"en_title":"Heat","doble":false,"def":"0","genres_fa":"x","rank":"n/a"}"""));
        Assert.False(p.IsSeries || p.HasDub || p.HasSub);
        Assert.Empty(p.Genres);
        Assert.Equal(0, p.Rank);
        // A null node yields a card whose Id matches a default-constructed card.
        Assert.Equal(new PostCard().Id, PostCard.From(null).Id);
    }

    [Fact]
    public void Series_detail_builds_play_requests_with_next_episode_across_seasons()
    {
        // Season 1 episode 1 has a quality map and a download link, and episode 2 has only
        // online_link. Season 2 holds one episode, so the next-episode chain must cross a season
        // and then end.
        var f = FilmDetail.From(JsonNode.Parse("""
            {"id":9,"name":"Dark دارک","serial_dl":[
              {"seasonName":"Season 1","episode":[
                {"episode_number":1,"title":"","quality":{"720p":"http://m/s1e1-720.mp4","1080p":"http://m/s1e1-1080.mp4"},
                 "subtitle":"http://m/s1e1.fa.srt","link":[{"link":"http://m/s1e1.mkv","quality":"1080p x265","size":"1 GB"}]},
                {"episode_number":2,"online_link":"http://m/s1e2.mp4","link":[]}]},
              {"seasonName":"Season 2","episode":[{"episode_number":1,"online_link":"http://m/s2e1.mp4"}]}]}
            """));
        Assert.True(f.IsSeries);
        var r = PlayRequest.Build(f, 1, 1)!;
        Assert.Equal("Dark", r.Title);
        // The highest quality becomes the starting URL. The keys lose their trailing p and run
        // from highest down.
        Assert.Equal("http://m/s1e1-1080.mp4", r.Url);
        Assert.Equal(new[] { "1080", "720" }, r.Qualities.Keys);
        Assert.Equal("http://m/s1e1.fa.srt", r.SubFa);
        // Next builds its request only when called. Episode 2 plays from its online_link because
        // it has no quality map.
        var second = r.Next!();
        Assert.Equal((1, 2, "http://m/s1e2.mp4"), (second.Season, second.Episode, second.Url));
        var third = second.Next!();
        Assert.Equal((2, 1), (third.Season, third.Episode));
        // The last episode of the last season gets no Next.
        Assert.Null(third.Next);
    }

    [Fact]
    public void Quality_labels_split_into_resolution_and_the_rest()
    {
        Assert.Equal(("1080p", "BluRay x265"), Fa.SplitQuality("1080p BluRay x265"));
        Assert.Equal(("4K", "HDR"), Fa.SplitQuality("4K HDR"));
        // A label with no resolution token keeps the whole text as its first part and leaves the
        // rest empty.
        Assert.Equal(("WEB-DL", ""), Fa.SplitQuality("WEB-DL"));
    }

    [Fact]
    public void Newer_version_compares_numbers_not_text()
    {
        // Compared as text, 1.10.0 would sort before 1.9.3. Numerically the second part is 10 > 9,
        // so it is newer. A missing trailing part counts as equal, so 1.0 is not newer than 1.0.0.
        Assert.True(Updater.Newer("1.10.0", "1.9.3"));
        Assert.False(Updater.Newer("1.0", "1.0.0"));
        Assert.False(Updater.Newer(AppConfig.Version, AppConfig.Version));
    }

    [Fact]
    public void Filters_map_anime_and_IMDb_ids_and_home_sections_drop_list_values()
    {
        // Anime is sent as genre anime with type series. The year key is spelled yearr, and the
        // dubbed flag becomes 1.
        var q = new Filters { Type = "anime", Year = "2020", Dubbed = true }.ArchiveQuery(2);
        Assert.Equal(("anime", "series", "2020", "1", "2"), (q["genre"], q["type_of_post"], q["yearr"], q["has_dubbed"], q["page"]));
        // The IMDb id is cut out of the surrounding words and sent alone as the search term.
        var s = new Filters { Type = "movie", Subtitle = true }.SearchQuery("watch tt0111161 now", 1);
        Assert.Equal(("tt0111161", "movie", "1"), (s["s"], s["type_of_post"], s["has_subtitle"]));
        Assert.Equal("12", new HomeSection { CatId = "12", PostType = "all", Genre = "3,4" }.Filters.Category);
    }

    [Fact]
    public void Qualities_merge_online_first_and_drop_a_10bit_twin()
    {
        // The online 720p outranks the download 720p, and the 10bit 1080p loses to the plain
        // 1080p. The 2160p link, whose last flag is false, must not appear in the result.
        var m = PlayRequest.Merge(new() { ["720p"] = "http://o/720.mp4" }, new()
        {
            new DlLink("http://d/720.mkv", "720p", "", "", true),
            new DlLink("http://d/1080.mkv", "1080p", "", "", true),
            new DlLink("http://d/1080.10bit.mkv", "1080p x265 10bit", "", "", true),
            new DlLink("http://d/2160.mkv", "2160p", "", "", false),
        });
        Assert.Equal(new Dictionary<string, string> { ["1080"] = "http://d/1080.mkv", ["720"] = "http://o/720.mp4" }, m);
    }

    [Fact]
    public void Icon_paths_keep_their_decimal_point_under_a_Persian_culture()
    {
        var was = CultureInfo.CurrentCulture;
        // fa-IR formats numbers differently from the invariant culture, so culture-aware
        // formatting would break the path text.
        CultureInfo.CurrentCulture = new CultureInfo("fa-IR");
        try
        {
            // Circle and Rect are non-public static members of Icons, reached by reflection with
            // their double arguments passed in order.
            string Path(string shape, params object[] a) =>
                (string)typeof(Icons).GetMethod(shape, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, a)!;
            // A circle at (11,11) with radius 1.5 starts at x = 11 − 1.5 = 9.5, then draws two
            // arcs spanning a width of 3.
            Assert.Equal("M9.5,11 a1.5,1.5 0 1,0 3,0 a1.5,1.5 0 1,0 -3,0", Path("Circle", 11.0, 11.0, 1.5));
            Assert.StartsWith("M5.5,4 H9.5 A1.5,1.5 0 0 1 11,5.5", Path("Rect", 4.0, 4.0, 7.0, 7.0, 1.5));
        }
        finally { CultureInfo.CurrentCulture = was; }
    }
}
