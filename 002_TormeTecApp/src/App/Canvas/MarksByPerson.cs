/*
 * Builds a titled list of people, one row each with a face, a name, a mark count and a switch that
 * shows or hides that person's marks for the project. The rows are built once from the list given
 * to the constructor. Flipping a switch only reports to Sharing.SetHidden and does not redraw the
 * row, so a caller uses Same to tell whether a fresh list differs and the panel must be rebuilt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TormeTec.App.Projects.Shared;

namespace TormeTec.App.Canvas;

/// "Marks by person", with a switch for each person.
internal sealed class MarksByPerson : StackPanel
{
    /// <summary>
    /// Same relies on the record's value equality: two lists match only if every field of every
    /// person matches, in the same order.
    /// </summary>
    public sealed record Person(string Acct, string Name, string Email, bool You, int Marks, bool Hidden);

    readonly string project;
    readonly List<Person> people;

    public MarksByPerson(string project, List<Person> people)
    {
        this.project = project;
        this.people = people;
        Margin = new Thickness(0, 10, 0, 0);
        Children.Add(new TextBlock { Text = "Marks by person", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var p in people)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var face = ProjectStrip.PersonFace(p.Acct, p.Name, p.Email, 22);
            // A hidden person's face is dimmed to 0.4 opacity, and their name to 0.6.
            face.Opacity = p.Hidden ? 0.4 : 1;
            face.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(face, Dock.Left);
            // The switch is this person's marks. It is on, and a hidden person's switch is off.
            // The hiding is per person, on this computer.
            var toggle = new MacSwitch { IsChecked = !p.Hidden, Margin = new Thickness(8, 0, 0, 0), ToolTip = p.Hidden ? "Show " + (p.You ? "your" : p.Name + "’s") + " marks" : "Hide " + (p.You ? "your" : p.Name + "’s") + " marks on this computer. Nothing is deleted" };
            AutomationProperties.SetName(toggle, "Show " + (p.You ? "your" : p.Name + "’s") + " marks");
            var person = p.Acct;
            // IsChecked != true counts an unset switch as off, so that person becomes hidden; the
            // account string is captured so each handler reports its own row's person.
            toggle.Click += (_, _) => Sharing.SetHidden(person, toggle.IsChecked != true, project);
            DockPanel.SetDock(toggle, Dock.Right);
            var line = new StackPanel { Children = {
                new TextBlock { Text = p.You ? "You" : p.Name, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Opacity = p.Hidden ? 0.6 : 1 },
                new TextBlock { Text = p.Hidden ? "Hidden here" : (p.Marks == 1 ? "1 mark" : p.Marks + " marks"), FontSize = 11, Opacity = 0.6 }
            } };
            row.Children.Add(face);
            row.Children.Add(toggle);
            row.Children.Add(line);
            Children.Add(row);
        }
        // The note below the rows appears only when at least one person is hidden.
        if (people.Any(p => p.Hidden))
            Children.Add(new TextBlock { Text = "Hidden marks stay in the shot. Copy and Send leave them out.", FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap });
    }

    public bool Same(string p, List<Person> now) => p == project && people.SequenceEqual(now);

    public IReadOnlyList<Person> People => people;
}
