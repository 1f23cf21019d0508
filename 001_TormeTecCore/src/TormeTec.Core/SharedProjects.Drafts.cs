using System;

namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    /// <summary>Whether a shot sits in its shared project as a draft: captured there while the
    /// project starts new screenshots as drafts (or into Feedback), seen only here until it is
    /// shared.</summary>
    public bool IsDraft(string? name) => name is not null && drafts.Contains(name);

    /// <summary>
    /// Share a draft with the rest of its project: it stops waiting here, the people in the
    /// project are told a shot is coming, and the next round takes it up like any other capture.
    /// False when the shot is not a draft.
    /// </summary>
    public bool ShareDraft(string name)
    {
        if (!drafts.Remove(name)) return false;
        if (names.TryGetValue(name, out var project))
            SayShot(project, name, ShotSize(name), false);
        Save();
        host.Changed(Array.Empty<string>(), Array.Empty<string>());
        Log("projects: a draft was shared with its project");
        return true;
    }
}
