using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TormeTec.App.Capture;
using TormeTec.App.History;
using RECT = TormeTec.App.Native.Win32.RECT;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.Core;
using static TormeTec.Core.Shelves;
using SkiaSharp;
using static TormeTec.Core.ProjectWizardText;
using Shot = TormeTec.Core.Shot;
using Sharing = TormeTec.App.Projects.Shared.Sharing;
using SharedProjects = TormeTec.Core.SharedProjects;

namespace TormeTec.App.Canvas;

/// <summary>
/// The "+ New project" wizard: its pages, its drawings, and the honest-server
/// path through the whole of it.
/// </summary>
internal static class ProjectWizardChecks
{
    /// <summary>A test host's own domain, two labels of it.</summary>
    private const string Site = "checkout.example";

    /// <summary>A test host that serves no page at all.</summary>
    private const string Bare = "noicon.example";

    /// <summary>The project the honest-server check made, for the checks after it.</summary>
    private static string? sharedId;

    /// <summary>Runs the dispatcher until <paramref name="done"/> is true, or the wait is over.</summary>
    private static bool Until(Func<bool> done, double seconds)
    {
        if (done()) return true;
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(20), DispatcherPriority.Background,
            (_, _) => { if (done() || DateTime.UtcNow > deadline) frame.Continue = false; },
            Dispatcher.CurrentDispatcher);
        timer.Start();
        Dispatcher.PushFrame(frame);
        timer.Stop();
        return done();
    }

    private static void Pump(Task t) => Until(() => t.IsCompleted, 10);

    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>A canvas window to open the wizard on.</summary>
    private static CanvasWindow Window()
    {
        var (m, images) = Capture.CaptureSession.Document(
            new FrozenScreen(new RECT { Left = 0, Top = 0, Right = 1200, Bottom = 800 }, 1,
                DemoImage.Make(1200, 800, 9), "wizard"), new SKRectI(200, 150, 1000, 650));
        return new CanvasWindow(new CanvasController(m, images)
            { Visible = new Rct(0, 0, 1400, 900) }, m.Shots[0].Rect, 1, null);
    }

    /// <summary>Every page of the wizard, and the upload of what it makes.</summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var priorOrder = ProjectStrip.Order;
        var priorTransport = Sharing.MakeTransport;
        var priorToken = Sharing.Token;
        var priorClient = GoogleSignIn.ClientOverride;
        var site = new SiteStandIn();          // the stand-in site: its page, its icons, and a 404
        CanvasWindow? w = null;
        try
        {
            var server = new ProjectsStandIn();
            var allonToken = server.Account("Allon", "allon@example.com");
            GoogleSignIn.ClientOverride = new GoogleClient(
                "000000000000-selfcheck000000000000000000000000.apps.googleusercontent.com", "check");
            Sharing.ForTest(true);
            Sharing.MakeTransport = _ => server.For(allonToken);
            Sharing.Token = () => allonToken;
            Sharing.Restart();
            WizardIcon.HandlerForTest = site;
            ShelfStore.Current = null; ShelfStore.Showing = ShelfStore.View.Shots;

            w = Window();
            Shared(check, w, server, site);
            Private(check, w);
            Keys(check, w, server);
            Removal(check, w);
            Choice(check, w, server, allonToken);
            Drop(check, w, folder);
            Quiet(check, w);
            Drawings(check, folder);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NullReferenceException or ProjectsFailure or KeyNotFoundException or ArgumentException or HttpRequestException)
        {
            check($"wizard: the checks ran to the end ({ex.GetType().Name}: {ex.Message})", () => false);
        }
        finally
        {
            ProjectWizard.Close();
            w?.Close();
            ProjectStrip.Order = priorOrder;
            WizardIcon.HandlerForTest = null;
            GoogleSignIn.ClientOverride = priorClient;
            Sharing.MakeTransport = priorTransport;
            Sharing.Token = priorToken;
            Sharing.ForTest(false);
            Sharing.Restart();
            ShelfStore.Current = null; ShelfStore.Showing = ShelfStore.View.Shots;
        }
    }

    /// <summary>Make one signed in against the honest server, and set it up: name, a site, two people.</summary>
    private static void Shared(Action<string, Func<bool>> check, CanvasWindow w, ProjectsStandIn server,
        SiteStandIn site)
    {
        w.NewProjectForTest([]);
        var card = ProjectWizard.Showing;
        var m = card?.Model;
        check("wizard: \"+ New project\" opens the wizard on Create or Join, no menu (the Mac's 358ff92)",
            () => card is { } && m!.Step == ProjectWizardModel.Steps.Choice && card.View.StepShown == 3
                  && w.Projects.PlusTile?.ContextMenu is null);
        card?.Press(Key.Return, shift: false);
        check("wizard: with no link on the clipboard, Return picks Create: the name",
            () => card is { } && card.Model.Step == ProjectWizardModel.Steps.Name && card.View.StepShown == 0);
        if (card is null || m is null) return;
        var v = card.View;
        m.People = [];

        // The name page's wording and its buttons.
        check($"wizard: its words, the purple button and Back to the choice ({v.PrimaryText.Text}, {v.SecondaryButton.IsCancel})",
            () => v.PrimaryText.Text == "Next" && !v.SecondaryButton.IsCancel
                  && m.Previous == ProjectWizardModel.Steps.Choice && v.PrimaryButton.IsDefault
                  && v.SecondaryButton.Style?.TargetType == typeof(Button)
                  && v.NameBox.Style?.TargetType == typeof(TextBox));

        // An empty name is refused, inline, with the colour around the fields.
        card.Press(Key.Return, shift: false);
        check($"wizard: an empty name is refused, inline (\"{v.NameProblemText.Text}\")",
            () => m.Step == ProjectWizardModel.Steps.Name && m.NameProblem == "Give your project a name"
                  && v.NameProblemText.Text == "Give your project a name"
                  && ((FrameworkElement)v.NameProblemText.Parent).Visibility == Visibility.Visible);
        v.NameBox.Text = "A name far longer than twenty-four letters";
        check($"wizard: a name keeps to 24 letters, the counter says so ({v.CounterText.Text})",
            () => m.Name.Length == 24 && v.CounterText.Text == "24 / 24");
        v.NameBox.Text = "Wizard check";
        check($"wizard: typing a name clears the message, the avatar shows its letters ({v.CounterText.Text})",
            () => m.Name == "Wizard check" && m.NameProblem is null
                  && v.CounterText.Text == "12 / 24" && !v.ShowsIcon);

        // Next goes to the project website.
        card.Press(Key.Return, shift: false);
        check("wizard: Return goes to the project URL, Back in place of Cancel", () =>
            m.Step == ProjectWizardModel.Steps.Url && v.StepShown == 1 && v.PrimaryText.Text == "Skip"
            && !v.SecondaryButton.IsCancel);

        // An address that is not one says so after a pause, and Return then stays put.
        v.UrlBox.Text = "not a site";
        var said = Until(() => m.IconState == ProjectWizardModel.Icons.Invalid, 3);
        check($"wizard: an address that isn't one says so once typing stops (\"{v.UrlStatusText.Text}\")",
            () => said && v.UrlStatusText.Text == "That isn’t a web address yet. Try something like stripe.com");
        card.Press(Key.Return, shift: false);
        check("wizard: and Return stays", () => m.Step == ProjectWizardModel.Steps.Url);

        // The honest server, through the wizard: the page stand-in serves a page that declares an
        // 180-pixel apple-touch-icon beside a 16-pixel favicon, so finding the right one is the
        // server's half of it; the wizard's half is what it does with the answers.
        (bool LookingRing, string? Status, string? Button)? seen = null;
        void Look()
        {
            if (seen is null && m.IconState == ProjectWizardModel.Icons.Looking)
                seen = (v.LookingRingShown, v.UrlStatusText.Text, v.PrimaryText.Text);
        }
        m.Changed += Look;
        v.UrlBox.Text = Site;
        Look();
        Until(() => seen is not null, 3);
        m.Changed -= Look;
        check($"wizard: as it is typed the site's icon is looked for, a ring on the avatar's corner (\"{seen?.Status}\")",
            () => seen is { } look && look.LookingRing && look.Button == "Next"
                  && look.Status == UrlLooking(Site));
        var found = Until(() => m.IconState == ProjectWizardModel.Icons.Found, 10);
        string[] asked;
        lock (site.Asked) asked = [.. site.Asked];
        check($"wizard: the site's apple-touch-icon is found, not its 16-pixel favicon ({string.Join(" ", asked.Select(a => new Uri(a).AbsolutePath))})",
            () => found && m.Icon is { Width: 180 }
                  && asked.Contains($"https://{Site}/") && asked.Contains($"https://{Site}/touch.png")
                  && !asked.Contains($"https://{Site}/favicon-16.png")
                  && v.UrlStatusText.Text == UrlFound(Site));
        var square = m.Picture is { } bytes ? Pictures.Decode(bytes) : null;
        check($"wizard: it becomes the avatar, a 256-pixel square ({square?.Width}x{square?.Height}), under it \"{v.CaptionText}\"",
            () => square is { Width: 256, Height: 256 } && v.ShowsIcon && !v.LookingRingShown
                  && m.Reveals == 1 && v.CaptionText == $"Wizard check  ·  {Site}");

        // Next goes to the people page, Back comes back.
        card.Press(Key.Return, shift: false);
        check("wizard: Return goes to Invite people", () => m.Step == ProjectWizardModel.Steps.People);
        Click(v.SecondaryButton);
        check("wizard: Back goes back, keeping what was typed and the icon",
            () => m.Step == ProjectWizardModel.Steps.Url && v.UrlBox.Text == Site && m.Icon is { });

        // Back to the people page: signed in, one row, no note, and the button says what it does.
        card.Press(Key.Return, shift: false);
        check($"wizard: signed in, the people page shows rows, not the sign-in note (\"{v.PrimaryText.Text}\")",
            () => m.Step == ProjectWizardModel.Steps.People && m.SignedIn && !v.SignedOutShown
                  && v.RowCount == 1 && v.PrimaryText.Text == "Create project");

        // Two people, one with a broken email: Add another makes a row, the button counts the
        // good ones, and the broken one's problem stays on its own row and makes nothing.
        v.RowName(0).Text = "Dina";
        v.RowEmail(0).Text = "dina@studio.co";
        Click(v.AddAnotherButton);
        v.RowName(1).Text = "Rami";
        v.RowEmail(1).Text = "rami@";
        Click(v.AddAnotherButton);
        check($"wizard: Add another adds a row ({v.RowCount}); the button counts the good ones (\"{v.PrimaryText.Text}\")",
            () => v.RowCount == 3 && m.Rows.Count == 3 && v.PrimaryText.Text == "Create & invite 1");
        var opsBefore = server.Ops.Count;
        card.Press(Key.Return, shift: false);
        check($"wizard: a mistyped email is refused on its row (\"{v.RowProblem(1)}\"), nothing made",
            () => m.Step == ProjectWizardModel.Steps.People && ProjectWizard.IsOpen
                  && v.RowProblem(1) == "That doesn’t look like an email address" && v.RowProblem(0) == ""
                  && server.Ops.Count == opsBefore);
        v.RowEmail(1).Text = "rami@other.com";
        check($"wizard: fixed, its problem goes (\"{v.PrimaryText.Text}\")",
            () => v.RowProblem(1) == "" && v.PrimaryText.Text == "Create & invite 2");

        // The button: the project is made on the server, signed in as its owner, with its name and
        // its picture and both people invited by email; the picture goes up before the invites;
        // the wizard closes.
        card.Press(Key.Return, shift: false);
        var made = Until(() => !ProjectWizard.IsOpen, 15);
        var store = Sharing.Store!;
        var shotProject = ShelfStore.Current;
        var p = shotProject is { } ? store.ProjectById(shotProject) : null;
        check($"wizard: Create makes it and closes the wizard ({m.Failure})", () => made && p is { });
        if (p is null) return;
        sharedId = p.Id;
        check("wizard: it is a shared project on the server, the owner's, with the wizard's name", () =>
            p.Role == SharedMerge.Role.Owner && p.Name == "Wizard check" && Sharing.IsShared(p.Id));
        var done = server.Ops.Skip(opsBefore).ToList();
        var create = done.IndexOf("create allon");
        var picture = done.FindIndex(create + 1, o => o == "rename allon");
        var invite = done.IndexOf("invite allon");
        check($"wizard: its picture goes up before the invites ({string.Join(", ", done)})",
            () => create >= 0 && picture > create && invite > picture && !string.IsNullOrEmpty(p.Icon));
        w.RefreshTilesForTest();
        check("wizard: and shows on its tile", () => ProjectImages.Image(p.Id) is { } && w.Projects.TileOf(p.Id) is { });
        var invited = (p.Invites ?? []).Select(i => i.Email).ToHashSet();
        check($"wizard: both people are invited by email, the empty row left out ({string.Join(", ", invited)})",
            () => invited.SetEquals(["dina@studio.co", "rami@other.com"])
                  && server.Mail.Select(x => x.Item1).ToHashSet().SetEquals(["dina@studio.co", "rami@other.com"]));
        check($"wizard: the rail shows it and the toast names them (\"{w.ToastForTest}\")",
            () => ShelfStore.Current == p.Id
                  && w.ToastForTest == "Wizard check is ready. Dina and Rami are invited");
        check($"wizard: a new project goes to the top of the list, under + and All shots (rail.order {string.Join(" ", ProjectStrip.Order.Take(3))})",
            () => ProjectStrip.Order.FirstOrDefault() == p.Id);
        check($"wizard: its address is kept in rail.urls ({ProjectAddresses.Of(p.Id)})",
            () => ProjectAddresses.Of(p.Id) == $"https://{Site}"
                  && Prefs.Strings("rail.urls").Contains($"{p.Id}\thttps://{Site}"));
        Pump(store.Invite(p.Id, ["third@example.com"], ""));
        check("wizard: the picture stays after another invite",
            () => !string.IsNullOrEmpty(store.ProjectById(p.Id)?.Icon) && ProjectImages.Image(p.Id) is { });
    }

    /// <summary>Signed out: a private project, the picture is kept here, the message says so.</summary>
    private static void Private(Action<string, Func<bool>> check, CanvasWindow w)
    {
        ProjectWizard.Show(w, false, made => w.ProjectMade(made, []), ProjectWizardModel.Start.Create);
        var card = ProjectWizard.Showing;
        if (card is null) { check("wizard: opens again", () => false); return; }
        var m = card.Model;
        var v = card.View;
        v.NameBox.Text = "Wizard private";
        card.Press(Key.Return, shift: false);
        v.UrlBox.Text = Bare;
        var missing = Until(() => m.IconState == ProjectWizardModel.Icons.Missing, 10);
        check($"wizard: a site with no icon keeps the letters, and says so (\"{v.UrlStatusText.Text}\")",
            () => missing && !v.ShowsIcon && m.Picture is null && v.UrlStatusText.Text == UrlMissing(Bare));
        v.UrlBox.Text = Site;
        Until(() => m.IconState == ProjectWizardModel.Icons.Found, 10);

        // The site's icon is in hand; on the people page, with nobody to invite, the button makes it.
        card.Press(Key.Return, shift: false);
        check($"wizard: with nobody to invite the button makes it (\"{v.PrimaryText.Text}\")",
            () => m.Step == ProjectWizardModel.Steps.People && v.PrimaryText.Text == "Create project");
        var before = ShelfStore.Projects.Count;
        card.Press(Key.Return, shift: false);
        var done = Until(() => !ProjectWizard.IsOpen, 10);
        var p = ShelfStore.Projects.FirstOrDefault(x => x.Id == m.Id);
        check($"wizard: with nobody invited it is a private project ({m.Failure})",
            () => done && p?.Name == "Wizard private" && ShelfStore.Projects.Count == before + 1
                  && !Sharing.IsShared(m.Id));
        check("wizard: with the colour the wizard showed (its id)",
            () => p?.Id == m.Id && ShelfStore.Current == m.Id);
        check("wizard: a private one goes to the top of the list too",
            () => ProjectStrip.Order.FirstOrDefault() == m.Id);
        check("wizard: its picture and address are kept here",
            () => ProjectImages.Stored.ContainsKey(m.Id) && ProjectAddresses.Of(m.Id) == $"https://{Site}");
        check($"wizard: the toast (\"{w.ToastForTest}\")",
            () => w.ToastForTest == "New shots go into Wizard private while it is chosen");
        ShelfStore.RemoveProject(m.Id, archiving: false);
        ProjectAddresses.Set(null, m.Id);
    }

    /// <summary>The keyboard path through the wizard: focus, Tab, Space, Return, Esc.</summary>
    private static void Keys(Action<string, Func<bool>> check, CanvasWindow w, ProjectsStandIn server)
    {
        ProjectWizard.Made? made = null;
        ProjectWizard.Show(w, false, x => { made = x; w.ProjectMade(x, []); }, ProjectWizardModel.Start.Create);
        var card = ProjectWizard.Showing;
        if (card is null) { check("keyboard: the wizard opens", () => false); return; }
        var m = card.Model;
        var v = card.View;

        bool Best(ProjectWizardModel.Focus f) => Until(() =>
        {
            var a = v.ElementFor(f);
            return m.Current == f && v.Applied == f && a is { }
                   && (f.IsButton ? a is Button : a is TextBox);
        }, 3);
        string At() => m.Current?.ToString() ?? "nowhere";

        v.ApplyFocus();
        check($"keyboard: the name field has the keyboard at once ({At()})",
            () => Best(ProjectWizardModel.Focus.Name));
        card.Type("Keyboard check");
        check($"keyboard: typing goes into the name ({m.Name})", () => m.Name == "Keyboard check");

        // Tab runs from the field to Next, then to Cancel, and round again.
        card.Press(Key.Tab);
        check($"keyboard: Tab goes to Next, out of the field, with the standard focus visual ({At()})",
            () => Best(ProjectWizardModel.Focus.Primary)
                  && v.PrimaryButton.FocusVisualStyle is { });
        card.Press(Key.Tab);
        check($"keyboard: Tab goes on to Cancel, with the same focus visual ({At()})",
            () => Best(ProjectWizardModel.Focus.Back)
                  && v.SecondaryButton.FocusVisualStyle == v.PrimaryButton.FocusVisualStyle);
        card.Press(Key.Tab);
        check($"keyboard: Tab goes round to the name field ({At()})",
            () => Best(ProjectWizardModel.Focus.Name));
        card.Press(Key.Tab, shift: true);
        check($"keyboard: Shift+Tab goes the other way, to Cancel ({At()})",
            () => Best(ProjectWizardModel.Focus.Back));
        card.Press(Key.Tab, shift: true);
        check($"keyboard: …then Next ({At()})",
            () => Best(ProjectWizardModel.Focus.Primary));
        var spaced = card.Press(Key.Space);
        check($"keyboard: Space presses Next ({m.Step})",
            () => spaced && m.Step == ProjectWizardModel.Steps.Url);
        check($"keyboard: the URL field has the keyboard ({At()})",
            () => Best(ProjectWizardModel.Focus.Url));
        card.Press(Key.Tab);
        check($"keyboard: on the address step too, Tab leaves the field for Next ({At()})",
            () => Best(ProjectWizardModel.Focus.Primary));
        card.Press(Key.Tab);
        check($"keyboard: …then Back ({At()})",
            () => Best(ProjectWizardModel.Focus.Back));

        // With Back focused, Return goes back; with the keyboard in the field, Return goes on.
        card.Press(Key.Return);
        check($"keyboard: Return with Back focused goes back, never on ({m.Step}, {At()})",
            () => m.Step == ProjectWizardModel.Steps.Name && Best(ProjectWizardModel.Focus.Name));
        card.Press(Key.Return);
        check($"keyboard: Return in the name goes on again ({m.Step}, {At()})",
            () => m.Step == ProjectWizardModel.Steps.Url && Best(ProjectWizardModel.Focus.Url));

        // The address is typed by hand; the page says it can be changed later.
        card.Type(Site);
        var found = Until(() => m.IconState == ProjectWizardModel.Icons.Found, 10);
        check($"keyboard: the typed address finds its icon, and says it can be changed later ({m.IconState})",
            () => found && m.Icon is { } && v.UrlLaterText.Visibility == Visibility.Visible
                  && v.UrlLaterText.Text == "You can change it later by right-clicking the project.");
        card.Press(Key.Return);
        check($"keyboard: Return goes on to Invite your team ({m.Step})",
            () => m.Step == ProjectWizardModel.Steps.People);
        check($"keyboard: the first name field has the keyboard ({At()})",
            () => Best(ProjectWizardModel.Focus.RowName(0)));

        // Typing a person's name suggests people invited before.
        card.Type("ra");
        check($"keyboard: people invited before are suggested as they are typed ({string.Join(" ", m.Suggestions.Select(p => p.Email))})",
            () => m.Suggestions.FirstOrDefault()?.Email == "rami@other.com"
                  && v.SuggestionsShown == m.Suggestions.Count && m.Suggestions.Count <= 3);
        var many = m.Suggestions.Count;
        card.Press(Key.Down);
        check($"keyboard: Down moves through the suggestions ({m.Highlight} of {many})",
            () => m.Highlight == (many > 1 ? 1 : 0));
        card.Press(Key.Up);
        check($"keyboard: Up moves back ({m.Highlight})", () => m.Highlight == 0);
        card.Press(Key.Escape);
        check("keyboard: Esc closes the suggestions and leaves the wizard open",
            () => m.Suggestions.Count == 0 && v.SuggestionsShown == 0 && ProjectWizard.IsOpen);
        card.Type("m");
        Until(() => m.Suggestions.Count > 0, 2);
        card.Press(Key.Tab);
        check($"keyboard: Tab takes the suggestion: name and email filled ({m.Rows[0]})",
            () => m.Rows[0].Email == "rami@other.com" && m.Rows[0].Name == "Rami"
                  && v.RowEmail(0).Text == "rami@other.com");
        check($"keyboard: and goes on to Add another ({At()})",
            () => Best(ProjectWizardModel.Focus.AddAnother));
        card.Press(Key.Space);
        check($"keyboard: Space on Add another adds a row and goes into it ({m.Rows.Count}, {At()})",
            () => m.Rows.Count == 2 && Best(ProjectWizardModel.Focus.RowName(1)));
        card.Type("di");
        Until(() => m.Suggestions.FirstOrDefault()?.Email == "dina@studio.co", 2);
        card.Press(Key.Return);
        check($"keyboard: Return takes the suggestion ({string.Join(", ", m.Rows)})",
            () => m.Rows.Count > 1 && m.Rows[1].Email == "dina@studio.co"
                  && m.Step == ProjectWizardModel.Steps.People);
        card.Press(Key.Tab);
        check($"keyboard: Tab reaches Create ({At()}, \"{v.PrimaryText.Text}\")",
            () => m.Current == ProjectWizardModel.Focus.Primary && v.PrimaryText.Text == "Create & invite 2");
        card.Press(Key.Tab);
        check($"keyboard: …then Back, after Create ({At()})",
            () => Best(ProjectWizardModel.Focus.Back));
        card.Press(Key.Tab, shift: true);     // From Back: Create, Add another, then the last row's ⊖.
        card.Press(Key.Tab, shift: true);
        card.Press(Key.Tab, shift: true);
        check($"keyboard: Shift+Tab goes back through the rows, the row's ⊖ in its place ({At()})",
            () => Best(ProjectWizardModel.Focus.RemoveRow(1)));
        card.Press(Key.Tab, shift: true);
        check($"keyboard: …then its email ({At()})",
            () => Best(ProjectWizardModel.Focus.RowEmail(1)));
        check("keyboard: every field and button has a name for screen readers",
            () => AutomationProperties.GetName(v.NameBox) == "Project name"
                  && AutomationProperties.GetName(v.UrlBox) == "Project website address"
                  && AutomationProperties.GetName(v.RowName(1)) == "Name of person 2"
                  && AutomationProperties.GetName(v.RowEmail(1)) == "Email of person 2"
                  && AutomationProperties.GetName(v.AddAnotherButton) == "Add another user"
                  && AutomationProperties.GetName(v.PrimaryButton) == "Create & invite 2");

        // Return creates: both people are invited.
        var ops = server.Ops.Count;
        card.Press(Key.Return);
        check($"keyboard: Return creates ({m.Failure})", () => Until(() => made is not null, 15));
        var invited = made is null
            ? new HashSet<string>()
            : (TormeTec.App.Projects.Shared.Sharing.Store?.ProjectById(made.Id)?.Invites ?? [])
            .Select(i => i.Email).ToHashSet();
        check($"keyboard: both picked people are invited ({string.Join(", ", invited)})",
            () => invited.SetEquals(["rami@other.com", "dina@studio.co"]) && server.Ops.Count > ops);
        Until(() => !ProjectWizard.IsOpen, 2);
    }

    /// <summary>The remove button on the invite page: a named stop in the Tab order, the editing still.</summary>
    private static void Removal(Action<string, Func<bool>> check, CanvasWindow w)
    {
        ProjectWizard.Show(w, false, _ => { }, ProjectWizardModel.Start.Create);
        var card = ProjectWizard.Showing;
        if (card is null) { check("remove: the wizard opens", () => false); return; }
        var m = card.Model;
        var v = card.View;
        m.People = [];
        m.SignedInOverride = true;
        v.NameBox.Text = "Removal check";
        card.Press(Key.Return, shift: false);   // From the name to the URL, empty and skipped;
        card.Press(Key.Return, shift: false);   // to the people page, three invitees in.
        m.SetRows([new("Ann", "ann@x.io"), new("Bo", "bo@x.io"), new("Cy", "cy@x.io")], null);
        m.MoveTo(ProjectWizardModel.Focus.RowEmail(0), ask: true);

        // Tab past the email leads to the row's ⊖ before the next row's name, and Return acts on it.
        card.Press(Key.Tab);
        string At2() => m.Current?.ToString() ?? "nowhere";
        bool Buttoned(ProjectWizardModel.Focus f) => Until(() =>
            m.Current == f && v.Applied == f, 3);
        check($"remove: Tab goes from a row's email to its ⊖, a button with the standard focus visual, named for screen readers ({At2()}, \"{AutomationProperties.GetName(v.RowRemove(0))}\")",
            () => Buttoned(ProjectWizardModel.Focus.RemoveRow(0)) && v.ElementFor(ProjectWizardModel.Focus.RemoveRow(0)) == v.RowRemove(0)
                  && v.RowRemove(0).Focusable && v.RowRemove(0).FocusVisualStyle is { }
                  && AutomationProperties.GetName(v.RowRemove(0)) == "Remove Ann");
        card.Press(Key.Return);
        check($"remove: Return on ⊖ removes that row, and the next row's name has the keyboard ({string.Join(" ", m.Rows.Select(r => r.Name))}, {At2()})",
            () => m.Rows.Select(r => r.Name).SequenceEqual(["Bo", "Cy"]) && Buttoned(ProjectWizardModel.Focus.RowName(0)));

        // Space on the last row's ⊖ removes it, and the Tab order follows.
        m.MoveTo(ProjectWizardModel.Focus.RowEmail(1), ask: true);
        card.Press(Key.Tab);
        card.Press(Key.Space);
        check($"remove: Space on the last row's ⊖ removes it, and Add another has the keyboard ({string.Join(" ", m.Rows.Select(r => r.Name))}, {At2()})",
            () => m.Rows.Select(r => r.Name).SequenceEqual(["Bo"]) && Buttoned(ProjectWizardModel.Focus.AddAnother));

        // A lone row that is blank has nothing to remove and no stop in the Tab order; one with
        // anything in it does, named after what it holds.
        m.SetRows([new InviteRows.Row("", "")], problems: null);
        check("remove: an empty single row has no ⊖ to Tab to",
            () => !m.FocusOrder.Contains(ProjectWizardModel.Focus.RemoveRow(0)) && !v.RowRemove(0).Focusable);
        m.SetRows([new InviteRows.Row("", "lee@x.io")], problems: null);
        check($"remove: a row with only an email is named by it (\"{AutomationProperties.GetName(v.RowRemove(0))}\")",
            () => AutomationProperties.GetName(v.RowRemove(0)) == "Remove lee@x.io"
                  && m.FocusOrder.Contains(ProjectWizardModel.Focus.RemoveRow(0)));

        // Esc still cancels, and nothing is made.
        card.Press(Key.Escape);
        check("remove: cancelled, nothing made", () => !ProjectWizard.IsOpen);
    }

    /// <summary>Create or Join: the two doors, the join page, and what each project button does.</summary>
    private static void Choice(Action<string, Func<bool>> check, CanvasWindow w, ProjectsStandIn server,
        string allonToken)
    {
        var priorClipboard = ProjectWizard.ClipboardText;
        var priorFile = Path.Combine(Recents.ProfileRoot, "Projects", "state.json");
        var priorCopy = priorFile + ".owner";
        var ownerLink = sharedId is { } shared && Sharing.Store is { } owner
            ? Pump2(owner.InviteLink(shared))
            : null;
        var pid = sharedId;
        if (pid is null || ownerLink is null)
        {
            check("join: the owner's invite link", () => false);
            return;
        }
        try
        {
            // A second machine: nothing saved, a second account, and the project's link on the clipboard.
            var joinerToken = server.Account("Joiner", "joiner@example.com");
            if (File.Exists(priorFile)) File.Copy(priorFile, priorCopy, true);
            File.Delete(priorFile);
            Sharing.MakeTransport = _ => server.For(joinerToken);
            Sharing.Token = () => joinerToken;
            Sharing.Restart();
            var joiner = Sharing.Store!;
            ProjectWizard.ClipboardText = () => ownerLink;
            string? joined = null;
            ProjectWizard.Show(w, false, _ => { }, ProjectWizardModel.Start.Choice, joined: id => { joined = id; w.Joined(id); });
            var card = ProjectWizard.Showing;
            if (card is null) { check("choice: the wizard opens", () => false); return; }
            var m = card.Model;
            var v = card.View;
            string At() => m.Current?.ToString() ?? "nowhere";
            check($"choice: + opens on Create or Join, two cards, the pill says Projects, no step dots (\"{AutomationProperties.GetName(v.ChoiceJoinButton)}\")",
                () => m.Step == ProjectWizardModel.Steps.Choice && v.StepShown == 3
                      && v.PrimaryButton.Visibility == Visibility.Collapsed && v.PillText == "Projects"
                      && !v.DotsShown && AutomationProperties.GetName(v.ChoiceCreateButton) == "Create a project");
            check($"choice: a join link on the clipboard picks Join, with its badge ({At()})",
                () => m.Current == ProjectWizardModel.Focus.ChoiceJoin && m.ClipboardLink == ownerLink
                      && AutomationProperties.GetName(v.ChoiceJoinButton) == "Join a project, Join link found");

            // The arrows move the focus between the cards; Tab goes on to Cancel.
            card.Press(Key.Right);
            check($"choice: the arrows go from card to card ({At()})",
                () => m.Current == ProjectWizardModel.Focus.ChoiceCreate);
            card.Press(Key.Left);
            card.Press(Key.Tab);
            check($"choice: Tab goes on to Cancel ({At()}, \"{v.SecondaryButton.Content}\")",
                () => m.Current == ProjectWizardModel.Focus.Back && v.SecondaryButton.IsCancel);
            card.Press(Key.Tab, shift: true);

            card.Press(Key.Return, shift: false);
            check($"choice: Return picks Join, the clipboard's link in it ({m.Step})",
                () => m.Step == ProjectWizardModel.Steps.Join && m.Link == ownerLink
                      && v.LinkBox.Text == ownerLink && v.PillText == "Join a project");
            var found = Until(() => m.JoinState == ProjectWizardModel.Joining.Found, 10);
            check($"join: the link is checked at once and the invitation shown (\"{v.JoinTitleText.Text}\", \"{v.CaptionText}\", \"{v.PrimaryText.Text}\")",
                () => found && m.Peek?.Name == "Wizard check" && v.JoinTitleText.Text == "Allon invited you to Wizard check"
                      && v.CaptionText.StartsWith("From Allon", StringComparison.Ordinal)
                      && v.PrimaryText.Text == "Join Wizard check" && m.Reveals >= 1);
            check($"join: the link field has the keyboard, named for screen readers ({At()})",
                () => Until(() => m.Current == ProjectWizardModel.Focus.JoinLink
                                  && v.Applied == ProjectWizardModel.Focus.JoinLink, 3)
                      && AutomationProperties.GetName(v.LinkBox) == "Invitation link");
            card.Press(Key.Tab);
            check($"join: Tab leaves the link for Join ({At()})",
                () => m.Current == ProjectWizardModel.Focus.Primary);

            // Back from the join page goes to the choice; on the choice it goes back to Join.
            card.Press(Key.Tab);
            card.Press(Key.Space);
            check($"join: Back (Space) returns to the choice, on the Join card ({m.Step}, {At()})",
                () => m.Step == ProjectWizardModel.Steps.Choice && m.Current == ProjectWizardModel.Focus.ChoiceJoin);
            card.Press(Key.Space);
            check($"join: Space on the Join card goes back to Join, the link kept ({m.Step})",
                () => m.Step == ProjectWizardModel.Steps.Join && m.Link == ownerLink);
            Until(() => m.JoinState != ProjectWizardModel.Joining.Checking, 10);

            // A link that opens nothing says so, inline; words that aren't a link join nothing.
            v.LinkBox.Text = "https://tormetec.app/join/AAAAAAAAAAAAAAAAAAAAAA";
            var bad = Until(() => m.JoinState == ProjectWizardModel.Joining.Problem, 10);
            check($"join: a link that opens nothing says so, inline (\"{v.JoinStatusText.Text}\")",
                () => bad && m.Peek is null
                      && v.JoinStatusText.Text == "This link doesn’t open a project. Check that you copied all of it."
                      && v.PrimaryText.Text == "Join");
            v.LinkBox.Text = "hello there";
            var words = Until(() => m.JoinState == ProjectWizardModel.Joining.Invalid, 3);
            check($"join: words that aren't a link say so after a pause (\"{v.JoinStatusText.Text}\")",
                () => words && v.JoinStatusText.Text == "That isn’t an invitation link yet. It looks like tormetec.app/join/abc123");
            card.Press(Key.Return, shift: false);
            check("join: Return on a non-link joins nothing", () => ProjectWizard.IsOpen && joined is null);
            v.LinkBox.Text = ownerLink;
            Until(() => m.JoinState == ProjectWizardModel.Joining.Found, 10);
            card.Press(Key.Return, shift: false);
            var done = Until(() => joined is not null, 15);
            check($"join: Return joins, and the wizard closes ({m.JoinProblemText})",
                () => done && !ProjectWizard.IsOpen && joined == pid);
            check("join: a project just joined goes to the top of the list",
                () => ProjectStrip.Order.FirstOrDefault() == pid);
            check($"join: the joiner is in the project, and the rail shows it ({joiner.ProjectById(pid)?.Role})",
                () => joiner.ProjectById(pid) is { Role: SharedMerge.Role.Contributor }
                      && ShelfStore.Current == pid);

            // A project the joiner is already in says so, and opens instead of going in again.
            string? opened = null;
            ProjectWizard.Show(w, false, _ => { }, ProjectWizardModel.Start.Join, link: ownerLink,
                opened: id => opened = id);
            card = ProjectWizard.Showing;
            if (card is not null)
            {
                m = card.Model;
                v = card.View;
                Until(() => m.JoinState == ProjectWizardModel.Joining.Found, 10);
                check($"join: a link to a project you're in says so (\"{v.JoinTitleText.Text}\", \"{v.PrimaryText.Text}\")",
                    () => m.AlreadyIn?.Id == pid && v.JoinTitleText.Text == "You’re already in Wizard check"
                          && v.PrimaryText.Text == "Open Wizard check" && v.SecondaryButton.IsCancel);
                card.Press(Key.Return);
                check("join: Open goes to it", () => Until(() => opened == pid && !ProjectWizard.IsOpen, 2));
            }

            // With nothing on the clipboard: Create picked first, no badge.
            ProjectWizard.ClipboardText = () => null;
            ProjectWizard.Show(w, false, _ => { }, ProjectWizardModel.Start.Choice);
            card = ProjectWizard.Showing;
            if (card is not null)
            {
                m = card.Model;
                v = card.View;
                check("choice: with no link around, Create is picked first, no badge",
                    () => m.Current == ProjectWizardModel.Focus.ChoiceCreate && m.ClipboardLink is null
                          && AutomationProperties.GetName(v.ChoiceJoinButton) == "Join a project");
                card.Press(Key.Return, shift: false);
                check($"choice: Return on Create goes to the name, the keyboard in it ({At()})",
                    () => m.Step == ProjectWizardModel.Steps.Name
                          && Until(() => v.Applied == ProjectWizardModel.Focus.Name, 3)
                          && v.PillText == "New project" && v.DotsShown);
                card.Press(Key.Tab, shift: true);   // From the name round to Back.
                card.Press(Key.Space);
                check($"choice: Back from the name returns to the choice, on the Create card ({m.Step}, {At()})",
                    () => m.Step == ProjectWizardModel.Steps.Choice && m.Current == ProjectWizardModel.Focus.ChoiceCreate);
                card.Press(Key.Escape);
                check("choice: Esc closes it", () => !ProjectWizard.IsOpen);
            }

            // At the plan's limit the Create card carries the Pro badge and refuses.
            var blocked = false;
            ProjectWizard.Show(w, false, _ => { }, ProjectWizardModel.Start.Choice,
                createNote: "3 of 3 projects. Pro has as many as you like.", createBlocked: () => blocked = true);
            card = ProjectWizard.Showing;
            if (card is not null)
            {
                check("choice: at the plan's limit the Create card has the Pro badge",
                    () => AutomationProperties.GetName(card.View.ChoiceCreateButton) == "Create a project, Pro"
                          && AutomationProperties.GetHelpText(card.View.ChoiceCreateButton).StartsWith("3 of 3", StringComparison.Ordinal));
                card.Press(Key.Space);
                check("choice: picking Create there closes the wizard and shows the plan's note",
                    () => blocked && !ProjectWizard.IsOpen);
            }
        }
        finally
        {
            ProjectWizard.Close();
            ProjectWizard.ClipboardText = priorClipboard;
            if (File.Exists(priorCopy)) { File.Copy(priorCopy, priorFile, true); File.Delete(priorCopy); }
            Sharing.MakeTransport = _ => server.For(allonToken);
            Sharing.Token = () => allonToken;
            Sharing.Restart();
        }
    }

    /// <summary>Blocks on a task, also when run on the UI thread (the wizard's own callbacks do).</summary>
    private static string? Pump2(Task<string?> t)
    {
        Pump(t);
        return t.IsCompletedSuccessfully ? t.Result : null;
    }

    /// <summary>A small shot to thumbnail in the enlarged look.</summary>
    private static ImageSource SmallShot()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(64, 40, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(bitmap))
        {
            c.Clear(new SKColor(237, 237, 245));
            using var bar = new SKPaint { Color = new SKColor(10, 132, 255) };
            c.DrawRect(0, 0, 64, 8, bar);
            using var rim = new SKPaint { Color = new SKColor(255, 59, 48), IsStroke = true, StrokeWidth = 2, IsAntialias = true };
            c.DrawOval(new SKRect(18, 14, 44, 32), rim);
        }
        return Pictures.ToSource(bitmap)!;
    }

    /// <summary>A screenshot dropped onto the project avatars' "+".</summary>
    private static void Drop(Action<string, Func<bool>> check, CanvasWindow w, string folder)
    {
        var strip = w.Projects;
        w.RefreshTilesForTest();
        var plus = strip.PlusTile;

        strip.DragOverForTest(plus);
        check("drop: + lights up under a drag of shots, as project tiles do",
            () => plus is not null && strip.DropTargetForTest == plus);
        strip.DragOverForTest(null);
        check("drop: and goes dark again when the drag leaves",
            () => strip.DropTargetForTest is null);

        ProjectWizard.Made? made = null;
        var before = ShelfStore.Projects.Count;
        ProjectWizard.Show(w, false, x => made = x, ProjectWizardModel.Start.Create,
            moving: new ProjectWizard.Moving(2, [SmallShot(), SmallShot()]));
        var card = ProjectWizard.Showing;
        check($"drop: the wizard opens straight on Create, not the choice (\"{card?.View.PillText}\", {card?.View.ThumbsShown} small shots)",
            () => card is { } && card.Model.Step == ProjectWizardModel.Steps.Name
                  && card.Model.Moving?.Count == 2 && card.View.PillText == "Moving 2 screenshots"
                  && card.View.ThumbsShown == 2);
        card?.Press(Key.Escape);
        check("drop: Cancel makes nothing and moves nothing",
            () => !ProjectWizard.IsOpen && made is null && ShelfStore.Projects.Count == before);

        // Save what the rest of the run has on the rail, drop a real saved screenshot onto the +,
        // create a private project from the wizard, and check that it exists and owns the shot.
        var priorCurrent = ShelfStore.Current;
        var priorShowing = ShelfStore.Showing;
        ShelfStore.Current = null;
        ShelfStore.Showing = ShelfStore.View.Shots;
        w.SaveToHistory(true);
        var entryId = w.EntryId;
        var shot = entryId is null ? null : Recents.ShelfName(entryId);
        string? project = null;
        try
        {
            check("drop: the check's own shot is in no shared project",
                () => shot is { } && Sharing.ProjectOfShot(shot) is null);
            if (entryId is null || shot is null) return;
            strip.DropOnPlusForTest([entryId]);
            card = ProjectWizard.Showing;
            check($"drop: dropped on +, the wizard says \"{card?.View.PillText}\"",
                () => card is { } && card.Model.Step == ProjectWizardModel.Steps.Name
                      && card.View.PillText == "Moving 1 screenshot" && card.Model.Moving?.Count == 1);
            if (card is null) return;
            card.Model.SignedInOverride = false;
            card.View.NameBox.Text = "Wizard drop check";
            // The name, an empty website, and the people page's button.
            card.Press(Key.Return);
            card.Press(Key.Return);
            card.Press(Key.Return);
            var done = Until(() => !ProjectWizard.IsOpen, 10);
            project = ShelfStore.Projects.FirstOrDefault(p => p.Name == "Wizard drop check")?.Id;
            check($"drop: Create makes a private project and files the shot in it ({w.ToastForTest})",
                () => done && project is not null && !Sharing.IsShared(project)
                      && ShelfStore.Filed.GetValueOrDefault(shot) == project
                      && ShelfStore.Projects.Count == before + 1
                      && w.ToastForTest == "Moved to Wizard drop check");
            check("drop: the project made for them goes to the top of the list",
                () => project is not null && ProjectStrip.Order.FirstOrDefault() == project);
        }
        finally
        {
            ProjectWizard.Close();
            if (project is not null) ShelfStore.RemoveProject(project, archiving: false);
            if (entryId is not null) Recents.Discard(entryId);
            ShelfStore.Current = priorCurrent;
            ShelfStore.Showing = priorShowing;
        }
        check("drop: the check's project and shot are gone again",
            () => project is null || ShelfStore.Projects.All(p => p.Id != project));

        // Both sizes, both themes, drawn next to the others.
        foreach (var dark in new[] { false, true })
        {
            Theme.Override = dark;
            var colours = dark ? Theme.DarkTheme : Theme.Light;
            var shotWindow = new CanvasWindow(new CanvasController(
                new Markup([new Shot(Pt.Zero, new Sz(800, 500), new Rct(0, 0, 800, 500))], 1, Array.Empty<Item>()),
                new Dictionary<Guid, ShotImage>()), new Rct(0, 0, 800, 500), 1, null);
            try
            {
                shotWindow.ApplyTheme(colours);
                shotWindow.ApplyRailForTest();
                foreach (var enlarged in new[] { false, true })
                {
                    var rail = shotWindow.Projects;
                    rail.SetExpanded(enlarged);
                    shotWindow.RefreshTilesForTest();
                    shotWindow.LayoutForTest(1200, 760);
                    rail.UpdateLayout();
                    rail.DragOverForTest(rail.PlusTile);
                    var on = rail.DropTargetForTest is not null && rail.DropTargetForTest == rail.PlusTile;
                    var file = $"{(dark ? "dark" : "light")}-{(enlarged ? "open" : "closed")}-drop-add.png";
                    RailPolishChecks.SaveAlone(rail, enlarged ? 272 : 92, 760,
                        Path.Combine(folder, file), RailLook.Window(colours));
                    rail.DragOverForTest(null);
                    var colours_ = Colours(Path.Combine(folder, file));
                    check($"drop ({(dark ? "dark" : "light")}, {(enlarged ? "open" : "closed")}): + lit under a drag, drawn into {file} ({rail.ActualWidth:0} wide, {colours_} colours)",
                        () => on && rail.ActualWidth > 0 && colours_ > 12);
                }
                shotWindow.Projects.SetExpanded(false);
            }
            finally { shotWindow.Close(); }
        }
        Theme.Override = null;
    }

    /// <summary>How many colours a drawing holds, sampled every eight pixels; none when it can't be read.</summary>
    private static int Colours(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var bitmap = new FormatConvertedBitmap(
                BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0],
                PixelFormats.Bgra32, null, 0);
            var seen = new HashSet<int>();
            var pixel = new byte[4];
            for (var y = 0; y < bitmap.PixelHeight; y += 8)
            {
                for (var x = 0; x < bitmap.PixelWidth; x += 8)
                {
                    bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
                    seen.Add(pixel[0] | pixel[1] << 8 | pixel[2] << 16);
                }
            }
            return seen.Count;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return 0;
        }
    }

    /// <summary>Esc and Cancel close the wizard, from any step, and make nothing.</summary>
    private static void Quiet(Action<string, Func<bool>> check, CanvasWindow w)
    {
        var before = ShelfStore.Projects.Count;
        var made = false;
        ProjectWizard.Show(w, false, _ => made = true, ProjectWizardModel.Start.Create);
        var card = ProjectWizard.Showing;
        card?.View.NameBox.Focus();
        if (card is not null) card.View.NameBox.Text = "Never made";
        var pressed = card?.Press(Key.Escape) ?? false;
        check("wizard: Esc cancels, from inside the name field, and makes nothing",
            () => pressed && !ProjectWizard.IsOpen && !made && ShelfStore.Projects.Count == before);

        ProjectWizard.Show(w, false, _ => made = true, ProjectWizardModel.Start.Create);
        card = ProjectWizard.Showing;
        if (card is not null) Click(card.View.SecondaryButton);
        check("wizard: Cancel on the first step closes it too",
            () => card is { } && !ProjectWizard.IsOpen && !made);

        // Signed out, the people page shows the note instead of rows.
        ProjectWizard.Show(w, false, _ => made = true, ProjectWizardModel.Start.Create);
        card = ProjectWizard.Showing;
        if (card is null) return;
        card.Model.SignedInOverride = false;
        card.View.NameBox.Text = "Signed out";
        card.Press(Key.Return);
        card.Press(Key.Return);
        check("wizard: signed out, the people page says how to invite later instead of rows",
            () => card.Model.Step == ProjectWizardModel.Steps.People && card.View.SignedOutShown
                  && card.View.PrimaryText.Text == "Create project");
        card.Press(Key.Escape);
        check("wizard: Esc on the last step cancels too",
            () => !ProjectWizard.IsOpen && !made && ShelfStore.Projects.Count == before);
    }

    /// <summary>The wizard's pages, drawn light and dark.</summary>
    private static void Drawings(Action<string, Func<bool>> check, string folder)
    {
        var icon = Pictures.Decode(ProjectWizardChecks.SiteStandIn.Touch);
        var shots = new (string name, Action<ProjectWizardModel> setup)[]
        {
            ("1-name", m => m.Name = "Checkout redesign"),
            ("1-name-empty", m => m.ShowForPicture(ProjectWizardModel.Steps.Name,
                ProjectWizardModel.Icons.None, "", null, "Give your project a name")),
            ("2-url-looking", m =>
            {
                m.Name = "Checkout redesign";
                m.Url = "stripe.com";
                m.ShowForPicture(ProjectWizardModel.Steps.Url, ProjectWizardModel.Icons.Looking,
                    "stripe.com", null, null);
            }),
            ("2-url-found", m =>
            {
                m.Name = "Checkout redesign";
                m.Url = "stripe.com";
                m.ShowForPicture(ProjectWizardModel.Steps.Url, ProjectWizardModel.Icons.Found,
                    "stripe.com", icon, null);
            }),
            ("2-url-empty", m =>
            {
                m.Name = "Checkout redesign";
                m.ShowForPicture(ProjectWizardModel.Steps.Url, ProjectWizardModel.Icons.None, "", null, null);
            }),
            ("3-people", m =>
            {
                m.Name = "Checkout redesign";
                m.Url = "stripe.com";
                m.ShowForPicture(ProjectWizardModel.Steps.People, ProjectWizardModel.Icons.Found,
                    "stripe.com", icon, null);
                m.SetRows([new("Dana Levi", "dana@studio.co"), new("Lee", "lee@"), new("", "")],
                    new Dictionary<int, string>
                    { [1] = "That doesn’t look like an email address" });
            }),
            ("3-people-suggest", m =>
            {
                m.Name = "Checkout redesign";
                m.Url = "stripe.com";
                m.ShowForPicture(ProjectWizardModel.Steps.People, ProjectWizardModel.Icons.Found,
                    "stripe.com", icon, null);
                m.People = PeopleMatch.Gather([new PeopleMatch.Person("Lee Park", "lee@park.io", "", 3),
                    new PeopleMatch.Person("Orly Lehmann", "orly@lehmann.design", "", 2),
                    new PeopleMatch.Person("", "alex.lee@corp.com", "", 1),
                    new PeopleMatch.Person("Dana Levi", "dana@studio.co", "", 1)]);
                m.SetRows([new("Dana Levi", "dana@studio.co"), new("le", "")], null);
                m.ShowSuggestionsForPicture(1, "le");
            }),
            ("3-people-keyboard", m =>
            {
                m.Name = "Checkout redesign";
                m.Url = "stripe.com";
                m.ShowForPicture(ProjectWizardModel.Steps.People, ProjectWizardModel.Icons.Found,
                    "stripe.com", icon, null);
                m.SetRows([new("Dana Levi", "dana@studio.co"), new("Lee Park", "lee@park.io")], null);
                m.FocusForPicture(ProjectWizardModel.Focus.AddAnother);
            }),
            ("3-people-ready", m =>
            {
                m.Name = "Checkout redesign";
                m.Url = "stripe.com";
                m.ShowForPicture(ProjectWizardModel.Steps.People, ProjectWizardModel.Icons.Found,
                    "stripe.com", icon, null);
                m.SetRows([new("Dana Levi", "dana@studio.co"), new("Lee Park", "lee@park.io")], null);
            }),
        };

        // Create or Join, and the join page's words.
        var invite = new TormeTec.Core.SharedProjects.Peek(
            "Checkout redesign", null, 24, 3, "Dana Levi", SharedMerge.Role.Contributor, null, null);
        var opened = new (string name, Func<ProjectWizardModel> make, Action<ProjectWizardModel> setup)[]
        {
            ("0-choice", () => Wizard(ProjectWizardModel.Start.Choice), _ => { }),
            ("0-choice-link", () => Wizard(ProjectWizardModel.Start.Choice,
                "https://tormetec.app/join/Qk7vX2mP9sLr4TnB8wZc1A"), _ => { }),
            ("0-choice-keyboard", () => Wizard(ProjectWizardModel.Start.Choice), m =>
                m.FocusForPicture(ProjectWizardModel.Focus.ChoiceJoin)),
            ("4-join-empty", () => Wizard(ProjectWizardModel.Start.Join), _ => { }),
            ("4-join-found", () => Wizard(ProjectWizardModel.Start.Join,
                "https://tormetec.app/join/Qk7vX2mP9sLr4TnB8wZc1A"), m =>
                m.ShowJoinForPicture(invite, ProjectWizardModel.Joining.Found, "")),
            ("4-join-problem", () => Wizard(ProjectWizardModel.Start.Join,
                "https://tormetec.app/join/Qk7vX2mP9sLr4TnB8wZc1A"), m =>
                m.ShowJoinForPicture(null, ProjectWizardModel.Joining.Problem,
                    "This invitation has expired or was cancelled. Ask for a new link.")),
            // Arriving by dropped screenshots: three of them, shown as thumbnails.
            ("1-name-moving", () =>
            {
                var m = new ProjectWizardModel(true, ProjectWizardModel.Start.Create)
                {
                    SignedInOverride = true,
                    Moving = new ProjectWizard.Moving(3, [SmallShot(), SmallShot(), SmallShot()]),
                };
                return m;
            }, m => m.Name = "Checkout redesign"),
        };
        foreach (var dark in new[] { false, true })
        {
            int focusRings = 0, suggested = 0;
            var sizes = new List<string>();
            var cut = new List<string>();
            var fills = new List<(byte R, byte G, byte B)>();
            foreach (var (name, make, setup) in opened.Concat(shots.Select(s => (s.name,
                new Func<ProjectWizardModel>(() => new ProjectWizardModel(true, ProjectWizardModel.Start.Create)
                { SignedInOverride = true }), s.setup))))
            {
                var m = make();
                var v = new ProjectWizardView(m, dark);
                setup(m);
                v.Measure(new Size(500, double.PositiveInfinity));
                var size = v.DesiredSize;
                v.Arrange(new Rect(size));
                v.UpdateLayout();
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * 2), (int)Math.Ceiling(size.Height * 2),
                    192, 192, PixelFormats.Pbgra32);
                bitmap.Render(v);
                // On the keyboard shots, the focus visual drawn over the focused button, which a
                // bitmap render does not show on its own.
                if (name.EndsWith("keyboard", StringComparison.Ordinal) && m.Current is { } focus && focus.IsButton
                    && v.ElementFor(focus) is FrameworkElement buttonFocused
                    && buttonFocused.FocusVisualStyle is { } standardStyle)
                {
                    var atAncestor = buttonFocused.TransformToAncestor(v).Transform(new Point());
                    var ring = new Control
                    {
                        Style = standardStyle, Width = buttonFocused.ActualWidth,
                        Height = buttonFocused.ActualHeight, Focusable = false
                    };
                    var overlay = new System.Windows.Controls.Canvas { Width = size.Width, Height = size.Height };
                    System.Windows.Controls.Canvas.SetLeft(ring, atAncestor.X);
                    System.Windows.Controls.Canvas.SetTop(ring, atAncestor.Y);
                    overlay.Children.Add(ring);
                    overlay.Measure(size);
                    overlay.Arrange(new Rect(size));
                    overlay.UpdateLayout();
                    bitmap.Render(overlay);
                    focusRings++;
                }
                if (name == "3-people-suggest") suggested = v.SuggestionsShown;
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                var file = $"project-wizard-{name}{(dark ? "-dark" : "")}.png";
                using (var stream = File.Create(Path.Combine(folder, file))) encoder.Save(stream);
                sizes.Add($"{name} {size.Width:0}x{size.Height:0}");
                if (v.PrimaryButton.Visibility == Visibility.Visible)
                {
                    // The fill under the word's left edge, outside the radius arcs (12 logical
                    // pixels in, halfway down, at the 192-dpi scale this render was made at).
                    var on = v.PrimaryButton.TransformToAncestor(v).Transform(new Point(12, v.PrimaryButton.ActualHeight / 2));
                    var pixel = new byte[4];
                    bitmap.CopyPixels(new Int32Rect((int)(on.X * 2), (int)(on.Y * 2), 1, 1), pixel, 4, 0);
                    fills.Add((pixel[0], pixel[1], pixel[2]));
                }
                foreach (var word in v.Words())
                    if ((word.Text.Contains('…') && word.Text != "Creating…" && word.Text != "Checking the link…"
                         && !word.Text.EndsWith("icon…", StringComparison.Ordinal))
                        || word.TextTrimming != TextTrimming.None
                        || (word.IsVisible && word.TextWrapping == TextWrapping.NoWrap
                            && word.ActualWidth + .5 < word.DesiredSize.Width))
                        cut.Add($"{name}: {word.Text}");
            }
            check($"wizard ({(dark ? "dark" : "light")}): each step drawn into project-wizard-*.png, 500 wide ({string.Join(", ", sizes)})",
                () => sizes.Count == shots.Length + opened.Length
                      && sizes.All(s => s.Contains(" 500x", StringComparison.Ordinal)));
            check($"wizard ({(dark ? "dark" : "light")}): the purple button is #6B4FD8 on every step that has one ({string.Join(" ", fills.Select(f => $"{f.B:X2}{f.G:X2}{f.R:X2}"))})",
                () => fills.Count == shots.Length + opened.Length
                      - opened.Count(o => o.name.StartsWith("0-choice", StringComparison.Ordinal))
                      && fills.All(f => Math.Abs(f.R - 0xD8) < 14 && Math.Abs(f.G - 0x4F) < 14 && Math.Abs(f.B - 0x6B) < 14));
            check($"wizard ({(dark ? "dark" : "light")}): the suggestion list drawn open ({suggested} people) and the focus visual on Add another and the Join card ({focusRings})",
                () => suggested > 0 && suggested <= 3 && focusRings == 2);
            check($"wizard ({(dark ? "dark" : "light")}): no words cut short ({string.Join(" | ", cut)})",
                () => cut.Count == 0);
        }

        static ProjectWizardModel Wizard(ProjectWizardModel.Start start, string? link = null) =>
            new(true, start, link) { SignedInOverride = true };
    }

    /// <summary>A test host that serves one page and finds everything else missing.</summary>
    private sealed class SiteStandIn : HttpMessageHandler
    {
        /// <summary>The site's apple-touch-icon, a square PNG with a rounded mark on its own colour.</summary>
        public static readonly byte[] Touch = MakeTouch();

        /// <summary>What the app asked for, in order.</summary>
        public readonly List<string> Asked = [];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            lock (Asked) Asked.Add(uri.AbsoluteUri);
            if (uri.Host == Site && uri.AbsolutePath == "/")
                return Page(new StringContent(
                    // The favicon first and small, so picking by order instead of by size shows here at once.
                    "<html><head><link rel=\"icon\" href=\"/favicon-16.png\" sizes=\"16x16\">" +
                    "<link rel=\"apple-touch-icon\" href=\"/touch.png\"></head></html>", Encoding.UTF8, "text/html"),
                    request);
            // The touch icon answers after a pause, as a real server's might.
            if (uri.Host == Site && uri.AbsolutePath == "/touch.png")
            {
                await Task.Delay(400, cancellationToken);
                return Page(new ByteArrayContent(Touch), request);
            }
            if (uri.Host == Bare && uri.AbsolutePath == "/")
                return Page(new StringContent("<html></html>", Encoding.UTF8, "text/html"), request);
            // Every other icon path is missing, as it is for a site with none, or none this finds.
            return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound) { RequestMessage = request };
        }

        /// <summary>An icon path's answer, with its request attached as the message handler expects.</summary>
        private static HttpResponseMessage Page(HttpContent content, HttpRequestMessage request) =>
            new(System.Net.HttpStatusCode.OK) { Content = content, RequestMessage = request };

        /// <summary>Bytes PNG-encoded, as a real site's apple-touch-icon is.</summary>
        private static byte[] MakeTouch()
        {
            using var bitmap = new SKBitmap(new SKImageInfo(180, 180, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(new SKColor(99, 91, 255));
                using var mark = new SKPaint { Color = SKColors.White, IsAntialias = true };
                canvas.DrawRoundRect(new SKRect(50, 50, 130, 130), 18, 18, mark);
            }
            return Exporter.Png(bitmap, false)!;
        }
    }
}
