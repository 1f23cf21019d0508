/*
 * A talk view contract: show, hide and place a badge, and report level, problems, latch state and
 * language.
 */
namespace TormeTec.App.Talk;

internal interface ITalkView
{
    void ShowBadge();

    void HideBadge();

    void Level(float level);

    void PlaceBadge();

    void Problem(TalkProblem problem);

    void Latched(bool on);

    void Language(string name);
}
