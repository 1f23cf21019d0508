/*
 * Why talking cannot go ahead, and the sentence to show for it. Detail is appended only for
 * GettingModel and for Failed (the default arm); EndsHold is true for every kind.
 */
namespace TormeTec.App.Talk;

sealed record TalkProblem(TalkProblem.Kinds Kind, string Detail = "")
{
    public enum Kinds { MicrophoneOff, NoMicrophone, NeedsModel, GettingModel, Failed }

    public bool EndsHold => true;

    /// <summary>
    /// The NeedsModel text quotes the size of Prefs.TalkModel, not of any model held by this
    /// record.
    /// </summary>
    public string Message(TormeTec.Core.TalkKey key) => Kind switch
    {
        Kinds.MicrophoneOff =>
            "The microphone is off for desktop apps. Turn it on in Windows Settings > Privacy & " +
            "security > Microphone.",
        Kinds.NoMicrophone     => "No microphone found.",
        Kinds.NeedsModel       =>
            "Talk to annotate turns speech into text on this PC. It needs Whisper's speech model " +
            $"once: {Prefs.TalkModel.SizeText}, from Hugging Face.",
        Kinds.GettingModel     => "Getting the speech model… " + Detail,
        _                      => "Could not listen: " + Detail,
    };
}
