using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.App.Capture;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;
using static TormeTec.Core.InviteRows;

namespace TormeTec.App.Canvas;

/// <summary>
/// The clipboard image check lives in <see cref="Pictures"/>, and the
/// singles — Moving, the Feedback question — are checked by the files
/// they touch. What the editor test can't see: the purple of the wizard,
/// the Feedback card and the "Move this screenshot to:" picker, and the
/// multi-person form's rows.
/// </summary>
static class DialogsChecks
{
    static Action<string, Func<bool>> check = static (_, _) => { };

    private static void Check(string name, Func<bool> test) =>
        check("dialogs: " + name, test);

    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        DialogsChecks.check = check;
        try
        {
            Shades();
            Swap();
            Rows(folder);
            WizardCancel();
            Change();
        }
        catch (Exception e) when (e is
            InvalidOperationException or NullReferenceException or ArgumentException or System.Collections.Generic.KeyNotFoundException or System.IO.IOException)
        {
            Check("the checks ran to the end (" + e.GetType().Name + ": " + e.Message + ")",
                static () => false);
        }
    }

    /// <summary>
    /// The wizard's cards sit on the work place: the purple and its
    /// hills. Measured on a window the card shows over, which keeps
    /// the pinned screen out of it.
    /// </summary>
    private static void Shades()
    {
        Window owner = new()
        {
            Width = 800, Height = 600, Left = -20000, Top = -20000,
            ShowInTaskbar = false, ShowActivated = false,
            WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.Manual,
            Title = "TormeTec™ check"
        };
        owner.Show();
        System.Collections.Generic.List<string> seen = [];
        try
        {
            foreach (string what in new[] { "wizard", "picker", "route card", "feedback card" })
            {
                SignInShade shade = SignInShade.ForCard(owner, what);
                // The curve sizes itself from its own layout hook; the
                // window measures and arranges the root, and the curve
                // has to follow for its line to be there.
                Decorator? border = shade.Content as Border;
                border?.Measure(new Size(800, 600));
                border?.Arrange(new Rect(0, 0, 800, 600));
                border?.UpdateLayout();
                int sky = (border?.Child as Grid)?.Children.Count ?? 0;
                seen.Add(what + ": " + (shade.IsPurple ? "purple" : "grey")
                    + (shade.Blurs ? ", blurred" : "") + ", " + sky + " sky");
                if (!shade.IsPurple || shade.Blurs || sky != 1 ||
                    !ReferenceEquals(shade.Owner, owner))
                    seen.Add("!");
                shade.Close();
            }
        }
        finally
        {
            owner.Close();
        }
        Check("the wizard, Move this screenshot to:, the Feedback question and the feedback card sit on the purple with its hills ("
            + string.Join("; ", seen) + ")",
            () => seen.Count == 4 && SignInShade.CardsShaded.Count >= 4
                && SignInShade.CardsShaded.Values.All(static p => p));
    }

    /// <summary>
    /// The Invite step's collection of people — a two-column form, label
    /// always above field, "+ Add another user" under it, and its every
    /// row allocated. The collection is the model's; the rows shown in
    /// dark theme too, so a second look at light reads as it should.
    /// </summary>
    // A wizard with its rows, for the picture and every check.
    private static ProjectWizardModel People(params Row[] rows)
    {
        ProjectWizardModel model = new(forPictures: true, ProjectWizardModel.Start.Create)
        {
            SignedInOverride = true,
            Name = "Checkout redesign"
        };
        model.ShowForPicture(ProjectWizardModel.Steps.People, ProjectWizardModel.Icons.None, "", null);
        model.SetRows(rows);
        return model;
    }

    /// <summary>
    /// The swap: an email in the Name box moves to Email as the keyboard
    /// leaves, not while it's being typed — the deliberate gap guards the
    /// retype. The name arrives the other way. Both wanted, neither alone
    /// is the other's retype.
    /// </summary>
    private static void Swap()
    {
        ProjectWizardModel model = People(new Row("dana@studio.example", ""));
        ProjectWizardView view = new(model, dark: false);
        model.MoveTo(ProjectWizardModel.Focus.RowName(0));
        model.MoveTo(ProjectWizardModel.Focus.RowEmail(0));
        Check("swap: an email typed in Name moves to Email as the keyboard leaves, and the keyboard goes back to Name ("
            + model.Rows[0] + ", on " + model.Current + ")",
            () => model.Rows[0] == new Row("", "dana@studio.example")
                && model.Current == ProjectWizardModel.Focus.RowName(0)
                && view.RowName(0).Text == "" && view.RowEmail(0).Text == "dana@studio.example");
        model.SetRows([new("", "Dana Levi")]);
        model.MoveTo(ProjectWizardModel.Focus.RowEmail(0));
        model.Tab(forward: true);
        Check("swap: a name typed in Email moves to Name as the keyboard leaves (Tab), and the keyboard goes back to Email ("
            + model.Rows[0] + ", on " + model.Current + ")",
            () => model.Rows[0] == new Row("Dana Levi", "")
                && model.Current == ProjectWizardModel.Focus.RowEmail(0)
                && view.RowName(0).Text == "Dana Levi");
        model.SetRows([new("dana@studio.example", "Dana Levi")]);
        model.MoveTo(ProjectWizardModel.Focus.RowName(0));
        model.MoveTo(ProjectWizardModel.Focus.AddAnother);
        Check("swap: both in each other's boxes trade places (" + model.Rows[0] + ")",
            () => model.Rows[0] == new Row("Dana Levi", "dana@studio.example"));
        model.SetRows([new("Dana", "dana@studio.example")]);
        model.MoveTo(ProjectWizardModel.Focus.RowName(0));
        model.MoveTo(ProjectWizardModel.Focus.RowEmail(0));
        model.MoveTo(ProjectWizardModel.Focus.AddAnother);
        Check("swap: each in its own box, nothing moves and the keyboard goes on ("
            + model.Rows[0] + ", on " + model.Current + ")",
            () => model.Rows[0] == new Row("Dana", "dana@studio.example")
                && model.Current == ProjectWizardModel.Focus.AddAnother);
    }

    private static void Rows(string folder)
    {
        foreach (bool dark in new[] { false, true })
        {
            ProjectWizardView view = new(People(
                new("Dana Levi", "dana@studio.example"), new("Lee Park", "lee@park.example")), dark);
            view.Measure(new Size(500, double.PositiveInfinity));
            view.Arrange(new Rect(view.DesiredSize));
            view.UpdateLayout();
            if (!dark)
            {
                // Each label above its own field, not beside it the way
                // the column ends up laid out; added as they come. The
                // two labels read "Name" and "Email" — once per column,
                // X aligned, not one line over both fields nor on the
                // lines between.
                System.Collections.Generic.List<string> problems = [];
                for (int row = 0; row < 2; row++)
                {
                    TextBox name = view.RowName(row), email = view.RowEmail(row);
                    StackPanel? column = (name.Parent as FrameworkElement)?.Parent as StackPanel;
                    System.Collections.Generic.List<string> labels =
                        column?.Children.OfType<TextBlock>().Select(static t => t.Text).ToList() ?? [];
                    Point nameAt = name.TransformToAncestor(view).Transform(new Point(0, 0));
                    Point emailAt = email.TransformToAncestor(view).Transform(new Point(0, 0));
                    if (!labels.SequenceEqual(new[] { "Name", "Email" }))
                        problems.Add("row " + (row + 1) + " labels " + string.Join("/", labels));
                    if (emailAt.Y < nameAt.Y + name.ActualHeight || Math.Abs(emailAt.X - nameAt.X) > 0.5)
                        problems.Add("row " + (row + 1) + ": Email not under Name");
                    if (column?.Children.IndexOf(name.Parent as FrameworkElement) != 1)
                        problems.Add("row " + (row + 1) + ": the Name label isn't above its field");
                    if (UIElementAutomationPeer.CreatePeerForElement(column!.Children[0]) is not null)
                        problems.Add("a label is read aloud");
                    if (AutomationProperties.GetName(email) != "Email of person " + (row + 1))
                        problems.Add("row " + (row + 1) + ": email's name");
                }
                Check("rows: Name and Email labels above their own fields, Email on the line under Name, the fields keep their names ("
                    + (problems.Count == 0 ? "all" : string.Join("; ", problems)) + ")",
                    () => problems.Count == 0);
                // The "Add another user" capsule: under the two columns,
                // a purple fill, tab reachable, the reach ring the rest
                // of the card's buttons have.
                Button add = view.AddAnotherButton;
                Check("rows: a glass purple \"" + AutomationProperties.GetName(add)
                    + "\" with the capsule's focus ring, under the fields ("
                    + add.ActualWidth.ToString("0") + "x" + add.ActualHeight.ToString("0") + ")",
                    () => AutomationProperties.GetName(add) == "Add another user"
                        && ReferenceEquals(add.FocusVisualStyle, KeyboardReach.CapsuleRing())
                        && add.Content is Border capsule && capsule.Background is SolidColorBrush
                        && Math.Abs(capsule.CornerRadius.TopLeft - capsule.ActualHeight / 2) < 0.5
                        && add.Margin.Left == 34
                        && add.IsTabStop);
            }
            string file = dark ? "dialogs-invite-rows-dark.png" : "dialogs-invite-rows.png";
            ProjectChecks.SavePicture(view, 500, double.NaN, folder, file);
        }
        Check("rows: the Invite step's pictures are written (dialogs-invite-rows, -dark)",
            () => File.Exists(Path.Combine(folder, "dialogs-invite-rows.png"))
                && File.Exists(Path.Combine(folder, "dialogs-invite-rows-dark.png")));
    }

    /// <summary>
    /// "New Project…" from the picker over a screenshot another wizard
    /// is moving: the wizard opens with its Cancel and its "Moving …"
    /// pill, and <i>keeps</i> them — the shot is moving under a project
    /// card anyway, so the wizard says so under it — and Cancel
    /// answers with nothing (nothing else is asked about), never a
    /// project.
    /// </summary>
    private static void WizardCancel()
    {
        ProjectWizard.Close();
        int cancelled = 0, made = 0;
        ProjectWizard.Show(null, dark: false,
            _ => made++,
            ProjectWizardModel.Start.Create, null, null, null, null, null,
            new ProjectWizard.Moving(1, []), () => cancelled++);
        string? pill = ProjectWizard.Showing?.View.PillText;
        ProjectWizard.Model?.Cancel();
        Check("New Project… from the picker: the wizard says the shot is moving (\"" + pill + "\"); its Cancel answers with nothing",
            () => pill == "Moving 1 screenshot" && cancelled == 1 && made == 0
                && !ProjectWizard.IsOpen);
        ProjectWizard.Close();
    }

    /// <summary>
    /// The shortcut window's one Change button: the purple capsule with
    /// a keyboard.
    /// </summary>
    private static void Change()
    {
        WelcomeWindow window = WelcomeWindow.ForTest();
        try
        {
            window.OpenShortcutForTest();
            Button change = window.ChangeButtonForTest;
            Border content = (Border)change.Content;
            StackPanel label = (StackPanel)content.Child;
            string? glyph = label.Children.OfType<TextBlock>().FirstOrDefault()?.Text;
            System.Windows.Media.Color? fill = (content.Background as SolidColorBrush)?.Color;
            Check("welcome: Change is the purple capsule with a keyboard ("
                + AutomationProperties.GetName(change) + ", fill " + fill
                + ", glyph U+" + (glyph is [var code] ? ((int)code).ToString("X4") : "?") + ")",
                () => change is { } button
                    && (AutomationProperties.GetName(button) == "Change" || AutomationProperties.GetName(button) == "Record")
                    && fill == ImmediateSubmitCardView.ButtonFill
                    && glyph == "\uE765" && ReferenceEquals(button.FocusVisualStyle, KeyboardReach.CapsuleRing()) && button.IsTabStop);
        }
        finally
        {
            window.Close();
        }
    }
}
