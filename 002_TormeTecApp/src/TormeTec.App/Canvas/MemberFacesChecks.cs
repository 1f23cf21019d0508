/*
 * Runs the member-face checks against a real ProjectStrip. The store's picked project and view are
 * swapped out first and restored afterwards. Faces makes or reuses four projects, gives the strip
 * made-up member lists through MembersForTest, and lays the strip out 272 wide when open and 92
 * wide when closed. Checks run only in the light theme; each theme saves two pictures. Member
 * lists changed during a check are put back before the next picture or check.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TormeTec.App.History;
using static TormeTec.Core.MemberFaces;
using static TormeTec.Core.Shelves;

namespace TormeTec.App.Canvas;

// Checks the member faces on a project in the strip: the online first in a green ring, four at most and a +N
// chip for the rest, beside a short name and under a long one, their tips, a click on them opening the project's
// people, and the green dot when the strip is closed; pictures saved at 2× (dark and light, open and closed)
// for the record. The strip is laid out and clicked through the app; nothing moves on screen.
internal static class MemberFacesChecks
{
    /// <summary>
    /// check takes a label and a predicate to evaluate; folder is where the PNGs go. The finally
    /// block restores the store even if a check or layout throws.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var made = new List<string>();
        var saved = ShelfStore.Current;
        var savedShowing = ShelfStore.Showing;
        ShelfStore.Showing = ShelfStore.View.Shots;
        // With nothing picked, the click check can tell a face click (Current stays null) from a
        // row click (Current becomes the team project).
        ShelfStore.Current = null;
        try
        {
            Faces(check, folder, made);
        }
        finally
        {
            // Only projects this run added are removed; any project found by name is left in the
            // store.
            foreach (var id in made) ShelfStore.RemoveProject(id);
            ShelfStore.Current = saved;
            ShelfStore.Showing = savedShowing;
        }
    }

    /// <summary>
    /// Id and address come from the lowercased name. A null seen means never seen, which the tip
    /// checks expect to read "Offline".
    /// </summary>
    private static Person P(string name, bool online = false, DateTimeOffset? seen = null) =>
        new(name.ToLowerInvariant(), name, name.ToLowerInvariant() + "@example.com", "", online, seen);
    private static void Faces(Action<string, Func<bool>> check, string folder, List<string> made)
    {
        // Reuses a project with that exact name if one exists; only new ones are recorded in made
        // for removal.
        string Named(string name)
        {
            var p = ShelfStore.Projects.FirstOrDefault(p => p.Name == name);
            if (p != null) return p.Id;
            var added = ShelfStore.AddProject(name);
            made.Add(added.Id);
            return added.Id;
        }
        var solo = Named("zfaces Solo");
        var team = Named("Crew");
        var pair = Named("zfaces Pair");
        var longName = Named("Sisyphus Renamed");

        // Six others: two online (out of order, to prove they are sorted first), four not, two of them never seen.
        // On the team project, with a backlog of 12.
        var now = DateTimeOffset.UtcNow;
        var others = new List<Person>
        {
            P("Ann", seen: now.AddMinutes(-20)), P("Ben"), P("Cy", seen: now.AddMinutes(-1)),
            P("Dee", online: true), P("Eve"), P("Fay", online: true),
        };
        // A stable online-first order gives Dee, Fay, Ann, Ben, Cy, Eve. The strip should show the
        // first four and fold Cy and Eve into "+2".
        var current = others.Where(m => m.Online).Concat(others.Where(m => !m.Online)).ToList();
        var members = new Dictionary<string, List<Person>>
        {
            [solo] = [],
            [team] = current,
            [pair] = [P("Gil", seen: now.AddMinutes(-20))],     // one other: one face, no chip
            [longName] = current,                               // a long name, so the faces go under it
        };
        // Solo and the long-named project have no backlog entry.
        var backlogs = new Dictionary<string, int> { [team] = 12, [pair] = 3 };

        foreach (var dark in new[] { false, true })
        {
            var mode = dark ? "dark" : "light";
            // Any project id without an entry gets an empty member list.
            var strip = new ProjectStrip { MembersForTest = id => members.GetValueOrDefault(id) ?? [] };
            strip.Apply(dark ? Theme.DarkTheme : Theme.Light);
            // Expanded is set before Refresh so the tiles are built in their open form.
            strip.SetExpandedForTest(true);
            strip.Refresh(backlogs, 0, 0);
            Lay(strip, 272);

            // The dark pass only saves pictures; all checks run in the light pass.
            if (!dark)
            {
                // Beside the name, to the right of the longest one.
                check("member faces: a project of one shows no faces", () => strip.FacesForTest(solo).Count == 0 && strip.FacesBelowForTest(solo) == null);
                var f = strip.FacesForTest(team);
                check($"member faces: six others show four faces and +2 ({string.Join(", ", f.Select(x => x.Item1))})",
                    () => f.Count == 5 && f[4].Item1 == "+2" && f.Take(4).Select(x => x.Item1).SequenceEqual(["Dee", "Fay", "Ann", "Ben"]));     // online first, stable within
                check("member faces: the online come first, in a green ring; the rest in the strip's colour",
                    () => f.Count == 5 && f[0].Online && f[1].Online && !f[2].Online && !f[3].Online && !f[4].Online);
                // Boxes 22 wide set 15 apart overlap by 7, so five of them span 4×15+22 = 82.
                check($"member faces: 22 across, 15 apart ({string.Join(", ", f.Select(x => $"{x.Box.X:0.#}/{x.Box.Width:0.#}"))})",
                    () => f.Count == 5 && f.All(x => Near(x.Box.Width, 22) && Near(x.Box.Height, 22)) && f.Zip(f.Skip(1)).All(p => Near(p.Second.Box.X - p.First.Box.X, 15)));
                var (name, count) = strip.RowBoxesForTest(team);
                // The vertical test compares the first face's centre (top plus half of 22) with
                // the name's centre, within 3.
                check($"member faces: beside a short name, clear of it and of the count (name ends {name.Right:0.#}, faces {f.FirstOrDefault().Box.X:0.#}–{f.LastOrDefault().Box.Right:0.#}, count {count.X:0.#})",
                    () => strip.FacesBelowForTest(team) == false && f.Count == 5 && !name.IsEmpty && !count.IsEmpty
                    && name.Right <= f[0].Box.X + 0.5 && f[4].Box.Right <= count.X + 0.5 && Near(f[0].Box.Y + 11, name.Y + name.Height / 2, 3));

                var lf = strip.FacesForTest(longName);
                var (lname, _) = strip.RowBoxesForTest(longName);
                var lines = strip.RowNamesForTest().FirstOrDefault(r => r.Name == "Sisyphus Renamed").Lines;
                check($"member faces: a long name gets the faces under it, left with it, 4 between, the name on one line ({lines} line, name {lname.X:0.#},{lname.Bottom:0.#}; faces {lf.FirstOrDefault().Box.X:0.#},{lf.FirstOrDefault().Box.Y:0.#})",
                    () => strip.FacesBelowForTest(longName) == true && lines == 1 && lf.Count == 5
                    && Near(lf[0].Box.X, lname.X) && lf[0].Box.Y >= lname.Bottom + 4 - 0.5 && lf[0].Box.Y <= lname.Bottom + 4 + 3);

                check($"member faces: an online face's tip says Online ({f.FirstOrDefault().Tip})", () => f.Count == 5 && f[0].Txt == "Dee" && f[0].Tip == "Online");
                // Ann was seen 20 minutes before now, and the check runs at once, so the tip
                // should read 20 minutes.
                check($"member faces: an offline face's tip says when last seen ({(f.Count > 2 ? f[2].Tip : "")})", () => f.Count == 5 && f[2].Txt == "Ann" && f[2].Tip == "Last seen 20 minutes ago");
                check("member faces: never seen says Offline", () => f.Count == 5 && f[3].Tip == "Offline");
                check($"member faces: the +2 chip's tip names the rest ({f.LastOrDefault().Txt}: {f.LastOrDefault().Tip})", () => f.Count == 5 && f[4].Txt == "2 more" && f[4].Tip == "Cy, Eve");

                var pf = strip.FacesForTest(pair);
                check($"member faces: one other shows one face, no chip ({pf.FirstOrDefault().Tip})", () => pf.Count == 1 && pf[0].Tip == "Last seen 20 minutes ago");

                // A click on a face opens that project's people; a click on the rest still picks it.
                var asked = new List<string>();
                // The handler stays attached for the rest of this pass; each theme builds a new
                // strip.
                strip.ShareAsked += id => asked.Add(id);
                strip.ClickFacesForTest(team);
                check($"member faces: a click on the faces opens the project's people ({string.Join(",", asked)}), not the project", () => asked.SequenceEqual([team]) && ShelfStore.Current == null);
                strip.ClickRowForTest(team);
                // asked still holding one id shows the row click did not raise ShareAsked.
                check("member faces: a click elsewhere on the row still picks the project", () => ShelfStore.Current == team && asked.Count == 1);

                // Someone in that project comes online: their ring turns green without remaking the tiles.
                ShelfStore.Current = null;
                strip.Refresh(backlogs, 0, 0);
                Lay(strip, 272);
                // The tiles are kept so that, after RefreshFaces, reference equality can show they
                // were updated in place and not rebuilt.
                var soloTile = strip.TileOf(solo);
                var pairTile = strip.TileOf(pair);
                members[pair] = [P("Gil", online: true)];
                strip.RefreshFaces();
                Lay(strip, 272);
                var pf2 = strip.FacesForTest(pair);
                check($"member faces: someone coming online turns their ring green without remaking the tiles ({pf2.FirstOrDefault().Tip})",
                    () => pf2.Count == 1 && pf2[0].Online && pf2[0].Tip == "Online" && ReferenceEquals(soloTile, strip.TileOf(solo)) && ReferenceEquals(pairTile, strip.TileOf(pair)));
                // Gil goes back offline so the open picture and the closed checks start with an
                // offline pair.
                members[pair] = [P("Gil", seen: now.AddMinutes(-20))];
                strip.RefreshFaces();
            }

            // Save lays the strip out again at this width before rendering.
            Save(strip, 272, Path.Combine(folder, $"member-faces-{mode}-open.png"));

            // Closed, the project has no faces and a green dot when someone in it is online.
            strip.SetExpandedForTest(false);
            strip.Refresh(backlogs, 0, 0);
            Lay(strip, 92);
            if (!dark)
            {
                check("member faces: closed, no faces on the tiles", () => strip.FacesForTest(team).Count == 0);
                // The team and long-named projects share the list that contains Dee and Fay
                // online. Gil is offline and solo has no members, so those two get no dot.
                check("member faces: closed, a green dot when someone in the project is online, none otherwise",
                    () => strip.OnlineDotForTest(team) && strip.OnlineDotForTest(longName) && !strip.OnlineDotForTest(pair) && !strip.OnlineDotForTest(solo));
                members[pair] = [P("Gil", online: true)];
                strip.RefreshFaces();
                // RefreshFaces alone, with no Refresh or layout, is expected to bring the dot.
                check("member faces: closed, the dot comes when they come online", () => strip.OnlineDotForTest(pair));
                members[pair] = [P("Gil", seen: now.AddMinutes(-20))];
                strip.RefreshFaces();
                check("member faces: closed, and goes when they leave", () => !strip.OnlineDotForTest(pair));
            }

            Save(strip, 92, Path.Combine(folder, $"member-faces-{mode}-closed.png"));
        }
    }

    /// <summary>
    /// The default tolerance of 0.6 absorbs rounding in layout positions.
    /// </summary>
    private static bool Near(double a, double b, double by = 0.6) => Math.Abs(a - b) <= by;

    private static void Lay(FrameworkElement e, double width)
    {
        // The height is fixed at 760 for both layout and pictures, whatever the width.
        e.Measure(new Size(width, 760));
        e.Arrange(new Rect(0, 0, width, 760));
        e.UpdateLayout();
    }

    private static void Save(FrameworkElement e, double width, string path)
    {
        try
        {
            Lay(e, width);
            // 192 dpi is twice the 96 default, so a 272-wide strip renders to 544×1520 pixels.
            var bmp = new RenderTargetBitmap((int)(width * 2), (int)(760 * 2), 192, 192, PixelFormats.Pbgra32);
            bmp.Render(e);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(path);
            enc.Save(fs);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // These failures are logged and not thrown, so an unsaved picture never stops or fails
            // the checks.
            AppLog.Write("member faces: picture not saved (" + ex.Message + ")");
        }
    }
}
