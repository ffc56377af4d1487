/*
 * Builds a browse screen of fixed category tiles, followed by genre, country and year pills that
 * are filled in from a search-terms request. A tile either opens a dedicated page or calls Go. Go
 * opens an ArchivePage that carries a title and a Filters object. Each pill does the same, with
 * one filter field set from the term it was built from. Terms turns one keyed array of that
 * response into name, slug and id tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

public sealed class ExplorePage : PageBase
{
    public ExplorePage()
    {
        Body.Children.Add(Cards.PageTitle("دسته‌بندی‌ها"));

        var tiles = new WrapPanel();
        // Each call builds one fixed-size rounded tile with an icon box and a label. The tile is
        // appended to the tiles panel, wrapped so that a click runs the given action, so the order
        // of the calls below is the order on screen.
        void Tile(string icon, string label, string color, Action a)
        {
            var tile = new Border { Width = 230, Height = 84, CornerRadius = new CornerRadius(18), Background = C.Soft, BorderBrush = C.Line, BorderThickness = new Thickness(1), Padding = new Thickness(16, 0), Margin = new Thickness(0, 0, 12, 12) };
            // Putting an alpha byte in front of the hex makes the icon box a translucent tint of
            // the icon color: "#6F7CFF" becomes "#296F7CFF". This only works if color is a
            // six-digit hex, with or without its leading '#'.
            var box = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.Parse("#29" + color.TrimStart('#'))) };
            box.Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { U.Icon(icon, 22, new SolidColorBrush(Color.Parse(color))) } };
            tile.Child = U.Row(14, box, U.T(label, 15, FontWeight.Bold));
            tiles.Children.Add(U.Click(tile, a));
        }
        Tile("tv", "سریال‌ها", "#6F7CFF", () => Go("سریال‌ها", new Filters { Type = "series" }));
        Tile("film", "فیلم‌ها", "#FF7AA8", () => Go("فیلم‌ها", new Filters { Type = "movie" }));
        Tile("fire", "پیشنهادی‌ها", "#FFBE5A", () => Go("پیشنهادی‌ها", new Filters { Featured = true }));
        // Tiles that need their own layout open a dedicated page instead of a filtered archive.
        Tile("layers", "کالکشن‌ها", "#4FD1E6", () => MainWindow.Instance.Go(new CollectionsPage(), false, -2));
        Tile("trophy", "۲۵۰ فیلم برتر IMDb", "#F5C518", () => MainWindow.Instance.Go(new Top250Page(false), false, -2));
        Tile("trophy", "۲۵۰ سریال برتر IMDb", "#F5C518", () => MainWindow.Instance.Go(new Top250Page(true), false, -2));
        Tile("star", "برندگان اسکار", "#E9C46A", () => MainWindow.Instance.Go(new OscarPage(), false, -2));
        Tile("chart", "باکس آفیس", "#34D399", () => MainWindow.Instance.Go(new BoxOfficePage(), false, -2));
        Tile("users", "انیمه‌ها", "#B57BFF", () => Go("انیمه‌ها", new Filters { Genre = "anime" }));
        Tile("globe", "مستندها", "#3FA0FF", () => Go("مستندها", new Filters { Type = "documentary" }));
        Tile("list", "لیست‌های کاربران", "#FF8A65", () => MainWindow.Instance.Go(new PublicListsPage(), false, -2));
        Tile("user", "هنرمندان", "#9AA6BF", () => MainWindow.Instance.Go(new ArtistsPage(), false, -2));
        Tile("mic", "دوبله فارسی", "#FFC48A", () => Go("دوبله فارسی", new Filters { Dubbed = true }));
        Tile("play", "پخش آنلاین", "#7EE2B0", () => Go("پخش آنلاین", new Filters { Online = true }));
        Tile("refresh", "به‌روزشده‌ها", "#4FD1E6", () => Go("به‌روزشده‌ها", new Filters { Sort = "updated" }));
        Tile("plus", "جدیدترین‌ها", "#FF7AA8", () => Go("جدیدترین‌ها", new Filters { Sort = "newest" }));
        Body.Children.Add(tiles);

        // Taxonomies
        var genres = new WrapPanel();
        var countries = new WrapPanel();
        var years = new WrapPanel();
        // The three sections are added empty here and get their pills only when the terms request
        // returns.
        Body.Children.Add(U.Col(10, U.H2("ژانرها"), genres));
        Body.Children.Add(U.Col(10, U.H2("کشورها"), countries));
        Body.Children.Add(U.Col(10, U.H2("سال انتشار"), years));

        // The callback receives the terms object. Genres whose slug is "n-a" are skipped, and
        // countries are sorted by name.
        Load(() => Api.Instance.SearchTerms(), t =>
        {
            foreach (var g in Terms(t, "genres").Where(g => g.Slug != "n-a"))
                genres.Children.Add(Pill(g.Name, () => Go(g.Name, new Filters { Genre = g.Slug })));
            foreach (var c in Terms(t, "country").OrderBy(c => c.Name))
                countries.Children.Add(Pill(c.Name, () => Go(c.Name, new Filters { Country = c.Slug })));
            // Years are sorted in descending order as strings, which puts four-digit years newest
            // first. They filter by the term id, not the slug.
            foreach (var y in Terms(t, "year").OrderByDescending(y => y.Name))
                years.Children.Add(Pill(Fa.Digits(y.Name), () => Go("سال " + Fa.Digits(y.Name), new Filters { Year = y.Id })));
        }, genres);
    }

    /// <summary>
    /// Gives each pill a right and bottom margin so the pills stay apart inside a WrapPanel.
    /// </summary>
    private static Control Pill(string text, Action a)
    {
        var b = U.Btn(text, null, a, false, true, null);
        b.Margin = new Thickness(0, 0, 10, 10);
        return b;
    }

    /// <summary>
    /// Shared entry point for every filtered listing: the title and filter set are passed to a new
    /// ArchivePage.
    /// </summary>
    internal static void Go(string t, Filters f) => MainWindow.Instance.Go(new ArchivePage(t, f), false, -2);

    /// <summary>
    /// Maps each entry under key to its term_name, term_slug and term_id. Entries with an empty
    /// name are dropped, so none of them produces a blank pill.
    /// </summary>
    internal static List<(string Name, string Slug, string Id)> Terms(JsonObject t, string key)
        => J.L(t[key]).Select(J.M).Select(x => (J.S(x["term_name"]), J.S(x["term_slug"]), J.S(x["term_id"]))).Where(x => x.Item1.Length > 0).ToList();
}
