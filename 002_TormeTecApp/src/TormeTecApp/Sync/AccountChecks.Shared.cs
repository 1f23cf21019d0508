using System.IO;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.App.Projects.Shared;
using TormeTec.Core;

namespace TormeTec.App.Sync;

internal static partial class AccountChecks
{
    /// <summary>Shared projects follow the account: signed in to one, its shared projects are on and kept in
    /// its own folder; another person joins one through its invite link; this computer alone has none of
    /// them; back in the account, they are there again. Against a stand-in projects server, with a pretend
    /// account whose folder starts empty. The accounts and the active one are put back afterwards.</summary>
    private static void SharedPart(Action<string, Func<bool>> check, string folder, List<CanvasWindow> windows)
    {
        var before = Accounts.Profiles.ToList();
        var active = Accounts.Active;
        var server = new ProjectsStandIn();
        var robin = new GoogleAuth.Account("robin.shared@example.com", "Robin", "");
        var robinToken = server.Account(robin.Name, robin.Email);
        var robinId = AccountsLayout.Id(robin.Email);
        var robinRoot = AccountsLayout.Root(Recents.Root, robinId);
        if (Directory.Exists(robinRoot)) Directory.Delete(robinRoot, true);
        TokenStore.Write(robinRoot, "token-" + Syncing.MacId);
        // The projects server knows Robin by its own token; this computer alone has none.
        Sharing.ForTest(true);
        Sharing.MakeTransport = _ => server.For(robinToken);
        Sharing.Token = () => Accounts.Active == robinId ? robinToken : null;
        Accounts.SetForTest(before.Concat(new[] { new AccountsLayout.Profile(robinId, robin.Email, robin.Name, "") }).ToList(), active);
        try
        {
            Login(robinId, null);
            var store = Sharing.Store;
            check($"accounts: signed in to Robin's account, shared projects are on in its own folder ({Recents.ProfileRoot})", () =>
                Sharing.On && store is not null && Recents.ProfileRoot == robinRoot);
            if (store is null) return;

            var made = Pump(store.Create("Accounts Shared Check"));
            var pid = made?.Id ?? "";
            check($"accounts: Robin makes a shared project and owns it ({made?.Name}, {made?.Role})", () =>
                made is { Role: SharedMerge.Role.Owner } && Sharing.Store?.ProjectById(pid) is not null);

            // Another person, with a history of their own, joins through the invite link.
            var link = Pump(store.InviteLink(pid));
            var samToken = server.Account("Sam", "sam.shared@example.com");
            var samDir = Path.Combine(folder, "accounts-shared-sam");
            if (Directory.Exists(samDir)) Directory.Delete(samDir, true);
            var sam = new SharedProjects(Path.Combine(samDir, "Projects", "state.json"), server.For(samToken), new ProjectsFolder(samDir), () => samToken);
            var code = link is null ? null : SharedMerge.JoinCode(link);
            var joined = code is null ? null : Pump(sam.Join(code));
            check($"accounts: someone else joins Robin's project through its invite link ({link})", () =>
                joined?.Id == pid && sam.ProjectById(pid) is not null && joined.Role != SharedMerge.Role.Owner);

            Login(null, null);
            check("accounts: on this computer alone shared projects are off and Robin's project is not listed", () =>
                !Sharing.On && Sharing.Store?.ProjectById(pid) is null && Recents.ProfileRoot == Recents.Root);

            Login(robinId, null);
            if (Sharing.Store is { } again) Pump(again.Run());
            check("accounts: back in Robin's account, its shared project is there again", () =>
                Sharing.On && Sharing.Store?.ProjectById(pid) is { Name: "Accounts Shared Check" });
        }
        finally
        {
            Accounts.SwitchTo(active, say: false);
            Accounts.SetForTest(before, active);
        }
    }
}
