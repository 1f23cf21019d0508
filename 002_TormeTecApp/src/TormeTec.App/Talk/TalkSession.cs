using System.Diagnostics;
using TormeTec.App.Canvas;
using TormeTec.Core;

namespace TormeTec.App.Talk;

/// <summary>
/// One press of the talk key, and the listening behind it, while TormeTec is
/// drawing.
/// </summary>
internal sealed class TalkSession
{
    // What starts the listening. Settable, so a test can swap the microphone for
    // recorded speech.
    public static Func<ISpeechListening> MakeListener { get; set; } = () => new WhisperListener();

    private static readonly Stopwatch clock = Stopwatch.StartNew();

    private readonly Func<CanvasController> canvas;
    private readonly ITalkView? view;
    private ISpeechListening? listener;
    private readonly System.Windows.Threading.DispatcherTimer? badgeDue;
    private TalkHold hold = new(Prefs.TalkKey);
    private string latest = "";

    public TalkSession(Func<CanvasController> canvas, ITalkView? view)
    {
        this.canvas = canvas;
        this.view = view;
        if (view is not null)
        {
            // The badge waits 0.18 s and shows only if the key is still held and the listener is
            // ready, so a quick tap never flashes it.
            badgeDue = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.18) };
            badgeDue.Tick += (_, _) =>
            {
                badgeDue.Stop();
                if (hold.IsHolding && listener is { Ready: true }) view.ShowBadge();
            };
        }
    }

    public static double Now => clock.Elapsed.TotalSeconds;
    public bool IsHolding => hold.IsHolding;

    /// <summary>True while the talk is open without a key held down: dictation, until ended.</summary>
    public bool IsLatched { get; private set; }

    /// <summary>True while a listener is running.</summary>
    public bool IsListening => listener is not null;

    /// <summary>Opens a latched talk, or ends the one that is open.</summary>
    public void Toggle()
    {
        if (IsLatched) { SetLatched(false); End(); return; }
        if (!Prefs.TalkEnabled || !canvas().CanTalk || hold.IsHolding) return;
        SetLatched(true);
        Begin();
        // The start failed (a speech problem), and Begin put up its own notice.
        if (listener is null) { SetLatched(false); return; }
        if (listener.Ready) view?.ShowBadge();
    }

    private void SetLatched(bool on)
    {
        IsLatched = on;
        view?.Latched(on);
    }

    /// <summary>
    /// A key went down. Returns true when the hook should swallow it: a
    /// modifier that is the talk key, or Esc and Return ending a latched talk.
    /// </summary>
    public bool KeyDown(int vk, IReadOnlyCollection<int> down, double time)
    {
        if (TalkKeys.IsModifier(vk)) return Modifier(vk, down, time);
        if (IsLatched)
        {
            // Esc discards the latched talk, and Return commits it.
            if (vk == 27 /* Esc */) { SetLatched(false); Cancel(); return true; }
            if (vk == 13 /* Return */) { SetLatched(false); End(); return true; }
            // Other keys pass through while latched and never reach the hold.
            return false;
        }
        Act(hold.KeyPressed(time));
        return false;
    }

    public bool KeyUp(int vk, IReadOnlyCollection<int> down, double time)
        => TalkKeys.IsModifier(vk) && Modifier(vk, down, time);

    /// <summary>
    /// A modifier went down or up. Returns true when it is the talk key while
    /// the talk is or was being held.
    /// </summary>
    private bool Modifier(int vk, IReadOnlyCollection<int> down, double time)
    {
        if (!hold.IsHolding)
        {
            if (!Prefs.TalkEnabled || !canvas().CanTalk) return false;
            // The key is read from Prefs only between holds, so a preference change during a hold
            // does not switch keys halfway.
            hold.Key = Prefs.TalkKey;
        }
        var key = hold.Key;
        bool wasHolding = hold.IsHolding;
        Act(hold.Modifier(vk, down.Contains(TalkKeys.Code(key)),
                          TalkKeys.Alone(key, down), time));
        // The release is swallowed too, because wasHolding is still true when the hold ends on it.
        return vk == TalkKeys.Code(key) && (wasHolding || hold.IsHolding);
    }

    /// <summary>Tells the hold that something interrupted it.</summary>
    public void Interrupted() => Act(hold.Interrupted(Now));

    private void Act(TalkHold.Action? action)
    {
        switch (action)
        {
            case TalkHold.Action.Begin:
                // A held talk takes over from a latched one.
                SetLatched(false);
                Begin();
                break;
            case TalkHold.Action.End:
                End();
                break;
            case TalkHold.Action.Cancel:
                Cancel();
                break;
        }
    }

    private void Begin()
    {
        // A key can go down while the previous talk is still being put down: the
        // new talk wins, and the old one's words are kept rather than thrown away.
        Settle();
        // Reset so that a later Settle commits only this press's words, never the previous talk's.
        latest = "";
        var newListener = MakeListener();
        // The listener is stored before its handlers and Start run, so a problem raised during
        // Start finds itself current and can clear it. The check after Start depends on that.
        listener = newListener;
        newListener.OnHeard = text =>
        {
            // Only the newest press's words are shown.
            if (!ReferenceEquals(listener, newListener)) return;
            latest = text;
            hold.HeardWords();
            canvas().TalkHeard(text);
            view?.PlaceBadge();
        };
        newListener.OnLevel = level =>
        {
            if (ReferenceEquals(listener, newListener)) view?.Level(level);
        };
        newListener.OnLanguage = name =>
        {
            if (!ReferenceEquals(listener, newListener)) return;
            view?.Language(name);
            AppLog.Write("talk: hearing " + name);
        };
        newListener.OnProblem = problem =>
        {
            if (ReferenceEquals(listener, newListener)) Met(problem);
        };
        // Held talks report their key, while latched ones report null.
        canvas().TalkHeld = hold.IsHolding ? hold.Key : null;
        canvas().TalkBegan();
        AppLog.Write("talk: listening");
        newListener.Start();
        // The engine met a problem that ended the listening before it started:
        // a notice is up already, and the badge must not come up behind it.
        if (!ReferenceEquals(listener, newListener)) return;
        badgeDue?.Stop();
        badgeDue?.Start();
    }

    private void End()
    {
        HideBadge();
        canvas().TalkHeld = null;
        if (listener is not { } l) return;
        l.Finish(text =>
        {
            // Finish may call back late. By then a newer Begin may have replaced the listener, and
            // that talk must not be ended here.
            if (!ReferenceEquals(listener, l)) return; // a newer press owns the talk now
            listener = null;
            // Only the word count is logged, not the words.
            AppLog.Write($"talk: heard {text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length} words");
            canvas().TalkEnded(text);
        });
    }

    private void Cancel()
    {
        HideBadge();
        canvas().TalkHeld = null;
        if (listener is not { } l) return;
        listener = null;
        l.Cancel();
        canvas().TalkEnded(null);
    }

    /// <summary>Ends the talk that was in progress, committing the words it
    /// already has. Called when a new one begins.</summary>
    private void Settle()
    {
        if (listener is not { } l) return;
        // Cleared before Cancel, so any callback the old listener fires while cancelling fails its
        // ReferenceEquals check and is ignored.
        listener = null;
        l.Cancel();
        canvas().TalkEnded(latest);
    }

    /// <summary>
    /// Ends the talk at once, without committing what was heard.
    /// </summary>
    public void Drop()
    {
        SetLatched(false);
        HideBadge();
        // The action Interrupted returns is not acted on. The listener is cancelled directly below
        // instead.
        hold.Interrupted(Now);
        canvas().TalkHeld = null;
        listener?.Cancel();
        listener = null;
    }

    /// <summary>A problem the listener met: shown, and ending the talk when it must.</summary>
    private void Met(TalkProblem problem)
    {
        AppLog.Write($"talk: {problem.Kind} {problem.Detail}");
        view?.Problem(problem);
        if (!problem.EndsHold) return;
        // Drop does not tell the canvas the talk ended, so it is done here.
        Drop();
        canvas().TalkEnded(null);
    }

    private void HideBadge()
    {
        badgeDue?.Stop();
        view?.HideBadge();
    }

    /// <summary>Presses or releases the talk key, for tests.</summary>
    public void KeyForTest(bool down, double time)
    {
        int vk = TalkKeys.Code(Prefs.TalkKey);
        if (down) KeyDown(vk, new[] { vk }, time);
        else KeyUp(vk, Array.Empty<int>(), time);
    }

    /// <summary>Presses a key that is not the talk key, for tests.</summary>
    public void OtherKeyForTest(double time) => Act(hold.KeyPressed(time));
}
