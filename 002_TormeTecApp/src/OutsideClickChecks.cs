using TormeTec.App.Canvas;

namespace TormeTec.App;

/// <summary>
/// A card that asks a question over a window answers the safe way when the person clicks outside it
/// (or the window under it goes): the shot stays where it is, the answer is given once, and nothing
/// pressed after it answers again.
/// </summary>
internal static class OutsideClickChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var answers = new List<(bool Move, bool Always)>();
        var card = new SiteRouteCardWindow("tormetec.example", "project-outside", "", false, (move, always) => answers.Add((move, always)));
        IOutsideCancel outside = card;
        outside.CancelFromOutside();
        outside.CancelFromOutside();
        card.Press(System.Windows.Input.Key.Enter);
        check($"outside click: the route card keeps the shot where it is, and answers once ({answers.Count})", () =>
            answers.Count == 1 && !answers[0].Move && !answers[0].Always);
        card.Close();

        var always = new List<(bool Move, bool Always)>();
        var second = new SiteRouteCardWindow("tormetec.example", "project-outside", "", true, (move, a) => always.Add((move, a)));
        second.AlwaysSwitch.IsChecked = true;
        ((IOutsideCancel)second).CancelFromOutside();
        check("outside click: with Always on it still keeps the shot where it is, and says Always was on", () =>
            always.Count == 1 && !always[0].Move && always[0].Always);
        second.Close();

        var feedback = new List<bool>();
        var asked = new SiteRouteCardWindow("tormetec.example", "", "", false, (move, _) => feedback.Add(move), feedback: true);
        var quiet = asked.QuietBox?.IsChecked;
        ((IOutsideCancel)asked).CancelFromOutside();
        check("outside click: the Feedback card is not sent, and its don't-ask box is left as it was", () =>
            feedback.SequenceEqual([false]) && asked.QuietBox?.IsChecked == quiet);
        asked.Close();

        // Against that, a deliberate answer is taken as given.
        var moved = new List<bool>();
        var chosen = new SiteRouteCardWindow("tormetec.example", "project-outside", "", false, (move, _) => moved.Add(move));
        chosen.Press(System.Windows.Input.Key.Enter);
        ((IOutsideCancel)chosen).CancelFromOutside();
        check("outside click: after a real answer, a click outside changes nothing", () => moved.SequenceEqual([true]));
        chosen.Close();
    }
}
