/*
 * Shows one film or series: its hero header, a tab bar, a download-and-watch box, an
 * about-and-cast section, an optional related row and comments. The constructor hands Render to
 * Load together with the detail fetch. Render builds the page once, then starts LoadExtra, which
 * fetches votes and air-day, network and top-250 data in the background. The download box is
 * cleared and rebuilt by RenderBox whenever the season, version, group expansion or download state
 * changes. Rerender rebuilds only the hero and reuses the shared _votes and _extraTags panels.
 * Playback, voting, list and notify toggles, downloads and link copying first await Nav.NeedLogin
 * and stop when it returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using MelbeLix.Core;
using MelbeLix.UI;

namespace MelbeLix.Pages {
    public sealed class DetailPage : PageBase, IBackdrop {
        private readonly int _id;
        private FilmDetail _f;
        /// <summary>
        /// Local overrides for the watchlist and notify state; null means the value from the
        /// fetched detail still applies, and a toggle sets them so the rebuilt hero shows the new
        /// state.
        /// </summary>
        private bool? _listed, _notified;
        /// <summary>
        /// Index into the film's Versions for the movie box; MovieBox clamps it before every use.
        /// </summary>
        private int _version;
        /// <summary>
        /// Inner panel of the download box; null until Render runs, which is how RenderBox and OnDl
        /// know the page is not built yet.
        /// </summary>
        private StackPanel _box;
        /// <summary>
        /// Time of the last download-box redraw, used by OnDl to drop download events that come too
        /// soon after it.
        /// </summary>
        private DateTime _lastRender;

        /// <summary>
        /// Exposes the cover image as the page backdrop; null before the detail has loaded.
        /// </summary>
        public string BackdropUrl => _f?.Cover;
        // The saved position is a start point only while the "resume" setting is on.
        private int ResumeAt => Store.Instance.GetBool("resume", true) ? _f.ResumeSeconds : 0;

        /// <summary>
        /// Created once and kept across hero rebuilds, so DrawVotes can refill it whatever hero
        /// currently holds it.
        /// </summary>
        private readonly StackPanel _votes = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        private readonly WrapPanel _extraTags = new WrapPanel();
        /// <summary>
        /// Extra data from FilmExtra, merged with PostExtra when needed; starts empty so the J
        /// helpers have an object to read before the fetch finishes.
        /// </summary>
        private JsonObject _extra = new JsonObject();
        /// <summary>
        /// -1 means no season chosen yet; Render replaces it once, so a user's later choice
        /// survives redraws.
        /// </summary>
        private int _season = -1;
        /// <summary>
        /// Keys of the expanded quality groups in the series box. A key includes the season number,
        /// so expansion is remembered per season while the page lives.
        /// </summary>
        private readonly HashSet<string> _open = new HashSet<string>();

        public DetailPage(int id) {
            _id = id;
            // Render is handed to Load as the callback for the fetched detail.
            Load(() => Api.Instance.Film(id), Render);
            Downloads.Instance.Changed += OnDl;
            // Unsubscribes when the page leaves the visual tree, so the Downloads singleton no
            // longer holds a delegate that keeps the page reachable.
            DetachedFromVisualTree += (_, _) => Downloads.Instance.Changed -= OnDl;
        }

        private void OnDl() {
            // Events within 900 ms of the last redraw are dropped, not deferred. For example, a
            // render at 0 ms ignores events at 300 ms and 800 ms and redraws on one at 1000 ms.
            if (_box == null || (DateTime.Now - _lastRender).TotalMilliseconds < 900) return;
            // Post queues the redraw on the UI thread, so it does not depend on which thread
            // raised the event.
            Avalonia.Threading.Dispatcher.UIThread.Post(RenderBox);
        }

        private void Render(FilmDetail f) {
            _f = f;
            MainWindow.Instance.SetBackdrop(f.Cover, this);
            // Only the first render picks the season: the index of the season matching
            // ResumeSeason, or else the last season (index 0 when the list is empty).
            if (_season < 0) {
                int idx = f.Seasons.FindIndex(x => x.Number == f.ResumeSeason);
                _season = idx >= 0 ? idx : Math.Max(0, f.Seasons.Count - 1);
            }

            Body.Children.Add(Hero(f));
            // Each tab pairs a label with the section it scrolls to, so the bar and the sections
            // added below stay in the same order.
            var tabs = new List<(string label, Control ct)>();

            _box = new StackPanel { Spacing = 10 };
            var box = U.Glass(_box, null, 20);
            // Fills _box now, so the download box already has content when it is added to Body.
            RenderBox();
            var more = U.Col(14, U.H2("اطلاعات بیشتر و بازیگران"), About(f));
            var rel = f.Related.Count > 0 ? Cards.PosterRow("پیشنهادی", f.Related, "") : null;
            var comments = U.Col(14, U.H2(f.TotalComments > 0 ? "نظرات (" + Fa.Digits(f.TotalComments) + ")" : "نظرات"), new CommentsView(f));

            tabs.Add(("دانلود و تماشا", box));
            tabs.Add(("اطلاعات بیشتر", more));
            if (rel != null) tabs.Add(("پیشنهادی", rel));
            tabs.Add((f.TotalComments > 0 ? "نظرات (" + Fa.Digits(f.TotalComments) + ")" : "نظرات", comments));

            var bar = new WrapPanel();
            foreach (var (label, ct) in tabs) {
                // Copies the loop variable so each button's lambda scrolls to its own section.
                var target = ct;
                var tab = U.Btn(label, onClick: () => ScrollTo(target));
                tab.Margin = new Thickness(0, 0, 8, 0);
                bar.Children.Add(tab);
            }

            Body.Children.Add(new Border {
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.Parse("#B3101218")),
                BorderBrush = C.Line, BorderThickness = new Thickness(1),
                Child = bar,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            // Sections are appended after the hero and tab bar, so the hero stays Body's first
            // child for Rerender.
            Body.Children.Add(box); Body.Children.Add(more); if (rel != null) Body.Children.Add(rel); Body.Children.Add(comments);
            // Runs in the background; votes and extra tags appear once it completes, after the
            // page is already visible.
            _ = LoadExtra();
        }

        // اسکرول اسلاید با انیمیشن برای پرش تب‌ها
        private void ScrollTo(Control target) {
            // Scrolling only works when the page content is a ScrollViewer; otherwise the tab does
            // nothing.
            if (Content is not ScrollViewer sv) return;
            var p = target.TranslatePoint(new Point(0, 0), Body);
            if (p is null) return;
            // Aims 10 px above the section and clamps to the scrollable range, so the last
            // sections stop at the bottom edge.
            double to = Math.Clamp(p.Value.Y - 10, 0, Math.Max(0, sv.Extent.Height - sv.Viewport.Height));
            double from = sv.Offset.Y;
            int step = 0;
            var t = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
            t.Tick += (_, _) => {
                // Progress over 18 ticks of 15 ms, about 270 ms in all, eased with a cubic
                // ease-out. At step 9, k = 0.5 becomes 1 - 0.5³ = 0.875 of the distance.
                double k = Math.Min(1, ++step / 18.0);
                k = 1 - Math.Pow(1 - k, 3);
                sv.Offset = new Vector(sv.Offset.X, from + (to - from) * k);
                if (step >= 18) t.Stop();
            };
            t.Start();
        }

        private async Task LoadExtra() {
            _extra = await Api.Instance.FilmExtra(_id);
            // When FilmExtra gives no air_day, PostExtra is fetched and only the keys still
            // missing are added.
            if (J.S(_extra["air_day"]).Length == 0) {
                foreach (var kv in await Api.Instance.PostExtra(_id))
                    if (!_extra.ContainsKey(kv.Key)) _extra[kv.Key] = kv.Value?.DeepClone();
            }
            DrawVotes();
            DrawExtraTags();
        }

        private void DrawExtraTags() {
            _extraTags.Children.Clear();
            string day = J.S(_extra["air_day"]), net = J.S(_extra["network"]);
            if (_f.IsSeries && day.Length > 0) AddExtraTag(U.Tag("روز پخش: " + day, C.AccentSoft, C.AccentText, icon: "cal"));
            if (net.Length > 0) AddExtraTag(U.Tag("شبکه: " + net, icon: "tv"));
            // Either top-250 flag shows the rank tag, with the rank read from top250_rank.
            if (J.B(_extra["top250_series"]) || J.B(_extra["top250_movie"]))
                AddExtraTag(U.Tag("رتبه " + Fa.Digits(J.I(_extra["top250_rank"])) + " در ۲۵۰ برتر", null, C.Gold, icon: "trophy"));
        }

        private void DrawVotes() {
            // Builds one vote pill. When it is the user's vote, it is tinted with the given colour
            // at 18% opacity; color must be a SolidColorBrush because of the cast.
            Control VoteBtn(string icon, int n, bool like, bool on, IBrush color) {
                var b = new Border {
                    Padding = new Thickness(12, 7), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                    Background = on ? new SolidColorBrush(((SolidColorBrush)color).Color, 0.18) : C.Soft2,
                    BorderBrush = on ? color : C.Line2,
                    Child = U.Row(7, U.Icon(icon, 15, on ? color : C.Text2, 2), U.T(Fa.Digits(n), 14, FontWeight.Black, on ? color : C.Text))
                };
                ToolTip.SetTip(b, like ? "پسندیدم" : "نپسندیدم");
                // Clicking either pill calls Vote with that direction; the tooltip only labels it.
                return U.Click(b, () => _ = Vote(like));
            }

            _votes.Children.Clear();
            int likes = J.I(_extra["likes"]), dis = J.I(_extra["dislikes"]);
            // my_vote is matched against several spellings: like, 1 or up counts as a like, and
            // dislike, -1 or down as a dislike.
            string mine = J.S(_extra["my_vote"]);
            _votes.Children.Add(VoteBtn("thumb", likes, true, mine == "like" || mine == "1" || mine == "up", new SolidColorBrush(Color.Parse("#4ADE80"))));
            _votes.Children.Add(VoteBtn("thumbd", dis, false, mine == "dislike" || mine == "-1" || mine == "down", new SolidColorBrush(Color.Parse("#F87171"))));
            // The share is shown only when there is at least one vote, which also avoids dividing
            // by zero. For example, 3 likes and 1 dislike round to 75.
            if (likes + dis > 0) _votes.Children.Add(U.T(Fa.Digits(Math.Round(100.0 * likes / (likes + dis)).ToString()) + "٪ پسند", 12.5, color: C.Muted2));
        }

        // تشخیص 10 بیت از روی نام فایل/کیفیت
        private static bool TenBit(string q) {
            // Matching is case-insensitive, so 10BIT, 10 Bit, 10-bit and Hi10 all count.
            string x = q.ToLowerInvariant();
            return x.Contains("10bit") || x.Contains("10 bit") || x.Contains("10-bit") || x.Contains("hi10");
        }

        /// <summary>
        /// Builds the 86 px resolution badge. The recommended badge uses the accent gradient, and a
        /// 10-bit badge adds an amber x265 label.
        /// </summary>
        private static Border ResBox(string res, bool rec, bool tenBit) {
            var inner = U.Col(1, U.T(res, 16, FontWeight.Black, null, false, 0, true));
            if (rec) inner.Children.Add(U.T("پیشنهادی", 10, FontWeight.Bold));
            if (tenBit)
                inner.Children.Add(new Border {
                    Padding = new Thickness(6, 0), CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.Parse("#33F5A524")),
                    Child = U.T("۱۰ بیت · x265", 9.5, FontWeight.Bold, new SolidColorBrush(Color.Parse("#FFC56B")))
                });
            // Each line of the badge is centered on its own, since the column only centers the
            // stack as a whole.
            foreach (Control ch in inner.Children) ch.HorizontalAlignment = HorizontalAlignment.Center;
            inner.HorizontalAlignment = HorizontalAlignment.Center; inner.VerticalAlignment = VerticalAlignment.Center;
            var box = new Border { Width = 86, MinHeight = 54, Padding = new Thickness(0, 4), CornerRadius = new CornerRadius(12),
                Background = rec ? C.AccentGrad : C.Soft2, Child = inner };
            // The amber border is used only on non-recommended 10-bit badges, because the
            // recommended one already stands out with its gradient.
            if (tenBit && !rec) { box.BorderBrush = new SolidColorBrush(Color.Parse("#66F5A524")); box.BorderThickness = new Thickness(1); }
            return box;
        }

        private Control Hero(FilmDetail f) {
            // The English part becomes the large title and the player title; the other part, when
            // present, is the subtitle line.
            var (en, fa) = Fa.SplitTitle(f.Name);
            var poster = new Panel { Width = 210, Height = 312 };
            // The next line casts the first child to Border to add a shadow, so U.Img must return
            // a Border.
            poster.Children.Add(U.Img(f.Poster, 210, 312, 20, 420));
            ((Border)poster.Children[0]).BoxShadow = BoxShadows.Parse("0 24 60 0 #99000000");
            // A trailer overlay covering the bottom 70 px of the poster is added only when a
            // trailer URL exists.
            if (f.Trailer.Length > 0) {
                var play = U.Click(new Border {
                    Height = 70, VerticalAlignment = VerticalAlignment.Bottom, CornerRadius = new CornerRadius(0, 0, 20, 20),
                    Background = C.Grad(0, 0, 0, 1, ("#00000000", 0), ("#BF000000", 1)),
                    Child = U.Row(6, U.Icon("trailer", 15, null, 2), U.T("پخش تریلر", 12.5, FontWeight.Bold))
                }, () => MainWindow.Instance.OpenPlayer(new PlayRequest {
                    PostId = f.Id, Title = en, Subtitle = "تریلر", Url = f.Trailer, Backdrop = f.Cover
                }));
                ((StackPanel)play.Child).HorizontalAlignment = HorizontalAlignment.Center;
                ((StackPanel)play.Child).VerticalAlignment = VerticalAlignment.Bottom;
                ((StackPanel)play.Child).Margin = new Thickness(0, 0, 0, 12);
                poster.Children.Add(play);
            }

            var tags = new WrapPanel();
            void AddTag(Control c) { c.Margin = new Thickness(0, 0, 8, 8); tags.Children.Add(c); }

            if (f.Released.Length > 0) AddTag(U.Tag(Fa.Digits(f.Released)));
            if (f.Runtime.Length > 0) AddTag(U.Tag(Fa.Digits(f.Runtime)));
            if (f.Rate.Length > 0) AddTag(U.Tag(f.Rate));
            // A status containing the word پایان is shown muted; any other status is shown in
            // green.
            if (f.AirStatus.Length > 0) AddTag(U.Tag("● " + f.AirStatus, null, f.AirStatus.Contains("پایان") ? C.Muted2 : new SolidColorBrush(Color.Parse("#7EE2B0"))));
            // At most four genres are shown as tags.
            foreach (var g in f.Genres.Take(4)) AddTag(U.Tag(g));
            if (f.UpdateInfo.Length > 0) AddTag(U.Tag(Fa.Digits(f.UpdateInfo), C.AccentSoft, C.AccentText, icon: "bell"));

            var meta = U.Row(12);
            // The IMDb box is skipped when the rating is empty or "0".
            if (f.Imdb.Length > 0 && f.Imdb != "0")
                meta.Children.Add(U.Glass(U.Row(10, U.Imdb(""), U.T(f.Imdb, 22, FontWeight.Black, null, false, 0, true), U.T("/10" + (f.ImdbVotes.Length > 0 ? " · " + Fa.Digits(f.ImdbVotes) + " رأی" : ""), 12, color: C.Muted2)), new Thickness(16, 10), 16));
            // _votes and _extraTags are reused across hero rebuilds. An Avalonia control can have
            // only one parent, so they are detached from the old hero before being added to the
            // new one.
            if (_votes.Parent is Border bp) bp.Child = null;
            else if (_votes.Parent is Panel pp) pp.Children.Remove(_votes);
            if (_extraTags.Parent is Panel epar) epar.Children.Remove(_extraTags);
            meta.Children.Add(U.Glass(_votes, new Thickness(10, 8), 16));
            // Until DrawVotes fills the panel, it shows the detail's UserVote text or an ellipsis.
            if (_votes.Children.Count == 0)
                _votes.Children.Add(U.T(f.UserVote.Length > 0 ? Fa.Digits(f.UserVote) + " پسند" : "…", 13, color: C.Muted2));

            string playLabel = f.IsSeries ? "پخش آنلاین" : "تماشای آنلاین";
            // A series with a saved episode gets a label naming the season and episode to
            // continue.
            if (f.IsSeries && f.ResumeEpisode > 0) playLabel = "ادامه: فصل " + Fa.Digits(f.ResumeSeason) + " · قسمت " + Fa.Digits(f.ResumeEpisode);
            // A movie resume point of 30 seconds or less is ignored, and the plain watch label is
            // kept.
            if (!f.IsSeries && ResumeAt > 30) playLabel = "ادامه از " + Fa.Time(TimeSpan.FromSeconds(ResumeAt));

            // Values toggled on this page take precedence over the values fetched with the detail.
            bool listed = _listed ?? f.Watchlisted, notified = _notified ?? f.Notified;
            var actions = Wrap(
                U.Btn(playLabel, "play", () => {
                    // A series with no saved episode opens the episode picker. Anything else plays
                    // the resume season and episode, starting at ResumeAt seconds.
                    if (f.IsSeries && f.ResumeEpisode <= 0) _ = PickEpisode();
                    else _ = Play(PlayRequest.Build(f, f.ResumeSeason, f.ResumeEpisode, 0, ResumeAt));
                }, accent: true),
                f.IsSeries ? U.Btn("انتخاب قسمت", "list", () => _ = PickEpisode()) : null,
                U.IconBtn(listed ? "bookmarkf" : "bookmark", () => _ = ToggleList(), listed ? "در لیست تماشا" : "افزودن به لیست تماشا"),
                U.Btn("افزودن به لیست‌ها", "plus", () => _ = ListsPage.AddToList(f.Id)),
                f.IsSeries ? U.IconBtn("bell", () => _ = Notify(), notified ? "اعلان قسمت جدید فعال است" : "اطلاع از قسمت جدید", bg: notified ? C.AccentSoft : null) : null,
                U.IconBtn("link", () => {
                    // The clipboard may be unavailable, hence the null checks; the page link is
                    // built from the site URL and the post id.
                    TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync($"{AppConfig.SiteUrl}/?p={f.Id}");
                    Nav.Toast("لینک صفحه کپی شد.");
                }, "کپی لینک صفحه"),
                U.IconBtn("globe", () => Nav.OpenUrl($"{AppConfig.SiteUrl}/?p={f.Id}"), "باز کردن در سایت")
            );
            var content = U.Col(12,
                U.T(en, 46, FontWeight.Black, null, false, 2, true),
                fa.Length > 0 ? U.T(fa, 17, FontWeight.Bold, C.Text2) : null,
                tags,
                _extraTags,
                meta,
                f.Story.Length > 0 ? U.T(f.Story, 14, FontWeight.Normal, C.Text2, true, 4) : null,
                actions
            );
            content.VerticalAlignment = VerticalAlignment.Bottom;
            // The poster sits in the auto-sized first column, and the text takes the remaining
            // width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            grid.Margin = new Thickness(0, 30, 0, 0);
            grid.Children.Add(poster);
            Grid.SetColumn(content, 1);
            content.Margin = new Thickness(30, 0, 0, 0);
            grid.Children.Add(content);
            return grid;
        }

        /// <summary>
        /// Null entries are skipped, so callers can pass conditional buttons inline; each kept
        /// control gets the same right and bottom spacing.
        /// </summary>
        private static WrapPanel Wrap(params Control[] kids) {
            var w = new WrapPanel();
            foreach (var c in kids)
                if (c != null) { c.Margin = new Thickness(0, 0, 10, 10); w.Children.Add(c); }
            return w;
        }

        private void Rerender() {
            // Replaces only the hero in place, so the tab bar, download box and other sections
            // keep their state and scroll position.
            if (Body.Children.Count > 0) Body.Children[0] = Hero(_f);
        }

        private async Task Play(PlayRequest r) {
            // A null request means no online link was found for this item, and a toast is shown
            // instead of opening the player.
            if (r == null) { Nav.Toast("لینک پخش آنلاین برای این مورد ثبت نشده."); return; }
            if (!await Nav.NeedLogin()) return;
            MainWindow.Instance.OpenPlayer(r);
        }

        private async Task Vote(bool like) {
            if (!await Nav.NeedLogin()) return;
            try {
                var msg = await Api.Instance.Vote(_id, like);
                Nav.Toast(msg.Length > 0 ? msg : "رأی شما ثبت شد.");
            }
            catch (Exception ex) { Nav.Toast(ex.Message); }
            // Votes are fetched again whether or not the vote call failed, so the pills always
            // show the server's counts.
            _extra = await Api.Instance.FilmExtra(_id);
            DrawVotes();
        }

        private async Task ToggleList() {
            if (!await Nav.NeedLogin()) return;
            try {
                var msg = await Api.Instance.ToggleWatchlist(_id);
                // Flips the current effective value, so repeated toggles keep alternating even
                // before the detail is fetched again.
                _listed = !(_listed ?? _f.Watchlisted);
                if (msg.Length > 0) Nav.Toast(msg);
                Rerender();
            }
            catch (Exception ex) { Nav.Toast(ex.Message); }
        }

        private async Task Notify() {
            if (!await Nav.NeedLogin()) return;
            try {
                var r = await Api.Instance.ToggleNotify(_id);
                // The new notify state is taken from the response's is_added field rather than
                // flipped locally.
                _notified = J.B(r["is_added"]);
                Nav.Toast(J.S(r["msg"]).Length > 0 ? J.S(r["msg"]) : "انجام شد.");
                Rerender();
            } catch (Exception ex) { Nav.Toast(ex.Message); }
        }

        private async Task PickEpisode() {
            if (_f.Seasons.Count == 0) { Nav.Toast("قسمتی برای پخش ثبت نشده."); return; }
            // The picker works on its own copy of the season index, so switching seasons in the
            // dialog leaves the page's download box unchanged.
            int si = Math.Clamp(_season, 0, _f.Seasons.Count - 1);
            var host = new StackPanel { Spacing = 14 };

            void Rebuild() {
                host.Children.Clear();
                host.Children.Add(U.Bar(U.T("پخش آنلاین", 19, FontWeight.Black), U.IconBtn("x", () => MainWindow.Instance.CloseDialog(), "بستن", 36, 15), 12));
                // Choosing a season updates si and rebuilds the whole dialog content with that
                // season's episodes.
                host.Children.Add(U.Seg(_f.Seasons.Select(s => "فصل " + Fa.Digits(s.Number)).ToArray(), si, k => { si = k; Rebuild(); }, h: 38));
                var grid = new WrapPanel();
                var sn = _f.Seasons[si];
                foreach (var e in sn.Episodes) {
                    // The saved resume episode is highlighted, but every episode still starts from
                    // 0.
                    bool isResume = sn.Number == _f.ResumeSeason && e.Number == _f.ResumeEpisode;
                    var b = U.Btn("قسمت " + Fa.Digits(e.Number), "play", () => {
                        MainWindow.Instance.CloseDialog();
                        _ = Play(PlayRequest.Build(_f, sn.Number, e.Number, 0, 0));
                    }, isResume, true);
                    b.Width = 140; b.Margin = new Thickness(0, 0, 8, 8);
                    grid.Children.Add(b);
                }
                host.Children.Add(new ScrollViewer { MaxHeight = 420, Content = grid });
            }
            // The content is built once before the dialog opens; later rebuilds only replace
            // host's children.
            Rebuild();
            await MainWindow.Instance.ShowDialog(host, 680);
        }

        // ---------------- جعبه دانلود و تماشا ----------------
        private void RenderBox() {
            if (_box == null || _f == null) return;
            // Recording the time here lets OnDl skip download events that arrive right after any
            // redraw, including redraws started by user clicks.
            _lastRender = DateTime.Now;
            _box.Children.Clear();
            if (_f.IsSeries) SeriesBox(_f); else MovieBox(_f);
        }

        private async Task Download(DlLink ln, string sub) {
            if (!await Nav.NeedLogin()) return;
            if (!ln.HasLink) { Nav.Toast("برای دانلود و پخش، اشتراک فعال لازم است."); return; }
            // IDM is used only when the use_idm setting is on and IDM is available; the link then
            // skips the in-app queue.
            if (Store.Instance.GetBool("use_idm") && Idm.Available) { Idm.Send(new[] { ln.Url }); Nav.Toast("به IDM فرستاده شد."); return; }
            var (title, _) = Fa.SplitTitle(_f.Name);
            Downloads.Instance.Enqueue(ln.Url, title, sub, _f.Id, _f.Poster, _f.Cover);
            Nav.Toast("به صف دانلود اضافه شد.");
            // Redraws so the button at once shows the queued state.
            RenderBox();
        }

        private async Task Copy(string text, string msg) {
            if (!await Nav.NeedLogin()) return;
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip != null) await clip.SetTextAsync(text);
            Nav.Toast(msg);
        }

        private Control DlButton(DlLink ln, string label, Action onTap, double width, bool accent = false) {
            // The link's entry in the download manager, if any, selects one of three button
            // states: finished, in progress or not started.
            var item = Downloads.Instance.ByUrl(ln.Url);
            Border b;
            // A finished download plays the local file instead of downloading again.
            if (item?.Status == DlStatus.Done)
                b = U.Btn(label, "ok", () => MainWindow.Instance.OpenPlayer(new PlayRequest {
                    PostId = _f.Id, Title = item.Title, Subtitle = item.Subtitle, Url = item.File, IsLocal = true, Backdrop = _f.Cover
                }), false, true, C.OkText, C.OkSoft, new SolidColorBrush(Color.Parse("#5934D399")));
            else if (item != null && item.Status is DlStatus.Running or DlStatus.Queued or DlStatus.Paused) {
                // The label shows paused, queued or the running percentage; for example, Progress
                // 0.42 shows 42%.
                string state = item.Status == DlStatus.Paused ? "متوقف" : item.Status == DlStatus.Queued ? "در صف" : Fa.Digits((int)(item.Progress * 100)) + "٪";
                // Tapping pauses a running download and resumes a queued or paused one. The
                // background gradient draws the progress: at 0.4 its stops sit at 0, 0.4 and
                // 0.401, giving a sharp fill edge at 40%. The Max and Min keep the stops between
                // 0.01 and 1.
                b = U.Btn(label + " · " + state, item.Status == DlStatus.Running ? "pause" : "play", () => {
                    if (item.Status == DlStatus.Running) Downloads.Instance.Pause(item); else Downloads.Instance.Resume(item);
                    RenderBox();
                }, false, true, null, C.Grad(1, 0, 0, 0, ("#1F5B6CFF", 0), ("#525B6CFF", Math.Max(0.01, item.Progress)), ("#0BFFFFFF", Math.Min(1, item.Progress + 0.001))),
                   new SolidColorBrush(Color.Parse("#805B6CFF")));
            }
            else b = U.Btn(label, ln.HasLink ? "down" : "lock", onTap, accent: accent);
            b.Width = width; b.Height = 46;
            return b;
        }

        private void MovieBox(FilmDetail f) {
            var header = U.Row(12, U.T("دانلود و تماشا", 20, FontWeight.Black),
                U.T("دانلود داخل برنامه با " + Fa.Digits(Downloads.Instance.Connections) + " اتصال هم‌زمان", 12.5, color: C.Muted));
            // With no versions, only the header and an empty notice are shown.
            if (f.Versions.Count == 0) { _box.Children.Add(header); _box.Children.Add(U.Empty("down", "لینک دانلود هنوز ثبت نشده.")); return; }
            // Clamped because the stored index may come from a version list with more entries.
            _version = Math.Clamp(_version, 0, f.Versions.Count - 1);
            // The version switcher appears only when there is more than one version; choosing one
            // stores the index and redraws the box.
            _box.Children.Add(U.Bar(header, f.Versions.Count > 1 ? U.Seg(f.Versions.Select(e => e.Label).ToArray(), _version, k => { _version = k; RenderBox(); }, h: 38) : null, 12));

            var v = f.Versions[_version];
            bool first = true;
            foreach (var ln in v.Links) {
                var (main, other) = Fa.SplitQuality(ln.Quality);
                // Takes the first resolution token found in the main quality text; an empty match
                // leads to the HD label below.
                var res = Regex.Match(main, "(2160|1080|720|480|4K)", RegexOptions.IgnoreCase).Value;
                // Only the first link is marked as recommended, and only when the version has more
                // than one link.
                bool rec = first && v.Links.Count > 1; first = false;
                // Joins only the non-empty parts. For example, encoder X on a sub version gives
                // "Encoder: X · SoftSub".
                string sub = string.Join(" · ", new[] {
                    ln.Encoder.Length > 0 ? "Encoder: " + ln.Encoder : "",
                    (v.SubFa.Length > 0 || v.Type == "sub") ? "SoftSub" : "",
                    v.Type == "dub" ? "دوبله فارسی" : ""
                }.Where(x => x.Length > 0));
                // The file name at the end of the URL is checked together with both quality parts,
                // so a 10-bit tag in any of them counts.
                bool tenBit = TenBit(ln.Quality + " " + other + " " + ln.Url.Split('/').Last());
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                // 2160 and 4K are shown as 4K; a quality with no known resolution is labelled HD.
                grid.Children.Add(ResBox(res.Length > 0 ? (res == "2160" || res.Equals("4K", StringComparison.OrdinalIgnoreCase) ? "4K" : res + "p") : "HD", rec, tenBit));
                var col = U.Col(3, U.T(main + "   " + other, 14.5, FontWeight.Bold, null, false, 1, true),
                    U.T(sub, 12, FontWeight.Normal, C.Muted, false, 0, true));
                Grid.SetColumn(col, 1); col.Margin = new Thickness(16, 0); col.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(col);
                // Online play offers the version's online and download links as merged qualities,
                // with its subtitles, and starts at ResumeAt.
                var act = U.Row(8,
                    U.T(ln.Size, 15, FontWeight.Black, null, false, 0, true),
                    U.IconBtn("play", () => _ = Play(new PlayRequest {
                        PostId = f.Id, Title = Fa.SplitTitle(f.Name).En, Subtitle = main, Url = ln.Url,
                        Qualities = PlayRequest.Merge(v.Online, v.Links), SubFa = v.SubFa, SubEn = v.SubEn,
                        MovieRow = v.Row, StartAt = ResumeAt, Backdrop = f.Cover
                    }), "پخش آنلاین", 38, 14),
                    U.IconBtn("copy", () => _ = Copy(ln.Url, "لینک کپی شد."), "کپی لینک", 38, 15),
                    DlButton(ln, "دانلود", () => _ = Download(ln, main), 170, accent: true));
                Grid.SetColumn(act, 2);
                grid.Children.Add(act);
                _box.Children.Add(new Border {
                    Padding = new Thickness(14), CornerRadius = new CornerRadius(16), Child = grid,
                    Background = rec ? C.Grad(1, 0, 0, 0, ("#0F5B6CFF", 0), ("#295B6CFF", 1)) : C.Soft,
                    BorderBrush = rec ? new SolidColorBrush(Color.Parse("#735B6CFF")) : C.Line,
                    BorderThickness = new Thickness(1)
                });
            }
            // Separate subtitle buttons are shown only for the languages whose URL is non-empty.
            if (v.SubFa.Length > 0 || v.SubEn.Length > 0)
                _box.Children.Add(U.Row(10, U.T("زیرنویس جداگانه:", 12.5, color: C.Muted),
                    v.SubFa.Length > 0 ? U.Btn("فارسی", "cc", () => Nav.OpenUrl(v.SubFa)) : null,
                    v.SubEn.Length > 0 ? U.Btn("انگلیسی", "cc", () => Nav.OpenUrl(v.SubEn)) : null));
        }

        private void SeriesBox(FilmDetail f) {
            if (f.Seasons.Count == 0) { _box.Children.Add(U.Empty("down", "لینکی برای این فصل ثبت نشده.")); return; }
            // Clamped because the stored index may be beyond the season list.
            _season = Math.Clamp(_season, 0, f.Seasons.Count - 1);
            var seg = U.Seg(f.Seasons.Select(s => "فصل " + Fa.Digits(s.Number)).ToArray(), _season, k => { _season = k; RenderBox(); }, h: 38);
            _box.Children.Add(U.Bar(U.Row(12, U.T("دانلود و تماشا", 20, FontWeight.Black), U.T("دانلود داخل برنامه با " + Fa.Digits(Downloads.Instance.Connections) + " اتصال هم‌زمان", 12.5, color: C.Muted)), seg, 12));

            var sn = f.Seasons[_season];
            // Groups the season's links by version and main quality, keeping the order in which
            // each group first appears.
            var groups = new List<(string key, string ver, string q, string other, string size, bool subFa, List<(Episode e, DlLink ln)> eps)>();
            foreach (var e in sn.Episodes)
                foreach (var ln in e.Links) {
                    var (q, other) = Fa.SplitQuality(ln.Quality);
                    // Links whose quality has no main part are left out of every group.
                    if (q.Length == 0) continue;
                    // For example, season 2, version A and quality 1080p give the key "2|A|1080p",
                    // so all of that season's 1080p links for version A fall into one group.
                    string key = $"{sn.Number}|{e.Version}|{q}";
                    int i = groups.FindIndex(x => x.key == key);
                    // Size, the other quality text and the SoftSub flag come from the first link
                    // that creates the group; a leading ~ is removed from the size.
                    if (i < 0) { groups.Add((key, e.Version, q, other, ln.Size.TrimStart('~'), e.SubFa.Length > 0, new List<(Episode, DlLink)>())); i = groups.Count - 1; }
                    groups[i].eps.Add((e, ln));
                }
            if (groups.Count == 0) { _box.Children.Add(U.Empty("down", "لینکی برای این فصل ثبت نشده.")); return; }
            // When none of this season's groups is expanded, the first one is opened, so at least
            // one always shows its episodes.
            if (!groups.Any(g => _open.Contains(g.key))) _open.Add(groups[0].key);
            // The version name is added to group subtitles only when the season has more than one
            // version.
            bool multi = groups.Select(g => g.ver).Distinct().Count() > 1;

            foreach (var g in groups) {
                bool open = _open.Contains(g.key);
                var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                head.Children.Add(U.Col(3, U.T(g.q + "   " + g.other, 15, FontWeight.Black, null, false, 0, true),
                    U.T($"{Fa.Digits(g.eps.Count)} قسمت{(g.size.Length > 0 ? " · هر قسمت " + g.size : "")}{(g.subFa ? " · SoftSub" : "")}{(multi && g.ver.Length > 0 ? " · " + g.ver : "")}", 12, color: C.Muted)));
                // A group counts as dubbed when its version name contains دوبله; otherwise it is
                // tagged as subtitled.
                bool dub = g.ver.Contains("دوبله"); string lbl = dub ? "دوبله" : "زیرنویس";
                var tag = U.Tag(lbl, dub ? new SolidColorBrush(Color.Parse("#40B5651D")) : C.AccentSoft, dub ? new SolidColorBrush(Color.Parse("#FFC48A")) : C.AccentText, icon: dub ? "mic" : "cc");
                tag.Margin = new Thickness(12, 0); tag.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(tag, 1); head.Children.Add(tag);
                var caret = U.Icon(open ? "chevu" : "chevd", 16, C.Muted2); Grid.SetColumn(caret, 2); head.Children.Add(caret);
                string key = g.key;
                var click = U.Click(new Border { Padding = new Thickness(18, 16), Background = Brushes.Transparent,
                    Child = head },
                    () => { if (!_open.Remove(key)) _open.Add(key); RenderBox(); });
                var panel = U.Col(0, click);
                if (open) {
                    var wrap = new WrapPanel { Margin = new Thickness(18, 0, 18, 12) };
                    foreach (var (e, ln) in g.eps) {
                        // This subtitle labels the queued download with season, episode and
                        // quality.
                        string sub = $"فصل {Fa.Digits(sn.Number)} · قسمت {Fa.Digits(e.Number)} · {g.q}";
                        var act = U.Row(6, DlButton(ln, "قسمت " + Fa.Digits(e.Number), () => _ = Download(ln, sub), 150),
                            U.IconBtn("play", () => _ = Play(PlayRequest.Build(f, sn.Number, e.Number, 0, 0)), "پخش آنلاین", 46, 13));
                        act.Margin = new Thickness(0, 0, 10, 10);
                        wrap.Children.Add(act);
                    }
                    panel.Children.Add(wrap);
                    // Bulk actions use only episodes that have a link; the bulk row is hidden when
                    // there are none.
                    var avail = g.eps.Where(x => x.ln.HasLink).ToList();
                    var all = U.Row(10,
                        U.Btn("کپی همه لینک‌ها", "copy", () => _ = Copy(string.Join("\n", avail.Select(x => x.ln.Url)), Fa.Digits(avail.Count) + " لینک کپی شد.")),
                        Idm.Available ? U.Btn("ارسال به IDM", "link", async () => { if (await Nav.NeedLogin()) { Idm.Send(avail.Select(x=>x.ln.Url)); Nav.Toast("به IDM فرستاده شد."); } }) : null,
                        U.Btn("دانلود همه‌ی فصل (" + Fa.Digits(avail.Count) + " قسمت)", "down", async () => {
                            if (!await Nav.NeedLogin()) return;
                            // Every available episode is queued with the English title and its own
                            // season, episode and quality subtitle.
                            foreach (var (e, ln) in avail)
                                Downloads.Instance.Enqueue(ln.Url, Fa.SplitTitle(f.Name).En,
                                    $"فصل {Fa.Digits(sn.Number)} · قسمت {Fa.Digits(e.Number)} · {g.q}", f.Id, f.Poster, f.Cover);
                            Nav.Toast(Fa.Digits(avail.Count) + " قسمت به صف دانلود اضافه شد.");
                            RenderBox();
                        }, accent: true));
                    all.HorizontalAlignment = HorizontalAlignment.Right; all.Margin = new Thickness(18, 0, 18, 18);
                    if (avail.Count > 0) panel.Children.Add(all);
                }
                _box.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = C.Soft, BorderBrush = C.Line, BorderThickness = new Thickness(1), Child = panel });
            }
        }

        // ---------------- تب درباره + بازیگران ----------------
        private static Control About(FilmDetail f) {
            var outer = U.Col(20);
            // The story appears here in full, without the line limit used in the hero.
            if (f.Story.Length > 0) outer.Children.Add(U.Glass(U.T(f.Story, 14, FontWeight.Normal, C.Text2, true), null, 20));

            var info = new List<(string k, string v)>();
            if (f.Director.Length > 0) info.Add(("کارگردان", f.Director));
            if (f.Writer.Length > 0) info.Add(("نویسنده", f.Writer));
            if (f.Language.Length > 0) info.Add(("زبان", f.Language));
            // Countries are joined with the Persian comma.
            if (f.Countries.Count > 0) info.Add(("کشور", string.Join("، ", f.Countries.Select(c => c.Name))));
            var rows = new WrapPanel();
            foreach (var (k, v) in info) {
                var cell = U.Glass(U.Col(3, U.T(k, 12, color: C.Muted), U.T(v, 14, FontWeight.Bold, null, true)), new Thickness(16, 12), 16);
                // Width bounds keep info cells readable and let the WrapPanel fit several per row.
                cell.MinWidth = 220; cell.MaxWidth = 460; cell.Margin = new Thickness(0, 0, 12, 12);
                rows.Children.Add(cell);
            }
            outer.Children.Add(rows);

            if (f.Actors.Count > 0) {
                outer.Children.Add(U.H2("بازیگران"));
                var grid = new WrapPanel();
                // Only the first 30 actors are shown.
                foreach (var a in f.Actors.Take(30)) {
                    var img = U.Img(a.Image, 96, 96, 48, 192);
                    img.HorizontalAlignment = HorizontalAlignment.Center;
                    var cellInner = U.Col(8, img, U.T(a.Name, 12.5, FontWeight.Bold, null, false, 2, true));
                    ((TextBlock)cellInner.Children[1]).TextAlignment = Avalonia.Media.TextAlignment.Center;
                    cellInner.Width = 112; cellInner.Margin = new Thickness(0, 0, 14, 16);
                    // Clicking an actor opens an archive page filtered by that actor's id.
                    var cell = U.Click(cellInner, () => MainWindow.Instance.Go(new ArchivePage(a.Name, new Filters { Actor = a.Id.ToString() }), false, -2));
                    grid.Children.Add(cell);
                }
                outer.Children.Add(grid);
            }
            return outer;
        }

        /// <summary>
        /// Uses the same spacing as the hero tags, so extra tags line up with them.
        /// </summary>
        private void AddExtraTag(Control c) { c.Margin = new Thickness(0, 0, 8, 8); _extraTags.Children.Add(c); }
    }
}
