using TormeTec.Core;

namespace TormeTec.App.Talk;

/// <summary>
/// One hold of the talk key, from the press to the release: when it is talking, and whether the
/// words are kept or taken back when it ends. A tap, or the key with another key, is not talking.
/// </summary>
internal sealed class TalkHold
{
    /// <summary>What the talk should do after a key went down or up.</summary>
    public enum Action
    {
        /// <summary>The key went down alone: listening starts.</summary>
        Begin,
        /// <summary>The key was let go after talking: what was heard goes in.</summary>
        End,
        /// <summary>It was a tap or a shortcut after all: nothing goes in.</summary>
        Cancel,
    }

    /// <summary>A release sooner than this after the press, with nothing heard yet, was a tap.</summary>
    public const double TapSeconds = 0.3;

    /// <summary>
    /// Time of the press that began the hold, in seconds on the caller's clock.
    /// </summary>
    private double since;
    private bool heard;

    public TalkHold(TalkKey key) => Key = key;

    /// <summary>The key this hold listens for; changed only between holds.</summary>
    public TalkKey Key { get; set; }

    /// <summary>True from the press that began talking until the hold ends.</summary>
    public bool IsHolding { get; private set; }

    /// <summary>The listener heard words during this hold: letting go or an interruption keeps them.</summary>
    public void HeardWords()
    {
        // Only counts while holding, so words after a hold ended never mark the next one. Begin
        // clears the mark as well.
        if (IsHolding) heard = true;
    }

    /// <summary>
    /// A modifier went down or up. <paramref name="keyDown"/> says whether the talk key is down
    /// now, and <paramref name="alone"/> whether no other modifier is.
    /// </summary>
    /// <returns>What the talk should do, or null for nothing.</returns>
    public Action? Modifier(int vk, bool keyDown, bool alone, double time)
    {
        if (!IsHolding)
        {
            // Only the talk key going down with no other modifier begins. Every other modifier
            // event outside a hold is ignored.
            if (vk != TalkKeys.Code(Key) || !keyDown || !alone) return null;
            IsHolding = true;
            heard = false;
            since = time;
            return Action.Begin;
        }
        // While holding, vk is not checked: keyDown alone tells whether the talk key is still
        // down. Held 0.2 s with nothing heard gives Cancel; 0.3 s or more gives End.
        if (!keyDown)
        {
            IsHolding = false;
            return heard || time - since >= TapSeconds ? Action.End : Action.Cancel;
        }
        // Another modifier joined the talk key: a shortcut, unless the talking was under way.
        return alone ? null : Stop();
    }

    /// <summary>A key that is no modifier went down: with the talk key held, it is a shortcut.</summary>
    /// <returns>What the talk should do, or null for nothing.</returns>
    public Action? KeyPressed(double time) => IsHolding ? Stop() : null;

    /// <summary>Something took the keys away mid-hold (the window lost focus, the talk was dropped).</summary>
    /// <returns>What the talk should do, or null when nothing was held.</returns>
    public Action? Interrupted(double time) => IsHolding ? Stop() : null;

    /// <summary>Ends the hold early: words already heard are kept, a hold with none is taken back.</summary>
    private Action Stop()
    {
        // The hold ends here, so the talk key's later release finds nothing held and returns null.
        IsHolding = false;
        return heard ? Action.End : Action.Cancel;
    }
}
