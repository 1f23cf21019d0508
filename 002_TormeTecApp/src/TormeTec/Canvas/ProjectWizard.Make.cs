using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class ProjectWizardModel
{
    /// <summary>
    /// Makes the project the wizard was filled in for. Signed in, it is a shared project made on
    /// the server, with the people invited and its picture set; signed out, it is a project kept on
    /// this computer alone. The picture found for it goes with it either way.
    /// </summary>
    async Task<ProjectWizard.Made> Make(IReadOnlyList<InviteRows.Invitee> people)
    {
        string name = Name.Trim();
        if (SignedIn && Sharing.Store is { } store)
        {
            var project = await store.Create(name)
                ?? throw new InvalidOperationException("The server made no project.");
            var emails = people.Select(p => p.Email).Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (emails.Count > 0) await store.Invite(project.Id, emails, "");
            if (Icon is { } sharedIcon) ProjectImages.Set(sharedIcon, project.Id);
            Sharing.Nudge(0.3);
            AppLog.Write($"projects: a shared project made, {emails.Count} invited");
            return new ProjectWizard.Made(project.Id, project.Name, true, emails);
        }
        var local = ShelfStore.AddProject(name)
            ?? throw new InvalidOperationException("The project could not be kept.");
        if (Icon is { } icon) ProjectImages.Set(icon, local.Id);
        AppLog.Write("projects: a project made on this computer");
        return new ProjectWizard.Made(local.Id, local.Name, false, []);
    }
}
