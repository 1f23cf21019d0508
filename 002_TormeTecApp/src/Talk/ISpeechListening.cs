/*
 * A speech-listener contract: callers set four callbacks and drive it through Start, Finish and
 * Cancel.
 */
using System;

namespace TormeTec.App.Talk;

internal interface ISpeechListening
{
    Action<string> OnHeard { get; set; }

    Action<float> OnLevel { get; set; }

    Action<TalkProblem> OnProblem { get; set; }

    Action<string> OnLanguage { get; set; }

    void Start();

    bool Ready { get; }

    void Finish(Action<string> done);

    void Cancel();
}
