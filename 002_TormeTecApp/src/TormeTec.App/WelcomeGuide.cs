using System.Collections.Generic;

namespace TormeTec.App;

/// <summary>
/// The welcome guide's steps and words, without the window: the three steps Windows has of the
/// Mac's guide, what each is called, and how far someone has got, read from the settings.
/// </summary>
static class WelcomeGuide
{
    /// <summary>
    /// Title, Body, IsDone and Summary give every step that is neither Shortcut nor Talk the
    /// Coder's words, through their default arm. A step added here needs an arm in each of them,
    /// and a place in Steps, before the guide shows it.
    /// </summary>
    public enum Step
    {
        /// <summary>The capture shortcut: kept as it is, or changed.</summary>
        Shortcut,

        /// <summary>Talk instead of typing: switched on, or passed for now.</summary>
        Talk,

        /// <summary>Where a shot goes with Ctrl+Enter: an AI coder, a work app or a web app.</summary>
        Coder,
    }

    /// <summary>The steps in the order the guide opens them.</summary>
    public static readonly IReadOnlyList<Step> Steps = [Step.Shortcut, Step.Talk, Step.Coder];

    /// <summary>A step's heading, in the Mac's words.</summary>
    public static string Title(Step step) => step switch
    {
        Step.Shortcut => "Pick your shortcut",
        Step.Talk => "Talk instead of typing",
        _ => "Pick where your shots go",
    };

    /// <summary>The line under a step's heading while it is open.</summary>
    public static string Body(Step step) => step switch
    {
        Step.Shortcut => "Press it anywhere to take a screenshot and mark it up.",
        Step.Talk => "Hold a key and talk: your words are typed where the caret is, in the canvas or any app.",
        _ => "Ctrl+Enter on the canvas pastes the shot straight into it.",
    };

    /// <summary>What a coder that runs in a terminal says of itself: only where it runs.</summary>
    public static string TerminalNote(string terminal) => "in " + terminal;

    /// <summary>How far the guide has got: what was kept, passed or picked, and whether the shortcut answers.</summary>
    public sealed record Progress(bool ShortcutKept, bool ShortcutWorks, bool TalkOn, bool TalkPassed, bool CoderPicked)
    {
        /// <summary>Read from the settings, with whether the shortcut is registered now.</summary>
        public static Progress Read(bool shortcutWorks) => new(Prefs.OnboardingShortcutKept, shortcutWorks,
            Prefs.OnboardingMicOK, Prefs.OnboardingMicSkipped, Prefs.OnboardingCoderPicked);

        /// <summary>Whether a step is ticked.</summary>
        public bool IsDone(Step step) => step switch
        {
            Step.Shortcut => ShortcutKept,
            Step.Talk => TalkOn || TalkPassed,
            _ => CoderPicked,
        };

        /// <summary>The first step not ticked yet; null once every one is.</summary>
        public Step? Current => Steps.Where(s => !IsDone(s)).Select(s => (Step?)s).FirstOrDefault();

        /// <summary>How many steps are ticked.</summary>
        public int DoneCount => Steps.Count(IsDone);

        /// <summary>
        /// The line a ticked step shows under its heading. <paramref name="works"/> is whether what was
        /// chosen answers (the shortcut registered, talk available here); <paramref name="chosen"/> names it
        /// (the keys, the talk key, the coder). Nothing while the step is not ticked.
        /// </summary>
        public string Summary(Step step, bool works, string chosen)
        {
            // Empty means no line: the card then shows no summary, and its accessible name is the
            // title alone. A ticked coder step never returns empty, since no chosen app reads as
            // "Only copied".
            if (!IsDone(step)) return "";
            // Passed wins over on: with TalkOn and TalkPassed both set, the step reads as off.
            return step switch
            {
                Step.Shortcut => works ? chosen + ", anywhere" : chosen + " doesn’t answer. Change it in Settings",
                Step.Talk => TalkPassed || !TalkOn ? "Off for now. Switch it on any time in Settings"
                    : works ? "On. Hold " + chosen + " and talk" : "On, once this PC can listen",
                _ => chosen.Length == 0 ? "Only copied" : "Ctrl+Enter pastes into " + chosen,
            };
        }
    }
}
