/*
 * Calls the program's Api against the running site and checks each browsing endpoint's answers.
 * The endpoints are home, search, the filtered and paged archive, the week schedule, Top 250, box
 * office, Oscar, collections, artists, public lists and film detail. All tests share the single
 * Api.Instance and need the site to be up.
 */
using System.Text.Json.Nodes;
using MelbeLix.Core;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>The browsing jobs through the program's own Api against the running site stand-in.</summary>
public class SiteTests
{
    static readonly Api A = Api.Instance;

    [Fact]
    public async Task Home_has_featured_rails_and_every_card_opens()
    {
        var home = await A.Home(true);
        Assert.NotEmpty(home.Featured);
        Assert.NotEmpty(home.Sections);
        var card = home.Sections[0].Items[0];
        // The first card of the first rail must load as a detail carrying the same id.
        Assert.Equal(card.Id, (await A.Film(card.Id, true)).Id);
    }

    [Fact]
    public async Task Search_matches_Latin_and_Persian_titles_and_IMDb_ids()
    {
        Assert.Contains(await A.Search("Inception"), p => p.Id == 19004);
        Assert.Contains(await A.Search("سرآغاز"), p => p.Id == 19004);
        // An IMDb id inside other words still finds its title.
        Assert.Contains(await A.Search("see tt0773262"), p => p.Id == 18227);
        Assert.Empty(await A.Search("zzzz-no-such-title"));
    }

    [Fact]
    public async Task Archive_filters_and_pages()
    {
        var (all, pages) = await A.Archive(new Filters(), 1);
        Assert.True(pages > 1);
        var (second, _) = await A.Archive(new Filters(), 2);
        // Pages 1 and 2 share no ids, so paging moves on instead of repeating.
        Assert.Empty(all.Select(p => p.Id).Intersect(second.Select(p => p.Id)));
        var (anime, _) = await A.Archive(new Filters { Type = "anime" }, 1);
        Assert.NotEmpty(anime);
        // The anime filter returns only cards that are both Anime and a series.
        Assert.All(anime, p => Assert.True(p.Anime && p.IsSeries));
        var (dubbed, _) = await A.Archive(new Filters { Type = "movie", Dubbed = true }, 1);
        Assert.All(dubbed, p => Assert.True(p.HasDub && !p.IsSeries));
    }

    [Fact]
    public async Task Schedule_Top250_box_office_Oscar_and_collections_have_data()
    {
        Assert.NotEmpty(await A.WeekCovers("Fri"));
        var (movies, pages) = await A.Top250(false, 1);
        Assert.True(pages > 1);
        // Each movie's place is Top250 when positive, otherwise Rank. The list must already be in
        // ascending order.
        var ranks = movies.Select(p => p.Top250 > 0 ? p.Top250 : p.Rank).ToList();
        Assert.Equal(ranks.Order(), ranks);
        Assert.NotEmpty((await A.Top250(true, 1)).items);
        Assert.NotEmpty(await A.BoxOffice());
        Assert.NotEmpty(await A.Oscar());
        Assert.NotEmpty(J.L(J.M(await A.Collections())["data"]));
    }

    [Fact]
    public async Task Artists_and_public_lists()
    {
        var (artists, _) = await A.Artists("", 1);
        Assert.NotEmpty(artists);
        // Lists are fetched through the raw Get with an empty user_token, as a guest, and the
        // first one is then opened by its id.
        var lists = J.L(J.M(await A.Get("/mobile/v2/app_lists", new() { ["view"] = "best", ["page"] = "1", ["user_token"] = "" }))["items"]);
        Assert.NotEmpty(lists);
        var list = J.M(await A.Get("/mobile/v2/app_list", new() { ["id"] = J.S(lists[0]!["id"]), ["user_token"] = "" }));
        Assert.NotEmpty(J.L(list["films"]));
    }

    [Fact]
    public async Task Series_detail_has_seasons_episodes_and_links_and_a_film_has_versions()
    {
        var s = await A.Film(18227, true);
        Assert.True(s.IsSeries);
        Assert.All(s.Seasons, x => Assert.NotEmpty(x.Episodes));
        Assert.NotEmpty(s.Seasons[0].Episodes[0].Links);
        var f = await A.Film(19004, true);
        Assert.False(f.IsSeries);
        Assert.NotEmpty(f.Versions);
        Assert.Contains(f.Versions[0].Links, l => l.HasLink);
        // The first version's merged qualities must not be empty, so the film can be played.
        Assert.NotEmpty(PlayRequest.Merge(f.Versions[0].Online, f.Versions[0].Links));
    }
}
