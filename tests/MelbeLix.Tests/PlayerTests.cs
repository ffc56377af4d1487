/*
 * Plays media from the running site through Api.Instance. It builds PlayRequests for a series
 * episode and a film and loads subtitle tracks from an srt, a zip and a missing file. It also
 * opens the player in the headless main window, waiting by pumping the UI thread with Ui.Until.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MelbeLix.Core;
using MelbeLix.Pages;
using Xunit;

namespace MelbeLix.Tests;

/// <summary>Playing, through the program's own PlayRequest, SubTrack and PlayerView on the stand-in's media.</summary>
public class PlayerTests
{
    [Fact]
    public async Task Episode_request_carries_qualities_subtitles_and_the_next_episode()
    {
        var f = await Api.Instance.Film(18308, true);
        var r = PlayRequest.Build(f, 1, 1)!;
        Assert.Equal("Dark", r.Title);
        // Only the first three quality keys are checked, highest first.
        Assert.Equal(new[] { "1080", "720", "480" }, r.Qualities.Keys.Take(3));
        Assert.EndsWith(".srt", r.SubFa);
        // Next is invoked twice, and each call builds the episode 2 request.
        Assert.Equal((1, 2), (r.Next!().Season, r.Next!().Episode));
        var film = PlayRequest.Build(await Api.Instance.Film(19004, true))!;
        Assert.False(film.IsSeries);
        Assert.NotEmpty(film.Qualities);
    }

    [Fact]
    public async Task Subtitles_load_from_srt_and_zip()
    {
        var f = await Api.Instance.Film(19004, true);
        var zip = await SubTrack.Load(f.Versions[0].SubFa);
        var srt = await SubTrack.Load(f.Versions[0].SubEn);
        Assert.EndsWith(".zip", f.Versions[0].SubFa);
        Assert.NotEmpty(zip!.Cues);
        Assert.NotEmpty(srt!.Cues);
        // A subtitle file that does not exist loads as null rather than throwing.
        Assert.Null(await SubTrack.Load("http://127.0.0.1:8480/media/sub/none.srt"));
    }

    [AvaloniaFact]
    public async Task Player_plays_the_clip_with_subtitles_then_closes_and_reopens()
    {
        Assert.NotEmpty(PlayerView.EngineCheck());
        var w = Ui.Window();
        var req = PlayRequest.Build(await Api.Instance.Film(18308, true), 1, 1)!;
        var cue = (await SubTrack.Load(req.SubFa))!.Cues[0].Text;
        w.OpenPlayer(req);
        var pv = w.GetVisualDescendants().OfType<PlayerView>().Single();
        // A decoded frame appears as an Image with a source, and up to 30 seconds are allowed for
        // it.
        Assert.True(await Ui.Until(() => pv.GetVisualDescendants().OfType<Image>().Any(i => i.Source != null), 30));
        Assert.True(await Ui.Until(() => Ui.Shows(pv, cue.Split('\n')[0]), 30));
        w.ClosePlayer();
        w.OpenPlayer(req);
        w.ClosePlayer();
        // Two seconds of pumping let both closes finish before checking that no PlayerView is
        // left.
        await Ui.Until(() => false, 2);
        Assert.Empty(w.GetVisualDescendants().OfType<PlayerView>());
    }
}
