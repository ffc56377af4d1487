/*
 * Shows a weekly series schedule as a segmented day picker above a list of show cards for the
 * selected day. The constructor picks today's index, and Show rebuilds both the picker and the
 * list whenever the selection changes. Each rebuild requests the chosen day's covers by its key,
 * and clicking a card opens that show's detail page.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages;

/// <summary>جدول پخش هفتگی سریال‌ها.</summary>
public sealed class SchedulePage : PageBase
{
    /// <summary>
    /// The order starts on Saturday. The index into this array is what _day, _today and the picker
    /// use, and Key is what the schedule request receives.
    /// </summary>
    private static readonly (string Key, string Label)[] Days =
    {
        ("Sat", "شنبه"), ("Sun", "یک‌شنبه"), ("Mon", "دوشنبه"), ("Tue", "سه‌شنبه"),
        ("Wed", "چهارشنبه"), ("Thu", "پنج‌شنبه"), ("Fri", "جمعه"),
    };
    private int _day;
    private readonly int _today;
    private readonly StackPanel _list = new();
    private readonly ContentControl _segHost = new();

    public SchedulePage()
    {
        // Maps the system weekday onto the Saturday-first index, so Monday gives 2. Friday falls
        // to the default arm and becomes 6.
        _day = DateTime.Now.DayOfWeek switch { DayOfWeek.Saturday => 0, DayOfWeek.Sunday => 1, DayOfWeek.Monday => 2, DayOfWeek.Tuesday => 3, DayOfWeek.Wednesday => 4, DayOfWeek.Thursday => 5, _ => 6 };
        Body.Children.Add(Cards.PageTitle("جدول پخش هفتگی سریال‌ها"));
        // _today is fixed once here, so the "today" marker stays on the real day while _day
        // follows the user's picks.
        _today = _day;
        Body.Children.Add(_segHost);
        Body.Children.Add(_list);
        Show();
    }

    private void Show()
    {
        // The picker is rebuilt so its selected index matches _day. Its callback stores the new
        // index and calls Show again, which requests that day.
        _segHost.Content = U.Seg(Days.Select((d, k) => k == _today ? d.Label + " (امروز)" : d.Label).ToArray(), _day, k => { _day = k; Show(); });
        // Cleared first so the previous day's cards or empty message don't stay above the new
        // results.
        _list.Children.Clear();
        var key = Days[_day].Key;
        Load(() => Api.Instance.WeekCovers(key), items =>
        {
            if (items.Count == 0) { _list.Children.Add(U.Empty("cal", "برای این روز سریالی ثبت نشده.")); return; }
            var grid = new AutoGrid();
            foreach (var show in items)
            {
                // The title uses the English name and falls back to FaName. The IMDb badge appears
                // only for a non-empty value other than "0". The season and episode labels are
                // joined with " · " after empty ones are dropped.
                var card = U.Col(8,
                    U.Img(show.Image, 320, 180, 16, 640, Stretch.UniformToFill),
                    U.Bar(U.T(show.En.Length > 0 ? show.En : show.FaName, 14, FontWeight.Bold, null, false, 1, true), show.Imdb.Length > 0 && show.Imdb != "0" ? U.Imdb(show.Imdb) : null, 12),
                    U.T(Fa.Digits(string.Join(" · ", new[] { show.SeasonLabel, show.EpLabel }.Where(s => s.Length > 0))), 12.5, FontWeight.Normal, C.Muted));
                card.Width = 320; card.Margin = new Thickness(0, 0, 18, 22);
                grid.Children.Add(U.Click(card, () => Nav.Detail(show.Id)));
            }
            _list.Children.Add(grid);
        }, _list);
    }
}
