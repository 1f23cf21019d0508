using TormeTec.App.Canvas;
using TormeTec.App.Projects.Shared;
using TormeTec.App.Sync;
using TormeTec.Core;

namespace TormeTec.App.History;

/// <summary>The rail's state. It holds which projects there are and which one
/// is picked, which shots are filed where or archived, and whether the list
/// shows the shots or the Archive. It also holds the shared arithmetic for
/// those folders. Everything is kept in Prefs.</summary>
internal static class ShelfStore
{
    public enum View { Shots, Archive, Trash }

    public sealed record Snapshot(HashSet<string> Archived, List<Shelves.Project> Projects, Dictionary<string, string> Filed);

    /// <summary>A project or view picked, shots arrived or moved.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Setting this always raises Changed, even when the view picked is the same.
    /// </summary>
    private static View showing;
    public static View Showing
    {
        get => showing;
        set { showing = value; Changed?.Invoke(); }
    }

    /// <summary>Which shots are in the Archive, as ids. The shots themselves stay.</summary>
    public static HashSet<string> Archived
    {
        // Each read builds a fresh set from Prefs. Changing that set saves nothing until it is
        // assigned back, as Archive does.
        get => Prefs.Strings("rail.archived").ToHashSet();
        set { Prefs.SetStrings("rail.archived", Shelves.WriteArchived(value));  Syncing.ListsChangedHere(); }
    }

    /// <summary>The projects on the rail.</summary>
    public static List<Shelves.Project> Projects
    {
        get => Shelves.ReadProjects(Prefs.Strings("rail.projects"));
        set { Prefs.SetStrings("rail.projects", Shelves.WriteProjects(value));  Syncing.ListsChangedHere(); }
    }

    /// <summary>The project each shot is in, by shot id. At most one.</summary>
    public static Dictionary<string, string> Filed
    {
        get => Shelves.ReadFiled(Prefs.Strings("rail.filed"));
        set { Prefs.SetStrings("rail.filed", Shelves.WriteFiled(value));  Syncing.ListsChangedHere(); }
    }

    /// <summary>Which project is picked. A pick that is no longer known reads
    /// as nothing.</summary>
    public static string? Current
    {
        get
        {
            var id = Prefs.String("rail.project");
            // A borrowed project counts as known while it's picked, and so
            // does the feedback folder while it's on the rail.
            return id is not null && !Projects.Any(p => p.Id == id)
                && !Sharing.IsShared(id) && !(SharedProjects.IsFeedback(id) && ProjectStrip.FeedbackShown)
                ? null : id;
        }
        set
        {
            Prefs.SetString("rail.project", value);
            Changed?.Invoke();
        }
    }

    /// <summary>A project's name: a shelf's own, a shared project's, or TormeTec Feedback's;
    /// null for an id nothing knows.</summary>
    public static string? Name(string id) =>
        Projects.FirstOrDefault(p => p.Id == id)?.Name
        ?? Sharing.Store?.ProjectById(id)?.Name
        ?? (SharedProjects.IsFeedback(id) ? "TormeTec Feedback" : null);

    /// <summary>Tells the listeners the shots want redrawing. The lists
    /// themselves don't change.</summary>
    public static void Announce() => Changed?.Invoke();

    /// <summary>Decides, by id, what the list shows. It is recomputed on each
    /// call rather than watched.</summary>
    public static Func<string, bool> Filter(bool searching = false)
    {
        var current = Current!;
        var shared = Sharing.IsShared(current);
        var archived = Archived;
        // A borrowed project passes no project here, so filing doesn't narrow its list. WithShared
        // then decides its shots by name.
        var or = Shelves.Filter(archived, Filed, shared ? null : current, Showing == View.Archive, searching);
        return Shelves.WithShared(or, Sharing.Names, current, shared, Showing == View.Archive, archived, searching,
            shared ? name => Sharing.Passes(name, current) : null);
    }

    /// <summary>Takes shots in or out of the Archive, saving once. The shots
    /// themselves stay.</summary>
    public static void Archive(IReadOnlyCollection<string> names, bool on)
    {
        var archived = Archived;
        foreach (var name in names) { if (on) archived.Add(name); else archived.Remove(name); }
        Archived = archived;
        // At most six names are logged, each cut to its first eight characters.
        AppLog.Write($"rail: {names.Count} shot(s) {(on ? "archived" : "taken out of the Archive")} ({string.Join(" ", names.Take(6).Select(n => n[..Math.Min(8, n.Length)]))})");
        Changed?.Invoke();
    }

    /// <summary>Moves shots into a project, or out of their project with null.
    /// Archived shots are taken out of the Archive on the way.</summary>
    public static void Move(IReadOnlyCollection<string> names, string? project)
    {
        // Archive runs first and saves and raises Changed on its own. Moving archived shots
        // therefore saves twice and raises Changed twice.
        var archived = names.Where(Archived.Contains).ToList();
        if (archived.Count > 0) Archive(archived, false);
        File(names, project);
    }

    /// <summary>Files shots into a project, or takes them out with null.</summary>
    public static void File(IReadOnlyCollection<string> names, string? project)
    {
        var filed = Filed;
        foreach (var name in names)
        {
            // A shot holds at most one project, so filing it replaces any earlier project.
            if (project is null) filed.Remove(name);
            else filed[name] = project;
        }
        Filed = filed;
        AppLog.Write($"rail: {names.Count} shot(s) {(project is null ? "taken out of their project" : "filed in a project")}");
        Changed?.Invoke();
    }

    /// <summary>The project for a combined set of shots.</summary>
    public static string? ProjectForCombined(IEnumerable<string> names)
        => Shelves.ProjectForCombined(names, Filed, Projects, Current);

    /// <summary>Makes a project with a cleaned name, gives it an id and adds it
    /// to the rail. A given <paramref name="id"/> is kept unless another
    /// project already has it, and then a fresh one is made. Returns null for
    /// a blank name.</summary>
    public static Shelves.Project? AddProject(string name, string? id = null)
    {
        if (Shelves.CleanName(name) is not { } kept) return null;
        var projects = Projects;
        // The given id is kept only when it isn't empty and no project on the rail has it.
        var mine = id is { Length: > 0 } want && projects.All(x => x.Id != want) ? want : Shelves.NewId();
        var project = new Shelves.Project(mine, kept);
        Projects = [.. projects, project];
        Changed?.Invoke();
        return project;
    }

    /// <summary>
    /// A blank name changes nothing. An unknown id still saves the list unchanged and raises
    /// Changed.
    /// </summary>
    public static void Rename(string id, string name)
    {
        if (Shelves.CleanName(name) is not { } kept) return;
        Projects = [.. Projects.Select(p => p.Id == id ? p with { Name = kept } : p)];
        Changed?.Invoke();
    }

    /// <summary>The shots filed in a project. This is what archiving the
    /// project puts into the Archive.</summary>
    public static List<string> ShotNames(string id)
    {
        // Only shots that are still among the recents count.
        var kept = Recents.Entries().Select(e => Recents.ShelfName(e.Id)).OfType<string>().ToHashSet();
        return [.. Filed.Where(p => p.Value == id && kept.Contains(p.Key)).Select(p => p.Key)];
    }

    /// <summary>Takes a project off the rail. Its shots go back to the plain
    /// list, unless archiving puts them in the Archive in the same move.</summary>
    public static void RemoveProject(string id, bool archiving = false)
    {
        // This must run before Filed is cleared below, since ShotNames reads the project's filing.
        if (archiving && ShotNames(id) is { Count: > 0 } shots) Archive(shots, true);
        Projects = [.. Projects.Where(p => p.Id != id)];
        Filed = Filed.Where(p => p.Value != id).ToDictionary(p => p.Key, p => p.Value);
        ProjectImages.Forget(id);
        // Current can't be used here, because it already reads null once the project is gone and
        // would leave the stale id saved. Writing the pref directly also keeps this to a single
        // Changed.
        if (Prefs.String("rail.project") == id) Prefs.SetString("rail.project", null);
        Changed?.Invoke();
    }

    /// <summary>Everything the list shows (archive, projects and filing),
    /// captured whole so <see cref="Restore"/> can put it back.</summary>
    public static Snapshot Take() => new(Archived, Projects, Filed);
    public static void Restore(Snapshot s)
    {
        // Each assignment saves and reports the lists separately. Changed is raised once, after
        // all three.
        Archived = s.Archived;
        Projects = s.Projects;
        Filed = s.Filed;
        Changed?.Invoke();
    }

    /// <summary>The rail's numbers, from one pass over the shots.
    /// <c>*all</c> is the plain list. Archived shots aren't tallied.</summary>
    public static Dictionary<string, int> Counts(IEnumerable<string> names)
    {
        var archived = Archived;
        var filed = Filed;
        // "*all" is seeded so it reads 0 for no shots. A project with no unarchived shots gets no
        // entry at all, not 0.
        var count = new Dictionary<string, int> { ["*all"] = 0 };
        foreach (var name in names)
        {
            if (name is null || archived.Contains(name)) continue;
            count["*all"]++;
            // For example, with shots a, b and c, where b is archived and a is filed in P, the
            // result is *all = 2 and P = 1.
            if (filed.TryGetValue(name, out var project)) count[project] = count.GetValueOrDefault(project) + 1;
        }
        return count;
    }
}
