using System.Windows;
using System.Windows.Media;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// Opens the "new collection" card once, from wherever the UI is.
/// There's one per process: a second request while it's open just brings it to the front.
internal static class ProjectWizard
{
    /// The card on screen, if any.
    public static ProjectWizardWindow Showing { get; private set; }

    public static ProjectWizardModel Model => Showing?.Model;
    public static bool IsOpen => Showing is not null;

    /// What was filled in on the card, handed to the <c>done</c> callback of <see cref="Show"/>.
    public sealed record Made(string Id, string Name, bool Shared, IReadOnlyList<string> Invited);

    /// The shots to carry over to the project once it exists: how many, and their thumbnails.
    public sealed record Moving(int Count, IReadOnlyList<ImageSource> Thumbs);

    /// Calls back <paramref name="done"/> with what was filled in. Cancelling makes no call to it:
    /// <paramref name="cancelled"/> is called instead.
    /// <paramref name="start"/> lets the card open ready to join rather than to create.
    /// <paramref name="link"/> seeds the join field; without it the clipboard is read for one.
    /// <paramref name="createNote"/> is the note the card shows about creating;
    /// <paramref name="createBlocked"/>, when given, closes the card and is then called.
    /// <paramref name="joined"/> and <paramref name="opened"/> close the card and are called with
    /// the project id after a join or after opening an existing project.
    /// <paramref name="moving"/> is the shots to carry over (see <see cref="ProjectWizardModel.Moving"/>).
    public static void Show(Window over, bool dark, Action<Made> done, ProjectWizardModel.Start start = ProjectWizardModel.Start.Create,
        string link = null, string createNote = null, Action createBlocked = null, Action<string> joined = null,
        Action<string> opened = null, Moving moving = null, Action cancelled = null)
    {
        // A card that was never shown (autopilot) is left alone rather than activated.
        if (Showing is { } open)
        {
            if (open.IsVisible) open.Activate();
            return; // one per process (see XML doc above): already open is brought forward, never a second one lands
        }

        AppLog.Write($"projects: wizard shown ({start})");
        // The clipboard is read only when no link was passed in.
        var model = new ProjectWizardModel(forPictures: false, start: start, link: link ?? JoinLinkOnClipboard()) { CreateNote = createNote, Moving = moving };
        // Left unset when not given, so the model keeps its own blocked-create behaviour.
        if (createBlocked is not null)
            model.CreateBlocked = () => { Close(); createBlocked(); };
        model.JoinedProject += id => { Close(); joined?.Invoke(id); };
        model.OpenedProject += id => { Close(); opened?.Invoke(id); };
        var card = new ProjectWizardWindow(model, dark);
        model.Finished += made => { Close(); done(made); };
        model.Cancelled += () => { Close(); cancelled?.Invoke(); };

        // the window being closed some other way (not Close() below) also clears Showing.
        card.Closed += (_, _) => { if (ReferenceEquals(Showing, card)) Showing = null; };
        if (over is not null)
            // the owning window going away cancels the request and takes the card with it.
            over.Closed += (_, _) => { if (ReferenceEquals(Showing, card)) { model.Cancel(); Close(); } };
        // Set before the autopilot return, so under autopilot IsOpen is true. Later Show calls
        // then stop at the early return above, even though no card is visible.
        Showing = card;

        // Under autopilot the card is created but not shown here.
        if (Updates.IsAutopilot) return;

        // Usable may give null even when over was passed. The card then opens centred with no
        // shade.
        var workspace = OwnerWindow.Usable(over);
        if (workspace is not null)
        {
            // A shade covers the workspace window and owns the card; clicking it cancels.
            SignInShade shade = SignInShade.ForCard(workspace, "wizard");
            shade.Clicked += ShadeClicked;
            // The shade closes with the card however the card closes, including via Close() or a
            // cancel.
            card.Closed += (_, _) => shade.Close();
            shade.Show();
            // Owned by the shade, so the card stays above it and goes when it goes.
            card.Owner = shade;
        }
        else
            // No workspace window to own it: the card opens centred on the screen.
            card.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // A quick fade in as the card lands; Opacity=0 first so nothing draws at full presence for a frame.
        card.Opacity = 0;
        // Shown and activated before FocusStep, so focus goes to a window that is on screen.
        card.Show(); card.Activate();
        card.View.FocusStep();
        card.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.24))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            });
        card.View.Rise();
    }

    /// <summary>
    /// Does nothing when no card is open.
    /// </summary>
    public static void ShadeClicked() => Model?.Cancel();

    /// <summary>
    /// Safe to call repeatedly. Once Showing is null, a second call closes nothing.
    /// </summary>
    public static void Close()
    {
        var open = Showing;
        Showing = null; // before Close(): the same handler this clears, also runs on a closed window's own Closed event
        open?.Close();
    }

    /// Where "join" gets its link when the card opens: the clipboard's text right now, or null.
    /// Reading the clipboard can fail; a failed read is just an empty field, since typing still
    /// works, so the join card degrades to that rather than fault on open.
    public static Func<string> ClipboardText { get; set; } = () =>
    {
        if (Updates.IsAutopilot) return null; // no clipboard read under autopilot
        try
        {
            // Non-text clipboard contents give null, not an empty string.
            return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        }
        catch (Exception x) when (x is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // The clipboard couldn't be read: fall back to typing.
            return null;
        }
    };

    /// The join shape when the clipboard already holds this service's link: the very same
    /// string (trimmed), for the wizard to seed its field with — or null for "nothing to seed".
    /// Only what Core's <see cref="SharedMerge.JoinCode"/> recognises counts; random text is left out.
    public static string JoinLinkOnClipboard()
    {
        // A null from ClipboardText stays null through the Trim and yields null below.
        var text = ClipboardText()?.Trim();
        // A URL, not a paragraph that happens to contain one (a notes mail, a chat dump), and
        // never an unbounded read — Windows can hand over something enormous, and one that can't
        // even be copied whole is not a link:
        return text is { Length: > 0 and < 300 } && text.Contains("/join/", StringComparison.OrdinalIgnoreCase)
                                                  && SharedMerge.JoinCode(text) is not null
            ? text
            : null;
    }
}
