using TormeTec.App.Projects.Shared;

namespace TormeTec.App.Canvas;

internal sealed partial class ProjectWizardModel
{
    /// <summary>A wizard opening where <paramref name="start"/> says: the choice, the name, or the
    /// link. <paramref name="link"/> is a project link at hand (on the clipboard, or handed over):
    /// the choice then has the Join card picked, and the join step opens with it filled in.
    /// <paramref name="forPictures"/> makes the version drawn for screenshots, which looks up no
    /// icon, checks no link and suggests nobody it was not given.</summary>
    public ProjectWizardModel(bool forPictures, Start start, string link = null)
    {
        ForPictures = forPictures;
        StartedAt = start;
        ClipboardLink = string.IsNullOrWhiteSpace(link) ? null : link.Trim();
        Step = FirstStep;
        if (!forPictures) People = Collaborators(Sharing.Store);
        if (start == Start.Join && ClipboardLink is { } given) Link = given;
        Current = start == Start.Choice && ClipboardLink is not null ? Focus.ChoiceJoin : FirstFocus;
    }
}
