namespace TormeTec.App.Canvas;

using TormeTec.Core;
using static TormeTec.Core.SyncClient;
using System.Windows;
using System.Windows.Controls;
using static System.Math;
using static CanvasWindow;

/// <summary>Checks of the signed-in account card.</summary>
internal static class AccountCardChecks
{
    static Action<string, Func<bool>> check = (_, _) => { };
    static readonly AccountsLayout.Profile Me = new("cardcheck", "i@reed.example", "Dana Reed", "");
    static void Check(string name, Func<bool> test) => check("account card: " + name, test);

    /// <summary>Run with the app's <c>check</c> and its accounts folder.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        AccountCardChecks.check = check;
        try
        {
            OneLine();
            BarRoom();
            Fade();
        }
        catch (Exception error) when (error is InvalidOperationException or NullReferenceException or ArgumentException or System.IO.IOException)
        {
            Check($"the checks ran ({error.GetType().Name}: {error.Message})", () => false);
        }
        finally { SignedInCard.FadeForTest = null; }
    }

    /// <summary>The sentences the card can say, in the order they can come to a signed-in
    /// account.</summary>
    static IEnumerable<(string Which, Standing State)> States(int count)
    {
        yield return ("settled", new(Status.Idle, null, count, 3));
        yield return ("counting", new(Status.Syncing, null, count, 3));
        yield return ("syncing", new(Status.Syncing, (11, count), count, 3));
        yield return ("synced", new(Status.Idle, null, count, 3, Fresh: true));
        yield return ("offline", new(Status.Offline, null, count, 3));
        yield return ("off", new(Status.Off, null, count, 3));
        yield return ("paused", new(Status.Paused, null, count, 3, Note: "Sync paused. Trying again soon."));
        yield return ("cloud full", new(Status.Paused, null, count, 3, Note: "Cloud storage is full: delete some screenshots"));
        yield return ("over the free storage", new(Status.Idle, null, count, 3, CloudNote: "1.2 GB in the cloud, over the free 1 GB: time to upgrade"));
        yield return ("upload allowance used", new(Status.Idle, null, count, 3) { AllowanceUsed = true });
    }

    /// <summary>Its height, in the width it asks of its parent.</summary>
    static double Height(SignedInCard card)
    {
        var frame = new Border { Width = 252, BorderThickness = new Thickness(1), Padding = CardPadding(card.BarShown), Child = card.Root };
        frame.Measure(new(frame.Width, double.PositiveInfinity));
        frame.Arrange(new(frame.DesiredSize));
        var height = frame.DesiredSize.Height;
        frame.Child = null;
        return Round(height, 2);
    }

    /// <summary>Every sentence it can come to sets in one line at 12.5 pt, in the same
    /// height. A longer sentence shrinks to fit its column, to 9 pt at the least.</summary>
    static void OneLine()
    {
        SignedInCard.FadeForTest = false;
        var heights = new SortedSet<double>();
        var card = new SignedInCard(Me, Theme.Light);
        foreach (var count in new[] { 742, 12_345 })
            foreach (var (which, at) in States(count))
            {
                var view = CardView.Of(at);
                card.Show(view, animate: false);
                heights.Add(Height(card));
                var line = card.LineForTest;
                Check($"({which}, {count:N0} shots) fits \"{line.Text}\" on one line at 12.5 pt ({line.Size})",
                    () => line.Text == at.CardLine && line.One && line.Size == 12.5 && !line.Text.Contains('…'));
                Check($"({which}, {count:N0} shots) its tooltip has the whole sentence ({view.Tip})",
                    () => at.StatusLine == line.Text ? view.Tip == "Your account, sync and other accounts" : view.Tip == at.StatusLine);
            }
        Check($"the same height in every sync state ({string.Join(", ", heights)})", () => heights.Count == 1);

        const string longer = "Cloud nearly full: the oldest shots stay on this computer";
        var size = OneLineSize(longer, 230);
        Check($"a longer line shrinks to fit, to 9 at the least ({size})",
            () => size < 12.5 && size >= 9 && TextWidth(longer, size) <= 230);
    }

    /// <summary>While it syncs, the bar runs inside the card, inset as the words, and ends
    /// a set distance over the bottom border.</summary>
    static void BarRoom()
    {
        SignedInCard.FadeForTest = false;
        var card = new SignedInCard(Me, Theme.Light);
        card.Show(CardView.Of(new Standing(Status.Syncing, Progress: (1, 3), Count: 3, Signed: 2)), animate: false);
        var frame = new Border { Width = 252, BorderThickness = new Thickness(1), Padding = CardPadding(card.BarShown), Child = card.Root };
        frame.Measure(new(frame.Width, double.PositiveInfinity));
        frame.Arrange(new(frame.DesiredSize));
        frame.UpdateLayout();

        var bar = card.BarForTest.TransformToAncestor(frame)
            .TransformBounds(new(0, 0, card.BarForTest.ActualWidth, card.BarForTest.ActualHeight));
        var under = frame.ActualHeight - 1 - bar.Bottom;
        Check($"syncing, the bar shows inside the card, inset as the words ({bar.Left:0.#} and {frame.ActualWidth - bar.Right:0.#}), {under:0.#} over the bottom border",
            () => card.BarShown && Abs(bar.Left - 11) < .5 && Abs(frame.ActualWidth - bar.Right - 11) < .5
                && Abs(under - 13) < .5 && bar.Height == 4);
        frame.Child = null;
    }

    /// <summary>A changed line fades in over the old one in the card's own height; with
    /// animation effects off it changes at once.</summary>
    static void Fade()
    {
        SignedInCard.FadeForTest = true;
        var card = new SignedInCard(Me, Theme.Light);
        var syncing = new Standing(Status.Syncing, Progress: (11, 742), Count: 742, Signed: 3);
        card.Show(CardView.Of(syncing), animate: false);
        var h0 = Height(card);
        card.Show(CardView.Of(syncing with { Progress = (12, 742) }), animate: false);
        var fade = card.FadeStateForTest;
        var h1 = Height(card);
        Check($"a new line fades in over the old in place ({fade.Old} → {fade.Now}, {h0} → {h1})",
            () => fade is { Old: "Syncing 12 of 742", Now: "Syncing 13 of 742", Running: true } && h0 == h1);
        SignedInCard.FadeForTest = false;
        card.Show(CardView.Of(syncing with { Now = Status.Idle, Progress = null }), animate: false);
        Check("with animation effects off the line changes at once, nothing fading",
            () => card.FadeStateForTest.Old is null && card.LineForTest.Text == "Fully synced");
    }
}
